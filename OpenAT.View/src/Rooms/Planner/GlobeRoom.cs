/*
 * Runs the globe planner room and the Filofax that folds out of its bottom-left corner. Clicking
 * the folded corner shows the Filofax, and right-clicking it hides it again. The Filofax is the
 * room's only block, and its tabs decide which book types fill the left and right panes. Clicking
 * the arrows does nothing by itself: holding the mouse over them sets TurnDir, which turns the
 * globe. The room's exits work only while nothing is carried and the mouse is off the Filofax. The
 * tutorial can force the starting book types and can refuse tab switches.
 */
using System.Collections.Generic;
using OpenAT.Formats;
using OpenAT.Sim.Fleet;
using OpenAT.View.Boot;
using OpenAT.View.Render;
using OpenAT.View.Rooms.Framework;
using OpenAT.View.Screens;
using OpenAT.View.UI;
using OpenAT.View.Tutorial;
using UnityEngine;

namespace OpenAT.View.Rooms.Planner
{
    /// <summary>
    /// The globe room: a turnable globe, the Filofax that folds out of the corner, and the room's exits.
    /// </summary>
    [Room(RoomIds.Globe)]
    [ScreenName("globe")]
    public sealed class GlobeRoom : PlannerRoom
    {
        /// <summary>
        /// Falls back to player 0 when there is no session, so the library name below still
        /// resolves.
        /// </summary>
        private int Me => App.Session?.World.LocalPlayer ?? 0;
        /// <summary>
        /// The player index becomes a letter suffix: player 0 gives "room/globe_aa.gli" and player
        /// 1 gives "room/globe_ab.gli".
        /// </summary>
        protected override string Library => "room/globe_a" + (char)('a' + Me) + ".gli";
        private const string SharedLib = "room/globe_a.gli";
        protected override string Background => "GLOBE";
        protected override bool IsLaptop => false;
        protected override Vector2Int GlobeOrigin => new Vector2Int(141, 16);
        private readonly List<Block> _blocks = new List<Block>();
        /// <summary>
        /// The same list is cleared and refilled on every read, so it holds at most the Filofax and
        /// each read replaces the last one's contents.
        /// </summary>
        protected override IReadOnlyList<Block> Blocks
        {
            get
            {
                _blocks.Clear();
                if (State != null && State.FilofaxVisible) _blocks.Add(State.EnsureFilofax());
                return _blocks;
            }
        }
        protected override void OnCreate()
        {
            base.OnCreate();
            // This is checked before EnsureFilofax runs, so tutorial book types are applied only
            // to a newly made Filofax; one that already exists keeps its panes but is still made
            // visible.
            bool fresh = State.Filofax == null;
            var block = State.EnsureFilofax();
            if (TutorialView.InitialFilofax(out int left, out int right)) { State.FilofaxVisible = true; if (fresh) { block.Left.Type = left; block.Right.Type = right; } }
        }
        /// <summary>
        /// This is null while the Filofax is hidden, so the tutorial has no block to point at.
        /// </summary>
        protected override Vector2Int? TutorialBlockOrigin => State != null && State.FilofaxVisible && State.Filofax != null ? State.Filofax.Pos : null;
        /// <summary>On entering, a Transfer detail on the left goes back to the index.</summary>
        protected override void OnRoomEnter()
        {
            base.OnRoomEnter();
            var block = State.Filofax;
            if (block.Left.IsDetail(BookType.Transfer)) BackToIndex(block.Left);
        }
        /// <summary>
        /// The right pane is the left pane's layout moved 232 pixels right; for example, its client
        /// area starts at (280, 72) instead of (48, 72).
        /// </summary>
        protected override PaneGeom Geom(Block b, bool right)
        {
            int dx = right ? 232 : 0;
            return new PaneGeom
            {
                Client = new Vector2Int(48 + dx, 72), Title = new Vector2Int(48 + dx, 57), PageNo = new Vector2Int(137 + dx, 242),
                Prev = PaneGeom.R(40 + dx, 237, 60 + dx, 256),
                Next = PaneGeom.R(208 + dx, 233, 231 + dx, 255),
                Index = PaneGeom.R(dx, 78, 36 + dx, 181)
            };
        }
        /// <summary>
        /// Only the local player's planes are listed.
        /// </summary>
        protected override bool ShowPlanesOf(int player) => player == Me;
        /// <summary>The Filofax stays at least half inside the room horizontally.</summary>
        protected override Vector2Int ClampBlock(Block b, Vector2Int pos) => new Vector2Int(Mathf.Clamp(pos.x, -b.Size.x / 2, CanvasWidth - b.Size.x / 2), Mathf.Clamp(pos.y, -20, 400));
        /// <summary>
        /// Left empty because the Filofax is the only block, so there is nothing to reorder.
        /// </summary>
        protected override void BringToFront(Block b) { }
        protected override void BlockRightClick(Block b)
        {
            // Hiding the Filofax also drops whatever was being carried from it.
            State.FilofaxVisible = false;
            Carry = Carry.None;
            App.Audio.Play("SOUND/paper.raw", 1);
        }
        protected override void OpenPlaneFromGlobe(Plane pl, Vector2Int canvasPos)
        {
            State.FilofaxVisible = true;
            var b = State.EnsureFilofax();
            // The left pane shows the plane's flight detail, and an empty right pane defaults to
            // Longitude.
            b.SwitchType(b.Left, BookType.Flight);
            if (b.Right.Type == BookType.No) b.Right.Type = BookType.Longitude;
            OpenDetail(b, b.Left, pl.Id);
            // Set after OpenDetail, so this page count of 4 replaces whatever OpenDetail computed.
            b.Left.Pages = 4;
        }
        /// <summary>
        /// Returns -1 unless a visible Filofax shows a flight detail on the left.
        /// </summary>
        protected override int MainPlaneId => State?.Filofax != null && State.FilofaxVisible && State.Filofax.Left.IsDetail(BookType.Flight) ? State.Filofax.Left.SelectedId : -1;
        protected override void OpenPlaneFromFleet(Plane pl)
        {
            State.FilofaxVisible = true;
            var b = State.EnsureFilofax();
            // When a flight detail is already open, only the selected plane changes, and the
            // current page is kept where it still exists: on page 3 with a new plane of 2 pages,
            // the page becomes 1.
            if (b.Left.IsDetail(BookType.Flight))
            {
                int page = b.Left.Page;
                b.Left.SelectedId = pl.Id;
                UpdatePages(b.Left, b);
                b.Left.Page = Mathf.Min(page, b.Left.Pages - 1);
                PaperSound();
            }
            else
            {
                b.SwitchType(b.Left, BookType.Flight);
                if (b.Right.Type == BookType.No) b.SwitchType(b.Right, BookType.Longitude);
                UpdatePages(b.Right, b);
                OpenDetail(b, b.Left, pl.Id);
            }
        }
        /// <summary>
        /// Takes block-local coordinates and returns 0 outside the tab band at y 260..290. Where
        /// ranges overlap, the order of the checks decides: x 180 gives Info, and x 108 gives
        /// Transfer.
        /// </summary>
        private int LeftTabAt(Vector2Int l)
        {
            if (l.y < 260 || l.y > 290) return 0;
            return l.x >= 169 && l.x <= 268 ? BookType.Info : l.x >= 108 && l.x <= 188 ? BookType.Transfer : l.x >= 28 && l.x <= 108 ? BookType.Flight : 0;
        }
        private int RightTabAt(Block b, Vector2Int l)
        {
            // The right tabs answer only while the left pane is Flight; at an overlap, x 414 gives
            // Position.
            if (b.Left.Type != BookType.Flight || l.y < 258 || l.y > 289) return 0;
            return l.x >= 414 && l.x <= 486 ? BookType.Position : l.x >= 343 && l.x <= 414 ? BookType.Fleet : l.x >= 272 && l.x <= 343 ? BookType.Longitude : 0;
        }
        protected override void AddRoomTargets(PadTargets t)
        {
            if (!State.FilofaxVisible)
            {
                var t0 = Assets.Texture(SharedLib, "FILOECKE");
                // The folded corner is a target only while the Filofax is hidden.
                t.Add(new RectInt(RX, CanvasHeight - t0.height + 1, t0.width, t0.height - 1)); // the folded corner
            }
            // These are the same arrow rectangles that WorldHover and WorldLeftDown test, moved by
            // RX.
            t.Add(RX + 353, 397, RX + 393, 417); // ◀
            t.Add(RX + 247, 396, RX + 287, 416); // ▶
        }
        /// <summary>While the Filofax is hidden, the pad's home point is the folded corner.</summary>
        protected override Vector2Int? RoomHome()
        {
            if (State.FilofaxVisible) return null;
            var t = Assets.Texture(SharedLib, "FILOECKE");
            // The centre of the corner texture, measured from the bottom edge of the canvas.
            return new Vector2Int(RX + t.width / 2, CanvasHeight - t.height / 2);
        }
        protected override void AddChromeTargets(Block b, Vector2Int bs, PadTargets t)
        {
            // Adds one target per tab, and the right tabs only while the left pane is Flight, in
            // step with LeftTabAt and RightTabAt.
            if (b.Style != Style.Folder) return;
            t.Add(Offset(PaneGeom.R(28, 260, 107, 290), bs));
            t.Add(Offset(PaneGeom.R(108, 260, 168, 290), bs));
            t.Add(Offset(PaneGeom.R(169, 260, 268, 290), bs));
            if (b.Left.Type != BookType.Flight) return;
            t.Add(Offset(PaneGeom.R(272, 258, 342, 289), bs));
            t.Add(Offset(PaneGeom.R(343, 258, 413, 289), bs));
            t.Add(Offset(PaneGeom.R(414, 258, 486, 289), bs));
        }
        protected override bool ChromeClick(Block b, Vector2Int l, InputState input)
        {
            int leftTab = LeftTabAt(l), rightTab = RightTabAt(b, l);
            // Right tabs are checked first. A refused tab still returns true, so the click is
            // swallowed, while clicking the tab already open is always allowed.
            if (rightTab != 0)
            {
                if (rightTab != b.Right.Type && !TutorialView.RightTabAllowed(rightTab)) return true;
                b.SwitchType(b.Right, rightTab);
                UpdatePages(b.Right, b);
                PaperSound();
                TutorialView.RightTabOpened(rightTab);
                return true;
            }
            if (leftTab != 0)
            {
                if (leftTab != b.Left.Type && !TutorialView.LeftTabAllowed) return true;
                b.SwitchType(b.Left, leftTab);
                // Any left book other than Flight empties the right pane; Flight makes sure the
                // right pane shows at least Longitude.
                if (leftTab != BookType.Flight) b.Right.Type = BookType.No;
                else if (b.Right.Type == BookType.No) b.SwitchType(b.Right, BookType.Longitude);
                UpdatePages(b.Left, b);
                UpdatePages(b.Right, b);
                PaperSound();
                // The tutorial hears about left tabs only at the Trans.FlightTab step.
                if (TutorialView.At(Lessons.Trans.FlightTab)) TutorialView.LeftTabOpened(leftTab);
                return true;
            }
            // gli.c BACKGROUND: left 20, right 481, top 0, bottom 49
            if (l.x >= 20 && l.x <= 481 && l.y >= 0 && l.y <= 49) { BeginMove(b, l); return true; }
            return false;
        }
        protected override void ChromeHover(Block b, Vector2Int l)
        {
            int leftTab = LeftTabAt(l), rightTab = RightTabAt(b, l);
            // Any right tab that is neither Fleet nor Longitude shows the Position tooltip; the
            // left tabs work the same way, falling back to Info.
            if (rightTab != 0) { App.Ui.Cursor = CursorLook.Hot; App.Ui.Tooltip.Set(rightTab == BookType.Fleet ? Ids.IndexFleet : rightTab == BookType.Longitude ? Ids.IndexLon : Ids.IndexPos); }
            else if (leftTab != 0) { App.Ui.Cursor = CursorLook.Hot; App.Ui.Tooltip.Set(leftTab == BookType.Flight ? Ids.IndexFlight : leftTab == BookType.Transfer ? Ids.IndexTrans : Ids.IndexInfo); }
        }
        /// <summary>
        /// These numbers pick the tab textures: Flight gives "INDEX1", and any other type gives
        /// "INDEX0".
        /// </summary>
        private static int LeftTabIndex(int t) => t == BookType.Flight ? 1 : t == BookType.Transfer ? 2 : t == BookType.Info ? 3 : 0;
        private static int RightTabIndex(int t) => t == BookType.Fleet ? 2 : t == BookType.Longitude ? 1 : t == BookType.Position ? 3 : 0;
        protected override void DrawBlockChrome(Screen2D s, Block b, int x, int y, Vector2Int l)
        {
            s.Draw(Assets.Texture(SharedLib, "FILOFAX"), x, y);
            s.Draw(Assets.Texture(SharedLib, "INDEX" + LeftTabIndex(b.Left.Type)), x + 36, y + 256);
            int ri = RightTabIndex(b.Right.Type);
            // The right tab strip is drawn only under a Flight left pane with a known right type,
            // for example "INDEXR_2" for Fleet.
            if (b.Left.Type == BookType.Flight && ri > 0) s.Draw(Assets.Texture(SharedLib, "INDEXR_" + ri), x + 268, y + 256);
        }
        protected override void DrawBlockOverlay(Screen2D s, Block b, int x, int y, Vector2Int l)
        {
            // pi 0 is the left pane and pi 1 the right one, moved 232 pixels like Geom. The BACK
            // and NEXT images sit on Geom's Prev and Next rectangles and appear only when that
            // page exists.
            for (int pi = 0; pi < 2; pi++)
            {
                var p = b.PaneOf(pi == 1);
                if (p.Type == BookType.No) continue;
                int dx = pi * 232;
                if (!p.IsIndex) s.Draw(Assets.Texture(SharedLib, "INHALT"), x + dx, y + 78);
                if (p.Page > 0) s.Draw(Assets.Texture(SharedLib, "BACK"), x + 40 + dx, y + 237);
                if (p.Page < p.Pages - 1) s.Draw(Assets.Texture(SharedLib, "NEXT"), x + 208 + dx, y + 233);
                if (pi == 1 && p.IsDetail(BookType.Position)) s.Draw(Assets.Texture(SharedLib, "LOCK"), x + 441, y + 55);
            }
        }
        private bool OverCorner(Vector2Int c)
        {
            var t = Assets.Texture(SharedLib, "FILOECKE");
            // The corner counts as hit only while the Filofax is hidden, inside the texture's
            // rectangle at the bottom-left.
            return !State.FilofaxVisible && c.x >= 0 && c.x < t.width && c.y > CanvasHeight - t.height && c.y < CanvasHeight;
        }
        protected override bool WorldLeftDown(Vector2Int c, InputState input)
        {
            // Sets _padHomeNext when the pad is in use.
            if (OverCorner(c)) { State.FilofaxVisible = true; App.Audio.Play("SOUND/paper.raw", 1); if (input.PadActive) _padHomeNext = true; return true; }
            // Presses on the arrows are consumed here so they do not reach the base; turning is
            // driven from WorldHover while the button is held.
            if (InRect(c, 353, 397, 393, 417) || InRect(c, 247, 396, 287, 416)) return true; // globe_a.c BACKGROUND(353,397)/(247,396)
            return base.WorldLeftDown(c, input);
        }
        private static bool InRect(Vector2Int c, int x1, int y1, int x2, int y2) => c.x >= x1 && c.x <= x2 && c.y >= y1 && c.y <= y2;
        protected override void WorldHover(Vector2Int c, InputState input)
        {
            base.WorldHover(c, input);
            if (OverCorner(c)) App.Ui.Cursor = CursorLook.Hot;
            // TurnDir is set only while the left button is held: ◀ gives -1 and ▶ gives +1.
            bool turning = input.LeftHeld;
            if (InRect(c, 353, 397, 393, 417)) { App.Ui.Cursor = CursorLook.Hot; if (turning) TurnDir = -1; }
            else if (InRect(c, 247, 396, 287, 416)) { App.Ui.Cursor = CursorLook.Hot; if (turning) TurnDir = +1; }
        }
        protected override void Hotspots(InputState input)
        {
            // Exits are off while something is carried or the mouse is over the Filofax.
            if (!Carry.Empty || HitBlock(input.Mouse) != null) return;
            Exit(495, 241, CanvasWidth, CanvasHeight);
            Exit(540, 0, CanvasWidth, 320);
        }
        /// <summary>
        /// A latch so the squeak plays once when turning starts; it resets when TurnDir returns to
        /// 0.
        /// </summary>
        private bool _squeak;
        /// <summary>When the globe starts turning, play Quietsch.raw unless the axle has been oiled.</summary>
        public override void Animate(float dt)
        {
            base.Animate(dt);
            if (TurnDir != 0 && !_squeak) { _squeak = true; if (P is { GlobeOiled: false }) App.Audio.Play("SOUND/Quietsch.raw", 1); }
            if (TurnDir == 0) _squeak = false;
        }
        /// <summary>
        /// Darkens the room while the office is in the SimonRunning state, then draws what is being carried.
        /// </summary>
        protected override void DrawOverlay(Screen2D s)
        {
            // The dark fill covers only the canvas height, not the whole screen.
            if (P != null && P.OfficeState == OfficeModules.SimonRunning) s.FillRect(new RectInt(0, 0, s.Width, CanvasHeight), new Color32(0, 0, 20, 150));
            DrawCarry(s);
        }
    }
}
