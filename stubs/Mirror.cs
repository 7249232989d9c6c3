// Stand-in for Mirror networking: every message is written to bytes through Writer<T> and read back
// through Reader<T> before a handler gets it. Host mode pairs a local connection (id 0) with the
// client's; what is sent to a remote peer, or by a client that is not the host, is kept as bytes.
using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine;

namespace Mirror
{
    public interface NetworkMessage { }
    public static class Writer<T> { public static Action<NetworkWriter, T> write; }
    public static class Reader<T> { public static Func<NetworkReader, T> read; }
    public sealed class NetworkWriter : MemoryStream
    {
        public void WriteUShort(ushort value) => Write(BitConverter.GetBytes(value));
        public void WriteBytes(byte[] buffer, int offset, int count) => Write(buffer, offset, count);
    }
    public sealed class NetworkReader(byte[] data) : BinaryReader(new MemoryStream(data))
    {
        public ushort ReadUShort() => ReadUInt16();
        public byte[] ReadBytes(byte[] bytes, int count) => Read(bytes, 0, count) == count ? bytes : throw new EndOfStreamException();
    }
    public static class NetworkMessages
    {
        public static byte[] Pack<T>(T message) { var writer = new NetworkWriter(); Writer<T>.write(writer, message); return writer.ToArray(); }
        public static T Unpack<T>(byte[] bytes) => Reader<T>.read(new NetworkReader(bytes));
        internal static T Copy<T>(T message) => Unpack<T>(Pack(message));
    }
    public sealed class NetworkIdentity : MonoBehaviour { }
    public class NetworkConnectionToClient(int networkConnectionId, string clientAddress)
    {
        public readonly List<byte[]> sent = new();
        public bool isAuthenticated, isReady;
        public NetworkIdentity identity;
        public int connectionId => networkConnectionId;
        public string address => clientAddress;
        public virtual void Send<T>(T message) => sent.Add(NetworkMessages.Pack(message));
    }
    public sealed class LocalConnectionToClient() : NetworkConnectionToClient(0, "localhost")
    {
        /// <summary>
        /// Hands the message to the local client at once, where Mirror's host mode queues it for
        /// the client's next update.
        /// </summary>
        public override void Send<T>(T message) => NetworkClient.Receive(message);
    }
    public sealed class NetworkConnectionToServer { public readonly List<byte[]> sent = new(); }
    public static class NetworkServer
    {
        private static readonly Dictionary<Type, Delegate> handlers = new();
        public static bool active;
        public static Dictionary<int, NetworkConnectionToClient> connections { get; } = new();
        /// <summary>
        /// requireAuthentication is ignored here, so messages from unauthenticated connections
        /// still reach the handler; Mirror refuses them when it is true.
        /// </summary>
        public static void ReplaceHandler<T>(Action<NetworkConnectionToClient, T> handler, bool requireAuthentication = true) => handlers[typeof(T)] = handler;
        public static void UnregisterHandler<T>() => handlers.Remove(typeof(T));
        public static void Receive<T>(NetworkConnectionToClient connection, T message)
        {
            if (handlers.TryGetValue(typeof(T), out var handler)) ((Action<NetworkConnectionToClient, T>)handler)(connection, NetworkMessages.Copy(message));
        }
        internal static void Listen() { handlers.Clear(); active = true; connections[0] = new LocalConnectionToClient { isAuthenticated = true, isReady = true }; }
        internal static void Shutdown() { active = false; connections.Clear(); }
    }
    public static class NetworkClient
    {
        private static readonly Dictionary<Type, Delegate> handlers = new();
        public static bool isConnected, ready, activeHost;
        public static NetworkIdentity localPlayer;
        public static NetworkConnectionToServer connection;
        /// <summary>
        /// requireAuthentication is ignored here, as on the server.
        /// </summary>
        public static void ReplaceHandler<T>(Action<T> handler, bool requireAuthentication = true) => handlers[typeof(T)] = handler;
        public static void UnregisterHandler<T>() => handlers.Remove(typeof(T));
        public static void Send<T>(T message)
        {
            if (activeHost) NetworkServer.Receive(NetworkServer.connections[0], message);
            else connection.sent.Add(NetworkMessages.Pack(message));
        }
        public static void Receive<T>(T message)
        {
            if (handlers.TryGetValue(typeof(T), out var handler)) ((Action<T>)handler)(NetworkMessages.Copy(message));
        }
        internal static void Connect(bool host) { handlers.Clear(); activeHost = host; connection = new(); isConnected = true; }
        internal static void Ready() { ready = true; localPlayer = new GameObject("Player").AddComponent<NetworkIdentity>(); }
        internal static void Disconnect() { isConnected = ready = activeHost = false; localPlayer = null; connection = null; }
    }
    public class NetworkManager : MonoBehaviour
    {
        public void StartHost() { NetworkServer.Listen(); OnStartServer(); Connect(true); }
        public void StartClient() => Connect(false);
        private void Connect(bool host) { NetworkClient.Connect(host); OnClientConnect(); }
        public void StopHost()
        {
            if (NetworkServer.active) { NetworkServer.Shutdown(); OnStopServer(); }
            NetworkClient.Disconnect();
            OnStopClient();
        }
        public virtual void OnStartServer() { }
        public virtual void OnClientConnect() => NetworkClient.Ready();
        public virtual void OnStopServer() { }
        public virtual void OnStopClient() { }
    }
}
