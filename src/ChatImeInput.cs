/*
 * Collects typed characters and IME composition from the Input System keyboard for the chat field,
 * and acts as the uGUI input module's IME source. Each Update call re-subscribes when
 * Keyboard.current changes, and the handlers record input only while Plugin.IsTyping. Committed
 * characters wait in PendingText for ChatInputField to drain, and the frame stamps let it hold
 * back Enter until composition settles.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.LowLevel;

namespace GWYF.TextChat;

public sealed class ChatImeInput : BaseInput
{
    internal readonly Queue<char> PendingText = new();
    internal string Composition = "";
    /// <summary>
    /// Starting at -100 keeps IsComposing false and the submit frame checks clear before any input
    /// arrives, because frameCount never gets as low as -99.
    /// </summary>
    internal int LastCompositionFrame = -100;
    internal int LastTextFrame = -100;
    private Keyboard keyboard;
    private IMECompositionMode mode;
    private Vector2 position;

    /// <summary>
    /// Stays true for one frame after the last composition change: a change on frame 50 counts as
    /// composing through frame 51, so an Enter that commits the composition on that frame does not
    /// submit at once.
    /// </summary>
    internal bool IsComposing => Composition.Length > 0 || Time.frameCount <= LastCompositionFrame + 1;
    internal void ResetComposition()
    {
        PendingText.Clear();
        Composition = "";
        LastCompositionFrame = LastTextFrame = -100;
    }

    private void Update()
    {
        if (keyboard == Keyboard.current) return;
        if (keyboard != null)
        {
            keyboard.onIMECompositionChange -= OnComposition;
            keyboard.onTextInput -= OnText;
        }
        keyboard = Keyboard.current;
        if (keyboard != null)
        {
            keyboard.onIMECompositionChange += OnComposition;
            keyboard.onTextInput += OnText;
        }
    }

    private void OnText(char character)
    {
        if (!Plugin.IsTyping || char.IsControl(character)) return;
        PendingText.Enqueue(character);
        LastTextFrame = Time.frameCount;
    }

    private void OnComposition(IMECompositionString value)
    {
        if (!Plugin.IsTyping) return;
        Composition = value.ToString();
        LastCompositionFrame = Time.frameCount;
    }

    public override string compositionString => Composition;
    /// <summary>
    /// The legacy Input call can throw InvalidOperationException, which is swallowed so the Input
    /// System IME setting still applies.
    /// </summary>
    public override IMECompositionMode imeCompositionMode { get => mode; set { mode = value; Keyboard.current?.SetIMEEnabled(value != IMECompositionMode.Off); try { Input.imeCompositionMode = value; } catch (System.InvalidOperationException) { } if (value == IMECompositionMode.On) WindowsIme.Begin(); } }
    public override Vector2 compositionCursorPos { get => position; set { position = value; Keyboard.current?.SetIMECursorPosition(value); } }
    protected override void OnDestroy()
    {
        if (keyboard != null)
        {
            keyboard.onIMECompositionChange -= OnComposition;
            keyboard.onTextInput -= OnText;
        }
        base.OnDestroy();
    }
}
