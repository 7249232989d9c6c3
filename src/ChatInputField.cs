/*
 * Replaces TMP_InputField key handling so chat text arrives only through ChatImeInput's queue, and
 * delays submission until the IME is idle. OnUpdateSelected passes editing keys to the base
 * editor, while LateUpdate detects Enter and calls SubmitChat once it is safe.
 */
using System;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.InputSystem;
using TMPro;
using Event = UnityEngine.Event;

namespace GWYF.TextChat;

public sealed class ChatInputField : TMP_InputField
{
    internal ChatImeInput Ime;
    internal Action SubmitChat;
    internal Action CancelChat;
    internal int OpenedFrame;
    private readonly Event keyEvent = new();
    private bool submitPending;
    private int submitFrame;
    private float submitTime;

    internal void ResetSubmission() => submitPending = false;
    protected override void LateUpdate()
    {
        base.LateUpdate();
        // Ignoring the opening frame and the next one keeps the key that opened chat from being
        // typed or submitting.
        if (!Plugin.IsTyping || !isFocused || Time.frameCount <= OpenedFrame + 1) return;
        var keyboard = Keyboard.current;
        if (keyboard == null) return;
        while (Ime.PendingText.Count > 0) Append(Ime.PendingText.Dequeue());
        if (!submitPending && (keyboard.enterKey.wasPressedThisFrame || keyboard.numpadEnterKey.wasPressedThisFrame))
        {
            submitPending = true;
            submitFrame = Time.frameCount;
            submitTime = Time.unscaledTime;
        }
        if (!submitPending) return;
        // Submits once composition is done and two frames have passed since both the Enter press
        // and the last committed character: Enter on frame 100 with text on frame 101 submits on
        // frame 103. After one unscaled second the pending submit is dropped.
        if (!Ime.IsComposing && Time.frameCount > Math.Max(submitFrame, Ime.LastTextFrame) + 1)
        {
            submitPending = false;
            SubmitChat?.Invoke();
        }
        else if (Time.unscaledTime - submitTime > 1) submitPending = false;
    }

    public override void OnUpdateSelected(BaseEventData data)
    {
        if (!isFocused) return;
        while (Ime.PendingText.Count > 0) Append(Ime.PendingText.Dequeue());
        while (Event.PopEvent(keyEvent))
        {
            if (keyEvent.rawType == EventType.KeyDown)
            {
                if (keyEvent.keyCode is KeyCode.Return or KeyCode.KeypadEnter) continue;
                if (keyEvent.keyCode == KeyCode.Escape) { CancelChat?.Invoke(); data.Use(); return; }
                // Clearing the character lets KeyPressed handle editing keys without inserting
                // text that the queue already supplies.
                keyEvent.character = '\0';
                KeyPressed(keyEvent);
            }
            else if (keyEvent.commandName == "SelectAll") SelectAll();
        }
        UpdateLabel();
        data.Use();
    }
}
