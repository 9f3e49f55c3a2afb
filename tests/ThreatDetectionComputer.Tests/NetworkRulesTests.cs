using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using BepInEx.Configuration;
using GameNetcodeStuff;
using ThreatDetectionComputer.PhotoPrototype;
using Unity.Netcode;
using UnityEngine;
using Xunit;
using C = ThreatDetectionComputer.PhotoPrototype.ThreatComputerNetworkCodec;

namespace ThreatDetectionComputer.Tests
{
    /// <summary>The rules multiplayer rests on (issue 8): the codec's decoders and the bridge's own checks.</summary>
    [Collection("Engine")]
    public class NetworkRulesTests
    {
        private const BindingFlags Private = BindingFlags.Static | BindingFlags.NonPublic;

        private static C.StateProbe ValidState() => new C.StateProbe
        {
            SessionEpoch = 9, Revision = 1, ScreenState = 1, FurnitureNetworkId = 3, FurnitureAttached = true,
            PendingId = 7, PendingBytes = 2000, PendingLifetime = 10f, PrintDuration = 60f,
            LivingMonsters = 2, CombinedPower = 4f, HostNormalizedCount = 0.2f, HostNormalizedPower = 0.2f, ServerTime = 100d
        };

        private static C.PhotoBegin Begin(int length, int chunks, byte[] digest) => new C.PhotoBegin
        { SessionEpoch = 9, PhotoId = 7, Length = length, ChunkCount = (ushort)chunks, Width = 48, Height = 48, Digest = digest };

        /// <summary>A valid message of each kind, made by the codec's own encoder, and that kind's decoder.</summary>
        private static (byte[] Bytes, Func<byte[], bool> Read) Valid(string kind) => kind switch
        {
            "Hello" => (C.EncodeHello(), b => C.TryReadHello(b, out _)),
            "Welcome" => (C.EncodeWelcome(true, 9), b => C.TryReadWelcome(b, out _)),
            "State" => (C.EncodeProbe(ValidState()), b => C.TryReadProbe(b, out _)),
            "PhotoRequest" => (C.EncodePhotoRequest(9, 7), b => C.TryReadPhotoRequest(b, out _)),
            "PhotoBegin" => (C.EncodePhotoBegin(Begin(2000, 3, new byte[32])), b => C.TryReadPhotoBegin(b, out _)),
            "PhotoChunk" => (C.EncodePhotoChunk(9, 7, 2, new byte[80], 0, 80), b => C.TryReadPhotoChunk(b, out _)),
            "PhotoAck" => (C.EncodePhotoAck(9, 7, true), b => C.TryReadPhotoAck(b, out _)),
            "PrintRequest" => (C.EncodePrintRequest(9, 7, 3), b => C.TryReadPrintRequest(b, out _)),
            _ => (C.EncodePrintResult(9, 7, 3, C.PrintOutcome.Throttled), b => C.TryReadPrintResult(b, out _)),
        };

        /// <summary>Each kind decodes only at its exact length and kind byte; a Boolean byte (offset, or -1 for none) only as 0 or 1.</summary>
        [Theory]
        [InlineData("Hello", -1)] [InlineData("PhotoRequest", -1)] [InlineData("PhotoBegin", -1)] [InlineData("PhotoChunk", -1)]
        [InlineData("PrintRequest", -1)] [InlineData("PrintResult", -1)]
        [InlineData("Welcome", 9)]   // 5 header + protocol 2 + build 2: Accepted
        [InlineData("State", 26)]    // 5 + epoch 8 + revision 4 + screen 1 + furniture 8: FurnitureAttached
        [InlineData("PhotoAck", 17)] // 5 + epoch 8 + photo 4: Valid
        public void EachKindRejectsBadLengthsKindsAndBooleans(string kind, int boolean)
        {
            (byte[] bytes, Func<byte[], bool> read) = Valid(kind);
            Assert.True(read(bytes));
            Assert.False(read(bytes[..^1]));
            Assert.False(read(bytes.Concat(new byte[1]).ToArray()));
            Assert.False(read(bytes.Take(4).Append((byte)(bytes[4] % 9 + 1)).Concat(bytes.Skip(5)).ToArray())); // another kind
            if (boolean < 0) return;
            Assert.Equal(1, bytes[boolean]);
            bytes[boolean] = 0; Assert.True(read(bytes));
            bytes[boolean] = 2; Assert.False(read(bytes));
        }

        [Theory]
        [InlineData("chunk", 0)] [InlineData("chunk", 961)] [InlineData("chunkCount", 2)] [InlineData("chunkCount", 4)]
        public void DeclaredLengthsOutsideTheirRulesAreRejected(string field, int value)
        {
            // 2000 bytes need exactly (2000 + 959) / 960 = 3 chunks.
            if (field == "chunkCount") { Assert.False(C.TryReadPhotoBegin(C.EncodePhotoBegin(Begin(2000, value, new byte[32])), out _)); return; }
            // The encoder refuses these chunk lengths, so the message is written by hand with every declared byte present.
            MemoryStream memory = new MemoryStream();
            using (BinaryWriter w = new BinaryWriter(memory)) { w.Write(C.Magic); w.Write((byte)6); w.Write(9UL); w.Write(7u); w.Write((ushort)0); w.Write((ushort)value); w.Write(new byte[value]); }
            Assert.False(C.TryReadPhotoChunk(memory.ToArray(), out _));
        }

        [Theory]
        [InlineData("pending id without bytes")] [InlineData("bytes without id")] [InlineData("photo over 512 KiB")]
        [InlineData("pending screen without pending id")] [InlineData("printing screen without printing id")] [InlineData("unknown screen")]
        [InlineData("reading ValidNetworkReading refuses")] [InlineData("lifetime under 1 s")] [InlineData("print over 180 s")]
        [InlineData("negative server time")] [InlineData("NaN pending start")]
        public void StateWithInconsistentIdsOrReadingIsRejected(string change)
        {
            C.StateProbe s = ValidState();
            Assert.True(C.TryReadProbe(C.EncodeProbe(s), out _));
            switch (change)
            {
                case "pending id without bytes": s.PendingBytes = 0; break;
                case "bytes without id": s.DisplayedBytes = 500; break;
                case "photo over 512 KiB": s.PendingBytes = C.MaximumPhotoBytes + 1; break;
                case "pending screen without pending id": s.PendingId = 0; s.PendingBytes = 0; break;
                case "printing screen without printing id": s.ScreenState = 2; break;
                case "unknown screen": s.ScreenState = 4; break;
                case "reading ValidNetworkReading refuses": s.CombinedPower = 0f; break; // normalized power with no power
                case "lifetime under 1 s": s.PendingLifetime = 0.5f; break;
                case "print over 180 s": s.PrintDuration = 181f; break;
                case "negative server time": s.ServerTime = -1d; break;
                default: s.PendingStartedAt = double.NaN; break;
            }
            Assert.False(C.TryReadProbe(C.EncodeProbe(s), out C.StateProbe decoded));
            Assert.Equal(0UL, decoded.SessionEpoch);
        }

        private static readonly MethodInfo Update = typeof(NetworkManager).GetMethod("Update", BindingFlags.Instance | BindingFlags.NonPublic);

        /// <summary>A host and a client NetworkManager joined over loopback in this process; the bridge binds the one woken last (Singleton).</summary>
        private sealed class Loopback : IDisposable
        {
            internal readonly NetworkManager Host, Client;
            internal Loopback(bool bridgeOnHost)
            {
                NetworkManager first = new GameObject("NetA").AddComponent<NetworkManager>(), last = new GameObject("NetB").AddComponent<NetworkManager>();
                (Host, Client) = bridgeOnHost ? (last, first) : (first, last);
                TcpListener probe = new TcpListener(IPAddress.Loopback, 0);
                probe.Start(); int port = ((IPEndPoint)probe.LocalEndpoint).Port; probe.Stop();
                try
                {
                    Assert.True(Host.StartHost(port) && Client.StartClient(port));
                    Pump(() => Client.IsConnectedClient && Host.ConnectedClients.ContainsKey(1));
                    ThreatComputerNetworkBridge.Tick();
                }
                catch { Dispose(); throw; }
            }
            internal void Pump(Func<bool> done)
            {
                for (DateTime end = DateTime.UtcNow.AddSeconds(5); !done() && DateTime.UtcNow < end; System.Threading.Thread.Sleep(1))
                { Update.Invoke(Host, null); Update.Invoke(Client, null); }
                Assert.True(done());
            }
            /// <summary>Sends from one side to the other under the bridge's "ThreatComputer.i39." name.</summary>
            internal void Send(NetworkManager from, string name, byte[] bytes)
            {
                using FastBufferWriter writer = new FastBufferWriter(bytes.Length, Unity.Collections.Allocator.Temp);
                foreach (byte b in bytes) writer.WriteByteSafe(b);
                from.CustomMessagingManager.SendNamedMessage("ThreatComputer.i39." + name, from == Host ? 1UL : NetworkManager.ServerClientId, writer);
            }
            /// <summary>Every payload of that name that reaches this side, in order.</summary>
            internal List<byte[]> Listen(NetworkManager on, string name)
            {
                List<byte[]> got = new List<byte[]>();
                on.CustomMessagingManager.RegisterNamedMessageHandler("ThreatComputer.i39." + name, (sender, reader) =>
                    got.Add(Enumerable.Range(0, reader.Length - reader.Position).Select(_ => { reader.ReadByteSafe(out byte b); return b; }).ToArray()));
                return got;
            }
            public void Dispose()
            {
                Client.Shutdown(); Host.Shutdown();
                ThreatComputerNetworkBridge.Tick(); // unbinds; a client bridge also resets the presenter, sampler and waveform
                UnityEngine.Object.Destroy(Host.gameObject); UnityEngine.Object.Destroy(Client.gameObject);
            }
        }

        /// <summary>A 48 x 48 noise PNG, several 960-byte chunks long.</summary>
        private static byte[] NoisePng()
        {
            System.Random random = new System.Random(8);
            Texture2D texture = new Texture2D(48, 48);
            texture.SetPixels32(Enumerable.Range(0, 48 * 48).Select(_ => new Color32((byte)random.Next(256), (byte)random.Next(256), (byte)random.Next(256), 255)).ToArray());
            return texture.EncodeToPNG();
        }

        [Theory]
        [InlineData(0, -1)]  // a full chunk one byte short
        [InlineData(-1, 1)]  // the last, partial chunk one byte long
        public void ChunkOfTheWrongLengthDropsTheReceive(int index, int delta)
        {
            FieldInfo receiving = typeof(ThreatComputerNetworkBridge).GetField("Receiving", Private);
            byte[] png = NoisePng();
            int chunks = (png.Length + 959) / 960, at = index < 0 ? chunks - 1 : index;
            C.StateProbe state = ValidState(); state.PendingBytes = png.Length;
            using Loopback net = new Loopback(bridgeOnHost: false); // the test plays the host
            List<byte[]> acks = net.Listen(net.Host, "PhotoAck");
            net.Send(net.Host, "Welcome", C.EncodeWelcome(true, 9));
            net.Send(net.Host, "State", C.EncodeProbe(state));
            net.Send(net.Host, "PhotoBegin", C.EncodePhotoBegin(Begin(png.Length, chunks, C.Sha256(png))));
            net.Pump(() => receiving.GetValue(null) != null);
            byte[] wrong = new byte[Math.Min(960, png.Length - at * 960) + delta];
            Array.Copy(png, at * 960, wrong, 0, Math.Min(wrong.Length, png.Length - at * 960));
            net.Send(net.Host, "PhotoChunk", C.EncodePhotoChunk(9, 7, (ushort)at, wrong, 0, wrong.Length));
            net.Pump(() => receiving.GetValue(null) == null);

            // The same photo in chunks of the right lengths completes and is acknowledged as verified.
            net.Send(net.Host, "PhotoBegin", C.EncodePhotoBegin(Begin(png.Length, chunks, C.Sha256(png))));
            for (int i = 0; i < chunks; i++)
                net.Send(net.Host, "PhotoChunk", C.EncodePhotoChunk(9, 7, (ushort)i, png, i * 960, Math.Min(960, png.Length - i * 960)));
            net.Pump(() => acks.Count > 0);
            Assert.True(C.TryReadPhotoAck(acks.Single(), out C.PhotoAck ack) && ack.PhotoId == 7 && ack.Valid);
        }

        /// <summary>
        /// The bridge as host: the bought console, as the furniture code registers it, the game spawns it and
        /// the furniture's Tick attaches it, with a pending photo, client 1's player in the round, and the client
        /// welcomed with the host's epoch.
        /// </summary>
        private sealed class PrintScene : IDisposable
        {
            private readonly Loopback _net = new Loopback(bridgeOnHost: true);
            private readonly List<byte[]> _results;
            private readonly GameObject _round = new GameObject("Round");
            internal readonly PlayerControllerB Player = new GameObject("Player").AddComponent<PlayerControllerB>();
            internal readonly ulong Epoch, Furniture;
            internal readonly uint Photo;

            internal PrintScene(float distance)
            {
                try
                {
                    ConfigFile config = ScreenTests.StartPresenter();
                    // The game's layers, then the furniture registered once per process, as the plugin's start does.
                    LayerMask.DefineLayer(9, "InteractableObject"); LayerMask.DefineLayer(26, "PlaceableShipObjects");
                    if (!ThreatComputerShipFurniture.IsRegistered) ThreatComputerShipFurniture.Initialize(config, BepInEx.Logging.Logger.CreateLogSource("Tests"));
                    StartOfRound round = _round.AddComponent<StartOfRound>();
                    round.elevatorTransform = _round.transform;
                    round.allPlayerScripts = new[] { Player };
                    round.unlockablesList = ScriptableObject.CreateInstance<UnlockablesList>();
                    round.unlockablesList.unlockables.Add((UnlockableItem)typeof(ThreatComputerShipFurniture).GetField("_definition", Private).GetValue(null));
                    round.BuyShipUnlockable(0);
                    EngineLoop.RunFrame(1f / 30f); // the furniture's Tick runs once a frame
                    ThreatComputerShipFurniture.Tick();
                    Assert.True(ThreatComputerScreenPresenter.SubmitCapturedPhoto(NoisePng()));
                    (Photo, Furniture) = (ThreatComputerScreenPresenter.NetworkPendingPhotoId, ThreatComputerShipFurniture.AttachedNetworkId);
                    Player.actualClientId = 1;
                    Player.transform.position = round.SpawnedShipUnlockables[0].GetComponentInChildren<InteractTrigger>().transform.position + new Vector3(distance, 0f, 0f);
                    List<byte[]> welcome = _net.Listen(_net.Client, "Welcome");
                    _results = _net.Listen(_net.Client, "PrintResult");
                    _net.Send(_net.Client, "Hello", C.EncodeHello());
                    _net.Pump(() => welcome.Count > 0);
                    Assert.True(C.TryReadWelcome(welcome[0], out C.Welcome w) && w.Accepted);
                    Epoch = w.SessionEpoch;
                }
                catch { Dispose(); throw; }
            }

            internal void Request(ulong epoch, uint photo, ulong furniture) => _net.Send(_net.Client, "PrintRequest", C.EncodePrintRequest(epoch, photo, furniture));

            /// <summary>The n-th (1-based) PrintResult the client received, which carries the host's epoch.</summary>
            internal C.PrintResult Answer(int n)
            {
                _net.Pump(() => _results.Count >= n);
                Assert.True(C.TryReadPrintResult(_results[n - 1], out C.PrintResult result) && result.SessionEpoch == Epoch);
                return result;
            }

            public void Dispose()
            {
                _net.Dispose();
                UnityEngine.Object.Destroy(_round); UnityEngine.Object.Destroy(Player.gameObject);
                ThreatComputerShipFurniture.Tick(); // with the round gone, the furniture detaches and resets the presenter, sampler and waveform
            }
        }

        [Theory]
        [InlineData(1u, 0UL)] // a photo that is not the pending one
        [InlineData(0u, 1UL)] // another console
        public void StalePrintRequestIsAnsweredStaleAndWrongEpochIsNotHonoured(uint photoOffset, ulong furnitureOffset)
        {
            using PrintScene scene = new PrintScene(distance: 2f);
            // Had the host taken the wrong-epoch request for the pending photo from this in-range player, its
            // answer, Accepted, would come first. The code drops it unanswered.
            scene.Request(scene.Epoch + 1, scene.Photo, scene.Furniture);
            scene.Request(scene.Epoch, scene.Photo + photoOffset, scene.Furniture + furnitureOffset);
            C.PrintResult first = scene.Answer(1);
            Assert.Equal((C.PrintOutcome.Stale, scene.Photo + photoOffset, scene.Furniture + furnitureOffset), (first.Outcome, first.PhotoId, first.FurnitureId));
            Assert.Equal(1, ThreatComputerScreenPresenter.NetworkStateCode);
            // A stale request takes no throttle slot: the right one straight after it prints.
            scene.Request(scene.Epoch, scene.Photo, scene.Furniture);
            C.PrintResult second = scene.Answer(2);
            Assert.Equal((C.PrintOutcome.Accepted, scene.Photo), (second.Outcome, second.PhotoId));
            Assert.Equal(2, ThreatComputerScreenPresenter.NetworkStateCode);
        }

        [Fact]
        public void SecondPrintRequestWithinQuarterSecondIsThrottled()
        {
            using PrintScene scene = new PrintScene(distance: 2f);
            scene.Player.isPlayerDead = true; // passes the stale check, then fails validation: Ineligible
            scene.Request(scene.Epoch, scene.Photo, scene.Furniture);
            scene.Request(scene.Epoch, scene.Photo, scene.Furniture);
            Assert.Equal(C.PrintOutcome.Ineligible, scene.Answer(1).Outcome);
            Assert.Equal(C.PrintOutcome.Throttled, scene.Answer(2).Outcome);
            // 0.25 s after the first request the player, alive again, is heard.
            System.Threading.Thread.Sleep(300);
            scene.Player.isPlayerDead = false;
            scene.Request(scene.Epoch, scene.Photo, scene.Furniture);
            Assert.Equal(C.PrintOutcome.Accepted, scene.Answer(3).Outcome);
        }

        [Theory]
        [InlineData(3.5f, false)]
        [InlineData(4.5f, true)]
        public void PrintRequestFromBeyondFourMetresIsIneligible(float distance, bool ineligible)
        {
            using PrintScene scene = new PrintScene(distance);
            scene.Request(scene.Epoch, scene.Photo, scene.Furniture);
            Assert.Equal(ineligible ? C.PrintOutcome.Ineligible : C.PrintOutcome.Accepted, scene.Answer(1).Outcome);
            // Only an accepted request moves the host from pending (1) to printing (2).
            Assert.Equal(ineligible ? 1 : 2, ThreatComputerScreenPresenter.NetworkStateCode);
        }
    }
}
