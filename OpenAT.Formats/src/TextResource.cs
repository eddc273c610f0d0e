using System.Collections.Generic;

namespace OpenAT.Formats;

/// <summary>
/// The game's text resource files. A ">group" line selects the group and a ">>id" line
/// the entry; lines indented by two spaces append to that entry, and "//" starts a comment.
/// Embedded "µ" markers denote line breaks and must be preserved.
/// </summary>
public sealed class TextResource
{
    // Language order as stored in the install file; InstallLanguage uses the
    // stored index verbatim.
    public enum Language { German, English, French, Taiwanese, Polish, Dutch, Italian, Spanish, Portuguese, Brazilian, Deutsch = German, Nederla = Dutch, Portugues = Portuguese }

    // Segment letter per language: language i reads segment letter LanguageLetters[i].
    public const string LanguageLetters = "DEFTPNISOBJKLMNQRTUV";

    public Language Lang { get; set; } = Language.English;

    private readonly Dictionary<long, string> _texts = new();

    public int Count => _texts.Count;

    public static TextResource Parse(byte[] raw)
    {
        var r = new TextResource();
        var data = XtRle.DecodeIfPacked(raw);
        int group = -1, id = -1;
        bool expectText = false;
        int i = 0;
        while (i < data.Length)
        {
            // Find line end (CR, LF, or ^Z).
            int ls = i;
            while (i < data.Length && data[i] != 13 && data[i] != 10 && data[i] != 26) i++;
            string line = TextEncoding.Decode(data, ls, i - ls);
            while (i < data.Length && (data[i] == 13 || data[i] == 10 || data[i] == 26)) i++;

            // Strip trailing comments and whitespace.
            int cmt = line.IndexOf("//", System.StringComparison.Ordinal);
            if (cmt >= 0) line = line.Substring(0, cmt);
            line = line.TrimEnd(' ');

            if (line.Length >= 2 && line[0] == '>' && line[1] == '>')
            {
                id = ParseKey(line.Substring(2)); expectText = true;
            }
            else if (line.Length >= 1 && line[0] == '>')
            {
                group = ParseKey(line.Substring(1));
            }
            else if (line.Length > 2 && line[0] == ' ' && line[1] == ' ' && expectText)
            {
                var key = Key(group, id);
                string content = line.Substring(2);
                if (r._texts.TryGetValue(key, out var prev)) r._texts[key] = prev + content;
                else r._texts[key] = content;
            }
        }
        return r;
    }

    /// <summary>
    /// Converts a header's text to a key: a four-character name that is not a number
    /// (e.g. 'Dino' or 'GRAF') becomes its tag, anything else is parsed as a number
    /// (0 when it is not one), e.g. '400'.
    /// </summary>
    public static int ParseKey(string s)
    {
        s = s.Trim();
        if (s.Length == 4 && !IsNumber(s))
            return Tag(s);
        int.TryParse(s, out var n);
        return n;
    }

    private static bool IsNumber(string s)
    {
        foreach (char c in s) if (c < '0' || c > '9') return false;
        return s.Length > 0;
    }

    public static int Tag(string fourChars)
    {
        if (fourChars.Length != 4) throw new System.ArgumentException("tag must have 4 characters");
        return fourChars[0] | (fourChars[1] << 8) | (fourChars[2] << 16) | (fourChars[3] << 24);
    }

    private static long Key(int group, int id) => ((long)(uint)group << 32) | (uint)id;

    public bool Contains(int group, int id) => _texts.ContainsKey(Key(group, id));
    public bool Contains(string group, int id) => Contains(Tag(group), id);

    /// <summary>Raw entry with its embedded selector intact; Get() narrows it to Lang.</summary>
    public string? GetRaw(int group, int id) =>
        _texts.TryGetValue(Key(group, id), out var t) ? t : null;

    public string? Get(int group, int id) => SelectLanguage(GetRaw(group, id), Lang);
    public string? Get(string group, int id) => Get(Tag(group), id);

    public string GetOr(string group, int id, string? fallback = null) =>
        Get(group, id) ?? fallback ?? $"[{group}:{id}]";

    public IEnumerable<(int group, int id)> Keys()
    {
        foreach (var k in _texts.Keys) yield return ((int)(k >> 32), (int)(k & 0xFFFFFFFF));
    }

    public static Language InstallLanguage(byte[] sabbel)
    {
        // The stored little-endian value becomes Lang verbatim: 0-9 in the table
        // above; anything else defaults to English, missing data to German.
        if (sabbel == null || sabbel.Length < 4) return Language.German;
        int idx = sabbel[0] | (sabbel[1] << 8) | (sabbel[2] << 16) | (sabbel[3] << 24);
        return idx is >= 0 and <= 9 ? (Language)idx : Language.English;
    }

    /// <summary>
    /// Segments are introduced by "x::" where x is the language letter. Returns the
    /// segment for lang, falling back to the English ("E::") and German ("D::")
    /// segments when it is absent; text with no selector at all, or with none of
    /// these segments, is returned unchanged. A trailing space before a delimiter
    /// is not content.
    /// </summary>
    public static string? SelectLanguage(string? text, Language lang)
    {
        if (text == null) return null;
        if (text.Length < 3 || text[1] != ':' || text[2] != ':') return text;

        var letter = LanguageLetters[(int)lang];
        var content = Segment(text, letter);
        if (content == null) content = Segment(text, 'E');
        if (content == null) content = Segment(text, 'D');
        return content ?? text;
    }

    private static string? Segment(string text, char letter)
    {
        for (int i = 0; i + 2 < text.Length; i++)
        {
            if (text[i] != letter || text[i + 1] != ':' || text[i + 2] != ':') continue;
            int start = i + 3, end = start;
            while (end < text.Length && !(end + 2 < text.Length && text[end + 1] == ':' && text[end + 2] == ':')) end++;
            if (end + 2 >= text.Length) end = text.Length;
            var s = text.Substring(start, System.Math.Max(0, end - start));
            if (s.Length > 0 && s[s.Length - 1] == ' ') s = s.Substring(0, s.Length - 1);
            return s;
        }
        return null;
    }
}
