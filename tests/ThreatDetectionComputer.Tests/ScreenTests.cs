/*
 * Covers the console screen's photo lifecycle in two ways: through a scripted host process, and by
 * driving the static screen presenter directly in the test process. The direct tests start player
 * settings and the presenter on a fresh config. They then read or set private static fields by
 * reflection to inspect the state, force expiry or fake a print. The Engine collection stops xUnit
 * from running these tests in parallel with the other tests that touch the same static engine
 * state.
 */
using System;
using System.Linq;
using System.Reflection;
using BepInEx.Configuration;
using BepInEx.Logging;
using System.IO;
using ThreatDetectionComputer.PhotoPrototype;
using Xunit;

namespace ThreatDetectionComputer.Tests
{
    [Collection("Engine")]
    public class ScreenTests
    {
        [Fact]
        public void PendingPhotoBlinksThenPrintsRowByRowOnE()
        {
            using HostProcess host = HostProcess.Run(HostProcess.NewDir("[00 - Player Settings]\nPrintDurationSeconds = 4\n"),
                "type buy threat-computer", "type confirm", "run 1", "land", "vent 0", "run 9",
                "state", "run 0.35", "state", "run 0.35", "state", "press", "state", "run 2", "state", "run 2.5", "state");
            string[] states = host.States;
            Assert.Equal(6, states.Length);
            Assert.All(states.Take(3), s => Assert.Contains("screen=PhotoPending", s));
            // The three samples are 10 frames (1/3 s) apart, so they span two thirds of the 1 s blink: at least one is lit, one dark.
            Assert.Contains(states.Take(3), s => s.Contains("lamp=on"));
            Assert.Contains(states.Take(3), s => s.Contains("lamp=off"));
            Assert.Contains("pressed", host.Output);
            Assert.Contains("screen=Printing", states[3]);
            // Two seconds into the 4 s print reveals about half the rows; the range allows for
            // frame steps.
            Assert.InRange(HostProcess.Revealed(states[4]), 0.35f, 0.65f);
            // After 4.5 s the print has finished, so the photo is displayed and the lamp stops.
            Assert.Contains("screen=PhotoDisplayed lamp=off", states[5]);
            Assert.Contains("[ScreenPreview] PRINTING started by main-screen E", host.Log);
        }

        /// <summary>
        /// The standby texture shipped with the plugin serves as a valid PNG photo for the direct
        /// tests.
        /// </summary>
        private static readonly byte[] Photo = File.ReadAllBytes(Path.Combine(AppContext.BaseDirectory, "plugin", "Textures", "MainDisplay_Standby.png"));

        /// <summary>Player settings and the screen presenter started on a fresh config, as the plugin starts them.</summary>
        internal static ConfigFile StartPresenter()
        {
            string path = Path.Combine(HostProcess.NewDir(), "screen.cfg");
            ConfigFile config = new ConfigFile(path, true);
            ManualLogSource log = Logger.CreateLogSource("Tests");
            ThreatComputerPlayerSettings.Initialize(config, log);
            ThreatComputerScreenPresenter.Initialize(config, log);
            return config;
        }

        /// <summary>
        /// The state is returned as an object and compared by name because its enum type is
        /// private.
        /// </summary>
        private static object State() => typeof(ThreatComputerScreenPresenter).GetField("_state", BindingFlags.Static | BindingFlags.NonPublic).GetValue(null);

        private static void Expire()
        {
            // Backdating the start by 11 s and advancing the clock ages the pending photo at once;
            // this expires it only because the default lifetime on a fresh config is shorter than
            // 11 s.
            typeof(ThreatComputerScreenPresenter).GetField("_pendingStartRealtime", BindingFlags.Static | BindingFlags.NonPublic).SetValue(null, UnityEngine.Time.realtimeSinceStartup - 11f);
            ThreatComputerScreenPresenter.AdvancePendingClock();
        }

        [Fact]
        public void PendingPhotoExpiresBackToPreviousPrintOrStandby()
        {
            StartPresenter();
            Assert.True(ThreatComputerScreenPresenter.SubmitCapturedPhoto(Photo));
            Assert.Equal("PhotoPending", State().ToString());
            Expire();
            Assert.Equal("Standby", State().ToString());

            // Once a printed photo exists, expiry falls back to that print instead of standby.
            typeof(ThreatComputerScreenPresenter).GetField("_displayedPng", BindingFlags.Static | BindingFlags.NonPublic).SetValue(null, Photo);
            Assert.True(ThreatComputerScreenPresenter.SubmitCapturedPhoto(Photo));
            Expire();
            Assert.Equal("PhotoDisplayed", State().ToString());
            Assert.False(ThreatComputerScreenPresenter.HasPendingPhoto);
        }

        [Fact]
        public void SecondOrMalformedPhotoIsRefused()
        {
            StartPresenter();
            // Null, a 19-byte array and one byte over 8 MiB are all refused before anything is
            // pending.
            Assert.False(ThreatComputerScreenPresenter.SubmitCapturedPhoto(null));
            Assert.False(ThreatComputerScreenPresenter.SubmitCapturedPhoto(new byte[19]));
            Assert.False(ThreatComputerScreenPresenter.SubmitCapturedPhoto(new byte[8 * 1024 * 1024 + 1]));
            Assert.True(ThreatComputerScreenPresenter.SubmitCapturedPhoto(Photo));
            // A second photo is refused while one is still pending.
            Assert.False(ThreatComputerScreenPresenter.SubmitCapturedPhoto(Photo));
            // Forcing the printing state shows that a new photo is also refused during a print.
            typeof(ThreatComputerScreenPresenter).GetField("_state", BindingFlags.Static | BindingFlags.NonPublic).SetValue(null, Enum.Parse(State().GetType(), "Printing"));
            Assert.False(ThreatComputerScreenPresenter.SubmitCapturedPhoto(Photo));
        }

        /// <summary>
        /// Rows scale linearly with elapsed over duration and are clamped: 15 of 60 s over 400 rows
        /// gives 100, and past the end gives all 400. Negative, NaN or zero-duration input gives 0.
        /// </summary>
        [Theory]
        [InlineData(-5f, 60f, 400, 0)]
        [InlineData(15f, 60f, 400, 100)]
        [InlineData(90f, 60f, 400, 400)]
        [InlineData(10f, 0f, 400, 0)]
        [InlineData(float.NaN, 60f, 400, 0)]
        public void RowsForElapsedAtItsEnds(float elapsed, float duration, int height, int rows)
        {
            Assert.Equal(rows, ThreatComputerScreenPresenter.RowsForElapsed(elapsed, duration, height));
        }

        [Fact]
        public void CrtGradeDarkensScanlinesAndHalosBrightGreenWithinRange()
        {
            const int size = 15;
            UnityEngine.Color32[] pixels = new UnityEngine.Color32[size * size];
            for (int i = 0; i < pixels.Length; i++) pixels[i] = new UnityEngine.Color32(0, 200, 0, 255);
            // With only the first strength set to 0.5 on flat green 200, scanline rows drop to 100
            // and the others keep 200.
            ThreatComputerCrtEffects.Apply(pixels, size, size, 0.5f, 0f, 0f, 0f, 2, 78);
            // Counting from the top, every third row is a scanline.
            Assert.Equal(100, pixels[(size - 3) * size].g);
            Assert.Equal(200, pixels[(size - 1) * size].g);

            pixels = new UnityEngine.Color32[size * size];
            pixels[7 * size + 7] = new UnityEngine.Color32(255, 255, 255, 255);
            // One white centre pixel on black: green spreads to a pixel two columns away, the far
            // corner ends at exactly 15 and the source keeps 255.
            ThreatComputerCrtEffects.Apply(pixels, size, size, 0f, 0.9f, 15f, 1.5f, 3, 78);
            Assert.True(pixels[7 * size + 9].g > 15);
            Assert.Equal(15, pixels[(size - 1) * size].g);
            Assert.Equal(255, pixels[7 * size + 7].g);
            // Red stays at 0 or 255 everywhere, so the grade leaves red untouched in this case.
            Assert.All(pixels, p => Assert.True(p.r == 0 || p.r == 255));
        }
    }
}
