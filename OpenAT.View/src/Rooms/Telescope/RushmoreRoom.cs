/*
 * Draws the mission board as up to four rows, one per player slot, each showing the player's logo
 * and a line built from the mission text: the current rating against the rating from the rule's
 * other mode. Rows rank by rating, highest first, or lowest first in the lowest-wins mission. Out
 * players keep their ranked slot but leave it blank.
 */
using System.Collections.Generic;
using OpenAT.Sim;
using OpenAT.Sim.Missions;
using OpenAT.View.Render;
using OpenAT.View.Rooms.Framework;
using OpenAT.View.Screens;
using OpenAT.View.UI;
using OpenAT.View.UI.Dialog;
using UnityEngine;

namespace OpenAT.View.Rooms.Telescope
{
    /// <summary>The mission board: each player's logo with current score and target, best first.</summary>
    [Room(RoomIds.Rushmore)]
    [ScreenName("rushmore")]
    public sealed class RushmoreRoom : TelescopeRoom
    {
        /// <summary>Mission in which the lowest score wins.</summary>
        private const int LowestWinsMission = 11;
        private const string L = "room/rushmore.gli";
        private static readonly int[] RowY = { 261, 302, 346, 388 };

        protected override string Lib => L;
        protected override string Library => L;
        protected override string? Background => "RUSHMORE";

        protected override void DrawRoom(Render.Screen2D s)
        {
            if (W is not { } w) return;
            // objective scores, best first; out players leave their row empty
            var mission = w.Rules.Get<IMissionRule>();
            int n = System.Math.Min(4, w.Players.Length);
            var rows = new List<(int p, long key, long shown, long top)>();
            for (int p = 0; p < n; p++)
            {
                var pl = w.Players[p];
                long now = mission?.Rating(w, pl, false) ?? 0;
                long top = mission?.Rating(w, pl, true) ?? 0;
                // Negating the score in the lowest-wins mission lets one descending sort serve
                // both cases: scores 5 and 9 become keys -5 and -9, so 5 ranks first.
                rows.Add((p, w.Difficulty == LowestWinsMission ? -now : now, now, top));
            }
            // Equal keys fall back to player index, so ties keep a stable order.
            rows.Sort((x, y) => y.key.CompareTo(x.key) != 0 ? y.key.CompareTo(x.key) : x.p.CompareTo(y.p));
            // the score line's format comes from the mission's text
            int mission1 = w.Difficulty == -1 ? 1 : w.Difficulty;
            string fmt = Assets.StdText.Get("Misc", 1200 + mission1) ?? "%s / %s";

            var font = App.Ui.Kit.BigGrey;
            for (int i = 0; i < rows.Count; i++)
            {
                var r = rows[i];
                // Skipping here, after sorting, still uses up RowY[i], so an out player's row
                // stays empty instead of the rows below moving up.
                if (w.Players[r.p].IsOut) continue;
                int y = RowY[i];
                DrawTex(s, "LOGO0" + r.p, RX + 181, y);
                var text = DialogText.Format(fmt, UiKit.Thousands(r.shown), UiKit.Thousands(r.top));
                s.PushClip(new RectInt(RX, 0, CanvasWidth, CanvasHeight));
                font.Draw(s, RX + 225, y - 1, text, TextAlign.Left);
                s.PopClip();
            }
        }
    }
}
