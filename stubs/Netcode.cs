// Stand-in for Unity Netcode for GameObjects (Unity.Netcode, with Unity.Collections.Allocator): one side of a game
// (a host or a client) per NetworkManager. A named message is kept as bytes in the sender's Sent list; whoever plays
// the wire hands it to the other side's CustomMessagingManager.Receive, which calls the handler registered there
// under that name. No side runs another's handler.
using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine;

namespace Unity.Collections
{
    public enum Allocator { Temp }
}

namespace Unity.Netcode
{
    public enum NetworkDelivery { Reliable }

    public class NetworkManager
    {
        public const ulong ServerClientId = 0;
        public static NetworkManager Singleton;
        public bool IsServer, IsListening;
        public List<ulong> ConnectedClientsIds = new();
        public NetworkSpawnManager SpawnManager = new();
        public CustomMessagingManager CustomMessagingManager = new();
    }

    public class NetworkSpawnManager
    {
        public Dictionary<ulong, NetworkObject> SpawnedObjects = new();
    }

    public class NetworkObject : MonoBehaviour
    {
        public ulong NetworkObjectId;
        public bool IsSpawned;

        // Spawns the object on the side of NetworkManager.Singleton under its id.
        public void Spawn()
        {
            IsSpawned = true;
            NetworkManager.Singleton.SpawnManager.SpawnedObjects[NetworkObjectId] = this;
        }
    }

    public class NetworkBehaviour : MonoBehaviour
    {
        public NetworkObject NetworkObject => GetComponent<NetworkObject>();
        public ulong NetworkObjectId => NetworkObject != null ? NetworkObject.NetworkObjectId : 0;
        // A listening server here is always a host.
        public bool IsServer => NetworkManager.Singleton != null && NetworkManager.Singleton.IsServer;
        public bool IsHost => IsServer;
    }

    public class CustomMessagingManager
    {
        public delegate void HandleNamedMessageDelegate(ulong senderClientId, FastBufferReader messagePayload);

        private readonly Dictionary<string, HandleNamedMessageDelegate> _handlers = new();
        public readonly List<(string Name, ulong Target, byte[] Bytes)> Sent = new();

        public void RegisterNamedMessageHandler(string name, HandleNamedMessageDelegate callback) => _handlers[name] = callback;

        public void SendNamedMessage(string messageName, IReadOnlyList<ulong> clientIds, FastBufferWriter messageStream,
            NetworkDelivery networkDelivery)
        {
            foreach (var id in clientIds) Sent.Add((messageName, id, messageStream.ToArray()));
        }

        public void Receive(string messageName, ulong senderClientId, byte[] bytes)
        {
            if (_handlers.TryGetValue(messageName, out var handler)) handler(senderClientId, new FastBufferReader(bytes));
        }
    }

    public sealed class FastBufferWriter : IDisposable
    {
        private readonly MemoryStream _stream = new();
        private readonly BinaryWriter _writer;
        private readonly int _capacity;

        public FastBufferWriter(int size, Collections.Allocator allocator, int maxSize = -1)
        {
            _writer = new BinaryWriter(_stream);
            _capacity = Math.Max(size, maxSize);
        }

        // Safe: a write past the buffer's capacity throws rather than overruns.
        private BinaryWriter Room(int bytes)
        {
            if (_stream.Length + bytes > _capacity) throw new OverflowException("Writing past the end of the buffer");
            return _writer;
        }

        public void WriteValueSafe(ulong value) => Room(8).Write(value);
        public void WriteValueSafe(float value) => Room(4).Write(value);

        public void WriteValueSafe(in Vector3 value)
        {
            Room(12).Write(value.x);
            _writer.Write(value.y);
            _writer.Write(value.z);
        }

        public byte[] ToArray() => _stream.ToArray();
        public void Dispose() => _writer.Dispose();
    }

    public sealed class FastBufferReader
    {
        private readonly BinaryReader _reader;
        public FastBufferReader(byte[] bytes) => _reader = new BinaryReader(new MemoryStream(bytes));
        public void ReadValueSafe(out ulong value) => value = _reader.ReadUInt64();
        public void ReadValueSafe(out float value) => value = _reader.ReadSingle();
        public void ReadValueSafe(out Vector3 value) =>
            value = new Vector3(_reader.ReadSingle(), _reader.ReadSingle(), _reader.ReadSingle());
    }
}
