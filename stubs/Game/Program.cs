// The start: a console program standing in for the game with BepInEx. It hosts a lobby, loads the
// plug-in as the chainloader does, types each line of standard input into the chat and prints the
// line that the chat then shows.
using System;
using GWYF.TextChat;
using Steamworks;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.InputSystem;
using UnityEngine.SceneManagement;
using Object = UnityEngine.Object;

public static class Game
{
    public static readonly CSteamID Lobby = new(109775241000000001);
    public static CustomNetworkManager Network { get; private set; }
    public static TMP_FontAsset HudFont { get; private set; }

    public static void Main(string[] args)
    {
        var plugin = Start(args.Length > 0 ? args[0] : "Player");
        for (string line; (line = Console.ReadLine()) != null;)
        {
            string shown = plugin.Log.GetParsedText();
            Type(line);
            string now = plugin.Log.GetParsedText();
            if (now != shown) Console.WriteLine(now.Split('\n')[^1]);
        }
        Stop();
    }

    public static Plugin Start(string player)
    {
        SteamManager.Initialized = true;
        SteamUser.LocalUser = new CSteamID(76561198000000001);
        SteamFriends.Names[SteamUser.LocalUser] = player;
        SteamMatchmaking.Owners[Lobby] = SteamUser.LocalUser;
        new LobbySettings { name = "LobbySettings", steamLobbyID = Lobby };
        TMP_Settings.defaultFontAsset = new TMP_FontAsset { name = "Default" };
        new Keyboard().MakeCurrent();
        var events = new GameObject("EventSystem");
        events.AddComponent<EventSystem>();
        events.AddComponent<BaseInputModule>();
        var loader = new GameObject("BepInEx_Manager");
        Object.DontDestroyOnLoad(loader);
        var plugin = loader.AddComponent<Plugin>();
        SceneManager.LoadScene("HomeScene");
        HudFont = new TMP_FontAsset { name = "Game" };
        var hud = new GameObject("Hud").AddComponent<TextMeshProUGUI>();
        (hud.font, hud.text) = (HudFont, "홈");
        Network = new GameObject("NetworkManager").AddComponent<CustomNetworkManager>();
        Network.StartHost();
        Frames(3);
        return plugin;
    }

    /// <summary>
    /// Enter, the line, Enter (none after an Escape), then a second of frames. Characters beyond
    /// ASCII are composed first and committed with the next key, as a Korean IME does.
    /// </summary>
    public static void Type(string line)
    {
        var keyboard = Keyboard.current;
        char held = '\0';
        void Commit() { if (held != '\0') { keyboard.Compose(""); keyboard.Type(held); held = '\0'; } }
        keyboard.Type('\n');
        Frames(3);
        foreach (char character in line)
        {
            Commit();
            if (character > 127) keyboard.Compose((held = character).ToString());
            else keyboard.Type(character);
            Host.RunFrame();
        }
        Commit();
        if (!line.Contains('\x1b')) keyboard.Type('\n');
        Frames(60);
    }

    public static void Frames(int count) { for (int frame = 0; frame < count; frame++) Host.RunFrame(); }

    public static void Stop() { Network.StopHost(); Application.Quit(); }
}
