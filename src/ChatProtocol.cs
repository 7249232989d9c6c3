/*
 * Sanitizes chat text and wraps it as a fixed ASCII marker followed by strict UTF-8. NetworkChat
 * carries this packet in both directions.
 */
using System.Text;

namespace GWYF.TextChat;

internal static class ChatProtocol
{
    internal const int MaxCharacters = 256;
    internal const int MaxPacketBytes = 2048;
    private static readonly byte[] Marker = Encoding.ASCII.GetBytes("GWYF.TextChat/1\n");
    /// <summary>
    /// Strict decoding throws on invalid bytes, and TryDecode turns that into a rejected packet.
    /// </summary>
    private static readonly UTF8Encoding Utf8 = new(false, true);

    internal static string Clean(string value, int limit = MaxCharacters)
    {
        StringBuilder output = new();
        if (value == null) return "";
        foreach (char character in value)
        {
            if (output.Length >= limit) break;
            // Drops control characters, line and paragraph separators, and the bidirectional
            // embedding, override and isolate marks.
            if (char.IsControl(character) || character is '\u2028' or '\u2029' or >= '\u202a' and <= '\u202e' or >= '\u2066' and <= '\u2069') continue;
            output.Append(character);
        }
        // The limit counts UTF-16 units, so a cut can split a surrogate pair, and the orphaned
        // high half is removed. Trimming runs after the cut, so the result can be shorter than the
        // limit.
        if (output.Length > 0 && char.IsHighSurrogate(output[^1])) output.Length--;
        return output.ToString().Trim();
    }

    internal static byte[] Encode(string text)
    {
        byte[] textBytes = Utf8.GetBytes(Clean(text));
        byte[] packet = new byte[Marker.Length + textBytes.Length];
        System.Buffer.BlockCopy(Marker, 0, packet, 0, Marker.Length);
        System.Buffer.BlockCopy(textBytes, 0, packet, Marker.Length, textBytes.Length);
        return packet;
    }

    internal static bool TryDecode(byte[] packet, int length, out string text)
    {
        text = "";
        // Requires at least one byte after the marker and at most MaxPacketBytes in total.
        if (packet == null || length <= Marker.Length || length > MaxPacketBytes || length > packet.Length) return false;
        for (int index = 0; index < Marker.Length; index++)
            if (packet[index] != Marker[index]) return false;
        try { text = Clean(Utf8.GetString(packet, Marker.Length, length - Marker.Length)); }
        catch (DecoderFallbackException) { return false; }
        return text.Length > 0;
    }
}
