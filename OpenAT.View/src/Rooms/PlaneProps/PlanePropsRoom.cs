/*
 * Shows one of the player's planes on two pages that slide sideways: a comfort page (star rows
 * 0..3 plus attendants) and a technical page (star rows 4..7 plus a first-class gauge). The chosen
 * plane and page are kept per player in a Memory object inside P.Extensions; OnCreate restores
 * them and OnLeaveRoom saves them. Each frame, Hotspots registers click areas only while a page is
 * fully in place and records the hovered star cell. OnClick turns each click id into a sim command
 * on the World. DrawRoom places both pages by _slide, and Target lets a hovered level preview its
 * pictogram and cost before anything is booked.
 */
using OpenAT.View.UI;
using OpenAT.View.Render;
using OpenAT.View.Rooms.Framework;
using OpenAT.View.Screens;
using OpenAT.Sim;
using OpenAT.Sim.Fleet;
using UnityEngine;

namespace OpenAT.View.Rooms.PlaneProps
{
    /// <summary>
    /// The configuration slide set (<c>ROOM 120</c>): a technical/comfort switch over
    /// one plane of the company, with a brand panel, prev/copy/OK/paste/next
    /// in the middle, and either the seating level grid with its attendants
    /// or the engines/hull/cockpit/tyres levels over the
    /// passenger and boost gauges. Sizes and prices are sim commands
    /// (<see cref="SetEquipmentCommand"/> with the CheckTakeOut refusal).
    /// </summary>
    [Room(RoomIds.PlaneProps)]
    [ScreenName("planeprops")]
    public sealed class PlanePropsRoom : RoomScreen
    {
        /// <summary>
        /// Shorthand that keeps the offset tables below compact.
        /// </summary>
        private static Vector2Int V(int x, int y) => new Vector2Int(x, y);

        /// <summary>
        /// Texture library used for every Assets.Texture lookup on this screen; it is also returned
        /// as Library.
        /// </summary>
        private const string Lib = "room/planprop.gli";

        // dea_flm logic ids after the overlay's 10..19 band.
        private const int IdPrev = 10, IdCopy = 11, IdOk = 12, IdPaste = 13,
            IdNext = 14, IdCrewMinus = 15, IdCrewPlus = 16,
            IdToTech = 90, IdToComfort = 91, IdFcMinus = 115, IdFcPlus = 116;

        // The starred rows: body, seats, buffet, food; on the other side
        // rear, front, ovens, coolers (Calc 10000..10002 + 10003+i,
        // planprop.cpp:2908). Offsets from PL_Plane.cpp +SetZeroOffset.
        private static readonly Vector2Int[] StarOffsets = {
            V(498, 8), V(498, 87), V(498, 167), V(498, 284),
            V(66, 8), V(66, 87), V(66, 167), V(66, 246)};
        /// <summary>
        /// Maps a star row (the StarOffsets order) to the equipment item index used by Equipment,
        /// EquipmentTarget, SetEquipmentCommand and ChangeCost; for example row 1 edits item 2 and
        /// row 3 edits item 1.
        /// </summary>
        private static readonly int[] RowItem = {0, 2, 3, 1, 5, 4, 7, 6};

        // SITZ/ESSEN placement by concept (PL_Plane.cpp:415).
        private static readonly Vector2Int[] SeatOffsets = {
            V(95, 130), V(94, 124), V(75, 104)};
        /// <summary>
        /// Indexed by seat * 3 + width, so nine entries cover seat 0..2 by width 0..2; positions
        /// are relative to the seat offset and are centred on the texture, and a y of 999 means
        /// that picture is skipped.
        /// </summary>
        private static readonly Vector2Int[] FoodA = {
            V(116, 98), V(116, 90), V(116, 102), V(116, 108), V(116, 108),
            V(116, 109), V(135, 110), V(135, 112), V(135, 118)}, FoodB = {
            V(104, 999), V(116, 286), V(116, 330), V(116, 292), V(116, 303),
            V(116, 330), V(135, 330), V(135, 325), V(135, 999)};

        /// <summary>
        /// Per-player state that outlives the screen, stored in P.Extensions under
        /// "openat.planeprops".
        /// </summary>
        private sealed class Memory
        {
            /// <summary>
            /// Set on the first room entry so the comfort switch flash plays only once per player.
            /// </summary>
            public bool UsedOnce;
            /// <summary>
            /// Plane is looked up by Id, not by list position; -1 or an Id that is no longer found
            /// falls back to the first plane.
            /// </summary>
            public int PlaneId = -1;
            /// <summary>
            /// Saved only as 0 or 100, because OnLeaveRoom snaps to the nearer end.
            /// </summary>
            public float Slide = 100f;             // 100 = comfort
        }

        /// <summary>
        /// Assigned in OnCreate in every case; without a player it is a fresh Memory that is never
        /// stored.
        /// </summary>
        private Memory _mem;
        private float _slide = 100f;               // 0 = technical, 100 = comfort
        /// <summary>
        /// Animate moves _slide by 100 units per second in this direction and resets it to 0 at
        /// either end.
        /// </summary>
        private int _dir;                          // slide direction -1/0/1
        /// <summary>
        /// Unscaled time until which the comfort switch blinks; clicking over to technical clears
        /// it.
        /// </summary>
        private float _blinkUntil;                 // the "COMFORT" start flash
        /// <summary>
        /// Position in Planes, or -1 when the player has no plane, which makes Current null.
        /// </summary>
        private int _index = -1;
        /// <summary>
        /// Auto-repeat for prev/next: the first repeat comes 0.8 s after the click, later ones
        /// every 0.4 s while the button is held.
        /// </summary>
        private float _repeatAt;
        private int _repeatId;
        /// <summary>
        /// Rebuilt by Hotspots every frame; Target and DrawStars read it so a hovered cell is
        /// previewed as if it were booked.
        /// </summary>
        private int _hoverRow = -1, _hoverLevel = -1;

        protected override string Library => Lib;
        /// <summary>
        /// No background image; Draw clears to black itself before the pages are drawn.
        /// </summary>
        protected override string Background => null;

        private OpenAT.Sim.World W => App.Session?.World;
        private Player P => App.Session?.Local;
        /// <summary>
        /// Builds a new list on each access, so indexes stay valid only within one call.
        /// </summary>
        private System.Collections.Generic.List<Plane> Planes => P.Planes.ToList();

        private Plane Current
        {
            get
            {
                // Also covers an empty fleet, where _index stays -1.
                if (_index < 0 || _index >= Planes.Count)
                    return null;
                return Planes[_index];
            }
        }

        protected override void OnCreate()
        {
            if (P == null)
            {
                _mem = new Memory();
                return;
            }
            // Reuses the stored Memory when the key holds one; otherwise creates one and stores it
            // so later visits find it.
            if (!(P.Extensions.TryGetValue("openat.planeprops", out object m)
                    && m is Memory mem))
            {
                mem = new Memory();
                P.Extensions["openat.planeprops"] = mem;
            }
            _mem = mem;
            _slide = mem.Slide;
            var list = Planes;
            // Looks the remembered plane up by Id, so sold or reordered planes do not leave a
            // stale index.
            _index = list.FindIndex(x => x.Id == mem.PlaneId);
            if (_index < 0 && list.Count > 0)
                _index = 0;
        }

        protected override void OnRoomEnter()
        {
            if (P != null)
                P.InPlanePropRoom = true;              // "planeprop" flag
            if (!_mem.UsedOnce)
            {
                _mem.UsedOnce = true;
                // The first visit flashes the comfort switch for five seconds.
                _blinkUntil = Time.unscaledTime + 5f;
            }
        }

        protected override void OnLeaveRoom()
        {
            if (P != null)
                P.InPlanePropRoom = false;
            _mem.PlaneId = Current?.Id ?? -1;
            // Snaps to the nearer end; for example a _slide of 60 is saved as 100, the comfort
            // page.
            _mem.Slide = _slide > 50f ? 100f : 0f;
        }

        public override void Animate(float dt)
        {
            if (_dir != 0)
            {
                // dt * 100 gives a full slide in one second; for example dt 0.02 moves 2 units,
                // clamped to 0..100.
                _slide = Mathf.Clamp(_slide + _dir * dt * 100f, 0f, 100f);
                if (_slide <= 0f || _slide >= 100f)
                    _dir = 0;
            }
        }

        /// <summary>Seating shown (_slide at the 100 end).</summary>
        private bool Comfort => _slide >= 100f;
        /// <summary>
        /// True only at exactly 0, so mid-slide neither Comfort nor Technical holds.
        /// </summary>
        private bool Technical => _slide <= 0f;

        /// <summary>
        /// Headline offset: 0 at _slide 100 (comfort) and 229 at _slide 0 (technical), so the button
        /// bar follows the sliding pages.
        /// </summary>
        private int HeadX => (int)(229f * (100f - _slide) / 100f);

        protected override void Hotspots(InputState input)
        {
            // Cleared first so a cell that is no longer under the mouse stops being previewed.
            _hoverRow = _hoverLevel = -1;
            if (Current == null)
            {
                // Without a plane only this full-screen exit is registered, and the rest is
                // skipped.
                Exit(0, 0, 639, 439);          // the room's fallback exit
                return;
            }
            if (!Comfort && !Technical)
                return;                        // mid-slide: inert
            // Buttons are offset by HeadX so they follow the headline: 0 on comfort, 229 on
            // technical, 114 at _slide 50.
            int x = HeadX;
            // Prev exists only past the first plane and Next only before the last, matching the
            // arrows in DrawHeadline.
            if (_index > 0)
                Hot(x + 134, 26, x + 164, 44, IdPrev, 3100);
            Hot(x + 164, 26, x + 190, 50, IdCopy, 3101);
            if (Comfort)
            {
                Hot(x + 172, 50, x + 192, 55, IdToTech, 3105);
                Hot(x + 178, 56, x + 195, 69, IdToTech, 3105);
                Hot(x + 182, 60, x + 207, 67, IdToTech, 3105);
            }
            if (Technical)
            {
                Hot(x + 224, 48, x + 243, 52, IdToComfort, 3106);
                Hot(x + 218, 53, x + 239, 56, IdToComfort, 3106);
                Hot(x + 210, 57, x + 234, 64, IdToComfort, 3106);
            }
            // The refit-cost remark is queued whenever this Hot call returns true, the same true
            // result that sets the hover cell below.
            if (Hot(x + 190, 26, x + 226, 62, IdOk, 3102, CursorLook.Exit))
                ShowRefitCost();
            Hot(x + 226, 26, x + 253, 50, IdPaste, 3103);
            if (_index < Planes.Count - 1)
                Hot(x + 253, 26, x + 282, 44, IdNext, 3104);
            // Comfort registers rows 0..3 and technical rows 4..7; cells are 47 px apart, 43 px
            // wide and 36 px high.
            int from = Comfort ? 0 : 4;
            for (int row = from; row < from + 4; row++)
                for (int level = 0; level < 3; level++)
                {
                    var o = StarOffsets[row];
                    // Id encodes row and level, for example row 5 level 2 gives 1052; the help id
                    // counts from 3200 or 3204 by row within the page.
                    if (Hot(o.x + 47 * level, o.y, o.x + 47 * level + 43, o.y + 36,
                            1000 + row * 10 + level, (Comfort ? 3200 : 3204) + (row - from)))
                    {
                        _hoverRow = row;
                        _hoverLevel = level;
                    }
                }
            if (Comfort)
            {
                Hot(497, 367, 541, 402, IdCrewMinus, 3210);
                Hot(592, 367, 636, 402, IdCrewPlus, 3211);
            }
            else
            {
                // Technical shows first-class minus/plus where comfort shows the attendant
                // buttons.
                Hot(65, 367, 106, 402, IdFcMinus, 3213);     // seats/INCREP :1299
                Hot(161, 367, 204, 402, IdFcPlus, 3212);
            }
            // Repeats only after a prev/next click has set _repeatId; releasing the button clears
            // it below.
            if (input.LeftHeld && (_repeatId == IdPrev || _repeatId == IdNext)
                                && Time.unscaledTime >= _repeatAt)
            {
                _repeatAt = Time.unscaledTime + 0.4f;
                Step(_repeatId == IdPrev ? -1 : 1);
            }
            if (!input.LeftHeld)
                _repeatId = 0;
        }

        private void ShowRefitCost()
        {
            // The pending execution cost picks the prophet line (prophet :98
            // -> PL_Plane.cpp:2994): 1820 for a charge, 1821 for a refund,
            // nothing when free. The question itself is the screen's embedded
            // EXIT button (Schd 1800).
            long v = FlightOps.PendingRefitCost(P);
            // A zero cost gives no remark, and none is queued while an advisor is already showing.
            if (v == 0 || App.Advisors.Showing)
                return;
            // The sign picks the line (1820 for a positive cost, 1821 for a negative one); the
            // amount is shown unsigned, so -2500 is shown as 2500.
            string line = Assets.StdText.Get("Schd", v > 0 ? 1820 : 1821);
            if (line != null)
                App.Advisors.Queue(AdvisorKind.Assistant,
                    OpenAT.View.UI.Dialog.DialogText.Format(line,
                        UI.UiKit.Thousands(System.Math.Abs(v))),
                    AdvisorUrgency.Comment);
        }

        private void Step(int d)
        {
            int n = Planes.Count;
            // Clamped to the list, so stepping past either end leaves _index unchanged and plays
            // no click.
            int t = Mathf.Clamp(_index + d, 0, n - 1);
            if (t != _index)
            {
                _index = t;
                App.Audio.Play("SOUND/click.raw", 1f);
            }
        }

        protected override void OnClick(int id)
        {
            Plane pl = Current;
            var w = W;
            switch (id)
            {
                case IdPrev:
                    Step(-1);
                    _repeatId = id;
                    _repeatAt = Time.unscaledTime + 0.8f;
                    break;
                case IdNext:
                    Step(1);
                    _repeatId = id;
                    _repeatAt = Time.unscaledTime + 0.8f;
                    break;
                case IdCopy:
                    // Copy's command result is not checked; only Paste reports a refusal.
                    w.Execute(new CopyPasteEquipmentCommand(P.Index, pl.Id, false));
                    App.Audio.Play("SOUND/click.raw", 1f);
                    break;
                case IdPaste:
                    if (!w.Execute(new CopyPasteEquipmentCommand(P.Index, pl.Id,
                            true)).Ok)
                        Refused();
                    break;
                case IdOk:
                    Leave();
                    break;
                case IdToTech:
                    // Leaving comfort ends the first-visit flash at once.
                    _dir = -1;
                    _blinkUntil = 0f;
                    break;
                case IdToComfort:
                    _dir = 1;
                    break;
                case IdCrewMinus:
                    w.Execute(new ChangeAttendantsCommand(P.Index, pl.Id, -1));
                    break;
                case IdCrewPlus:
                    w.Execute(new ChangeAttendantsCommand(P.Index, pl.Id, 1));
                    break;
                case IdFcMinus:
                    w.Execute(new ChangeFirstClassCommand(P.Index, pl.Id, false));
                    break;
                case IdFcPlus:
                    w.Execute(new ChangeFirstClassCommand(P.Index, pl.Id, true));
                    break;
                default:
                    if (id >= 1000)
                    {
                        // Reverses the hotspot encoding: 1052 gives row 5, level 2, which sets
                        // item RowItem[5] = 4 to level 2.
                        int row = (id - 1000) / 10, level = (id - 1000) % 10;
                        if (w.Execute(new SetEquipmentCommand(P.Index, pl.Id,
                                RowItem[row], level)).Ok)
                            App.Audio.Play("SOUND/click.raw", 1f);
                        else
                            Refused();
                    }
                    break;
            }
        }

        private void Refused()
        {
            // Advisor text is queued only when the line exists.
            string line = Assets.StdText.Get("Schd", 1810);   // CheckTakeOut
            if (line != null)
                App.Advisors.Queue(AdvisorKind.Assistant, line, AdvisorUrgency.Normal);
        }

        /// <summary>Where the star row is headed: the hovered level leads,
        /// otherwise the plane's booked target.</summary>
        private int Target(Plane pl, int item) =>
            _hoverRow >= 0 && RowItem[_hoverRow] == item
                ? _hoverLevel
                : pl.EquipmentTarget[item];

        public override void Draw(Screen2D s)
        {
            // Fills the whole canvas first because Background is null.
            s.FillRect(new RectInt(0, 0, s.Width, CanvasHeight), Color.black);
            base.Draw(s);
        }

        protected override void DrawRoom(Screen2D s)
        {
            int ox = RX;
            Plane pl = Current;
            // Technical is drawn at -229 * _slide / 100 and comfort at 229 * (100 - _slide) / 100;
            // at _slide 50 they sit at -114 and 114, so both show mid-slide.
            if (_slide < 100f)
            {
                // The technical page slides in from the left as _slide falls. Both pages are drawn
                // while mid-slide.
                int x = -(int)(_slide * 229f / 100f);
                s.Draw(Assets.Texture(Lib, "BACK2"), ox + x, 0);
                if (pl != null)
                    DrawTechnical(s, ox + x, pl);
            }
            if (_slide > 0f)
            {
                int x = (int)((100f - _slide) * 229f / 100f);
                s.Draw(Assets.Texture(Lib, "BACK"), ox + x, 0);
                if (pl != null)
                    DrawComfort(s, ox + x, pl);
            }
            // Drawn last so the headline lies over both pages.
            DrawHeadline(s, ox, pl);
        }

        private void DrawHeadline(Screen2D s, int ox, Plane pl)
        {
            int x = ox + HeadX;
            s.Draw(Assets.Texture(Lib, "MENUMASK"), x, 2);
            if (pl != null)
                App.Ui.Kit.BigGrey.Draw(s, x + 210, 3, pl.Name, TextAlign.Center);
            Vector2Int m = App.InputNow.Mouse;
            // Mouse is made relative to the headline so the rectangles below match those in
            // Hotspots.
            int lx = m.x - x, ly = m.y;
            bool In(int x1, int y1, int x2, int y2) =>
                lx >= x1 && lx <= x2 && ly >= y1 && ly <= y2;
            // Hover images are suppressed mid-slide and while a menu is open.
            bool alive = (Comfort || Technical) && !Menus.IsOpen;
            if (alive && _index > 0 && In(134, 26, 164, 44))
                s.Draw(Assets.Texture(Lib, "LEFT"), x + 135, 27);
            if (alive && In(164, 26, 190, 50))
                s.Draw(Assets.Texture(Lib, "COPY"), x + 164, 27);
            if (alive && In(190, 26, 226, 62))
                s.Draw(Assets.Texture(Lib, "OK"), x + 191, 27);
            if (alive && In(226, 26, 253, 50))
                s.Draw(Assets.Texture(Lib, "PASTE"), x + 210, 27);
            if (alive && _index < Planes.Count - 1 && In(253, 26, 282, 44))
                s.Draw(Assets.Texture(Lib, "RIGHT"), x + 248, 27);
            // Toggles every half second until _blinkUntil.
            bool blink = Time.unscaledTime < _blinkUntil
                         && ((int)(Time.unscaledTime * 2f) & 1) == 0;
            // The left switch shows its off image whenever the comfort page is not fully in place;
            // the right switch does the same for technical.
            if (!Comfort)
                s.Draw(Assets.Texture(Lib, "USELOFF"), x + 172, 50);
            else if (blink || (alive && In(172, 50, 207, 69)))
                s.Draw(Assets.Texture(Lib, "USEL"), x + 172, 50);
            if (!Technical)
                s.Draw(Assets.Texture(Lib, "USEROFF"), x + 210, 50);
            else if (alive && In(210, 48, 243, 64))
                s.Draw(Assets.Texture(Lib, "USER"), x + 210, 50);
        }

        private void DrawStars(Screen2D s, int ox, Plane pl, int row)
        {
            var o = StarOffsets[row];
            int item = RowItem[row];
            int cur = pl.Equipment[item], tgt = pl.EquipmentTarget[item];
            // The star sprite for the current level sits in cell cur, 47 px per level.
            s.Draw(Assets.Texture(Lib, "STERN" + (cur + 1)), ox + o.x + 47 * cur, o.y);
            // Eight highlight frames of 0.15 s each, giving HIGH01 to HIGH08.
            int phase = (int)(Time.unscaledTime / 0.15f) % 8 + 1;   // HIGH01..08
            // A booked target that differs from the current level is marked, and so is the hovered
            // cell.
            if (tgt != cur)
                s.Draw(Assets.Texture(Lib, "HIGH0" + phase), ox + o.x + 47 * tgt - 1, o.y - 1);
            if (_hoverRow == row)
                s.Draw(Assets.Texture(Lib, "HIGH0" + phase), ox + o.x + 47 * _hoverLevel - 1, o.y - 1);
        }

        private string CostLabel(long v) =>
            Assets.StdText.Get("Schd", 1800) + " " + UI.UiKit.Money(v);

        /// <summary>Comfort switch: SITZ/ESSEN pictograms for the target
        /// levels, the four level stacks with their target-cost callouts, and
        /// the attendant digits and strip (PL_Plane.cpp:415-658,
        /// 1341-1493).</summary>
        private void DrawComfort(Screen2D s, int ox, Plane pl)
        {
            // Pictograms use Target, so a hovered level changes the picture before it is booked.
            int seat = Target(pl, 0);
            int width = Target(pl, 2), rows = Target(pl, 3), food = Target(pl, 1);
            // The DECO picture is drawn only when the rows item's level is 0 or 1.
            if (rows < 2)
                s.Draw(Assets.Texture(Lib, "DECO" + (rows + 1)), ox, 27);
            var so = SeatOffsets[seat];
            s.Draw(Assets.Texture(Lib, "SITZ" + (seat + 1) + "_" + (width + 1)),
                ox + so.x, so.y);
            // With seat 1 and width 2, f is 5, which picks FoodA[5] (116,109) and FoodB[5]
            // (116,330).
            int f = seat * 3 + width;
            var fa = Assets.Texture(Lib, "ESSEN" + (food + 1) + "A");
            var fb = Assets.Texture(Lib, "ESSEN" + (food + 1) + "B");
            if (FoodA[f].y < 999)
                s.Draw(fa, ox + so.x + FoodA[f].x - fa.width / 2,
                    so.y + FoodA[f].y - fa.height / 2);
            if (FoodB[f].y < 999)
                s.Draw(fb, ox + so.x + FoodB[f].x - fb.width / 2,
                    so.y + FoodB[f].y - fb.height / 2);
            for (int row = 0; row < 4; row++)
                DrawStars(s, ox, pl, row);
            var kit = App.Ui.Kit.SmallBlack;
            long total = 0;
            int[] rowYs = {58, 138, 218};
            // Only the first three comfort rows get change-cost callouts; the food row instead
            // gets the per-flight line at 334.
            for (int row = 0; row < 3; row++)
            {
                int item = RowItem[row], t = Target(pl, item);
                if (t == pl.Equipment[item])
                    continue;
                // Computed from the installed level to the target or hovered level; the total line
                // appears only when the sum is nonzero.
                long c = Equip.ChangeCost(item, pl.Equipment[item], t, pl.Seats);
                total += c;
                kit.Draw(s, ox + 631, rowYs[row], CostLabel(c), TextAlign.Right);
            }
            if (total != 0)
                kit.Draw(s, ox + 631, 252, CostLabel(total), TextAlign.Right);
            // Food cost is its level's price times MaxPassengers.
            kit.Draw(s, ox + 631, 334, UI.UiKit.Thousands(
                (long)Equip.Costs[1][food] * pl.MaxPassengers) + " $ " + Assets.StdText.Get("Schd", 1801),
                TextAlign.Right);
            // Attendant digits (KL_ at 551/567,374) and the strip below
            // them starting at 473,408.
            int meal = pl.MaxAttendants;
            // Tens digit only from 10 up; for example 14 draws KL_1 and then KL_4.
            if (meal >= 10)
                s.Draw(Assets.Texture(Lib, "KL_" + (meal / 10 % 10)), ox + 551, 374);
            s.Draw(Assets.Texture(Lib, "KL_" + (meal % 10)), ox + 567, 374);
            // With MaxAttendants 8, CrewAttendants 5 and Attendants 3: a = 3, b = 2 extra crew, c2
            // = 3 empty slots.
            int a = System.Math.Min(pl.CrewAttendants, pl.Attendants);
            int b = System.Math.Max(0, pl.CrewAttendants - pl.Attendants);
            int c2 = System.Math.Max(0, meal - pl.CrewAttendants);
            int x = ox + 473;
            x = Strip(s, x, "S_A", a, false);
            x = Strip(s, x, "S_B", b, false);
            // The empty segment joins onto the extra-crew segment only when that segment was
            // drawn.
            Strip(s, x, "S_C", c2, b > 0);
            // The badge shows when bit 64 of the player's security flags is set.
            if (App.Session != null && (P.SecurityFlags & 64) != 0)
                s.Draw(Assets.Texture(Lib, "BADGE"), ox + 420, 352);
        }

        /// <summary>The iBlock rows: first slot at the given x, subsequent
        /// ones joined (S_BC_2 = S_BC_1 + S_BC_3); returns the next x.</summary>
        private int Strip(Screen2D s, int x, string set, int n, bool joined)
        {
            // Draws n slots at y 408 and returns the x after the last one; n of 0 returns x
            // unchanged.
            for (int i = 0; i < n; i++)
            {
                // First slot uses _1, last _3, middle ones _2; a single slot is forced back to _1,
                // or S_BC_2 when joined.
                string name = i == 0 ? (joined ? "S_BC_2" : set + "_1")
                    : i == n - 1 ? set + "_3" : set + "_2";
                if (n == 1)
                    name = joined ? "S_BC_2" : set + "_1";
                var t = Assets.Texture(Lib, name);
                // A joined first slot is drawn as S_BC_2, shifted 9 px left to overlap the
                // previous segment, and advances 9 px less.
                s.Draw(t, x - (joined && i == 0 ? 9 : 0), 408);
                x += t.width - (joined && i == 0 ? 9 : 0);
            }
            return x;
        }

        /// <summary>The technical switch: the four equipment pictograms at
        /// their NOMIN/CBE_4 hits, the target grid over rows 4..7, and the
        /// boost gauge beside the passenger gauge (:714-910, 1514-1629).</summary>
        private void DrawTechnical(Screen2D s, int ox, Plane pl)
        {
            // Pictograms for rows 4..7 in this order, drawn only when their target level is above
            // 0.
            string[] sets = {"REIFEN", "TURBINE", "SOS", "COCKPIT"};
            Vector2Int[] at = {V(325, 74), V(444, 42), V(305, 247), V(442, 237)};
            for (int i = 0; i < 4; i++)
            {
                int t = Target(pl, RowItem[i + 4]);
                if (t > 0)
                    s.Draw(Assets.Texture(Lib, sets[i] + (t + 1)), ox + at[i].x, at[i].y);
            }
            for (int row = 4; row < 8; row++)
                DrawStars(s, ox, pl, row);
            var kit = App.Ui.Kit.SmallBlack;
            long total = 0;
            // Four left-aligned callouts, one per technical row whose target differs from the
            // installed level.
            int[] rowYs = {58, 137, 216, 295};
            for (int i = 0; i < 4; i++)
            {
                int item = RowItem[i + 4], t = Target(pl, item);
                if (t == pl.Equipment[item])
                    continue;
                long c = Equip.ChangeCost(item, pl.Equipment[item], t, pl.Seats);
                total += c;
                kit.Draw(s, ox + 8, rowYs[i], CostLabel(c), TextAlign.Left);
            }
            if (total != 0)
                kit.Draw(s, ox + 8, 329, CostLabel(total), TextAlign.Left);
            // Boost: 2/10 of the (FC-adjusted) passenger bar
            // (CGauge::ClongDisplay :3522, prx_20_p :1518-1529).
            long sum = pl.MaxPassengers + 2L * pl.MaxPassengersFC;
            // Rounds the doubled first-class share to tenths: with 100 passengers and 20
            // first-class, sum 140, 4000/140 = 28, (28+5)/10 = 3.
            int lv = sum > 0
                ? (int)((2L * pl.MaxPassengersFC * 100 / sum + 5) / 10)
                : 0;
            lv = Mathf.Clamp(lv, 0, 10);
            // A level of 10 draws KL_1 and then KL_0; the gauge texture is named by lv * 10, so
            // level 3 uses "30_PRZ".
            if (lv >= 10)
                s.Draw(Assets.Texture(Lib, "KL_1"), ox + 117, 374);
            s.Draw(Assets.Texture(Lib, "KL_" + (lv % 10)), ox + 133, 374);
            s.Draw(Assets.Texture(Lib, lv * 10 + "_PRZ"), ox + 62, 408);
        }
    }
}
