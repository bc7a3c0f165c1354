using HarmonyLib;
using UnityEngine;

namespace Healing_Campfires;

/// <summary>
/// Runs after a campfire spawns its starting items.
/// </summary>
[HarmonyPatch(typeof(MapHandler), "SpawnCampfireItems")]
internal static class MapHandlerSpawnCampfireItemsMallowPatch
{
    /// <summary>
    /// Postfix, so the campfire's vanilla items already exist when the service receives the root.
    /// </summary>
    private static void Postfix(GameObject campfireRoot)
    {
        CampfireDynamicMallowService.OnCampfireItemsSpawned(campfireRoot);
    }
}
