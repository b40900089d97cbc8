// Stand-in for Netcode for GameObjects and Unity.Collections: a network manager that starts as host
// or client, named messages that are recorded and printed instead of sent, handed to their handlers
// when the host delivers a peer's message, and byte buffers for their payloads.
using System;
using System.Collections.Generic;
using Unity.Collections;
using UnityEngine;

namespace Unity.Collections
{
    public enum Allocator
    {
        Temp
    }
}

namespace Unity.Netcode
{
    public enum NetworkDelivery
    {
        ReliableSequenced
    }

    public class NetworkManager : MonoBehaviour
    {
        public const ulong ServerClientId = 0;

        public static NetworkManager Singleton { get; private set; }

        public bool IsServer { get; private set; }
        public bool IsClient { get; private set; }
        public bool IsListening { get; private set; }
        public CustomMessagingManager CustomMessagingManager { get; private set; }

        private void Awake()
        {
            Singleton = this;
        }

        public bool StartHost() => StartSession(true);

        public bool StartClient() => StartSession(false);

        public void Shutdown()
        {
            IsServer = false;
            IsClient = false;
            IsListening = false;
            CustomMessagingManager = null;
        }

        private bool StartSession(bool server)
        {
            IsServer = server;
            IsClient = true;
            IsListening = true;
            CustomMessagingManager = new CustomMessagingManager();
            return true;
        }
    }

    /// <summary>
    /// A named message that was sent; Target is null for a message to all.
    /// </summary>
    public sealed record SentMessage(string Name, ulong? Target, byte[] Payload);

    public class CustomMessagingManager
    {
        public delegate void HandleNamedMessageDelegate(ulong senderClientId, FastBufferReader messagePayload);

        private readonly Dictionary<string, HandleNamedMessageDelegate> handlers =
            new Dictionary<string, HandleNamedMessageDelegate>();

        public readonly List<SentMessage> Sent = new List<SentMessage>();

        public void RegisterNamedMessageHandler(string name, HandleNamedMessageDelegate callback)
        {
            handlers[name] = callback;
        }

        public void UnregisterNamedMessageHandler(string name)
        {
            handlers.Remove(name);
        }

        /// <summary>
        /// Records and prints the message instead of sending it to the client, and the delivery
        /// argument is ignored.
        /// </summary>
        public void SendNamedMessage(string messageName, ulong clientId, FastBufferWriter messageStream, NetworkDelivery networkDelivery)
        {
            Record(new SentMessage(messageName, clientId, messageStream.ToArray()));
        }

        /// <summary>
        /// Recorded with a null target; nothing is sent to any client.
        /// </summary>
        public void SendNamedMessageToAll(string messageName, FastBufferWriter messageStream, NetworkDelivery networkDelivery)
        {
            Record(new SentMessage(messageName, null, messageStream.ToArray()));
        }

        /// <summary>
        /// Hands a peer's message to the handler registered under its name, if there is one.
        /// </summary>
        public void ReceiveNamedMessage(string messageName, ulong senderClientId, byte[] payload)
        {
            // This method has no counterpart in Netcode, where the transport hands a peer's
            // message to the registered handler.
            Console.WriteLine("[Netcode] " + messageName + " from client " + senderClientId + ": " + BitConverter.ToString(payload));

            if (handlers.TryGetValue(messageName, out HandleNamedMessageDelegate handler))
            {
                handler(senderClientId, new FastBufferReader(payload, Allocator.Temp));
            }
        }

        private void Record(SentMessage message)
        {
            Sent.Add(message);
            Console.WriteLine(
                "[Netcode] " + message.Name + " to " + (message.Target?.ToString() ?? "all") + ": " +
                BitConverter.ToString(message.Payload));
        }
    }

    public sealed class FastBufferWriter : IDisposable
    {
        private readonly byte[] buffer;
        private int position;

        public FastBufferWriter(int size, Allocator allocator)
        {
            buffer = new byte[size];
        }

        public void WriteValueSafe(ulong value) => Write(BitConverter.GetBytes(value));

        public void WriteValueSafe(int value) => Write(BitConverter.GetBytes(value));

        public byte[] ToArray() => buffer[..position];

        /// <summary>
        /// The buffer is a managed array, so there is nothing to free, unlike Netcode's writer,
        /// which releases its native memory here.
        /// </summary>
        public void Dispose()
        {
        }

        private void Write(byte[] bytes)
        {
            if (position + bytes.Length > buffer.Length) throw new OverflowException("Writing past the end of the buffer.");

            bytes.CopyTo(buffer, position);
            position += bytes.Length;
        }
    }

    public sealed class FastBufferReader
    {
        private readonly byte[] buffer;
        private int position;

        public FastBufferReader(byte[] buffer, Allocator allocator)
        {
            // Reads the given array in place, whereas Netcode's reader copies the bytes into a
            // buffer of its own.
            this.buffer = buffer;
        }

        public void ReadValueSafe(out ulong value) => value = BitConverter.ToUInt64(Read(sizeof(ulong)));

        public void ReadValueSafe(out int value) => value = BitConverter.ToInt32(Read(sizeof(int)));

        private byte[] Read(int length)
        {
            if (position + length > buffer.Length) throw new OverflowException("Reading past the end of the buffer.");

            position += length;
            return buffer[(position - length)..position];
        }
    }
}
