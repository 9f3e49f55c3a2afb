// Stand-in for Unity Netcode for GameObjects: NetworkManager, NetworkObject, NetworkBehaviour, named
// messages and fast buffers. One process is the host (server and client 0); the others join it.
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Unity.Netcode
{
    public enum NetworkDelivery { Unreliable = 0, UnreliableSequenced = 1, Reliable = 2, ReliableSequenced = 3, ReliableFragmentedSequenced = 4 }

    public struct NetworkTime
    {
        public double Time { get; }
        public NetworkTime(double time) { Time = time; }
    }

    public sealed class NetworkClient
    {
        public NetworkObject PlayerObject { get; set; }
    }

    public partial class NetworkManager : MonoBehaviour
    {
        public const ulong ServerClientId = 0;
        public static NetworkManager Singleton { get; private set; }
        public bool IsServer { get; private set; }
        public bool IsClient { get; private set; }
        public bool IsHost => IsServer && IsClient;
        public bool IsListening { get; private set; }
        public bool IsConnectedClient { get; private set; }
        public ulong LocalClientId { get; private set; }
        /// <summary>
        /// Nothing checks for a server here; in Netcode for GameObjects, reading ConnectedClients
        /// or ConnectedClientsIds anywhere but on the server throws NotServerException.
        /// </summary>
        public Dictionary<ulong, NetworkClient> ConnectedClients { get; } = new Dictionary<ulong, NetworkClient>();
        public IReadOnlyList<ulong> ConnectedClientsIds => new List<ulong>(ConnectedClients.Keys);
        public CustomMessagingManager CustomMessagingManager { get; private set; }
        public NetworkTime ServerTime => new NetworkTime(Time.realtimeSinceStartupAsDouble + _serverClockOffset);
        public event Action<ulong> OnClientConnectedCallback;
        public event Action<ulong> OnClientDisconnectCallback;
        public event Action<bool> OnServerStopped;
        public event Action<bool> OnClientStopped;
        internal readonly Dictionary<string, GameObject> Prefabs = new Dictionary<string, GameObject>();
        internal readonly Dictionary<ulong, NetworkObject> Spawned = new Dictionary<ulong, NetworkObject>();
        private double _serverClockOffset;
        private ulong _nextObjectId = 1;

        private void Awake() { Singleton = this; }

        public void AddNetworkPrefab(GameObject prefab)
        {
            if (prefab == null) return;
            // Prefabs are keyed by GameObject name, so a later prefab with the same name replaces
            // an earlier one; Netcode for GameObjects keys them by GlobalObjectIdHash.
            Prefabs[prefab.name] = prefab;
            NetworkObject obj = prefab.GetComponent<NetworkObject>();
            if (obj != null) obj.PrefabName = prefab.name;
        }

        /// <summary>Starts this process as the host: server and local client 0. Stand-in: clients join on the given loopback port (0: none).</summary>
        public bool StartHost(int port = 0)
        {
            if (port > 0 && !Listen(port)) return false;
            IsServer = true; IsClient = true; IsListening = true; IsConnectedClient = true; LocalClientId = ServerClientId;
            CustomMessagingManager = new CustomMessagingManager(this);
            ConnectedClients[ServerClientId] = new NetworkClient();
            OnClientConnectedCallback?.Invoke(ServerClientId);
            return true;
        }

        public void Shutdown()
        {
            if (!IsListening) return;
            bool server = IsServer;
            IsListening = false; IsConnectedClient = false;
            CloseTransport();
            if (server) OnServerStopped?.Invoke(IsHost);
            OnClientStopped?.Invoke(IsHost);
            IsServer = false; IsClient = false;
            ConnectedClients.Clear();
        }

        internal void SpawnObject(NetworkObject obj, ulong ownerClientId)
        {
            if (!IsServer) throw new NotServerException("Only server can spawn NetworkObjects");
            // An object that is already spawned gets a fresh id and spawns again here; Netcode for
            // GameObjects throws SpawnStateException for it.
            obj.NetworkObjectId = _nextObjectId++;
            obj.OwnerClientId = ownerClientId;
            obj.IsSpawned = true;
            Spawned[obj.NetworkObjectId] = obj;
            if (obj.IsPlayerObject && ConnectedClients.TryGetValue(ownerClientId, out NetworkClient client)) client.PlayerObject = obj;
            BroadcastSpawn(obj);
        }

        /// <summary>
        /// On a client this only drops the object from the local table, and an unspawned object
        /// passes silently; Netcode for GameObjects throws NotServerException on a client and
        /// SpawnStateException for an unspawned object.
        /// </summary>
        internal void DespawnObject(NetworkObject obj, bool destroy)
        {
            Spawned.Remove(obj.NetworkObjectId);
            obj.IsSpawned = false;
            if (IsServer) BroadcastDespawn(obj, destroy);
        }
    }

    public class NotServerException : Exception { public NotServerException(string message) : base(message) { } }

    public sealed class NetworkObject : MonoBehaviour
    {
        public ulong NetworkObjectId { get; internal set; }
        public ulong OwnerClientId { get; internal set; }
        public bool IsSpawned { get; internal set; }
        public bool IsOwner => NetworkManager.Singleton != null && IsSpawned && OwnerClientId == NetworkManager.Singleton.LocalClientId;
        public bool IsPlayerObject { get; internal set; }
        /// <summary>The registered prefab this object is (a clone of); null for an object placed in the scene.</summary>
        internal string PrefabName;
        public void Spawn(bool destroyWithScene = false) => NetworkManager.Singleton.SpawnObject(this, NetworkManager.ServerClientId);
        public void SpawnAsPlayerObject(ulong clientId, bool destroyWithScene = false) { IsPlayerObject = true; NetworkManager.Singleton.SpawnObject(this, clientId); }
        public void Despawn(bool destroy = true) { NetworkManager.Singleton?.DespawnObject(this, destroy); if (destroy) Destroy(gameObject); }
        /// <summary>Destroying a spawned object despawns it (on the host, for everyone).</summary>
        private void OnDestroy() { if (IsSpawned) NetworkManager.Singleton?.DespawnObject(this, true); }
    }

    public class NetworkBehaviour : MonoBehaviour
    {
        public NetworkManager NetworkManager => NetworkManager.Singleton;
        public NetworkObject NetworkObject => GetComponentInParent<NetworkObject>();
        public bool IsServer => NetworkManager.Singleton != null && NetworkManager.Singleton.IsServer;
        public bool IsOwner => NetworkObject != null && NetworkObject.IsOwner;
    }

    /// <summary>Named messages: handlers are looked up by name on the receiving side.</summary>
    public sealed class CustomMessagingManager
    {
        public delegate void HandleNamedMessageDelegate(ulong senderClientId, FastBufferReader messagePayload);
        private readonly NetworkManager _manager;
        internal readonly Dictionary<string, HandleNamedMessageDelegate> Handlers = new Dictionary<string, HandleNamedMessageDelegate>();
        internal CustomMessagingManager(NetworkManager manager) { _manager = manager; }

        public void RegisterNamedMessageHandler(string name, HandleNamedMessageDelegate callback) { Handlers[name] = callback; }
        public void UnregisterNamedMessageHandler(string name) { Handlers.Remove(name); }

        public void SendNamedMessage(string messageName, ulong clientId, FastBufferWriter messageStream, NetworkDelivery networkDelivery = NetworkDelivery.ReliableSequenced)
        {
            if (!_manager.IsListening) throw new InvalidOperationException("NetworkManager is not listening.");
            byte[] payload = messageStream.ToArray();
            if (clientId == _manager.LocalClientId) Deliver(_manager.LocalClientId, messageName, payload);
            else _manager.Transmit(clientId, messageName, payload);
        }

        internal void Deliver(ulong sender, string name, byte[] payload)
        {
            if (Handlers.TryGetValue(name, out HandleNamedMessageDelegate handler))
                using (FastBufferReader reader = new FastBufferReader(payload)) handler(sender, reader);
        }
    }

    public struct FastBufferWriter : IDisposable
    {
        private byte[] _buffer;
        private int _length;
        private readonly int _maxSize;
        /// <summary>
        /// The allocator is ignored and the bytes live in a managed array; Netcode for GameObjects
        /// takes native memory from that allocator, which Dispose frees.
        /// </summary>
        public FastBufferWriter(int size, Unity.Collections.Allocator allocator, int maxSize = -1)
        {
            _buffer = new byte[Math.Max(size, 0)]; _length = 0; _maxSize = Math.Max(maxSize, size);
        }
        public void WriteByteSafe(byte value)
        {
            if (_length == _buffer.Length)
            {
                if (_buffer.Length >= _maxSize) throw new OverflowException("Writing past the end of the buffer");
                Array.Resize(ref _buffer, Math.Min(_maxSize, Math.Max(1, _buffer.Length * 2)));
            }
            _buffer[_length++] = value;
        }
        public byte[] ToArray() { byte[] copy = new byte[_length]; Array.Copy(_buffer, copy, _length); return copy; }
        public void Dispose() { _buffer = Array.Empty<byte>(); _length = 0; }
    }

    public struct FastBufferReader : IDisposable
    {
        private readonly byte[] _buffer;
        private int _position;
        internal FastBufferReader(byte[] buffer) { _buffer = buffer; _position = 0; }
        public int Length => _buffer?.Length ?? 0;
        public int Position => _position;
        public void ReadByteSafe(out byte value)
        {
            if (_buffer == null || _position >= _buffer.Length) throw new OverflowException("Reading past the end of the buffer");
            value = _buffer[_position++];
        }
        public void Dispose() { }
    }
}
