/*
 * Runs the planner's laptop room. Open windows live in session state, with the frontmost at index
 * 0, and their open and close sweep is timed in unscaled time. Chrome clicks go to the windows and
 * other clicks go to the desk icons, player toggles and globe buttons. Each frame, Animate removes
 * a closing window once its sweep reaches zero and saves its position by window type for the next
 * open; it also spins the four icon slots, follows a scroll-knob drag and advances the desk clips.
 * Windows come from NewWindow, which caps the stack and clamps the position. While the virus count
 * is positive no plane window opens, and once a laptop with quality above zero has an empty
 * battery, InputBlocked swallows every input except a click on the switch spot.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using OpenAT.Sim;
using OpenAT.Sim.Contracts;
using OpenAT.Sim.Data;
using OpenAT.Sim.Fleet;
using OpenAT.Sim.Items;
using OpenAT.Sim.Staff;
using OpenAT.View.Render;
using OpenAT.View.Rooms.Framework;
using OpenAT.View.UI;
using UnityEngine;
using Plane = OpenAT.Sim.Fleet.Plane;

namespace OpenAT.View.Rooms.Planner
{
    /// <summary>
    /// Room 7, the laptop. The planner's multi-window "desktop": a globe you turn with two buttons,
    /// plus a stack of movable windows for planes, cities, orders, freights and routes. No plane
    /// window opens under the virus, and the whole desktop gives way to a dead screen when the
    /// battery runs out.
    /// </summary>
    [Room(RoomIds.Laptop), Screens.ScreenName("laptop")]
    public sealed class LaptopRoom : PlannerRoom
    {
        /// <summary>
        /// Texture library for the window frame, sweep pieces, buttons and switches; it is also the
        /// room's Library.
        /// </summary>
        private const string Lib = "room/globe_b.gli";
        private const string Icons = "room/globe.gli";

        // Open and close sweep: phases -7..38 at 40 phases per second.
        private const float PhaseFrom = -7f;
        private const float PhaseTo = 38f;
        private const float PhasePerSecond = 40f;
        /// <summary>
        /// Matches the sweep length: (38 - -7) phases / 40 per second = 1.125 seconds, so AnimPhase
        /// runs 0..1 over the whole sweep.
        /// </summary>
        private const float AnimTime = 1.125f;

        protected override string Library => Lib;
        protected override string Background => "VR";
        protected override bool IsLaptop => true;
        protected override Vector2Int GlobeOrigin => new Vector2Int(177, 29);
        /// <summary>
        /// Reads the session's local player rather than P; a missing session counts as zero virus,
        /// so the normal earth texture is used.
        /// </summary>
        protected override string EarthFile => (App.Session?.Local.LaptopVirus ?? 0) > 0 ? "gli/EarthVir.lbm" : "gli/EarthLap.lbm";

        /// <summary>
        /// False while P is null, so nothing is locked before a player is known.
        /// </summary>
        private bool Virus => P != null && P.LaptopVirus > 0;
        /// <summary>
        /// Needs a quality above zero, so a player whose LaptopQuality is 0 never gets the dead
        /// screen, whatever the battery reads.
        /// </summary>
        private bool Dead => P != null && P.LaptopQuality > 0 && P.LaptopBattery <= 0;

        /// <summary>
        /// Under the virus no player's planes show on the globe, whatever DisplayPlanes holds for
        /// them.
        /// </summary>
        protected override bool ShowPlanesOf(int player) => !Virus && State.DisplayPlanes[player];

        /// <summary>
        /// int.MaxValue means no battery reading yet, which keeps InputBlocked from playing the
        /// shutdown sound when the room opens on an already empty battery.
        /// </summary>
        private int _lastBattery = int.MaxValue;

        // Desk clips: the lamp, the antivir badge and, while the virus runs, the worm clips.
        private SmackerPerson _lamp;
        private SmackerPerson _antivir;
        /// <summary>
        /// Stays null unless the virus was active when SetupDeskClips ran; Animate checks for null
        /// before updating.
        /// </summary>
        private SmackerPerson[] _virus;

        // The window whose scroll knob is being dragged.
        private Block _scrollBlock;
        /// <summary>
        /// Selects which pane of _scrollBlock the drag moves.
        /// </summary>
        private bool _scrollRight;
        /// <summary>
        /// Distance from the knob's top to the mouse at grab time, so the knob keeps its offset
        /// under the cursor instead of jumping.
        /// </summary>
        private int _scrollGrab;

        protected override IReadOnlyList<Block> Blocks
        {
            get
            {
                // Hiding returns an empty list but leaves State.Windows untouched, so the same
                // windows come back once _windowsHidden is cleared.
                if (!_windowsHidden && State != null) return State.Windows;
                return Array.Empty<Block>();
            }
        }

        /// <summary>
        /// Builds fresh clip objects on every room entry, so the virus clips reflect the virus
        /// state at that moment.
        /// </summary>
        private void SetupDeskClips()
        {
            _lamp = new SmackerPerson(Assets, App.Audio, 0);
            // Clip 0 loops while Decide hands back _lampTrigger; NewWindow sets it to 1 and
            // CloseWindow to 3, and each of clips 1 to 3 resets it to -1 when it starts, so one
            // open or close plays its clip once.
            _lamp.Clip(0, "LapLigV2.smk", 80, 403, Mood.Idle, "A1:0", 1, 1, 30, 30, true, null).Decide = () => _lampTrigger;
            _lamp.Clip(1, "LapLigh.smk", 80, 403, Mood.Idle, "A3:0 A1:2", 1, 1, 0, 0, false, null).OnStart = () => _lampTrigger = -1;
            _lamp.Clip(2, "LapLigW1.smk", 80, 403, Mood.Idle, "A1:0", 1, 1, 10, 30, false, null).OnStart = () => _lampTrigger = -1;
            _lamp.Clip(3, "LapLigW1.smk", 80, 403, Mood.Idle, "A1:0", 1, 1, 5, 5, false, null).OnStart = () => _lampTrigger = -1;

            _antivir = new SmackerPerson(Assets, App.Audio, 0);
            // Advanced by Animate only while SecurityFlags has the bit of value 2 set.
            _antivir.Clip(0, "Antivir.smk", 522, 57, Mood.Idle, "A1:0", 1, 1, 0, 0, true, null);

            if (!Virus) return;
            _virus = new SmackerPerson[6];
            // Each clip reads its own _virusTrigger slot, and its touch clip resets that slot when
            // it starts; a null touch name, as for index 5, gives only the looping idle clip.
            void AddVirusClip(int i, string idle, string touch, int x, int y, int wait, string sound = null)
            { var p = new SmackerPerson(Assets, App.Audio, 0); p.Clip(0, idle, x, y, Mood.Idle, "A1:0", 1, 1, wait, wait, true, null).Decide = () => _virusTrigger[i];
              if (touch != null) p.Clip(1, touch, x, y, Mood.Idle, "A1:0", 1, 1, 0, 0, false, sound).OnStart = () => _virusTrigger[i] = -1; _virus[i] = p; }
            AddVirusClip(0, "TDMStand.smk", "TDM.smk", 67, 128, 30, "tdm.raw");
            AddVirusClip(1, "TDMStand.smk", "TDM.smk", 88, 53, 30, "tdm.raw");
            AddVirusClip(2, "VirR_GLU.smk", "VirR_TOU.smk", 94, 349, 0);
            AddVirusClip(3, "VirF_GLU.smk", "VirF_TOU.smk", 68, 278, 0);
            AddVirusClip(4, "TDMStand.smk", "TDM.smk", 58, 207, 30, "tdm.raw");
            AddVirusClip(5, "ok.smk", null, 545, 359, 30);
        }
        /// <summary>
        /// One rotation and speed per icon slot; slots 1 to 3 are the city, plane and info icons,
        /// as in IconIndex and the IconDefs order.
        /// </summary>
        private readonly float[] _rot = new float[4];
        private readonly float[] _speed = new float[4];
        private bool _windowsHidden;
        private int _lampTrigger = -1;
        private readonly int[] _virusTrigger = { -1, -1, -1, -1, -1, -1 };

        private static readonly RectInt Monitor = new RectInt(39, 29, 562, 381);
        /// <summary>
        /// Pane types behind the three right-pane list switches, indexed by switch position; switch
        /// i sits at x 217 + 20 * i.
        /// </summary>
        private static readonly int[] SwitchTypes = { 3, 6, 4 };

        public override void Animate(float dt)
        {
            base.Animate(dt);
            if (State == null) return;

            // Runs backwards so RemoveAt does not skip the window after a removed one.
            for (int i = State.Windows.Count - 1; i >= 0; i--)
            {
                var b = State.Windows[i];
                // The saved position is what OpenFromIcon and OpenPlaneWindow read back for this
                // window type.
                if (b.Closing && AnimPhase(b) <= 0f) { State.WindowPos[b.WindowType] = b.Pos; State.Windows.RemoveAt(i); }
            }

            // Rotation grows by speed * dt * 20, and speed falls by 400 per second, so the 1000
            // set on room entry dies out after 2.5 seconds.
            for (int p = 0; p < 4; p++)
            { _rot[p] += _speed[p] * dt * 20f; _speed[p] = Mathf.Max(0f, _speed[p] - 20f * dt * 20f); }

            UpdateScrollDrag();

            _lamp?.Update(dt);
            if (P != null && (P.SecurityFlags & 2) != 0) _antivir?.Update(dt);
            if (_virus != null) foreach (var c in _virus) c.Update(dt);
        }

        // {window type, x, y, sprite, sound, tooltip}
        private static readonly (int Type, int X, int Y, string File, string Sound, int Tt)[] IconDefs =
        {
            (0, 545, 353, "room/icon1.gli", "EXIT_", 3000),
            (1, 63, 121, "room/icon2.gli", "CITY_", 3001),
            (2, 84, 49, "room/icon3.gli", "PLANE_", 3002),
            (5, 55, 197, "room/icon6.gli", "INFO_", 3005),
        };

        private static readonly string[] ToggleColour = { "B", "V", "R", "G" };

        /// <summary>
        /// Only an open list window of this type is reused and brought to front; detail windows of
        /// the same type do not stop a new one.
        /// </summary>
        private void OpenFromIcon(int type)
        {
            foreach (var b in State.Windows)
                if (b.WindowType == type && b.Left.IsIndex && !b.Closing) { BringToFront(b); return; }
            // A click spins the icon far faster than hovering, whose speed WorldHover caps at
            // 1600.
            _speed[IconIndex(type)] += 1000f;

            // Re-open at the spot where the last window of this type was closed.
            State.WindowPos.TryGetValue(type, out var pos);
            // With no saved position, pos stays (0, 0) and the clamp in NewWindow pulls it to y 29
            // and the left edge allowed for its width.
            NewWindow(type, pos);
        }

        /// <summary>
        /// Plane maps to slot 2, city to slot 1 and any other type to slot 3, the same slots
        /// WorldHover spins by icon index.
        /// </summary>
        private static int IconIndex(int type) => type == 2 ? 2 : type == 1 ? 1 : 3;

        /// <summary>
        /// Windows are ordered front to back, so this picks the frontmost non-closing plane detail
        /// window; -1 when there is none or windows are hidden.
        /// </summary>
        protected override int MainPlaneId => State == null || _windowsHidden ? -1
            : State.Windows.FirstOrDefault(b => !b.Closing && b.Left.IsDetail(2))?.Left.SelectedId ?? -1;

        protected override void OpenPlaneFromGlobe(Plane plane, Vector2Int canvasPos)
        {
            // NewWindow returns null once 19 windows are open.
            var b = NewWindow(2, canvasPos);
            if (b == null) return;
            // Unlike ClampBlock, this keeps the whole window on the monitor: x in 39..600 - width
            // and y in 29..409 - height.
            b.Pos = new Vector2Int(Mathf.Clamp(canvasPos.x, 39, 600 - b.Size.x), Mathf.Clamp(canvasPos.y, 29, 409 - b.Size.y));
            OpenDetail(b, b.Left, plane.Id);
            b.Left.Pages = 4;
        }

        /// <summary>
        /// Reuses the frontmost plane detail window when there is one, so a fleet pick does not
        /// stack a new window.
        /// </summary>
        protected override void OpenPlaneFromFleet(Plane pl)
        {
            _windowsHidden = false;
            foreach (var b in State.Windows)
            {
                if (b.Closing || !b.Left.IsDetail(2)) continue;
                int page = b.Left.Page;
                b.Left.SelectedId = pl.Id;
                UpdatePages(b.Left, b);
                // Keeps the page where possible: on page 3, a plane with 2 pages lands on page 1.
                b.Left.Page = Mathf.Min(page, b.Left.Pages - 1);
                BringToFront(b);
                return;
            }
            OpenPlaneWindow(pl);
        }

        protected override bool CanOpenPlaneWindow => !Virus;

        protected override bool OpenPlaneWindow(Plane pl)
        {
            if (Virus) return false;
            _windowsHidden = false;
            State.WindowPos.TryGetValue(2, out var pos);
            // Cascades new plane windows 12 pixels per open window, wrapping every six; with 7
            // open the offset is (12, 12).
            int step = 12 * (State.Windows.Count % 6);
            var b = NewWindow(2, pos + new Vector2Int(step, step));
            if (b == null) return false;
            OpenDetail(b, b.Left, pl.Id);
            return true;
        }

        protected override bool CanArrange => !Virus && !_windowsHidden && State.Windows.Count > 1;

        /// <summary>
        /// Walks from back to front, so the backmost window takes (44, 31) and each nearer one sits
        /// 18 pixels lower and further right, wrapping after nine.
        /// </summary>
        protected override void ArrangeWindows()
        {
            int n = 0;
            for (int i = State.Windows.Count - 1; i >= 0; i--)
            {
                var b = State.Windows[i];
                if (b.Closing) continue;
                int step = n % 9;
                b.Pos = ClampBlock(b, new Vector2Int(44 + 18 * step, 31 + 18 * step));
                n++;
            }
            App.Audio.Play("SOUND/click.raw", 1f);
        }

        protected override void OnRoomEnter()
        {
            base.OnRoomEnter();
            App.Audio.Play("SOUND/laptop.raw", 1f);
            SetupDeskClips();
            // Every icon starts at full spin on entry and slows down through Animate.
            for (int p = 0; p < 4; p++) { _rot[p] = 1000f; _speed[p] = 1000f; }
            // Marks the laptop open in the world; OnLeaveRoom sends the matching close.
            W.Execute(new SetLaptopOpenCommand(P.Index, true));
            if (Virus)
            {
                Globe.Alpha = 8000;
                // Under the virus, windows left over from an earlier visit are dropped.
                State.Windows.Clear();
            }
            var world = W;
            // Same rule as ToggleAllowed: other players stay hidden unless the finance advisor is
            // present and they are still in the game.
            for (int p = 0; p < 4; p++)
                if (p != P.Index && (!P.HasAdvisor(AdvisorType.Finance) || world.Players[p].IsOut))
                { State.DisplayPlanes[p] = false; State.DisplayRoutes[p] = 0; }
            // Drops plane detail windows whose plane is no longer among the player's planes.
            State.Windows.RemoveAll(b => b.Left.Type == 2 && !b.Left.IsIndex && P.Planes.Find(b.Left.SelectedId) == null);
            foreach (var b in State.Windows)
            {
                // City detail panes go back to their index on every entry.
                if (b.Left.IsDetail(1)) BackToIndex(b.Left);
                b.AnimStart = -100f; b.Closing = false;      // already drawn: no sweep for windows left over from before
            }
        }

        protected override void OnLeaveRoom()
        {
            // Guarded, since leaving can happen with no world or player loaded.
            if (W != null && P != null) W.Execute(new SetLaptopOpenCommand(P.Index, false));
            base.OnLeaveRoom();
        }

        // Battery sounds, and the dead screen that only lets the user leave.
        protected override bool InputBlocked(InputState input)
        {
            if (P == null) return false;
            int battery = P.LaptopBattery;
            if (P.LaptopQuality > 0 && battery != _lastBattery)
            {
                // Warns when the battery reaches exactly 2. The shutdown sound needs a move from a
                // known positive value to zero or less: 1 to 0 plays it, but a first reading of 0
                // only records the value.
                if (battery == 2) App.Audio.Play("SOUND/lapwarn.raw", 1f);
                if (battery <= 0 && _lastBattery > 0 && _lastBattery != int.MaxValue) App.Audio.Play("SOUND/lapdown.raw", 1f);
                _lastBattery = battery;
            }
            if (!Dead) return false;

            // Shifts the mouse into room coordinates by RX; the rectangle is the same switch spot
            // that closes the laptop in WorldLeftDown.
            var l = new Vector2Int(input.Mouse.x - RX, input.Mouse.y);
            if (input.LeftDown && !input.Consumed && In(l, 37, 398, 74, 439))
            {
                input.Consume();
                App.Audio.Play("SOUND/laptop1.raw", 1f);
                Leave();
            }
            // While dead, every input counts as blocked, even a click that missed the switch.
            return true;
        }

        #region Geometry

        /// <summary>
        /// The right pane's rectangles are the left pane's moved about 185 pixels right, with the
        /// input shift mirrored in x.
        /// </summary>
        protected override PaneGeom Geom(Block b, bool right) => !right
            ? new PaneGeom
            {
                Client = new Vector2Int(21, 22), Title = new Vector2Int(41, 7), PageNo = new Vector2Int(104, 195),
                Prev = PaneGeom.R(0, 23, 19, 44), Next = PaneGeom.R(0, 165, 19, 186), Index = PaneGeom.R(16, 0, 33, 19),
                InputShift = new Vector2Int(-1, -1),
            }
            : new PaneGeom
            {
                Client = new Vector2Int(206, 22), Title = new Vector2Int(228, 7), PageNo = new Vector2Int(291, 195),
                Prev = PaneGeom.R(375, 23, 395, 44), Next = PaneGeom.R(375, 165, 395, 186), Index = PaneGeom.R(202, 0, 219, 19),
                InputShift = new Vector2Int(1, -1),
            };

        /// <summary>
        /// Includes both edges, unlike OverIcon and ToggleAt, which exclude the far edge.
        /// </summary>
        private bool In(Vector2Int l, int x1, int y1, int x2, int y2) => l.x >= x1 && l.x <= x2 && l.y >= y1 && l.y <= y2;

        private bool OverClose(Block b, Vector2Int l) => b.Double ? In(l, 359, 0, 380, 20) : In(l, 173, 3, 191, 19);

        private bool RightIsList(Block b) => b.Double && b.Left.Type == 2 && b.Right.IsIndex;

        // Which of the three list switches on the right pane is under the mouse (-1: none or the active one).
        private int SwitchAt(Block b, Vector2Int l)
        {
            if (!RightIsList(b)) return -1;
            for (int i = 0; i < 3; i++)
                if (In(l, 217 + 20 * i, 5, 235 + 20 * i, 20) && b.Right.Type != SwitchTypes[i]) return i;
            return -1;
        }

        /// <summary>
        /// Allows up to half the width off either side: a 200-wide window takes x from -51 to 500,
        /// while y stays 29..380 whatever the height.
        /// </summary>
        protected override Vector2Int ClampBlock(Block b, Vector2Int pos) =>
            new Vector2Int(Mathf.Clamp(pos.x, 49 - b.Size.x / 2, 600 - b.Size.x / 2), Mathf.Clamp(pos.y, 29, 380));

        #endregion

        #region Windows

        protected override void BringToFront(Block b)
        {
            // Remove fails for a block not in the list, and then nothing is inserted.
            if (State.Windows.Remove(b)) State.Windows.Insert(0, b);
        }

        protected override void BlockRightClick(Block b) => CloseWindow(b);

        private void CloseWindow(Block b)
        {
            // A second close is ignored, so the sweep is not restarted.
            if (b.Closing) return;
            _lampTrigger = 3;
            b.Closing = true;
            // Restarting the clock makes AnimPhase run 1 down to 0; Animate removes the window at
            // 0.
            b.AnimStart = Time.unscaledTime;
        }

        // 0..1 while opening, 1..0 while closing.
        private float AnimPhase(Block b)
        {
            // A window closed mid-opening restarts from fully open: half a sweep in, a close reads
            // 1, then 0.5 after another 0.5625 seconds.
            float t = (Time.unscaledTime - b.AnimStart) / AnimTime;
            return b.Closing ? 1f - Mathf.Clamp01(t) : Mathf.Clamp01(t);
        }

        /// <summary>
        /// AnimPhase 0.5 gives -7 + 0.5 * 45 = 15.5, floored to phase 15.
        /// </summary>
        private int SweepPhase(Block b) => Mathf.FloorToInt(PhaseFrom + AnimPhase(b) * (PhaseTo - PhaseFrom));

        protected override bool BlockContentVisible(Block b) => AnimPhase(b) >= 1f;

        private Block NewWindow(int type, Vector2Int pos)
        {
            if (State.Windows.Count >= 19) return null;
            // Every type except the info window (5) gets the double-width frame with two panes.
            var b = new Block { Style = 1, WindowType = type, Double = type != 5, AnimStart = Time.unscaledTime };
            b.Left.Type = type;
            // A plane window's right pane starts on the first switch type, the order list.
            if (type == 2) b.Right.Type = 3;
            b.Pos = ClampBlock(b, pos);
            UpdatePages(b.Left, b);
            UpdatePages(b.Right, b);
            State.Windows.Insert(0, b);
            // Plays the lamp's clip 1 once.
            _lampTrigger = 1;
            return b;
        }

        private void UpdateScrollDrag()
        {
            if (_scrollBlock == null) return;
            var input = App.InputNow;
            // The drag ends on button release or when the window starts closing.
            if (!input.LeftHeld || _scrollBlock.Closing) { _scrollBlock = null; return; }
            var pane = _scrollBlock.PaneOf(_scrollRight);
            if (pane.Pages <= 1) { _scrollBlock = null; return; }
            int knobY = input.Mouse.y - _scrollBlock.Pos.y - _scrollGrab;
            // Maps knob tops 43..138 onto the pages: with 5 pages, knobY 90 gives 47 * 4 / 95 = 1.
            pane.Page = Mathf.Clamp((knobY - 43) * (pane.Pages - 1) / 95, 0, pane.Pages - 1);
        }

        // Steps a detail pane to the previous or next entry of its list, keeping the page where it can.
        private void Jump(Block b, Pane pane, int dir)
        {
            // With Enhanced set, plane panes step by JumpPlane instead of the list below.
            if (Enhanced && pane.Type == 2) { JumpPlane(b, pane, dir); return; }

            var ids = new List<int>();
            switch (pane.Type)
            {
                case 2: foreach (var plane in PlaneList(b)) ids.Add(plane.Id); break;
                case 1: foreach (var city in CityList()) ids.Add(city.Id); break;
                case 3: foreach (var order in OrderList()) ids.Add(order.Id); break;
                case 6: foreach (var freight in FreightList()) ids.Add(freight.Id); break;
                case 4: ids.AddRange(RouteList()); break;
            }

            int index = ids.IndexOf(pane.SelectedId);
            // A selection missing from the current list leaves the pane unchanged.
            if (index < 0 || ids.Count == 0) return;
            int page = pane.Page;
            // Wraps around: from index 0, a step of -1 lands on the last entry.
            pane.SelectedId = ids[(index + dir + ids.Count) % ids.Count];
            UpdatePages(pane, b);
            // The page clamp on the next line then uses the plane pane's reduced count.
            if (pane.Type == 2 && pane.Pages > 1) pane.Pages--;
            pane.Page = Mathf.Min(page, pane.Pages - 1);
            if (pane.Type == 1) TurnToCity(pane.SelectedId);
        }

        protected override bool ChromeClick(Block b, Vector2Int l, InputState input)
        {
            // Swallows clicks on a window whose sweep has not finished.
            if (AnimPhase(b) < 1f) return true;
            if (OverClose(b, l)) { CloseWindow(b); return true; }

            int sw = SwitchAt(b, l);
            if (sw >= 0)
            {
                // Picking a switch always shows the new type's list, not a detail view.
                b.SwitchType(b.Right, SwitchTypes[sw]);
                b.Right.IsIndex = true;
                UpdatePages(b.Right, b);
                return true;
            }

            for (int side = 0; side < 2; side++)
            {
                if (side == 1 && !b.Double) continue;
                var pane = b.PaneOf(side == 1);
                if (pane.IsIndex || pane.Type == 5) continue;
                // Each detail pane has two 10-pixel jump arrows, at 167 on the left pane or 331 on
                // the right; the first steps back and the second forward.
                int jx = side == 0 ? 167 : 331;
                if (In(l, jx, 4, jx + 10, 19)) { Jump(b, pane, -1); return true; }
                if (In(l, jx + 11, 4, jx + 21, 19)) { Jump(b, pane, 1); return true; }
            }

            for (int side = 0; side < 2; side++)
            {
                if (side == 1 && !b.Double) continue;
                var pane = b.PaneOf(side == 1);
                if (pane.Pages <= 1) continue;
                int sx = side == 0 ? 5 : 376;
                // Knob top runs 43..138: page 2 of 5 puts it at 43 + 95 * 2 / 4 = 90, and the hit
                // box is 15 by 29 pixels.
                int sy = 43 + 95 * pane.Page / (pane.Pages - 1);
                if (In(l, sx, sy, sx + 15, sy + 29))
                {
                    _scrollBlock = b;
                    _scrollRight = side == 1;
                    _scrollGrab = l.y - sy;
                    return true;
                }
            }

            // The && binds tighter, so the right title bar only counts on double windows; a hit
            // starts a move.
            if (In(l, 34, 2, 165, 19) || b.Double && In(l, 223, 2, 356, 19)) { BeginMove(b, l); return true; }
            // False leaves the click to the caller.
            return false;
        }

        /// <summary>
        /// Mirrors ChromeClick's hit areas so the hot cursor matches what a click would do; both
        /// jump arrows are tested as one rectangle.
        /// </summary>
        protected override void ChromeHover(Block b, Vector2Int l)
        {
            if (OverClose(b, l)) App.Ui.Cursor = CursorLook.Hot;
            if (SwitchAt(b, l) >= 0) App.Ui.Cursor = CursorLook.Hot;
            for (int side = 0; side < 2; side++)
            {
                if (side == 1 && !b.Double) continue;
                var pane = b.PaneOf(side == 1);
                int jx = side == 0 ? 167 : 331;
                if (!pane.IsIndex && pane.Type != 5 && In(l, jx, 4, jx + 21, 19)) App.Ui.Cursor = CursorLook.Hot;
                if (pane.Pages > 1)
                {
                    int sx = side == 0 ? 5 : 376;
                    int sy = 43 + 95 * pane.Page / (pane.Pages - 1);
                    if (In(l, sx, sy, sx + 15, sy + 29)) App.Ui.Cursor = CursorLook.Hot;
                }
            }
        }

        protected override void DrawBlockChrome(Screen2D s, Block b, int x, int y, Vector2Int l)
        {
            var win = Assets.Texture(Lib, b.Double ? "BIGWIN" : "WINDOW");
            // Until the sweep ends, only the sweep is drawn, with no buttons or index tab.
            if (AnimPhase(b) < 1f) { DrawSweep(s, b, win, x, y, SweepPhase(b)); return; }

            s.Draw(win, x, y);
            if (!b.Left.IsIndex) s.Draw(Assets.Texture(Lib, "INHALT0"), x + 16, y);
            // The switch row is covered with SWITCH7 when the left pane is a city or the right
            // pane of a plane window shows a detail view.
            bool rightDetail = b.Double && b.Left.Type == 2 && b.Right.Type != 0 && !b.Right.IsIndex;
            if (b.Left.Type == 1 || rightDetail)
                for (int i = 0; i < 4; i++) s.Draw(Assets.Texture(Lib, "SWITCH7"), x + 217 + 20 * i, y + 5);
            if (rightDetail) s.Draw(Assets.Texture(Lib, "INHALT0"), x + 203, y);
        }

        // The window frame unfolds from the top centre, runs down both sides, closes along the bottom
        // and then fades in as a whole.
        private void DrawSweep(Screen2D s, Block b, Texture win, int x, int y, int phase)
        {
            // Copies the same sub-rectangle of the full frame to the same offset; empty or
            // inverted rectangles are skipped, so phase 0 draws no top edge.
            void Part(int x1, int y1, int x2, int y2)
            {
                if (x2 <= x1 || y2 <= y1) return;
                s.Draw(win, x + x1, y + y1, new RectInt(x1, y1, x2 - x1, y2 - y1), new Color32(255, 255, 255, 255), false);
            }

            var left1 = Assets.Texture(Lib, "LEFT1");
            var right1 = Assets.Texture(Lib, "RIGHT1");
            var left2 = Assets.Texture(Lib, "LEFT2");
            var right2 = Assets.Texture(Lib, "RIGHT2");
            int w = win.width;
            int h = win.height;
            bool big = b.Double;
            // Centre of the top edge, where the sweep starts.
            int mid = big ? 198 : 100;

            // Before phase 0 only the two corner pieces are drawn, meeting at the centre.
            if (phase < 0)
            {
                int cx = big ? 178 : 89;
                s.Draw(left1, x + cx, y);
                s.Draw(right1, x + cx + 5, y);
                return;
            }

            int top = Mathf.Min(phase, 9);
            // The top edge widens from mid over phases 0..9; a double frame reaches 0..396 at
            // phase 9.
            Part(mid - top * mid / 9, 0, mid + top * (big ? 198 : 99) / 9, 15);
            if (phase >= 10)
            {
                // Phases 10..19 grow both sides downward; a double frame at phase 14 shows 4/9 of
                // h - 19.
                int down = (Mathf.Min(phase, 19) - 10) * (h - (big ? 19 : 13)) / 9;
                Part(0, 0, 13, down);
                if (big) Part(383, 0, 396, down);
                else Part(196, 0, 199, down);
            }
            if (phase >= 20)
            {
                // Phases 20..29 draw the bottom edge; on a double frame, phase 29 gives bottom 9,
                // so the left piece spans 0..99 and the centre 99..297.
                int bottom = Mathf.Min(phase, 29) - 20;
                if (big)
                {
                    Part(0, 197, bottom * 198 / 18, 210);
                    Part(198 - bottom * 198 / 18, 197, 198 + bottom * 198 / 18, 210);
                }
                else
                {
                    Part(0, 197, bottom * 99 / 9, 210);
                    Part(199 - bottom * 100 / 9, 197, 199, 210);
                }
            }

            // The corner sprites follow the growing edge: across the top, then down the sides,
            // then along the bottom.
            if (phase < 10)
            {
                if (big)
                {
                    s.Draw(left1, x + 178 - phase * 178 / 9, y);
                    s.Draw(right1, x + 188 + phase * 188 / 9, y);
                }
                else
                {
                    s.Draw(left1, x + 80 - phase * 80 / 9, y);
                    s.Draw(right1, x + 90 + phase * 89 / 9, y);
                }
            }
            else if (phase < 20)
            {
                int dy = (phase - 10) * (h - (big ? 16 : 19)) / 9;
                s.Draw(left2, x, y + dy);
                s.Draw(right2, x + w - (big ? 18 : 20), y + dy);
            }
            else if (phase < 30)
            {
                int by = y + h - left2.height - (big ? 2 : 0);
                if (big)
                {
                    s.Draw(left2, x + (phase - 20) * 82 / 18, by);
                    s.Draw(right2, x + 377 - (phase - 20) * 83 / 18, by);
                    s.Draw(right2, x + 178 - (phase - 20) * 73 / 18, by);
                    s.Draw(left2, x + 188 + (phase - 20) * 81 / 18, by);
                }
                else
                {
                    s.Draw(left2, x + (phase - 20) * 90 / 9, by);
                    s.Draw(right2, x + 179 - (phase - 20) * 89 / 9, by);
                }
            }

            // Fades the full frame in from phase 22: alpha (phase - 22) * 255 / 16 reaches 255 at
            // phase 38, the end of the sweep.
            if (phase >= 22)
                s.Draw(win, x, y, new Color32(255, 255, 255, (byte)Mathf.Clamp((phase - 22) * 255 / 16, 0, 255)));
        }

        protected override void DrawBlockOverlay(Screen2D s, Block b, int x, int y, Vector2Int l)
        {
            // While the button is held, the pressed variant (suffix 2) is drawn instead of the
            // hover one (suffix 1).
            bool held = App.InputNow.LeftHeld;
            void HoverButton(string name, int hx, int hy, bool cond)
            {
                if (cond) s.Draw(Assets.Texture(Lib, name + (held ? "2" : "1")), x + hx, y + hy);
            }

            for (int side = 0; side < 2; side++)
            {
                if (side == 1 && !b.Double) continue;
                var pane = b.PaneOf(side == 1);
                var g = Geom(b, side == 1);
                // Shown only when there is an earlier page and the mouse is over Prev; the down
                // button likewise needs a later page.
                HoverButton(side == 0 ? "UPLEFT" : "UPRIGHT", side == 0 ? 0 : 376, 22, pane.Page > 0 && PaneGeom.In(g.Prev, l));
                HoverButton(side == 0 ? "DWNLEFT" : "DWNRIGT", side == 0 ? 0 : 376, side == 0 ? 168 : 169, pane.Page < pane.Pages - 1 && PaneGeom.In(g.Next, l));
                if (!pane.IsIndex && PaneGeom.In(g.Index, l))
                    s.Draw(Assets.Texture(Lib, held ? "INHALT2" : "INHALT1"), x + (side == 0 ? 16 : 203), y);
                if (!pane.IsIndex && pane.Type != 5)
                {
                    int jx = side == 0 ? 167 : 331;
                    // JUMP1/JUMP2 are the back arrow hovered or pressed, JUMP3/JUMP4 the forward
                    // arrow, JUMP0 neither; it is drawn only when the library has that name.
                    string jump = In(l, jx, 4, jx + 10, 19) ? "JUMP" + (held ? 2 : 1)
                        : In(l, jx + 11, 4, jx + 21, 19) ? "JUMP" + (held ? 4 : 3)
                        : "JUMP0";
                    if (Assets.Has(Lib, jump)) s.Draw(Assets.Texture(Lib, jump), x + jx, y + 4);
                }
                if (pane.Pages > 1)
                {
                    // Same knob position as ChromeClick, so the drawn knob and its hit box line
                    // up.
                    int sy = 43 + 95 * pane.Page / (pane.Pages - 1);
                    s.Draw(Assets.Texture(Lib, side == 0 ? "SCROLLL" : "SCROLLR"), x + (side == 0 ? 5 : 376), y + sy);
                }
                // The lock shows on the route list while SecurityFlags has the bit of value 16
                // set.
                if (side == 1 && pane.IsIndex && pane.Type == 4 && (P.SecurityFlags & 16) != 0)
                    s.Draw(Assets.Texture(Lib, "LOCK"), x + 341, y + 6);
            }

            if (RightIsList(b))
            {
                int hot = SwitchAt(b, l);
                for (int i = 0; i < 3; i++)
                {
                    // The active switch uses sprites 1 to 3; the hovered inactive one uses 4 to 6.
                    if (b.Right.Type == SwitchTypes[i]) s.Draw(Assets.Texture(Lib, "SWITCH" + (i + 1)), x + 217 + 20 * i, y + 5);
                    else if (hot == i) s.Draw(Assets.Texture(Lib, "SWITCH" + (i + 4)), x + 217 + 20 * i, y + 5);
                }
            }

            if (OverClose(b, l))
                s.Draw(Assets.Texture(Lib, held ? "CLOSE2" : "CLOSE1"), x + (b.Double ? 360 : 174), y);
        }

        #endregion

        #region Desk

        /// <summary>
        /// Icons are 49 by 49 pixels, and the far edge is outside.
        /// </summary>
        private bool OverIcon(Vector2Int c, int i) =>
            c.x >= IconDefs[i].X && c.x < IconDefs[i].X + 49 && c.y >= IconDefs[i].Y && c.y < IconDefs[i].Y + 49;

        // The 2x2 player toggle grids: column * 2 + row, -1 outside.
        private int ToggleAt(Vector2Int c, int bx, int by)
        {
            // A 46-pixel square of 23-pixel cells: c = (90, 300) in the grid at (66, 277) gives
            // column 1, row 1, player 3.
            if (c.x < bx || c.y < by || c.x >= bx + 46 || c.y >= by + 46) return -1;
            int col = (c.x - bx) / 23;
            int row = (c.y - by) / 23;
            return col * 2 + row;
        }

        /// <summary>
        /// The &amp;&amp; binds tighter: the local player is always allowed, and others need the
        /// finance advisor and must still be in the game.
        /// </summary>
        private bool ToggleAllowed(int p) => p == P.Index || P.HasAdvisor(AdvisorType.Finance) && !W.Players[p].IsOut;

        protected override void WorldHover(Vector2Int c, InputState input)
        {
            base.WorldHover(c, input);
            for (int i = 0; i < IconDefs.Length; i++)
            {
                if (!OverIcon(c, i)) continue;
                App.Ui.Cursor = CursorLook.Hot;
                App.Ui.Tooltip.Set(IconDefs[i].Tt);
                // Hovering speeds the icon up by 2000 per second, capped at 1600; index i is the
                // same slot IconIndex gives for its type.
                _speed[i] = Mathf.Min(1600f, _speed[i] + Time.unscaledDeltaTime * 2000f);
            }

            // The grid at (66, 277) toggles planes and the one at (92, 348) toggles routes, with
            // matching tooltips naming the airline.
            int player = ToggleAt(c, 66, 277);
            if (player >= 0 && ToggleAllowed(player))
            {
                App.Ui.Cursor = CursorLook.Hot;
                App.Ui.Tooltip.Set(UI.Dialog.DialogText.Format(Std("Tool", 3006), W.Players[player].Airline));
            }
            player = ToggleAt(c, 92, 348);
            if (player >= 0 && ToggleAllowed(player))
            {
                App.Ui.Cursor = CursorLook.Hot;
                App.Ui.Tooltip.Set(UI.Dialog.DialogText.Format(Std("Tool", 3007), W.Players[player].Airline));
            }

            if (In(c, 136, 225, 170, 264))
            {
                App.Ui.Cursor = CursorLook.Hot;
                App.Ui.Tooltip.Set(3010);
                // Holding the button over the left or right globe button sets the turn direction
                // here, on hover, not on click.
                if (input.LeftHeld) TurnDir = -1;
            }
            if (In(c, 555, 225, 589, 264))
            {
                App.Ui.Cursor = CursorLook.Hot;
                App.Ui.Tooltip.Set(3011);
                if (input.LeftHeld) TurnDir = 1;
            }
            if (In(c, 37, 398, 74, 439) || In(c, 608, 312, 638, 350)) App.Ui.Cursor = CursorLook.Hot;
        }

        // The desk: the icons open their windows (the first one closes the laptop), the toggle
        // grids show a player's planes or routes, the switch spots close the laptop.
        protected override bool WorldLeftDown(Vector2Int c, InputState input)
        {
            // The exit icon (type 0) leaves the laptop; the plane icon does nothing under the
            // virus, but its click is still consumed.
            for (int i = 0; i < IconDefs.Length; i++)
            {
                if (!OverIcon(c, i)) continue;
                int type = IconDefs[i].Type;
                if (type == 0) { App.Audio.Play("SOUND/laptop1.raw", 1f); Leave(); }
                else if (type != 2 || CanOpenPlaneWindow) OpenFromIcon(type);
                return true;
            }
            int player = ToggleAt(c, 66, 277);
            if (player >= 0 && ToggleAllowed(player)) { State.DisplayPlanes[player] = !State.DisplayPlanes[player]; App.Audio.Play("SOUND/click.raw", 1f); return true; }
            player = ToggleAt(c, 92, 348);
            // Routes switch between 0 and 1 only.
            if (player >= 0 && ToggleAllowed(player)) { State.DisplayRoutes[player] = State.DisplayRoutes[player] == 0 ? 1 : 0; App.Audio.Play("SOUND/click.raw", 1f); return true; }
            // The globe buttons only consume the click; turning happens in WorldHover.
            if (In(c, 136, 225, 170, 264) || In(c, 555, 225, 589, 264)) return true;
            if (In(c, 37, 398, 74, 439) || In(c, 608, 312, 638, 350)) { App.Audio.Play("SOUND/laptop1.raw", 1f); Leave(); return true; }
            return base.WorldLeftDown(c, input);
        }

        protected override void DrawOverlay(Screen2D s)
        {
            // The dead screen replaces the whole overlay, so nothing carried is drawn.
            if (Dead) { s.Draw(Assets.Texture("room/globe_c.gli", "VR2"), RX, 0); return; }
            DrawCarry(s);
        }

        protected override void Hotspots(InputState input)
        {
        }

        #endregion
    }
}
