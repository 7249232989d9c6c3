// Stand-in for Steamworks.NET: the local user's ID, a name table, lobby owners and lobby member data;
// a value that is not there reads "".
using System.Collections.Generic;

namespace Steamworks
{
    public readonly record struct CSteamID(ulong m_SteamID) { public static readonly CSteamID Nil = new(0); }
    public static class SteamUser
    {
        public static CSteamID LocalUser;
        public static CSteamID GetSteamID() => LocalUser;
    }
    public static class SteamFriends
    {
        public static readonly Dictionary<CSteamID, string> Names = new();
        public static string GetFriendPersonaName(CSteamID user) => Names.GetValueOrDefault(user, "");
    }
    public static class SteamMatchmaking
    {
        public static readonly Dictionary<CSteamID, CSteamID> Owners = new();
        public static readonly Dictionary<(CSteamID Lobby, CSteamID User, string Key), string> MemberData = new();
        public static CSteamID GetLobbyOwner(CSteamID lobby) => Owners.GetValueOrDefault(lobby, CSteamID.Nil);
        public static void SetLobbyMemberData(CSteamID lobby, string key, string value) => MemberData[(lobby, SteamUser.GetSteamID(), key)] = value;
        public static string GetLobbyMemberData(CSteamID lobby, CSteamID user, string key) => MemberData.GetValueOrDefault((lobby, user, key), "");
    }
}
