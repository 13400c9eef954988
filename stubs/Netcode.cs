// Stand-in for Unity Netcode: the network manager, named messages and the buffers that carry them.
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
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
        public static NetworkManager Singleton;
        public bool IsListening, IsHost;
        public CustomMessagingManager CustomMessagingManager = new CustomMessagingManager();
        public NetworkSpawnManager SpawnManager = new NetworkSpawnManager();
    }

    public class NetworkSpawnManager
    {
        public readonly Dictionary<ulong, NetworkObject> SpawnedObjects = new Dictionary<ulong, NetworkObject>();
    }

    public class NetworkObject : MonoBehaviour
    {
        public ulong NetworkObjectId;
    }

    public class NetworkBehaviour : MonoBehaviour
    {
        public NetworkObject NetworkObject => GetComponent<NetworkObject>();
        public ulong NetworkObjectId => NetworkObject == null ? 0 : NetworkObject.NetworkObjectId;
    }

    public class CustomMessagingManager
    {
        public delegate void HandleNamedMessageDelegate(ulong senderClientId, FastBufferReader messagePayload);

        private readonly Dictionary<string, HandleNamedMessageDelegate> handlers = new Dictionary<string, HandleNamedMessageDelegate>();
        /// Every named message sent, as the bytes that went out.
        public readonly List<(string Name, byte[] Data)> Sent = new List<(string, byte[])>();

        public void RegisterNamedMessageHandler(string name, HandleNamedMessageDelegate callback) => handlers[name] = callback;

        public void SendNamedMessageToAll(string messageName, FastBufferWriter messageStream, NetworkDelivery networkDelivery)
        {
            Sent.Add((messageName, messageStream.ToArray()));
            Engine.Show($"[red] {messageName} a todos ({messageStream.Length} bytes, {networkDelivery})");
        }

        /// A message arriving at this manager, as a client gets it.
        public void Receive(string name, ulong sender, byte[] data)
        {
            if (handlers.TryGetValue(name, out HandleNamedMessageDelegate handler)) handler(sender, new FastBufferReader(data));
        }
    }

    public class FastBufferWriter : IDisposable
    {
        private readonly MemoryStream stream = new MemoryStream();
        private readonly int maxSize;

        public FastBufferWriter(int size, Unity.Collections.Allocator allocator, int maxSize = -1) => this.maxSize = Math.Max(size, maxSize);

        public int Length => (int)stream.Length;

        public void WriteValueSafe<T>(ref T value) where T : unmanaged =>
            WriteBytesSafe(MemoryMarshal.AsBytes(MemoryMarshal.CreateSpan(ref value, 1)).ToArray());

        public void WriteBytesSafe(byte[] value)
        {
            if (stream.Length + value.Length > maxSize) throw new OverflowException("No caben mas bytes en el buffer.");
            stream.Write(value, 0, value.Length);
        }

        public byte[] ToArray() => stream.ToArray();
        public void Dispose() { }
    }

    public class FastBufferReader
    {
        private readonly byte[] data;
        private int position;

        public FastBufferReader(byte[] data) => this.data = data;

        public void ReadValueSafe<T>(out T value) where T : unmanaged
        {
            value = default;
            Span<byte> bytes = MemoryMarshal.AsBytes(MemoryMarshal.CreateSpan(ref value, 1));
            Take(bytes.Length).CopyTo(bytes);
        }

        public void ReadBytesSafe(ref byte[] value, int bytesToRead, int offset = 0) => Take(bytesToRead).CopyTo(value.AsSpan(offset));

        private Span<byte> Take(int count)
        {
            if (position + count > data.Length) throw new OverflowException("Se lee mas alla del mensaje.");
            position += count;
            return data.AsSpan(position - count, count);
        }
    }
}
