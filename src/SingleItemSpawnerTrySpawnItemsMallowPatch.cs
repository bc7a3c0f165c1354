/*
 * Lets the campfire food service replace a spawner's spawn, then reports whichever views resulted.
 */
using System.Collections.Generic;
using HarmonyLib;
using Photon.Pun;

namespace Healing_Campfires;

/// <summary>
/// Chance for Glizzy instead of vanilla Mallow on campfire food spawners.
/// </summary>
[HarmonyPatch(typeof(SingleItemSpawner), "TrySpawnItems")]
internal static class SingleItemSpawnerTrySpawnItemsMallowPatch
{
    private static bool Prefix(SingleItemSpawner __instance, ref List<PhotonView> __result)
    {
        if (CampfireDynamicMallowService.TrySpawnCampfireFoodWithGlizzyChance(__instance, out var views))
        {
            // A handled spawn returns the service's views, or an empty list, and skips the
            // original. Harmony still runs the postfix with this list.
            __result = views ?? new List<PhotonView>();
            return false;
        }

        return true;
    }

    private static void Postfix(SingleItemSpawner __instance, List<PhotonView> __result)
    {
        CampfireDynamicMallowService.TrackVanillaSpawnedViews(__instance, __result);
    }
}
