/*
 * Keeps each campfire's morale radius bookkeeping tied to its lifetime: Awake records and applies
 * the radius, and OnDestroy drops the stored original.
 */
using HarmonyLib;

namespace Healing_Campfires;

[HarmonyPatch(typeof(Campfire), "Awake")]
internal static class CampfireAwakeRadiusPatch
{
    private static void Postfix(Campfire __instance)
    {
        CampfireRadiusService.RegisterAndApply(__instance);
    }
}

[HarmonyPatch(typeof(Campfire), "OnDestroy")]
internal static class CampfireOnDestroyRadiusPatch
{
    private static void Prefix(Campfire __instance)
    {
        CampfireRadiusService.Cleanup(__instance);
    }
}
