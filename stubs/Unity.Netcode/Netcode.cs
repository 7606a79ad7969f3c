// Stand-in for Unity Netcode for GameObjects (Unity.Netcode, Unity.Collections): one NetworkManager per machine,
// named messages that the launcher carries between machines, spawned network objects with ids, and fixed-capacity
// buffers that throw when written past their capacity or read past their end.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using Unity.Collections;
using UnityEngine;

namespace Unity.Collections
{
    public enum Allocator { Temp }
}

namespace Unity.Netcode
{
    public enum NetworkDelivery { ReliableSequenced }

    public sealed class NetworkClient { }

    public sealed class NetworkManager
    {
        public static NetworkManager Singleton { get; internal set; }
        public const ulong ServerClientId = 0;
        public bool IsListening { get; internal set; }
        public ulong LocalClientId { get; internal set; }
        public bool IsServer => LocalClientId == ServerClientId;
        public bool IsConnectedClient => IsListening && ConnectedClients.ContainsKey(LocalClientId);
        public Dictionary<ulong, NetworkClient> ConnectedClients { get; } = [];
        public IReadOnlyList<ulong> ConnectedClientsIds => [.. ConnectedClients.Keys];
        public CustomMessagingManager CustomMessagingManager { get; } = new();
        public NetworkSpawnManager SpawnManager { get; } = new();
        public event Action<ulong> OnClientDisconnectCallback;
        internal void Disconnected(ulong client) => OnClientDisconnectCallback?.Invoke(client);
    }

    public sealed class NetworkSpawnManager
    {
        internal ulong lastId;
        public Dictionary<ulong, NetworkObject> SpawnedObjects { get; } = [];
    }

    public sealed class CustomMessagingManager
    {
        public delegate void HandleNamedMessageDelegate(ulong senderClientId, FastBufferReader messagePayload);
        internal readonly Dictionary<string, HandleNamedMessageDelegate> handlers = [];
        public void RegisterNamedMessageHandler(string name, HandleNamedMessageDelegate callback) => handlers[name] = callback;
        public void UnregisterNamedMessageHandler(string name) => handlers.Remove(name);
        public void SendNamedMessage(string name, ulong clientId, FastBufferWriter messageStream, NetworkDelivery networkDelivery = NetworkDelivery.ReliableSequenced) => Machine.Send(name, clientId, messageStream.ToArray());
    }

    public sealed class NetworkObject : Component
    {
        public ulong NetworkObjectId { get; private set; }
        public bool IsSpawned { get; private set; }
        public ulong OwnerClientId { get; internal set; }
        public void Spawn()
        {
            // Any machine may spawn here, and ids only count up on that machine. In Netcode only
            // the server spawns (a client gets an exception), and every client learns the same id.
            var spawner = NetworkManager.Singleton.SpawnManager;
            NetworkObjectId = ++spawner.lastId; IsSpawned = true;
            spawner.SpawnedObjects[NetworkObjectId] = this;
        }
    }

    public class NetworkBehaviour : MonoBehaviour
    {
        public NetworkObject NetworkObject => GetComponent<NetworkObject>();
        public ulong NetworkObjectId => NetworkObject.NetworkObjectId;
        public bool IsSpawned => NetworkObject?.IsSpawned == true;
        public ulong OwnerClientId => NetworkObject.OwnerClientId;
        public bool IsOwner => IsSpawned && NetworkManager.Singleton?.LocalClientId == OwnerClientId;
    }

    public sealed class FastBufferWriter : IDisposable
    {
        private readonly byte[] buffer;
        private int length;
        public FastBufferWriter(int size, Allocator allocator) => buffer = new byte[size];
        private Span<byte> Take(int count)
        {
            if (length + count > buffer.Length) throw new OverflowException($"Writing {count} bytes past the capacity of {buffer.Length}.");
            length += count;
            return buffer.AsSpan(length - count, count);
        }
        public void WriteValueSafe<T>(in T value) where T : unmanaged => MemoryMarshal.Write(Take(Unsafe.SizeOf<T>()), in value);
        public void WriteBytesSafe(byte[] value) => value.CopyTo(Take(value.Length));
        public byte[] ToArray() => buffer.AsSpan(0, length).ToArray();
        public void Dispose() { }
    }

    public sealed class FastBufferReader
    {
        private readonly byte[] data;
        public int Position { get; private set; }
        public int Length => data.Length;
        internal FastBufferReader(byte[] data) => this.data = data;
        public bool TryBeginRead(int bytes) => Position + bytes <= data.Length;
        private ReadOnlySpan<byte> Take(int count)
        {
            if (Position + count > data.Length) throw new OverflowException($"Reading {count} bytes past the end of {data.Length}.");
            Position += count;
            return data.AsSpan(Position - count, count);
        }
        public void ReadValueSafe<T>(out T value) where T : unmanaged => value = MemoryMarshal.Read<T>(Take(Unsafe.SizeOf<T>()));
        public void ReadBytesSafe(ref byte[] value, int bytesToRead) => Take(bytesToRead).CopyTo(value);
    }
}
