/*
 * Converts a CampfireConfigSnapshot to a flat "key=value;key=value" string and back, and applies
 * either the local settings or a host-sent string to CampfireHealingMod.Instance. Serialize writes
 * every field with the schema version first. A client passes the received text to
 * ApplyRemoteSnapshot, which parses it with TryDeserialize and applies it only when the version
 * checks out. HasRemoteHostConfig is set after a remote snapshot is applied and cleared when local
 * settings take over again. Booleans travel as "1"/"0" and numbers in invariant culture, so both
 * ends read the same text regardless of locale.
 */
using System;
using System.Globalization;
using System.Text;
using Photon.Pun;

namespace Healing_Campfires
{
    internal static class CampfireConfigSyncService
    {
        /// <summary>
        /// TryDeserialize accepts any "v" from 1 up to this value, so a payload stamped with a
        /// higher number is rejected.
        /// </summary>
        public const int SchemaVersion = 10;
        /// <summary>
        /// Neither separator is escaped, so keys and values must not contain ';'; a value may
        /// contain '=', since parsing splits each pair at its first '=' only.
        /// </summary>
        public const char PairSeparator = ';';
        public const char KeyValueSeparator = '=';

        /// <summary>
        /// True only between a successful ApplyRemoteSnapshot and the next ClearRemoteHostConfig or
        /// ApplyLocalAuthoritativeConfig; a failed parse leaves it unchanged.
        /// </summary>
        public static bool HasRemoteHostConfig { get; private set; }

        public static void ClearRemoteHostConfig()
        {
            HasRemoteHostConfig = false;
        }

        /// <summary>
        /// Returns without effect when no mod instance exists; otherwise clears the remote flag
        /// first, so it is already false when the snapshot built from local settings is applied.
        /// </summary>
        public static void ApplyLocalAuthoritativeConfig()
        {
            if (CampfireHealingMod.Instance == null)
                return;

            ClearRemoteHostConfig();
            CampfireHealingMod.Instance.ApplySnapshot(CampfireHealingMod.Instance.BuildSnapshot());
        }

        public static void ApplyRemoteSnapshot(string payload)
        {
            // The master client ignores incoming snapshots; an empty payload is dropped silently,
            // without the error log below.
            if (PhotonNetwork.IsMasterClient || string.IsNullOrEmpty(payload))
                return;

            // On a failed parse the partially filled snapshot is discarded, and the current
            // settings and HasRemoteHostConfig stay as they were.
            if (!TryDeserialize(payload, out CampfireConfigSnapshot snapshot))
            {
                CampfireHealingMod.Log?.LogError(
                    "[Healing Campfires] Failed to apply host config snapshot.");
                return;
            }

            HasRemoteHostConfig = true;
            CampfireHealingMod.Instance.ApplySnapshot(snapshot);
        }

        public static bool TryDeserialize(string payload, out CampfireConfigSnapshot snapshot)
        {
            // A fresh instance means every key missing from the payload keeps its field
            // initializer; snapshot is non-null even when this returns false.
            snapshot = new CampfireConfigSnapshot();
            if (string.IsNullOrEmpty(payload))
                return false;

            string[] pairs = payload.Split(PairSeparator);
            int version = 0;
            bool sawVersion = false;

            for (int i = 0; i < pairs.Length; i++)
            {
                string pair = pairs[i];
                if (string.IsNullOrEmpty(pair))
                    continue;

                // Splits at the first '=' only: "healRate=0.5" gives key "healRate" and value
                // "0.5"; a pair with no '=' (-1) or starting with '=' (0) is skipped.
                int separator = pair.IndexOf(KeyValueSeparator);
                if (separator <= 0)
                    continue;

                string key = pair.Substring(0, separator);
                string value = pair.Substring(separator + 1);
                // Unknown keys fall through and are ignored, and a key seen twice is set by its
                // last occurrence, except "radius" as noted below.
                switch (key)
                {
                    case "v":
                        // A bad version text sets sawVersion back to false even if an earlier "v"
                        // was valid.
                        sawVersion = int.TryParse(value, NumberStyles.Integer, CultureInfo.InvariantCulture, out version);
                        break;
                    case "healRate":
                        // float.TryParse writes 0 on failure, so an unparseable healRate or
                        // moraleRadius leaves the field at 0, not at its default.
                        float.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out snapshot.HealPerSecond);
                        break;
                    case "moraleRadius":
                        float.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out snapshot.MoraleBoostRadius);
                        break;
                    case "radius":
                        // A "radius" pair fills MoraleBoostRadius only while it is 0 or less; if
                        // "moraleRadius" precedes it with a positive value it is ignored, and if
                        // "moraleRadius" follows it, that later value overwrites it. Serialize
                        // never writes this key.
                        if (snapshot.MoraleBoostRadius <= 0f)
                            float.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out snapshot.MoraleBoostRadius);
                        break;
                    case "healEnabled":
                        // Boolean flags are true only for the exact text "1"; "0", "true" or any
                        // other value sets them false.
                        snapshot.HealAfflictionsEnabled = value == "1";
                        break;
                    case "healAll":
                        snapshot.HealAllStatuses = value == "1";
                        break;
                    case "respawn":
                        snapshot.RespawnEnabled = value == "1";
                        break;
                    case "blockStatus":
                        snapshot.BlockNegativeStatus = value == "1";
                        break;
                    case "blockAll":
                        snapshot.BlockAllStatuses = value == "1";
                        break;
                    case "removeRestriction":
                        snapshot.RemoveRestriction = value == "1";
                        break;
                    // These keys are recognised and discarded; no snapshot field is set from them,
                    // and Serialize does not write them.
                    case "postLightRevive":
                    case "allowCurse":
                    case "allowHunger":
                    case "blockHunger":
                        break;
                    case "revivePassedOut":
                        snapshot.RevivePassedOut = value == "1";
                        break;
                    case "enforceRevivePenalty":
                        snapshot.EnforceRevivePenalty = value == "1";
                        break;
                    case "dynMallows":
                        snapshot.DynamicMallows = value == "1";
                        break;
                    case "mallowDecrease":
                        snapshot.MallowDecrease = value == "1";
                        break;
                    case "mallowMultOn":
                        snapshot.MallowMultiplierEnabled = value == "1";
                        break;
                    case "mallowMult":
                        // Parsed into a local, so a bad value keeps the default of 2; a parsed
                        // value below 1 is raised to 1, e.g. "0" or "-3" becomes 1.
                        if (int.TryParse(value, NumberStyles.Integer, CultureInfo.InvariantCulture, out int mult))
                            snapshot.MallowMultiplier = Math.Max(1, mult);
                        break;
                    case "glizzyChance":
                        if (float.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out float parsedChance))
                            snapshot.GlizzyChance = Math.Max(0f, Math.Min(1f, parsedChance));
                        break;
                    case "dynBackpacks":
                        snapshot.DynamicBackpacks = value == "1";
                        break;
                    case "backpackDecrease":
                        snapshot.BackpackDecrease = value == "1";
                        break;
                    case "soloMorale":
                        snapshot.EnableSoloMoraleBoost = value == "1";
                        break;
                    case "moraleStamina":
                        if (float.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out float parsedStamina))
                            snapshot.MoraleBoostStamina = Math.Max(0f, Math.Min(1f, parsedStamina));
                        break;
                    case "healInjury":
                        snapshot.HealInjury = value == "1";
                        break;
                    case "healDrowsy":
                        snapshot.HealDrowsy = value == "1";
                        break;
                    case "healPoison":
                        snapshot.HealPoison = value == "1";
                        break;
                    case "healCold":
                        snapshot.HealCold = value == "1";
                        break;
                    case "healCurse":
                        snapshot.HealCurse = value == "1";
                        break;
                    case "healHunger":
                        snapshot.HealHunger = value == "1";
                        break;
                    case "healHot":
                        snapshot.HealHot = value == "1";
                        break;
                    case "healThorns":
                        snapshot.HealThorns = value == "1";
                        break;
                    case "healSpores":
                        snapshot.HealSpores = value == "1";
                        break;
                    case "healWeb":
                        snapshot.HealWeb = value == "1";
                        break;
                    case "healCrab":
                        snapshot.HealCrab = value == "1";
                        break;
                    case "healPetrify":
                        snapshot.HealPetrify = value == "1";
                        break;
                    case "blockInjury":
                        snapshot.BlockInjury = value == "1";
                        break;
                    case "blockCold":
                        snapshot.BlockCold = value == "1";
                        break;
                    case "blockPoison":
                        snapshot.BlockPoison = value == "1";
                        break;
                    case "blockCrab":
                        snapshot.BlockCrab = value == "1";
                        break;
                    case "blockCurse":
                        snapshot.BlockCurse = value == "1";
                        break;
                    case "blockDrowsy":
                        snapshot.BlockDrowsy = value == "1";
                        break;
                    case "blockHot":
                        snapshot.BlockHot = value == "1";
                        break;
                    case "blockThorns":
                        snapshot.BlockThorns = value == "1";
                        break;
                    case "blockSpores":
                        snapshot.BlockSpores = value == "1";
                        break;
                    case "blockWeb":
                        snapshot.BlockWeb = value == "1";
                        break;
                    case "blockPetrify":
                        snapshot.BlockPetrify = value == "1";
                        break;
                }
            }

            // The snapshot is fully parsed before this check, but it counts as valid only with a
            // parsed "v" between 1 and SchemaVersion; e.g. "v=11;healRate=0.5" returns false, as
            // does a payload with no "v" at all.
            return sawVersion && version >= 1 && version <= SchemaVersion;
        }

        public static string Serialize(CampfireConfigSnapshot snapshot)
        {
            // A null snapshot gives an empty string, which both ApplyRemoteSnapshot and
            // TryDeserialize drop.
            if (snapshot == null)
                return string.Empty;

            StringBuilder builder = new StringBuilder(520);
            // The version is written first; for a default snapshot the output begins
            // "v=10;healRate=0.025;moraleRadius=0;healEnabled=1;".
            AppendPair(builder, "v", SchemaVersion.ToString(CultureInfo.InvariantCulture));
            // Floats use the invariant culture so the decimal point is always '.', matching the
            // invariant parsing in TryDeserialize whatever the local number format.
            AppendPair(builder, "healRate", snapshot.HealPerSecond.ToString(CultureInfo.InvariantCulture));
            AppendPair(builder, "moraleRadius", snapshot.MoraleBoostRadius.ToString(CultureInfo.InvariantCulture));
            // Booleans are written as "1" or "0", the exact forms TryDeserialize compares against.
            AppendPair(builder, "healEnabled", snapshot.HealAfflictionsEnabled ? "1" : "0");
            AppendPair(builder, "healAll", snapshot.HealAllStatuses ? "1" : "0");
            AppendPair(builder, "respawn", snapshot.RespawnEnabled ? "1" : "0");
            AppendPair(builder, "blockStatus", snapshot.BlockNegativeStatus ? "1" : "0");
            AppendPair(builder, "blockAll", snapshot.BlockAllStatuses ? "1" : "0");
            AppendPair(builder, "removeRestriction", snapshot.RemoveRestriction ? "1" : "0");
            AppendPair(builder, "revivePassedOut", snapshot.RevivePassedOut ? "1" : "0");
            AppendPair(builder, "enforceRevivePenalty", snapshot.EnforceRevivePenalty ? "1" : "0");
            AppendPair(builder, "dynMallows", snapshot.DynamicMallows ? "1" : "0");
            AppendPair(builder, "mallowDecrease", snapshot.MallowDecrease ? "1" : "0");
            AppendPair(builder, "mallowMultOn", snapshot.MallowMultiplierEnabled ? "1" : "0");
            AppendPair(builder, "mallowMult", snapshot.MallowMultiplier.ToString(CultureInfo.InvariantCulture));
            AppendPair(builder, "glizzyChance", snapshot.GlizzyChance.ToString(CultureInfo.InvariantCulture));
            AppendPair(builder, "dynBackpacks", snapshot.DynamicBackpacks ? "1" : "0");
            AppendPair(builder, "backpackDecrease", snapshot.BackpackDecrease ? "1" : "0");
            AppendPair(builder, "soloMorale", snapshot.EnableSoloMoraleBoost ? "1" : "0");
            AppendPair(builder, "moraleStamina", snapshot.MoraleBoostStamina.ToString(CultureInfo.InvariantCulture));
            AppendPair(builder, "healInjury", snapshot.HealInjury ? "1" : "0");
            AppendPair(builder, "healDrowsy", snapshot.HealDrowsy ? "1" : "0");
            AppendPair(builder, "healPoison", snapshot.HealPoison ? "1" : "0");
            AppendPair(builder, "healCold", snapshot.HealCold ? "1" : "0");
            AppendPair(builder, "healCurse", snapshot.HealCurse ? "1" : "0");
            AppendPair(builder, "healHunger", snapshot.HealHunger ? "1" : "0");
            AppendPair(builder, "healHot", snapshot.HealHot ? "1" : "0");
            AppendPair(builder, "healThorns", snapshot.HealThorns ? "1" : "0");
            AppendPair(builder, "healSpores", snapshot.HealSpores ? "1" : "0");
            AppendPair(builder, "healWeb", snapshot.HealWeb ? "1" : "0");
            AppendPair(builder, "healCrab", snapshot.HealCrab ? "1" : "0");
            AppendPair(builder, "healPetrify", snapshot.HealPetrify ? "1" : "0");
            AppendPair(builder, "blockInjury", snapshot.BlockInjury ? "1" : "0");
            AppendPair(builder, "blockCold", snapshot.BlockCold ? "1" : "0");
            AppendPair(builder, "blockPoison", snapshot.BlockPoison ? "1" : "0");
            AppendPair(builder, "blockCrab", snapshot.BlockCrab ? "1" : "0");
            AppendPair(builder, "blockCurse", snapshot.BlockCurse ? "1" : "0");
            AppendPair(builder, "blockDrowsy", snapshot.BlockDrowsy ? "1" : "0");
            AppendPair(builder, "blockHot", snapshot.BlockHot ? "1" : "0");
            AppendPair(builder, "blockThorns", snapshot.BlockThorns ? "1" : "0");
            AppendPair(builder, "blockSpores", snapshot.BlockSpores ? "1" : "0");
            AppendPair(builder, "blockWeb", snapshot.BlockWeb ? "1" : "0");
            AppendPair(builder, "blockPetrify", snapshot.BlockPetrify ? "1" : "0");
            return builder.ToString();
        }

        private static void AppendPair(StringBuilder builder, string key, string value)
        {
            // A separator goes before every pair except the first, so the result has no leading or
            // trailing ';'; a null value is written as an empty one, e.g. "key=".
            if (builder.Length > 0)
                builder.Append(PairSeparator);
            builder.Append(key);
            builder.Append(KeyValueSeparator);
            builder.Append(value ?? string.Empty);
        }
    }
}
