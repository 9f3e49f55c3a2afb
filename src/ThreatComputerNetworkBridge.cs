/*
 * Replicates one host's threat-computer screen to connected clients over Unity Netcode named
 * messages. Each frame Tick binds the message handlers to the current NetworkManager, rebinds them
 * if that manager is replaced, and unbinds them when it stops. After binding, the host sends state
 * snapshots and streams queued PNGs in chunks, while a client sends HELLO until it is welcomed,
 * then reapplies the latest snapshot and requests any photo it references but lacks. Every payload
 * carries a session epoch that the host chooses at bind time, and payloads from another epoch are
 * dropped. All session data sits in static fields, which Bind, Unbind and local disconnects clear
 * together.
 */
using System;
using System.Collections.Generic;
using BepInEx.Configuration;
using BepInEx.Logging;
using GameNetcodeStuff;
using Unity.Netcode;
using UnityEngine;

namespace ThreatDetectionComputer.PhotoPrototype {
    // Host-authoritative multiplayer foundation. The host validates/captures
    // photos and transmits checksummed PNG bytes plus authoritative replacement
    // state; clients only display snapshots and request missing bytes.
    internal static class ThreatComputerNetworkBridge {
        /// <summary>
        /// Every message name shares this prefix. Each of the nine names must also appear in
        /// AllNames, or Unbind will leave that handler registered.
        /// </summary>
        private const string Prefix = "ThreatComputer.i39.";
        private const string HelloName = Prefix + "Hello";
        private const string WelcomeName = Prefix + "Welcome";
        private const string StateName = Prefix + "State";
        private const string PhotoRequestName = Prefix + "PhotoRequest";
        private const string PhotoBeginName = Prefix + "PhotoBegin";
        private const string PhotoChunkName = Prefix + "PhotoChunk";
        private const string PhotoAckName = Prefix + "PhotoAck";
        private const string PrintRequestName = Prefix + "PrintRequest";
        private const string PrintResultName = Prefix + "PrintResult";

        /// <summary>
        /// Until WELCOME arrives, the client resends HELLO on this interval. A refusal from the
        /// host pushes the next attempt out to 10 seconds instead.
        /// </summary>
        private const float RetryHelloSeconds = 3f;
        /// <summary>
        /// The host resends a snapshot at least this often even when nothing changed, so a client
        /// that reset its session is filled again. The revision still rises only when the
        /// fingerprint changes.
        /// </summary>
        private const float HostHeartbeatSeconds = 2.5f;
        /// <summary>
        /// This caps the chunk sends per client on each Tick. A PNG of 50 chunks needs ceil(50/4) =
        /// 13 frames to go out, as long as no send fails.
        /// </summary>
        private const int OutgoingChunksPerFrame = 4;           // 960 B chunks; ~3.7 KB/frame before NGO overhead.

        private static ManualLogSource _log;
        private static ConfigEntry<bool> _enabled;
        private static NetworkManager _manager;
        private static CustomMessagingManager _messages;
        private static bool _registered;
        /// <summary>
        /// Set by the NGO stop callbacks and consumed by the next Tick. Unbinding therefore happens
        /// inside Tick and not inside the NetworkManager's own stop notification.
        /// </summary>
        private static bool _stoppedNotification;
        /// <summary>
        /// Holds the fingerprint of the last broadcast. StateFingerprint never returns an empty
        /// string, so the first SendCurrentState after binding always counts as a change and lifts
        /// the revision to 1.
        /// </summary>
        private static string _stateFingerprint = "";
        /// <summary>
        /// Client only. It is true after an accepted WELCOME, and STATE, photo and print handling
        /// all require it.
        /// </summary>
        private static bool _clientWelcome;
        /// <summary>
        /// The host sets a random non-zero value at Bind. A client keeps 0 until it adopts the
        /// value carried by WELCOME. Every decoded message is compared against it.
        /// </summary>
        private static ulong _epoch;
        /// <summary>
        /// The host revision rises only when the state fingerprint changes, and clients use it to
        /// reject snapshots older than one they already applied.
        /// </summary>
        private static uint _revision;
        private static float _nextHello;
        private static float _nextProbe;
        /// <summary>
        /// TryRead and Send share this counter, so heavy failure traffic stops logging after the
        /// first few warnings.
        /// </summary>
        private static int _failureLogs;
        /// <summary>
        /// Peers that passed the HELLO compatibility check. Only these receive STATE, and only
        /// their photo and print requests are served.
        /// </summary>
        private static readonly HashSet<ulong> ReadyPeers = new HashSet<ulong>();
        /// <summary>
        /// The per-peer timestamps and ids in these dictionaries throttle repeated HELLO, photo and
        /// print requests. OnClientDisconnected and every session reset clear them.
        /// </summary>
        private static readonly Dictionary<ulong, float> LastHello = new Dictionary<ulong, float>();
        private static readonly Dictionary<ulong, float> LastPhotoRequest = new Dictionary<ulong, float>();
        private static readonly Dictionary<ulong, uint> LastPhotoRequestId = new Dictionary<ulong, uint>();
        private static readonly Dictionary<ulong, float> LastPrintRequest = new Dictionary<ulong, float>();
        /// <summary>
        /// Each client has at most one transfer in flight. Further requested ids wait in
        /// TransferQueues until DriveOutgoingTransfers removes the finished entry.
        /// </summary>
        private static readonly Dictionary<ulong, HostPhotoTransfer> Outgoing = new Dictionary<ulong, HostPhotoTransfer>();
        /// <summary>
        /// Photo ids waiting to be sent to each client. OnPhotoRequest keeps at most two distinct
        /// ids here and ignores extra requests.
        /// </summary>
        private static readonly Dictionary<ulong, Queue<uint>> TransferQueues = new Dictionary<ulong, Queue<uint>>();

        /// <summary>
        /// Host-side cursor over one PNG being sent to one client. Count is the number of chunks
        /// and NextChunk is the next index to send. HeaderSent makes sure PhotoBegin goes out
        /// before any chunk.
        /// </summary>
        private sealed class HostPhotoTransfer {
            internal byte[] Png = Array.Empty<byte>();
            internal byte[] Digest = Array.Empty<byte>();
            internal uint Id;
            internal int NextChunk;
            internal int Count;
            internal ushort Width;
            internal ushort Height;
            internal float StartedAt;
            internal bool HeaderSent;
        }

        /// <summary>
        /// Revision of the last snapshot the client accepted. ShouldAcceptRevision compares
        /// incoming revisions against it.
        /// </summary>
        private static uint _clientLatestRevision;
        private static bool _hasClientState;
        /// <summary>
        /// The last accepted host snapshot, meaningful only while _hasClientState is true.
        /// ClearClientSession resets it to default.
        /// </summary>
        private static ThreatComputerNetworkCodec.StateProbe _clientState;
        /// <summary>
        /// Retry bookkeeping for RequestMissingPhoto: the photo id currently being chased, how many
        /// requests went out in this cycle, and when the last one went out.
        /// </summary>
        private static uint _lastRequestId;
        private static float _lastRequestAt;
        private static int _requestAttempts;
        /// <summary>
        /// Used for the 0.2-second debounce in RequestPrintFromHost.
        /// </summary>
        private static float _lastPrintRequestAt;
        /// <summary>
        /// Identifies the print request still waiting for a host answer, and a photo id of 0 means
        /// none. OnState and OnPrintResult clear it, and PrintRequestAwaitingResult reads it.
        /// </summary>
        private static uint _pendingPrintReplyPhotoId;
        private static ulong _pendingPrintReplyFurnitureId;
        private static float _pendingPrintReplyAt;
        /// <summary>
        /// Verified PNG bytes keyed by photo id. PruneClientImages keeps only the ids the current
        /// snapshot still references.
        /// </summary>
        private static readonly Dictionary<uint, byte[]> ClientPhotos = new Dictionary<uint, byte[]>();

        // Host-only bridges from Unity/NGO lifecycle notifications to the
        // existing immutable session id.
        private static uint _hostClockPendingId;
        private static uint _hostClockPrintingId;
        private static float _hostPendingRealtime;
        private static float _hostPrintingRealtime;
        /// <summary>
        /// These are server-time equivalents of the presenter's realtime start times. CurrentState
        /// recomputes them only when the matching id or realtime start changes, so repeated
        /// heartbeats resend exactly the same value.
        /// </summary>
        private static double _hostPendingStamp;
        private static double _hostPrintingStamp;

        /// <summary>
        /// A missing config entry counts as enabled. Standalone play, or any peer that is the
        /// server, yields false, which makes IsAuthoritativeCapture true.
        /// </summary>
        internal static bool IsReplicaClient {
            get {
                NetworkManager nm = NetworkManager.Singleton;
                return (_enabled?.Value ?? true) && nm != null && nm.IsListening && !nm.IsServer;
            }
        }
        internal static bool IsAuthoritativeCapture {
            get { return !IsReplicaClient; } // Standalone and host keep local prior capture behavior.
        }

        // UX contract: after a client's own dock sends PrintRequest, the black
        // body remains visible until the host's authoritative STATE starts its own
        // print lifetime.  STATE then plays the single chirp/image/countdown path;
        // the request optimistically changes nothing locally and there is no retry path.
        internal static bool PrintRequestAwaitingResult {
            // Requires a replica client whose snapshot is in screen state 1. The lifecycle
            // policy's AwaitingReply check then compares the snapshot's pending id, the requested
            // photo id, the current time and the request time.
            get {
                return IsReplicaClient
                    && _hasClientState
                    && _clientState.ScreenState == 1
                    && ThreatComputerLifecyclePolicy.AwaitingReply(
                        _clientState.PendingId, _pendingPrintReplyPhotoId,
                        Time.realtimeSinceStartup, _pendingPrintReplyAt);
            }
        }
        internal static bool IsConnected { get { return _registered && _manager != null && _manager.IsListening; } }
        /// <summary>
        /// The host counts as complete as soon as it is bound, while a client also needs an
        /// accepted WELCOME.
        /// </summary>
        internal static bool HandshakeComplete { get { return IsConnected && (_manager.IsServer || _clientWelcome); } }
        internal static int AcceptedPeerCount { get { return ReadyPeers.Count; } }
        /// <summary>
        /// Falls back to local realtime when NGO is not listening, so callers always get a clock
        /// value.
        /// </summary>
        internal static double ServerNow { get { return _manager != null && _manager.IsListening ? _manager.ServerTime.Time : Time.realtimeSinceStartup; } }

        /// <summary>
        /// Must run before Tick. Until it does, _enabled is null and treated as enabled, and _log
        /// is null, so every log call is skipped.
        /// </summary>
        internal static void Initialize(ConfigFile config, ManualLogSource logger) {
            _log = logger;
            _enabled = config.Bind("Multiplayer", "NetworkFoundationEnabled", true,
                "i42: host-only photos, synchronized waveform and robust client PNG/print lifecycle. Disable only to compare legacy independent i37 photography and local waveforms on all peers.");
            _log.LogInfo("[i39 Net] Initialized: protocol=" + ThreatComputerNetworkCodec.Protocol + " build=" + ThreatComputerNetworkCodec.Build + "; authoritative PNG/state/printing, waveform and i41 lifecycle recovery retained; i37 renderer unchanged.");
        }

        // Drive after ThreatComputerScreenPresenter.Tick so timeout binding and
        // replacement notifications are settled before replication state is read.
        internal static void Tick() {
            // When disabled by config, the bridge detaches from any session and does nothing else
            // this frame.
            if (!(_enabled?.Value ?? true)) {
                if (_registered) Unbind("network disabled by config");
                return;
            }
            if (_stoppedNotification) {
                _stoppedNotification = false;
                if (_registered) Unbind("network stopping/restarting");
            }
            // Binding needs a listening manager that has a messaging manager. If either
            // disappears, the current binding is torn down.
            NetworkManager nm = NetworkManager.Singleton;
            if (nm == null || !nm.IsListening || nm.CustomMessagingManager == null) {
                if (_registered) Unbind("network manager stopped listening");
                return;
            }
            // A different NetworkManager or messaging instance from the one bound means the
            // handlers belong to a dead object, so the bridge unbinds and binds again to the new
            // one.
            if (!_registered || !ReferenceEquals(_manager, nm) || !ReferenceEquals(_messages, nm.CustomMessagingManager)) {
                if (_registered) Unbind("network manager replaced");
                Bind(nm);
            }
            // Bind can fail and leave nothing registered, in which case the bridge waits and
            // retries on the next Tick.
            if (!_registered) return;

            float now = Time.realtimeSinceStartup;
            if (nm.IsServer) {
                // Broadcast the fingerprint whenever any field that can change
                // replacement art or furniture attachment moves.
                if (now >= _nextProbe || StateFingerprint() != _stateFingerprint) SendCurrentState();
                // The host returns here so that it never runs the client path below.
                DriveOutgoingTransfers();
                return;
            }

            if (nm.IsConnectedClient) {
                // HELLO repeats every RetryHelloSeconds until a WELCOME is accepted.
                // OnClientConnected zeroes _nextHello so the first HELLO goes out on the next
                // Tick.
                if (!_clientWelcome && now >= _nextHello) {
                    _nextHello = now + RetryHelloSeconds;
                    Send(HelloName, NetworkManager.ServerClientId, ThreatComputerNetworkCodec.EncodeHello());
                    _log?.LogInfo("[i39 Net] HELLO sent; awaiting matching host protocol.");
                }
                // The stored snapshot is reapplied to the sampler and presenter on every frame,
                // not only when STATE arrives. After that, any photo the snapshot references but
                // the client lacks gets requested.
                if (_clientWelcome) {
                    if (_hasClientState) {
                        ApplyHostThreatReading(_clientState);
                        ThreatComputerScreenPresenter.ApplyReplicatedState(_clientState, LookupClientPhoto);
                        RequestMissingPhoto(now);
                    }
                    // A partial transfer older than 7 seconds is discarded, which frees
                    // RequestMissingPhoto to ask for the photo again.
                    if (Receiving != null && now - Receiving.StartedAt > 7f) { _log?.LogWarning("[i39 Net] Incomplete PNG transfer timed out: photo=" + Receiving.Header.PhotoId); Receiving = null; }
                }
            }
        }

        // Invoked by the chirp-validated unlocked laptop-use short action only.
        // The request is advisory; the host validates again before mutating the
        // shared presenter.
        internal static bool RequestPrintFromHost() {
            if (!IsReplicaClient || !_registered || !_clientWelcome || _manager == null
                || !_hasClientState || _clientState.ScreenState != 1
                || !ThreatComputerScreenPresenter.HasPendingPhoto) return false;
            ulong furniture = ThreatComputerShipFurniture.AttachedNetworkId;
            // A furniture id of 0 means nothing is attached. The local attachment must also equal
            // the one in the host's snapshot, or the host would reject the request anyway.
            if (furniture == 0ul || furniture != _clientState.FurnitureNetworkId) return false;
            float now = Time.realtimeSinceStartup;
            if (now - _lastPrintRequestAt < 0.2f
                || ThreatComputerLifecyclePolicy.AwaitingReply(_clientState.PendingId,
                    _pendingPrintReplyPhotoId, now, _pendingPrintReplyAt))
                return false;
            // The debounce timestamp moves even when the send fails, so a failed attempt still
            // blocks retries for 0.2 seconds.
            _lastPrintRequestAt = now;
            bool sent = Send(PrintRequestName, NetworkManager.ServerClientId,
                ThreatComputerNetworkCodec.EncodePrintRequest(_epoch, _clientState.PendingId,
                    furniture));
            if (sent) {
                _pendingPrintReplyPhotoId = _clientState.PendingId;
                _pendingPrintReplyFurnitureId = furniture;
                _pendingPrintReplyAt = now;
                _log?.LogInfo("[i41 Net] PRINT REQUEST sent: photo=" + _clientState.PendingId + " furniture=" + furniture + "; awaiting host result.");
            }
            return sent;
        }

        /// <summary>
        /// Registers all nine handlers and four lifecycle callbacks, then wipes every session
        /// field. On any exception it records the manager and messaging instance so that Unbind can
        /// deregister whatever was attached. It leaves _registered false, and Tick retries on the
        /// next frame.
        /// </summary>
        private static void Bind(NetworkManager nm) {
            try {
                CustomMessagingManager cm = nm.CustomMessagingManager;
                cm.RegisterNamedMessageHandler(HelloName, OnHello);
                cm.RegisterNamedMessageHandler(WelcomeName, OnWelcome);
                cm.RegisterNamedMessageHandler(StateName, OnState);
                cm.RegisterNamedMessageHandler(PhotoRequestName, OnPhotoRequest);
                cm.RegisterNamedMessageHandler(PhotoBeginName, OnPhotoBegin);
                cm.RegisterNamedMessageHandler(PhotoChunkName, OnPhotoChunk);
                cm.RegisterNamedMessageHandler(PhotoAckName, OnPhotoAck);
                cm.RegisterNamedMessageHandler(PrintRequestName, OnPrintRequest);
                cm.RegisterNamedMessageHandler(PrintResultName, OnPrintResult);
                nm.OnClientConnectedCallback += OnClientConnected;
                nm.OnClientDisconnectCallback += OnClientDisconnected;
                nm.OnServerStopped += OnServerStopped;
                nm.OnClientStopped += OnClientStopped;

                _manager = nm;
                _messages = cm;
                _registered = true;
                _clientWelcome = false;
                // Only the host creates an epoch here. A client keeps 0 until OnWelcome adopts the
                // host's value.
                _epoch = nm.IsServer ? NewSessionEpoch() : 0uL;
                _revision = 0;
                _nextHello = 0f;
                _nextProbe = 0f;
                _stateFingerprint = "";
                _hostClockPendingId = 0u; _hostClockPrintingId = 0u;
                _hostPendingStamp = 0d; _hostPrintingStamp = 0d; _hostPendingRealtime = 0f; _hostPrintingRealtime = 0f;
                ReadyPeers.Clear(); LastHello.Clear(); LastPhotoRequest.Clear(); LastPhotoRequestId.Clear(); LastPrintRequest.Clear(); Outgoing.Clear(); TransferQueues.Clear(); ClearClientSession();
                _log?.LogInfo("[i39 Net] Bound existing NGO manager: server=" + nm.IsServer + " host=" + nm.IsHost + " localClientId=" + nm.LocalClientId + "; handlers registered exactly once.");
            } catch (Exception ex) {
                _log?.LogError("[i39 Net] Bind failed: " + ex);
                _messages = nm.CustomMessagingManager;
                _manager = nm;
                Unbind("partial bind error");
            }
        }

        /// <summary>
        /// Deregisters every name and callback, then resets all session state in the finally block,
        /// so the reset happens even if deregistration throws.
        /// </summary>
        private static void Unbind(string reason) {
            try {
                if (_messages != null) foreach (string name in AllNames()) _messages.UnregisterNamedMessageHandler(name);
                if (_manager != null) {
                    _manager.OnClientConnectedCallback -= OnClientConnected;
                    _manager.OnClientDisconnectCallback -= OnClientDisconnected;
                    _manager.OnServerStopped -= OnServerStopped;
                    _manager.OnClientStopped -= OnClientStopped;
                }
            } catch (Exception ex) {
                _log?.LogWarning("[i39 Net] Unbind warning: " + ex.Message);
            } finally {
                // This must be read before _manager is cleared. Only a client resets the
                // presenter, sampler and waveform, while the host keeps its own authoritative
                // screen.
                bool detachedClient = _manager != null && !_manager.IsServer;
                _registered = false; _manager = null; _messages = null; _clientWelcome = false; _epoch = 0uL; _revision = 0; _stateFingerprint = "";
                ReadyPeers.Clear(); LastHello.Clear(); LastPhotoRequest.Clear(); LastPhotoRequestId.Clear(); LastPrintRequest.Clear(); Outgoing.Clear(); TransferQueues.Clear(); ClearClientSession();
                _hostClockPendingId = 0u; _hostClockPrintingId = 0u; _hostPendingStamp = 0d; _hostPrintingStamp = 0d;
                if (detachedClient) { ThreatComputerScreenPresenter.ResetSession(); ThreatComputerThreatSampler.ResetSession(); ThreatComputerWaveformPresenter.ResetSession(); }
                _log?.LogInfo("[i39 Net] Session detached (" + reason + "); all handlers/buffers cleared.");
            }
        }

        /// <summary>
        /// The list must match the names registered in Bind, because Unbind iterates this list.
        /// </summary>
        private static string[] AllNames() { return new[] { HelloName, WelcomeName, StateName, PhotoRequestName, PhotoBeginName, PhotoChunkName, PhotoAckName, PrintRequestName, PrintResultName }; }
        /// <summary>
        /// The -100 timestamps place the last photo and print requests far in the past, so the
        /// first request after a reset is not throttled.
        /// </summary>
        private static void ClearClientSession() {
            _clientLatestRevision = 0; _hasClientState = false; _clientState = default(ThreatComputerNetworkCodec.StateProbe);
            _lastRequestId = 0; _requestAttempts = 0; _lastRequestAt = -100;
            _lastPrintRequestAt = -100; Receiving = null; ClientPhotos.Clear();
            _pendingPrintReplyPhotoId = 0u; _pendingPrintReplyFurnitureId = 0ul; _pendingPrintReplyAt = -100f;
        }
        /// <summary>
        /// Reads the first eight bytes of a fresh GUID as the epoch and maps 0 to 1. OnWelcome
        /// treats epoch 0 as a refusal.
        /// </summary>
        private static ulong NewSessionEpoch() { ulong id = BitConverter.ToUInt64(Guid.NewGuid().ToByteArray(), 0); return id == 0 ? 1u : id; }
        /// <summary>
        /// Both stop callbacks only raise the flag, and the next Tick performs the actual unbind.
        /// </summary>
        private static void OnServerStopped(bool ignored) { _stoppedNotification = true; }
        private static void OnClientStopped(bool ignored) { _stoppedNotification = true; }

        /// <summary>
        /// The host only logs remote peers. A client that sees its own connection resets the HELLO
        /// timer so that the handshake starts on the next Tick.
        /// </summary>
        private static void OnClientConnected(ulong clientId) {
            if (_manager == null) return;
            if (_manager.IsServer && clientId != _manager.LocalClientId)
                _log?.LogInfo("[i39 Net] Peer connected id=" + clientId + "; awaiting HELLO.");
            if (!_manager.IsServer && clientId == _manager.LocalClientId) _nextHello = 0f;
        }
        /// <summary>
        /// Drops every per-peer host entry for that id. If the disconnected id is this client
        /// itself, the client session and its local presenters are also reset.
        /// </summary>
        private static void OnClientDisconnected(ulong clientId) {
            ReadyPeers.Remove(clientId); LastHello.Remove(clientId); LastPhotoRequest.Remove(clientId); LastPhotoRequestId.Remove(clientId); LastPrintRequest.Remove(clientId); Outgoing.Remove(clientId); TransferQueues.Remove(clientId);
            if (_manager != null && !_manager.IsServer && clientId == _manager.LocalClientId) {
                _clientWelcome = false; ClearClientSession();
                ThreatComputerScreenPresenter.ResetSession();
                ThreatComputerThreatSampler.ResetSession();
                ThreatComputerWaveformPresenter.ResetSession();
            }
            _log?.LogInfo("[i39 Net] Peer disconnected id=" + clientId + ".");
        }

        /// <summary>
        /// Copies the remaining reader bytes into a new array. Payloads shorter than 5 bytes or
        /// longer than MaximumMessageBytes are rejected, which are the same bounds Send enforces.
        /// Only the first six exceptions are logged.
        /// </summary>
        private static bool TryRead(ref FastBufferReader reader, out byte[] payload) {
            payload = Array.Empty<byte>();
            try {
                int available = reader.Length - reader.Position;
                if (available < 5 || available > ThreatComputerNetworkCodec.MaximumMessageBytes) return false;
                payload = new byte[available];
                for (int i = 0; i < payload.Length; i++) reader.ReadByteSafe(out payload[i]);
                return true;
            } catch (Exception ex) { if (++_failureLogs <= 6) _log?.LogWarning("[i39 Net] Bad network payload: " + ex.GetType().Name); return false; }
        }

        /// <summary>
        /// Host only. The handler ignores the local client and senders that are not connected, and
        /// it drops a HELLO arriving within 0.25 seconds of the previous one from the same peer.
        /// </summary>
        private static void OnHello(ulong sender, FastBufferReader reader) {
            if (_manager == null || !_manager.IsServer || sender == _manager.LocalClientId || !_manager.ConnectedClients.ContainsKey(sender)) return;
            if (!TryRead(ref reader, out byte[] bytes) || !ThreatComputerNetworkCodec.TryReadHello(bytes, out ThreatComputerNetworkCodec.Hello hello)) return;
            float now = Time.realtimeSinceStartup;
            if (LastHello.TryGetValue(sender, out float previous) && now - previous < 0.25f) return;
            LastHello[sender] = now;
            // Protocol and build must match exactly, and the client's feature bits must include
            // every bit in Capabilities. Extra bits are allowed: a client advertising 0b11111
            // against 0b1111 passes, while 0b0111 fails.
            bool ok = hello.ProtocolVersion == ThreatComputerNetworkCodec.Protocol
                   && hello.BuildVersion == ThreatComputerNetworkCodec.Build
                   && (hello.Features & ThreatComputerNetworkCodec.Capabilities) == ThreatComputerNetworkCodec.Capabilities; // PNG+STATE+printing+waveform
            // WELCOME goes out whether or not the peer is accepted, and it carries the accepted
            // flag, so a refused client learns to back off.
            Send(WelcomeName, sender, ThreatComputerNetworkCodec.EncodeWelcome(ok, _epoch));
            if (!ok) {
                ReadyPeers.Remove(sender);
                _log?.LogWarning("[i39 Net] Protocol/build mismatch: client=" + sender + " protocol=" + hello.ProtocolVersion + " build=" + hello.BuildVersion + "; both players need the same Threat Computer build.");
                return;
            }
            if (ReadyPeers.Add(sender)) _log?.LogInfo("[i39 Net] Compatible client accepted: id=" + sender);
            // The state goes out immediately, so an accepted client does not wait for the
            // heartbeat. A repeated HELLO from a peer that is already ready simply resends the
            // snapshot.
            SendStateTo(sender);
        }

        private static void OnWelcome(ulong sender, FastBufferReader reader) {
            if (_manager == null || _manager.IsServer || sender != NetworkManager.ServerClientId) return;
            if (!TryRead(ref reader, out byte[] bytes) || !ThreatComputerNetworkCodec.TryReadWelcome(bytes, out ThreatComputerNetworkCodec.Welcome welcome)) return;
            // Any refusal, mismatch or zero epoch leaves the client unwelcomed and delays the next
            // HELLO by 10 seconds.
            if (!welcome.Accepted || welcome.ProtocolVersion != ThreatComputerNetworkCodec.Protocol || welcome.BuildVersion != ThreatComputerNetworkCodec.Build || welcome.SessionEpoch == 0) {
                _clientWelcome = false;
                _nextHello = Time.realtimeSinceStartup + 10f;
                _log?.LogError("[Threat Computer Net] Protocol/build mismatch or host refusal; matching i42 required.");
                return;
            }
            // A new epoch means a new host session, so cached photos, revisions and presenters are
            // cleared. A repeated WELCOME with the same epoch keeps them.
            if (_epoch != welcome.SessionEpoch) {
                ClearClientSession();
                ThreatComputerScreenPresenter.ResetSession();
                ThreatComputerThreatSampler.ResetSession();
                ThreatComputerWaveformPresenter.ResetSession();
            }
            _epoch = welcome.SessionEpoch;
            _clientWelcome = true;
            _log?.LogInfo("[i39 Net] WELCOME accepted; host epoch=" + _epoch + ".");
        }

        private static void OnState(ulong sender, FastBufferReader reader) {
            if (_manager == null || _manager.IsServer || !_clientWelcome || sender != NetworkManager.ServerClientId) return;
            // Snapshots are dropped when they cannot be decoded or when their epoch differs from
            // the one adopted in OnWelcome.
            if (!TryRead(ref reader, out byte[] bytes) || !ThreatComputerNetworkCodec.TryReadProbe(bytes, out ThreatComputerNetworkCodec.StateProbe probe) || probe.SessionEpoch != _epoch) return;
            if (!ThreatComputerReplicationPolicy.ShouldAcceptRevision(_clientLatestRevision, probe.Revision, _hasClientState)) return;
            bool initial = !_hasClientState;
            // A heartbeat with an unchanged revision is still applied below, but it skips the
            // change log and the chirp check.
            bool changed = !_hasClientState || probe.Revision != _clientLatestRevision;
            // A value of 255 stands for "no previous snapshot", so the chirp policy sees a first
            // snapshot as a change from an unknown screen.
            byte previousScreen = _hasClientState ? _clientState.ScreenState : (byte)255;
            uint previousPrintingId = _hasClientState ? _clientState.PrintingId : 0u;
            _clientLatestRevision = probe.Revision; _clientState = probe; _hasClientState = true;
            // A fresh authoritative non-reply state ends the private request phase.
            // Accepted print begins STATE(printing); denial/reset returns STATE(pending).
            if (probe.ScreenState != (byte)ThreatComputerNetworkCodec.DisplayState.Pending
                || probe.PendingId != _pendingPrintReplyPhotoId) {
                // While the host still shows the same pending photo, the request remains private
                // and these fields stay set.
                _pendingPrintReplyPhotoId = 0u;
                _pendingPrintReplyFurnitureId = 0ul;
            }
            if (initial)
                _log?.LogInfo("[i41 Net] Initial authoritative snapshot: state=" + probe.ScreenState + " activePhoto=" + (probe.ScreenState == (byte)ThreatComputerNetworkCodec.DisplayState.Printing ? probe.PrintingId : probe.ScreenState == (byte)ThreatComputerNetworkCodec.DisplayState.Pending ? probe.PendingId : probe.DisplayedId) + " furniture=" + probe.FurnitureNetworkId + "; missing photographs will be recovered without resetting host timers.");
            ApplyHostThreatReading(probe);
            // Pruning runs before the snapshot is applied, so the presenter never receives bytes
            // for ids the new snapshot dropped.
            PruneClientImages();
            ThreatComputerScreenPresenter.ApplyReplicatedState(_clientState, LookupClientPhoto);
            if (!changed) return;
            _log?.LogInfo("[i39 Net] STATE from host revision=" + probe.Revision + " state=" + probe.ScreenState + " ids=[" + probe.PendingId + "," + probe.PrintingId + "," + probe.DisplayedId + "] bytes=[" + probe.PendingBytes + "," + probe.PrintingBytes + "," + probe.DisplayedBytes + "] furniture=" + probe.FurnitureNetworkId + " threats=" + probe.LivingMonsters + " power=" + probe.CombinedPower.ToString("F1") + " hostCount01=" + probe.HostNormalizedCount.ToString("F2") + " hostPower01=" + probe.HostNormalizedPower.ToString("F2") + ".");
            // The chirp plays only when the replication policy judges that this snapshot, compared
            // with the previous screen and printing id, started a new print.
            if (ThreatComputerReplicationPolicy.ShouldPlayPrintChirp(previousScreen, previousPrintingId, probe))
                ThreatComputerScreenInteraction.PlayAcceptedChirp();
        }

        /// <summary>
        /// Feeds the host's raw and normalized counts into the local sampler, so the client's
        /// waveform follows host values rather than local ones.
        /// </summary>
        private static void ApplyHostThreatReading(ThreatComputerNetworkCodec.StateProbe host) {
            ThreatComputerThreatSampler.ApplyHostReading(host.LivingMonsters, host.CombinedPower,
                host.HostNormalizedCount, host.HostNormalizedPower);
        }

        /// <summary>
        /// Iterates over a copy of the keys, because removing entries from the dictionary while
        /// enumerating it would throw. A partial receive for an id that is no longer referenced is
        /// dropped too.
        /// </summary>
        private static void PruneClientImages() {
            if (!_hasClientState) return;
            foreach (uint id in new List<uint>(ClientPhotos.Keys))
                if (!ThreatComputerReplicationPolicy.References(_clientState, id)) ClientPhotos.Remove(id);
            if (Receiving != null && !IsRelevantClientId(Receiving.Header.PhotoId)) Receiving = null;
        }
        private static bool IsRelevantClientId(uint id) { return _hasClientState && ThreatComputerReplicationPolicy.References(_clientState, id); }
        /// <summary>
        /// Returns null for an id not yet received, and the presenter receives this lookup on every
        /// apply.
        /// </summary>
        private static byte[] LookupClientPhoto(uint id) { byte[] data; return ClientPhotos.TryGetValue(id, out data) ? data : null; }

        /// <summary>
        /// The policy picks the next photo the snapshot references but ClientPhotos lacks, and 0
        /// means nothing is missing. Requests are then limited by the lifecycle policy's attempt
        /// count and timing rules.
        /// </summary>
        private static void RequestMissingPhoto(float now) {
            if (!_hasClientState || !_clientWelcome || _manager == null || !_manager.IsConnectedClient) return;
            uint missing = ThreatComputerReplicationPolicy.NextMissingPhoto(_clientState, id => ClientPhotos.ContainsKey(id));
            if (missing == 0) return;
            // Switching to a different missing id starts a fresh cycle. The -100 timestamp lets
            // the first request for it go out at once.
            if (missing != _lastRequestId) {
                // A new synchronized replacement/current photo is a new retry cycle,
                // regardless of retry counters preserved for a prior photo id.
                _lastRequestId = missing;
                _requestAttempts = 0;
                _lastRequestAt = -100f;
            }
            // No request is sent while that same photo is already arriving, unless the transfer
            // has passed the 7-second limit that Tick also applies.
            if (Receiving != null && Receiving.Header.PhotoId == missing && now - Receiving.StartedAt < 7f) return;
            // After the cooldown that the policy computes from the attempt count and last request
            // time, the attempt counter starts over for the same photo.
            if (ThreatComputerLifecyclePolicy.MayRestartPhotoCycle(_requestAttempts, now, _lastRequestAt)) {
                _requestAttempts = 0;
                _log?.LogWarning("[i41 Net] PNG recovery cooldown ended: retrying still-relevant photo=" + missing + ".");
            }
            if (!ThreatComputerLifecyclePolicy.MayRequestPhoto(_requestAttempts, now, _lastRequestAt)) return;
            // The timestamp and attempt count advance before Send, so a failed send still uses up
            // an attempt.
            _lastRequestAt = now;
            ++_requestAttempts;
            if (Send(PhotoRequestName, NetworkManager.ServerClientId, ThreatComputerNetworkCodec.EncodePhotoRequest(_epoch, missing))) _log?.LogInfo("[i39 Net] Requesting host PNG photo=" + missing + " attempt=" + _requestAttempts + "/" + ThreatComputerLifecyclePolicy.MaximumAttemptsPerCycle + ".");
        }

        /// <summary>
        /// Host only, for ready peers and the current epoch. Invalid or unknown photos are ignored
        /// without a reply, and the client's retry rules decide when it asks again.
        /// </summary>
        private static void OnPhotoRequest(ulong sender, FastBufferReader reader) {
            if (_manager == null || !_manager.IsServer || !ReadyPeers.Contains(sender)) return;
            if (!TryRead(ref reader, out byte[] bytes) || !ThreatComputerNetworkCodec.TryReadPhotoRequest(bytes, out ThreatComputerNetworkCodec.PhotoRequest req) || req.SessionEpoch != _epoch) return;
            float now = Time.realtimeSinceStartup;
            // Suppress only same-id duplicates arriving within a short window.
            if (LastPhotoRequest.TryGetValue(sender, out float previous) && now - previous < 0.15f && LastPhotoRequestId.TryGetValue(sender, out uint lastReq) && lastReq == req.PhotoId) return;
            LastPhotoRequest[sender] = now; LastPhotoRequestId[sender] = req.PhotoId;
            byte[] png = ThreatComputerScreenPresenter.NetworkPhotoBytes(req.PhotoId);
            // The photo must exist on the host, fit MaximumPhotoBytes and have readable PNG
            // dimensions before it is queued.
            if (png == null || png.Length > ThreatComputerNetworkCodec.MaximumPhotoBytes || !ThreatComputerNetworkCodec.TryReadPngDimensions(png, out ushort width, out ushort height)) return;
            Queue<uint> queue;
            if (!TransferQueues.TryGetValue(sender, out queue)) { queue = new Queue<uint>(); TransferQueues[sender] = queue; }
            // A request for the photo already being sent to this peer is ignored rather than
            // queued again.
            if (Outgoing.TryGetValue(sender, out HostPhotoTransfer current) && current.Id == req.PhotoId) return;
            // Each queue holds at most two distinct ids, so further requests are dropped until an
            // id is dequeued.
            if (!queue.Contains(req.PhotoId) && queue.Count < 2) queue.Enqueue(req.PhotoId);
        }

        /// <summary>
        /// Runs once per host Tick. Every ready peer gets at most one active transfer, which
        /// receives a header and then up to OutgoingChunksPerFrame chunks per call. Peers are
        /// iterated over a copy of ReadyPeers.
        /// </summary>
        private static void DriveOutgoingTransfers() {
            foreach (ulong client in new List<ulong>(ReadyPeers)) {
                HostPhotoTransfer transfer;
                // A new transfer starts only when none is active. The bytes are fetched again at
                // this point because the presenter may have replaced or dropped the photo since it
                // was queued, and a dequeued id whose bytes fail validation is discarded.
                if (!Outgoing.TryGetValue(client, out transfer)) {
                    Queue<uint> queue;
                    if (!TransferQueues.TryGetValue(client, out queue) || queue.Count == 0) continue;
                    uint id = queue.Dequeue();
                    byte[] png = ThreatComputerScreenPresenter.NetworkPhotoBytes(id);
                    if (png == null || png.Length > ThreatComputerNetworkCodec.MaximumPhotoBytes || !ThreatComputerNetworkCodec.TryReadPngDimensions(png, out ushort width, out ushort height)) continue;
                    // The PNG is cloned so the in-flight bytes cannot change underneath the
                    // digest. Count is the ceiling division of the length by ChunkBytes: 2000
                    // bytes in 960-byte chunks gives (2000 + 959) / 960 = 3 chunks, the last
                    // holding 80 bytes.
                    transfer = new HostPhotoTransfer {
                        Id = id, Png = (byte[])png.Clone(), Count = (png.Length + ThreatComputerNetworkCodec.ChunkBytes - 1) / ThreatComputerNetworkCodec.ChunkBytes,
                        StartedAt = Time.realtimeSinceStartup, Width = width, Height = height, Digest = ThreatComputerNetworkCodec.Sha256(png)
                    };
                    Outgoing[client] = transfer;
                }
                // The transfer is abandoned after 12 seconds, or as soon as the host no longer has
                // that photo, and the client then re-requests on its own schedule.
                if (Time.realtimeSinceStartup - transfer.StartedAt > 12f || ThreatComputerScreenPresenter.NetworkPhotoBytes(transfer.Id) == null) { Outgoing.Remove(client); continue; }
                if (!transfer.HeaderSent) {
                    ThreatComputerNetworkCodec.PhotoBegin begin = new ThreatComputerNetworkCodec.PhotoBegin { SessionEpoch = _epoch, PhotoId = transfer.Id, Length = transfer.Png.Length, Width = transfer.Width, Height = transfer.Height, ChunkCount = (ushort)transfer.Count, Digest = transfer.Digest };
                    // If the header cannot be sent, the whole transfer is dropped without being
                    // requeued.
                    if (!Send(PhotoBeginName, client, ThreatComputerNetworkCodec.EncodePhotoBegin(begin))) { Outgoing.Remove(client); continue; }
                    transfer.HeaderSent = true;
                    _log?.LogInfo("[i39 Net] Sending PNG photo=" + transfer.Id + " to client=" + client + " bytes=" + transfer.Png.Length + " chunks=" + transfer.Count + ".");
                }
                for (int n = 0; n < OutgoingChunksPerFrame && transfer.NextChunk < transfer.Count; ++n) {
                    int offset = transfer.NextChunk * ThreatComputerNetworkCodec.ChunkBytes;
                    int length = Math.Min(ThreatComputerNetworkCodec.ChunkBytes, transfer.Png.Length - offset);
                    // Chunks use fragmented sequenced delivery. A failed send stops this frame's
                    // loop without advancing NextChunk, so the same chunk is retried on the next
                    // Tick.
                    if (!Send(PhotoChunkName, client, ThreatComputerNetworkCodec.EncodePhotoChunk(_epoch, transfer.Id, (ushort)transfer.NextChunk, transfer.Png, offset, length), NetworkDelivery.ReliableFragmentedSequenced)) break;
                    ++transfer.NextChunk;
                }
                // A finished transfer is removed, which lets the next queued id start on the
                // following Tick.
                if (transfer.NextChunk == transfer.Count) Outgoing.Remove(client);
            }
        }

        /// <summary>
        /// Client-side reassembly buffer. Received marks each chunk index so that duplicates are
        /// ignored, and Count tracks how many distinct chunks have arrived.
        /// </summary>
        private sealed class ReceivePhoto {
            internal ThreatComputerNetworkCodec.PhotoBegin Header;
            internal byte[] Bytes = Array.Empty<byte>();
            internal bool[] Received = Array.Empty<bool>();
            internal int Count;
            internal float StartedAt;
        }
        /// <summary>
        /// Only one transfer is tracked at a time, and an accepted PhotoBegin replaces any earlier
        /// one.
        /// </summary>
        private static ReceivePhoto Receiving;

        /// <summary>
        /// Accepts a header only for the current epoch and a photo the snapshot references. It then
        /// allocates a buffer of the announced length with one flag per chunk.
        /// </summary>
        private static void OnPhotoBegin(ulong sender, FastBufferReader reader) {
            if (_manager == null || _manager.IsServer || !_clientWelcome || sender != NetworkManager.ServerClientId) return;
            if (!TryRead(ref reader, out byte[] bytes) || !ThreatComputerNetworkCodec.TryReadPhotoBegin(bytes, out ThreatComputerNetworkCodec.PhotoBegin begin) || begin.SessionEpoch != _epoch || !IsRelevantClientId(begin.PhotoId)) return;
            // The expected length comes from whichever snapshot slot holds this id, in the order
            // pending, printing, displayed. A header whose length disagrees gets no buffer, so its
            // chunks have no matching buffer and are dropped.
            int expectedLength = begin.PhotoId == _clientState.PendingId ? _clientState.PendingBytes : begin.PhotoId == _clientState.PrintingId ? _clientState.PrintingBytes : _clientState.DisplayedBytes;
            if (expectedLength != begin.Length) return;
            Receiving = new ReceivePhoto { Header = begin, Bytes = new byte[begin.Length], Received = new bool[begin.ChunkCount], Count = 0, StartedAt = Time.realtimeSinceStartup };
            _log?.LogInfo("[i39 Net] Receiving PNG photo=" + begin.PhotoId + " length=" + begin.Length + " chunks=" + begin.ChunkCount + ".");
        }

        private static void OnPhotoChunk(ulong sender, FastBufferReader reader) {
            if (_manager == null || _manager.IsServer || !_clientWelcome || sender != NetworkManager.ServerClientId || Receiving == null) return;
            // A chunk must belong to the active photo and epoch, carry an index inside the
            // announced chunk count, and refer to a photo that is still relevant.
            if (!TryRead(ref reader, out byte[] bytes) || !ThreatComputerNetworkCodec.TryReadPhotoChunk(bytes, out ThreatComputerNetworkCodec.PhotoChunk chunk) || chunk.SessionEpoch != _epoch || chunk.PhotoId != Receiving.Header.PhotoId || chunk.Index >= Receiving.Header.ChunkCount || !IsRelevantClientId(chunk.PhotoId)) return;
            ReceivePhoto current = Receiving;
            // With 960-byte chunks and a 2000-byte photo, chunk 2 starts at offset 1920 and must
            // hold exactly min(960, 80) = 80 bytes.
            int offset = chunk.Index * ThreatComputerNetworkCodec.ChunkBytes;
            int expected = Math.Min(ThreatComputerNetworkCodec.ChunkBytes, current.Bytes.Length - offset);
            // A chunk with the wrong length aborts the whole transfer, and RequestMissingPhoto
            // will ask for the photo again.
            if (chunk.Bytes.Length != expected) { _log?.LogWarning("[i39 Net] Invalid PNG chunk length photo=" + chunk.PhotoId); Receiving = null; return; }
            if (current.Received[chunk.Index]) return;
            Buffer.BlockCopy(chunk.Bytes, 0, current.Bytes, offset, expected);
            current.Received[chunk.Index] = true; ++current.Count;
            if (current.Count != current.Header.ChunkCount) return;
            // The slot is freed before verification, so a rejected photo does not block a new
            // transfer.
            Receiving = null;
            // SHA-256 is compared with the fixed-time helper, and the PNG dimensions are checked
            // only when the digest matches.
            bool digest = ThreatComputerNetworkCodec.FixedTimeDigestEquals(current.Header.Digest, ThreatComputerNetworkCodec.Sha256(current.Bytes));
            bool dimensions = digest && ThreatComputerNetworkCodec.TryReadPngDimensions(current.Bytes, out ushort width, out ushort height) && width == current.Header.Width && height == current.Header.Height;
            bool verified = digest && dimensions;
            // The ACK reports only digest and dimensions, while storing the bytes also requires
            // that the snapshot still references the photo.
            bool ok = verified && IsRelevantClientId(current.Header.PhotoId);
            if (ok) {
                ClientPhotos[current.Header.PhotoId] = current.Bytes;
                // Resetting the retry state lets RequestMissingPhoto move straight on to the next
                // missing photo.
                _lastRequestId = 0; _requestAttempts = 0; PruneClientImages();
                ThreatComputerScreenPresenter.ApplyReplicatedState(_clientState, LookupClientPhoto);
                _log?.LogInfo("[i39 Net] PHOTO COMPLETE id=" + current.Header.PhotoId + " bytes=" + current.Bytes.Length + " SHA256=OK; client screen hydrated.");
                // In screen state 2 with this photo printing, an extra line logs the server
                // seconds elapsed since the print stamp. Nothing else changes.
                if (_clientState.ScreenState == 2 && current.Header.PhotoId == _clientState.PrintingId)
                    _log?.LogInfo("[i41 Net] Mid-print image restored: photo=" + current.Header.PhotoId + " elapsedServerSeconds=" + Math.Max(0d, ServerNow - _clientState.PrintStartedAt).ToString("F2") + "; no restart of the host 60-second timeline.");
            }
            else _log?.LogWarning("[i39 Net] PHOTO REJECTED id=" + current.Header.PhotoId + " checksum/PNG dimensions mismatch or stale state.");
            Send(PhotoAckName, NetworkManager.ServerClientId, ThreatComputerNetworkCodec.EncodePhotoAck(_epoch, current.Header.PhotoId, verified));
        }

        /// <summary>
        /// The host only logs the client's verification result, and no transfer state depends on
        /// it.
        /// </summary>
        private static void OnPhotoAck(ulong sender, FastBufferReader reader) {
            if (_manager == null || !_manager.IsServer || !ReadyPeers.Contains(sender)) return;
            if (!TryRead(ref reader, out byte[] bytes) || !ThreatComputerNetworkCodec.TryReadPhotoAck(bytes, out ThreatComputerNetworkCodec.PhotoAck ack) || ack.SessionEpoch != _epoch) return;
            _log?.LogInfo("[i39 Net] PHOTO ACK client=" + sender + " id=" + ack.PhotoId + " verified=" + ack.Valid + ".");
        }

        /// <summary>
        /// Checks run in a fixed order, and each failure sends its own outcome: Stale when the
        /// lifecycle policy rejects the photo or furniture against the host's pending state,
        /// Throttled within 0.25 seconds per sender, Ineligible when the resolved player fails
        /// interaction validation, and Busy when printing cannot start.
        /// </summary>
        private static void OnPrintRequest(ulong sender, FastBufferReader reader) {
            if (_manager == null || !_manager.IsServer || sender == _manager.LocalClientId
                || !ReadyPeers.Contains(sender) || !_manager.ConnectedClients.TryGetValue(sender, out NetworkClient peer)
                || !TryRead(ref reader, out byte[] bytes)
                || !ThreatComputerNetworkCodec.TryReadPrintRequest(bytes, out var req)
                || req.SessionEpoch != _epoch) return;
            if (!ThreatComputerLifecyclePolicy.ShouldAcceptPrint(
                    ThreatComputerScreenPresenter.NetworkPendingPhotoId,
                    ThreatComputerScreenPresenter.NetworkStateCode,
                    req.PhotoId, req.FurnitureId, ThreatComputerShipFurniture.AttachedNetworkId)) {
                SendPrintResult(sender, req, ThreatComputerNetworkCodec.PrintOutcome.Stale);
                _log?.LogInfo("[i41 Net] PRINT REQUEST stale/duplicate: sender=" + sender + " requested=" + req.PhotoId + " current=" + ThreatComputerScreenPresenter.NetworkPendingPhotoId + ".");
                return;
            }
            float now = Time.realtimeSinceStartup;
            // The throttle timestamp is recorded only after the stale check passes, so stale
            // requests do not count toward the throttle.
            if (LastPrintRequest.TryGetValue(sender, out float previous) && now - previous < 0.25f) {
                SendPrintResult(sender, req, ThreatComputerNetworkCodec.PrintOutcome.Throttled);
                return;
            }
            LastPrintRequest[sender] = now;
            string resolver; string reason; float distance;
            GameNetcodeStuff.PlayerControllerB actor =
                ResolveRemotePlayer(sender, peer, out resolver);
            // distance may be NaN when validation fails, and the log writes n/a for it.
            if (!ThreatComputerScreenInteraction.HostValidateRemoteInteraction(actor, req.FurnitureId, out reason, out distance)) {
                _log?.LogInfo("[i41 Net] PRINT REQUEST denied: sender=" + sender + " photo=" + req.PhotoId
                    + " resolver=" + resolver
                    + " reason=" + reason + " distance=" + (float.IsNaN(distance) ? "n/a" : distance.ToString("F2", System.Globalization.CultureInfo.InvariantCulture))
                    + "m furnitureRequest=" + req.FurnitureId + " furnitureHost=" + ThreatComputerShipFurniture.AttachedNetworkId + ".");
                SendPrintResult(sender, req, ThreatComputerNetworkCodec.PrintOutcome.Ineligible);
                return;
            }
            if (ThreatComputerScreenPresenter.TryStartPrinting()) {
                ThreatComputerScreenInteraction.PlayAcceptedChirp();
                _log?.LogInfo("[i41 Net] PRINT REQUEST accepted: sender=" + sender + " photo=" + req.PhotoId
                    + " resolver=" + resolver
                    + " distance=" + distance.ToString("F2", System.Globalization.CultureInfo.InvariantCulture)
                    + "m; host controls the single 60-second reveal.");
                // STATE is sent before the Accepted result. OnPrintResult also accepts a result
                // that matches a snapshot already in the printing state.
                SendCurrentState();
                SendPrintResult(sender, req, ThreatComputerNetworkCodec.PrintOutcome.Accepted);
            } else {
                _log?.LogInfo("[i41 Net] PRINT REQUEST denied: sender=" + sender
                    + " reason=host-pending-state-changed-after-validation.");
                SendPrintResult(sender, req, ThreatComputerNetworkCodec.PrintOutcome.Busy);
            }
        }

        /// <summary>
        /// Echoes the request's photo and furniture ids, so the client can match the result to its
        /// own pending request.
        /// </summary>
        private static void SendPrintResult(ulong recipient, ThreatComputerNetworkCodec.PrintRequest request,
            ThreatComputerNetworkCodec.PrintOutcome outcome) {
            Send(PrintResultName, recipient, ThreatComputerNetworkCodec.EncodePrintResult(
                _epoch, request.PhotoId, request.FurnitureId, outcome));
        }

        /// <summary>
        /// Only clears the client's pending-reply record. Results that match neither the pending
        /// request nor an accepted print already visible in the snapshot are ignored, and the
        /// screen is never changed here.
        /// </summary>
        private static void OnPrintResult(ulong sender, FastBufferReader reader) {
            if (_manager == null || _manager.IsServer || !_clientWelcome
                || sender != NetworkManager.ServerClientId || !TryRead(ref reader, out byte[] bytes)
                || !ThreatComputerNetworkCodec.TryReadPrintResult(bytes, out var result)
                || result.SessionEpoch != _epoch) return;
            bool matchesPending = result.PhotoId == _pendingPrintReplyPhotoId
                && result.FurnitureId == _pendingPrintReplyFurnitureId;
            bool matchesPrinting = result.Outcome == ThreatComputerNetworkCodec.PrintOutcome.Accepted
                && _hasClientState
                && _clientState.ScreenState == (byte)ThreatComputerNetworkCodec.DisplayState.Printing
                && _clientState.PrintingId == result.PhotoId
                && _clientState.FurnitureNetworkId == result.FurnitureId;
            if (!matchesPending && !matchesPrinting) return;
            _pendingPrintReplyPhotoId = 0u;
            _pendingPrintReplyFurnitureId = 0ul;
            _log?.LogInfo("[i41 Net] PRINT RESULT from host: photo=" + result.PhotoId
                + " outcome=" + result.Outcome + "; local printing follows authoritative STATE only.");
        }

        /// <summary>
        /// Gathers three candidates: the peer's player object checked with SenderMatchesPlayer, a
        /// roster entry owned by the sender, and a roster entry whose actualClientId is the sender.
        /// The match counts go to the policy, which chooses one source. A null result comes with a
        /// diagnostic string.
        /// </summary>
        private static PlayerControllerB ResolveRemotePlayer(ulong sender, NetworkClient peer, out string source) {
            PlayerControllerB direct = peer.PlayerObject != null
                ? peer.PlayerObject.GetComponent<PlayerControllerB>() : null;
            string directEvidence = "none";
            bool directMatches = direct != null && SenderMatchesPlayer(direct, sender, out directEvidence);

            StartOfRound round = StartOfRound.Instance;
            PlayerControllerB[] players = round != null ? round.allPlayerScripts : null;
            PlayerControllerB byOwner = null;
            PlayerControllerB byActualClient = null;
            int ownerMatches = 0, actualClientMatches = 0;
            if (players != null) {
                // When several roster entries match, the last one in roster order is kept, and the
                // counts let the policy notice the ambiguity.
                for (int i = 0; i < players.Length; ++i) {
                    PlayerControllerB candidate = players[i];
                    if (candidate == null) continue;
                    NetworkObject ownerObject = candidate.NetworkObject;
                    if (ownerObject != null && ownerObject.IsSpawned
                        && ownerObject.OwnerClientId == sender) { byOwner = candidate; ownerMatches++; }
                    if (candidate.actualClientId == sender) {
                        byActualClient = candidate;
                        actualClientMatches++;
                    }
                }
            }

            switch (ThreatComputerRemotePlayerPolicy.Choose(
                    directMatches, ownerMatches, actualClientMatches)) {
                case ThreatComputerRemotePlayerPolicy.Source.RosterOwner:
                    source = "StartOfRound.allPlayerScripts/network-owner";
                    return byOwner;
                case ThreatComputerRemotePlayerPolicy.Source.RosterActual:
                    source = "StartOfRound.allPlayerScripts/actualClientId";
                    return byActualClient;
                case ThreatComputerRemotePlayerPolicy.Source.DirectPeer:
                    source = "peer.PlayerObject/" + directEvidence;
                    return direct;
                default:
                    source = "unresolved(peerObject=" + (peer.PlayerObject != null)
                        + ",peerController=" + (direct != null)
                        + ",rosterCount=" + (players != null ? players.Length : 0)
                        + ",ownerMatches=" + ownerMatches
                        + ",actualClientMatches=" + actualClientMatches + ")";
                    return null;
            }
        }

        /// <summary>
        /// Network ownership is checked first and actualClientId second, and the evidence string
        /// names whichever rule matched.
        /// </summary>
        private static bool SenderMatchesPlayer(PlayerControllerB player, ulong sender, out string evidence) {
            NetworkObject owner = player.NetworkObject;
            if (owner != null && owner.IsSpawned && owner.OwnerClientId == sender) {
                evidence = "network-owner"; return true;
            }
            if (player.actualClientId == sender) {
                evidence = "actualClientId"; return true;
            }
            evidence = "mismatch"; return false;
        }

        /// <summary>
        /// Joins the fields with colons using invariant culture, so the string is stable across
        /// locales. Power is rounded to 2 decimals and the normalized values to 4, so 12.341 and
        /// 12.344 both give "12.34" and do not raise a new revision.
        /// </summary>
        private static string StateFingerprint() {
            ThreatComputerThreatReading threat = ThreatComputerThreatSampler.Latest;
            return ThreatComputerScreenPresenter.NetworkStateCode + ":"
                + ThreatComputerScreenPresenter.NetworkRevision + ":"
                + ThreatComputerShipFurniture.AttachedNetworkId + ":"
                + threat.LivingCount + ":"
                + threat.CombinedPower.ToString("F2", System.Globalization.CultureInfo.InvariantCulture) + ":"
                + ThreatComputerWaveformPresenter.HostNormalizedCount(threat.LivingCount).ToString("F4", System.Globalization.CultureInfo.InvariantCulture) + ":"
                + ThreatComputerWaveformPresenter.HostNormalizedPower(threat.CombinedPower).ToString("F4", System.Globalization.CultureInfo.InvariantCulture);
        }
        /// <summary>
        /// Builds the snapshot that EncodeProbe serializes. Start times are converted from host
        /// realtime to server time as serverNow − max(0, realtime − start). With server 500.0,
        /// realtime 120.0 and a pending start at 115.0, the stamp is 495.0, and an id of 0 gives a
        /// stamp of 0.
        /// </summary>
        private static ThreatComputerNetworkCodec.StateProbe CurrentState() {
            ThreatComputerThreatReading threat = ThreatComputerThreatSampler.Latest;
            ulong furniture = ThreatComputerShipFurniture.AttachedNetworkId;
            double now = ServerNow; float realtime = Time.realtimeSinceStartup;
            uint pendingId = ThreatComputerScreenPresenter.NetworkPendingPhotoId;
            uint printingId = ThreatComputerScreenPresenter.NetworkPrintingPhotoId;
            float pendingRealtime = ThreatComputerScreenPresenter.NetworkPendingStartRealtime;
            float printRealtime = ThreatComputerScreenPresenter.NetworkPrintStartRealtime;
            // The stamp is recomputed only when the id or its realtime start changes, so drift
            // between the two clocks cannot shift the value that clients already hold.
            if (pendingId != _hostClockPendingId || (pendingId != 0u && pendingRealtime != _hostPendingRealtime)) {
                _hostClockPendingId = pendingId; _hostPendingRealtime = pendingRealtime;
                _hostPendingStamp = pendingId != 0u ? now - Math.Max(0f, realtime - pendingRealtime) : 0d;
            }
            if (printingId != _hostClockPrintingId || (printingId != 0u && printRealtime != _hostPrintingRealtime)) {
                _hostClockPrintingId = printingId; _hostPrintingRealtime = printRealtime;
                _hostPrintingStamp = printingId != 0u ? now - Math.Max(0f, realtime - printRealtime) : 0d;
            }
            return new ThreatComputerNetworkCodec.StateProbe {
                SessionEpoch = _epoch, Revision = _revision,
                ScreenState = ThreatComputerScreenPresenter.NetworkStateCode,
                FurnitureNetworkId = furniture, FurnitureAttached = furniture != 0,
                PendingId = pendingId, PrintingId = printingId, DisplayedId = ThreatComputerScreenPresenter.NetworkDisplayedPhotoId,
                PendingBytes = ThreatComputerScreenPresenter.NetworkPendingBytes,
                PrintingBytes = ThreatComputerScreenPresenter.NetworkPrintingBytes,
                DisplayedBytes = ThreatComputerScreenPresenter.NetworkDisplayedBytes,
                PendingStartedAt = _hostPendingStamp, PendingLifetime = ThreatComputerScreenPresenter.NetworkPendingLifetime,
                PrintStartedAt = _hostPrintingStamp, PrintDuration = ThreatComputerScreenPresenter.NetworkPrintDuration,
                LivingMonsters = threat.LivingCount,
                CombinedPower = threat.CombinedPower,
                HostNormalizedCount = ThreatComputerWaveformPresenter.HostNormalizedCount(threat.LivingCount),
                HostNormalizedPower = ThreatComputerWaveformPresenter.HostNormalizedPower(threat.CombinedPower),
                ServerTime = now
            };
        }

        /// <summary>
        /// Host only, and only to ready peers. The snapshot is rebuilt fresh for each recipient.
        /// </summary>
        private static void SendStateTo(ulong client) {
            if (_manager == null || !_manager.IsServer || !ReadyPeers.Contains(client)) return;
            Send(StateName, client, ThreatComputerNetworkCodec.EncodeProbe(CurrentState()));
        }

        private static void SendCurrentState() {
            if (_manager == null || !_manager.IsServer) return;
            string fp = StateFingerprint();
            bool changed = fp != _stateFingerprint;
            // The revision rises only when the fingerprint differs. A pure heartbeat resends the
            // same revision, which clients still apply.
            if (changed) { _stateFingerprint = fp; ++_revision; }
            // Every call restarts the heartbeat, including the immediate send after an accepted
            // print.
            _nextProbe = Time.realtimeSinceStartup + HostHeartbeatSeconds;
            foreach (ulong client in new List<ulong>(ReadyPeers)) SendStateTo(client);
            if (changed && ReadyPeers.Count > 0) _log?.LogInfo("[i39 Net] HOST STATE revision=" + _revision + " screen=" + ThreatComputerScreenPresenter.NetworkStateCode + " pending=" + ThreatComputerScreenPresenter.NetworkPendingPhotoId + " printing=" + ThreatComputerScreenPresenter.NetworkPrintingPhotoId + " displayed=" + ThreatComputerScreenPresenter.NetworkDisplayedPhotoId + " peers=" + ReadyPeers.Count + ".");
        }

        /// <summary>
        /// Enforces the same 5-byte minimum and MaximumMessageBytes maximum as TryRead. True only
        /// means SendNamedMessage returned without throwing, not that the peer received the
        /// message.
        /// </summary>
        private static bool Send(string name, ulong peer, byte[] bytes, NetworkDelivery delivery = NetworkDelivery.ReliableSequenced) {
            if (_messages == null || _manager == null || !_manager.IsListening || bytes.Length < 5 || bytes.Length > ThreatComputerNetworkCodec.MaximumMessageBytes) return false;
            try {
                // Copies the payload into a temporary FastBufferWriter that the using block
                // disposes, with 16 bytes of spare capacity.
                using (FastBufferWriter writer = new FastBufferWriter(bytes.Length, Unity.Collections.Allocator.Temp, bytes.Length + 16)) {
                    for (int i = 0; i < bytes.Length; i++) writer.WriteByteSafe(bytes[i]);
                    _messages.SendNamedMessage(name, peer, writer, delivery);
                }
                return true;
            } catch (Exception ex) {
                // Logs the first eight failures and then every 120th, using the counter shared
                // with TryRead.
                if (++_failureLogs <= 8 || _failureLogs % 120 == 0) _log?.LogWarning("[i39 Net] Send failed name=" + name + " peer=" + peer + ": " + ex.Message);
                return false;
            }
        }
    }
}
