using System.Text;

namespace OpenAT.Formats;

public static class TextEncoding
{
    public const char LineBreak = 'µ';

    // Windows-1252 upper half (0x80–0x9F) mapped to Unicode code points; undefined bytes are '\0'.
    private static readonly char[] Cp1252High =
    {
        '€', '\0', '‚', 'ƒ', '„', '…', '†', '‡', 'ˆ', '‰', 'Š', '‹', 'Œ', '\0', 'Ž', '\0',
        '\0', '‘', '’', '“', '”', '•', '–', '—', '˜', '™', 'š', '›', 'œ', '\0', 'ž', 'Ÿ',
    };

    public static string Decode(byte[] data, int offset, int count)
    {
        var sb = new StringBuilder(count);
        // Each byte becomes the char of the same value, so 0x80–0x9F yield U+0080–U+009F rather
        // than the Windows-1252 glyphs; ToByte accepts both forms.
        for (int i = 0; i < count; i++) sb.Append((char)data[offset + i]);
        return sb.ToString();
    }

    public static string Decode(byte[] data) => Decode(data, 0, data.Length);

    /// <summary>
    /// Converts a character back to the single byte it came from: every point in
    /// U+0000–U+00FF is itself that byte (that is what the decoder above produces), and the
    /// Windows-1252 characters of bytes 0x80–0x9F map back to those bytes. Anything else
    /// has no byte form and maps to '?'.
    /// </summary>
    public static int ToByte(char c)
    {
        if (c <= 0xFF) return c; // U+0000–U+00FF: identity (ASCII plus the 1:1 Latin-1 half)
        // Table index i stands for byte 0x80 + i, e.g. '€' at 0 gives 0x80. The '\0' entries never
        // match here because the check above already returned.
        for (int i = 0; i < Cp1252High.Length; i++)
            if (Cp1252High[i] == c) return 0x80 + i;
        return (byte)'?';
    }
}
