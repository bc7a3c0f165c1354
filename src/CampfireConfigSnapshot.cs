/*
 * Holds one complete set of campfire settings as plain mutable fields, used both for the local
 * configuration and for a snapshot received from the host; CampfireConfigSyncService turns it into
 * key=value text and back. The initializers are the values a received snapshot keeps for any key
 * the payload omits, because TryDeserialize starts from a fresh instance.
 */
namespace Healing_Campfires
{
    internal sealed class CampfireConfigSnapshot
    {
        // ── Healing ───────────────────────────────────────────────────────────
        public float HealPerSecond         = 0.025f;
        public bool  HealAfflictionsEnabled = true;   // master heal switch
        public bool  HealAllStatuses        = true;   // heal every supported status

        // ── Respawn ───────────────────────────────────────────────────────────
        public bool RespawnEnabled        = true;
        public bool RevivePassedOut       = false;
        public bool EnforceRevivePenalty  = false;

        // ── Negative status blocker ───────────────────────────────────────────
        public bool BlockNegativeStatus   = true;
        public bool BlockAllStatuses      = true;   // block every supported status

        // ── Location restriction re-entry ─────────────────────────────────────
        public bool RemoveRestriction     = true;

        // ── Mallows ───────────────────────────────────────────────────────────
        public bool  DynamicMallows        = true;
        public bool  MallowDecrease        = true;
        public bool  MallowMultiplierEnabled = false;
        public int   MallowMultiplier      = 2;

        // ── Glizzy ────────────────────────────────────────────────────────────
        public float GlizzyChance          = 0.25f;

        // ── Backpack ──────────────────────────────────────────────────────────
        public bool DynamicBackpacks       = true;
        public bool BackpackDecrease       = true;

        // ── Morale boost ──────────────────────────────────────────────────────
        public float MoraleBoostRadius;
        public bool  EnableSoloMoraleBoost = true;
        public float MoraleBoostStamina    = 0.25f;

        // ── Per-type heal toggles ─────────────────────────────────────────────
        public bool HealInjury;
        public bool HealDrowsy;
        public bool HealPoison;
        public bool HealCold;
        public bool HealCurse;
        public bool HealHunger;
        public bool HealHot;
        public bool HealThorns;
        public bool HealSpores;
        public bool HealWeb;
        public bool HealCrab;
        public bool HealPetrify;

        // ── Per-type negative-status blocker toggles ──────────────────────────
        public bool BlockInjury  = false;
        public bool BlockCold    = false;
        public bool BlockPoison  = false;
        public bool BlockCrab    = false;
        public bool BlockCurse   = false;
        public bool BlockDrowsy  = false;
        public bool BlockHot     = false;
        public bool BlockThorns  = false;
        public bool BlockSpores  = false;
        public bool BlockWeb     = false;
        public bool BlockPetrify = false;
    }
}
