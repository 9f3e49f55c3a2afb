using System.IO;
using StbImageSharp;
using Xunit;

namespace ThreatDetectionComputer.Tests
{
    public class CaptureTests
    {
        [Fact]
        public void VentedMonsterIsPhotographedAtTheConfiguredSize()
        {
            string dir = HostProcess.NewDir("[Release]\nVerboseCaptureLogging = true\n\n[00 - Player Settings]\nWidth = 196\nHeight = 120\nPrintDurationSeconds = 1\n");
            using HostProcess host = HostProcess.Run(dir, "type buy threat-computer", "type confirm", "run 1", "land", "vent 0", "run 9", "state", "press", "state", "run 1.5", "screen print.png");
            Assert.Contains("screen=PhotoPending", host.Output);
            // The print shows the photo that SubmitCapturedPhoto stored, fitted to the panel.
            Assert.Contains("screen=Printing lamp=", host.Output);
            Assert.Contains(" rows=0/120 ", host.Output);
            string log = host.Log;
            Assert.Contains("[PhotoTest] Indoor vent spawn released: type=Crawler", log);
            Assert.Contains("[PhotoTest] HDRP capture pipeline started: Crawler [INDOOR]", log);
            Assert.Contains("[PhotoTest] [i36] photo publication=ACCEPTED_PENDING coreCapture=True hasScan=True scanFailure=none", log);
            Assert.Contains("[ScreenPreview] PHOTO_PENDING: stored ", log);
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
        }
    }
}
