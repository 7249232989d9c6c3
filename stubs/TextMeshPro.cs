// Stand-in for TextMeshPro: font assets, text components and the input field's editing.
using System.Text.RegularExpressions;
using UnityEngine;
using UnityEngine.EventSystems;

namespace TMPro
{
    public sealed class TMP_FontAsset : ScriptableObject { }
    public static class TMP_Settings { public static TMP_FontAsset defaultFontAsset; }
    public class TextMeshProUGUI : MonoBehaviour
    {
        public TMP_FontAsset font;
        public string text = "";
        public Color color;
        public string GetParsedText() => Regex.Replace(text, "<noparse>(.*?)</noparse>|<[^>]*>", m => m.Groups[1].Value, RegexOptions.Singleline);
    }
    public class TMP_InputField : UIBehaviour, IUpdateSelectedHandler
    {
        private bool replaceAll;
        public TextMeshProUGUI textComponent;
        public string text = "";
        public bool isFocused { get; private set; }
        private static BaseInput input => EventSystem.current.currentInputModule.input;
        /// <summary>
        /// Focuses at once here, where TMP_InputField only sets a flag and focuses, turning IME
        /// composition on, in its next LateUpdate.
        /// </summary>
        public void ActivateInputField() { isFocused = true; input.imeCompositionMode = IMECompositionMode.On; }
        public void DeactivateInputField() { isFocused = false; input.imeCompositionMode = IMECompositionMode.Auto; }
        protected virtual void LateUpdate() { }
        public virtual void OnUpdateSelected(BaseEventData eventData) { }
        protected virtual void Append(char character)
        {
            text = (replaceAll ? "" : text) + character;
            replaceAll = false;
        }
        protected void KeyPressed(Event evt)
        {
            if (evt.keyCode != KeyCode.Backspace) return;
            text = replaceAll || text.Length == 0 ? "" : text[..^1];
            replaceAll = false;
        }
        public void SelectAll() => replaceAll = true;
        protected void UpdateLabel() => textComponent.text = text + input.compositionString;
    }
}
