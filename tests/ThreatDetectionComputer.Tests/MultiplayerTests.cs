/*
 * Runs a host and a joining client as two separate processes over loopback TCP. It checks that a
 * photo taken on the host reaches the client intact and that the host accepts the client's print
 * request. It also checks that both consoles then agree that the print is underway.
 */
using System.Net;
using System.Net.Sockets;
using Xunit;

namespace ThreatDetectionComputer.Tests
{
    public class MultiplayerTests
    {
        /// <summary>
        /// Binding to port 0 makes the OS pick an unused port, which is read back and released so
        /// the host can bind it.
        /// </summary>
        private static int FreePort()
        {
            TcpListener probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            return port;
        }

        [Fact]
        public void ClientReceivesThePhotoAndItsPrintRequestIsAccepted()
        {
            int port = FreePort();
            using HostProcess host = new HostProcess(HostProcess.NewDir("[00 - Player Settings]\nPendingPhotoLifetimeSeconds = 60\n"), "--host " + port);
            Assert.True(host.WaitFor("ready:"));
            host.Send("type buy threat-computer", "type confirm", "run 1", "land");
            using HostProcess client = new HostProcess(HostProcess.NewDir(), "--join " + port);
            Assert.True(client.WaitFor("ready:"), client.Output);
            // Both sides run frames at once: the host photographs, the client takes State and the photo.
            host.Send("vent 0", "run 14", "state");
            client.Send("run 14", "state");
            // The client must report a passing SHA-256 check on the received photo before its
            // pending state is awaited.
            Assert.True(client.WaitFor("SHA256=OK", 90), client.Output);
            Assert.True(client.WaitFor("screen=PhotoPending", 30), client.Output);
            client.Send("press", "run 2", "state");
            host.Send("run 3", "state");
            // The client leaves first: a client whose host has gone quits by itself.
            client.Quit();
            host.Quit();
            Assert.Contains("WELCOME accepted; host epoch=", client.Log);
            // Photo 1 from sender 1 ties the host's acceptance to this client's press.
            Assert.Contains("[i41 Net] PRINT REQUEST accepted: sender=1 photo=1", host.Log);
            Assert.Contains("PRINT RESULT from host: photo=1 outcome=Accepted", client.Log);
            // Both sides end in the printing state, so the host's decision reached the client's
            // screen too.
            Assert.Contains("screen=Printing", host.LastLine("console="));
            Assert.Contains("screen=Printing", client.LastLine("console="));
        }
    }
}
