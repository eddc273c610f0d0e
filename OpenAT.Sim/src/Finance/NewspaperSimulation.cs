/*
 * Builds three newspapers of ten headline slots each from a headline table and from
 * catalogue-keyed headlines that callers queue with AddOverride. Reload clears the live slots and
 * picks each paper's lead, which is either a drawn standalone row or the next row of a story chain
 * kept in CurrentChain across calls. Interpolate then fills the lead's placeholders and moves
 * queued overrides into free slots, and SortByPriority orders each paper. Comparison queues
 * headlines that compare players. Reload, Interpolate and Comparison all seed from the same
 * date-based value, and Reload clears every live slot, so overrides moved in by an earlier
 * Interpolate are lost if Reload runs after it.
 */
using OpenAT.Formats;
using OpenAT.Sim;
using OpenAT.Sim.Core;
using OpenAT.Sim.Data;
using OpenAT.Sim.Staff;

namespace OpenAT.Sim.Finance
{
    /// <summary>One newspaper slot: the composed text, its priority and the picture.</summary>
    public sealed class Headline
    {
        /// <summary>Newspaper prose from the headline table.</summary>
        public string Text;
        /// <summary>Catalogue key for override headlines; 0 for table headlines.</summary>
        public int TextId;
        /// <summary>Arguments for the catalogue entry.</summary>
        public object[] Args;
        /// <summary>
        /// Passed through unchanged from AddOverride; table headlines built by Reload leave it
        /// null, and Comparison passes null for some overrides.
        /// </summary>
        public string Picture;
        /// <summary>
        /// Passed through from AddOverride together with Picture; Comparison fills it with a player
        /// index times 100, a player index shifted left by 48, or 0.
        /// </summary>
        public long PictureOffset;
        /// <summary>Slots are sorted by this value.</summary>
        public int Priority;
        /// <summary>When <c>true</c>, the slot holds no headline.</summary>
        public bool IsEmpty => string.IsNullOrEmpty(Text) && TextId == 0;
        /// <summary>Returns a copy of this headline.</summary>
        public Headline Clone() => (Headline)MemberwiseClone();
    }

    public sealed class NewspapersUpdated : ISimEvent { public readonly bool Interesting; public NewspapersUpdated(bool interesting) { Interesting = interesting; } }

    /// <summary>The daily newspaper population: three papers, ten slots each. Chained
    /// stories from the headline table continue from day to day.</summary>
    public sealed class Newspapers
    {
        /// <summary>
        /// Reload resets it to false, and Interpolate sets it to true whenever it moves at least
        /// one override into a live slot.
        /// </summary>
        public bool IsInteresting;

        /// <summary>
        /// Live headlines, indexed paper * Slots + slot; Reload writes only slot 0 of each paper,
        /// which leaves slots 1 to 9 free for overrides.
        /// </summary>
        public readonly Headline[] Headlines = new Headline[Papers * Slots];
        /// <summary>
        /// Queued catalogue headlines with the same indexing; Reload does not clear them, so they
        /// wait until Interpolate finds a free live slot in their paper.
        /// </summary>
        public readonly Headline[] Overrides = new Headline[Papers * Slots];
        /// <summary>
        /// Per paper, the chain number of its last chained lead, or 0 for none; Reload does not
        /// reset it, so a story can continue the next day.
        /// </summary>
        public readonly int[] CurrentChain = new int[Papers];
        /// <summary>
        /// Last city drawn for a {city} tag; a doubled {{city}} tag in a later lead of the same
        /// paper reuses it.
        /// </summary>
        public readonly string[] FlexiCity = new string[Papers];
        /// <summary>
        /// Last number drawn for a rand(from,to) tag; a doubled {{rand}} tag reuses it.
        /// </summary>
        public readonly int[] FlexiNumber = new int[Papers];

        public Newspapers() => Init();

        public const int Papers = 3;
        public const int Slots = 10;

        /// <summary>
        /// Stored in a paper's filler counter once a chain row has taken its lead, which blocks
        /// further chain rows for that paper in the same Reload; because it is below -1, both the
        /// standalone test and the final chain reset skip it.
        /// </summary>
        private const int ChainPlaced = -10;
        private const int ChainResumeChance = 20;

        public Headline Get(int paper, int slot) => Headlines[paper * Slots + slot];

        public void Init()
        {
            for (int p = 0; p < Papers; p++) { CurrentChain[p] = 0; FlexiCity[p] = ""; FlexiNumber[p] = 0; }
            // Both arrays get fresh empty headlines, so no slot is ever null and IsEmpty can be
            // read on every slot.
            for (int i = 0; i < Headlines.Length; i++) { Headlines[i] = new Headline(); Overrides[i] = new Headline(); }
        }

        /// <summary>Puts a catalogue-keyed headline into the next free override slot of a paper.</summary>
        public void AddOverride(int paper, int textId, string picture, long pictureOffset, int priority, params object[] args)
        {
            // Scans the paper's ten override slots in order and fills the first empty one; when
            // all ten are occupied, the new headline is not stored.
            for (int i = paper * Slots; i < paper * Slots + Slots; i++)
            {
                if (Overrides[i].IsEmpty)
                {
                    Overrides[i] = new Headline { TextId = textId, Args = args, Picture = picture, PictureOffset = pictureOffset, Priority = priority };
                    return;
                }
            }
        }

        /// <summary>
        /// Reload, Interpolate and Comparison each start a fresh generator from this value, so on a
        /// given day all three begin the same sequence.
        /// </summary>
        private static int Seed(World w) => (int)(w.Clock.Date + w.Clock.StartTime);

        public void Reload(World w, HeadlineTable table)
        {
            for (int i = 0; i < Headlines.Length; i++)
            {
                Headlines[i] = new Headline();
            }
            IsInteresting = false;

            var rand = new TeakRand(Seed(w));
            var filler = new int[Papers];
            // Each paper draws which of its standalone rows to print: a draw of 2 selects the
            // third standalone row for that paper.
            for (int p = 0; p < Papers; p++) { filler[p] = rand.Rand(table.FillerCount[p]); }

            int lastChain = 0;
            foreach (var row in table.Rows)
            {
                // prevChain is the chain of the previous row in table order, even when that row
                // belongs to no paper.
                int prevChain = lastChain;
                int paper = row.Paper;
                lastChain = row.Chain;

                // Rows with paper 0 are skipped only after their chain has been recorded, so they
                // still count as the previous row for the next one.
                if (paper == 0) { continue; }
                int p = paper - 1;
                var text = row.Text ?? "";

                // Standalone headlines: the drawn one becomes the lead.
                if (lastChain == 0 && filler[p] >= 0)
                {
                    // The counter drops by one for each standalone row, and the row that brings it
                    // to -1 becomes the lead. For a draw of 2, the rows take it to 1, 0 and then
                    // -1.
                    filler[p]--;
                    if (filler[p] == -1)
                    {
                        Headlines[p * Slots] = new Headline { Text = text };
                    }
                }

                // Chain resumption: one draw in twenty lights up a dormant chain.
                if (lastChain != 0 && prevChain != 0 && CurrentChain[p] == 0 && filler[p] != ChainPlaced
                    && lastChain != prevChain + 1 && rand.Rand(ChainResumeChance) == 0)
                {
                    // Resumption needs a chain row that follows another chain row without
                    // continuing it by one, and a paper with no current chain. Rand is drawn only
                    // when every other test passes, so reordering these conditions changes all
                    // later draws from this generator.
                    CurrentChain[p] = lastChain;
                    filler[p] = ChainPlaced;
                    Headlines[p * Slots] = new Headline { Text = text };
                }

                // A paper at chain 4 takes a row with chain 5, and a paper with no chain takes any
                // row with chain 1; a chain row replaces a standalone lead picked earlier in the
                // pass.
                if (CurrentChain[p] + 1 == lastChain && filler[p] != ChainPlaced)
                {
                    CurrentChain[p]++;
                    filler[p] = ChainPlaced;
                    Headlines[p * Slots] = new Headline { Text = text };
                }

                // A follow-up story can cross over another paper's chain.
                if ((CurrentChain[(p + 1) % Papers] + 1 == lastChain || CurrentChain[(p + 2) % Papers] + 1 == lastChain)
                    && filler[p] != ChainPlaced)
                {
                    // When either other paper stands one short of this row's chain, this paper
                    // takes the row as its lead and its own counter rises by one; those other
                    // counters may already have moved earlier in this pass.
                    CurrentChain[p]++;
                    filler[p] = ChainPlaced;
                    Headlines[p * Slots] = new Headline { Text = text };
                }
            }

            // A paper that printed a standalone headline drops its chain.
            for (int p = 0; p < Papers; p++)
            {
                // Filler is -1 only when the standalone row kept the lead, so a paper whose lead
                // went to a chain row, or that never reached its drawn row, keeps its chain.
                if (filler[p] == -1) { CurrentChain[p] = 0; }
            }
        }

        /// <summary>Fills the {city}, {rand(from,to)} and airline-number placeholders of each
        /// paper's lead headline, then moves pending overrides into free slots.</summary>
        public void Interpolate(World w)
        {
            // A fresh generator with Reload's seed, so the draws here repeat Reload's sequence
            // from its start.
            var rand = new TeakRand(Seed(w));
            var cities = w.Data.Cities.All;

            for (int p = 0; p < Papers; p++)
            {
                var headline = Headlines[p * Slots];
                var s = headline.Text ?? "";

                // Caps substitutions per headline at 100, so a replacement that itself contains
                // braces cannot loop forever.
                for (int guard = 0; guard < 100; guard++)
                {
                    // Scanning from the right, the first '}' met at depth 0 and the '{' that
                    // returns depth to 0 bound the rightmost outermost tag. In "a{{city}}b" the
                    // tag read is therefore "{city}", inner braces included.
                    int open = -1, last = -1, depth = 0;
                    for (int i = s.Length - 1; i >= 0; i--)
                    {
                        if (s[i] == '}') { if (depth == 0) { last = i; } depth++; }
                        if (s[i] == '{') { depth--; if (depth == 0) { open = i; break; } }
                    }
                    if (open == -1 || last == -1) { break; }

                    var tag = s.Substring(open + 1, last - open - 1);
                    string replacement = null;
                    // A single-brace city tag draws a new city and stores it; when there are no
                    // cities, the stored value is used instead, which starts as an empty string.
                    if (string.Equals(tag, "city", System.StringComparison.OrdinalIgnoreCase))
                    {
                        if (cities.Count > 0) { FlexiCity[p] = cities[rand.Rand(cities.Count)].Name; }
                        replacement = FlexiCity[p];
                    }
                    else if (string.Equals(tag, "{city}", System.StringComparison.OrdinalIgnoreCase)) { replacement = FlexiCity[p]; }
                    else if (tag.Length >= 5 && string.Equals(tag.Substring(0, 5), "rand(", System.StringComparison.OrdinalIgnoreCase))
                    {
                        // For "rand(5,9)", the text after "rand(" splits on ')' and ',' into "5"
                        // and "9", which gives Rand(5) + 5.
                        var parts = tag.Substring(5).Split(new[] { ')', ',' }, System.StringSplitOptions.RemoveEmptyEntries);
                        int from = parts.Length > 0 ? CsvTable.Atoi(parts[0]) : 0;
                        int to = parts.Length > 1 ? CsvTable.Atoi(parts[1]) : 0;
                        FlexiNumber[p] = rand.Rand((to - from) + 1) + from;
                        replacement = FlexiNumber[p].ToString();
                    }
                    else if (string.Equals(tag, "{rand}", System.StringComparison.OrdinalIgnoreCase)) { replacement = FlexiNumber[p].ToString(); }
                    else if (CsvTable.Atoi(tag) > 0) { replacement = w.Players[(CsvTable.Atoi(tag) - 1) % Player.Count].Airline; }

                    // A tag of none of the known forms leaves replacement null and ends
                    // substitution, so that tag and every tag to its left stay in the text; a
                    // positive number such as {2} becomes the airline of player (2 - 1) mod
                    // Player.Count.
                    if (replacement == null) { break; }
                    // Replaces the tag together with its braces; the next pass rescans the whole
                    // new string from the right.
                    s = s.Substring(0, open) + replacement + s.Substring(last + 1);
                }

                // Writes the result into the slot's existing Headline object.
                headline.Text = s;

                // Each queued override of this paper moves into the first empty live slot; an
                // override that finds no empty slot stays queued for a later call.
                for (int j = 0; j < Slots; j++)
                {
                    if (!Overrides[p * Slots + j].IsEmpty)
                    {
                        for (int i = 0; i < Slots; i++)
                        {
                            if (Headlines[p * Slots + i].IsEmpty)
                            {
                                IsInteresting = true;
                                Headlines[p * Slots + i] = Overrides[p * Slots + j];
                                Overrides[p * Slots + j] = new Headline();
                                break;
                            }
                        }
                    }
                }
            }
        }

        public void SortByPriority()
        {
            // A bubble pass that steps back after every swap.
            for (int paper = 0; paper < Papers; paper++)
            {
                int number = paper * Slots;
                // Sorts by descending Priority, comparing only adjacent pairs that are both
                // non-empty, so an empty slot splits the paper into runs that are sorted
                // separately.
                for (int i = 0; i < 9; i++)
                {
                    if (Headlines[number + i].Priority < Headlines[number + i + 1].Priority
                        && !Headlines[number + i].IsEmpty && !Headlines[number + i + 1].IsEmpty)
                    {
                        (Headlines[number + i], Headlines[number + i + 1]) = (Headlines[number + i + 1], Headlines[number + i]);
                        // After a swap, the loop steps back one pair. For priorities 5, 20, 10 it
                        // swaps to 20, 5, 10, rechecks index 0, then swaps to 20, 10, 5.
                        i -= 2;
                        if (i < -1) { i = -1; }
                    }
                }
            }
        }

        public void Comparison(World w)
        {
            var players = w.Players; int local = w.LocalPlayer; var bridge = w.OperationsBridge;
            int date = w.Clock.Date;
            // Runs on days after 8 whose remainder divided by 4 is 2, that is days 10, 14, 18 and
            // so on, and draws one of eight comparisons.
            if (date > 8 && (date & 3) == 2)
            {
                int best = -1, second = -1;
                var rand = new TeakRand(Seed(w));
                int pick = rand.Rand(8);
                switch (pick)
                {
                    case 0:
                        best = BestWithTieStop(players, p => bridge.Planes(w, p).Count);
                        // Priority is Slots, or 20 when the winner is the local player; the
                        // threshold also reuses Slots, so the headline needs more than 10 planes.
                        if (best >= 0 && bridge.Planes(w, players[best]).Count > Slots)
                        {
                            AddOverride(1, 2050, "PLANES", best * 100, Slots + (best == local ? Slots : 0), players[best].Airline);
                        }
                        break;
                    case 1:
                        best = BestWithTieStop(players, p => p.Image);
                        // Second is the best image among the remaining players other than best;
                        // because the test is a strict >, ties keep the lower index.
                        for (int i = 0; i < Player.Count; i++) { if (!players[i].IsOut && i != best && (second == -1 || players[i].Image > players[second].Image)) { second = i; } }
                        if (best >= 0 && second != -1 && players[best].Image > 100)
                        {
                            AddOverride(1, 2051, "LIEBSTE", best * 100, Slots + (best == local ? Slots : 0), players[best].Airline, players[second].Airline);
                        }
                        break;
                    case 2:
                        best = BestWithTieStop(players, p => bridge.RouteCount(w, p));
                        if (best >= 0 && bridge.RouteCount(w, players[best]) > 30)
                        {
                            AddOverride(1, 2052, "ROUTEN", best * 100, Slots + (best == local ? Slots : 0), players[best].Airline, bridge.RouteCount(w, players[best]));
                        }
                        break;
                    case 3:
                        best = BestWithTieStop(players, p => p.Money);
                        if (best >= 0 && players[best].Money > 25000000L)
                        {
                            AddOverride(1, 2053, "GELD", best * 100, Slots + (best == local ? Slots : 0), players[best].Airline);
                        }
                        break;
                    case 4: case 5:
                        bool pilot = pick == 4;
                        int prof = pilot ? WorkerType.Pilot : WorkerType.Attendant, wanted = pilot ? 2080 : 2081;
                        string picture = pilot ? "PILOT" : "STEWARD";
                        // Here best indexes the worker list, not the player array; scanning from
                        // the end with a strict > gives ties to the worker nearest the end.
                        for (int i = w.Workers.Workers.Count - 1; i >= 0; i--)
                        {
                            if (w.Workers.Workers[i].Employer == local && w.Workers.Workers[i].Type == prof && (best == -1 || w.Workers.Workers[i].Talent > w.Workers.Workers[best].Talent))
                            {
                                best = i;
                            }
                        }
                        // A local worker with talent above 90 gets the headline; otherwise a
                        // random player is drawn, and nothing is queued when that draw is the
                        // local player or one who is out.
                        if (best != -1 && w.Workers.Workers[best].Talent > 90)
                        {
                            AddOverride(2, wanted, picture, 0, 20, players[local].Airline, players[local].Name, w.Workers.Workers[best].Name);
                        }
                        else
                        {
                            int id = rand.Rand(Player.Count);
                            if (!players[id].IsOut && id != local) { AddOverride(2, wanted, picture, 0, 20, players[id].Airline, players[id].Name, w.Workers.RandomName(pilot)); }
                        }
                        break;
                    case 6:
                        // Unlike BestWithTieStop, this scan does not stop at a tie, and the lowest
                        // index wins ties.
                        for (int i = 0; i < Player.Count; i++) { if (!players[i].IsOut && (best == -1 || players[i].Counters.Passengers > players[best].Counters.Passengers)) { best = i; } }
                        if (best >= 0) { AddOverride(2, 2082, "PASSAG", 0, Slots, players[best].Airline, players[best].Counters.Passengers); }
                        break;
                    case 7:
                        // The plane in the worst condition across all airlines.
                        int worst = int.MaxValue; string trashed = null;
                        // Best starts at -1, so the first plane seen always counts, and a later
                        // plane replaces it only with a strictly lower condition; best is a player
                        // index and goes into the picture offset shifted left by 48.
                        for (int q = 0; q < Player.Count; q++)
                        {
                            if (players[q].IsOut) { continue; }
                            var list = bridge.Planes(w, players[q]);
                            for (int j = list.Count - 1; j >= 0; j--)
                            {
                                if (best == -1 || list[j].Condition < worst) { best = q; worst = list[j].Condition; trashed = list[j].Name; }
                            }
                        }
                        if (best != -1 && worst < 50)
                        {
                            AddOverride(2, 2083, "TRASHP0", (long)best << 48, Slots, players[best].Airline, trashed);
                        }
                        break;
                }
            }

            // LastRocketFlags is copied only after both rocket checks, so each check compares the
            // current flags against the state saved by the previous call.
            if (w.Difficulty == 5)
            {
                if (date == 2) { AddOverride(1, 2070, null, 0, 5); }
                if (date == 3) { AddOverride(0, 2071, null, 0, 5); }
                if (date == 5) { AddOverride(2, 2072, null, 0, 5); }
                if (date == 9) { AddOverride(1, 2073, null, 0, 5); }
                RocketPartHeadline(w, 7, 2060, "INTRVIEW", 15);
                RocketPartHeadline(w, 127, 2061, null, 20);
                foreach (var p in players) { p.Counters.LastRocketFlags = p.Counters.RocketFlags; }
            }
        }

        private void RocketPartHeadline(World w, int mask, int textId, string picture, int priority)
        {
            // If any player already held every bit of the mask at the last snapshot, nothing is
            // queued; otherwise the first player in array order who now holds all the bits gets
            // the headline. Mask 7 needs bits 0 to 2, and mask 127 needs bits 0 to 6.
            foreach (var p in w.Players) { if ((p.Counters.LastRocketFlags & mask) == mask) { return; } }
            foreach (var p in w.Players)
            {
                if ((p.Counters.RocketFlags & mask) == mask)
                {
                    AddOverride(1, textId, picture, 0, priority + (p.Index == w.LocalPlayer ? Slots : 0), p.Airline);
                    return;
                }
            }
        }

        private static int BestWithTieStop(Player[] players, System.Func<Player, long> value)
        {
            int best = -1;
            for (int i = 0; i < players.Length; i++)
            {
                if (players[i].IsOut) { continue; }
                // Skips players who are out and keeps the first highest value, but stops at the
                // first later player who ties the current best: for values 5, 8, 8, 12 it returns
                // 1 and never reaches 12. It returns -1 when every player is out, and the delegate
                // runs several times per player.
                if (best == -1 || value(players[i]) > value(players[best])) { best = i; }
                else if (value(players[i]) == value(players[best])) { break; }
            }
            return best;
        }
    }
}
