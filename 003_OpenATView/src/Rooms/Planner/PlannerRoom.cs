using System.Collections.Generic;
using System.Linq;
using OpenAT.Sim;
using OpenAT.Sim.Contracts;
using OpenAT.Sim.Data;
using OpenAT.View.Render;
using OpenAT.View.Rooms.Framework;
using OpenAT.View.UI;
using UnityEngine;
using Plane = OpenAT.Sim.Fleet.Plane;

namespace OpenAT.View.Rooms.Planner
{
    /// <summary>
    /// The Filofax's names for the pane types of <see cref="BlockType"/>: the left tabs show
    /// flights (the planes), transfers (the cities) and info, the right tabs the orders
    /// (longitude), the freight (fleet) and the routes (position).
    /// </summary>
    public static class BookType
    {
        public const int No = BlockType.None, Transfer = BlockType.Cities, Flight = BlockType.Planes,
                         Longitude = BlockType.Orders, Position = BlockType.Routes, Info = BlockType.Info,
                         Fleet = BlockType.Freight;
    }

    /// <summary>What the pointer can carry on the board (<see cref="Carry.Kind"/>).</summary>
    public static class CarryKind
    {
        public const int None = 0;
    }

    /// <summary>The player's office states (<see cref="Player.OfficeState"/>) the planner rooms look at.</summary>
    public static class OfficeModules
    {
        /// <summary>The office's power is cut: the room is dark.</summary>
        public const int SimonRunning = 3;
    }

    /// <summary>
    /// The shared base of the two flight planners, the globe in the office (room 6) and the
    /// laptop (room 7): the turnable globe, the windows or the Filofax with their panes of
    /// planes, cities, orders, freight and routes, and what the pointer carries between them.
    /// The rooms say how their windows look and where their buttons are; this class holds the
    /// state and the helpers they share.
    ///
    /// Declared here for the two rooms and the order counters; the planner's own frame (moving
    /// and clicking the windows, the lists on the panes, turning the globe, carrying orders onto
    /// the schedule) is still to come, so the rooms show their picture and can be left.
    /// </summary>
    public abstract class PlannerRoom : RoomScreen
    {
        /// <summary>The Block.Style values by name.</summary>
        protected static class Style
        {
            public const int Folder = Block.StyleFilofax;
        }

        /// <summary>Tooltip texts ("Tool") of the Filofax tabs.</summary>
        protected static class Ids
        {
            public const int IndexTrans = 3000 + BookType.Transfer, IndexFlight = 3000 + BookType.Flight,
                             IndexLon = 3000 + BookType.Longitude, IndexPos = 3000 + BookType.Position,
                             IndexInfo = 3000 + BookType.Info, IndexFleet = 3000 + BookType.Fleet;
        }

        /// <summary>The planner state kept on the local player.</summary>
        protected PlannerState State { get; private set; }
        protected GlobeView Globe { get; private set; }
        protected Carry Carry { get; set; }
        /// <summary>Globe turning: -1, 0 or +1.</summary>
        protected int TurnDir;
        /// <summary>The pad cursor goes to the room's home point on the next update.</summary>
        protected bool _padHomeNext;

        protected World W => App.Session?.World;
        protected Player P => App.Session?.Local;
        /// <summary>The planner tools (the OpenAT extras), never during the tutorial.</summary>
        protected bool Enhanced => W != null && W.Options.PlannerEnhancements && !OpenAT.View.Tutorial.TutorialView.Active;

        protected abstract bool IsLaptop { get; }
        /// <summary>Top-left of the globe picture on the canvas.</summary>
        protected abstract Vector2Int GlobeOrigin { get; }
        protected virtual string EarthFile => "gli/EarthAll.lbm";
        /// <summary>The windows on screen, frontmost first.</summary>
        protected abstract IReadOnlyList<Block> Blocks { get; }
        protected abstract PaneGeom Geom(Block b, bool right);
        protected abstract Vector2Int ClampBlock(Block b, Vector2Int pos);
        protected abstract void BringToFront(Block b);
        protected abstract void BlockRightClick(Block b);
        protected abstract void OpenPlaneFromGlobe(Plane plane, Vector2Int canvasPos);
        protected abstract void OpenPlaneFromFleet(Plane plane);
        /// <summary>The plane whose schedule is open, or -1.</summary>
        protected abstract int MainPlaneId { get; }
        protected abstract bool ChromeClick(Block b, Vector2Int l, InputState input);
        protected abstract void ChromeHover(Block b, Vector2Int l);
        protected abstract void DrawBlockChrome(Screen2D s, Block b, int x, int y, Vector2Int l);
        protected abstract void DrawBlockOverlay(Screen2D s, Block b, int x, int y, Vector2Int l);

        protected virtual bool ShowPlanesOf(int player) => player == P?.Index;
        protected virtual bool CanOpenPlaneWindow => false;
        protected virtual bool OpenPlaneWindow(Plane plane) => false;
        protected virtual bool CanArrange => false;
        protected virtual void ArrangeWindows() { }
        /// <summary>True when the room takes this frame's input itself.</summary>
        protected virtual bool InputBlocked(InputState input) => false;
        protected virtual bool BlockContentVisible(Block b) => true;
        protected virtual void AddRoomTargets(PadTargets t) { }
        protected virtual void AddChromeTargets(Block b, Vector2Int blockScreenPos, PadTargets t) { }
        /// <summary>Where the pad cursor starts in the room, or null for the default.</summary>
        protected virtual Vector2Int? RoomHome() => null;
        /// <summary>A press on the room outside the windows; true when it was used.</summary>
        protected virtual bool WorldLeftDown(Vector2Int c, InputState input) => false;
        protected virtual void WorldHover(Vector2Int c, InputState input) { }

        protected override void OnCreate()
        {
            State = PlannerState.Of(P);
            Globe = new GlobeView(Assets, EarthFile) { Alpha = State.EarthAlpha };
        }

        protected override void OnLeaveRoom()
        {
            if (Globe != null)
            {
                State.EarthAlpha = Globe.Alpha;
                Globe.Dispose();
            }
        }

        // ------------------------------------------------------------------ shared helpers

        /// <summary>Weekday 0..6 (Monday first) of a game date.</summary>
        public static int Weekday(World w, int date) => ((w.Clock.StartWeekday + date) % 7 + 7) % 7;

        /// <summary>The text for a reason the planner gave for not placing a flight.</summary>
        public static string FailTextFor(string reason)
        {
            string key = "fail." + reason;
            string text = PlannerTexts.Get(key);
            return text != key ? text : PlannerTexts.Get("fail.other", reason);
        }

        /// <summary>The planner's text fonts; the fine set is meant for the high-resolution panels.</summary>
        public static PlannerFonts FineFonts(UiKit kit, bool panel) => new PlannerFonts
        {
            Black = kit.SmallBlack, Red = kit.SmallRed, Grey = kit.SmallGrey, Dark = kit.NormalGrey ?? kit.SmallGrey,
            Title = kit.NormalGreen ?? kit.SmallBlack,
        };

        /// <summary>The font of the city codes on the fine schedule.</summary>
        public static IFont FineCodeFont(UiKit kit) => kit.VerySmall;

        protected string Std(string group, int id) => Assets.StdText.Get(group, id) ?? "";

        protected void PaperSound() => App.Audio.Play("SOUND/paper.raw", 1);

        /// <summary>A rect given relative to a window, moved to the window's screen position.</summary>
        protected static RectInt Offset(RectInt r, Vector2Int blockScreenPos)
            => new RectInt(r.x + blockScreenPos.x, r.y + blockScreenPos.y, r.width, r.height);

        /// <summary>The frontmost window under the screen point, or null.</summary>
        protected Block HitBlock(Vector2Int screenPos)
        {
            var c = new Vector2Int(screenPos.x - RX, screenPos.y);
            foreach (Block b in Blocks)
                if (new RectInt(b.Pos.x, b.Pos.y, b.Size.x, b.Size.y).Contains(c)) return b;
            return null;
        }

        /// <summary>Shows the detail page of entry <paramref name="id"/> on the pane.</summary>
        protected void OpenDetail(Block b, Pane pane, int id)
        {
            pane.IsIndex = false;
            pane.SelectedId = id;
            pane.Page = 0;
            UpdatePages(pane, b);
            PaperSound();
        }

        /// <summary>Turns the pane back to its list.</summary>
        protected void BackToIndex(Pane pane)
        {
            pane.IsIndex = true;
            pane.Page = 0;
        }

        /// <summary>Works out the pane's page count and keeps its page inside it.</summary>
        protected void UpdatePages(Pane pane, Block b)
        {
            int rows = 0;
            if (pane.IsIndex)
                switch (pane.Type)
                {
                    case BlockType.Cities: rows = CityList().Count(); break;
                    case BlockType.Planes: rows = PlaneList(b).Count(); break;
                    case BlockType.Orders: rows = OrderList().Count(); break;
                    case BlockType.Freight: rows = FreightList().Count(); break;
                    case BlockType.Routes: rows = RouteList().Count(); break;
                }
            int size = BlockType.ListPageSize(pane.Type);
            pane.Pages = Mathf.Max(1, (rows + size - 1) / size);
            pane.Page = Mathf.Clamp(pane.Page, 0, pane.Pages - 1);
        }

        /// <summary>Starts dragging the window by the point <paramref name="l"/> inside it.</summary>
        protected void BeginMove(Block b, Vector2Int l) => BringToFront(b);

        /// <summary>Steps a plane detail pane to the previous or next plane.</summary>
        protected void JumpPlane(Block b, Pane pane, int dir) { }

        /// <summary>Turns the globe towards the city.</summary>
        protected void TurnToCity(int cityId) { }

        /// <summary>Draws what the pointer carries.</summary>
        protected void DrawCarry(Screen2D s) { }

        protected IEnumerable<City> CityList() => W?.Data.Cities.All ?? Enumerable.Empty<City>();
        protected IEnumerable<Plane> PlaneList(Block b) => P?.Planes.Items ?? Enumerable.Empty<Plane>();
        protected IEnumerable<Contract> OrderList() => P?.Contracts.Items ?? Enumerable.Empty<Contract>();
        protected IEnumerable<FreightContract> FreightList() => P?.Freights.Items ?? Enumerable.Empty<FreightContract>();
        /// <summary>The route ids the route pane lists.</summary>
        protected IEnumerable<int> RouteList() => Enumerable.Empty<int>();
    }
}
