/*
 * Helpers for dialog strings. Get looks up a raw string by group and id and fills it with Format,
 * a printf-like formatter. Raw strings can carry [[...]] voice tags: StripVoice removes them for
 * display, while VoiceParts turns them into voice file paths in order. MatchWord resolves "*" tags
 * against the world's airline and city names.
 */
using System.Collections.Generic;
using OpenAT.Sim;
using OpenAT.View.Boot;

namespace OpenAT.View.UI.Dialog
{
    public static class DialogText
    {
        /// <summary>Renders an original sprintf-style dialog string (%s/%d/%X with
        /// flags and width).</summary>
        public static string Format(string fmt, params object[] args)
        {
            // A null format gives "", and a string without '%' is returned unchanged.
            if (fmt == null) return "";
            if (fmt.IndexOf('%') < 0) return fmt;
            args = args ?? System.Array.Empty<object>();
            var sb = new System.Text.StringBuilder(fmt.Length + 16);
            int ai = 0;
            for (int i = 0; i < fmt.Length; i++)
            {
                char c = fmt[i];
                // A lone '%' at the very end is copied literally.
                if (c != '%' || i + 1 >= fmt.Length) { sb.Append(c); continue; }
                int j = i + 1;
                // "%%" produces a single '%' and consumes no argument.
                if (fmt[j] == '%') { sb.Append('%'); i = j; continue; }
                bool zero = false, left = false;
                // '0' asks for zero padding and '-' for left alignment; '+' and ' ' are accepted
                // but have no effect.
                while (j < fmt.Length && (fmt[j] == '0' || fmt[j] == '-' || fmt[j] == '+' || fmt[j] == ' '))
                {
                    if (fmt[j] == '0') zero = true;
                    if (fmt[j] == '-') left = true;
                    j++;
                }
                // The width is read as decimal digits, and any 'l'/'h' size letters after it are
                // skipped.
                int width = 0;
                while (j < fmt.Length && char.IsDigit(fmt[j])) width = width * 10 + (fmt[j++] - '0');
                while (j < fmt.Length && (fmt[j] == 'l' || fmt[j] == 'h')) j++;
                // A spec cut off at the end of the string is copied verbatim.
                if (j >= fmt.Length) { sb.Append(fmt, i, fmt.Length - i); break; }
                char conv = fmt[j];
                // Missing arguments format as empty text but still advance the argument index.
                object arg = ai < args.Length ? args[ai] : null;
                string s;
                switch (conv)
                {
                    case 's': s = arg?.ToString() ?? ""; ai++; break;
                    // Integer conversions go through Int64 in the invariant culture, so a
                    // non-numeric argument throws from Convert.
                    case 'd': case 'i': case 'u':
                        s = arg != null ? System.Convert.ToInt64(arg, System.Globalization.CultureInfo.InvariantCulture)
                            .ToString(System.Globalization.CultureInfo.InvariantCulture) : "";
                        ai++; break;
                    // Hex follows the letter case of the conversion: 255 with "%04X" gives "00FF",
                    // and with "%x" gives "ff".
                    case 'X': case 'x':
                        s = arg != null ? System.Convert.ToInt64(arg, System.Globalization.CultureInfo.InvariantCulture)
                            .ToString(conv == 'x' ? "x" : "X") : "";
                        ai++; break;
                    case 'c': s = arg?.ToString() ?? ""; ai++; break;
                    // An unknown conversion is copied through unchanged and uses no argument;
                    // "%5q" stays "%5q".
                    default: sb.Append(fmt, i, j - i + 1); i = j; continue;
                }
                // 42 with "%05d" gives "00042", and with "%-5d" gives "42   "; "%05s" pads with
                // spaces, because zero padding skips %s.
                if (s.Length < width)
                    s = left ? s.PadRight(width) : s.PadLeft(width, zero && conv != 's' ? '0' : ' ');
                sb.Append(s);
                i = j;
            }
            return sb.ToString();
        }

        /// <summary>Removes the [[voice tags]] from a dialog string before display.</summary>
        public static string StripVoice(string raw)
        {
            // Null becomes "", and an empty string is returned as is.
            if (string.IsNullOrEmpty(raw)) return raw ?? "";
            var sb = new System.Text.StringBuilder(raw.Length);
            for (int i = 0; i < raw.Length;)
            {
                int a = raw.IndexOf("[[", i, System.StringComparison.Ordinal);
                if (a < 0) { sb.Append(raw, i, raw.Length - i); break; }
                sb.Append(raw, i, a - i);
                int b = raw.IndexOf("]]", a + 2, System.StringComparison.Ordinal);
                // An unclosed "[[" drops everything after it.
                if (b < 0) break;
                i = b + 2;
            }
            // Doubled spaces left where tags were removed are collapsed, and the ends are trimmed.
            string s = sb.ToString();
            while (s.Contains("  ")) s = s.Replace("  ", " ");
            return s.Trim();
        }

        /// <summary>Returns the spoken voice file paths of the "[[folder\\file]]"
        /// sections, with the "*" word-match and player substitution rules.</summary>
        public static List<string> VoiceParts(string raw, int speakingPlayer, World world)
        {
            var list = new List<string>();
            if (string.IsNullOrEmpty(raw)) return list;
            string curFolder = null;
            int i = 0;
            while (true)
            {
                int a = raw.IndexOf("[[", i, System.StringComparison.Ordinal);
                if (a < 0) break;
                int b = raw.IndexOf("]]", a + 2, System.StringComparison.Ordinal);
                if (b < 0) break;
                // Forward slashes are turned into backslashes so that both separators parse the
                // same way.
                string spec = raw.Substring(a + 2, b - a - 2).Replace('/', '\\');
                i = b + 2;
                // A "*" tag reuses the folder of the previous tag and matches the text after it,
                // up to the next tag; before any folder is known it adds nothing.
                if (spec == "*")
                {
                    // Match the following text against airline names / city names and
                    // play the matching file from the current folder.
                    if (curFolder != null)
                    {
                        int next = raw.IndexOf("[[", i, System.StringComparison.Ordinal);
                        string rest = (next < 0 ? raw.Substring(i) : raw.Substring(i, next - i)).TrimStart();
                        string name = MatchWord(rest, world);
                        if (name != null) list.Add("VOICE/" + curFolder + "/" + name + ".raw");
                    }
                    continue;
                }
                // "P1\" is rewritten to the speaking player's slot: player 2 turns "P1\x" into
                // "P3\x".
                if (spec.StartsWith("P1\\", System.StringComparison.OrdinalIgnoreCase))
                    spec = "P" + (UnityEngine.Mathf.Clamp(speakingPlayer, 0, 3) + 1) + spec.Substring(2);
                int sep = spec.IndexOf('\\');
                // The folder is the part before the first backslash, or the whole spec when there
                // is none.
                curFolder = sep > 0 ? spec.Substring(0, sep) : spec;
                // A spec ending in a backslash only sets the folder and adds no file.
                if (!spec.EndsWith("\\"))
                    list.Add("VOICE/" + spec.Replace('\\', '/') + ".raw");
            }
            return list;
        }

        static string MatchWord(string follow, World world)
        {
            if (world == null) return null;
            // All four players' airline names are tried first and give "name1".."name4"; the city
            // names are only tried after that.
            for (int i = 0; i < 4; i++)
            {
                string al = world.Players[i].Airline;
                if (!string.IsNullOrEmpty(al) && follow.StartsWith(al.Trim(), System.StringComparison.OrdinalIgnoreCase))
                    return "name" + (i + 1);
            }
            // A matching city yields its GoodCode, falling back to its ShortCode.
            foreach (var c in world.Data.Cities.All)
                if (!string.IsNullOrEmpty(c.Name) && follow.StartsWith(c.Name, System.StringComparison.OrdinalIgnoreCase))
                    return c.GoodCode ?? c.ShortCode;
            return null;
        }

        public static string Get(GameAssets assets, string group, int id, params object[] args)
        {
            // A missing entry returns null, so callers can choose their own fallback.
            string raw = assets.DialogText.Get(group, id);
            return raw != null ? Format(raw, args) : null;
        }
    }
}
