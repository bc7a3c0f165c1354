/*
 * Adds healing, status blocking and revives around lit campfires in a BepInEx plugin, plus dynamic
 * marshmallow and backpack piles. Awake binds every option, copies them into static synced* fields
 * through ApplySnapshot, and hooks change handlers. It then starts the authorization and
 * restriction services and applies each Harmony patch class. The patches and CampfireHelper read
 * only the synced* statics, never the ConfigEntry objects, so a snapshot that replaces those
 * statics changes behaviour for every patch at once. The ApplyCampfireProtection postfix sets a
 * short "near a lit fire" mark that the AddStatus and AdjustStatus prefixes check.
 * RespawnAllDeadPlayers sends revive RPCs that the revive postfix can follow with forced
 * penalties.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using Photon.Pun;
using Zorro.Core;
using PhotonHashtable = ExitGames.Client.Photon.Hashtable;
using HarmonyLib;
using UnityEngine;
using UnityEngine.SceneManagement;
using Object = UnityEngine.Object;

namespace Healing_Campfires
{
    /// <summary>
    /// Both dependencies are hard, so BepInEx will not load this plugin unless PEAKLib.Core and the
    /// Photon custom-props utility are present.
    /// </summary>
    [BepInDependency("com.github.PEAKModding.PEAKLib.Core", BepInDependency.DependencyFlags.HardDependency)]
    [BepInDependency(PhotonCustomPropsPluginGuid, BepInDependency.DependencyFlags.HardDependency)]
    [BepInPlugin(PluginGuid, PluginName, PluginVersion)]
    public class CampfireHealingMod : BaseUnityPlugin
    {
        /// <summary>
        /// Also used as the Harmony instance id in Awake, so every patch this plugin applies is
        /// registered under this id.
        /// </summary>
        public const string PluginGuid = "campfiremaker.Healing_Campfires";
        public const string PluginName = "Healing Campfires";
        public const string PluginVersion = "4.5.1";
        // PhotonCustomPropsUtils — PUN room props (dynamic mallows + remove restriction sync).
        public const string PhotonCustomPropsPluginGuid = "com.snosz.photoncustompropsutils";

        /// <summary>
        /// Set once in Awake. It is null before this plugin's Awake has run, so callers reaching
        /// ApplySnapshot or BuildSnapshot through it must not run earlier.
        /// </summary>
        public static CampfireHealingMod Instance { get; private set; }

        // ── Config: Dynamic Mallows (host authoritative; broadcast via Photon room)

        private ConfigEntry<bool> _dynamicMallows;
        /// <summary>
        /// The ConfigEntry fields are the local BepInEx file values. Apart from the load log line,
        /// they are read only by BuildSnapshot, which is where each one is validated or clamped.
        /// </summary>
        private ConfigEntry<bool> _mallowDecrease;
        private ConfigEntry<bool> _mallowMultiplierEnabled;
        /// <summary>
        /// Kept as a string rather than an int so free text in the config file still resolves
        /// through ParseMallowMultiplier instead of failing to bind.
        /// </summary>
        private ConfigEntry<string> _mallowMultiplier;
        private ConfigEntry<float> _glizzyChance;
        private ConfigEntry<bool> _dynamicBackpacks;
        private ConfigEntry<bool> _backpackDecrease;
        private ConfigEntry<bool> _enableSoloMoraleBoost;
        private ConfigEntry<float> _moraleBoostStamina;
        private ConfigEntry<float> _moraleBoostRadius;
        private ConfigEntry<bool> _removeRestriction;
        // ── Config: Respawn
        private ConfigEntry<bool> _respawnEnabled;
        /// <summary>
        /// Widens revives from dead-only to also include fully passed-out characters (see
        /// RespawnAllDeadPlayers).
        /// </summary>
        private ConfigEntry<bool> _revivePassedOut;
        /// <summary>
        /// Decides the applyStatus flag sent with each campfire revive RPC, which in turn decides
        /// whether the revive postfix forces Curse and Hunger.
        /// </summary>
        private ConfigEntry<bool> _enforceRevivePenalty;

        // ── Config: Heal ──────────────────────────────────────────────────────
        private ConfigEntry<bool> _healAfflictionsEnabled;
        /// <summary>
        /// Not clamped by BuildSnapshot or ApplySnapshot. A zero or negative value simply makes
        /// ApplyContinuousHealing return without healing.
        /// </summary>
        private ConfigEntry<float> _healPerSecond;
        /// <summary>
        /// When true, every Heal* per-type toggle below is ignored.
        /// </summary>
        private ConfigEntry<bool> _healAllStatuses;
        private ConfigEntry<bool> _healInjury;
        private ConfigEntry<bool> _healDrowsy;
        private ConfigEntry<bool> _healPoison;
        private ConfigEntry<bool> _healCold;
        private ConfigEntry<bool> _healCurse;
        private ConfigEntry<bool> _healHunger;
        private ConfigEntry<bool> _healHot;
        private ConfigEntry<bool> _healThorns;
        private ConfigEntry<bool> _healSpores;
        private ConfigEntry<bool> _healWeb;
        private ConfigEntry<bool> _healCrab;
        private ConfigEntry<bool> _healPetrify;

        // ── Config: Block ─────────────────────────────────────────────────────
        private ConfigEntry<bool> _blockNegativeStatus;
        /// <summary>
        /// When true, every Block* per-type toggle below is ignored by ShouldBlockStatus.
        /// </summary>
        private ConfigEntry<bool> _blockAllStatuses;
        private ConfigEntry<bool> _blockInjury;
        private ConfigEntry<bool> _blockCold;
        private ConfigEntry<bool> _blockPoison;
        private ConfigEntry<bool> _blockCrab;
        private ConfigEntry<bool> _blockCurse;
        private ConfigEntry<bool> _blockDrowsy;
        private ConfigEntry<bool> _blockHot;
        private ConfigEntry<bool> _blockThorns;
        private ConfigEntry<bool> _blockSpores;
        private ConfigEntry<bool> _blockWeb;
        private ConfigEntry<bool> _blockPetrify;

        // Host-synced effective values (copied from host on join).
        internal static bool syncedDynamicMallows;
        internal static bool syncedMallowDecrease;
        internal static bool syncedMallowMultiplierEnabled;
        /// <summary>
        /// Kept at 1 or more by ApplySnapshot, so a target of players × multiplier never drops
        /// below the player count.
        /// </summary>
        internal static int syncedMallowMultiplier;
        /// <summary>
        /// Held in 0..1 by ApplySnapshot.
        /// </summary>
        internal static float syncedGlizzyChance;
        internal static bool syncedDynamicBackpacks;
        internal static bool syncedBackpackDecrease;
        internal static bool syncedEnableSoloMoraleBoost;
        internal static float syncedMoraleBoostStamina;
        internal static float syncedMoraleBoostRadius;

        /// <summary>
        /// Read once per heal tick by ApplyContinuousHealing.
        /// </summary>
        internal static bool syncedHealAfflictionsEnabled;
        internal static float syncedHealPerSecond;
        internal static bool syncedHealAllStatuses;
        internal static bool syncedHealInjury;
        internal static bool syncedHealDrowsy;
        internal static bool syncedHealPoison;
        internal static bool syncedHealCold;
        internal static bool syncedHealCurse;
        internal static bool syncedHealHunger;
        internal static bool syncedHealHot;
        internal static bool syncedHealThorns;
        internal static bool syncedHealSpores;
        internal static bool syncedHealWeb;
        internal static bool syncedHealCrab;
        internal static bool syncedHealPetrify;

        /// <summary>
        /// Revive flags. RespawnAllDeadPlayers reads syncedRevivePassedOut and
        /// syncedEnforceRevivePenalty, and the revive postfix reads all three.
        /// </summary>
        internal static bool syncedRespawnEnabled;
        internal static bool syncedBlockNegativeStatus;
        internal static bool syncedBlockAllStatuses;
        /// <summary>
        /// Carried in the snapshot; the campfire restriction logic is expected to read this value
        /// rather than the local entry.
        /// </summary>
        internal static bool syncedRemoveRestriction;
        internal static bool syncedRevivePassedOut;
        internal static bool syncedEnforceRevivePenalty;

        /// <summary>
        /// Per-type block flags, consulted by ShouldBlockStatus only when syncedBlockAllStatuses is
        /// false.
        /// </summary>
        internal static bool syncedBlockInjury;
        internal static bool syncedBlockCold;
        internal static bool syncedBlockPoison;
        internal static bool syncedBlockCrab;
        internal static bool syncedBlockCurse;
        internal static bool syncedBlockDrowsy;
        internal static bool syncedBlockHot;
        internal static bool syncedBlockThorns;
        internal static bool syncedBlockSpores;
        internal static bool syncedBlockWeb;
        internal static bool syncedBlockPetrify;

        /// <summary>Host-only: snapshot local config for broadcast. Clients never overwrite synced values from BepInEx.</summary>
        internal CampfireConfigSnapshot BuildSnapshot() => new CampfireConfigSnapshot
        {
            HealPerSecond = _healPerSecond.Value,
            MoraleBoostRadius = Math.Max(0f, _moraleBoostRadius.Value),
            HealAfflictionsEnabled = _healAfflictionsEnabled.Value,
            HealAllStatuses = _healAllStatuses.Value,
            RespawnEnabled = _respawnEnabled.Value,
            BlockNegativeStatus = _blockNegativeStatus.Value,
            BlockAllStatuses = _blockAllStatuses.Value,
            RemoveRestriction = _removeRestriction.Value,
            RevivePassedOut = _revivePassedOut.Value,
            EnforceRevivePenalty = _enforceRevivePenalty.Value,
            DynamicMallows = _dynamicMallows.Value,
            MallowDecrease = _mallowDecrease.Value,
            MallowMultiplierEnabled = _mallowMultiplierEnabled.Value,
            MallowMultiplier = ParseMallowMultiplier(_mallowMultiplier.Value),
            GlizzyChance = Mathf.Clamp01(_glizzyChance.Value),
            DynamicBackpacks = _dynamicBackpacks.Value,
            BackpackDecrease = _backpackDecrease.Value,
            EnableSoloMoraleBoost = _enableSoloMoraleBoost.Value,
            MoraleBoostStamina = Mathf.Clamp01(_moraleBoostStamina.Value),
            HealInjury = _healInjury.Value,
            HealDrowsy = _healDrowsy.Value,
            HealPoison = _healPoison.Value,
            HealCold = _healCold.Value,
            HealCurse = _healCurse.Value,
            HealHunger = _healHunger.Value,
            HealHot = _healHot.Value,
            HealThorns = _healThorns.Value,
            HealSpores = _healSpores.Value,
            HealWeb = _healWeb.Value,
            HealCrab = _healCrab.Value,
            HealPetrify = _healPetrify.Value,
            BlockInjury = _blockInjury.Value,
            BlockCold = _blockCold.Value,
            BlockPoison = _blockPoison.Value,
            BlockCrab = _blockCrab.Value,
            BlockCurse = _blockCurse.Value,
            BlockDrowsy = _blockDrowsy.Value,
            BlockHot = _blockHot.Value,
            BlockThorns = _blockThorns.Value,
            BlockSpores = _blockSpores.Value,
            BlockWeb = _blockWeb.Value,
            BlockPetrify = _blockPetrify.Value,
        };

        /// <summary>Apply host snapshot to local synced* — everyone uses this path via gameplay sync; clients do NOT write their BepInEx file.</summary>
        internal void ApplySnapshot(CampfireConfigSnapshot snapshot)
        {
            // A null snapshot leaves every synced value as it was rather than resetting anything.
            if (snapshot == null) return;

            syncedHealPerSecond = snapshot.HealPerSecond;
            // Clamps are applied again here, so values from any snapshot stay in range: a radius
            // of -3 becomes 0, a multiplier of 0 becomes 1, and a glizzy chance of 1.7 becomes 1.
            syncedMoraleBoostRadius = Math.Max(0f, snapshot.MoraleBoostRadius);
            syncedHealAfflictionsEnabled = snapshot.HealAfflictionsEnabled;
            syncedHealAllStatuses = snapshot.HealAllStatuses;
            syncedHealInjury = snapshot.HealInjury;
            syncedHealDrowsy = snapshot.HealDrowsy;
            syncedHealPoison = snapshot.HealPoison;
            syncedHealCold = snapshot.HealCold;
            syncedHealCurse = snapshot.HealCurse;
            syncedHealHunger = snapshot.HealHunger;
            syncedHealHot = snapshot.HealHot;
            syncedHealThorns = snapshot.HealThorns;
            syncedHealSpores = snapshot.HealSpores;
            syncedHealWeb = snapshot.HealWeb;
            syncedHealCrab = snapshot.HealCrab;
            syncedHealPetrify = snapshot.HealPetrify;

            syncedRespawnEnabled = snapshot.RespawnEnabled;
            syncedBlockNegativeStatus = snapshot.BlockNegativeStatus;
            syncedBlockAllStatuses = snapshot.BlockAllStatuses;
            syncedRemoveRestriction = snapshot.RemoveRestriction;
            syncedRevivePassedOut = snapshot.RevivePassedOut;
            syncedEnforceRevivePenalty = snapshot.EnforceRevivePenalty;

            syncedDynamicMallows = snapshot.DynamicMallows;
            syncedMallowDecrease = snapshot.MallowDecrease;
            syncedMallowMultiplierEnabled = snapshot.MallowMultiplierEnabled;
            // Example: a snapshot carrying MallowMultiplier 0 is stored as 1.
            syncedMallowMultiplier = Math.Max(1, snapshot.MallowMultiplier);
            syncedGlizzyChance = Mathf.Clamp01(snapshot.GlizzyChance);
            syncedDynamicBackpacks = snapshot.DynamicBackpacks;
            syncedBackpackDecrease = snapshot.BackpackDecrease;
            syncedEnableSoloMoraleBoost = snapshot.EnableSoloMoraleBoost;
            syncedMoraleBoostStamina = Mathf.Clamp01(snapshot.MoraleBoostStamina);

            syncedBlockInjury = snapshot.BlockInjury;
            syncedBlockCold = snapshot.BlockCold;
            syncedBlockPoison = snapshot.BlockPoison;
            syncedBlockCrab = snapshot.BlockCrab;
            syncedBlockCurse = snapshot.BlockCurse;
            syncedBlockDrowsy = snapshot.BlockDrowsy;
            syncedBlockHot = snapshot.BlockHot;
            syncedBlockThorns = snapshot.BlockThorns;
            syncedBlockSpores = snapshot.BlockSpores;
            syncedBlockWeb = snapshot.BlockWeb;
            syncedBlockPetrify = snapshot.BlockPetrify;

            // Must stay after the radius assignment above, since this pushes
            // syncedMoraleBoostRadius out to the campfires in the scene.
            CampfireRadiusService.ApplyToAllCampfires();
        }

        // ── Logger accessible from harmony helpers ────────────────────────────
        public static ManualLogSource Log { get; private set; }

        /// <summary>
        /// Every Harmony patch below returns early when this is false, leaving the game's own
        /// behaviour untouched.
        /// </summary>
        public static bool IsModActive => CampfireModAuthorizationService.IsGameplayEnabled;

        /// <summary>
        /// Revives every human character that is dead, or fully passed out when RevivePassedOut is
        /// on, near the given campfire position. It then asks the restriction service to delay the
        /// segment unlock if anyone was revived.
        /// </summary>
        internal static void RespawnAllDeadPlayers(Vector3 position)
        {
            // Only the master client sends revive RPCs, so a revive is issued once rather than
            // once per client.
            if (!PhotonNetwork.IsMasterClient) return;
            List<Character> allChars = Character.AllCharacters;
            if (allChars == null) return;

            // When the penalty is enforced, applyStatus is sent as false. The revive postfix
            // treats applyStatus false together with segment -1 as a campfire revive and adds
            // Curse and Hunger itself. When not enforced, the game's own status handling runs
            // instead.
            bool applyStatus = !syncedEnforceRevivePenalty;
            int revivedCount = 0;

            foreach (Character character in allChars)
            {
                // Bots and characters without data are never revived here.
                if (character == null || character.data == null || character.isBot)
                {
                    continue;
                }

                // Example: with RevivePassedOut off, a character with fullyPassedOut true but dead
                // false is skipped.
                bool needsRevive = character.data.dead || (syncedRevivePassedOut && character.data.fullyPassedOut);
                if (!needsRevive)
                {
                    continue;
                }

                // Without a PhotonView the RPC cannot be sent; the character is skipped and is not
                // counted.
                if (character.photonView == null)
                {
                    continue;
                }

                // Position is 1.5 units above the fire plus a random offset of up to 2 units in
                // any direction. Each revived player therefore lands at most 3.5 units from the
                // fire and spread apart from the others.
                Vector3 revivePosition = position + Vector3.up * 1.5f + UnityEngine.Random.insideUnitSphere * 2f;
                // Sent to RpcTarget.All so every client runs the revive and its postfix. The
                // trailing -1 is the segment value the revive postfix uses to tell a campfire
                // revive from a statue revive.
                character.photonView.RPC("RPCA_ReviveAtPosition", RpcTarget.All, revivePosition, applyStatus, -1);
                revivedCount++;
            }

            // The unlock delay and log run only when at least one character was actually revived.
            if (revivedCount > 0)
            {
                CampfireRestrictionService.DelayUnlockAfterRevive(position);
                Log?.LogInfo($"Revived {revivedCount} dead/passed-out player(s) at campfire (enforcePenalty={syncedEnforceRevivePenalty}).");
            }
        }

        /// <summary>
        /// Bind order matters: every entry must be bound before BuildSnapshot reads it. Change
        /// handlers are attached only after the initial ApplySnapshot, so this first copy does not
        /// trigger a resync.
        /// </summary>
        private void Awake()
        {
            Instance = this;
            Log = Logger;

            // ── Dynamic Mallows (host authoritative; synced via Photon room) ──

            _dynamicMallows = Config.Bind(
                "Dynamic Mallows", "EnableDynamicMallows", true,
                "Match campfire marshmallow/glizzy pile size to current room player count (including late joiners).");

            _mallowDecrease = Config.Bind(
                "Dynamic Mallows", "AllowMallowDecrease", true,
                "When players leave, remove unclaimed pile mallows down to the target count. Increase always happens while EnableDynamicMallows is on.");

            _mallowMultiplierEnabled = Config.Bind(
                "Dynamic Mallows", "EnableMallowMultiplier", false,
                "Multiply target mallow count by MallowMultiplier (players * multiplier). Works with or without AllowMallowDecrease.");

            _mallowMultiplier = Config.Bind(
                "Dynamic Mallows", "MallowMultiplier", "2",
                "Target mallows = players * this value when EnableMallowMultiplier is on. Type a whole number (minimum 1).");

            // The AcceptableValueRange keeps edits within 0..1. BuildSnapshot and ApplySnapshot
            // still clamp the value, so a hand-edited file cannot push it out of range.
            _glizzyChance = Config.Bind(
                "Dynamic Mallows", "GlizzyChance", 0.25f,
                new ConfigDescription(
                    "Chance (0.00-1.00) each campfire food spawn is a Glizzy (vanilla spawners + extras). Remainder are Marshmallows. 0.01 = 1%, 0.5 = 50/50, 1.0 = always Glizzy.",
                    new AcceptableValueRange<float>(0f, 1f)));

            _dynamicBackpacks = Config.Bind(
                "Dynamic Mallows", "EnableDynamicBackpacks", true,
                "Match campfire backpack count to current room player count (including late joiners). Spawns extras with slight X/Z scatter so they do not overlap.");

            _backpackDecrease = Config.Bind(
                "Dynamic Mallows", "AllowBackpackDecrease", true,
                "When players leave, remove unclaimed campfire backpacks down to the target count. Increase always happens while EnableDynamicBackpacks is on.");

            _enableSoloMoraleBoost = Config.Bind(
                "Morale Boosts", "EnableSoloMoraleBoost", true,
                "Legacy (kept for sync). Morale waiting is controlled by EnableRemoveRestriction: when that is on, morale waits until every living lobby player is in radius; when off, vanilla lighting/morale rules apply.");

            _moraleBoostStamina = Config.Bind(
                "Morale Boosts", "MoraleBoostStamina", 0.25f,
                new ConfigDescription(
                    "Extra stamina granted by a campfire morale boost (0.00-1.00). Vanilla baseline is 0.25.",
                    new AcceptableValueRange<float>(0f, 1f)));

            // 0 keeps each campfire's own radius. BuildSnapshot turns any negative value into 0.
            _moraleBoostRadius = Config.Bind(
                "Morale Boosts", "MoraleBoostRadius", 0f,
                "Override each progression campfire's moraleBoostRadius (0 = vanilla per-campfire). Affects NoHunger, injury burst, heal, block, lighting gather, morale, and unlock radius together.");

            _removeRestriction = Config.Bind(
                "Remove Restriction", "EnableRemoveRestriction", true,
                "Allow lighting a campfire without everyone nearby. Defers morale boost and next-segment unlock until every living lobby player is inside moraleBoostRadius. When off, lighting/morale use vanilla everyone-in-range rules (no extra multi-player morale gate).");

            _respawnEnabled = Config.Bind("Campfire Revives", "RespawnOnCampfire", true,
                "Revive eligible players when a progression campfire is lit, and allow hold-interact revive on already-lit campfires (dead always; passed-out only if RevivePassedOut is on).");

            _revivePassedOut = Config.Bind("Campfire Revives", "RevivePassedOut", false,
                "When on, campfire revives also include fully passed-out players. When off, only fully dead players are revived.");

            _enforceRevivePenalty = Config.Bind("Campfire Revives", "EnforceRevivePenalty", false,
                "When off, campfire revives use vanilla Curse (Ascents.revivalCurse) + Hunger (0.3). When on, force both on campfire revives only (ignores Block; Heal can still clear them at the fire). Hunger uses SetStatus so campfire NoHunger cannot block it.");

            _healAfflictionsEnabled = Config.Bind(
                "Heal Afflictions", "HealAfflictions", true,
                "Master toggle for continuous campfire healing.");

            _healPerSecond = Config.Bind(
                "Heal Afflictions", "HealPerSecond", 0.025f,
                "Affliction removed once per second while inside moraleBoostRadius of a lit campfire");

            _healAllStatuses = Config.Bind(
                "Heal Afflictions", "HealAllStatuses", true,
                "When on (default), continuously heal all supported statuses near campfires including Petrify (ignores per-type Heal toggles). Turn off to customize with the individual Heal* options. Vanilla first-light Injury/Petrify -0.2 still applies separately.");

            _healInjury = Config.Bind(
                "Heal Afflictions", "HealInjury", false,
                "Continuously heal Injury near campfires (only used when HealAllStatuses is off). Off = only vanilla first-light Injury -0.2.");

            _healDrowsy = Config.Bind(
                "Heal Afflictions", "HealDrowsy", false,
                "Continuously heal Drowsy near campfires (only used when HealAllStatuses is off)");

            _healPoison = Config.Bind(
                "Heal Afflictions", "HealPoison", false,
                "Continuously heal Poison near campfires (only used when HealAllStatuses is off)");

            _healCold = Config.Bind(
                "Heal Afflictions", "HealCold", false,
                "Continuously heal Cold near campfires (only used when HealAllStatuses is off)");

            _healCurse = Config.Bind(
                "Heal Afflictions", "HealCurse", false,
                "Continuously heal Curse near campfires (only used when HealAllStatuses is off)");

            _healHunger = Config.Bind(
                "Heal Afflictions", "HealHunger", false,
                "Continuously heal Hunger near campfires (only used when HealAllStatuses is off; vanilla NoHunger still prevents new hunger)");

            _healHot = Config.Bind(
                "Heal Afflictions", "HealHot", false,
                "Continuously heal Hot near campfires (only used when HealAllStatuses is off)");

            _healThorns = Config.Bind(
                "Heal Afflictions", "HealThorns", false,
                "Continuously heal Thorns near campfires (only used when HealAllStatuses is off)");

            _healSpores = Config.Bind(
                "Heal Afflictions", "HealSpores", false,
                "Continuously heal Spores near campfires (only used when HealAllStatuses is off)");

            _healWeb = Config.Bind(
                "Heal Afflictions", "HealWeb", false,
                "Continuously heal Web near campfires (only used when HealAllStatuses is off)");

            _healCrab = Config.Bind(
                "Heal Afflictions", "HealCrab", false,
                "Continuously heal Crab near campfires (only used when HealAllStatuses is off)");

            _healPetrify = Config.Bind(
                "Heal Afflictions", "HealPetrify", false,
                "Continuously reduce Petrify near campfires (only used when HealAllStatuses is off). Uses SubtractStatus / ClearAllStatus(excludePetrify: false) semantics; Petrify is stored on the character, not the status bar array.");

            _blockNegativeStatus = Config.Bind(
                "Block Afflictions", "BlockNegativeStatus", true,
                "Master toggle for blocking configured afflictions near lit campfires (Harmony gate on AddStatus/AdjustStatus while in moraleBoostRadius).");

            _blockAllStatuses = Config.Bind(
                "Block Afflictions", "BlockAllStatuses", true,
                "When on (default), block all positive status gains near campfires (ignores per-type Block toggles). Turn off to customize with the individual Block* options.");

            _blockInjury = Config.Bind(
                "Block Afflictions", "BlockInjury", false,
                "Block Injury near campfires (only used when BlockAllStatuses is off)");

            _blockCold = Config.Bind(
                "Block Afflictions", "BlockCold", false,
                "Block Cold near campfires (only used when BlockAllStatuses is off)");

            _blockPoison = Config.Bind(
                "Block Afflictions", "BlockPoison", false,
                "Block Poison near campfires (only used when BlockAllStatuses is off)");

            _blockCrab = Config.Bind(
                "Block Afflictions", "BlockCrab", false,
                "Block Crab near campfires (only used when BlockAllStatuses is off)");

            _blockCurse = Config.Bind(
                "Block Afflictions", "BlockCurse", false,
                "Block Curse near campfires (only used when BlockAllStatuses is off)");

            _blockDrowsy = Config.Bind(
                "Block Afflictions", "BlockDrowsy", false,
                "Block Drowsy near campfires (only used when BlockAllStatuses is off)");

            _blockHot = Config.Bind(
                "Block Afflictions", "BlockHot", false,
                "Block Hot near campfires (only used when BlockAllStatuses is off)");

            _blockThorns = Config.Bind(
                "Block Afflictions", "BlockThorns", false,
                "Block Thorns near campfires (only used when BlockAllStatuses is off)");

            _blockSpores = Config.Bind(
                "Block Afflictions", "BlockSpores", false,
                "Block Spores near campfires (only used when BlockAllStatuses is off)");

            _blockWeb = Config.Bind(
                "Block Afflictions", "BlockWeb", false,
                "Block Web near campfires (only used when BlockAllStatuses is off)");

            _blockPetrify = Config.Bind(
                "Block Afflictions", "BlockPetrify", false,
                "Block Petrify gains near campfires (only used when BlockAllStatuses is off)");

            // Every instance, host or client, starts from its own file values. A client's synced
            // values are later replaced when the host's snapshot arrives.
            ApplySnapshot(BuildSnapshot());
            // Change handlers are attached after the initial apply, so the binds above fire no
            // events into OnGameplayConfigChanged.
            BindConfigChangedHandlers();

            // Authorization initializes before patching, so IsModActive has a defined source
            // before any patch can run.
            CampfireModAuthorizationService.Initialize();
            CampfireRestrictionService.RegisterPhotonEvents();

            // One Harmony instance patches every class. Assembly.GetTypes also returns nested
            // types, which is how the patch classes nested in this class are found.
            Harmony harmony = new Harmony(PluginGuid);

            // Patch each class separately so one failing [HarmonyPatch] class does not stop the rest.
            foreach (Type type in typeof(CampfireHealingMod).Assembly.GetTypes())
            {
                // Only classes carrying [HarmonyPatch] are processed; the helper class and other
                // types are skipped.
                if (type.GetCustomAttributes(typeof(HarmonyPatch), inherit: true).Length == 0)
                {
                    continue;
                }

                try
                {
                    // A failure is caught per class, so the classes after it are still patched and
                    // the failing one is only logged.
                    harmony.CreateClassProcessor(type).Patch();
                }
                catch (Exception ex)
                {
                    Logger.LogError($"Failed to apply Harmony patch class {type.Name}: {ex}");
                }
            }

            Logger.LogInfo($"{PluginName} v{PluginVersion} loaded. DynamicMallows: {_dynamicMallows.Value}. Heal: {_healAfflictionsEnabled.Value} @ {_healPerSecond.Value}/s.");
        }

        /// <summary>
        /// Every gameplay-relevant entry feeds the same handler, so changing any one option re-runs
        /// the full authorization and pile-sync path.
        /// </summary>
        private void BindConfigChangedHandlers()
        {
            _dynamicMallows.SettingChanged += OnGameplayConfigChanged;
            _mallowDecrease.SettingChanged += OnGameplayConfigChanged;
            _mallowMultiplierEnabled.SettingChanged += OnGameplayConfigChanged;
            _mallowMultiplier.SettingChanged += OnGameplayConfigChanged;
            _glizzyChance.SettingChanged += OnGameplayConfigChanged;
            _dynamicBackpacks.SettingChanged += OnGameplayConfigChanged;
            _backpackDecrease.SettingChanged += OnGameplayConfigChanged;
            _enableSoloMoraleBoost.SettingChanged += OnGameplayConfigChanged;
            _moraleBoostStamina.SettingChanged += OnGameplayConfigChanged;
            _moraleBoostRadius.SettingChanged += OnGameplayConfigChanged;
            _removeRestriction.SettingChanged += OnGameplayConfigChanged;
            _respawnEnabled.SettingChanged += OnGameplayConfigChanged;
            _revivePassedOut.SettingChanged += OnGameplayConfigChanged;
            _enforceRevivePenalty.SettingChanged += OnGameplayConfigChanged;
            _healAfflictionsEnabled.SettingChanged += OnGameplayConfigChanged;
            _healPerSecond.SettingChanged += OnGameplayConfigChanged;
            _healAllStatuses.SettingChanged += OnGameplayConfigChanged;
            _healInjury.SettingChanged += OnGameplayConfigChanged;
            _healDrowsy.SettingChanged += OnGameplayConfigChanged;
            _healPoison.SettingChanged += OnGameplayConfigChanged;
            _healCold.SettingChanged += OnGameplayConfigChanged;
            _healCurse.SettingChanged += OnGameplayConfigChanged;
            _healHunger.SettingChanged += OnGameplayConfigChanged;
            _healHot.SettingChanged += OnGameplayConfigChanged;
            _healThorns.SettingChanged += OnGameplayConfigChanged;
            _healSpores.SettingChanged += OnGameplayConfigChanged;
            _healWeb.SettingChanged += OnGameplayConfigChanged;
            _healCrab.SettingChanged += OnGameplayConfigChanged;
            _healPetrify.SettingChanged += OnGameplayConfigChanged;
            _blockNegativeStatus.SettingChanged += OnGameplayConfigChanged;
            _blockAllStatuses.SettingChanged += OnGameplayConfigChanged;
            _blockInjury.SettingChanged += OnGameplayConfigChanged;
            _blockCold.SettingChanged += OnGameplayConfigChanged;
            _blockPoison.SettingChanged += OnGameplayConfigChanged;
            _blockCrab.SettingChanged += OnGameplayConfigChanged;
            _blockCurse.SettingChanged += OnGameplayConfigChanged;
            _blockDrowsy.SettingChanged += OnGameplayConfigChanged;
            _blockHot.SettingChanged += OnGameplayConfigChanged;
            _blockThorns.SettingChanged += OnGameplayConfigChanged;
            _blockSpores.SettingChanged += OnGameplayConfigChanged;
            _blockWeb.SettingChanged += OnGameplayConfigChanged;
            _blockPetrify.SettingChanged += OnGameplayConfigChanged;
        }

        /// <summary>
        /// Called every frame; the mallow and backpack services decide for themselves whether any
        /// work is due.
        /// </summary>
        private void Update()
        {
            CampfireDynamicMallowService.Tick();
            CampfireDynamicBackpackService.Tick();
        }

        /// <summary>
        /// Turns the free-text multiplier into an integer of at least 1. Examples: empty or "  "
        /// gives 2, " 3 " gives 3, "0" or "-5" gives 1, "2.6" fails the integer parse and rounds to
        /// 3, and "abc" gives 2.
        /// </summary>
        internal static int ParseMallowMultiplier(string raw)
        {
            if (string.IsNullOrWhiteSpace(raw)) return 2;
            if (int.TryParse(raw.Trim(), out int whole))
            {
                return Math.Max(1, whole);
            }

            // Uses the invariant culture, so the decimal point must be a '.' for this fallback to
            // succeed.
            if (float.TryParse(raw.Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out float floatValue))
            {
                return Math.Max(1, Mathf.RoundToInt(floatValue));
            }

            return 2;
        }

        /// <summary>
        /// Runs on any player's machine when a local entry changes; the authorization service is
        /// told first on every machine.
        /// </summary>
        private void OnGameplayConfigChanged(object sender, EventArgs args)
        {
            CampfireModAuthorizationService.OnHostConfigChangedLocally();

            // Only the master client resizes the campfire piles right away, since only it spawns
            // or removes pile items.
            if (PhotonNetwork.IsMasterClient)
            {
                CampfireDynamicMallowService.SyncAllCampfiresNow("config-changed");
                CampfireDynamicBackpackService.SyncAllCampfiresNow("config-changed");
            }
        }

        // ── Force injected afflictions for campfire revive (API-agnostic) ───

        internal static void ApplyForcedCampfireRevivePenalties(CharacterAfflictions afflictions)
        {
            // No afflictions component means no penalty is applied.
            if (afflictions == null) return;

            // Adds the same curse amount the game uses for revivals (Ascents.revivalCurse).
            afflictions.AddStatus(CharacterAfflictions.STATUSTYPE.Curse, Ascents.revivalCurse, true, true, true);

            // On the owning client, Hunger is raised with SetStatus to the current value plus 0.3,
            // for example 0.1 becomes 0.4, which avoids going through AddStatus. Other clients
            // fall back to AddStatus with the same 0.3.
            if (afflictions.character != null && afflictions.character.photonView != null && afflictions.character.photonView.IsMine)
            {
                float current = afflictions.GetCurrentStatus(CharacterAfflictions.STATUSTYPE.Hunger);
                afflictions.SetStatus(CharacterAfflictions.STATUSTYPE.Hunger, current + 0.3f, true);
            }
            else
            {
                afflictions.AddStatus(CharacterAfflictions.STATUSTYPE.Hunger, 0.3f, true, true, true);
            }
        }

        // ── Shared helper ─────────────────────────────────────────────────────

        internal static class CampfireHelper
        {
            /// <summary>
            /// An ApplyCampfireProtection postfix must keep firing within this window, or
            /// IsLocalPlayerNearLitCampfire turns false and blocking stops.
            /// </summary>
            const float NearCampfireGraceSeconds = 0.25f;
            /// <summary>
            /// The amount the game's own first-light Injury adjustment uses. It is matched with
            /// Mathf.Approximately in IsVanillaCampfireInjuryBurst.
            /// </summary>
            const float VanillaCampfireInjuryBurst = -0.2f;
            /// <summary>
            /// The heal step runs at most once per this interval, which is why HealPerSecond acts
            /// as a per-tick amount.
            /// </summary>
            const float HealIntervalSeconds = 1f;
            /// <summary>
            /// A single deadline for the local player, shared by all fires; any fire in range
            /// extends it.
            /// </summary>
            static float localPlayerNearCampfireUntil;
            /// <summary>
            /// Shared by all campfires, so a player standing in range of several fires still heals
            /// only once per interval.
            /// </summary>
            static float _nextHealTime;
            /// <summary>
            /// Holds fractional petrify heal between ticks, because petrify is removed in whole
            /// hundredth units.
            /// </summary>
            static float _petrifyHealCarry;

            /// <summary>
            /// Treats a fire as a portable stove if its nameOverride, its own transform name or any
            /// of up to seven parent names looks like one. Failing that, its segment name with
            /// spaces removed containing "PORTABLESTOVE" in any case also counts. Example: a
            /// segment name of "Portable Stove" compacts to "PortableStove" and matches.
            /// </summary>
            public static bool IsPortableStove(Campfire fire)
            {
                if (fire == null) return false;
                if (LooksLikePortableStoveToken(fire.nameOverride)) return true;

                Transform walk = fire.transform;
                // The walk covers at most 8 transforms, the fire itself plus 7 ancestors, and
                // stops early at the root.
                for (int i = 0; walk != null && i < 8; i++)
                {
                    if (LooksLikePortableStoveToken(walk.name))
                        return true;

                    walk = walk.parent;
                }

                string segName = fire.GetName();
                if (!string.IsNullOrEmpty(segName))
                {
                    string compact = segName.Replace(" ", string.Empty);
                    if (compact.IndexOf("PORTABLESTOVE", StringComparison.OrdinalIgnoreCase) >= 0)
                        return true;
                }

                return false;
            }

            /// <summary>
            /// True when the token contains both "portable" and "stove" in any letter case, in
            /// either order. Examples: "Stove_Portable" matches, while "CampStove" alone does not.
            /// </summary>
            static bool LooksLikePortableStoveToken(string token)
            {
                if (string.IsNullOrEmpty(token)) return false;
                bool hasPortable = token.IndexOf("PORTABLE", StringComparison.OrdinalIgnoreCase) >= 0
                    || token.IndexOf("Portable", StringComparison.Ordinal) >= 0;
                bool hasStove = token.IndexOf("STOVE", StringComparison.OrdinalIgnoreCase) >= 0
                    || token.IndexOf("Stove", StringComparison.Ordinal) >= 0;
                return (hasPortable && hasStove)
                    || token.IndexOf("PortableStove", StringComparison.OrdinalIgnoreCase) >= 0;
            }

            /// <summary>True if any lit progression campfire is within range (ignores per-fire enableMorale).</summary>
            public static bool IsNearLitProgressionCampfire(Vector3 position, float maxDistance)
            {
                // Scans every Campfire in the loaded scenes on each call, so this is meant for
                // occasional checks such as a revive rather than per-frame use.
                Campfire[] fires = Object.FindObjectsByType<Campfire>(FindObjectsSortMode.None);
                // Squared distances avoid a square root. For example, maxDistance 16 compares
                // sqrMagnitude against 256.
                float max2 = maxDistance * maxDistance;
                for (int i = 0; i < fires.Length; i++)
                {
                    Campfire fire = fires[i];
                    // Unlit fires and portable stoves never count as progression campfires.
                    if (fire == null || !fire.Lit || IsPortableStove(fire))
                        continue;

                    if ((fire.transform.position - position).sqrMagnitude <= max2)
                        return true;
                }

                return false;
            }

            /// <summary>Morale boost radius for a campfire (same source the game uses with enableMorale).</summary>
            public static float GetEffectiveRadius(Campfire fire)
            {
                // Returns 0 for a null fire. Any character-in-radius check made with that radius
                // will then find only characters at distance zero.
                return fire != null ? fire.moraleBoostRadius : 0f;
            }

            public static void MarkLocalPlayerNearCampfire()
            {
                // Example: a call at Time.time 10.0 keeps the player marked as near until 10.25.
                localPlayerNearCampfireUntil = Time.time + NearCampfireGraceSeconds;
            }

            public static bool IsLocalPlayerNearLitCampfire()
            {
                return Time.time < localPlayerNearCampfireUntil;
            }

            /// <summary>
            /// Hunger is not in the per-type switch. It is blocked only when BlockAllStatuses is
            /// on, and any other unlisted type falls to false.
            /// </summary>
            public static bool ShouldBlockStatus(CharacterAfflictions.STATUSTYPE statusType)
            {
                if (CampfireHealingMod.syncedBlockAllStatuses)
                {
                    // Global block covers injury, cold, poison, crab, curse, drowsy, hot, thorns,
                    // spores, web, and petrify.
                    return true;
                }

                switch (statusType)
                {
                    case CharacterAfflictions.STATUSTYPE.Injury:
                        return CampfireHealingMod.syncedBlockInjury;
                    case CharacterAfflictions.STATUSTYPE.Cold:
                        return CampfireHealingMod.syncedBlockCold;
                    case CharacterAfflictions.STATUSTYPE.Poison:
                        return CampfireHealingMod.syncedBlockPoison;
                    case CharacterAfflictions.STATUSTYPE.Crab:
                        return CampfireHealingMod.syncedBlockCrab;
                    case CharacterAfflictions.STATUSTYPE.Curse:
                        return CampfireHealingMod.syncedBlockCurse;
                    case CharacterAfflictions.STATUSTYPE.Drowsy:
                        return CampfireHealingMod.syncedBlockDrowsy;
                    case CharacterAfflictions.STATUSTYPE.Hot:
                        return CampfireHealingMod.syncedBlockHot;
                    case CharacterAfflictions.STATUSTYPE.Thorns:
                        return CampfireHealingMod.syncedBlockThorns;
                    case CharacterAfflictions.STATUSTYPE.Spores:
                        return CampfireHealingMod.syncedBlockSpores;
                    case CharacterAfflictions.STATUSTYPE.Web:
                        return CampfireHealingMod.syncedBlockWeb;
                    case CharacterAfflictions.STATUSTYPE.Petrify:
                        return CampfireHealingMod.syncedBlockPetrify;
                    default:
                        return false;
                }
            }

            /// <summary>
            /// Only an Injury adjustment of about -0.2 qualifies; any other amount or status type
            /// returns false.
            /// </summary>
            public static bool IsVanillaCampfireInjuryBurst(CharacterAfflictions.STATUSTYPE statusType, float amount)
            {
                return statusType == CharacterAfflictions.STATUSTYPE.Injury
                    && Mathf.Approximately(amount, VanillaCampfireInjuryBurst);
            }

            /// <summary>
            /// The timer advances before the heal amount is checked, so a zero heal still uses up
            /// the tick. Example: with heal 0.025 and Injury at 0.1, it takes four one-second ticks
            /// to reach zero, assuming SubtractStatus removes the given amount.
            /// </summary>
            public static void ApplyContinuousHealing(CharacterAfflictions afflictions)
            {
                if (!CampfireHealingMod.syncedHealAfflictionsEnabled) return;

                if (Time.time < _nextHealTime) return;
                _nextHealTime = Time.time + HealIntervalSeconds;

                float heal = CampfireHealingMod.syncedHealPerSecond;
                // Zero or negative HealPerSecond disables healing without touching any status.
                if (heal <= 0f) return;

                bool healAll = CampfireHealingMod.syncedHealAllStatuses;
                // Each type is healed either because HealAllStatuses is on or because its own Heal
                // toggle is on. Petrify goes through its own path at the end.
                if (healAll || CampfireHealingMod.syncedHealInjury) TryHeal(afflictions, CharacterAfflictions.STATUSTYPE.Injury, heal);
                if (healAll || CampfireHealingMod.syncedHealDrowsy) TryHeal(afflictions, CharacterAfflictions.STATUSTYPE.Drowsy, heal);
                if (healAll || CampfireHealingMod.syncedHealPoison) TryHeal(afflictions, CharacterAfflictions.STATUSTYPE.Poison, heal);
                if (healAll || CampfireHealingMod.syncedHealCold) TryHeal(afflictions, CharacterAfflictions.STATUSTYPE.Cold, heal);
                if (healAll || CampfireHealingMod.syncedHealCurse) TryHeal(afflictions, CharacterAfflictions.STATUSTYPE.Curse, heal);
                if (healAll || CampfireHealingMod.syncedHealHunger) TryHeal(afflictions, CharacterAfflictions.STATUSTYPE.Hunger, heal);
                if (healAll || CampfireHealingMod.syncedHealHot) TryHeal(afflictions, CharacterAfflictions.STATUSTYPE.Hot, heal);
                if (healAll || CampfireHealingMod.syncedHealThorns) TryHeal(afflictions, CharacterAfflictions.STATUSTYPE.Thorns, heal);
                if (healAll || CampfireHealingMod.syncedHealSpores) TryHeal(afflictions, CharacterAfflictions.STATUSTYPE.Spores, heal);
                if (healAll || CampfireHealingMod.syncedHealWeb) TryHeal(afflictions, CharacterAfflictions.STATUSTYPE.Web, heal);
                if (healAll || CampfireHealingMod.syncedHealCrab) TryHeal(afflictions, CharacterAfflictions.STATUSTYPE.Crab, heal);
                if (healAll || CampfireHealingMod.syncedHealPetrify) TryHealPetrify(afflictions, heal);
            }

            static void TryHeal(CharacterAfflictions afflictions, CharacterAfflictions.STATUSTYPE statusType, float heal)
            {
                // Statuses already at zero are skipped, so no SubtractStatus call is made for
                // them.
                if (afflictions.GetCurrentStatus(statusType) <= 0f) return;
                afflictions.SubtractStatus(statusType, heal, false, false);
            }

            /// <summary>
            /// Removes petrify in whole hundredth units, banking any remainder in
            /// _petrifyHealCarry. Example: heal 0.025 gives floor(2.5) = 2 units, so 0.02 is
            /// subtracted and about 0.005 carries into the next tick.
            /// </summary>
            static void TryHealPetrify(CharacterAfflictions afflictions, float heal)
            {
                if (afflictions?.character?.data == null || heal <= 0f) return;

                int petrifyAmount = afflictions.character.data.petrifyAmount;
                if (petrifyAmount <= 0)
                {
                    // With no petrify present the bank is emptied, so the leftover does not carry
                    // into a later petrify episode.
                    _petrifyHealCarry = 0f;
                    return;
                }

                // petrifyAmount is 0-100. SubtractStatus uses amount/100 (1.0f = 100).
                _petrifyHealCarry += heal;
                int healUnits = Mathf.FloorToInt(_petrifyHealCarry * 100f);
                if (healUnits <= 0) return;

                _petrifyHealCarry -= healUnits / 100f;
                // The subtraction is capped at the current petrify amount. Example: petrify 1 with
                // 2 units banked subtracts only 0.01, while both units have already left the
                // carry.
                healUnits = Mathf.Min(healUnits, petrifyAmount);
                afflictions.SubtractStatus(CharacterAfflictions.STATUSTYPE.Petrify, healUnits / 100f, false, false);
            }
        }

        // ── Healing: local player near a lit campfire ─────────────────────────
        [HarmonyPatch(typeof(Campfire), "ApplyCampfireProtection")]
        internal static class ApplyCampfireProtectionPatch
        {
            /// <summary>
            /// Runs after each campfire's own protection pass. It only touches the local, living
            /// character, and only when the game's radius check reports that character inside this
            /// fire's morale radius. It then refreshes the near mark and attempts a heal tick.
            /// </summary>
            static void Postfix(Campfire __instance)
            {
                if (!IsModActive)
                    return;

                if (__instance == null || !__instance.Lit)
                    return;

                Character localCharacter = Character.localCharacter;
                if (localCharacter == null || localCharacter.data == null || localCharacter.data.dead)
                    return;

                if (localCharacter.refs?.afflictions == null)
                    return;

                float radius = CampfireHealingMod.CampfireHelper.GetEffectiveRadius(__instance);
                // Uses the same moraleBoostRadius the game uses, so a MoraleBoostRadius override
                // also widens healing and blocking.
                if (!__instance.PlayerCharactersInRadius(radius).Contains(localCharacter))
                    return;

                CampfireHealingMod.CampfireHelper.MarkLocalPlayerNearCampfire();
                CampfireHealingMod.CampfireHelper.ApplyContinuousHealing(localCharacter.refs.afflictions);
            }
        }

        // ── Block: filter positive status gains near lit campfire ────────────
        [HarmonyPatch(typeof(CharacterAfflictions), nameof(CharacterAfflictions.AddStatus))]
        internal static class BlockAddStatusPatch
        {
            /// <summary>
            /// Returning false skips the original AddStatus, so the gain never happens. Gains
            /// arriving through RPC, amounts of zero or less, and characters that are not local
            /// always pass through unchanged.
            /// </summary>
            static bool Prefix(CharacterAfflictions.STATUSTYPE statusType, float amount, bool fromRPC, CharacterAfflictions __instance)
            {
                if (!IsModActive || fromRPC || amount <= 0f)
                    return true;

                if (__instance?.character == null || !__instance.character.IsLocal)
                    return true;

                if (!CampfireHealingMod.syncedBlockNegativeStatus)
                    return true;

                if (!CampfireHealingMod.CampfireHelper.ShouldBlockStatus(statusType))
                    return true;

                // Depends on the near mark set by ApplyCampfireProtectionPatch within the last
                // 0.25 s.
                if (CampfireHealingMod.CampfireHelper.IsLocalPlayerNearLitCampfire())
                    return false; // block status gain

                return true;
            }
        }

        // ── Block: upstream campfire injury burst (AdjustStatus -0.2) ─────────
        [HarmonyPatch(typeof(CharacterAfflictions), nameof(CharacterAfflictions.AdjustStatus))]
        internal static class BlockAdjustStatusPatch
        {
            /// <summary>
            /// Checks the injury burst first, so it is dropped whenever the local player is near a
            /// lit fire, even with BlockNegativeStatus off. After that, positive adjustments follow
            /// the same rules as AddStatus.
            /// </summary>
            static bool Prefix(CharacterAfflictions.STATUSTYPE statusType, float amount, bool fromRPC, CharacterAfflictions __instance)
            {
                // Do NOT gate on syncedBlockNegativeStatus — that would unblock the vanilla -0.2 burst.
                if (!IsModActive || fromRPC)
                    return true;

                if (__instance?.character == null || !__instance.character.IsLocal)
                    return true;

                if (CampfireHealingMod.CampfireHelper.IsVanillaCampfireInjuryBurst(statusType, amount)
                    && CampfireHealingMod.CampfireHelper.IsLocalPlayerNearLitCampfire())
                {
                    return false; // block vanilla campfire injury removal
                }

                // Negative adjustments other than the burst, such as healing or cooling, always
                // pass through unchanged.
                if (amount <= 0f || !CampfireHealingMod.syncedBlockNegativeStatus)
                    return true;

                if (!CampfireHealingMod.CampfireHelper.ShouldBlockStatus(statusType))
                    return true;

                if (CampfireHealingMod.CampfireHelper.IsLocalPlayerNearLitCampfire())
                    return false; // block negative status adjustment

                return true;
            }
        }

        // ── Revival: when True, force vanilla trade-off configs on campfire revives only.
        [HarmonyPatch(typeof(Character), "RPCA_ReviveAtPosition")]
        internal static class CampfireEnforceRevivePenaltyPatch
        {
            /// <summary>
            /// Runs on every client that receives the revive RPC. It forces Curse and Hunger only
            /// for campfire revives: applyStatus false, statueSegment -1, and a lit non-stove
            /// campfire within 16 units.
            /// </summary>
            static void Postfix(Character __instance, Vector3 position, bool applyStatus, int statueSegment)
            {
                if (!IsModActive || !syncedRespawnEnabled || !syncedEnforceRevivePenalty) return;

                // A statue revive (segment 0 or above) or a revive that already applied status is
                // left alone.
                if (applyStatus || statueSegment > -1 || __instance == null || __instance.refs == null)
                    return;

                // Revive positions from RespawnAllDeadPlayers are at most 3.5 units from the fire,
                // well inside this 16-unit check.
                if (!CampfireHelper.IsNearLitProgressionCampfire(position, 16f))
                    return;

                // ApplyForcedCampfireRevivePenalties returns without effect when afflictions is
                // null.
                ApplyForcedCampfireRevivePenalties(__instance.refs.afflictions);
            }
        }
    }
}
