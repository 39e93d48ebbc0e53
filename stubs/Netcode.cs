// Stand-in for Unity Netcode for GameObjects (Unity.Netcode) and Unity.Collections' Allocator.
// Not the real network layer: no sockets, one process plays every peer. Just enough for the plug-in to run.
//
// How the host's part uses it:
//   var host = NetworkManager.StartHost(1);            // server + host, LocalClientId 0, clients {0, 1}; becomes Singleton
//   ... spawn NetworkObjects (ids 1, 2, ...) into host.SpawnManager ...
//   var client = NetworkManager.StartClient(1, host);  // a client peer sharing the host's spawned objects; becomes Singleton
//   NetworkManager.Singleton = host;                   // choose which peer the process plays now
// Messages are never carried by themselves: each peer's CustomMessagingManager keeps what it sent in `Sent`, and the
// host's part hands a message to the receiving peer, as the network would:
//   foreach (var m in host.CustomMessagingManager.Sent) if (m.ClientId == 1) client.CustomMessagingManager.Deliver(m.Name, 0, m.Data);
// A new CustomMessagingManager (a new Start*, or assigning one) is a new session for the plug-in.
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Text;
using Unity.Collections;
using UnityEngine;

namespace Unity.Collections
{
    public enum Allocator { Invalid, None, Temp, TempJob, Persistent }
}

namespace Unity.Netcode
{
    public enum NetworkDelivery { Unreliable, UnreliableSequenced, Reliable, ReliableSequenced, ReliableFragmentedSequenced }

    public class NetworkManager : MonoBehaviour
    {
        public const ulong ServerClientId = 0;
        public static NetworkManager Singleton { get; set; }

        public bool IsServer { get; private set; }
        public bool IsHost { get; private set; }
        public bool IsClient { get; private set; }
        public ulong LocalClientId { get; private set; }
        public IReadOnlyList<ulong> ConnectedClientsIds => clients;
        public NetworkSpawnManager SpawnManager { get; private set; }
        public CustomMessagingManager CustomMessagingManager { get; set; }

        List<ulong> clients = new List<ulong>();

        // Starts the host (server and a client with id 0); the other clients are connected at once.
        // Network object ids start again from 1.
        public static NetworkManager StartHost(params ulong[] otherClients)
        {
            NetworkObject.nextId = 0;
            var m = Create("NetworkManager (host)", ServerClientId, true);
            m.SpawnManager = new NetworkSpawnManager();
            m.clients.Add(ServerClientId);
            m.clients.AddRange(otherClients);
            return m;
        }

        // Starts a client peer. Given the host, it joins it (its id is added to the host's clients) and sees
        // the host's spawned objects, which are the same scene objects; alone it gets an empty table.
        public static NetworkManager StartClient(ulong localClientId, NetworkManager host = null)
        {
            var m = Create("NetworkManager (client " + localClientId + ")", localClientId, false);
            if (host != null)
            {
                if (!host.clients.Contains(localClientId)) { host.clients.Add(localClientId); }
                m.clients = host.clients;
                m.SpawnManager = host.SpawnManager;
            }
            else
            {
                m.clients.Add(ServerClientId);
                m.clients.Add(localClientId);
                m.SpawnManager = new NetworkSpawnManager();
            }
            return m;
        }

        static NetworkManager Create(string name, ulong localId, bool server)
        {
            var m = new GameObject(name).AddComponent<NetworkManager>();
            m.IsServer = m.IsHost = server;
            m.IsClient = true;
            m.LocalClientId = localId;
            m.CustomMessagingManager = new CustomMessagingManager();
            Singleton = m;
            return m;
        }
    }

    public class NetworkSpawnManager
    {
        public Dictionary<ulong, NetworkObject> SpawnedObjects { get; } = new Dictionary<ulong, NetworkObject>();
    }

    public class NetworkObject : MonoBehaviour
    {
        internal static ulong nextId;
        Dictionary<ulong, NetworkObject> table;

        public ulong NetworkObjectId { get; private set; }
        public bool IsSpawned { get; private set; }
        public ulong OwnerClientId { get; private set; }

        // Gives the next id and registers the object with the current manager's spawn table.
        public void Spawn()
        {
            NetworkObjectId = ++nextId;
            IsSpawned = true;
            table = NetworkManager.Singleton.SpawnManager.SpawnedObjects;
            table[NetworkObjectId] = this;
        }

        public void Despawn(bool destroy = true)
        {
            if (IsSpawned) { table.Remove(NetworkObjectId); }
            IsSpawned = false;
            if (destroy) { Destroy(gameObject); }
        }

        public void ChangeOwnership(ulong newOwnerClientId) => OwnerClientId = newOwnerClientId;

        // Destroying a spawned object despawns it, as on the server.
        void OnDestroy()
        {
            if (IsSpawned) { Despawn(false); }
        }
    }

    public class NetworkBehaviour : MonoBehaviour
    {
        public NetworkObject NetworkObject => GetComponentInParent<NetworkObject>();
        public ulong NetworkObjectId => NetworkObject is NetworkObject o && o != null ? o.NetworkObjectId : 0;
        public ulong OwnerClientId => NetworkObject is NetworkObject o && o != null ? o.OwnerClientId : 0;
        public NetworkManager NetworkManager => NetworkManager.Singleton;
        public bool IsOwner => NetworkManager != null && OwnerClientId == NetworkManager.LocalClientId;
        public bool IsServer => NetworkManager != null && NetworkManager.IsServer;
        public bool IsHost => NetworkManager != null && NetworkManager.IsHost;
    }

    public class NamedMessage
    {
        public string Name;
        public ulong ClientId;
        public byte[] Data;
    }

    public class CustomMessagingManager
    {
        public delegate void HandleNamedMessageDelegate(ulong senderClientId, FastBufferReader messagePayload);

        readonly Dictionary<string, HandleNamedMessageDelegate> handlers = new Dictionary<string, HandleNamedMessageDelegate>();
        public readonly List<NamedMessage> Sent = new List<NamedMessage>();
        public IReadOnlyCollection<string> Handlers => handlers.Keys;

        public void RegisterNamedMessageHandler(string name, HandleNamedMessageDelegate callback) => handlers[name] = callback;

        // Keeps a copy of the bytes written so far; nothing is carried anywhere.
        public void SendNamedMessage(string messageName, ulong clientId, FastBufferWriter messageStream,
            NetworkDelivery networkDelivery = NetworkDelivery.ReliableSequenced)
        {
            Sent.Add(new NamedMessage { Name = messageName, ClientId = clientId, Data = messageStream.ToArray() });
        }

        // Hands a message to this peer's handler, as the network does; false when none is registered.
        public bool Deliver(string name, ulong senderClientId, byte[] data)
        {
            if (!handlers.TryGetValue(name, out var handler)) { return false; }
            using (var reader = new FastBufferReader(data, Allocator.Temp))
            {
                handler(senderClientId, reader);
            }
            return true;
        }
    }

    public class FastBufferWriter : IDisposable
    {
        byte[] buffer;
        int position;
        readonly int maxSize;

        // The buffer grows up to maxSize when that is bigger than size; otherwise its size is fixed.
        public FastBufferWriter(int size, Allocator allocator, int maxSize = -1)
        {
            buffer = new byte[size];
            this.maxSize = Math.Max(size, maxSize);
        }

        public int Length => position;

        public void WriteValueSafe<T>(in T value) where T : unmanaged
        {
            T copy = value;
            Write(MemoryMarshal.AsBytes(MemoryMarshal.CreateSpan(ref copy, 1)));
        }

        // A length prefix (int), then the characters: UTF-16, or UTF-8 bytes when oneByteChars.
        public void WriteValueSafe(string s, bool oneByteChars = false)
        {
            byte[] bytes = oneByteChars ? Encoding.UTF8.GetBytes(s) : Encoding.Unicode.GetBytes(s);
            int length = oneByteChars ? bytes.Length : s.Length;
            WriteValueSafe(in length);
            Write(bytes);
        }

        public byte[] ToArray() => buffer.AsSpan(0, position).ToArray();

        public void Dispose() { }

        void Write(ReadOnlySpan<byte> bytes)
        {
            int end = position + bytes.Length;
            if (end > maxSize) { throw new OverflowException("Writing past the end of the buffer"); }
            if (end > buffer.Length) { Array.Resize(ref buffer, Math.Min(maxSize, Math.Max(end, buffer.Length * 2))); }
            bytes.CopyTo(buffer.AsSpan(position));
            position = end;
        }
    }

    public class FastBufferReader : IDisposable
    {
        readonly byte[] data;
        int position;

        public FastBufferReader(byte[] data, Allocator allocator) => this.data = data;

        public void ReadValueSafe<T>(out T value) where T : unmanaged
        {
            value = default;
            var into = MemoryMarshal.AsBytes(MemoryMarshal.CreateSpan(ref value, 1));
            Take(into.Length).CopyTo(into);
        }

        public void ReadValueSafe(out string s, bool oneByteChars = false)
        {
            ReadValueSafe(out int length);
            var bytes = Take(oneByteChars ? length : 2L * length);
            s = oneByteChars ? Encoding.UTF8.GetString(bytes) : Encoding.Unicode.GetString(bytes);
        }

        public void Dispose() { }

        ReadOnlySpan<byte> Take(long count)
        {
            if (count < 0 || position + count > data.Length) { throw new OverflowException("Reading past the end of the buffer"); }
            var span = data.AsSpan(position, (int)count);
            position += (int)count;
            return span;
        }
    }
}
