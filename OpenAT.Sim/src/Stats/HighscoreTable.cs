using OpenAT.Sim.Core;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;

namespace OpenAT.Sim.Stats
{
    /// <summary>
    /// The six best scores, ranked. The table is independent of whichever
    /// campaign produced a score (<c>Session</c> is only a tag that marks an
    /// entry as ours).
    /// </summary>
    public sealed class HighscoreTable
    {
        /// <summary>
        /// Every row always holds an entry, empty or not, so indexing by rank up to Size-1 never
        /// yields null.
        /// </summary>
        public const int Size = 6;

        private readonly HighscoreEntry[] _rows = new HighscoreEntry[Size];

        public HighscoreTable()
        {
            for (int i = 0; i < Size; i++) _rows[i] = new HighscoreEntry();
        }

        /// <summary>
        /// Rank 0 is the best score; the rows stay sorted by descending score after Offer and
        /// Parse.
        /// </summary>
        public HighscoreEntry this[int rank] => _rows[rank];

        /// <summary>
        /// Offers a game's result. An entry of the same campaign is replaced
        /// when it beats its own record; anyone else must beat the bottom
        /// rank. Returns whether the table changed. Equal scores do not
        /// displace an incumbent.
        /// </summary>
        public bool Offer(string name, uint session, long score)
        {
            // Semicolons and line breaks are blanked so the name cannot break the
            // one-line-per-rank format of Serialize.
            name = Clean(name);
            for (int i = 0; i < Size; i++)
            {
                // Empty rows are skipped so a zero session on a blank row never counts as this
                // campaign's entry.
                if (_rows[i].Session != session || _rows[i].IsEmpty) continue;
                // When the campaign already holds a row it never gets a second one, even if its
                // new score would rank elsewhere.
                if (score <= _rows[i].Score) return false;   // own record: beat it or nothing
                _rows[i].Score = score;
                _rows[i].Name = name;
                // The improved entry bubbles up past lower scores; ties stay below the incumbent
                // because the compare is strict.
                for (int j = i; j > 0 && _rows[j].Score > _rows[j - 1].Score; j--)
                {
                    HighscoreEntry tmp = _rows[j];
                    _rows[j] = _rows[j - 1];
                    _rows[j - 1] = tmp;
                }
                return true;
            }

            // Insertion at the first row the score strictly beats; an equal score goes below the
            // existing one.
            for (int i = 0; i < Size; i++)
            {
                if (score <= _rows[i].Score) continue;
                // Shifting from the bottom up drops the sixth entry off the table.
                for (int j = Size - 1; j > i; j--) _rows[j] = _rows[j - 1];
                _rows[i] = new HighscoreEntry { Name = name, Session = session, Score = score };
                return true;
            }
            return false;
        }

        private static string Clean(string name)
        {
            // A null or empty name is stored as a placeholder rather than an empty field.
            if (string.IsNullOrEmpty(name)) return "---";
            var sb = new StringBuilder(name.Length);
            foreach (char c in name)
                sb.Append(c == ';' || c == '\n' || c == '\r' ? ' ' : c);
            // Trimming after replacement means a name of only semicolons becomes an empty string,
            // not the placeholder.
            return sb.ToString().Trim();
        }

        /// <summary>
        /// One <c>name;session;score</c> line per rank, in rank order.
        /// </summary>
        public string Serialize()
        {
            var sb = new StringBuilder();
            foreach (HighscoreEntry e in _rows)
                sb.Append(e.Name).Append(';')
                  .Append(e.Session.ToString(CultureInfo.InvariantCulture)).Append(';')
                  .Append(e.Score.ToString(CultureInfo.InvariantCulture)).Append('\n');
            return sb.ToString();
        }

        /// <summary>
        /// Reads a table back. A line that does not parse as three fields, or
        /// whose score is not positive, holds an empty entry. Rows are
        /// re-sorted on load — a foreign or doctored file may not be sorted.
        /// </summary>
        public static HighscoreTable Parse(string text)
        {
            var table = new HighscoreTable();
            if (string.IsNullOrEmpty(text)) return table;

            // Carriage returns are removed first so files with Windows line endings parse the
            // same.
            string[] lines = text.Replace("\r", "").Split('\n');
            var rows = new List<HighscoreEntry>();
            foreach (string raw in lines)
            {
                // Only the first Size lines are read; extra lines are ignored.
                if (rows.Count == Size) break;
                // Blank lines, including the one after the final newline, produce no row.
                if (raw.Length == 0) continue;
                // Split from the right: a name may carry a semicolon.
                int c2 = raw.LastIndexOf(';');
                // c1 must be above zero, so a line with an empty name is rejected and kept as an
                // empty entry.
                int c1 = c2 > 0 ? raw.LastIndexOf(';', c2 - 1) : -1;
                var e = new HighscoreEntry();
                // NumberStyles.None rejects signs and spaces in the session; a signed score is
                // allowed but must end up positive.
                if (c1 > 0 && uint.TryParse(raw.Substring(c1 + 1, c2 - c1 - 1), NumberStyles.None,
                        CultureInfo.InvariantCulture, out uint session)
                    && long.TryParse(raw.Substring(c2 + 1), NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture,
                        out long score) && score > 0)
                {
                    e.Name = raw.Substring(0, c1);
                    e.Session = session;
                    e.Score = score;
                }
                // Rows that fail to parse are still added as empty entries and so keep their place
                // in the count.
                rows.Add(e);
            }
            // Insertion sort, stable, so equal scores keep their file order.
            for (int i = 1; i < rows.Count; i++)
                for (int j = i; j > 0 && rows[j].Score > rows[j - 1].Score; j--)
                {
                    HighscoreEntry tmp = rows[j]; rows[j] = rows[j - 1]; rows[j - 1] = tmp;
                }
            // Rows beyond those read stay as the constructor's empty entries.
            for (int i = 0; i < rows.Count; i++) table._rows[i] = rows[i];
            return table;
        }
    }

    /// <summary>
    /// A score offered to the highscore table.
    /// </summary>
    public sealed class HighscoreOffered : ISimEvent
    {
        public Player Player;
        public uint Session;
        public long Score;
    }
}
