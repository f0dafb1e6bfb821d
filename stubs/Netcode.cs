// Stand-in for Unity's Netcode for GameObjects: one host and its clients exchanging named
// messages over TCP on 127.0.0.1. The host is client 0 and numbers its clients from 1.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Unity.Collections;
using UnityEngine;

namespace Unity.Collections
{
    public enum Allocator { Temp = 2 }
}

namespace Unity.Netcode
{
    public enum NetworkDelivery { Reliable = 2 }

    public class NetworkManager : MonoBehaviour
    {
        public const ulong ServerClientId = 0;
        public static NetworkManager Singleton { get; private set; }
        public bool IsServer { get; private set; }
        public ulong LocalClientId { get; private set; }
        public CustomMessagingManager CustomMessagingManager { get; private set; }
        public NetworkSpawnManager SpawnManager { get; } = new NetworkSpawnManager();
        private TcpListener listener;
        private readonly Dictionary<ulong, TcpClient> peers = new Dictionary<ulong, TcpClient>();   // the host's clients, or a client's host

        public IReadOnlyList<ulong> ConnectedClientsIds
        {
            get { lock (peers) { var ids = new List<ulong> { LocalClientId }; if (IsServer) ids.AddRange(peers.Keys); return ids; } }
        }

        public bool StartHost(ushort port)
        {
            listener = new TcpListener(IPAddress.Loopback, port);
            listener.Start();
            IsServer = true;
            Begin(ServerClientId);
            new Thread(Accept) { IsBackground = true }.Start();
            return true;
        }

        private void Accept()
        {
            try
            {
                for (ulong next = 1; ; next++)
                {
                    TcpClient client = listener.AcceptTcpClient();
                    lock (peers)
                    {
                        new BinaryWriter(client.GetStream()).Write(next);
                        peers[next] = client;
                    }
                }
            }
            catch (SocketException) { }   // Shutdown stopped the listener
        }

        /// <summary>
        /// Blocks until the host has sent this client's id, so LocalClientId is set on return; in
        /// Netcode for GameObjects, StartClient returns at once and the connection completes over
        /// later frames.
        /// </summary>
        public bool StartClient(ushort port)
        {
            var host = new TcpClient();
            host.Connect(IPAddress.Loopback, port);
            peers[ServerClientId] = host;
            Begin(new BinaryReader(host.GetStream()).ReadUInt64());
            return true;
        }

        private void Begin(ulong clientId)
        {
            LocalClientId = clientId;
            CustomMessagingManager = new CustomMessagingManager(this);
            if (Singleton == null) Singleton = this;
        }

        public void SetSingleton() { Singleton = this; }

        // Hands each message that has arrived to its handler, with the sender's id.
        public void Update()
        {
            List<KeyValuePair<ulong, TcpClient>> from;
            lock (peers) from = new List<KeyValuePair<ulong, TcpClient>>(peers);
            foreach (var peer in from)
            {
                // A peer that has gone away is dropped.
                if (!peer.Value.Connected) { lock (peers) peers.Remove(peer.Key); continue; }
                NetworkStream stream = peer.Value.GetStream();
                var reader = new BinaryReader(stream);
                while (stream.DataAvailable)
                {
                    string name = reader.ReadString();
                    CustomMessagingManager.Receive(name, peer.Key, reader.ReadBytes(reader.ReadInt32()));
                }
            }
        }

        internal void Send(string name, ulong clientId, byte[] data)
        {
            lock (peers)
            {
                if (!peers.TryGetValue(IsServer ? clientId : ServerClientId, out TcpClient to)) return;
                try
                {
                    var writer = new BinaryWriter(to.GetStream());
                    writer.Write(name);
                    writer.Write(data.Length);
                    writer.Write(data);
                }
                catch (IOException) { to.Close(); }   // gone away: dropped at the next Update
            }
        }

        public void Shutdown()
        {
            listener?.Stop();
            lock (peers)
            {
                foreach (TcpClient c in peers.Values) c.Close();
                peers.Clear();
            }
            if (Singleton == this) Singleton = null;
        }
    }

    public class NetworkSpawnManager
    {
        public readonly Dictionary<ulong, NetworkObject> SpawnedObjects = new Dictionary<ulong, NetworkObject>();
    }

    public class CustomMessagingManager
    {
        public delegate void HandleNamedMessageDelegate(ulong senderClientId, FastBufferReader messagePayload);
        private readonly Dictionary<string, HandleNamedMessageDelegate> handlers = new Dictionary<string, HandleNamedMessageDelegate>();
        private readonly NetworkManager owner;

        internal CustomMessagingManager(NetworkManager owner) { this.owner = owner; }

        public void RegisterNamedMessageHandler(string name, HandleNamedMessageDelegate callback) { handlers[name] = callback; }

        /// <summary>
        /// The delivery mode is ignored: every message goes over the one TCP stream, in order.
        /// </summary>
        public void SendNamedMessage(string messageName, ulong clientId, FastBufferWriter messageStream, NetworkDelivery networkDelivery)
        {
            owner.Send(messageName, clientId, messageStream.ToArray());
        }

        // A message under a name with no handler is dropped.
        internal void Receive(string name, ulong sender, byte[] data)
        {
            if (handlers.TryGetValue(name, out HandleNamedMessageDelegate handler)) handler(sender, new FastBufferReader(data));
        }
    }

    public class FastBufferWriter : IDisposable
    {
        private readonly byte[] buffer;
        private int length;

        /// <summary>
        /// The allocator is ignored and Dispose frees nothing; Netcode's writer allocates native
        /// memory and releases it on Dispose.
        /// </summary>
        public FastBufferWriter(int size, Allocator allocator) { buffer = new byte[size]; }

        public unsafe void WriteValueSafe<T>(in T value) where T : unmanaged
        {
            if (length + sizeof(T) > buffer.Length) throw new OverflowException("Writing past the end of the buffer");
            fixed (byte* p = buffer) *(T*)(p + length) = value;
            length += sizeof(T);
        }

        internal byte[] ToArray()
        {
            var data = new byte[length];
            Array.Copy(buffer, data, length);
            return data;
        }

        public void Dispose() { }
    }

    public class FastBufferReader
    {
        private readonly byte[] buffer;
        private int position;

        internal FastBufferReader(byte[] buffer) { this.buffer = buffer; }

        public unsafe void ReadValueSafe<T>(out T value) where T : unmanaged
        {
            if (position + sizeof(T) > buffer.Length) throw new OverflowException("Reading past the end of the buffer");
            fixed (byte* p = buffer) value = *(T*)(p + position);
            position += sizeof(T);
        }
    }

    public class NetworkObject : Component
    {
        public ulong NetworkObjectId;
    }

    public class NetworkBehaviour : MonoBehaviour
    {
        public NetworkObject NetworkObject => GetComponent<NetworkObject>();
    }
}
