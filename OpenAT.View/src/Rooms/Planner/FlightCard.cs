/*
 * Builds and draws the hover card for a planned flight. Lines assembles (text, font) pairs: the
 * flight kind, the route, departure and arrival, the gate state, an optional state line and, when
 * a player and plane are given, the estimated money. Draw sums the heights of those lines to size
 * a box and clamps it onto the screen. It then fills and frames the box and draws each line inside
 * it. With measureOnly set, callers get the clamped box without anything being painted.
 */
using System.Collections.Generic;
using OpenAT.View.Boot;
using OpenAT.View.Render;
using OpenAT.View.UI;
using OpenAT.Sim;
using OpenAT.Sim.Fleet;

namespace OpenAT.View.Rooms.Planner
{
    /// <summary>The card the planner shows for a flight.</summary>
    public static class FlightCard
    {
        public const int Width = 190;
        public const float Delay = 0.35f;

        static readonly UnityEngine.Color32 Paper = new(236, 228, 204, 255), Ink = new(40, 40, 40, 255);

        /// <summary>
        /// Only kind codes 1, 2 and 4 have their own text, and any other value, such as 0 or 3,
        /// falls through to the "kind.auto" text.
        /// </summary>
        public static string KindName(int kind) => kind switch
        {
            4 => PlannerTexts.Get("kind.freight"),
            2 => PlannerTexts.Get("kind.contract"),
            1 => PlannerTexts.Get("kind.route"),
            _ => PlannerTexts.Get("kind.auto"),
        };
        /// <summary>
        /// abs counts hours, so abs / 24 is the day handed to Weekday, whose result is offset by
        /// 3000 to pick the weekday text, and abs % 24 is the hour; for example, abs 50 gives day 2
        /// and "02:00".
        /// </summary>
        public static string DayHour(World w, GameAssets a, int abs) =>
            a.StdText.Get("Schd", 3000 + PlannerRoom.Weekday(w, abs / 24)) + " " + (abs % 24).ToString("00") + ":00";

        /// <summary>Lines to show: the flight, its gate and state, and its estimated money.</summary>
        public static List<(string Text, IFont Font)> Lines(World w, GameAssets a, UiKit kit, Player p, Plane plane, FlightEntry e)
        {
            var list = new List<(string, IFont)>
            {
                (KindName(e.Kind), kit.SmallBlack),
                (w.City(e.From)?.Name + " - " + w.City(e.To)?.Name, kit.SmallBlack),
                (PlannerTexts.Get("dep") + ": " + DayHour(w, a, e.StartAbs), kit.SmallBlack),
                (PlannerTexts.Get("arr") + ": " + DayHour(w, a, e.LandAbs), kit.SmallBlack),
            };
            // A gate warning or GateNone wins over any gate number and shows in red, GateAway
            // shows grey, and a gate of 0 or more is shown 1-based, while any other negative value
            // adds no gate line.
            if (e.GateWarning || e.Gate == FlightEntry.GateNone) list.Add((PlannerTexts.Get("gate.none"), kit.SmallRed));
            else if (e.Gate == FlightEntry.GateAway) list.Add((PlannerTexts.Get("gate.away"), kit.SmallGrey));
            else if (e.Gate >= 0) list.Add((PlannerTexts.Get("gate", e.Gate + 1), kit.SmallBlack));
            // A nonzero Okay selects text 2320 + Okay, and a missing text becomes an empty line
            // rather than null.
            if (e.Okay != 0) list.Add((a.StdText.Get("Auft", 2320 + e.Okay) ?? "", kit.SmallRed));
            // The money lines need both a player and a plane, so without either the card has only
            // the flight, gate and state lines.
            if (p != null && plane != null)
            {
                FlightOps.EstimateResult(w, p, plane, ref e, out long income, out long cost);
                list.Add((PlannerTexts.Get("money.inout", UiKit.Money(income), UiKit.Money(cost)), kit.SmallBlack));
                // Net is shown as an absolute amount under a loss or profit label, and zero counts
                // as profit; for example, income 100 and cost 150 give a red loss of 50.
                long net = income - cost; list.Add((PlannerTexts.Get(net < 0 ? "money.loss" : "money.profit", UiKit.Money(System.Math.Abs(net))), net < 0 ? kit.SmallRed : kit.SmallBlack));
            }
            return list;
        }

        /// <summary>Draws the lines in a box near (x,y), kept on screen. Returns the box that was drawn.</summary>
        public static UnityEngine.RectInt Draw(Screen2D s, int x, int y, int w, List<(string Text, IFont Font)> lines, bool measureOnly = false)
        {
            // The height starts at the padding and adds each line's block height plus a 1 px gap,
            // measured at the same width (w - 10) that the second pass uses, so the box fits the
            // text it later draws.
            int pad = 6, h = pad;
            foreach (var (text, font) in lines)
                h += font.DrawBlock(s, new UnityEngine.RectInt(0, 0, w - 10, 400), text ?? "", UnityEngine.Color.white, TextAlign.Left, true) + 1;
            // The box keeps a 2 px margin on every side, and at the bottom it also leaves 40 px
            // free.
            x = UnityEngine.Mathf.Clamp(x, 2, s.Width - w - 2); y = UnityEngine.Mathf.Clamp(y, 2, s.Height - 40 - h - 2);
            var box = new UnityEngine.RectInt(x, y, w, h);
            if (measureOnly) return box;
            s.FillRect(box, Paper); s.FrameRect(box, Ink);
            // Text starts half the padding plus 1 px below the top edge (4 px with pad 6) and is
            // inset 5 px from the left.
            int yy = y + pad / 2 + 1;
            foreach (var (text, font) in lines)
                yy += font.DrawBlock(s, new UnityEngine.RectInt(x + 5, yy, w - 10, 400), text ?? "", UnityEngine.Color.white, TextAlign.Left, false) + 1;
            return box;
        }
    }
}
