// Stand-ins for the game's own classes that the mod reads or patches.
using System.Runtime.CompilerServices;
using Mirror;
using Steamworks;
using UnityEngine;

public static class SteamManager { public static bool Initialized; }
public sealed class LobbySettings : ScriptableObject { public CSteamID steamLobbyID; }
public sealed class SteamIdComponent : MonoBehaviour { public ulong SteamId; }
/// <summary>The game's network manager: the mod patches these four overrides.</summary>
public sealed class CustomNetworkManager : NetworkManager
{
    [MethodImpl(MethodImplOptions.NoInlining)] public override void OnStartServer() => base.OnStartServer();
    [MethodImpl(MethodImplOptions.NoInlining)] public override void OnClientConnect() => base.OnClientConnect();
    [MethodImpl(MethodImplOptions.NoInlining)] public override void OnStopServer() => base.OnStopServer();
    [MethodImpl(MethodImplOptions.NoInlining)] public override void OnStopClient() => base.OnStopClient();
}
