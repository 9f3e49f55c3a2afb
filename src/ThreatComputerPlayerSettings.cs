/*
 * Binds five player settings under one config section, where BepInEx enforces each stated range,
 * and moves values saved under older section names into them. Initialize reads the file's raw
 * section/key pairs before binding and turns auto-save off, so the binds and imports don't each
 * rewrite the file. It then saves once and restores the previous auto-save flag even on failure.
 * WarnIfAspectMismatch reads the bound Width and Height, so it needs Initialize to have run first.
 */
using System;
using System.Collections.Generic;
using System.IO;
using BepInEx.Configuration;
using BepInEx.Logging;

namespace ThreatDetectionComputer.PhotoPrototype
{
    /// <summary>Top-level, named defaults for the mod configuration section.</summary>
    internal static partial class ThreatComputerPlayerSettings
    {
        internal const string Section = "00 - Player Settings";
        /// <summary>
        /// Each preset is an exact multiple of 49:30, from 4x (196x120) to 12x (588x360).
        /// </summary>
        internal const string PresetSummary = "Small 196x120 | Default 294x180 | Large 392x240 | Extra large 588x360";
        private const string AspectRatioNote = "IMPORTANT: change Width and Height together; preserve the 49:30 (about 1.633:1) aspect ratio to avoid stretching/cropping.";
        internal static ConfigEntry<int> PurchasePrice { get; private set; }
        internal static ConfigEntry<float> PrintDurationSeconds { get; private set; }
        internal static ConfigEntry<int> Width { get; private set; }
        internal static ConfigEntry<int> Height { get; private set; }
        internal static ConfigEntry<float> PendingPhotoLifetimeSeconds { get; private set; }

        internal static void Initialize(ConfigFile config, ManualLogSource log)
        {
            // Read before any Bind call, so the set reflects only what the file held on disk.
            HashSet<string> savedKeys = ReadSavedKeys(config.ConfigFilePath);
            bool previousAutoSave = config.SaveOnConfigSet;
            // With auto-save off, Bind and value changes stay in memory until the single Save
            // below.
            config.SaveOnConfigSet = false;
            try
            {
                PurchasePrice = config.Bind(Section, "PurchasePrice", 270,
                    new ConfigDescription("01. Device price in credits. Default 270. Restart the game to apply a changed store price. Purchased furniture is unaffected.", new AcceptableValueRange<int>(0, 2000)));
                PrintDurationSeconds = config.Bind(Section, "PrintDurationSeconds", 60f,
                    new ConfigDescription("02. Seconds required to reveal an accepted photograph after pressing E. Default 60. Restart to apply.", new AcceptableValueRange<float>(1f, 180f)));
                // The largest allowed capture, 1024x768 = 786432 pixels, stays inside the
                // 1048576-pixel limit the network codec places on photo dimensions.
                Width = config.Bind(Section, "Width", 294,
                    new ConfigDescription("03. Captured-image width in pixels. " + AspectRatioNote + "\nSuggested matching Width x Height presets: " + PresetSummary + ".\nHigher resolutions use more rendering/processing time. Restart to apply.", new AcceptableValueRange<int>(128, 1024)));
                Height = config.Bind(Section, "Height", 180,
                    new ConfigDescription("04. Captured-image height in pixels. " + AspectRatioNote + "\nMatching presets: " + PresetSummary + ". Restart to apply.", new AcceptableValueRange<int>(96, 768)));
                PendingPhotoLifetimeSeconds = config.Bind(Section, "PendingPhotoLifetimeSeconds", 10f,
                    new ConfigDescription("05. Seconds after SCAN RECEIVED to press E. When this expires, an unopened photograph is discarded; any previous completed image returns. Default 10. Restart to apply.", new AcceptableValueRange<float>(1f, 120f)));

                // Sums the counts returned by the ImportLegacy calls; each call receives the
                // saved-key set, a legacy section name, the key, its default, the new entry and
                // its range.
                int migrated = 0;
                migrated += ImportLegacy(config, savedKeys, "Priority2StoreFurniture", "PurchasePrice", 270, PurchasePrice, new AcceptableValueRange<int>(0, 2000), true);
                migrated += ImportLegacy(config, savedKeys, "Priority3Printing", "PrintDurationSeconds", 60f, PrintDurationSeconds, new AcceptableValueRange<float>(1f, 180f), false);
                migrated += ImportLegacy(config, savedKeys, "Photography", "Width", 294, Width, new AcceptableValueRange<int>(128, 1024), false);
                migrated += ImportLegacy(config, savedKeys, "Photography", "Height", 180, Height, new AcceptableValueRange<int>(96, 768), false);
                migrated += ImportLegacy(config, savedKeys, "Priority3Printing", "PendingPhotoLifetimeSeconds", 10f, PendingPhotoLifetimeSeconds, new AcceptableValueRange<float>(1f, 120f), false);

                // BepInEx does not rename an existing entry. One explicit safe save replaces the legacy
                // section and emits descriptions from the current binding order.
                try { config.Save(); }
                catch (Exception exception) when (exception is IOException || exception is UnauthorizedAccessException)
                { log.LogWarning("[PlayerSettings] Could not rewrite config; current session uses migrated values. " + exception.Message); }
                // Logged after the save attempt, so it reports the values in use this session even
                // when the rewrite failed.
                log.LogInfo("[PlayerSettings] Player settings are grouped at the top under [" + Section + "]; legacy keys migrated=" + migrated + "; price=" + PurchasePrice.Value + " print=" + PrintDurationSeconds.Value + "s resolution=" + Width.Value + "x" + Height.Value + " expiry=" + PendingPhotoLifetimeSeconds.Value + "s.");
            }
            finally { config.SaveOnConfigSet = previousAutoSave; }
        }

        internal static void WarnIfAspectMismatch(ManualLogSource log)
        {
            // Cross-multiplies in long to compare ratios without division: 294 x 30 = 8820 = 180 x
            // 49, so no warning, while 300x180 gives 9000 against 8820 and warns.
            if ((long)Width.Value * 30 != (long)Height.Value * 49)
                log.LogWarning("[PlayerSettings] Capture resolution " + Width.Value + "x" + Height.Value + " differs from the monitor's 49:30 aspect ratio. Use matching presets: " +
                    PresetSummary + ".");
        }

        /// <summary>
        /// The NUL separator keeps pairs distinct, so section "ab" with key "c" and section "a"
        /// with key "bc" don't collide.
        /// </summary>
        private static string Id(string section, string key) { return section + "\0" + key; }
        /// <summary>Reads exact raw sections and keys already present in the file before migration.</summary>
        private static HashSet<string> ReadSavedKeys(string filePath)
        {
            // Case-insensitive, so a key saved with different letter case still counts as present.
            HashSet<string> keys = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            if (!File.Exists(filePath)) { return keys; }
            // Keys that appear before the first section header are recorded under the empty
            // section.
            string section = "";
            foreach (string line in File.ReadAllLines(filePath))
            {
                string trimmed = line.Trim();
                // Blank lines and '#' comment lines carry no keys.
                if (trimmed.Length == 0 || trimmed[0] == '#') { continue; }
                if (trimmed[0] == '[' && trimmed[trimmed.Length - 1] == ']')
                { section = trimmed.Substring(1, trimmed.Length - 2).Trim(); continue; }
                int equals = trimmed.IndexOf('=');
                // Only the text before the first '=' is the key; a line that starts with '=' or
                // has no '=' is ignored.
                if (equals > 0) { keys.Add(Id(section, trimmed.Substring(0, equals).Trim())); }
            }
            return keys;
        }
    }
}
