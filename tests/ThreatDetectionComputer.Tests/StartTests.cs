/*
 * Runs the host for one second and checks that the config file gained its release and player
 * settings sections. It also checks that the log shows the version banner, the Harmony patch of
 * StartOfRound.Update and the network bridge binding, with no failure to start the photography
 * runtime.
 */
using System.IO;
using Xunit;

namespace ThreatDetectionComputer.Tests
{
    public class StartTests
    {
        [Fact]
        public void HostStartWritesConfigPatchesGameAndTicksDispatcher()
        {
            using HostProcess host = HostProcess.Run(HostProcess.NewDir(), "run 1");
            Assert.Contains("[Release]", host.ConfigText);
            Assert.Contains("[00 - Player Settings]", host.ConfigText);
            string log = host.Log;
            Assert.Contains("[PhotoTest] v0.1.12i42h3 (0.1.12.72) PLAYER CONFIG GROUP", log);
            Assert.Contains("[PhotoTest] Harmony patched game-owned StartOfRound.Update", log);
            // Only the dispatcher's first frame binds the network bridge.
            Assert.Contains("[i39 Net] Bound existing NGO manager", log);
            Assert.DoesNotContain("Could not initialize managed photography runtime", log);
        }
    }
}
