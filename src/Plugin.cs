/*
 * Builds a canvas with a log text and a hidden input field; Update ticks the chat, hides the
 * canvas outside a session and opens the field on Enter once the host is ready. The static
 * IsTyping flag marks the field as open, and Close does nothing while it is false. While the field
 * is open, the event system's input module reads through ChatImeInput. Submitting hands the
 * field's text to Chat.Send and then closes the field.
 */
using System.Collections.Generic;
using BepInEx;
using HarmonyLib;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.InputSystem;

namespace GWYF.TextChat;

/// <summary>
/// The mod's start: patches the network manager, builds the chat UI, ticks NetworkChat and opens,
/// submits and closes the input field.
/// </summary>
[BepInPlugin(Id, "GWYF Text Chat", "2.0.0")]
public sealed class Plugin : BaseUnityPlugin
{
    private const string Id = "gwyf.textchat";
    private const int LogLines = 8;
    internal static Plugin Instance;
    internal static bool IsTyping;
    internal NetworkChat Chat;
    internal Canvas Canvas;
    internal TextMeshProUGUI Log;
    internal ChatInputField Field;
    internal ChatImeInput Ime;
    private readonly Queue<string> lines = new();
    private Harmony harmony;

    private void Awake()
    {
        Instance = this;
        // Chat passes the name and text of each message it gets to Show.
        Chat = new NetworkChat(Show);
        harmony = new Harmony(Id);
        harmony.PatchAll(typeof(Plugin).Assembly);
        // The root's name keeps the chat's own texts out of GameChatTheme.FindFont.
        var root = new GameObject("TextChatCanvas");
        DontDestroyOnLoad(root);
        Canvas = root.AddComponent<Canvas>();
        Ime = root.AddComponent<ChatImeInput>();
        Log = Child(root, "Log").AddComponent<TextMeshProUGUI>();
        Field = Child(root, "Input").AddComponent<ChatInputField>();
        Field.textComponent = Child(Field.gameObject, "Text").AddComponent<TextMeshProUGUI>();
        Log.color = Field.textComponent.color = GameChatTheme.Paper;
        Field.gameObject.SetActive(false);
        Field.Ime = Ime;
        Field.SubmitChat = () => { Chat.Send(Field.text); Close(); };
        Field.CancelChat = Close;
    }

    private static GameObject Child(GameObject parent, string name)
    {
        var child = new GameObject(name);
        child.transform.SetParent(parent.transform);
        return child;
    }

    private void Update()
    {
        Chat.Tick();
        Canvas.enabled = NetworkChat.InSession;
        // Leaving a session closes an open field at once.
        if (!Canvas.enabled) { Close(); return; }
        var keyboard = Keyboard.current;
        // Enter does nothing until Chat.HostReady is true, and Keyboard.current is null when no
        // keyboard exists.
        if (!IsTyping && Chat.HostReady && keyboard != null && (keyboard.enterKey.wasPressedThisFrame || keyboard.numpadEnterKey.wasPressedThisFrame)) Open();
    }

    private void Open()
    {
        IsTyping = true;
        Field.OpenedFrame = Time.frameCount;
        Ime.ResetComposition();
        Field.ResetSubmission();
        Field.text = "";
        Field.gameObject.SetActive(true);
        // Until Close clears this, the input module reads its input, composition included, through
        // ChatImeInput instead of its own BaseInput.
        EventSystem.current.currentInputModule.inputOverride = Ime;
        EventSystem.current.SetSelectedGameObject(Field.gameObject);
        Field.ActivateInputField();
        // The font is looked up on every open, so it follows the scene loaded at that time.
        Log.font = Field.textComponent.font = GameChatTheme.FindFont();
    }

    private void Close()
    {
        if (!IsTyping) return;
        IsTyping = false;
        Field.DeactivateInputField();
        EventSystem.current.SetSelectedGameObject(null);
        EventSystem.current.currentInputModule.inputOverride = null;
        Ime.ResetComposition();
        Field.gameObject.SetActive(false);
    }

    /// <summary>
    /// Adds "name: text" to the log, the name in gold; noparse shows both as typed.
    /// </summary>
    private void Show(string name, string text)
    {
        lines.Enqueue($"<color=#{ColorUtility.ToHtmlStringRGB(GameChatTheme.Gold)}><noparse>{name}</noparse></color>: <noparse>{text}</noparse>");
        // A ninth line drops the oldest, so the log holds at most LogLines, eight, entries; Gold
        // is written as six hex digits, FFDB52 in the tests.
        if (lines.Count > LogLines) lines.Dequeue();
        Log.text = string.Join("\n", lines);
    }

    private void OnDestroy()
    {
        // Close runs first, so the input override and the selection are reset before the canvas is
        // destroyed.
        Close();
        Chat.Dispose();
        harmony.UnpatchAll(Id);
        Destroy(Canvas.gameObject);
        Instance = null;
    }
}
