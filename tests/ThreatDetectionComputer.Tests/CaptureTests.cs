using System.IO;
using System.Text.RegularExpressions;
using StbImageSharp;
using Xunit;

namespace ThreatDetectionComputer.Tests
{
    public class CaptureTests
    {
        [Fact]
        public void VentedMonsterIsPhotographedAtTheConfiguredSize()
        {
            const string Settings = "\n\n[00 - Player Settings]\nWidth = 196\nHeight = 120\nPrintDurationSeconds = 1\n";
            string[] commands = { "type buy threat-computer", "type confirm", "run 1", "land", "vent 0", "run 9", "press", "run 1.5", "screen print.png" };
            string dir = HostProcess.NewDir("[Release]\nVerboseCaptureLogging = true" + Settings);
            using HostProcess host = HostProcess.Run(dir, commands);
            string log = host.Log;
            Assert.Contains("[PhotoTest] Indoor vent spawn released: type=Crawler", log);
            Assert.Contains("[PhotoTest] HDRP capture pipeline started: Crawler [INDOOR]", log);
            Assert.Contains("[PhotoTest] [i36] photo publication=ACCEPTED_PENDING coreCapture=True hasScan=True scanFailure=none", log);
            Assert.Contains("[ScreenPreview] PHOTO_PENDING: stored ", log);
            // The print shows the photo that SubmitCapturedPhoto stored, fitted to the panel.
            ImageResult print = ImageResult.FromMemory(File.ReadAllBytes(Path.Combine(dir, "print.png")), ColorComponents.RedGreenBlue);
            Assert.Equal(120, print.Height);
            int black = 0, green = 0;
            for (int i = 0; i < print.Data.Length; i += 3)
            {
                if (print.Data[i + 1] < 8) black++;
                else if (print.Data[i + 1] > 2 * print.Data[i] + 10) green++;
            }
            // A radar scan: green environment around the black monster, not a blank placeholder.
            Assert.True(black > 100 && green > print.Width * print.Height / 4, "black=" + black + " green=" + green);

            // The same capture with monster pixelation on (the preset marker keeps the one-time migration from turning it
            // off; exported files bring the pixelation report into the log) changes monster pixels, so its print differs.
            string pixelated = HostProcess.NewDir("[Release]\nVerboseCaptureLogging = true\nExportCaptureFiles = true" + Settings
                + "\n[Photography]\nPixelateMonsterSilhouette = true\n\n[CaptureIsolation]\nCaptureDefaultsPresetRevision = 1\n");
            using HostProcess again = HostProcess.Run(pixelated, commands);
            Match report = Regex.Match(again.Log, @"monster pixelation: configured=True .* changedMonsterPixels=(\d+) .* failure=none");
            Assert.True(report.Success && int.Parse(report.Groups[1].Value) > 0, report.Value);
            Assert.NotEqual(print.Data, ImageResult.FromMemory(File.ReadAllBytes(Path.Combine(pixelated, "print.png")), ColorComponents.RedGreenBlue).Data);
        }
    }
}
