/*
 * Picks the TMP font used most by loaded scene text outside the chat canvas. Each label scores 10
 * if active and 1 otherwise, plus 25 if it holds Hangul syllables. Falls back to the TMP default
 * font.
 */
using System.Linq;
using UnityEngine;
using TMPro;

namespace GWYF.TextChat;

internal static class GameChatTheme
{
    internal static readonly Color Paper = new Color32(247, 242, 226, 255);
    internal static readonly Color Gold = new Color32(255, 219, 82, 255);

    internal static TMP_FontAsset FindFont() => Resources.FindObjectsOfTypeAll<TextMeshProUGUI>()
        .Where(t => t.font != null && t.gameObject.scene.IsValid() && t.transform.root.name != "TextChatCanvas")
        .GroupBy(t => t.font)
        .OrderByDescending(g => g.Sum(t => (t.isActiveAndEnabled ? 10 : 1) + ((t.text ?? "").Any(c => c >= '\uac00' && c <= '\ud7a3') ? 25 : 0)))
        .Select(g => g.Key).FirstOrDefault() ?? TMP_Settings.defaultFontAsset;
}
