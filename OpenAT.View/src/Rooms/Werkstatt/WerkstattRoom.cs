/*
 * The workshop room builds its animated actors once in OnCreate, advances them each frame in
 * Animate, draws them back to front in DrawRoom, and routes clicks on the mechanic or the oil spot
 * to dialogs and an item pickup. Three flags read live from the session (guarded, slimed, oil
 * held) decide which hotspots and overlays appear, and at creation which clips are built. The bomb
 * runs on the shared _lit field: mechanic clip 8 sets it at frame 18, the bomb's idle clip picks
 * its explosion clip while it is set, and that clip clears it on start. Two popup menus list the
 * local player's aircraft in pages of 13 rows; one sets repair targets through world commands and
 * a calculator, the other shows incident counts and a per-aircraft detail page.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using OpenAT.Sim;
using OpenAT.Sim.Fleet;
using OpenAT.Sim.Items;
using OpenAT.View.Boot;
using OpenAT.View.Render;
using OpenAT.View.Rooms.Framework;
using OpenAT.View.Screens;
using OpenAT.View.UI;
using OpenAT.View.UI.Dialog;
using OpenAT.View.UI.Menus;
using UnityEngine;

namespace OpenAT.View.Rooms.Werkstatt
{
    /// <summary>
    /// Mechanic's workshop: the mechanic, the aircraft on its stand, the slime with its
    /// bubbles, the bomb, and the oil can that can be picked up.
    /// </summary>
    [Room(RoomIds.Werkstatt), ScreenName("werkstatt")]
    public sealed class WerkstattRoom : RoomScreen
    {
        private const string Lib = "room/werkstat.gli";
        /// <summary>
        /// Hotspot ids passed to Hot and matched in OnClick; ClickMech also appears as clip
        /// arguments of mechanic clips 0 and 3, and ClickOil doubles as the dialog start value when
        /// trust is zero.
        /// </summary>
        private const int ClickMech = 10, ClickOil = 20;
        /// <summary>
        /// One screen position per bubble actor; OnCreate indexes it 0 to 4 in step with _bubbles.
        /// </summary>
        private static readonly Vector2Int[] BubblePos =
        {
            new Vector2Int(93, 441), new Vector2Int(111, 418), new Vector2Int(137, 430),
            new Vector2Int(54, 427), new Vector2Int(14, 427),
        };

        private SmackerPerson _man, _plane, _slime, _bomb;
        private readonly SmackerPerson[] _bubbles = new SmackerPerson[5];
        private FrameAnimation _saw, _flame, _light;
        /// <summary>
        /// Shared between the mechanic's clip 8, the bomb's two clips and Animate; see those for
        /// who sets and clears it.
        /// </summary>
        private bool _lit;

        protected override string Library => Lib;
        protected override string Background => "WERKSTAT";
        protected override int DefaultDialogPartner => Talkers.Mechaniker;

        /// <summary>
        /// True only with a session and bit 128 of the local player's SecurityFlags set.
        /// </summary>
        private bool Guarded => App.Session != null && (App.Session.Local.SecurityFlags & 128) != 0;
        private bool Slimed => App.Session != null && App.Session.World.Items.Slimed != -1;
        /// <summary>
        /// Without a session this reports true, so the oil overlay and its hotspot stay hidden.
        /// </summary>
        private bool HasOil => App.Session == null || App.Session.Local.HasItem(ItemId.Oil);

        protected override void OnCreate()
        {
            _man = new SmackerPerson(Assets, App.Audio);
            const int x = 190, y = 209;
            // All mechanic clips share this origin except clip 8, which is drawn 17 pixels further
            // left.
            _man.Clip(0, "WK_Wait.smk", x, y, Mood.Idle, "A9:0 A1:4 E1:1", 1, 1, ClickMech, ClickMech, true, null);
            _man.Clip(1, "WK_Turn.smk", x, y, Mood.Idle, "E1:2 E1:3", 1, 1);
            _man.Clip(2, "WK_Rede.smk", x, y, Mood.Talking, "A9:2 E1:3 E1:7", canCancel: true);
            _man.Clip(3, "WK_RedeW.smk", x, y, Mood.Listening, "A9:3 E1:2 E1:7 A3:8", 1, 1, ClickMech, ClickMech, canCancel: true);
            _man.Clip(4, "WK_Tuch.smk", x, y, Mood.Idle, "A9:5");
            _man.Clip(5, "WK_Putz.smk", x, y, Mood.Idle, "A9:6", 1, 3);
            _man.Clip(6, "WK_TuchZ.smk", x, y, Mood.Idle, "A9:0");
            _man.Clip(7, "WK_TurnZ.smk", x, y, Mood.Idle, "A9:0");
            // At frame 18 of WK_Rauch the bomb is lit.
            _man.Clip(8, "WK_Rauch.smk", 173, y, Mood.Listening, "A9:3 E1:2 E1:7", 1, 1, 0, 0, true, null).OnFrame = f => { if (f == 18) _lit = true; };

            _plane = new SmackerPerson(Assets, App.Audio);
            // Guarded is read once here, so the plane keeps the clip set chosen at creation even
            // if the flag changes while the room is open.
            if (Guarded) _plane.Clip(0, "spike.smk", 535, 72, Mood.Idle, "A1:0", canCancel: true);
            else
            {
                _plane.Clip(0, "WerStand.smk", 535, 72, Mood.Idle, "A1:1", waitMin: 100, waitMax: 210, canCancel: true);
                _plane.Clip(1, "WerL.smk", 535, 72, Mood.Idle, "A1:2", canCancel: true);
                _plane.Clip(2, "WerStand.smk", 535, 72, Mood.Idle, "A1:3", waitMin: 100, waitMax: 210, canCancel: true);
                _plane.Clip(3, "WerR.smk", 535, 72, Mood.Idle, "A1:0", canCancel: true);
            }

            _slime = new SmackerPerson(Assets, App.Audio);
            // Random.Range with int bounds excludes 10, so the alternate transition string is
            // chosen with a 1 in 10 chance, once per creation.
            if (!Slimed) _slime.Clip(0, "SLIMEW.smk", 0, 275, Mood.Idle, UnityEngine.Random.Range(0, 10) == 0 ? "A8:0 A1:1" : "A4:0", waitMin: 60, waitMax: 60, canCancel: true);
            else _slime.Clip(0, "SLIME02.smk", 0, 275, Mood.Idle, "A9:2", 99, 99);
            // Clip 1 plays with its sound, and when it ends the world is marked slimed, which
            // switches Slimed for every later frame; nothing is sent without a session or when the
            // room is shown as the phone pane.
            _slime.Clip(1, "SLIME01.smk", 0, 275, Mood.Idle, "A9:2", 1, 1, sound: "SLIME01.raw").OnEnd = () =>
            {
                var w = App.Session?.World;
                if (w != null && !IsPhonePane) w.Execute(new SetWorkshopSlimedCommand());
            };
            _slime.Clip(2, "SLIME02.smk", 0, 275, Mood.Idle, "A9:2", 99, 99);

            for (int i = 0; i < 5; i++)
            {
                var b = _bubbles[i] = new SmackerPerson(Assets, App.Audio);
                Vector2Int p = BubblePos[i];
                // Once the room is slimed, Decide sends each bubble from its idle clip to clip 2.
                b.Clip(0, "BLASEW.smk", p.x, p.y, Mood.Idle, "A9:0", canCancel: true).Decide = () => Slimed ? 2 : -1;
                // File suffixes cycle through i % 3 + 1, so bubbles 0 to 4 use 1, 2, 3, 1, 2.
                b.Clip(1, "BLASE0" + (i % 3 + 1) + ".smk", p.x, p.y, Mood.Idle, "A9:0");
                // Each bubble draws its own waits: minimum 60 to 219, maximum 260 to 419.
                b.Clip(2, "BLASEW.smk", p.x, p.y, Mood.Idle, "A9:1", waitMin: 60 + UnityEngine.Random.Range(0, 160), waitMax: 260 + UnityEngine.Random.Range(0, 160));
            }

            _bomb = new SmackerPerson(Assets, App.Audio);
            // Decide returns 1 while _lit is set, else -1.
            _bomb.Clip(0, "BombeW.smk", 180, 386, Mood.Idle, "A9:0", waitMin: 200, waitMax: 420, canCancel: true).Decide = () => _lit ? 1 : -1;
            // Clearing _lit when the explosion starts makes one lighting give one explosion.
            _bomb.Clip(1, "Bombe.smk", 180, 386, Mood.Idle, "A9:0", sound: "Bombe.raw").OnStart = () => _lit = false;

            // The saw exists only with a 1 in 6 chance per creation; otherwise it stays null,
            // hence the ?. calls in Animate and DrawRoom.
            if (UnityEngine.Random.Range(0, 6) == 0) _saw = new FrameAnimation(Lib, "SOUD", 21, AnimMode.Repeat, 150, 2, 100, "saw.raw", true, 0, 4);
            _flame = new FrameAnimation(Lib, "FLAME", 3, AnimMode.Repeat, 0, 1, 0, null, true, 1, 2);
            _light = new FrameAnimation(Lib, "LIGHT", 2, AnimMode.Repeat, 400, 2, 300, null, true, 1, 2);
        }

        protected override void OnRoomEnter()
        {
            SetBackgroundFx(0, "crash.raw", 100000, -10000, 100);
            SetBackgroundFx(1, "crash2.raw", 90000, 40000, 100);
            SetBackgroundFx(2, "crash3.raw", 120000, 75000, 100);
        }

        /// <summary>
        /// Only the mechanic has a talking animation; any other talker gets null.
        /// </summary>
        public override SmackerPerson PartnerAnimation(int talker, DialogMedium medium) => talker == Talkers.Mechaniker ? _man : null;

        public override void Animate(float dt)
        {
            _man.Update(dt); _plane.Update(dt); _slime.Update(dt);
            // Bubbles advance only while slimed and are drawn under the same test.
            if (Slimed) foreach (SmackerPerson b in _bubbles) b.Update(dt);
            // This runs after the mechanic's update and before the bomb's, so a _lit set at frame
            // 18 while not slimed is dropped before the bomb can act on it.
            if (!Slimed) _lit = false;
            _bomb.Update(dt);
            _saw?.Update(dt, App.Audio);
            _flame.Update(dt, App.Audio);
            _light.Update(dt, App.Audio);
        }

        protected override void Hotspots(InputState input)
        {
            // Once the oil has been taken the spot is empty.
            if (!HasOil) Hot(72, 294, 101, 315, ClickOil, 0, CursorLook.Hot);
            Hot(195, 212, 263, 437, ClickMech, 0, CursorLook.Hot);
            // The exit is a strip along the room's left edge.
            Exit(0, 0, 50, 439);
        }

        protected override void OnClick(int id)
        {
            if (id == ClickMech) { StartDialog(Talkers.Mechaniker, DialogMedium.Air, 1); return; }
            if (id == ClickOil)
            {
                GameSession g = App.Session;
                // With zero MechTrust the mechanic answers with a dialog started at ClickOil's
                // value and the oil stays.
                if (g.Local.MechTrust == 0) { StartDialog(Talkers.Mechaniker, DialogMedium.Air, ClickOil); return; }
                // With a full inventory the click does nothing; otherwise dialog 21 starts and the
                // pickup command is sent.
                if (g.Local.Items.HasSpace)
                {
                    StartDialog(Talkers.Mechaniker, DialogMedium.Air, 21);
                    g.World.Execute(new PickUpItemCommand(g.Local.Index, ItemId.Oil));
                }
            }
        }

        protected override void DrawRoom(Screen2D s)
        {
            // Every draw is offset by the room's RX, including the clip rectangle.
            int ox = RX;
            // Order sets layering: plane, slime, bubbles, door, oil, mechanic, bomb, saw, flame,
            // then the light on top.
            _plane.Draw(s, ox);
            _slime.Draw(s, ox);
            if (Slimed) foreach (SmackerPerson b in _bubbles) b.Draw(s, ox);
            if (!Guarded) s.Draw(Assets.Texture(Lib, "DOOR"), ox + 534, 73);
            if (!HasOil) s.Draw(Assets.Texture(Lib, "OIL"), ox + 72, 294);
            _man.Draw(s, ox);
            _bomb.Draw(s, ox);
            _saw?.Draw(s, Assets, ox + 470, 290);
            _flame.Draw(s, Assets, ox + 104, 314);
            // The light is clipped to the canvas.
            s.PushClip(new RectInt(ox, 0, CanvasWidth, CanvasHeight));
            _light.Draw(s, Assets, ox + 244, 89);
            // Pops the clip pushed for the light so later drawing is not clipped.
            s.PopClip();
        }
    }

    /// <summary>
    /// Repair targets per aircraft with what reaching them costs; a clicked row opens
    /// the calculator to enter a new target.
    /// </summary>
    public sealed class PlaneRepairsMenu : PopupMenu
    {
        private const string Lib = "gli/wartung.gli";
        /// <summary>
        /// Last calculator value after rounding, shown at the bottom and sent by the all button;
        /// starts at 100.
        /// </summary>
        private int _all = 100;
        /// <summary>
        /// _sel is the on-page row highlighted while the calculator is open, -1 for none.
        /// </summary>
        private int _sel = -1, _page;
        public override int Type => MenuIds.PlaneRepairs;
        public override Vector2Int Size => new Vector2Int(368, 249);
        public override Texture Background => Assets.Texture(Lib, "WARTUNG");
        private Player P => App.Session.Local;
        /// <summary>
        /// Builds a fresh list on every access; Update and Draw each take one snapshot and index
        /// into it.
        /// </summary>
        private List<Plane> Planes => P.Planes.ToList();
        /// <summary>
        /// Cost of the target above WorstCondition plus 20, floored at zero and computed in long.
        /// Example: target 80, worst 40, price 1100000 gives 20 * 1100000 / 110 = 200000.
        /// </summary>
        private static long Cost(Plane p) => (long)Math.Max(0, p.TargetCondition - (p.WorstCondition + 20)) * p.Price / 110;
        /// <summary>
        /// Adds 2, truncates to a multiple of 5, then clamps to 0..100. Example: 82 gives 80, 83
        /// gives 85, -3 gives 0.
        /// </summary>
        private static int Round5(long v) => (int)Math.Max(0L, Math.Min(100L, (v + 2) / 5 * 5));
        public override void Update(InputState input, Vector2Int l)
        {
            List<Plane> list = Planes;
            // Ceiling of count over 13, at least 1: 0 or 13 aircraft give 1 page, 14 give 2.
            int pages = Math.Max(1, (list.Count + 12) / 13);
            int row = -1;
            // Rows are 12 pixels tall; y 51 to 212 spans rows 0 to 13, so row 13 and rows past the
            // list's end on the last page are rejected.
            if (Hot(l, 55, 51, 348, 212, look: CursorLook.Hot)) { row = (l.y - 51) / 12; if (_page * 13 + row >= list.Count || row >= 13) row = -1; }
            bool close = Hot(l, 55, 211, 120, 226, look: CursorLook.Hot);
            bool all = Hot(l, 214, 211, 346, 226, look: CursorLook.Hot);
            // Arrows respond only when there is more than one page.
            bool left = pages > 1 && Hot(l, 32, 208, 62, 238, look: CursorLook.Left);
            bool right = pages > 1 && Hot(l, 328, 208, 358, 238, look: CursorLook.Right);
            // Typed keys act on the hovered row without any click, once per typed character.
            if (row >= 0) foreach (char k in input.Typed)
            {
                // The +/- keys nudge the hovered aircraft's target five points at a time.
                Plane p = list[_page * 13 + row];
                if (k is '+' or '-') App.Session.World.Execute(new SetRepairTargetCommand(P.Index, p.Id, Round5(p.TargetCondition + (k == '+' ? 5 : -5))));
            }
            // Mouse actions need a left press and are checked in order: arrows, close, all, then a
            // row.
            if (!input.LeftDown) return;
            // Page turns wrap: left from page 0 goes to the last page.
            if (left) { _page = (_page + pages - 1) % pages; Paper(); return; }
            if (right) { _page = (_page + 1) % pages; Paper(); return; }
            if (close) { Close(); return; }
            // The all button sends plane id 0 with the rounded _all.
            if (all)
            { App.Session.World.Execute(new SetRepairTargetCommand(P.Index, 0, Round5(_all))); return; }
            if (row >= 0)
            {
                // The lambda captures this aircraft, so the calculator result goes to the clicked
                // row's plane even if the page changes meanwhile.
                Plane pl = list[_page * 13 + row];
                _sel = row;
                // The calculator opens beside the clicked row; confirming rounds and stores the
                // value, sends it and clears _sel, cancelling only clears _sel.
                Host.Calculator.Open(ScreenPos + new Vector2Int(350, 30 + 12 * row),
                    v => { _all = Round5(v); App.Session.World.Execute(new SetRepairTargetCommand(P.Index, pl.Id, _all)); _sel = -1; },
                    () => _sel = -1);
            }
        }
        public override void Draw(Screen2D s, int x, int y, Vector2Int l)
        {
            s.Draw(Background, x, y);
            BitmapFont f = Kit.SmallBlack;
            // Four columns: name, condition, target, and what the target costs.
            f.Draw(s, x + 63, y + 40, Std("Schd", 1000));
            f.Draw(s, x + 175, y + 40, Std("Schd", 1002));
            f.Draw(s, x + 220, y + 40, Std("Schd", 1005));
            f.Draw(s, x + 285, y + 40, Std("Schd", 1006), TextAlign.Right);
            List<Plane> list = Planes;
            // Draws at most 13 rows of the current page.
            for (int r = 0; r < 13 && _page * 13 + r < list.Count; r++)
            {
                Plane p = list[_page * 13 + r];
                int py = y + 53 + 12 * r;
                // Hover band uses the same 12-pixel band test as Update's row choice.
                if (l.x is >= 55 and <= 348 && l.y >= 51 + 12 * r && l.y < 63 + 12 * r) HoverBand(s, new RectInt(x + 55, py - 2, 291, 13));
                // Marks the target column of the row being edited in the calculator.
                if (r == _sel) s.FillRect(new RectInt(x + 216, py - 1, 36, 12), new Color32(32, 255, 100, 110));
                // The name drops its last character until it measures at most 105 pixels or one
                // character is left.
                string name = p.Name;
                while (name.Length > 1 && f.Measure(name) > 105) name = name[..^1];
                f.Draw(s, x + 63, py, name);
                f.Draw(s, x + 185, py, p.Condition + "%");
                f.Draw(s, x + 220, py, p.TargetCondition + "%");
                f.Draw(s, x + 340, py, UiKit.Money(Cost(p)), TextAlign.Right);
            }
            f.Draw(s, x + 63, y + 213, Std("Schd", 500));
            f.Draw(s, x + 216, y + 213, DialogText.Format(Std("Schd", 1008), (long)_all));
            // Arrows appear exactly when Update's page count exceeds one.
            if (list.Count > 13) { s.Draw(Assets.Texture(Lib, "LEFT"), x + 42, y + 218); s.Draw(Assets.Texture(Lib, "RIGHT"), x + 338, y + 218); }
        }
    }

    /// <summary>Incident counts per aircraft, with a detail page for each aircraft.</summary>
    public sealed class BreakdownMenu : PopupMenu
    {
        private const string Lib = "gli/wartung.gli";
        private int _page;
        /// <summary>
        /// Index into the whole aircraft list, not an on-page row; -1 shows the list view.
        /// </summary>
        private int _detail = -1;
        public override int Type => MenuIds.Pannen;
        public override Vector2Int Size => new Vector2Int(368, 249);
        public override Texture Background => Assets.Texture(Lib, "WARTUNG");
        private List<Plane> Planes => App.Session.Local.Planes.ToList();
        public override void Update(InputState input, Vector2Int l)
        {
            List<Plane> list = Planes;
            int pages = Math.Max(1, (list.Count + 12) / 13);
            // Rows can only be picked in list view.
            int row = _detail < 0 && Hot(l, 55, 51, 348, 212, look: CursorLook.Hot) ? (l.y - 51) / 12 : -1;
            if (row >= 0 && (row >= 13 || _page * 13 + row >= list.Count)) row = -1;
            bool close = Hot(l, 55, 211, 120, 226, look: CursorLook.Hot);
            // Unlike the repair menu, arrows are active on one page too; in detail view they step
            // through all aircraft with wraparound.
            bool left = Hot(l, 32, 208, 62, 238, look: CursorLook.Left);
            bool right = Hot(l, 328, 208, 358, 238, look: CursorLook.Right);
            if (!input.LeftDown) return;
            // Close first leaves the detail page, and only a second close shuts the menu.
            if (close) { if (_detail >= 0) _detail = -1; else Close(); return; }
            if (left) { if (_detail >= 0) _detail = (_detail + list.Count - 1) % list.Count; else _page = (_page + pages - 1) % pages; Paper(); return; }
            if (right) { if (_detail >= 0) _detail = (_detail + 1) % list.Count; else _page = (_page + 1) % pages; Paper(); return; }
            // Stores the absolute index so the detail page doesn't depend on the current page.
            if (row >= 0) _detail = _page * 13 + row;
        }
        public override void Draw(Screen2D s, int x, int y, Vector2Int l)
        {
            s.Draw(Background, x, y);
            BitmapFont f = Kit.SmallBlack;
            // The detail page is drawn only while _detail still indexes the list; a stale index
            // falls back to the list view.
            List<Plane> list = Planes;
            // One aircraft's incidents: time, date and cause.
            if (_detail >= 0 && _detail < list.Count)
            {
                Plane p = list[_detail];
                f.Draw(s, x + 63, y + 40, p.Name);
                f.Draw(s, x + 63, y + 55, p.NumIncidents + " " + Std("Schd", 1009));
                int row = 0;
                foreach (PlaneIncidentRecord rec in p.Incidents)
                {
                    // row is incremented before the test, so at most 11 incidents are drawn.
                    int py = y + 73 + 12 * row++;
                    if (row > 11) break;
                    // Shifts today's calendar date by the day difference between the record and
                    // the clock.
                    DateTime d = App.Session.World.Clock.CalendarDate.AddDays(rec.Date - App.Session.World.Clock.Date);
                    int secs = rec.Time / 1000;
                    // Example: a Time of 754000 gives 754 seconds, drawn as 12:34.
                    f.Draw(s, x + 63, py, (secs / 60) + ":" + (secs % 60).ToString("00"));
                    f.Draw(s, x + 108, py, d.Day + "." + d.Month + ".");
                    // The cause text is looked up at 2360 plus the record's code.
                    f.Draw(s, x + 153, py, Std("Schd", 2360 + rec.Code));
                }
                f.Draw(s, x + 63, y + 213, Std("Schd", 1010));
                // Returning here keeps the list view from drawing over the detail page.
                return;
            }
            f.Draw(s, x + 63, y + 40, Std("Schd", 1000));
            f.Draw(s, x + 265, y + 40, Std("Schd", 1009));
            for (int r = 0; r < 13 && _page * 13 + r < list.Count; r++)
            {
                Plane p = list[_page * 13 + r];
                int py = y + 53 + 12 * r;
                if (l.x is >= 55 and <= 348 && l.y >= 51 + 12 * r && l.y < 63 + 12 * r) HoverBand(s, new RectInt(x + 55, py - 2, 291, 13));
                f.Draw(s, x + 63, py, p.Name);
                f.Draw(s, x + 265, py, p.NumIncidents.ToString());
            }
            f.Draw(s, x + 63, y + 213, Std("Schd", 500));
        }
    }
}
