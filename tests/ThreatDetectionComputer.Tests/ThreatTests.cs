/*
 * Tests how living enemies turn into a threat reading and a waveform. One test runs end to end
 * through a host process that vents enemies and renders the round screen. The others work directly
 * on the static sampler, the waveform math and the network validation policy. The sampler test
 * builds a minimal scene: a hosting network manager, a round object and a spawned console set as
 * the attached furniture by reflection. A finally block tears all of it down, so later tests in
 * the Engine collection start clean.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using StbImageSharp;
using ThreatDetectionComputer.PhotoPrototype;
using Unity.Netcode;
using UnityEngine;
using Xunit;

namespace ThreatDetectionComputer.Tests
{
    [Collection("Engine")]
    public class ThreatTests
    {
        /// <summary>How many rows the bright trace spans on the round screen, over its middle columns.</summary>
        private static int TraceSpan(string png)
        {
            // The scan skips 60 columns at each edge and tests the green channel against 180; an
            // image with no bright pixel gives a large negative span.
            ImageResult image = ImageResult.FromMemory(File.ReadAllBytes(png), ColorComponents.RedGreenBlue);
            int top = int.MaxValue, bottom = -1;
            for (int y = 0; y < image.Height; y++)
                for (int x = 60; x < image.Width - 60; x++)
                    if (image.Data[(y * image.Width + x) * 3 + 1] > 180) { top = Math.Min(top, y); bottom = y; }
            return bottom - top + 1;
        }

        [Fact]
        public void TwoVentedEnemiesReachTheReadingAndTheRoundScreen()
        {
            string dir = HostProcess.NewDir();
            using HostProcess host = HostProcess.Run(dir, "type buy threat-computer", "type confirm", "run 1", "land", "run 1", "wave idle.png", "vent 0", "vent 1", "run 4", "state", "wave threat.png");
            // Two vented enemies give a living count of 2, a combined power of 4.0 and 0.20 for
            // both unit values.
            Assert.Contains("living=2 power=4.0 count01=0.20 power01=0.20", host.LastLine("console="));
            Assert.Contains("[ThreatWaveform] Interior threat changed: living=2 combinedPower=4.0.", host.Log);
            // The threat band must be wider than twice the idle band plus six rows: an idle band
            // of 5 rows needs more than 16.
            Assert.True(TraceSpan(Path.Combine(dir, "threat.png")) > 2 * TraceSpan(Path.Combine(dir, "idle.png")) + 6);
        }

        private static EnemyAI Enemy(float power, Action<EnemyAI> change = null)
        {
            // Each fake enemy starts vented and alive, with a fresh EnemyType holding its power;
            // the optional change then breaks one condition.
            EnemyAI enemy = new GameObject("Enemy").AddComponent<EnemyAI>();
            enemy.enemyType = ScriptableObject.CreateInstance<EnemyType>();
            enemy.enemyType.PowerLevel = power;
            enemy.ventAnimationFinished = true;
            change?.Invoke(enemy);
            return enemy;
        }

        private static ThreatComputerThreatReading Sample()
        {
            // Resetting before the tick stops an earlier test or sample from carrying into this
            // reading.
            ThreatComputerThreatSampler.ResetSession();
            ThreatComputerThreatSampler.Tick();
            return ThreatComputerThreatSampler.Latest;
        }

        [Fact]
        public void SamplerCountsOnlyLivingVentedIndoorEnemiesAndCapsTheTotal()
        {
            List<GameObject> made = new List<GameObject>();
            GameObject manager = new GameObject("NetworkManager");
            manager.AddComponent<NetworkManager>().StartHost();
            StartOfRound round = new GameObject("Round").AddComponent<StartOfRound>();
            round.inShipPhase = false;
            GameObject console = new GameObject("Console");
            console.AddComponent<NetworkObject>().Spawn();
            FieldInfo attached = typeof(ThreatComputerShipFurniture).GetField("_attachedInstance", BindingFlags.Static | BindingFlags.NonPublic);
            // The spawned console sits in the furniture's private static attached slot and is
            // cleared in finally, so other tests see none.
            attached.SetValue(null, console);
            try
            {
                foreach (EnemyAI enemy in new[] {
                    Enemy(3f), Enemy(float.NaN),
                    Enemy(5f, e => e.isEnemyDead = true), Enemy(5f, e => e.isOutside = true),
                    Enemy(5f, e => e.enemyType.isDaytimeEnemy = true), Enemy(5f, e => e.enemyType.isOutsideEnemy = true),
                    Enemy(5f, e => e.ventAnimationFinished = false), Enemy(5f, e => e.enabled = false) })
                    made.Add(enemy.gameObject);
                // Six enemies are excluded, each for one reason: dead, outside, daytime, outside
                // type, vent unfinished or disabled. The other two count, and a total of 4 from
                // the 3-power enemy means the NaN-power enemy adds 1.
                ThreatComputerThreatReading reading = Sample();
                Assert.Equal(2, reading.LivingCount);
                Assert.Equal(4f, reading.CombinedPower);

                for (int i = 0; i < 130; i++) made.Add(Enemy(50f).gameObject);
                // Adding 130 enemies at power 50 would give over 6500 power, but the count caps at
                // 128 and the power at 512.
                reading = Sample();
                Assert.Equal(128, reading.LivingCount);
                Assert.Equal(512f, reading.CombinedPower);

                round.inShipPhase = true;
                // In ship phase the sampler reports no enemies at all.
                Assert.Equal(0, Sample().LivingCount);
            }
            finally
            {
                attached.SetValue(null, null);
                foreach (GameObject o in made) UnityEngine.Object.Destroy(o);
                UnityEngine.Object.Destroy(console);
                UnityEngine.Object.Destroy(round.gameObject);
                NetworkManager.Singleton.Shutdown();
                UnityEngine.Object.Destroy(manager);
            }
        }

        [Fact]
        public void WaveformMathClampsAndSmooths()
        {
            // Unit divides the first value by the second and clamps the result to 0..1; NaN input
            // or a zero scale gives 0.
            Assert.Equal(0.5f, ThreatComputerWaveformMath.Unit(5f, 10f));
            Assert.Equal(1f, ThreatComputerWaveformMath.Unit(25f, 10f));
            Assert.Equal(0f, ThreatComputerWaveformMath.Unit(-3f, 10f));
            Assert.Equal(0f, ThreatComputerWaveformMath.Unit(float.NaN, 10f));
            Assert.Equal(0f, ThreatComputerWaveformMath.Unit(5f, 0f));
            // With no elapsed time Smooth keeps the current value, and with a zero fourth argument
            // it jumps to the target. Otherwise it closes 1 - e^-(third/fourth) of the gap: 0.5
            // over 0.5 closes 1 - e^-1.
            Assert.Equal(0.2f, ThreatComputerWaveformMath.Smooth(0.2f, 1f, 0f, 1f));
            Assert.Equal(1f, ThreatComputerWaveformMath.Smooth(0.2f, 1f, 0.1f, 0f));
            Assert.Equal(1f - (float)Math.Exp(-1), ThreatComputerWaveformMath.Smooth(0f, 1f, 0.5f, 0.5f), 4);
            // A NaN current value starts from 0. A third argument of 100 over a fourth of 1 acts
            // as an exponent of 10, so long gaps are limited.
            Assert.Equal(0.5f * (1f - (float)Math.Exp(-10)), ThreatComputerWaveformMath.Smooth(float.NaN, 0.5f, 100f, 1f), 5);
        }

        [Theory]
        [InlineData(-1, 0f, 0f, 0f)]
        [InlineData(129, 10f, 1f, 0.5f)]
        [InlineData(2, float.NaN, 0.2f, 0.2f)]
        [InlineData(2, 513f, 0.2f, 1f)]
        [InlineData(2, 4f, 1.5f, 0.2f)]
        [InlineData(2, 4f, 0.2f, -0.1f)]
        [InlineData(0, 4f, 0f, 0f)]
        [InlineData(0, 0f, 0.1f, 0f)]
        [InlineData(2, 0f, 0.2f, 0.1f)]
        public void NetworkReadingRejectsImpossibleValues(int living, float power, float count01, float power01)
        {
            Assert.False(ThreatComputerWaveformSyncPolicy.ValidNetworkReading(living, power, count01, power01));
            // The reading from the two-enemy host test is the accepted baseline.
            Assert.True(ThreatComputerWaveformSyncPolicy.ValidNetworkReading(2, 4f, 0.2f, 0.2f));
        }
    }
}
