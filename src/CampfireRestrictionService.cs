/*
 * Holds the per-fire state behind deferred unlocks and hold-revive. Each fire first lit with the
 * restriction removed gets a pending entry marked awaiting unlock. While it is marked, morale
 * boosts around it are suppressed. On the master, TryCompleteUnlock sends a second Light_Rpc once
 * every player is alive and within radius and any post-revive delay has passed, and
 * GrantDeferredMorale then spawns the boost. Revive requests travel from clients to the master as
 * a custom Photon event.
 */
using System;
using System.Collections.Generic;
using System.Text;
using ExitGames.Client.Photon;
using Photon.Pun;
using Photon.Realtime;
using UnityEngine;

namespace Healing_Campfires;

internal static class CampfireRestrictionService
{
    /// <summary>
    /// Entries are keyed by instance id and removed only by CleanupFire. PendingCampfireState is a
    /// class, so an entry fetched with TryGetValue is changed in place.
    /// </summary>
    private static readonly Dictionary<int, PendingCampfireState> PendingByInstanceId =
        new Dictionary<int, PendingCampfireState>();

    /// <summary>Custom Photon event: any client → MasterClient revive all dead players near a burning campfire.</summary>
    internal static readonly byte ReviveRequestEventCode = ComputeReviveEventCode();

    /// <summary>
    /// This string is the first element of the event payload. An event with this code but another
    /// tag, and not a bare Vector3, is ignored.
    /// </summary>
    private const string ReviveRequestMagic = "HC_REVIVE_V1";

    /// <summary>
    /// Seconds after a revive before the unlock may be sent, so revived players have reappeared
    /// before they are counted.
    /// </summary>
    private const float UnlockDelayAfterReviveSeconds = 2f;

    /// <summary>
    /// Guards RegisterPhotonEvents so the handler is added only once.
    /// </summary>
    private static bool _eventsRegistered;

    private static byte ComputeReviveEventCode()
    {
        unchecked
        {
            // Hashes the plugin GUID by XOR then multiply per character, with wraparound allowed,
            // so every client derives the same code. The result falls in 180 to 199 because
            // positive % 20 is 0 to 19. int.MinValue maps to 0 because Math.Abs throws on it.
            var hash = (int)2166136261u;
            var id = CampfireHealingMod.PluginGuid;
            for (var i = 0; i < id.Length; i++)
                hash = (hash ^ id[i]) * 16777619;

            var positive = hash == int.MinValue ? 0 : Math.Abs(hash);
            return (byte)(180 + positive % 20);
        }
    }

    /// <summary>
    /// Hold-revive needs respawn enabled, while deferral below needs the restriction removed. Both
    /// also require the mod to be active.
    /// </summary>
    public static bool HoldReviveActive =>
        CampfireHealingMod.IsModActive && CampfireHealingMod.syncedRespawnEnabled;

    public static bool ShouldDeferUnlock =>
        CampfireHealingMod.IsModActive && CampfireHealingMod.syncedRemoveRestriction;

    public static void RegisterPhotonEvents()
    {
        if (_eventsRegistered)
            return;

        PhotonNetwork.NetworkingClient.EventReceived += OnPhotonEvent;
        _eventsRegistered = true;
        CampfireHealingMod.Log?.LogInfo(
            $"[Healing Campfires] Hold-revive RaiseEvent code={ReviveRequestEventCode} (magic={ReviveRequestMagic}).");
    }

    private static void OnPhotonEvent(EventData photonEvent)
    {
        if (photonEvent == null || photonEvent.Code != ReviveRequestEventCode)
            return;

        // Only the master acts on a request, and only while hold-revive is active under its own
        // synced settings.
        if (!PhotonNetwork.IsMasterClient || !HoldReviveActive)
            return;

        if (!TryReadReviveRequest(photonEvent.CustomData, out var position))
            return;

        if (!TryFindLitCampfireAt(position, out var fire))
            return;

        // Players respawn at the matched fire's position, not at the requested point. A point
        // outside every lit fire's radius does nothing.
        CampfireHealingMod.RespawnAllDeadPlayers(fire.transform.position);
    }

    private static bool TryFindLitCampfireAt(Vector3 position, out Campfire campfire)
    {
        campfire = null;
        var fires = UnityEngine.Object.FindObjectsByType<Campfire>(FindObjectsInactive.Exclude, FindObjectsSortMode.None);
        var best = float.MaxValue;
        for (var i = 0; i < fires.Length; i++)
        {
            var fire = fires[i];
            if (fire == null || !fire.Lit || CampfireHealingMod.CampfireHelper.IsPortableStove(fire))
                continue;

            var distance = Vector3.Distance(fire.transform.position, position);
            // The loop keeps the nearest lit non-stove fire whose morale radius contains the
            // point. A later fire at equal distance does not replace an earlier one.
            if (distance > GetMoraleRadius(fire) || distance >= best)
                continue;

            best = distance;
            campfire = fire;
        }

        return campfire != null;
    }

    private static bool TryReadReviveRequest(object customData, out Vector3 position)
    {
        if (customData is object[] arr && arr.Length >= 4 &&
            arr[0] is string magic && magic == ReviveRequestMagic &&
            arr[1] is float x && arr[2] is float y && arr[3] is float z)
        {
            position = new Vector3(x, y, z);
            return true;
        }

        // A bare Vector3 payload is also accepted.
        if (customData is Vector3 legacy)
        {
            position = legacy;
            return true;
        }

        position = default;
        return false;
    }

    public static void RequestReviveAt(Vector3 position)
    {
        if (!HoldReviveActive)
            return;

        if (PhotonNetwork.IsMasterClient)
        {
            // The master respawns at the given position directly, without matching it to a fire.
            CampfireHealingMod.RespawnAllDeadPlayers(position);
            return;
        }

        var payload = new object[] { ReviveRequestMagic, position.x, position.y, position.z };
        // The request is sent reliably to the master only, and OnPhotonEvent there validates it.
        PhotonNetwork.RaiseEvent(
            ReviveRequestEventCode,
            payload,
            new RaiseEventOptions { Receivers = ReceiverGroup.MasterClient },
            SendOptions.SendReliable);
    }

    public static string LocalizedPrompt(string key, string fallback)
    {
        try
        {
            // An exception or empty text falls back to fallback, or to key if fallback is empty.
            var localized = LocalizedText.GetText(key, false);
            if (!string.IsNullOrEmpty(localized))
                return localized;
        }
        catch
        {
            // Fall through to fallback.
        }

        return string.IsNullOrEmpty(fallback) ? key : fallback;
    }

    public static float GetMoraleRadius(Campfire fire)
    {
        return fire != null ? fire.moraleBoostRadius : 0f;
    }

    public static bool HasRevivablePlayers()
    {
        // Counts dead players, and fully passed out players only when reviving them is enabled.
        // Bots are skipped.
        var characters = Character.AllCharacters;
        if (characters == null)
            return false;

        foreach (var character in characters)
        {
            if (character == null || character.data == null || character.isBot)
                continue;

            if (character.data.dead)
                return true;

            if (CampfireHealingMod.syncedRevivePassedOut && character.data.fullyPassedOut)
                return true;
        }

        return false;
    }

    public static bool AllPlayersAliveAndInMoraleRadius(Campfire fire)
    {
        if (fire == null)
            return false;

        return AllPlayersAliveAndInRadius(fire.transform.position, GetMoraleRadius(fire));
    }

    /// <summary>
    /// Unlike HasRevivablePlayers, any passed out player fails this check regardless of the revive
    /// setting. It returns false when no non-bot player is found.
    /// </summary>
    public static bool AllPlayersAliveAndInRadius(Vector3 origin, float radius)
    {
        var sawPlayer = false;
        foreach (var character in PlayerHandler.GetAllPlayerCharacters())
        {
            if (character == null || character.data == null || character.isBot)
                continue;

            sawPlayer = true;
            if (character.data.dead || character.data.fullyPassedOut)
                return false;

            // Distance is measured to Center, and a player exactly on the boundary counts as
            // inside.
            if (Vector3.Distance(origin, character.Center) > radius)
                return false;
        }

        return sawPlayer;
    }

    public static string BuildFarPlayersPrintout(Campfire fire)
    {
        if (fire == null)
            return string.Empty;

        var radius = GetMoraleRadius(fire);
        var origin = fire.transform.position;
        var sb = new StringBuilder();

        foreach (var character in PlayerHandler.GetAllPlayerCharacters())
        {
            if (character == null || character.data == null || character.isBot)
                continue;

            // Uses the owner's nickname when the character has a networked owner, and otherwise
            // the GameObject name.
            var name = character.photonView != null && character.photonView.Owner != null
                ? character.photonView.Owner.NickName
                : character.gameObject.name;

            // Dead and passed out players are always listed without a distance. Players inside the
            // radius are left out.
            if (character.data.dead || character.data.fullyPassedOut)
            {
                sb.Append('\n');
                sb.Append(name);
                sb.Append(character.data.dead ? " DEAD" : " PASSED OUT");
                continue;
            }

            if (Vector3.Distance(origin, character.Center) <= radius)
                continue;

            // Distance is converted with unitsToMeters and rounded to whole meters. Each entry
            // starts with a newline, so the list sits below the prompt.
            var meters = Vector3.Distance(origin, character.Center) * CharacterStats.unitsToMeters;
            sb.Append('\n');
            sb.Append(name);
            sb.Append(' ');
            sb.Append(Mathf.RoundToInt(meters));
            sb.Append('m');
        }

        return sb.ToString();
    }

    public static void MarkAwaitingUnlock(Campfire fire)
    {
        if (fire == null)
            return;

        var id = fire.GetInstanceID();
        // Replaces any earlier entry, so a fresh mark resets UnlockRpcSent and the delay.
        PendingByInstanceId[id] = new PendingCampfireState
        {
            Fire = fire,
            AwaitingUnlock = true,
            UnlockRpcSent = false,
            UnlockNotBefore = 0f
        };
    }

    public static bool IsAwaitingUnlock(Campfire fire)
    {
        if (fire == null)
            return false;

        return PendingByInstanceId.TryGetValue(fire.GetInstanceID(), out var state) && state.AwaitingUnlock;
    }

    public static void ClearAwaitingUnlock(Campfire fire)
    {
        if (fire == null)
            return;

        // The entry is kept with UnlockRpcSent unchanged. IsAwaitingUnlock now returns false, so
        // TryCompleteUnlock stops for this fire until it is marked again.
        if (PendingByInstanceId.TryGetValue(fire.GetInstanceID(), out var state))
            state.AwaitingUnlock = false;
    }

    public static void DelayUnlockAfterRevive(Vector3 position)
    {
        foreach (var state in PendingByInstanceId.Values)
        {
            // Each awaiting fire whose radius covers the position gets a fresh two-second wait. A
            // repeated revive restarts the wait.
            if (state.AwaitingUnlock && CoversWithMoraleRadius(state.Fire, position))
                state.UnlockNotBefore = Time.time + UnlockDelayAfterReviveSeconds;
        }
    }

    /// <summary>
    /// True while the unlock is deferred and a fire awaiting it covers origin: its morale boost
    /// waits for GrantDeferredMorale.
    /// </summary>
    public static bool ShouldSuppressMoraleBoost(Vector3 origin)
    {
        if (!ShouldDeferUnlock)
            return false;

        foreach (var state in PendingByInstanceId.Values)
        {
            if (state.AwaitingUnlock && CoversWithMoraleRadius(state.Fire, origin))
                return true;
        }

        return false;
    }

    private static bool CoversWithMoraleRadius(Campfire fire, Vector3 position)
    {
        return fire != null && Vector3.Distance(fire.transform.position, position) <= GetMoraleRadius(fire);
    }

    public static void SkipVanillaFirstLightMorale(Campfire fire)
    {
        // Does nothing once fireHasStarted is true. Otherwise it plays the fireStart effects and
        // marks the fire started, with no morale boost.
        if (fire == null || fire.fireHasStarted)
            return;

        if (fire.fireStart != null)
            for (var i = 0; i < fire.fireStart.Length; i++)
                if (fire.fireStart[i] != null)
                    fire.fireStart[i].Play(fire.transform.position);

        fire.fireHasStarted = true;
    }

    public static void TryCompleteUnlock(Campfire fire)
    {
        // The checks run in this order: deferral on and fire awaiting, master only, lit non-stove
        // fire, everyone alive and within radius, unlock not yet sent, and delay elapsed.
        if (fire == null || !ShouldDeferUnlock || !IsAwaitingUnlock(fire))
            return;

        if (!PhotonNetwork.IsMasterClient)
            return;

        if (!fire.Lit || CampfireHealingMod.CampfireHelper.IsPortableStove(fire))
            return;

        if (!AllPlayersAliveAndInMoraleRadius(fire))
            return;

        var id = fire.GetInstanceID();
        if (!PendingByInstanceId.TryGetValue(id, out var state) || state.UnlockRpcSent)
            return;

        if (Time.time < state.UnlockNotBefore)
            return;

        // The flag is set before the RPC, so the unlock goes out at most once per mark. The RPC
        // reaches every client's Light_Rpc prefix as a lit, awaiting fire, which leads to state 2.
        state.UnlockRpcSent = true;
        if (fire.view != null)
        {
            fire.view.RPC("Light_Rpc", RpcTarget.All, true, fire.beenBurningFor);
            CampfireHealingMod.Log?.LogInfo(
                $"Campfire unlock RPC sent at {fire.transform.position} (morale + next segment).");
        }
    }

    public static void GrantDeferredMorale(Campfire fire)
    {
        if (fire == null)
            return;

        var baselineStamina = CampfireHealingMod.syncedMoraleBoostStamina;
        // Only the master spawns the boost, with sendToAll and at least one scout. The spawn is no
        // longer suppressed because the prefix already cleared the awaiting flag. After a failed
        // spawn the master plays no effects, while other clients always play them.
        if (PhotonNetwork.IsMasterClient)
        {
            var success = MoraleBoost.SpawnMoraleBoost(fire.transform.position, fire.moraleBoostRadius, baselineStamina,
                fire.moraleBoostPerAdditionalScout, true, 1);
            if (success && Zorro.Core.Singleton<AchievementManager>.Instance != null)
                Zorro.Core.Singleton<AchievementManager>.Instance.IncrementSteamStat(
                    STEAMSTATTYPE.BONFIRES_LIT_WITH_FRIENDS, 1);

            if (!success)
                return;
        }

        if (fire.moraleBoost != null)
            for (var i = 0; i < fire.moraleBoost.Length; i++)
                if (fire.moraleBoost[i] != null)
                    fire.moraleBoost[i].Play(fire.transform.position);
    }

    internal static int CountCharactersInRadius(Vector3 origin, float radius)
    {
        var count = 0;
        var characters = Character.AllCharacters;
        if (characters == null)
            return 0;
        for (var i = 0; i < characters.Count; i++)
        {
            var c = characters[i];
            if (c == null)
                continue;
            // A radius of -1 counts every character. Bots are included here, unlike in the player
            // checks above.
            if (radius == -1f || Vector3.Distance(c.Center, origin) <= radius)
                count++;
        }

        return count;
    }

    internal static void ApplyMoraleToCharactersInRadius(Vector3 origin, float radius, float stamina,
        bool sendToAll)
    {
        var characters = Character.AllCharacters;
        if (characters == null)
            return;
        // Recipients are gathered first so each boost carries the full nearby count. Characters
        // without a PhotonView are counted but receive nothing. With sendToAll the boost goes out
        // by RPC to all clients; otherwise it is applied locally.
        var nearby = new List<Character>();
        for (var i = 0; i < characters.Count; i++)
        {
            var c = characters[i];
            if (c == null)
                continue;
            if (radius == -1f || Vector3.Distance(c.Center, origin) <= radius)
                nearby.Add(c);
        }

        for (var i = 0; i < nearby.Count; i++)
        {
            var c = nearby[i];
            if (c.photonView == null)
                continue;
            if (sendToAll)
                c.photonView.RPC(nameof(Character.MoraleBoost), RpcTarget.All, stamina, nearby.Count);
            else
                c.MoraleBoost(stamina, nearby.Count);
        }
    }

    public static void CleanupFire(Campfire fire)
    {
        if (fire == null)
            return;

        PendingByInstanceId.Remove(fire.GetInstanceID());
    }

    /// <summary>
    /// Tracks one fire's deferral: whether it awaits unlock, whether the unlock was sent, and the
    /// earliest Time.time the unlock may be sent.
    /// </summary>
    private sealed class PendingCampfireState
    {
        public Campfire Fire;
        public bool AwaitingUnlock;
        public bool UnlockRpcSent;
        public float UnlockNotBefore;
    }
}
