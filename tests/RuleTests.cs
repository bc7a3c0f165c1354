/*
 * Checks the single rules that the jobs depend on. These cover the settings payload format and its
 * versioning, when a client accepts the host's payload, how settings are parsed and clamped,
 * per-status switches, the healing conditions and the carrying of petrify fractions. They also
 * cover food ring placement and counting, which backpacks are counted, stove detection, revive
 * selection, checks on revive requests and the delays and resets around unlock and morale. Each
 * test builds its scene through the PluginTest helpers and asserts one branch or error path at a
 * time.
 */
using System;
using System.Linq;
using ExitGames.Client.Photon;
using Photon.Pun;
using Photon.Realtime;
using UnityEngine;
using Xunit;
using STATUSTYPE = CharacterAfflictions.STATUSTYPE;

namespace Healing_Campfires.Tests
{
    /// <summary>The rules, branches and error paths that the jobs rest on.</summary>
    public class RuleTests : PluginTest
    {
        [Fact]
        public void SettingsPayloadKeepsEveryFieldAndRefusesWhatItCannotTrust()
        {
            CampfireConfigSnapshot sent = Plugin.BuildSnapshot();
            // Fields are set away from their defaults so that a lost or swapped field would change
            // the round trip.
            sent.HealPerSecond = 0.5f;
            sent.MoraleBoostRadius = 12.5f;
            sent.RevivePassedOut = true;
            sent.MallowMultiplier = 4;
            sent.GlizzyChance = 0.75f;
            sent.HealPetrify = true;
            sent.BlockWeb = true;
            string payload = CampfireConfigSyncService.Serialize(sent);
            Assert.True(CampfireConfigSyncService.TryDeserialize(payload, out CampfireConfigSnapshot received));
            // Serializing the parsed snapshot must give back the same text, so every field
            // survives the trip.
            Assert.Equal(payload, CampfireConfigSyncService.Serialize(received));

            // A payload with version 11 is refused, as is one with no version field.
            Assert.False(CampfireConfigSyncService.TryDeserialize(payload.Replace("v=10", "v=11"), out _));
            Assert.False(CampfireConfigSyncService.TryDeserialize(payload.Replace("v=10;", string.Empty), out _));
            // A second version field that is not a number also makes the whole payload refused.
            Assert.False(CampfireConfigSyncService.TryDeserialize(payload + ";v=x", out _));

            // An older version 3 payload with only a radius is still accepted, and its radius of 7
            // is read.
            Assert.True(CampfireConfigSyncService.TryDeserialize("v=3;radius=7", out CampfireConfigSnapshot old));
            Assert.Equal(7f, old.MoraleBoostRadius);

            // Out-of-range values are clamped on apply: a multiplier of 0 becomes 1, a Glizzy
            // chance of 2 becomes 1, and a negative radius or stamina becomes 0.
            Plugin.ApplySnapshot(new CampfireConfigSnapshot { MallowMultiplier = 0, GlizzyChance = 2f, MoraleBoostRadius = -5f, MoraleBoostStamina = -1f });
            Assert.Equal(1, CampfireHealingMod.syncedMallowMultiplier);
            Assert.Equal(1f, CampfireHealingMod.syncedGlizzyChance);
            Assert.Equal(0f, CampfireHealingMod.syncedMoraleBoostRadius);
            Assert.Equal(0f, CampfireHealingMod.syncedMoraleBoostStamina);
        }

        [Fact]
        public void ClientAppliesAPayloadThatCameBeforeItsHostWasKnownAndIgnoresItsOwnChanges()
        {
            Player without = Remote(2);
            Player with = Remote(3, hasPlugin: true);
            PhotonNetwork.JoinRoom(without, with);
            // The first remote player lacks the plugin, and the mod stays off until a master with
            // the plugin is known.
            Assert.False(CampfireHealingMod.IsModActive);

            string payload = CampfireConfigSyncService.Serialize(new CampfireConfigSnapshot { HealPerSecond = 0.3f });
            // The payload is already in the room before that master is set.
            PhotonNetwork.CurrentRoom.SetCustomProperties(new Hashtable { [CampfireModAuthorizationService.RoomConfigPropertyKey] = payload });
            PhotonNetwork.SetMasterClient(with);
            // Making the plugin-carrying player master turns the mod on and applies the waiting
            // payload, a heal rate of 0.3.
            Assert.True(CampfireHealingMod.IsModActive);
            Assert.Equal(0.3f, CampfireHealingMod.syncedHealPerSecond);

            Set("Heal Afflictions", "HealPerSecond", 0.9f);
            // A client changing its own setting to 0.9 does not override the host's 0.3.
            Assert.Equal(0.3f, CampfireHealingMod.syncedHealPerSecond);

            // A remote payload with an unknown version is ignored, so the rate stays 0.3.
            CampfireConfigSyncService.ApplyRemoteSnapshot(payload.Replace("v=10", "v=11").Replace("healRate=0.3", "healRate=0.7"));
            Assert.Equal(0.3f, CampfireHealingMod.syncedHealPerSecond);
        }

        [Fact]
        public void HostRepublishesAndResyncsWhenASettingChanges()
        {
            Set("Dynamic Mallows", "GlizzyChance", 0f);
            HostRoom(Remote(2));
            MapHandler.SpawnCampfireItems(RestStop(1, false));
            Frames(1f);
            // With a Glizzy chance of 0, no Glizzy is placed.
            Assert.Empty(Lying("Glizzy"));

            // Each Set on the host republishes the room property and restocks the placed food
            // without frames passing.
            Set("Dynamic Mallows", "GlizzyChance", 1f);
            Set("Dynamic Mallows", "EnableMallowMultiplier", true);
            string published = (string)PhotonNetwork.CurrentRoom.CustomProperties[CampfireModAuthorizationService.RoomConfigPropertyKey];
            Assert.Contains("glizzyChance=1;", published);
            // After the change, four Glizzies are lying at the rest stop.
            Assert.Equal(4, Lying("Glizzy").Length);
        }

        [Fact]
        public void ParseMallowMultiplierReadsWholeNumbersAndFallsBack()
        {
            // Blank or unreadable text falls back to 2, as shown by "many" below.
            Assert.Equal(2, CampfireHealingMod.ParseMallowMultiplier(" "));
            Assert.Equal(3, CampfireHealingMod.ParseMallowMultiplier("3"));
            // Values below 1, including 0 and -4, are raised to 1.
            Assert.Equal(1, CampfireHealingMod.ParseMallowMultiplier("0"));
            Assert.Equal(1, CampfireHealingMod.ParseMallowMultiplier("-4"));
            // A decimal is rounded, so 2.6 becomes 3.
            Assert.Equal(3, CampfireHealingMod.ParseMallowMultiplier("2.6"));
            Assert.Equal(2, CampfireHealingMod.ParseMallowMultiplier("many"));
        }

        [Fact]
        public void PerTypeSwitchesChooseWhatIsBlockedAndHealed()
        {
            // With BlockAllStatuses off, only statuses with their own switch on are blocked.
            Set("Block Afflictions", "BlockAllStatuses", false);
            Set("Block Afflictions", "BlockCold", true);
            Assert.True(CampfireHealingMod.CampfireHelper.ShouldBlockStatus(STATUSTYPE.Cold));
            Assert.False(CampfireHealingMod.CampfireHelper.ShouldBlockStatus(STATUSTYPE.Poison));
            Assert.False(CampfireHealingMod.CampfireHelper.ShouldBlockStatus(STATUSTYPE.Hunger));

            Set("Heal Afflictions", "HealAllStatuses", false);
            // With HealAllStatuses off, only Cold heals, from 0.5 to 0.475 in one second, while
            // Poison stays at 0.5.
            Set("Heal Afflictions", "HealCold", true);
            Fire(At(0f), lit: true);
            Character you = You(At(2f));
            you.refs.afflictions.SetStatus(STATUSTYPE.Cold, 0.5f, true);
            you.refs.afflictions.SetStatus(STATUSTYPE.Poison, 0.5f, true);
            Frames(1f, 1f);
            Assert.Equal(0.475f, Status(you, STATUSTYPE.Cold), 3);
            Assert.Equal(0.5f, Status(you, STATUSTYPE.Poison), 3);
        }

        [Fact]
        public void NoHealWhenDeadUnlitOrSwitchedOff()
        {
            Campfire fire = Fire(At(0f), lit: true);
            Character you = You(At(2f));
            you.refs.afflictions.SetStatus(STATUSTYPE.Poison, 0.5f, true);

            you.data.dead = true;
            // Three one-second spans are run: the first with the player dead, the second with the
            // fire put out, the third with healing switched off.
            Frames(1f, 1f);
            you.data.dead = false;
            fire.Extinguish_Rpc();
            Frames(1f, 1f);
            fire.Light_Rpc(false, 0f);
            Set("Heal Afflictions", "HealAfflictions", false);
            Frames(1f, 1f);
            // Poison is still 0.5, so none of the three spans healed.
            Assert.Equal(0.5f, Status(you, STATUSTYPE.Poison));
        }

        [Fact]
        public void PetrifyHealCarriesFractionsAcrossTicks()
        {
            Fire(At(0f), lit: true);
            Character you = You(At(2f));
            // One second first passes with nothing to heal, so no earlier fraction is carried into
            // the next step.
            Frames(1f, 1f);
            you.data.petrifyAmount = 50;
            Frames(1f, 1f);
            // The values fit 2.5 units a second: 50 falls to 48 with half a unit kept, then 2.5
            // plus 0.5 takes off 3 for 45.
            Assert.Equal(48, you.data.petrifyAmount);
            Frames(1f, 1f);
            Assert.Equal(45, you.data.petrifyAmount);
        }

        [Fact]
        public void FoodRingOpensASecondRingOnlyWhenTheFirstIsFull()
        {
            Set("Dynamic Mallows", "EnableMallowMultiplier", true);
            HostRoom(Remote(2), Remote(3), Remote(4));
            // With the multiplier on, four players at MallowMultiplier 3 give a target of 12.
            Assert.Equal(12, CampfireDynamicMallowService.GetTargetMallowCount());
            MapHandler.SpawnCampfireItems(RestStop(1, false));
            Frames(1f);

            // Each item's distance from the rest stop is measured in the horizontal plane and
            // rounded to 2 decimals.
            float[] radii = Lying("Marshmallow").Concat(Lying("Glizzy"))
                .Select(i => (float)Math.Round(Math.Sqrt(i.transform.position.x * i.transform.position.x + i.transform.position.z * i.transform.position.z), 2))
                .ToArray();
            // The first ring holds 10 items at radius 1.2, and only the 2 left over go to a second
            // ring at 1.95.
            Assert.Equal(10, radii.Count(r => r == 1.2f));
            Assert.Equal(2, radii.Count(r => r == 1.95f));

            Set("Dynamic Mallows", "EnableMallowMultiplier", false);
            // With the multiplier off, the target falls back to one a player, which is 4.
            Assert.Equal(4, CampfireDynamicMallowService.GetTargetMallowCount());
        }

        [Fact]
        public void FoodChoiceDecreaseAndHeldFood()
        {
            Set("Dynamic Mallows", "GlizzyChance", 0f);
            // Decrease is disabled, so food is not removed when the player count drops.
            Set("Dynamic Mallows", "AllowMallowDecrease", false);
            Player p3 = Remote(3);
            HostRoom(Remote(2), p3);
            MapHandler.SpawnCampfireItems(RestStop(2, false));
            Frames(1f);
            Assert.Equal(3, Lying("Marshmallow").Length);
            Assert.Empty(Lying("Glizzy"));

            PhotonNetwork.RemovePlayer(p3);
            Frames(1f);
            // After a player leaves, the count stays at 3.
            Assert.Equal(3, Lying("Marshmallow").Length);

            Set("Dynamic Mallows", "GlizzyChance", 1f);
            // Two marshmallows are marked as held, which takes them out of the lying count.
            foreach (Item food in Lying("Marshmallow").Take(2))
                food.itemState = ItemState.Held;
            PhotonNetwork.AddPlayer(Remote(4));
            Frames(1f);
            // Three players with one marshmallow still lying need two more, and with a Glizzy
            // chance of 1 both are Glizzies.
            Assert.Equal(2, Lying("Glizzy").Length);
        }

        [Fact]
        public void BackpackStoredInABackpackIsNeitherCountedNorRemoved()
        {
            Player p3 = Remote(3);
            HostRoom(Remote(2), p3);
            MapHandler.SpawnCampfireItems(RestStop(0, true));
            Frames(1f);
            Item stored = Lying("Backpack")[0];
            // Marking the backpack as stored in a backpack takes it out of the count.
            stored.itemState = ItemState.InBackpack;

            PhotonNetwork.RemovePlayer(p3);
            Frames(1f);
            // Two players need two backpacks, the stored one is neither counted nor removed, so
            // three remain, the stored one among them.
            Assert.Equal(3, Lying("Backpack").Length);
            Assert.Contains(stored, Lying("Backpack"));
        }

        [Fact]
        public void PortableStoveIsKnownByItsOwnOrAParentNameOrItsDisplayName()
        {
            Campfire fire = Fire(At(0f));
            // A plain fire is not a portable stove.
            Assert.False(CampfireHealingMod.CampfireHelper.IsPortableStove(fire));
            fire.transform.parent = new GameObject("Stove_Portable(Clone)").transform;
            // A parent named Stove_Portable(Clone) makes it one.
            Assert.True(CampfireHealingMod.CampfireHelper.IsPortableStove(fire));

            Campfire named = Fire(At(5f));
            named.nameOverride = "Portable Stove";
            // A display name of Portable Stove also marks a fire as a stove.
            Assert.True(CampfireHealingMod.CampfireHelper.IsPortableStove(named));
        }

        [Fact]
        public void ReviveSelectionSkipsPassedOutUnlessAskedAndStovesAndSwitchedOff()
        {
            HostRoom(Remote(2), Remote(3));
            Character you = You(At(2f));
            Character sleeper = Scout(Remote(3), At(3f));
            sleeper.data.fullyPassedOut = true;
            Character dead = Scout(Remote(2), At(20f));
            dead.data.dead = true;

            Campfire stove = Fire(At(0f), name: "PortableStove");
            // Lighting a portable stove revives no one.
            stove.Interact_CastFinished(you);
            Assert.True(dead.data.dead);

            Set("Campfire Revives", "RespawnOnCampfire", false);
            // With RespawnOnCampfire off, lighting a normal fire revives no one either.
            Fire(At(1f)).Interact_CastFinished(you);
            Assert.True(dead.data.dead);

            Set("Campfire Revives", "RespawnOnCampfire", true);
            Set("Campfire Revives", "RevivePassedOut", true);
            // With revives on and RevivePassedOut set, the dead scout is revived and the
            // passed-out one woken.
            CampfireHealingMod.RespawnAllDeadPlayers(At(0f));
            Assert.False(dead.data.dead);
            Assert.False(sleeper.data.fullyPassedOut);
        }

        [Fact]
        public void ReviveRequestNeedsItsTagAndALitFireThatCoversThePoint()
        {
            HostRoom(Remote(2));
            Campfire near = Fire(At(0f), lit: true);
            Fire(At(15f), lit: true);
            Character dead = Scout(Remote(2), At(40f));

            // Marks the scout dead again, then hands the event straight to the network client as
            // if it had come from another player.
            void Request(object payload)
            {
                dead.data.dead = true;
                PhotonNetwork.NetworkingClient.OnEvent(new EventData { Code = CampfireRestrictionService.ReviveRequestEventCode, CustomData = payload });
            }

            // A payload whose tag is not HC_REVIVE_V1 is ignored.
            Request(new object[] { "OTHER", 0f, 0f, 0f });
            Assert.True(dead.data.dead);
            // A point at 100 is covered by neither lit fire, so nothing happens.
            Request(At(100f));
            Assert.True(dead.data.dead);
            // A tagged point at 6 is revived beside the fire at 0.
            Request(new object[] { "HC_REVIVE_V1", 6f, 0f, 0f });
            Assert.False(dead.data.dead);
            Assert.InRange(Vector3.Distance(dead.Center, near.Center()), 0f, 3.5f);
            // A point at 13 is revived beside the fire at 15, so the fire chosen depends on the
            // point.
            Request(At(13f));
            Assert.False(dead.data.dead);
            Assert.InRange(Vector3.Distance(dead.Center, At(15f)), 0f, 3.5f);
        }

        [Fact]
        public void UnlockAndMoraleWaitAShortDelayAfterARevive()
        {
            Player p2 = Remote(2);
            HostRoom(p2);
            Campfire fire = Fire(At(0f));
            Character you = You(At(2f));
            Scout(p2, At(3f)).data.dead = true;

            fire.Interact_CastFinished(you);
            // Right after the revive, a direct morale spawn returns false and no stamina is given.
            Assert.False(MoraleBoost.SpawnMoraleBoost(fire.Center(), 10f, 0.25f, 0f, true, 1));
            Assert.Equal(0f, you.data.extraStamina);
            // After 1 second the segment is still 0, and 1.5 seconds later it is 1, so unlock and
            // morale wait a short while after a revive.
            Frames(1f);
            Assert.Equal(0, MapHandler.currentSegment);
            Frames(1.5f);
            Assert.Equal(1, MapHandler.currentSegment);
        }

        [Fact]
        public void ExtinguishingClearsTheWaitAndTheOptionOffKeepsVanillaLighting()
        {
            HostRoom(Remote(2));
            Campfire fire = Fire(At(0f));
            Character you = You(At(2f));
            Character far = Scout(Remote(2), At(40f));
            fire.Interact_CastFinished(you);
            // Putting out and relighting the fire clears the wait for the far player, so the fire
            // can burn out again.
            fire.Extinguish_Rpc();
            fire.Light_Rpc(false, 0f);
            Assert.True(fire.CanBurnOut);

            // With the restriction off, a fire will not light while a player is far.
            Set("Remove Restriction", "EnableRemoveRestriction", false);
            Campfire other = Fire(At(-5f));
            other.Interact_CastFinished(you);
            Assert.False(other.Lit);
            far.transform.position = At(-3f);
            // When the far player is 3 units from the other fire, it lights and unlocks segment 1.
            other.Interact_CastFinished(you);
            Assert.True(other.Lit);
            Assert.Equal(1, MapHandler.currentSegment);
        }
    }
}
