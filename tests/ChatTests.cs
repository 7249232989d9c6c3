/*
 * Runs xUnit tests of the chat against the stubs. Each World test starts a hosted lobby through
 * Game.Start, then types keys or feeds ChatWireV2 messages to the Mirror server and client, and
 * checks the parsed log or the bytes each connection queued. ProtocolTests call ChatProtocol and
 * the wire's writer and reader directly, and run the console start end to end. Parallel runs are
 * off because every stub keeps its state in static fields.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using GWYF.TextChat;
using Mirror;
using Steamworks;
using TMPro;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.SceneManagement;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace GWYF.TextChat.Tests;

public class ProtocolTests
{
    [Fact]
    public void CleanAndTryDecodeKeepTextAndRefuseBadPackets()
    {
        Assert.Equal(new string('x', 256), ChatProtocol.Clean(new string('x', 300)));
        // With a limit of 2, x plus the emoji's two UTF-16 halves would make 3, so the emoji is
        // dropped whole rather than split.
        Assert.Equal("x", ChatProtocol.Clean("x\U0001F600", 2));
        byte[] packet = ChatProtocol.Encode(" a\u202Eb\u0007 안\u2066\u2028 ");
        Assert.True(ChatProtocol.TryDecode(packet, packet.Length, out string text));
        // The round trip drops the U+202E and U+2066 direction marks, the bell and the line
        // separator, and it trims the outer spaces while keeping the inner one.
        Assert.Equal("ab 안", text);
        // Forged keeps the packet's first 16 bytes, appends tail and pads with zeros up to length;
        // each of these cases is refused, and so is the packet without its first byte.
        byte[] Forged(int length, params byte[] tail) { var bytes = new byte[length]; packet[..16].Concat(tail).ToArray().CopyTo(bytes, 0); return bytes; }
        foreach (var bad in new[] { Forged(16), Forged(2049, 65), Forged(17, 0xFF), Forged(17, 7), packet[1..] })
            Assert.False(ChatProtocol.TryDecode(bad, bad.Length, out _));
        Assert.False(ChatProtocol.TryDecode(packet, packet.Length + 1, out _));
    }

    [Fact]
    public void TheWireRoundTripsThroughTheChatsWriterAndReaderWithinItsLimits()
    {
        var chat = new NetworkChat((_, _) => { });
        var copy = NetworkMessages.Unpack<ChatWireV2>(NetworkMessages.Pack(new ChatWireV2 { Kind = 4, Name = new string('가', 60), Body = [1, 2] }));
        Assert.Equal((4, new string('가', 48), 2), (copy.Kind, copy.Name, copy.Body[1]));
        Assert.Throws<InvalidDataException>(() => NetworkMessages.Pack(new ChatWireV2 { Body = new byte[2049] }));
        Assert.Throws<InvalidDataException>(() => NetworkMessages.Unpack<ChatWireV2>([4, 193, 0]));
        chat.Dispose();
    }

    [Fact]
    public void TheStartPrintsEachTypedLineAsTheChatShowsIt()
    {
        var output = new StringWriter();
        Console.SetIn(new StringReader("hello\nsecond line\n"));
        Console.SetOut(output);
        Game.Main(["Ana"]);
        Assert.Equal("Ana: hello\nAna: second line\n", output.ToString());
    }
}

// Each test runs in the start's world: Ana hosts in HomeScene with the plug-in loaded.
public abstract class World : IDisposable
{
    protected readonly Plugin Plugin = Game.Start("Ana");
    protected static Keyboard Keys => Keyboard.current;
    protected string Shown => Plugin.Log.GetParsedText();
    protected static void Press(char key, int frames) { Keys.Type(key); Game.Frames(frames); }
    public void Dispose() => Game.Stop();
}

public class HostChatTests : World
{
    [Fact]
    public void TypedLinesShowInTurnInTheThemeEditedAndCleanedAndEmptyOrEscapedOnesSendNothing()
    {
        Game.Type("안녕 <b>you</b>");
        Game.Type("");
        Game.Type("abc\x1b");
        Game.Type("abd\bc\t\u202E!");
        Game.Type(new string('x', 300));
        // Tags stay as typed, and the empty line and the line ending in Escape add nothing. In the
        // fourth line Backspace removes d, and the tab and U+202E are dropped, leaving abc!. The
        // 300 x are cut to 256.
        Assert.Equal("Ana: 안녕 <b>you</b>\nAna: abc!\nAna: " + new string('x', 256), Shown);
        Assert.StartsWith("<color=#FFDB52>", Plugin.Log.text);
        Assert.Equal((GameChatTheme.Paper, Game.HudFont), (Plugin.Log.color, Plugin.Log.font));
    }

    [Fact]
    public void TheChatShowsOnlyInPlayScenesWithALocalPlayer()
    {
        SceneManager.LoadScene("MainMenu");
        Game.Type("hidden");
        Assert.False(Plugin.Canvas.enabled || Plugin.IsTyping);
        SceneManager.LoadScene("CasinoScene");
        // One frame in CasinoScene is enough for Update to show the canvas again, and one frame
        // after StopHost is enough to hide it.
        Game.Frames(1);
        Assert.True(Plugin.Canvas.enabled);
        Game.Network.StopHost();
        Game.Frames(1);
        Assert.False(Plugin.Canvas.enabled);
    }

    [Fact]
    public void FindFontPrefersHangulSkipsTheChatAndFallsBackToTheDefault()
    {
        var common = new TMP_FontAsset();
        for (int i = 0; i < 3; i++) new GameObject("Label").AddComponent<TextMeshProUGUI>().font = common;
        foreach (var own in new[] { Plugin.Log, Plugin.Field.textComponent }) (own.font, own.text) = (common, "채팅");
        // Three labels sharing one font, and the chat's own Hangul texts, lose to the HUD's Hangul
        // text.
        Assert.Same(Game.HudFont, GameChatTheme.FindFont());
        foreach (var text in Resources.FindObjectsOfTypeAll<TextMeshProUGUI>()) text.font = null;
        Assert.Same(TMP_Settings.defaultFontAsset, GameChatTheme.FindFont());
    }

    [Fact]
    public void EnterWaitsForCompositionAndCommittedTextButNotPastASecondAndNotInTheOpeningFrames()
    {
        Press('\n', 1);
        Press('\n', 60);
        Keys.Compose("한");
        Press('\n', 70);
        Keys.Compose("");
        Press('한', 60);
        // The field is still open and nothing is logged. So neither the Enter one frame after
        // opening nor the Enter pressed during the 한 composition, 70 frames before 한 was
        // committed, submitted anything.
        Assert.True(Plugin.IsTyping);
        Assert.Equal("", Plugin.Log.text);
        Keys.Compose("국");
        Press('\n', 3);
        Assert.Equal("한국", Plugin.Field.textComponent.text);
        Keys.Compose("");
        Press('국', 60);
        // This Enter came during the 국 composition and takes effect once 국 is committed.
        Assert.Equal("Ana: 한국", Shown);
    }
}

public class PeerTests : World
{
    private const string Key = "gwyf.textchat.protocol";

    public PeerTests() => SteamFriends.Names[new(2)] = "Bo";

    private static NetworkConnectionToClient Join(int id, string address = "2", bool hello = true)
    {
        var peer = NetworkServer.connections[id] = new NetworkConnectionToClient(id, address) { isAuthenticated = true, isReady = true };
        if (hello) Hello(peer);
        return peer;
    }

    private static void Hello(NetworkConnectionToClient peer) => NetworkServer.Receive(peer, new ChatWireV2 { Kind = 1, Name = "2" });
    private static void Say(NetworkConnectionToClient peer, string text) => NetworkServer.Receive(peer, new ChatWireV2 { Kind = 3, Body = ChatProtocol.Encode(text) });
    private static ChatWireV2[] Sent(List<byte[]> bytes) => bytes.Select(NetworkMessages.Unpack<ChatWireV2>).ToArray();

    [Fact]
    public void PeersSayHelloAndReachEveryoneUnderTheirSteamNameStampOrId()
    {
        var bo = Join(7);
        Assert.Equal(2, Sent(bo.sent)[0].Kind);
        Say(bo, "hi");
        var stamped = Join(8, "relay");
        stamped.identity = new GameObject("Player").AddComponent<NetworkIdentity>();
        stamped.identity.gameObject.AddComponent<SteamIdComponent>().SteamId = 2;
        Say(stamped, "a");
        Say(Join(9, "relay"), "b");
        Game.Type("yo");
        // Bo is named from the address 2, the stamped relay from its SteamIdComponent, and the
        // unstamped relay as Player plus its connection id.
        Assert.Equal("Bo: hi\nBo: a\nPlayer 9: b\nAna: yo", Shown);
        // Bo's queue holds the reply to its hello, whose name is 2, and then every line, Bo's own
        // included.
        Assert.Equal(["2", "Bo", "Bo", "Player 9", "Ana"], Sent(bo.sent).Select(m => m.Name));
    }

    [Fact]
    public void TheHostRefusesWhatItsRulesForbidAndDropsPeersThatLeft()
    {
        var bo = Join(7);
        Say(bo, "one");
        Say(bo, "too soon");
        Game.Frames(30);
        Say(bo, "still too soon");
        Game.Frames(12);
        // A second line is refused 30 frames after the first and accepted 42 frames after it.
        Say(bo, "two");
        SceneManager.LoadScene("MainMenu");
        // Refused outside a play scene, and refused again from id 8, whose only hello came there.
        Say(Join(8), "outside play");
        SceneManager.LoadScene("HomeScene");
        Say(Join(8, hello: false), "reused id, no hello");
        var unready = Join(9);
        var stranger = Join(10);
        (unready.isReady, stranger.isAuthenticated) = (false, false);
        Say(unready, "not ready");
        Say(stranger, "not authenticated");
        NetworkServer.Receive(Join(11), new ChatWireV2 { Kind = 3, Body = [1, 2, 3] });
        NetworkServer.connections.Remove(7);
        Game.Type("bo left");
        NetworkServer.connections[7] = bo;
        // Bo was missing when Ana spoke, so the host dropped it and ignores it after it comes
        // back.
        Say(bo, "dropped");
        Assert.Equal("Bo: one\nBo: two\nAna: bo left", Shown);
    }

    [Fact]
    public void RestartingTheHostRegistersTheChatAgainAndForgetsItsPeers()
    {
        var bo = Join(7);
        Game.Network.StopHost();
        Game.Network.StartHost();
        NetworkServer.connections[7] = bo;
        // Restarting forgot Bo's hello, so this line is refused, and Ana's next line is not sent
        // to Bo.
        Say(bo, "forgotten");
        Game.Frames(3);
        Game.Type("back");
        Hello(bo);
        Say(bo, "hello again");
        Assert.Equal("Ana: back\nBo: hello again", Shown);
        Assert.Single(Sent(bo.sent), m => m.Kind == 4);
    }

    [Fact]
    public void AClientSaysHelloToAChatCapableOwnerUntilAnsweredAndAdvertisesItsLobby()
    {
        string Data(CSteamID lobby, CSteamID user) => SteamMatchmaking.GetLobbyMemberData(lobby, user, Key);
        CSteamID owner = new(3), next = new(4), me = SteamUser.GetSteamID();
        Game.Network.StopHost();
        SteamMatchmaking.Owners[Game.Lobby] = owner;
        Game.Network.StartClient();
        Game.Frames(60);
        Assert.Empty(NetworkClient.connection.sent);
        SteamMatchmaking.MemberData[(Game.Lobby, owner, Key)] = "2";
        Game.Frames(125);
        NetworkClient.Receive(new ChatWireV2 { Kind = 2, Name = "2" });
        Game.Frames(150);
        // Only two hellos go out: they repeat until the Kind 2 answer and stop after it.
        Assert.Equal([1, 1], Sent(NetworkClient.connection.sent).Select(m => m.Kind));
        Game.Network.StartClient();
        Game.Frames(1);
        Assert.False(Plugin.Chat.HostReady);
        Assert.Single(NetworkClient.connection.sent);
        SteamMatchmaking.MemberData.Remove((Game.Lobby, owner, Key));
        Resources.Load<LobbySettings>("LobbySettings").steamLobbyID = next;
        Game.Frames(61);
        // The client's own advertisement follows LobbySettings.steamLobbyID: after 61 frames the
        // old lobby reads empty and the new one reads 2.
        Assert.Equal(("", "2"), (Data(Game.Lobby, me), Data(next, me)));
        Game.Stop();
        Assert.Equal("", Data(next, me));
    }
}
