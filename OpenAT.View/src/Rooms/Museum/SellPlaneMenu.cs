/*
 * Lists the player's planes for sale to the museum, sorting those short of crew or with a problem
 * first and marking them red. Each row shows the plane's condition and carries the plane as its
 * tag for the tip box and the pick handler.
 */
using System;
using System.Collections.Generic;
using OpenAT.Sim;
using OpenAT.Sim.Core;
using OpenAT.Sim.Data;
using OpenAT.Sim.Fleet;
using OpenAT.View.Boot;
using OpenAT.View.Rooms.Framework;
using OpenAT.View.Rooms.Makler;
using OpenAT.View.UI;
using OpenAT.View.UI.Dialog;
using OpenAT.View.UI.Menus;

namespace OpenAT.View.Rooms.Museum
{
    /// <summary>Displays planes to sell in a notepad list.</summary>
    public sealed class SellPlaneMenu : NotepadListMenu
    {
        public SellPlaneMenu(World w, Player p, UiKit kit, GameAssets assets)
            : base(MenuIds.SellPlane, "gli/list.gli")
        {
            Title0 = assets.StdText.Get("Schd", 1001);
            Title1 = assets.StdText.Get("Schd", 1002);
            var sellable = new List<Plane>(p.Planes.Items);
            // Risky planes come first; within each group names compare ordinally, with null
            // treated as empty.
            sellable.Sort((a, b) =>
            {
                bool ar = Risky(a), br = Risky(b);
                if (ar != br) return ar ? -1 : 1;
                return string.CompareOrdinal(a.Name ?? "", b.Name ?? "");
            });
            foreach (var pl in sellable)
            {
                Rows.Add(new Row { Name = pl.Name, Value = UiKit.Unit(UiKit.UnitPercent, pl.Condition),
                                   Red = Risky(pl), Tag = pl });
            }
            DrawTip = (s, x, y, i) => PlaneTips.DrawPlane(s, App.Assets, Kit, x + 8, y + 6,
                (Plane)Rows[i].Tag, null, 166);
        }

        public override void Update(InputState input, UnityEngine.Vector2Int l)
        {
            // A left press inside x 216 to 387, y 25 to 212 clears ReEntry before the base list
            // handles the input.
            if (input.LeftDown && l.x >= 216 && l.x <= 387 && l.y >= 25 && l.y <= 212)
            {
                ReEntry = -1;
            }
            base.Update(input, l);
        }

        // Short of crew or with a problem.
        internal static bool Risky(Plane pl) =>
            pl.CrewPilots < pl.Pilots || pl.CrewAttendants < pl.Attendants || pl.Problem != 0;
    }
}
