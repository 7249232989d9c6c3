/*
 * Relays chat between players over Mirror using one message type, ChatWireV2, with its own
 * length-limited reader and writer. A client sends a hello (Kind 1) carrying the version only when
 * the host runs the same version, either as the local host or according to the lobby owner's Steam
 * member data, which Tick also publishes for this player. The server records the connection as a
 * peer and acknowledges with Kind 2, which sets HostReady. Chat sent as Kind 3 is checked and rate
 * limited, then relayed as Kind 4 with a sender name to every registered peer, sender included,
 * and clients pass it to the receive callback.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using UnityEngine;
using UnityEngine.SceneManagement;
using Steamworks;
using Mirror;
using HarmonyLib;

namespace GWYF.TextChat;

internal sealed class NetworkChat
{
    private const string Version = "2";
    private const string CapabilityKey = "gwyf.textchat.protocol";
    private static readonly UTF8Encoding Utf8 = new(false, true);
    /// <summary>
    /// Holds the peers that completed the hello, keyed by connection ID. The stored connection is
    /// compared on use so that a reused ID is not accepted.
    /// </summary>
    private readonly Dictionary<int, NetworkConnectionToClient> peers = new();
    /// <summary>
    /// Holds the unscaled time of each peer's last relayed message, used for the 0.65 second limit.
    /// </summary>
    private readonly Dictionary<int, float> lastSend = new();
    private readonly Action<string, string> receive;
    private NetworkConnectionToServer clientConnection;
    private bool serverWasActive;
    private float nextHello;
    private float nextMetadata;
    private CSteamID advertisedLobby;
    private LobbySettings lobby;

    internal bool HostReady { get; private set; }
    internal NetworkChat(Action<string, string> receive)
    {
        this.receive = receive;
        // Mirror serializes ChatWireV2 through these static delegates, so they are set before any
        // message is sent or read.
        Writer<ChatWireV2>.write = Write;
        Reader<ChatWireV2>.read = Read;
        RegisterServer();
        RegisterClient();
    }

    internal static bool IsPlayScene(string scene) => scene is "HomeScene" or "CasinoScene" or "LoseStateScene" or "WinStateScene" or "SummaryScene" or "GameTest";
    internal static bool InSession => NetworkClient.isConnected && NetworkClient.ready && NetworkClient.localPlayer != null && IsPlayScene(SceneManager.GetActiveScene().name);

    internal void RegisterServer() => NetworkServer.ReplaceHandler<ChatWireV2>(OnServerMessage, true);
    internal void RegisterClient() => NetworkClient.ReplaceHandler<ChatWireV2>(OnClientMessage, true);
    internal void ResetServer() { peers.Clear(); lastSend.Clear(); }
    internal void ResetClient() { clientConnection = null; HostReady = false; nextHello = 0f; }

    internal void Tick()
    {
        // Server state is cleared once, when the server goes from active to inactive.
        if (!NetworkServer.active && serverWasActive) ResetServer();
        serverWasActive = NetworkServer.active;
        // A new or dropped client connection restarts the handshake, so HostReady never carries
        // over to another connection.
        if (clientConnection != NetworkClient.connection) { ResetClient(); clientConnection = NetworkClient.connection; }
        if (!NetworkClient.isConnected) HostReady = false;
        // Once a second, publishes the version under CapabilityKey on the current lobby and blanks
        // it on a lobby this player has left.
        if (SteamManager.Initialized && Time.unscaledTime >= nextMetadata)
        {
            nextMetadata = Time.unscaledTime + 1f;
            if (lobby == null) lobby = Resources.Load<LobbySettings>("LobbySettings");
            var current = lobby != null ? lobby.steamLobbyID : CSteamID.Nil;
            if (current != advertisedLobby)
            {
                if (advertisedLobby != CSteamID.Nil) SteamMatchmaking.SetLobbyMemberData(advertisedLobby, CapabilityKey, "");
                advertisedLobby = current;
            }
            if (current != CSteamID.Nil) SteamMatchmaking.SetLobbyMemberData(current, CapabilityKey, Version);
        }
        bool hostCapable = NetworkClient.activeHost;
        // A host that is also a client always counts as capable, while a remote client checks what
        // the lobby owner has published.
        if (!hostCapable && SteamManager.Initialized && advertisedLobby != CSteamID.Nil) hostCapable = SteamMatchmaking.GetLobbyMemberData(advertisedLobby, SteamMatchmaking.GetLobbyOwner(advertisedLobby), CapabilityKey) == Version;
        // The hello repeats every two seconds until the acknowledgement arrives.
        if (!HostReady && NetworkClient.isConnected && NetworkClient.ready && hostCapable && Time.unscaledTime >= nextHello)
        {
            nextHello = Time.unscaledTime + 2f;
            // Hello is intentionally in the already-established Mirror connection stream.
            NetworkClient.Send(new ChatWireV2 { Kind = 1, Name = Version });
        }
    }
    internal bool Send(string text)
    {
        // Returns false without sending outside a play-scene session or before the host has
        // acknowledged. Encode cleans and limits the text.
        if (!InSession || !HostReady) return false;
        NetworkClient.Send(new ChatWireV2 { Kind = 3, Body = ChatProtocol.Encode(text) });
        return true;
    }
    private void OnServerMessage(NetworkConnectionToClient connection, ChatWireV2 message)
    {
        if (!connection.isAuthenticated || !connection.isReady) return;
        if (message.Kind == 1 && message.Name == Version) { peers[connection.connectionId] = connection; connection.Send(new ChatWireV2 { Kind = 2, Name = Version }); return; }
        // Chat is accepted only in a play scene and only from a registered connection that is the
        // same object as the sender.
        if (message.Kind != 3 || !IsPlayScene(SceneManager.GetActiveScene().name) || !peers.TryGetValue(connection.connectionId, out NetworkConnectionToClient registered) || registered != connection) return;
        if (!ChatProtocol.TryDecode(message.Body, message.Body?.Length ?? 0, out string text)) return;
        // A message that arrives within 0.65 seconds of the previous relayed one from that
        // connection is dropped, not queued. Failed decodes do not reset the timer.
        if (lastSend.TryGetValue(connection.connectionId, out float last) && Time.unscaledTime - last < 0.65f) return;
        lastSend[connection.connectionId] = Time.unscaledTime;
        var outgoing = new ChatWireV2 { Kind = 4, Name = SenderName(connection), Body = ChatProtocol.Encode(text) };
        // Iterates over a copy so that stale peers, whose ID is gone or now maps to another
        // connection, can be removed during the loop.
        foreach (var peer in new List<KeyValuePair<int, NetworkConnectionToClient>>(peers))
        {
            if (!NetworkServer.connections.TryGetValue(peer.Key, out NetworkConnectionToClient current) || current != peer.Value)
            { peers.Remove(peer.Key); lastSend.Remove(peer.Key); }
            else if (current.isAuthenticated && current.isReady) current.Send(outgoing);
        }
    }
    private void OnClientMessage(ChatWireV2 message)
    {
        if (message.Kind == 2 && message.Name == Version) { HostReady = true; return; }
        // The sender name is cleaned to 48 characters again on receipt.
        if (message.Kind == 4 && HostReady && InSession && ChatProtocol.TryDecode(message.Body, message.Body?.Length ?? 0, out string text)) receive(ChatProtocol.Clean(message.Name, 48), text);
    }
    private static string SenderName(NetworkConnectionToClient connection)
    {
        // Looks for a Steam ID in three places in turn: the host's own account, a numeric
        // connection address, then the player's SteamIdComponent. If one is found, the cleaned
        // persona name is used; otherwise the name is "Player" plus the connection ID.
        ulong id = connection is LocalConnectionToClient && SteamManager.Initialized ? SteamUser.GetSteamID().m_SteamID : 0ul;
        if (id == 0) ulong.TryParse(connection.address, out id);
        if (id == 0 && connection.identity != null) { var stamp = connection.identity.GetComponentInChildren<SteamIdComponent>(); if (stamp != null) id = stamp.SteamId; }
        if (id != 0 && SteamManager.Initialized) { string steamName = ChatProtocol.Clean(SteamFriends.GetFriendPersonaName(new CSteamID(id)), 48); if (steamName.Length > 0) return steamName; }
        return "Player " + connection.connectionId;
    }
    private static void Write(NetworkWriter writer, ChatWireV2 value)
    {
        writer.WriteByte(value.Kind);
        // Forty-eight UTF-16 units encode to at most 144 UTF-8 bytes, within the 192-byte block
        // limit.
        byte[] name = Utf8.GetBytes(ChatProtocol.Clean(value.Name, 48));
        WriteBlock(writer, name, 192);
        WriteBlock(writer, value.Body ?? Array.Empty<byte>(), ChatProtocol.MaxPacketBytes);
    }
    /// <summary>
    /// Writes a ushort length prefix followed by the bytes. Oversized data throws instead of being
    /// truncated.
    /// </summary>
    private static void WriteBlock(NetworkWriter writer, byte[] bytes, int maximum)
    {
        if (bytes.Length > maximum) throw new InvalidDataException("Chat packet exceeds limit.");
        writer.WriteUShort((ushort)bytes.Length);
        writer.WriteBytes(bytes, 0, bytes.Length);
    }
    private static byte[] ReadBlock(NetworkReader reader, int maximum)
    {
        int length = reader.ReadUShort();
        if (length > maximum) throw new InvalidDataException("Chat packet exceeds limit.");
        return reader.ReadBytes(new byte[length], length);
    }
    /// <summary>
    /// The name is decoded with strict UTF-8, so invalid name bytes throw while the message is
    /// read.
    /// </summary>
    private static ChatWireV2 Read(NetworkReader reader) => new() { Kind = reader.ReadByte(), Name = Utf8.GetString(ReadBlock(reader, 192)), Body = ReadBlock(reader, ChatProtocol.MaxPacketBytes) };
    internal void Dispose()
    {
        NetworkServer.UnregisterHandler<ChatWireV2>();
        NetworkClient.UnregisterHandler<ChatWireV2>();
        // Blanks the published capability so other players no longer see this player as chat
        // capable.
        if (SteamManager.Initialized && advertisedLobby != CSteamID.Nil) SteamMatchmaking.SetLobbyMemberData(advertisedLobby, CapabilityKey, "");
        ResetServer(); ResetClient();
    }
}
/// <summary>
/// The one chat message: Kind as above, Name the version or the sender, Body a ChatProtocol packet.
/// </summary>
internal struct ChatWireV2 : NetworkMessage { public byte Kind; public string Name; public byte[] Body; }
/// <summary>
/// Runs before the manager's server start so the chat handler is in place for the new server. The
/// next patch does the same when a client connects.
/// </summary>
[HarmonyPatch(typeof(CustomNetworkManager), nameof(CustomNetworkManager.OnStartServer))] static class RegisterChatServer { static void Prefix() => Plugin.Instance?.Chat?.RegisterServer(); }
[HarmonyPatch(typeof(CustomNetworkManager), nameof(CustomNetworkManager.OnClientConnect))] static class RegisterChatClient { static void Prefix() => Plugin.Instance?.Chat?.RegisterClient(); }
/// <summary>
/// After the server or client stops, the matching peer or handshake state is cleared.
/// </summary>
[HarmonyPatch(typeof(CustomNetworkManager), nameof(CustomNetworkManager.OnStopServer))] static class StopChatServer { static void Postfix() => Plugin.Instance?.Chat?.ResetServer(); }
[HarmonyPatch(typeof(CustomNetworkManager), nameof(CustomNetworkManager.OnStopClient))] static class StopChatClient { static void Postfix() => Plugin.Instance?.Chat?.ResetClient(); }
