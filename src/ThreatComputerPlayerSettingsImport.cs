using System.Collections.Generic;
using BepInEx.Configuration;

namespace ThreatDetectionComputer.PhotoPrototype
{
    /// <summary>One-time import of a player setting from the section where older releases kept it.</summary>
    internal static partial class ThreatComputerPlayerSettings
    {
        /// <summary>
        /// Returns 1 when the player's file really held the legacy key and its value, clamped to
        /// the range, was copied into target; otherwise 0. The legacy entry is bound only to read
        /// it and is then removed, so the single Save afterwards drops it. With wholeSection the
        /// legacy section held nothing else, so its other leftover keys are dropped with it.
        /// </summary>
        private static int ImportLegacy<T>(ConfigFile config, HashSet<string> savedKeys, string legacySection, string key,
            T defaultValue, ConfigEntry<T> target, AcceptableValueRange<T> range, bool wholeSection) where T : System.IComparable
        {
            if (!savedKeys.Contains(Id(legacySection, key))) return 0;
            ConfigEntry<T> legacy = config.Bind(legacySection, key, defaultValue, new ConfigDescription("Legacy setting; moved to [" + Section + "].", range));
            target.Value = (T)range.Clamp(legacy.Value);
            config.Remove(legacy.Definition);
            // An unbound key is only dropped once something binds it, so each leftover is bound as
            // text and removed at once.
            if (wholeSection) foreach (string id in savedKeys)
                if (id.StartsWith(legacySection + "\0", System.StringComparison.OrdinalIgnoreCase))
                    config.Remove(config.Bind(legacySection, id.Substring(legacySection.Length + 1), "").Definition);
            return 1;
        }
    }
}
