/*
 * Overrides each campfire's morale radius with the synced setting. It remembers the first radius
 * it saw per instance id, so a zero setting restores that radius.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Healing_Campfires;

internal static class CampfireRadiusService
{
    /// <summary>
    /// The radius is recorded once per instance and later applies never overwrite it, so it stays
    /// the pre-override value.
    /// </summary>
    private static readonly Dictionary<int, float> OriginalRadiusById = new Dictionary<int, float>();

    public static void RegisterAndApply(Campfire fire)
    {
        if (fire == null)
            return;

        var id = fire.GetInstanceID();
        if (!OriginalRadiusById.ContainsKey(id))
            OriginalRadiusById[id] = fire.moraleBoostRadius;

        Apply(fire);
    }

    public static void Apply(Campfire fire)
    {
        if (fire == null)
            return;

        var id = fire.GetInstanceID();
        if (!OriginalRadiusById.TryGetValue(id, out var original))
        {
            original = fire.moraleBoostRadius;
            OriginalRadiusById[id] = original;
        }

        const float defaultPortableStoveMoraleRadius = 6f;
        var applied = CampfireHealingMod.syncedMoraleBoostRadius;
        // For example, a synced radius of 10 gives 10, and 0 restores the original. A portable
        // stove whose original is 0 or less gets 6.
        fire.moraleBoostRadius = applied > 0f
            ? applied
            : (original > 0f || !CampfireHealingMod.CampfireHelper.IsPortableStove(fire)
                ? original
                : defaultPortableStoveMoraleRadius);
    }

    public static void ApplyToAllCampfires()
    {
        // Inactive objects are included.
        var fires = Object.FindObjectsByType<Campfire>(FindObjectsInactive.Include, FindObjectsSortMode.None);
        for (var i = 0; i < fires.Length; i++)
            RegisterAndApply(fires[i]);
    }

    public static void Cleanup(Campfire fire)
    {
        if (fire == null)
            return;

        OriginalRadiusById.Remove(fire.GetInstanceID());
    }
}
