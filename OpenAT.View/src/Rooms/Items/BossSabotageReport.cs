/*
 * Walks the boss through the day's sabotage report inside his office dialog, one report line at a
 * time. The opening hook starts the walk only for an opening with Par1 1, not by phone, on a
 * nonzero date, with no takeover logged and a report for today that has lines. The intro, act,
 * verdict and fine handlers then chain on dialog ids, each through Guard. Two static fields carry
 * the walk between handlers: _active gates it and _index names the current line, which moves on
 * only in the 2070–2072 and 2074 replies.
 */
using OpenAT.Sim;
using OpenAT.Sim.Items;
using OpenAT.Sim.Missions;
using OpenAT.View.UI.Dialog;
using OpenAT.View.UI;
using UnityEngine;

namespace OpenAT.View.Rooms.Items
{
    /// <summary>
    /// تقرير التخريب اليومي في حوار المكتب: يمر على سطور التقرير واحداً
    /// تلو الآخر.
    /// </summary>
    internal static class BossSabotageReport
    {
        static bool _active;
        static int _index;

        [UnityEngine.RuntimeInitializeOnLoadMethod(UnityEngine.RuntimeInitializeLoadType.AfterSceneLoad)]
        static void Install()
        {
            DialogActions.OnOpen(Talkers.Boss, d =>
            {
                // Cleared first, so a boss conversation that fails the checks below cannot resume
                // a walk left over from an earlier one.
                _active = false;
                World? w = d.World;
                if (w == null || d.Par1 != 1 || d.Medium == DialogMedium.Phone
                    || w.Clock.Date == 0) return false;
                if (BriefingLog.Of(w)?.Takeover != null) return false;
                SabotageReport? report = w.Items.Report;
                // A report from an earlier day is not read out, even if it still has lines.
                if (report == null || report.Lines.Count == 0 || report.Date != w.Clock.Date)
                    return false;
                _active = true;
                _index = 0;
                d.Say(2004);
                return true;
            });

            // ---------------- العرض ----------------
            DialogActions.On(Talkers.Boss, 2004, d => Guard(d, Step));

            // ---------------- التمهيد ----------------
            foreach (int id in new[] { 2050, 2051, 2052, 2053, 2055 })
                DialogActions.On(Talkers.Boss, id, d => Guard(d, s =>
                {
                    // The act line follows the intro. Codes below 100 are offsets into the 2060
                    // block, so code 3 says 2063, while larger codes are used as dialog ids
                    // directly.
                    SabotageReportLine line = Line(s);
                    int code = line.Act.ActCode;
                    s.Say(code < 100 ? 2060 + code : code);
                }));

            // ---------------- الحكم ----------------
            for (int id = 2061; id <= 2065; id++)
                DialogActions.On(Talkers.Boss, id, d => Guard(d, Verdict));

            for (int id = 2075; id <= 2078; id++)
                DialogActions.On(Talkers.Boss, id, d => Guard(d, Verdict));

            for (int id = 2091; id <= 2096; id++)
                DialogActions.On(Talkers.Boss, id, d => Guard(d, Verdict));

            // These replies finish a line. The index moves on before Step, so after the last line
            // Step finds it equal to the count and closes with 2081.
            foreach (int id in new[] { 2070, 2071, 2072, 2074 })
                DialogActions.On(Talkers.Boss, id, d => Guard(d, s => { _index++; Step(s); }));

            // ---------------- الغرامة ----------------
            DialogActions.On(Talkers.Boss, 2073, d => Guard(d, s =>
            {
                SabotageReportLine line = Line(s);
                // Says 2074 with the victim's airline beside the thousands-formatted fine. The
                // 2074 handler above then moves on to the next line.
                s.Say(2074, Airline(s, line.Act.Victim));
                s.ShowNumbers(9992074, UiKit.Thousands(line.Fine));
            }));
        }

        /// <summary>
        /// Acts only while the walk is armed and the index still names a line. Otherwise it returns
        /// false without acting, so a finished or stale walk never reads past the report.
        /// </summary>
        static bool Guard(DialogSession d, System.Action<DialogSession> a)
        {
            SabotageReport? report = d.World?.Items.Report;
            if (!_active || report == null || _index >= report.Lines.Count) return false;
            a(d);
            return true;
        }

        static SabotageReportLine Line(DialogSession d)
            => d.World!.Items.Report!.Lines[_index];

        /// <summary>
        /// Player numbers outside 0–3 give an empty airline name.
        /// </summary>
        static string Airline(DialogSession d, int player)
            => player is >= 0 and < 4 ? d.World!.Players[player].Airline : "";

        static void Step(DialogSession d)
        {
            SabotageReport report = d.World!.Items.Report!;
            if (_index >= report.Lines.Count)
            {
                _active = false;
                d.Say(2081);
                return;
            }

            SabotageReportLine line = report.Lines[_index];
            d.Say(line.IntroId, Airline(d, line.Act.Victim));
        }

        static void Verdict(DialogSession d)
        {
            SabotageReportLine line = Line(d);
            // Comment 2073 leads into the fine, so it names the perpetrator's airline. Every other
            // verdict is said as it is.
            if (line.CommentId == 2073)
                d.Say(2073, Airline(d, line.Act.Perpetrator));
            else
                d.Say(line.CommentId);
        }
    }
}
