/*
 * Scripts the mechanic conversation. It tracks an anger level per player in MechAngry: 0 before
 * the first complaint step, 1 after it, and 2 once the mechanic refuses to talk. Other paths cover
 * explanation lines, choosing a maintenance mode (offered ranges shift once MechTrust reaches 2),
 * and three information menus. Entry values in Par1 can jump straight to a line, but anger level 2
 * overrides the normal greeting.
 */
using System;
using OpenAT.Sim;
using OpenAT.Sim.Fleet;
using OpenAT.Sim.Finance;
using OpenAT.View.Rooms.Framework;
using OpenAT.View.Rooms.Makler;
using OpenAT.View.UI;
using OpenAT.View.UI.Dialog;
using OpenAT.View.UI.Menus;
using OpenAT.View.Render;
using UnityEngine;

namespace OpenAT.View.Rooms.Werkstatt
{
    [DialogScript(Talkers.Mechaniker)]
    public sealed class MechanicDialog : DialogTree
    {
        private static int Angry(Player p) { return p.MechAngry; }
        private static void SetAngry(Player p, int v) { p.MechAngry = v; }

        private static void MainList(DialogSession d)
        {
            // The phone offers a shorter main list than an in-person visit.
            if (d.Medium == DialogMedium.Phone) d.Choices(2100, 2102);
            else d.Choices(2000, 2006);
        }

        public MechanicDialog() : base("Mech")
        {
            Open(d =>
            {
                var p = d.Player;
                // Entry values of 10000 or more are spoken as line ids directly; 2, 20 and 21 map
                // to fixed lines.
                if (d.Par1 >= 10000) { d.Say(d.Par1); return; }
                if (d.Par1 == 2) { d.Say(10000); return; }
                if (d.Par1 == 20) { d.Say(1020); return; }
                if (d.Par1 == 21) { d.Say(1021); return; }
                // At anger 2 every ordinary entry goes straight to a refusal, whose handler (388)
                // ends the talk again.
                if (Angry(p) == 2) { d.Say(d.Medium == DialogMedium.Phone ? 5003 : 5002); return; }
                if (d.Medium == DialogMedium.Phone) d.Say(1001);
                else if (d.TalkedToA) d.Say(1002);
                else d.Say(1000);
                d.TalkedToA = true;
            });

            On(new[] { 1000, 1001, 1002, 3005, 2500 }, MainList);

            On(new[] { 2000, 2100 }, d => d.Say(3000));
            On(3000, d => d.Say(3001));
            On(3001, d => d.Say(3002));
            On(3002, d => d.Say(3003));
            On(3003, d => d.Say(d.Player.MechTrust == 2 ? 3004 : 3005));
            On(3004, d => d.Say(3005));

            // Current mode is clamped to 0..3 and selects a reply from 4000 to 4003.
            On(new[] { 2001, 2101 }, d => d.Say(4000 + Mathf.Clamp(d.Player.MechMode, 0, 3)));
            On(new[] { 4000, 4001, 4002, 4003, 4020, 4021 }, d =>
            {
                // Trust 2 offers the four modes 4010 to 4013; lower trust shifts the range to 4011
                // to 4014, dropping mode 0 and adding the trust request.
                if (d.Player.MechTrust == 2) d.Choices(4010, 4013);
                else d.Choices(4011, 4014);
            });
            On(4010, 4013, (d, id) =>
            {
                int mode = id - 4010;
                d.World.Execute(new SetMechModeCommand(d.Player.Index, mode));
                d.Say(4060);
                // The estimate is RepairPrice[mode] × plane count ÷ 30, computed in long and
                // truncated. For example, a price of 900 with 4 planes shows 120.
                d.ShowNumbers(9994060, (long)Maintenance.RepairPrice[mode] * d.Player.Planes.Count / 30);
            });
            On(4014, d =>
            {
                // Trust goes from 1 to 2 here; a player at trust 0 stays there and hears 4020.
                if (d.Player.MechTrust == 1) d.Player.MechTrust = 2;
                d.Say(d.Player.MechTrust == 2 ? 4021 : 4020);
            });

            // On the first date (Date 0) the cost list is skipped with 2500, which shows the main
            // list again.
            On(2002, d => d.Say(d.World.Clock.Date == 0 ? 2500 : 2501));
            On(2501, d =>
            {
                var menu = new NotepadListMenu(MenuIds.PlaneCosts, "gli/list.gli");
                menu.Title0 = d.Assets.StdText.Get("Schd", 1000);
                menu.Title1 = d.Assets.StdText.Get("Schd", 1003);
                foreach (var p in d.Player.Planes.Items)
                    menu.Rows.Add(new NotepadListMenu.Row { Name = p.Name, Value = UiKit.Thousands(p.MaintenanceCosts), Tag = p });
                var kit = d.Stage.App.Ui.Kit;
                menu.DrawTip = (s, x, y, i) => PlaneTips.DrawPlane(s, d.Assets, kit, x + 8, y + 6,
                    (Plane)menu.Rows[i].Tag, null, 166, d.Assets.StdText.Get("Schd", 1003),
                    UiKit.Money(((Plane)menu.Rows[i].Tag).MaintenanceCosts), true, false, 22);
                // Picking a row does nothing; the list is read-only.
                menu.Picked = (i, row) => { };
                d.OpenMenu(menu, 2502, new Vector2Int(200, 300), 0.1f);
            });

            On(2003, d =>
            {
                var menu = new PlaneRepairsMenu();
                d.OpenMenu(menu, 2502, new Vector2Int(200, 300), 0.1f);
            });

            On(2004, d => d.OpenMenu(new BreakdownMenu(), 2502, new Vector2Int(200, 300), 0.1f));

            On(2005, d =>
            {
                d.Say(Angry(d.Player) == 0 ? 5000 : 5001);
            });

            On(new[] { 5000, 2502 }, d =>
            {
                // Besides 5000, reaching 2502 also raises the anger level to 1 before the main
                // list is shown again.
                SetAngry(d.Player, 1);
                MainList(d);
            });
            On(new[] { 5001, 5002, 5003 }, d =>
            {
                SetAngry(d.Player, 2);
                d.End();
                // In person, and only while the current room is the workshop, the refusal also
                // leaves the room.
                if (d.Medium == DialogMedium.Air && d.Stage.App.Rooms.CurrentRoom == RoomIds.Werkstatt) d.Stage.App.Rooms.Leave();
            });
        }
    }
}
