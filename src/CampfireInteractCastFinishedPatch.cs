/*
 * Harmony patches on Campfire and MoraleBoost that change lighting, reviving and morale according
 * to two synced settings, restriction removal and respawning. With the restriction removed,
 * interacting with an unlit fire lights it directly. Its first Light_Rpc is held back: the segment
 * does not advance, no morale is given, and the fire is marked awaiting unlock, which stops it
 * burning out. Through ApplyCampfireProtection, the master later sends a second Light_Rpc once
 * everyone is alive and within radius, and that call grants the deferred morale. With respawning
 * on, interacting with a lit fire becomes a revive request and shows a revive prompt.
 */
using System;
using HarmonyLib;
using Photon.Pun;

namespace Healing_Campfires;

[HarmonyPatch(typeof(Campfire), "Interact_CastFinished")]
internal static class CampfireInteractCastFinishedPatch
{
    /// <summary>
    /// Returning false skips the game's own interaction. An inactive mod, a null instance or a
    /// portable stove always keeps vanilla behavior.
    /// </summary>
    private static bool Prefix(Campfire __instance, Character interactor)
    {
        if (!CampfireHealingMod.IsModActive || __instance == null || CampfireHealingMod.CampfireHelper.IsPortableStove(__instance))
            return true;

        if (__instance.Lit)
        {
            // A fire with an item cooking keeps the vanilla interaction, so cooking takes priority
            // over reviving.
            if (__instance.currentlyCookingItem != null)
                return true;

            if (CampfireRestrictionService.HoldReviveActive && CampfireRestrictionService.HasRevivablePlayers())
            {
                // The request goes to the master, or runs at once if this client is the master.
                // The vanilla interaction is skipped either way.
                CampfireRestrictionService.RequestReviveAt(__instance.transform.position);
                return false;
            }

            return true;
        }

        if (!CampfireHealingMod.syncedRemoveRestriction)
            return true;

        // Instead of running the original interaction, an unlit fire is lit for all clients by
        // calling Light_Rpc with updateSegment true and zero burn time. That call then enters the
        // deferral in the Light_Rpc prefix below.
        if (__instance.view != null)
            __instance.view.RPC(nameof(Campfire.Light_Rpc), RpcTarget.All, true, 0f);

        return false;
    }
}

[HarmonyPatch(typeof(Campfire), "Light_Rpc")]
internal static class CampfireLightRpcRestrictionPatch
{
    // __state layout: 0 = pass-through, 1 = first-light deferred (awaiting unlock),
    //                  2 = post-unlock morale grant (segment 2+).
    private static void Prefix(Campfire __instance, ref bool updateSegment, out int __state)
    {
        // Every early return leaves state 0, so the postfix treats the call as vanilla.
        __state = 0;

        if (!CampfireHealingMod.IsModActive || !CampfireHealingMod.syncedRemoveRestriction ||
            __instance == null || CampfireHealingMod.CampfireHelper.IsPortableStove(__instance))
            return;

        // A segment-advancing Light_Rpc on a fire that is already lit and still awaiting unlock is
        // the unlock sent by TryCompleteUnlock. Clearing the flag on every client lets the
        // original advance the segment and lets the postfix grant the held-back morale.
        if (updateSegment && __instance.Lit && CampfireRestrictionService.IsAwaitingUnlock(__instance))
        {
            CampfireRestrictionService.ClearAwaitingUnlock(__instance);
            __state = 2;
            return;
        }

        // Lights that do not advance a segment pass through unchanged.
        if (!updateSegment)
            return;

        // Any other segment-advancing light is a first light. The fire is marked awaiting unlock,
        // and updateSegment is cleared so the original does not move to the next segment yet.
        CampfireRestrictionService.MarkAwaitingUnlock(__instance);
        updateSegment = false;
        __state = 1;
    }

    private static void Postfix(Campfire __instance, bool updateSegment, int __state)
    {
        if (!CampfireHealingMod.IsModActive || __instance == null)
            return;

        if (CampfireHealingMod.CampfireHelper.IsPortableStove(__instance))
            return;

        // Respawn runs on a first light, either deferred (state 1) or vanilla with the restriction
        // off (state 0 with updateSegment true). The unlock call (state 2) does not respawn again.
        var firstLightPipeline = __state == 1 || (__state == 0 && updateSegment && !CampfireHealingMod.syncedRemoveRestriction);
        if (firstLightPipeline && CampfireHealingMod.syncedRespawnEnabled)
            CampfireHealingMod.RespawnAllDeadPlayers(__instance.transform.position);

        // State 1 marks the fire started and plays its start effects without morale. State 2
        // grants the morale held back at that point.
        if (__state == 1)
            CampfireRestrictionService.SkipVanillaFirstLightMorale(__instance);

        if (__state == 2)
            CampfireRestrictionService.GrantDeferredMorale(__instance);
    }
}

[HarmonyPatch(typeof(MoraleBoost), "SpawnMoraleBoost")]
internal static class MoraleBoostSpawnPatch
{
    private static bool Prefix(UnityEngine.Vector3 origin, float radius, ref float baselineStaminaBoost,
        float staminaBoostPerAdditionalScout, bool sendToAll, int minScouts, ref bool __result)
    {
        // This check runs before IsModActive because ShouldSuppressMoraleBoost already returns
        // false when the mod is inactive. Any boost whose origin lies within the morale radius of
        // a fire awaiting unlock is cancelled with a false result.
        if (CampfireRestrictionService.ShouldSuppressMoraleBoost(origin))
        {
            __result = false;
            return false;
        }

        if (!CampfireHealingMod.IsModActive)
            return true;

        // Because this is a ref parameter, the original method uses the synced stamina value
        // instead of its own baseline.
        baselineStaminaBoost = CampfireHealingMod.syncedMoraleBoostStamina;

        // With the restriction removed, a boost needs every non-bot player to be alive, not passed
        // out, and within radius of the origin. TryCompleteUnlock checks the same condition before
        // sending the unlock that leads to GrantDeferredMorale.
        if (CampfireHealingMod.syncedRemoveRestriction &&
            !CampfireRestrictionService.AllPlayersAliveAndInRadius(origin, radius))
        {
            __result = false;
            return false;
        }

        return true;
    }
}

[HarmonyPatch(typeof(Campfire), nameof(Campfire.CanBurnOut), MethodType.Getter)]
internal static class CampfireCanBurnOutPatch
{
    private static void Postfix(Campfire __instance, ref bool __result)
    {
        // Only a true result is overridden: a fire awaiting unlock is reported as unable to burn
        // out.
        if (!__result || __instance == null)
            return;

        if (CampfireRestrictionService.IsAwaitingUnlock(__instance))
            __result = false;
    }
}

[HarmonyPatch(typeof(Campfire), "GetInteractionText")]
internal static class CampfireGetInteractionTextPatch
{
    private static bool Prefix(Campfire __instance, ref string __result)
    {
        if (!CampfireHealingMod.IsModActive || __instance == null ||
            CampfireHealingMod.CampfireHelper.IsPortableStove(__instance))
        {
            return true;
        }

        // This is true only when the local character holds an item whose cooking component allows
        // cooking. A null anywhere along the chain gives false.
        var holdingCookable = Character.localCharacter != null && Character.localCharacter.data != null &&
                              Character.localCharacter.data.currentItem != null &&
                              Character.localCharacter.data.currentItem.cooking != null &&
                              Character.localCharacter.data.currentItem.cooking.canBeCooked;

        // On a lit fire, the revive prompt replaces the normal text while someone is revivable,
        // unless the local player holds something cookable. The far-player list is appended only
        // when the restriction is removed.
        if (__instance.Lit && CampfireRestrictionService.HoldReviveActive &&
            CampfireRestrictionService.HasRevivablePlayers() && !holdingCookable)
        {
            var suffix = CampfireHealingMod.syncedRemoveRestriction
                ? CampfireRestrictionService.BuildFarPlayersPrintout(__instance)
                : string.Empty;
            __result = CampfireRestrictionService.LocalizedPrompt("REVIVE", "REVIVE") + suffix;
            return false;
        }

        if (!CampfireHealingMod.syncedRemoveRestriction)
            return true;

        // With the restriction removed, every prompt carries the list of dead, passed out and
        // out-of-range players. Lit fires show COOK in both branches below.
        var printout = CampfireRestrictionService.BuildFarPlayersPrintout(__instance);
        if (!__instance.Lit)
        {
            __result = CampfireRestrictionService.LocalizedPrompt("LIGHT", "LIGHT") + printout;
            return false;
        }

        if (holdingCookable)
        {
            __result = CampfireRestrictionService.LocalizedPrompt("COOK", "COOK") + printout;
            return false;
        }

        __result = CampfireRestrictionService.LocalizedPrompt("COOK", "COOK") + printout;
        return false;
    }
}

/// <summary>
/// Allows hold-revive interaction at a lit campfire when the vanilla check rejects the interactor.
/// </summary>
[HarmonyPatch(typeof(Campfire), nameof(Campfire.IsInteractible))]
internal static class CampfireIsInteractiblePatch
{
    /// <summary>
    /// The postfix only turns a false result into true. Any exception is logged, and the vanilla
    /// result stays in place.
    /// </summary>
    private static void Postfix(Campfire __instance, Character interactor, ref bool __result)
    {
        try
        {
            if (__result || __instance == null || interactor == null)
                return;

            if (!CampfireRestrictionService.HoldReviveActive)
                return;

            if (CampfireHealingMod.CampfireHelper.IsPortableStove(__instance))
                return;

            if (__instance.Lit && CampfireRestrictionService.HasRevivablePlayers())
                __result = true;
        }
        catch (Exception ex)
        {
            CampfireHealingMod.Log?.LogError(
                $"[Healing Campfires] IsInteractible postfix failed: {ex.Message}");
        }
    }
}

[HarmonyPatch(typeof(Campfire), nameof(Campfire.IsConstantlyInteractable))]
internal static class CampfireIsConstantlyInteractablePatch
{
    /// <summary>
    /// This mirrors the IsInteractible postfix so that both checks agree while a revive is
    /// possible.
    /// </summary>
    private static void Postfix(Campfire __instance, Character interactor, ref bool __result)
    {
        try
        {
            if (__result || __instance == null || interactor == null)
                return;

            if (!CampfireRestrictionService.HoldReviveActive)
                return;

            if (CampfireHealingMod.CampfireHelper.IsPortableStove(__instance))
                return;

            if (__instance.Lit && CampfireRestrictionService.HasRevivablePlayers())
                __result = true;
        }
        catch (Exception ex)
        {
            CampfireHealingMod.Log?.LogError(
                $"[Healing Campfires] IsConstantlyInteractable postfix failed: {ex.Message}");
        }
    }
}

[HarmonyPatch(typeof(Campfire), "ApplyCampfireProtection")]
internal static class CampfirePendingUnlockPatch
{
    /// <summary>
    /// Each call on a lit fire gives the master a chance to send the unlock. TryCompleteUnlock
    /// performs all the other checks.
    /// </summary>
    private static void Postfix(Campfire __instance)
    {
        if (__instance == null || !__instance.Lit)
            return;

        CampfireRestrictionService.TryCompleteUnlock(__instance);
    }
}

[HarmonyPatch(typeof(Campfire), "Extinguish_Rpc")]
internal static class CampfireExtinguishCleanupPatch
{
    /// <summary>
    /// Dropping the pending entry means a later light starts without stale awaiting-unlock state.
    /// </summary>
    private static void Postfix(Campfire __instance)
    {
        CampfireRestrictionService.CleanupFire(__instance);
    }
}
