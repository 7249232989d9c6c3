// Stand-in for Unity's Input System: the current keyboard, its Enter keys, text input and IME
// composition, typed by the host program between frames.
using System;
using UnityEngine.InputSystem.LowLevel;

namespace UnityEngine.InputSystem
{
    public sealed class ButtonControl
    {
        internal int pressedFrame = -1;
        public bool wasPressedThisFrame => pressedFrame == Time.frameCount;
    }
    public sealed class Keyboard
    {
        public static Keyboard current;
        public readonly ButtonControl enterKey = new(), numpadEnterKey = new();
        public bool imeEnabled;
        public Vector2 imeCursorPosition;
        public event Action<char> onTextInput;
        public event Action<IMECompositionString> onIMECompositionChange;
        public void MakeCurrent() => current = this;
        public void SetIMEEnabled(bool enabled) => imeEnabled = enabled;
        public void SetIMECursorPosition(Vector2 position) => imeCursorPosition = position;
        // Host side: the key reaches the next frame as text and as a KeyDown event.
        public void Type(char character)
        {
            onTextInput?.Invoke(character);
            var key = character switch { '\b' => KeyCode.Backspace, '\x1b' => KeyCode.Escape, '\n' or '\r' => KeyCode.Return, _ => KeyCode.None };
            if (key == KeyCode.Return) enterKey.pressedFrame = Time.frameCount;
            Event.Queue.Enqueue(new Event { rawType = EventType.KeyDown, keyCode = key, character = character });
        }
        // Host side: the IME's composition changes; an IME that is off composes nothing.
        public void Compose(string composition)
        {
            if (imeEnabled) onIMECompositionChange?.Invoke(new IMECompositionString(composition));
        }
    }
}
namespace UnityEngine.InputSystem.LowLevel
{
    public readonly record struct IMECompositionString(string text) { public override string ToString() => text; }
}
