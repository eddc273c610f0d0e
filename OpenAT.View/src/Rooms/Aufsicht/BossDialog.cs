/*
 * Drives the Boss conversation. An opening handler chooses between ending, a question menu, a
 * mission introduction, a takeover story or a briefing, and numbered handlers then chain line ids
 * to one another. The briefing gives a ranking report and its verdict, then reviews each airline
 * in turn, with the session's Par1 as the review index and Par3 counting reviews already given.
 * Both are zeroed before the report. BossDialog registers its handlers through its DialogTree base
 * in the constructor, while BossDialogLoop registers the report, review and question handlers with
 * DialogActions before the first scene loads.
 */
using System;
using System.Text;
using OpenAT.Sim;
using OpenAT.Sim.Missions;
using OpenAT.View.UI;
using OpenAT.View.UI.Dialog;
using UnityEngine;

namespace OpenAT.View.Rooms.Aufsicht
{
    [DialogScript(Talkers.Boss)]
    public sealed class BossDialog : DialogTree
    {
        /// <summary>
        /// One generator shared by every session; it picks among the variant lines, so repeated
        /// talks can differ.
        /// </summary>
        private static readonly System.Random Rng = new System.Random();

        /// <summary>
        /// Yields null when the session's stage is not an AufsichtRoom, which is why callers use ?.
        /// before turning the camera.
        /// </summary>
        private static AufsichtRoom Room(DialogSession d) => d.Stage as AufsichtRoom;
        private static BriefingLog Log(DialogSession d) => BriefingLog.Of(d.World);

        public BossDialog() : base("Boss")
        {
            Open(d =>
            {
                var w = d.World;
                // Any Par1 of 10000 or more ends the talk before a single line is said.
                if (d.Par1 >= 10000) { d.End(); return; }
                if (d.Par1 == 2) { d.Say(4000); return; } // the quiz
                if (d.Medium == DialogMedium.Phone) { d.Say(4001); return; }
                if (d.Par1 == 1)
                {
                    // On date 0 the introduction is given instead of a briefing, and difficulties
                    // -1 and 0 take the extra 700/701 lines first.
                    if (w.Clock.Date == 0)
                    {
                        if (w.Difficulty == -1 || w.Difficulty == 0) d.Say(700);
                        else MissionIntro(d);
                        return;
                    }
                    // The takeover chain starting at 5000 reads Takeover without a null check, so
                    // it must only be entered from here, where Takeover is known to be set.
                    if (Log(d).Takeover != null) { d.Say(5000); return; }
                    d.Say(2000 + Rng.Next(4));
                    return;
                }
                d.Say(4000);
            });

            On(700, d => d.Say(701));
            On(701, MissionIntro);
            On(1000, d => d.Say(1001));
            On(1100, d => d.Say(1101));
            On(1200, d => d.Say(1201));
            On(1201, d => d.Say(1202));
            // MissionCities fills the seven placeholders, so the text is built here and shown with
            // SayText rather than looked up by id alone.
            On(1300, d => d.SayText(1301, DialogText.Get(d.Assets, "Boss", 1301, MissionCities(d.World)) ?? "")); // %7, the six missions
            On(1301, d => d.Say(1302));
            On(1302, d => d.Say(1303));
            On(1400, d => d.Say(1401));
            On(1500, d => d.Say(1501));
            On(1501, d => d.Say(1502));
            // Pairs each tenth line with the line after it, e.g. 1630 leads to 1631; 1800 and 1600
            // are not covered by these loops.
            for (var t = 1610; t <= 1700; t += 10) Say(t, t + 1);
            for (var t = 1810; t <= 1900; t += 10) Say(t, t + 1);
            // The last line of each base mission's introduction chain leads to 1999, which ends
            // the talk.
            On(new[] { 1001, 1101, 1202, 1303, 1401, 1502 }, d => d.Say(1999));
            On(1999, d => d.End());

            On(5000, d =>
            {
                var t = Log(d).Takeover;
                d.Say(5001, t.Acquirer.Airline, t.Target.Airline);
            });
            On(5001, d =>
            {
                var t = Log(d).Takeover;
                // A buyout line takes the acquirer's name twice: as first and as third argument.
                if (t.Mode == TakeoverMode.Buyout) d.Say(5010, t.Acquirer.Airline, t.Target.Airline, t.Acquirer.Airline);
                else d.Say(5020, t.Acquirer.Airline, t.Target.Airline);
            });
            On(new[] { 5010, 5020 }, d => d.Say(5030, Log(d).Takeover.Target.Airline));
            On(5030, d =>
            {
                // If the local player's airline was the target, the game ends as lost; otherwise
                // 5041 leads on to the usual report or review.
                if (Log(d).Takeover.Target.Index == d.World.LocalPlayer) GameOver(d, lost: true);
                else d.Say(5041);
            });
            On(new[] { 2000, 2001, 2002, 2003, 2081, 5041 }, d =>
            {
                // Resetting the three counters makes Review start at the first entry with the
                // first intro variant.
                d.Par1 = 0; d.Par2 = 0; d.Par3 = 0;
                var report = ReportBase(d.World.Difficulty);
                // With no report id for this difficulty, or no report stored, the ranking is
                // skipped and reviews begin at once.
                if (report == 0 || Log(d).Report == null) { Review(d); return; }
                // Saying the report id leads to the handler BossDialogLoop registered for that id,
                // which calls Report.
                d.Say(report);
            });
        }

        private static void MissionIntro(DialogSession d)
        {
            var difficulty = d.World.Difficulty;
            // Each mission gets its own block of ten line ids: difficulty 42 gives 1800 + 2 × 10 =
            // 1820, then 1821 through the loop in the constructor.
            if (Mission.IsAtfs(difficulty)) { d.Say(1800 + (difficulty - 40) * 10); return; }
            // Difficulty 13 gives 1630 and fills in the crisis city's name, but only on an
            // in-person talk with Par1 of 1.
            if (difficulty == 13 && d.Par1 == 1)
            {
                d.Say(1600 + (difficulty - 10) * 10, CityName(d.World, d.World.CrisisCityId));
                return;
            }
            if (Mission.IsAddOn(difficulty)) { d.Say(1600 + (difficulty - 10) * 10); return; }
            // Base missions step by 100, e.g. difficulty 2 gives 1200, then 1201, 1202 and 1999.
            d.Say(1000 + difficulty * 100);
        }

        /// <summary>
        /// Maps a difficulty to the first id of its report block, or 0 when it fits no family. For
        /// example, base 3 gives 6300, add-on 13 gives 7100 + 2 × 100 = 7300 and mission 45 gives
        /// 8500 + 4 × 100 = 8900.
        /// </summary>
        private static int ReportBase(int mission)
        {
            if (Mission.IsBase(mission)) return 6000 + mission * 100;
            if (Mission.IsAddOn(mission)) return 7100 + (mission - 11) * 100;
            if (Mission.IsAtfs(mission)) return 8500 + (mission - 41) * 100;
            return 0;
        }

        private static bool IsReport(int id, int offset)
        {
            // An id matches when its last two digits equal the offset and it falls in one of the
            // three report ranges; 6302 with offset 2 matches.
            if (id % 100 != offset) return false;
            if (id >= 6000 && id <= 6504) return true;
            if (id >= 7100 && id <= 8004) return true;
            return id >= 8500 && id <= 9404;
        }

        private static object[] MissionCities(World w)
        {
            var names = new object[7];
            // Slot i holds the name of mission city i, and an empty string when that id is 0; the
            // home city always sits in the seventh slot.
            for (var i = 0; i < 6; i++) names[i] = w.MissionCityIds[i] != 0 ? CityName(w, w.MissionCityIds[i]) : "";
            names[6] = CityName(w, w.HomeCity);
            return names;
        }

        private static string CityName(World w, int id)
        {
            // A linear search over all cities; an unknown id yields an empty string instead of
            // failing.
            foreach (var c in w.Data.Cities.All) if (c.Id == id) return c.Name;
            return "";
        }

        /// <summary>
        /// The missions listed here rate players in money, and Report formats their ratings through
        /// UiKit.Money; every other mission uses UiKit.Thousands.
        /// </summary>
        private static bool MoneyMetric(int mission) => mission is 2 or 11 or 16 or 41 or 49 or 50;

        private static void GameOver(DialogSession d, bool lost)
        {
            d.OpenMenu(new GameOverMenu(lost));
        }

        internal static void Review(DialogSession d)
        {
            var log = Log(d);
            if (d.Par1 >= log.Reviews.Count)
            {
                Room(d)?.Look(0);
                d.Say(2102);
                return;
            }
            var review = log.Reviews[d.Par1];
            Room(d)?.LookAtPlayer(review.Player.Index);
            int comment;
            // The comment base chooses a block of desk remarks of varying size: for example, 2025
            // picks one of 20250 to 20257 and an unlisted base one of 20240 to 20249.
            switch (review.ImageCommentBase)
            {
                case 0: comment = 20200 + Rng.Next(3); break;
                case 2021: comment = 20210 + Rng.Next(3); break;
                case 2026: comment = 20260 + Rng.Next(5); break;
                case 2025: comment = 20250 + Rng.Next(8); break;
                default: comment = 20240 + Rng.Next(10); break;
            }
            // 2010(+d) intro, then the metric line
            var intro = DialogText.Get(d.Assets, "Boss", 2010 + Math.Min(d.Par3, 3), review.Player.Airline) ?? "";
            var desk = DialogText.Get(d.Assets, "Boss", comment, review.Player.Airline) ?? "";
            d.SayText(12040, intro + " " + desk);
        }

        // the verdict on one airline: fleet, crew, or out
        internal static void ReviewVerdict(DialogSession d)
        {
            var log = Log(d);
            var review = log.Reviews[d.Par1];
            var player = review.Player;
            var reason = log.OutReasonOf(player.Index);
            // Insolvent and taken-over airlines get a single verdict line instead of fleet and
            // crew remarks, and their own follow-up chains.
            if (reason == OutReason.Insolvent) { d.Say(20230 + Rng.Next(2)); return; }
            if (reason == OutReason.Takeover) { d.Say(3000, player.Airline); return; }
            int fleet;
            // Average condition picks the fleet line in steps: 75 falls below 80, giving 2032,
            // while 90 and above draws one of three lines.
            if (review.Planes == 0) fleet = 2035;
            else if (review.AverageCondition < 40) fleet = 2030;
            else if (review.AverageCondition < 60) fleet = 2031;
            else if (review.AverageCondition < 80) fleet = 2032;
            else if (review.AverageCondition < 90) fleet = 2033;
            else fleet = new[] { 2034, 2037, 2038 }[Rng.Next(3)];
            int crew;
            // With no planes the crew remark cannot rest on quality: player index 3 gets 2040 or
            // 2041, and every other player one of three fixed lines.
            if (review.Planes == 0) crew = player.Index == 3 ? 2040 + Rng.Next(2) : new[] { 2043, 2046, 2047 }[Rng.Next(3)];
            else if (review.AverageCrewQuality < 40) crew = 2040;
            else if (review.AverageCrewQuality < 60) crew = 2041;
            else if (review.AverageCrewQuality < 70) crew = 2042;
            else if (review.AverageCrewQuality < 80) crew = new[] { 2043, 2046, 2047 }[Rng.Next(3)];
            else crew = 2044;
            var text = new StringBuilder();
            text.Append(DialogText.Get(d.Assets, "Boss", fleet, player.Airline) ?? "");
            // An extra remark is added only when planes exist but not a single passenger was
            // satisfied.
            if (review.Planes > 0 && player.Statistics.Total(OpenAT.Sim.Stats.StatId.SatisfiedPassengers) == 0)
                text.Append(' ').Append(DialogText.Get(d.Assets, "Boss", 2036, player.Airline) ?? "");
            text.Append(' ').Append(DialogText.Get(d.Assets, "Boss", crew, player.Airline) ?? "");
            // The id 2040 is chosen so that its handler in BossDialogLoop moves on to the next
            // review.
            d.SayText(2040, text.ToString());
        }

        internal static void NextReview(DialogSession d)
        {
            d.Par1++;
            d.Par3++;
            Review(d);
        }

        internal static void Report(DialogSession d, int r)
        {
            var w = d.World;
            var report = Log(d).Report;
            // The text starts with a fixed markup token, and each rated airline is appended to it,
            // while numbers collects the same pairs for the numbers panel.
            var text = new StringBuilder("[[BO\\6001]]");
            var numbers = new StringBuilder();
            var money = MoneyMetric(w.Difficulty);
            var first = true;
            for (var p = 0; p < 4; p++)
            {
                // A negative rating leaves that player out of both lists.
                if (report.Ratings[p] < 0L) continue;
                var value = money ? UiKit.Money(report.Ratings[p]) : UiKit.Thousands(report.Ratings[p]);
                // Entries are separated by ", " in the spoken text and by 'µ' in the numbers
                // string: two airlines A and B give "A: x, B: y." and "A: xµB: y".
                if (!first) { text.Append(", "); numbers.Append('µ'); }
                first = false;
                text.Append(w.Players[p].Airline).Append(": ").Append(value);
                numbers.Append(w.Players[p].Airline).Append(": ").Append(value);
            }
            text.Append('.');
            // Shown as r + 1, so the handler for that id calls ReportVerdict next.
            d.SayText(r + 1, text.ToString());
            d.Numbers.Set(d.Stage.App.Ui.Kit, numbers.ToString());
            d.CanCancelEmpty = true;
        }

        internal static void ReportVerdict(DialogSession d, int r)
        {
            var w = d.World;
            var report = Log(d).Report;
            // Clears the numbers panel that Report filled.
            d.Numbers.Set(d.Stage.App.Ui.Kit, null);
            var leader = w.Players[report.Leader];
            // While the game goes on, line r + 2 names the leader and its handler starts the
            // reviews. For reports 6300 and 6500, a leader rated at zero or below skips straight
            // to Review.
            if (!report.Ended)
            {
                if ((r == 6300 || r == 6500) && report.Ratings[report.Leader] <= 0L)
                    Review(d);
                else
                    d.Say(r + 2, leader.Airline);
                return;
            }
            // With several winners their names are joined by ", " under r + 4; otherwise r + 3
            // names the sole winner, or the leader when the list is empty. Both ids lead to
            // EndOfGame.
            if (report.Winners.Count > 1)
            {
                var names = new StringBuilder();
                foreach (var p in report.Winners)
                {
                    if (names.Length > 0) names.Append(", ");
                    names.Append(p.Airline);
                }
                d.Say(r + 4, names.ToString());
            }
            else d.Say(r + 3, report.Winners.Count == 1 ? report.Winners[0].Airline : leader.Airline);
        }

        internal static void EndOfGame(DialogSession d)
        {
            var log = Log(d);
            // The menu reports a loss whenever the log does not count the local player as a
            // winner.
            GameOver(d, !log.Won(d.World.LocalPlayer));
        }
    }

    /// <summary>
    /// Registers the report, review and question handlers for dialog 12 with DialogActions; each
    /// handler returns true.
    /// </summary>
    internal static class BossDialogLoop
    {
        /// <summary>
        /// Running before the first scene loads means the handlers exist before any talk with the
        /// Boss can start.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.BeforeSceneLoad)]
        private static void Register()
        {
            // the mission reports, their verdicts, review and endings
            for (var report = 6000; report <= 9400; report += 100)
            {
                // These two skips leave the blocks 6000 to 6500, 7100 to 8000 and 8500 to 9400,
                // each with five handlers from r to r + 4.
                if (report is > 6500 and < 7100) continue;
                if (report is > 8000 and < 8500) continue;
                // A for loop shares one variable across iterations, so the copy gives each closure
                // its own report id.
                var r = report;
                DialogActions.On(12, r, d => { BossDialog.Report(d, r); return true; });
                DialogActions.On(12, r + 1, d => { BossDialog.ReportVerdict(d, r); return true; });
                DialogActions.On(12, r + 2, d => { BossDialog.Review(d); return true; });
                DialogActions.On(12, r + 3, d => { BossDialog.EndOfGame(d); return true; });
                DialogActions.On(12, r + 4, d => { BossDialog.EndOfGame(d); return true; });
            }
            DialogActions.On(12, 12040, d => { BossDialog.ReviewVerdict(d); return true; });
            DialogActions.On(12, 2040, d => { BossDialog.NextReview(d); return true; });
            DialogActions.On(12, 3002, d => { BossDialog.NextReview(d); return true; });
            DialogActions.On(12, 3000, d =>
            {
                d.Say(3001, BriefingLog.Of(d.World).Reviews[d.Par1].Player.Airline);
                return true;
            });
            // Both insolvency lines from ReviewVerdict lead here, and so does the takeover chain
            // through 3001, which likewise ends the game when the airline is the local player.
            DialogActions.On(12, 20230, 20231, OutVerdict);
            DialogActions.On(12, 3001, d =>
            {
                if (BriefingLog.Of(d.World).Reviews[d.Par1].Player.Index == d.World.LocalPlayer)
                    d.OpenMenu(new GameOverMenu(lost: true));
                else d.Say(3002);
                return true;
            });
            DialogActions.On(12, 2102, d => { d.End(); return true; });

            DialogActions.On(12, 4000, 4001, d =>
            {
                // Difficulty -1 offers choice 4011 in place of 4010; both menus offer 4012, which
                // ends the talk.
                if (d.World.Difficulty == -1) d.Choices(4011, 4012);
                else d.Choices(4010, 4012);
                return true;
            });
            DialogActions.On(12, 4010, d => { d.Say(4050); return true; });
            DialogActions.On(12, 4050, d =>
            {
                var w = d.World;
                var mission = w.Difficulty;
                // Mission-specific follow-ups: mission 45 gives 4089, and add-on 19 gives 4079 and
                // also shows numbers for 4099.
                if (Mission.IsAtfs(mission)) { d.Say(4084 + (mission - 40)); return true; }
                if (Mission.IsAddOn(mission))
                {
                    if (mission == 13) d.Say(4070 + (mission - 10), Name(w, w.CrisisCityId));
                    else d.Say(4070 + (mission - 10));
                    if (mission == 19) d.ShowNumbers(4090 + (mission - 10));
                    return true;
                }
                if (mission == 3)
                {
                    // the mission's cities, home last
                    var names = new object[7];
                    // Unlike MissionCities, a zero city id is looked up here; with no match, Name
                    // returns an empty string.
                    for (var i = 0; i < 6; i++) names[i] = Name(w, w.MissionCityIds[i]);
                    names[6] = Name(w, w.HomeCity);
                    d.SayText(4063, DialogText.Get(d.Assets, "Boss", 4063, names) ?? "");
                    return true;
                }
                d.Say(4060 + mission);
                return true;
            });
            DialogActions.On(12, 4011, d =>
            {
                // The simulation decides which line answers the request, and the chosen id then
                // steers the talk.
                d.Say(OpenAT.Sim.Hall.AirportExpansion.Decide(d.World));
                return true;
            });

            DialogActions.On(12, 4113, d => { d.Choices(4120, 4121); return true; });
            DialogActions.On(12, 4120, d =>
            {
                var result = d.World.Execute(new OpenAT.Sim.Hall.RequestAirportExpansionCommand(d.World.LocalPlayer));
                if (!result.Ok) Debug.Log($"OpenAT boss: expansion refused: {result}");
                d.Say(4130);
                return true;
            });
            DialogActions.On(12, 4121, d => { d.Say(4131); return true; });

            // Every closing line of the question branch ends the talk, or on the phone first says
            // 4999.
            foreach (var row in new[] { 4012, 4130, 4131, 4110, 4111, 4112, 4114, 4115, 4060, 4061, 4062, 4063, 4064, 4065 })
                DialogActions.On(12, row, EndTalk);
            for (var t = 4070; t <= 4094; t++)
                DialogActions.On(12, t, EndTalk);
            DialogActions.On(12, 4999, d => { d.End(); return true; });
        }

        /// <summary>
        /// Searches the cities in order and returns an empty string for an unknown id.
        /// </summary>
        private static string Name(World w, int id)
        {
            foreach (var c in w.Data.Cities.All) if (c.Id == id) return c.Name;
            return "";
        }

        private static bool EndTalk(DialogSession d)
        {
            if (d.Medium == DialogMedium.Phone) d.Say(4999);
            else d.End();
            return true;
        }

        private static bool OutVerdict(DialogSession d)
        {
            var log = BriefingLog.Of(d.World);
            var review = log.Reviews[d.Par1];
            if (review.Player.Index == d.World.LocalPlayer)
                d.OpenMenu(new GameOverMenu(lost: true));
            else
                BossDialog.NextReview(d);
            return true;
        }
    }
}
