/*
 * Checks that settings saved under legacy sections are moved into the player settings section on
 * first start, clamped to their ranges, and never imported again. The first test runs the full
 * host and inspects the rewritten config text and the log. The other tests call
 * ThreatComputerPlayerSettings.Initialize directly on a file written by Start. The shared "Engine"
 * collection keeps xUnit from running these tests in parallel with other tests in that collection.
 */
using System.IO;
using BepInEx.Configuration;
using BepInEx.Logging;
using ThreatDetectionComputer.PhotoPrototype;
using Xunit;

namespace ThreatDetectionComputer.Tests
{
    [Collection("Engine")]
    public class ConfigTests
    {
        [Fact]
        public void OldConfigIsImportedIntoPlayerSettingsAndResolutionMigrated()
        {
            // The legacy file holds three keys: print duration, width and height. So the log must
            // report migrated=3, and the 640x480 resolution must end up as 294x180.
            string old = "[Priority3Printing]\nPrintDurationSeconds = 30\n\n[Photography]\nWidth = 640\nHeight = 480\n";
            using HostProcess host = HostProcess.Run(HostProcess.NewDir(old));
            string config = host.ConfigText;
            Assert.DoesNotContain("[Priority3Printing]", config);
            int player = config.IndexOf("[00 - Player Settings]");
            Assert.True(player >= 0);
            // Searching only from the player header proves the value was written under the player
            // section, not left in some other section.
            Assert.Contains("PrintDurationSeconds = 30", config.Substring(player));
            Assert.Contains("Width = 294", config);
            Assert.Contains("Height = 180", config);
            Assert.Contains("legacy keys migrated=3; price=270 print=30s resolution=640x480", host.Log);
            Assert.Contains("[PhotoTest] Active photography output resolution=294x180.", host.Log);
        }

        /// <summary>
        /// Text is written only when non-null, so passing null starts from a file that does not
        /// exist; the path is returned so the caller can reread or edit the saved file.
        /// </summary>
        private static string Start(string text)
        {
            string path = Path.Combine(HostProcess.NewDir(), "settings.cfg");
            if (text != null) File.WriteAllText(path, text);
            ThreatComputerPlayerSettings.Initialize(new ConfigFile(path, true), Logger.CreateLogSource("Tests"));
            return path;
        }

        [Fact]
        public void OnlySavedLegacyKeysAreImportedAndClamped()
        {
            Start("[Priority2StoreFurniture]\nPurchasePrice = 5000\n\n[Priority3Printing]\nPendingPhotoLifetimeSeconds = 20\n");
            // The legacy price of 5000 comes back as 2000, showing imported values are clamped.
            Assert.Equal(2000, ThreatComputerPlayerSettings.PurchasePrice.Value);
            Assert.Equal(20f, ThreatComputerPlayerSettings.PendingPhotoLifetimeSeconds.Value);
            // PrintDurationSeconds was not in the legacy text, so it keeps 60 rather than
            // importing anything.
            Assert.Equal(60f, ThreatComputerPlayerSettings.PrintDurationSeconds.Value);
        }

        [Fact]
        public void SecondStartMigratesNothing()
        {
            string path = Start("[Priority3Printing]\nPrintDurationSeconds = 30\n");
            string saved = File.ReadAllText(path);
            Assert.DoesNotContain("Priority3Printing", saved);
            // The player changes the setting; a later start must not import anything over it.
            File.WriteAllText(path, saved.Replace("PrintDurationSeconds = 30", "PrintDurationSeconds = 45"));
            ThreatComputerPlayerSettings.Initialize(new ConfigFile(path, true), Logger.CreateLogSource("Tests"));
            Assert.Equal(45f, ThreatComputerPlayerSettings.PrintDurationSeconds.Value);
            // The file must be unchanged apart from the player's own edit, proving the second
            // Initialize rewrote nothing.
            Assert.Equal(saved.Replace("PrintDurationSeconds = 30", "PrintDurationSeconds = 45"), File.ReadAllText(path));
        }
    }
}
