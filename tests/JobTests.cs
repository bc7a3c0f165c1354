/*
 * Each test drives one job of the loaded plugin from start to finish through the PluginTest
 * helpers. It builds a scene of fires, the local player and remote players in a hosted or joined
 * room, then acts by casting interactions, changing settings, adding or removing players or
 * advancing frames. Finally it asserts the result on statuses, revives, lying items, the unlocked
 * segment and the room properties. Settings changed with Set also reach fires and rooms that
 * already exist, so a test may change them in the middle of its steps.
 */
using System.IO;
using System.Linq;
using ExitGames.Client.Photon;
using Photon.Pun;
using Photon.Realtime;
using Xunit;
using STATUSTYPE = CharacterAfflictions.STATUSTYPE;

namespace Healing_Campfires.Tests
{
    /// <summary>One test a job of ../shared/jobs.md, through the plugin as the host loads it.</summary>
    public class JobTests : PluginTest
    {
        [Fact]
        public void J1_LoadBindsEverySettingAppliesTheFileAndPatches()
        {
            // Counts the bound settings by reading the written config file, keeping only lines
            // that are not comments and that hold a "key = value" pair.
            string[] keys = File.ReadAllLines(ConfigFilePath).Where(l => !l.StartsWith("#") && l.Contains(" = ")).ToArray();
            // Every bound setting appears in the file once, so adding or removing a setting
            // changes this count.
            Assert.Equal(42, keys.Length);
            Assert.Contains("HealPerSecond = 0.025", keys);
            Assert.Contains("MallowMultiplier = 3", keys);
            // The snapshot must carry the file's value, 3, which shows that the file was applied
            // and not only written.
            Assert.Equal(3, Plugin.BuildSnapshot().MallowMultiplier);
            Assert.Contains("Healing Campfires v4.5.1 loaded.", LoadLog);
            // The load log must hold no patch failure, so every patch class applied.
            Assert.DoesNotContain("Failed to apply Harmony patch class", LoadLog);
            Assert.True(CampfireHealingMod.IsModActive);
        }

        [Fact]
        public void J2_HealsTheLocalPlayerNearALitFireOnceASecond()
        {
            // The fire is 2 units from the player and lit before the first frame, so healing can
            // start on the first tick.
            Fire(At(0f), lit: true);
            Character you = You(At(2f));
            you.refs.afflictions.SetStatus(STATUSTYPE.Poison, 0.5f, true);
            you.data.petrifyAmount = 50;

            // With HealPerSecond at 0.025, one second of healing takes Poison from 0.5 to 0.475.
            Frames(1f, 1f);
            Assert.Equal(0.475f, Status(you, STATUSTYPE.Poison), 3);
            // The range lets petrify fall by 2 or 3 whole units from 50, depending on how the
            // fraction is carried.
            Assert.InRange(you.data.petrifyAmount, 47, 48);

            you.transform.position = At(30f);
            // At 30 units the player is out of reach, so two more seconds leave Poison at 0.475.
            Frames(2f, 1f);
            Assert.Equal(0.475f, Status(you, STATUSTYPE.Poison), 3);
        }

        [Fact]
        public void J3_BlocksLocalGainsNearALitFireOnly()
        {
            // Healing is off so that the statuses set below stay fixed and only blocking is
            // tested.
            Set("Heal Afflictions", "HealAfflictions", false);
            Fire(At(0f), lit: true);
            Character you = You(At(2f));
            CharacterAfflictions afflictions = you.refs.afflictions;
            afflictions.SetStatus(STATUSTYPE.Injury, 0.5f, true);
            // One short frame lets the plugin see the player near the lit fire before gains are
            // tried.
            Frames(0.1f);

            afflictions.AddStatus(STATUSTYPE.Poison, 0.2f);
            afflictions.AdjustStatus(STATUSTYPE.Cold, 0.2f);
            // A negative adjustment to Injury is still blocked, so Injury stays at 0.5.
            afflictions.AdjustStatus(STATUSTYPE.Injury, -0.2f);
            Assert.Equal(0f, Status(you, STATUSTYPE.Poison));
            Assert.Equal(0f, Status(you, STATUSTYPE.Cold));
            Assert.Equal(0.5f, Status(you, STATUSTYPE.Injury));

            // A gain marked fromRPC passes the block, so Poison rises to 0.1.
            afflictions.AddStatus(STATUSTYPE.Poison, 0.1f, fromRPC: true);
            Assert.Equal(0.1f, Status(you, STATUSTYPE.Poison), 3);

            you.transform.position = At(30f);
            Frames(1f);
            // After moving 30 units away and one second passing, the same Cold gain goes through
            // in full.
            afflictions.AddStatus(STATUSTYPE.Cold, 0.2f);
            Assert.Equal(0.2f, Status(you, STATUSTYPE.Cold), 3);
        }

        [Fact]
        public void J4_MasterRevivesTheDeadAtFirstLightButNotBots()
        {
            Player p2 = Remote(2);
            Player p3 = Remote(3);
            HostRoom(p2, p3);
            // The fire is unlit, so the cast below is the first lighting.
            Campfire fire = Fire(At(0f));
            Character you = You(At(2f));
            // The dead scout lies 50 units away, so a revive does not depend on being near the
            // fire.
            Character dead = Scout(p2, At(50f));
            dead.data.dead = true;
            Character bot = Scout(p3, At(50f));
            bot.isBot = true;
            bot.data.dead = true;

            // As master, casting on an unlit fire lights it and revives the dead in the same step.
            fire.Interact_CastFinished(you);

            Assert.True(fire.Lit);
            Assert.False(dead.data.dead);
            // A revived scout is placed within 3.5 units of the fire's center.
            Assert.InRange(UnityEngine.Vector3.Distance(dead.Center, fire.Center()), 0f, 3.5f);
            // A scout marked as a bot stays dead.
            Assert.True(bot.data.dead);
        }

        [Fact]
        public void J5_HoldInteractAtALitFireRevivesOnTheMasterAndThroughTheEventFromAClient()
        {
            // The remote player has the plugin, so the revive event can be sent to it and handled.
            Player p2 = Remote(2, hasPlugin: true);
            HostRoom(p2);
            Campfire fire = Fire(At(0f), lit: true);
            Character you = You(At(2f));
            Character dead = Scout(p2, At(40f));
            dead.data.dead = true;

            // With a lit fire and a dead player, the interaction text begins with REVIVE and the
            // fire can be held to interact.
            Assert.StartsWith("REVIVE", fire.GetInteractionText());
            Assert.True(fire.IsInteractible(you));
            Assert.True(fire.IsConstantlyInteractable(you));
            fire.Interact_CastFinished(you);
            Assert.False(dead.data.dead);

            dead.data.dead = true;
            PhotonNetwork.SetMasterClient(p2);
            // Once another player is master, the same cast revives no one locally.
            fire.Interact_CastFinished(you);
            Assert.True(dead.data.dead);
            // Instead, exactly one event goes to the others, carrying the revive request code.
            EventData request = Assert.Single(PhotonNetwork.SentToOthers);
            Assert.Equal(CampfireRestrictionService.ReviveRequestEventCode, request.Code);

            PhotonNetwork.SetMasterClient(PhotonNetwork.LocalPlayer);
            // Feeding that event back in while master again performs the revive.
            PhotonNetwork.NetworkingClient.OnEvent(request);
            Assert.False(dead.data.dead);
        }

        [Fact]
        public void J6_EnforcedPenaltyFollowsACampfireReviveButNotAStatueRevive()
        {
            Set("Campfire Revives", "EnforceRevivePenalty", true);
            HostRoom(Remote(2));
            Campfire fire = Fire(At(0f), lit: true);
            Character you = You(At(2f));
            // A short frame registers the player at the fire before it dies.
            Frames(0.1f);
            you.data.dead = true;

            fire.Interact_CastFinished(you);
            Assert.False(you.data.dead);
            // With the penalty enforced, a campfire revive sets Curse to Ascents.revivalCurse and
            // Hunger to 0.3.
            Assert.Equal(Ascents.revivalCurse, Status(you, STATUSTYPE.Curse), 3);
            Assert.Equal(0.3f, Status(you, STATUSTYPE.Hunger), 3);

            Character statue = Scout(Remote(3), At(3f));
            // A revive through RPCA_ReviveAtPosition adds no Curse, so the penalty follows only
            // campfire revives.
            statue.RPCA_ReviveAtPosition(At(3f), false, 2);
            Assert.Equal(0f, Status(statue, STATUSTYPE.Curse));
        }

        [Fact]
        public void J7_LightsWithoutEveryoneAndHoldsUnlockAndMoraleUntilAllArrive()
        {
            Player p2 = Remote(2);
            Player p3 = Remote(3);
            HostRoom(p2, p3);
            Campfire fire = Fire(At(0f));
            Character you = You(At(2f));
            Character far = Scout(p2, At(40f));
            // This scout is 3 units from the fire but fully passed out, so it counts as not
            // arrived.
            Character sleeper = Scout(p3, At(3f));
            sleeper.data.fullyPassedOut = true;

            fire.Interact_CastFinished(you);
            // Three seconds pass, yet with one player far and one passed out the next segment
            // stays locked and no morale stamina is given.
            Frames(3f);
            Assert.True(fire.Lit);
            Assert.Equal(0, MapHandler.currentSegment);
            Assert.Equal(0f, you.data.extraStamina);
            // The text lists each missing player: the far one with its distance, 40m, and the
            // sleeper as PASSED OUT.
            Assert.Equal("Cook\nPlayer2 40m\nPlayer3 PASSED OUT", fire.GetInteractionText());
            // While players are missing, the fire cannot burn out.
            Assert.False(fire.CanBurnOut);

            far.transform.position = At(-2f);
            sleeper.data.fullyPassedOut = false;
            // Once both have arrived, the segment unlocks, every present player gets 0.25 stamina
            // and the fire may burn out.
            Frames(3f);
            Assert.Equal(1, MapHandler.currentSegment);
            Assert.Equal(0.25f, you.data.extraStamina, 3);
            Assert.Equal(0.25f, far.data.extraStamina, 3);
            Assert.True(fire.CanBurnOut);
        }

        [Fact]
        public void J8_MoraleGivesTheSetStaminaAndTheRadiusReachesEveryFire()
        {
            Set("Morale Boosts", "MoraleBoostStamina", 0.6f);
            // The restriction is off and the remote player has no scout in the scene, so lighting
            // grants morale at once.
            Set("Remove Restriction", "EnableRemoveRestriction", false);
            HostRoom(Remote(2));
            Campfire fire = Fire(At(0f));
            Character you = You(At(2f));
            fire.Interact_CastFinished(you);
            Frames(0.1f);
            // Morale gives the MoraleBoostStamina setting, 0.6 here.
            Assert.Equal(0.6f, you.data.extraStamina, 3);

            Set("Morale Boosts", "MoraleBoostRadius", 25f);
            // A portable stove made with radius 0 is still set to the configured radius.
            Campfire stove = Fire(At(50f), name: "PortableStove", radius: 0f);
            // A radius of 25 is applied to every fire, existing or new, stoves included.
            Assert.Equal(25f, fire.moraleBoostRadius);
            Assert.Equal(25f, stove.moraleBoostRadius);

            Set("Morale Boosts", "MoraleBoostRadius", 0f);
            // A radius of 0 falls back to per-fire values, 10 for the campfire and 6 for the
            // stove.
            Assert.Equal(10f, fire.moraleBoostRadius);
            Assert.Equal(6f, stove.moraleBoostRadius);
        }

        [Fact]
        public void J9_FoodRingFollowsThePlayerCount()
        {
            Player p3 = Remote(3);
            HostRoom(Remote(2), p3);
            Frames(1f);
            // Three players are in the room, so the rest stop is stocked with three food items.
            MapHandler.SpawnCampfireItems(RestStop(2, false));
            Frames(1f);
            // Marshmallows and Glizzies are counted together, since either may fill a place.
            Assert.Equal(3, Lying("Marshmallow").Length + Lying("Glizzy").Length);

            // Another rest stop registers while the all-fires resync waits.
            PhotonNetwork.AddPlayer(Remote(4));
            // The fourth player joins and a short frame passes, so the resync is still waiting
            // when the next rest stop registers below.
            Frames(0.1f);
            MapHandler.SpawnCampfireItems(Fire(At(60f), name: "Campfire_Segment2").gameObject);
            Frames(1f);
            // After the wait, four food items are lying in all, matching four players.
            Assert.Equal(4, Lying("Marshmallow").Length + Lying("Glizzy").Length);

            PhotonNetwork.RemovePlayer(p3);
            Frames(1f);
            // When a player leaves, the food goes back to three.
            Assert.Equal(3, Lying("Marshmallow").Length + Lying("Glizzy").Length);
        }

        [Fact]
        public void J10_BackpacksFollowThePlayerCountAndClaimedOnesStay()
        {
            Player p3 = Remote(3);
            HostRoom(Remote(2), p3);
            MapHandler.SpawnCampfireItems(RestStop(0, true));
            Frames(1f);
            Item[] backpacks = Lying("Backpack");
            Assert.Equal(3, backpacks.Length);
            // The spawned backpacks must not all share one position.
            Assert.True(backpacks.Select(b => b.transform.position).Distinct().Count() > 1);

            // Giving the first backpack a holder marks it as claimed.
            backpacks[0].holderCharacter = You(At(2f));
            PhotonNetwork.RemovePlayer(p3);
            Frames(1f);
            // After a player leaves, three backpacks are still counted as lying, and the claimed
            // one is among them.
            Assert.Equal(3, Lying("Backpack").Length);
            Assert.Contains(backpacks[0], Lying("Backpack"));

            // A backpack spawner far away registers while the all-fires resync waits.
            PhotonNetwork.RemovePlayer(PhotonNetwork.PlayerList[1]);
            Frames(0.1f);
            Spawner(new UnityEngine.GameObject("Ledge"), "BackpackSpawner", "Backpack", At(60f)).TrySpawnItems();
            Frames(1f);
            // With two players left, two backpacks are lying, and the claimed one is still kept.
            Assert.Equal(2, Lying("Backpack").Length);
            Assert.Contains(backpacks[0], Lying("Backpack"));
        }

        [Fact]
        public void J11_HostPublishesItsSettingsAndClientsFollowTheHost()
        {
            HostRoom();
            string published = (string)PhotonNetwork.CurrentRoom.CustomProperties[CampfireModAuthorizationService.RoomConfigPropertyKey];
            // The host publishes exactly the serialized snapshot of its own settings under the
            // room config key.
            Assert.Equal(CampfireConfigSyncService.Serialize(Plugin.BuildSnapshot()), published);
            PhotonNetwork.LeaveRoom();

            // Joining a room where the remote player has the plugin turns the mod on.
            PhotonNetwork.JoinRoom(Remote(2, hasPlugin: true));
            Assert.True(CampfireHealingMod.IsModActive);
            // Changing the healRate field in the room property from 0.025 to 0.5 updates the
            // synced heal rate, so clients follow the host's payload rather than their own file.
            PhotonNetwork.CurrentRoom.SetCustomProperties(new Hashtable
            {
                [CampfireModAuthorizationService.RoomConfigPropertyKey] = published.Replace("healRate=0.025", "healRate=0.5")
            });
            Assert.Equal(0.5f, CampfireHealingMod.syncedHealPerSecond);
            Assert.True(CampfireConfigSyncService.HasRemoteHostConfig);
            PhotonNetwork.LeaveRoom();

            // Joining a room where the other player lacks the plugin turns the mod off.
            PhotonNetwork.JoinRoom(Remote(2));
            Assert.False(CampfireHealingMod.IsModActive);
        }
    }
}
