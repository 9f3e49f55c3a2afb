// Stand-in for Netcode's transport: the loopback TCP link between the host process and its clients.
// A frame is an int length, a kind byte and the kind's fields. A thread per link reads frames into one
// queue; the NetworkManager handles them in order on the main thread, once a frame, in its Update.
using System;
using System.Buffers.Binary;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using UnityEngine;

namespace Unity.Netcode
{
    public partial class NetworkManager
    {
        private enum Kind : byte { Named = 1, Connected = 2, Spawn = 3, Despawn = 4 }

        private sealed class Link
        {
            internal TcpClient Tcp;
            internal ulong ClientId;
            internal bool ToHost;
        }

        // An empty frame means the link was just accepted, a null frame that it closed.
        private readonly ConcurrentQueue<(Link Link, byte[] Frame)> _inbox = new ConcurrentQueue<(Link, byte[])>();
        private readonly Dictionary<ulong, Link> _links = new Dictionary<ulong, Link>();
        private TcpListener _listener;
        private Link _host;
        private ulong _nextClientId = 1;
        private volatile bool _transportClosed;

        /// <summary>Stand-in only: a client's link to its host has closed. Set by the receive thread; the next frame handles it.</summary>
        public bool TransportClosed => _transportClosed;

        private bool Listen(int port)
        {
            try { _listener = new TcpListener(IPAddress.Loopback, port); _listener.Start(); }
            catch (SocketException e) { Debug.LogError("[Netcode] Cannot listen on port " + port + ": " + e.Message); _listener = null; return false; }
            TcpListener listener = _listener;
            Background(() =>
            {
                try
                {
                    while (true)
                    {
                        Link link = new Link { Tcp = listener.AcceptTcpClient() };
                        _inbox.Enqueue((link, Array.Empty<byte>()));
                        Receive(link);
                    }
                }
                catch (Exception) { } // the listener stopped
            });
            return true;
        }

        /// <summary>Stand-in: joins the host listening on the given loopback port. The client is connected once the host answers.</summary>
        public bool StartClient(int port)
        {
            // Unlike Netcode's StartClient, which takes no argument and reads its address from the
            // configured transport, this one takes a loopback port and blocks in Connect. It
            // returns false at once when nothing is listening there.
            TcpClient tcp = new TcpClient();
            try { tcp.Connect(IPAddress.Loopback, port); }
            catch (SocketException e) { Debug.LogError("[Netcode] Cannot join port " + port + ": " + e.Message); tcp.Dispose(); return false; }
            IsClient = true; IsListening = true; IsConnectedClient = false;
            CustomMessagingManager = new CustomMessagingManager(this);
            _transportClosed = false;
            _host = new Link { Tcp = tcp, ToHost = true };
            Receive(_host);
            return true;
        }

        internal void Transmit(ulong clientId, string messageName, byte[] payload)
        {
            Link link = IsServer ? _links.GetValueOrDefault(clientId) : clientId == ServerClientId ? _host : null;
            if (link == null) throw new InvalidOperationException("Client " + clientId + " is not connected.");
            Send(link, Kind.Named, w => { w.Write(messageName); w.Write(payload.Length); w.Write(payload); });
        }

        private void Update()
        {
            while (_inbox.TryDequeue(out var item))
            {
                if (!IsListening) { item.Link.Tcp.Dispose(); continue; }
                if (item.Frame == null) Closed(item.Link);
                else if (item.Frame.Length == 0) Accept(item.Link);
                else Handle(item.Link, item.Frame);
            }
        }

        /// <summary>Host: the new client gets the next id, then the spawned objects, then its connection with the host's clock.</summary>
        private void Accept(Link link)
        {
            link.ClientId = _nextClientId++;
            _links[link.ClientId] = link;
            ConnectedClients[link.ClientId] = new NetworkClient();
            foreach (NetworkObject obj in Spawned.Values.ToArray()) SendSpawn(link, obj);
            Send(link, Kind.Connected, w => { w.Write(link.ClientId); w.Write(ServerTime.Time); });
            OnClientConnectedCallback?.Invoke(link.ClientId);
        }

        private void Closed(Link link)
        {
            link.Tcp.Dispose();
            if (link.ToHost)
            {
                if (IsConnectedClient) OnClientDisconnectCallback?.Invoke(LocalClientId);
                Shutdown();
            }
            else if (_links.Remove(link.ClientId))
            {
                ConnectedClients.Remove(link.ClientId);
                OnClientDisconnectCallback?.Invoke(link.ClientId);
            }
        }

        private void Handle(Link link, byte[] frame)
        {
            BinaryReader r = new BinaryReader(new MemoryStream(frame));
            try
            {
                switch ((Kind)r.ReadByte())
                {
                    case Kind.Named:
                        string name = r.ReadString();
                        CustomMessagingManager.Deliver(IsServer ? link.ClientId : ServerClientId, name, r.ReadBytes(r.ReadInt32()));
                        break;
                    case Kind.Connected when link.ToHost:
                        LocalClientId = r.ReadUInt64();
                        _serverClockOffset = r.ReadDouble() - Time.realtimeSinceStartupAsDouble;
                        IsConnectedClient = true;
                        ConnectedClients[LocalClientId] = new NetworkClient();
                        OnClientConnectedCallback?.Invoke(LocalClientId);
                        break;
                    case Kind.Spawn when link.ToHost:
                        Replicate(r);
                        break;
                    case Kind.Despawn when link.ToHost:
                        if (Spawned.TryGetValue(r.ReadUInt64(), out NetworkObject gone)) { DespawnObject(gone, false); if (r.ReadBoolean()) Destroy(gone.gameObject); }
                        break;
                }
            }
            catch (Exception e) { Debug.LogException(e); }
        }

        /// <summary>
        /// Client: a registered prefab is instantiated at the host's pose; any other object was placed in
        /// the scene on both sides, and the unspawned one with the same name is bound.
        /// </summary>
        private void Replicate(BinaryReader r)
        {
            ulong id = r.ReadUInt64(), owner = r.ReadUInt64();
            bool player = r.ReadBoolean();
            string prefab = r.ReadString(), objectName = r.ReadString();
            Vector3 position = new Vector3(r.ReadSingle(), r.ReadSingle(), r.ReadSingle());
            Quaternion rotation = new Quaternion(r.ReadSingle(), r.ReadSingle(), r.ReadSingle(), r.ReadSingle());
            NetworkObject obj = Prefabs.TryGetValue(prefab, out GameObject template)
                ? Instantiate(template, position, rotation).GetComponent<NetworkObject>()
                : FindObjectsOfType<NetworkObject>().FirstOrDefault(o => !o.IsSpawned && o.gameObject.name == objectName);
            if (obj == null) { Debug.LogWarning("[Netcode] Spawned object " + id + " '" + objectName + "' has no prefab or scene object here."); return; }
            obj.NetworkObjectId = id; obj.OwnerClientId = owner; obj.IsPlayerObject = player; obj.IsSpawned = true;
            Spawned[id] = obj;
        }

        private void SendSpawn(Link link, NetworkObject obj)
        {
            Transform t = obj.transform;
            Send(link, Kind.Spawn, w =>
            {
                w.Write(obj.NetworkObjectId); w.Write(obj.OwnerClientId); w.Write(obj.IsPlayerObject);
                w.Write(obj.PrefabName ?? ""); w.Write(obj.gameObject.name);
                w.Write(t.position.x); w.Write(t.position.y); w.Write(t.position.z);
                w.Write(t.rotation.x); w.Write(t.rotation.y); w.Write(t.rotation.z); w.Write(t.rotation.w);
            });
        }

        private void BroadcastSpawn(NetworkObject obj) { foreach (Link link in _links.Values.ToArray()) SendSpawn(link, obj); }

        private void BroadcastDespawn(NetworkObject obj, bool destroy)
        {
            foreach (Link link in _links.Values.ToArray()) Send(link, Kind.Despawn, w => { w.Write(obj.NetworkObjectId); w.Write(destroy); });
        }

        /// <summary>A write that fails closes the link; its receive thread then reports it.</summary>
        private static void Send(Link link, Kind kind, Action<BinaryWriter> body)
        {
            MemoryStream buffer = new MemoryStream();
            BinaryWriter w = new BinaryWriter(buffer);
            w.Write(0); w.Write((byte)kind); body(w); w.Flush();
            byte[] frame = buffer.ToArray();
            BinaryPrimitives.WriteInt32LittleEndian(frame, frame.Length - 4);
            try { lock (link) link.Tcp.GetStream().Write(frame, 0, frame.Length); }
            catch (Exception e) when (e is IOException || e is ObjectDisposedException || e is InvalidOperationException) { link.Tcp.Dispose(); }
        }

        private void Receive(Link link)
        {
            link.Tcp.NoDelay = true;
            Background(() =>
            {
                try
                {
                    BinaryReader r = new BinaryReader(link.Tcp.GetStream());
                    while (true)
                    {
                        int length = r.ReadInt32();
                        byte[] frame = length > 0 ? r.ReadBytes(length) : null;
                        if (frame == null || frame.Length < length) break;
                        _inbox.Enqueue((link, frame));
                    }
                }
                catch (Exception) { } // closed by either side
                if (link.ToHost) _transportClosed = true;
                _inbox.Enqueue((link, null));
            });
        }

        private void CloseTransport()
        {
            _listener?.Stop(); _listener = null;
            foreach (Link link in _links.Values) link.Tcp.Dispose();
            _links.Clear();
            _host?.Tcp.Dispose(); _host = null;
        }

        private static void Background(ThreadStart body) => new Thread(body) { IsBackground = true }.Start();
    }
}
