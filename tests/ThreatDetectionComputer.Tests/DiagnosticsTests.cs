/*
 * Exercises the opt-in diagnostics: the F6 photo hotkey, profiled capture export, the frame stall
 * monitor, release gating of legacy settings and the pure window math. Host tests pass
 * HostProcess.Run a script of commands such as "land", "vent 0", "run N", "key F6" and "stall
 * 400". They then check the log, the last "console=" line and the files under the
 * ThreatComputerPhotoTest folder.
 */
using System.IO;
using System.Linq;
using BepInEx.Configuration;
using BepInEx.Logging;
using StbImageSharp;
using ThreatDetectionComputer.PhotoPrototype;
using Xunit;

namespace ThreatDetectionComputer.Tests
{
    [Collection("Engine")]
    public class DiagnosticsTests
    {
        /// <summary>
        /// Diagnostic exports land here; if the folder is absent, nothing was written.
        /// </summary>
        private static string Folder(HostProcess host) => Path.Combine(host.BepInEx, "config", "ThreatComputerPhotoTest");

        private static HostProcess PressF6(bool hotkeys)
        {
            // Automatic capture of the first indoor enemy is turned off, so any stored photo can
            // only come from the F6 key.
            string config = "[Release]\nEnableManualPhotoHotkeys = " + (hotkeys ? "true" : "false") + "\n\n[Diagnostics]\nAutoCaptureFirstIndoorEnemy = false\n";
            return HostProcess.Run(HostProcess.NewDir(config), "land", "vent 0", "run 2", "key F6", "run 3", "state");
        }

        [Fact]
        public void F6PhotographsAMonsterOnlyWhenOptedIn()
        {
            using HostProcess on = PressF6(true), off = PressF6(false);
            // The automatic capture is off, so only the key can have taken the photo.
            Assert.Contains("[ScreenPreview] PHOTO_PENDING: stored ", on.Log);
            Assert.Contains("screen=PhotoPending", on.LastLine("console="));
            Assert.DoesNotContain("PHOTO_PENDING: stored", off.Log);
            Assert.Contains("screen=Standby", off.LastLine("console="));
            // With every opt-in off nothing is written.
            Assert.False(Directory.Exists(Folder(off)));
        }

        [Fact]
        public void ProfiledCaptureExportsItsShotPngs()
        {
            using HostProcess host = HostProcess.Run(HostProcess.NewDir("[Release]\nEnableCaptureProfiling = true\nExportCaptureFiles = true\n"), "land", "vent 0", "run 9");
            // Single throws if no file, or more than one, matches the first shot's GREEN pattern.
            string shot = Directory.GetFiles(Folder(host), "shot_0001_*_GREEN.png").Single();
            ImageResult image = ImageResult.FromMemory(File.ReadAllBytes(shot));
            // The exported PNG must match the 294x180 output resolution.
            Assert.Equal((294, 180), (image.Width, image.Height));
            Assert.Contains("presented=True", host.Log);
        }

        [Fact]
        public void StalledFrameIsRecordedByTheStallMonitor()
        {
            using HostProcess host = HostProcess.Run(HostProcess.NewDir("[Release]\nEnableLegacyInvestigations = true\n"), "land", "run 1", "stall 400", "run 1", "leave", "run 1");
            // Lines are skipped up to the header row starting "utc,", then the header itself,
            // leaving only data rows.
            string[] rows = File.ReadAllLines(Path.Combine(Folder(host), "frame_stalls_i25.csv")).SkipWhile(l => !l.StartsWith("utc,")).Skip(1).ToArray();
            // The fourth column is parsed with the invariant culture so a decimal point parses the
            // same on every machine; the injected 400 stall must produce at least one row of 400
            // or more.
            Assert.Contains(rows, r => double.Parse(r.Split(',')[3], System.Globalization.CultureInfo.InvariantCulture) >= 400.0);
        }

        [Fact]
        public void ReleaseGatesKeepLegacySettingsInert()
        {
            // Manual capture stays disallowed even with both arguments true.
            Assert.False(ThreatComputerReleasePolicy.AllowManualCapture(true, true));

            // With investigations off, the saved PlacementOnly mode must be ignored and Normal
            // reported; with them on, it is honoured.
            foreach (bool investigations in new[] { false, true })
            {
                string path = Path.Combine(HostProcess.NewDir(), "release.cfg");
                File.WriteAllText(path, "[Release]\nEnableLegacyInvestigations = " + investigations.ToString().ToLowerInvariant() + "\n\n[CaptureIsolation]\nMode = PlacementOnly\n");
                ConfigFile config = new ConfigFile(path, true);
                ManualLogSource log = Logger.CreateLogSource("Tests");
                ThreatComputerReleaseProfile.Initialize(config, log);
                PhotoCaptureIsolation.Initialize(config, log);
                Assert.Equal(investigations ? PhotoIsolationMode.PlacementOnly : PhotoIsolationMode.Normal, PhotoCaptureIsolation.Mode);
            }
        }

        [Fact]
        public void InvestigationWindowsAreInclusiveAndClampNegativeSpans()
        {
            // The comparison is inclusive: 100 against 100 counts as a stall. 99.9 does not, even
            // with 500 as the second argument. A zero third argument gives false even for 5000.
            Assert.True(PhotoFrameInvestigationWindowMath.IsStall(100.0, 0.0, 100.0));
            Assert.False(PhotoFrameInvestigationWindowMath.IsStall(99.9, 500.0, 100.0));
            Assert.False(PhotoFrameInvestigationWindowMath.IsStall(5000.0, 0.0, 0.0));
            // With 10,000,000 as the third argument, 0.5 moves the first tick back by 5,000,000. A
            // negative span of -1.0 is clamped to zero, leaving 10,000,000. LastTick with 0.2
            // moves forward to 12,000,000.
            Assert.Equal(5_000_000L, PhotoFrameInvestigationWindowMath.FirstTick(10_000_000L, 0.5, 10_000_000L));
            Assert.Equal(10_000_000L, PhotoFrameInvestigationWindowMath.FirstTick(10_000_000L, -1.0, 10_000_000L));
            Assert.Equal(12_000_000L, PhotoFrameInvestigationWindowMath.LastTick(10_000_000L, 0.2, 10_000_000L));
            // Within includes both ends: 5 and 9 pass for the range 5..9, and 10 fails.
            Assert.True(PhotoFrameInvestigationWindowMath.Within(5, 5, 9));
            Assert.True(PhotoFrameInvestigationWindowMath.Within(9, 5, 9));
            Assert.False(PhotoFrameInvestigationWindowMath.Within(10, 5, 9));
        }
    }
}
