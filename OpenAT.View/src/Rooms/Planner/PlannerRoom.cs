using System.Collections.Generic;
using System.Linq;
using OpenAT.Sim;
using OpenAT.Sim.Airport;
using OpenAT.Sim.Contracts;
using OpenAT.Sim.Data;
using OpenAT.Sim.Fleet;
using OpenAT.View.Render;
using OpenAT.View.Rooms.Framework;
using OpenAT.View.UI;
using OpenAT.View.UI.Menus;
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

    /// <summary>What the pointer can carry on the board (<see cref="Carry.Kind"/>): the numbers are
    /// the flight kinds of <see cref="FlightEntry.Kind"/>, so a carried card goes onto the plan as it is.</summary>
    public static class CarryKind
    {
        public const int None = 0, Route = 1, Order = 2, Freight = 4;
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
    /// state and the helpers they share, and runs the planner's frame: moving and clicking the
    /// windows, the lists on the panes, turning the globe, and carrying orders, freight, routes
    /// and flights onto a plane's week.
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
        /// <summary>A press on the room outside the windows; true when it was used. A press on a
        /// plane of the globe opens its schedule.</summary>
        protected virtual bool WorldLeftDown(Vector2Int c, InputState input)
        {
            var plane = PlaneOnGlobe(c);
            if (plane == null || !Carry.Empty) return false;
            OpenPlaneFromGlobe(plane, c);
            return true;
        }

        protected virtual void WorldHover(Vector2Int c, InputState input)
        {
            var plane = PlaneOnGlobe(c);
            if (plane == null) return;
            App.Ui.Cursor = CursorLook.Hot;
            App.Ui.Tooltip.Set(plane.Name);
        }

        protected override void OnCreate()
        {
            State = PlannerState.Of(P);
            Globe = new GlobeView(Assets, EarthFile) { Alpha = State.EarthAlpha };
            // The first planner of the game shows the home city.
            if (!State.AlphaInitialised && W != null)
            {
                State.AlphaInitialised = true;
                var home = W.Data.Cities.All.FirstOrDefault(c => c.Id == W.HomeCity);
                if (home != null) Globe.Alpha = GlobeView.TargetFor(home.GlobeX);
            }
        }

        protected override void OnRoomEnter()
        {
            foreach (Block b in Blocks)
            {
                if (b.Left.IsIndex) UpdatePages(b.Left, b);
                if (b.Right.IsIndex) UpdatePages(b.Right, b);
            }
            _padHomeNext = true;
        }

        protected override void OnLeaveRoom()
        {
            // A card in the hand is put back: an order stays unplanned, a flight taken off the
            // schedule stays off it.
            Carry = Carry.None;
            if (Globe != null)
            {
                State.EarthAlpha = Globe.Alpha;
                Globe.Dispose();
            }
        }

        // ------------------------------------------------------------------ the frame

        /// <summary>Client area of a pane: the lists and the week grid lie inside it.</summary>
        private const int ClientW = 172, ClientH = 170;
        /// <summary>The week grid inside a plane's schedule: 24 hour columns of 6 px from x 24, 7
        /// day rows of 19 px from y 17 (the layout of <see cref="WeekGrid"/>).</summary>
        private const int GridX = 24, GridY = 17, CellW = 6, CellH = 19;
        /// <summary>Globe turn per second while an arrow is held.</summary>
        private const int TurnSpeed = 12000;

        private static readonly Color32[] PlayerColour =
        {
            new Color32(40, 80, 255, 255), new Color32(170, 60, 220, 255), new Color32(230, 30, 30, 255), new Color32(30, 190, 60, 255),
        };
        private static readonly Color32 RowHighlight = new Color32(255, 255, 255, 70);

        private Block _moving;
        private Vector2Int _grab;
        // The card was taken up by the press still held: letting go over a week drops it there.
        private bool _carryDrag;
        private Vector2Int _carryFrom;
        private int _turnTarget = -1;
        // A schedule bar under the pointer: its card shows after FlightCard.Delay.
        private bool _hoverOn;
        private int _hoverKey = -1, _hoverPlane = -1;
        private float _hoverSince;
        private FlightEntry _hoverEntry;
        // Why the last drop or pick-up did not work, shown beside the pointer for a while.
        private string _note;
        private float _noteUntil;

        public override void Update(InputState input, float dt)
        {
            if (Menus == null) Prepare();
            PaneOriginX = FleetShown ? Mathf.Max(0, (App.Screen.Width - CanvasWidth - 3 - DockColW) / 2) : null;
            TurnDir = 0;
            _hoverOn = false;
            if (State != null && W != null && !Menus.IsOpen && !IsDialogOpen)
            {
                if (InputBlocked(input))
                {
                    // The room has taken the canvas; the status bar still works.
                    if (input.Mouse.y < CanvasHeight) input.Consume();
                }
                else PlannerInput(input);
            }
            base.Update(input, dt);
        }

        private void PlannerInput(InputState input)
        {
            var c = new Vector2Int(input.Mouse.x - RX, input.Mouse.y);
            PadTargets(input);
            if (_moving != null)
            {
                // The window follows the pointer while the button is held.
                if (input.LeftHeld) _moving.Pos = ClampBlock(_moving, c - _grab);
                else _moving = null;
                App.Ui.Cursor = CursorLook.Hot;
                if (input.LeftDown) input.Consume();
                return;
            }
            if (input.Mouse.y >= CanvasHeight) return;
            if (FleetInput(input)) return;

            Block b = HitBlock(input.Mouse);
            if (b != null)
            {
                var l = c - b.Pos;
                bool content = BlockContentVisible(b);
                ChromeHover(b, l);
                if (content) PaneHover(b, l, input);
                if (input.RightDown && !input.Consumed)
                {
                    input.Consume();
                    BlockRightClick(b);
                    return;
                }
                if (input.LeftDown && !input.Consumed)
                {
                    input.Consume();
                    BringToFront(b);
                    if (ChromeClick(b, l, input)) return;
                    if (content) PaneClick(b, l, input);
                    return;
                }
                if (input.LeftUp && _carryDrag)
                {
                    _carryDrag = false;
                    // A press and release on one spot is a click: the card stays in the hand.
                    if (content && !Carry.Empty && (input.Mouse - _carryFrom).sqrMagnitude > 9) DropOn(b, l);
                }
                return;
            }

            if (input.LeftUp) _carryDrag = false;
            WorldHover(c, input);
            if (input.RightDown && !input.Consumed && !Carry.Empty)
            {
                // A right click outside the windows puts the card back instead of leaving.
                input.Consume();
                Carry = Carry.None;
                PaperSound();
                return;
            }
            if (input.LeftDown && !input.Consumed && WorldLeftDown(c, input)) input.Consume();
        }

        /// <summary>Page turns, back to the index, a row of a list, a press on a detail.</summary>
        private void PaneClick(Block b, Vector2Int l, InputState input)
        {
            for (int side = 0; side < 2; side++)
            {
                if (side == 1 && !b.Double) continue;
                var pane = b.PaneOf(side == 1);
                if (pane.Type == BlockType.None) continue;
                var g = Geom(b, side == 1);
                if (PaneGeom.In(g.Prev, l) && pane.Page > 0) { pane.Page--; PaperSound(); return; }
                if (PaneGeom.In(g.Next, l) && pane.Page < pane.Pages - 1) { pane.Page++; PaperSound(); return; }
                if (!pane.IsIndex && PaneGeom.In(g.Index, l)) { BackToIndex(pane); UpdatePages(pane, b); PaperSound(); return; }
                var d = l - g.InputOrigin;
                if (d.x < 0 || d.y < 0 || d.x >= ClientW || d.y >= ClientH) continue;
                if (pane.IsIndex) ListClick(b, pane, d, input);
                else DetailClick(b, pane, d);
                return;
            }
        }

        private void ListClick(Block b, Pane pane, Vector2Int d, InputState input)
        {
            int row = d.y / BlockType.RowHeight(pane.Type);
            if (row >= BlockType.ListPageSize(pane.Type)) return;
            int at = pane.Page * BlockType.ListPageSize(pane.Type) + row;
            switch (pane.Type)
            {
                case BlockType.Cities:
                    var city = CityList().ElementAtOrDefault(at);
                    if (city == null) return;
                    OpenDetail(b, pane, city.Id);
                    TurnToCity(city.Id);
                    break;
                case BlockType.Planes:
                    var plane = PlaneList(b).ElementAtOrDefault(at);
                    if (plane == null) return;
                    // With the planner tools a shift click opens the plane in a window of its own.
                    if (Enhanced && input.Shift && CanOpenPlaneWindow && OpenPlaneWindow(plane)) return;
                    OpenDetail(b, pane, plane.Id);
                    break;
                case BlockType.Orders:
                    var order = OrderList().ElementAtOrDefault(at);
                    if (order != null) TakeOrOpen(b, pane, CarryKind.Order, order.Id);
                    break;
                case BlockType.Freight:
                    var freight = FreightList().ElementAtOrDefault(at);
                    if (freight != null) TakeOrOpen(b, pane, CarryKind.Freight, freight.Id);
                    break;
                case BlockType.Routes:
                    var routes = RouteList().ToList();
                    if (at < routes.Count) TakeOrOpen(b, pane, CarryKind.Route, routes[at]);
                    break;
            }
        }

        /// <summary>While a plane's schedule is open an order, freight or route is taken up as a
        /// card for it; otherwise its page opens.</summary>
        private void TakeOrOpen(Block b, Pane pane, int kind, int id)
        {
            if (MainPlaneId >= 0) TakeUp(kind, id);
            else OpenDetail(b, pane, id);
        }

        private void TakeUp(int kind, int id)
        {
            Carry = new Carry { Kind = kind, Id = id };
            _carryDrag = true;
            _carryFrom = App.InputNow.Mouse;
            _note = null;
            App.Audio.Play("SOUND/paptake.raw", 1);
        }

        private void DetailClick(Block b, Pane pane, Vector2Int d)
        {
            if (ActionClick(b, pane, d)) return;
            switch (pane.Type)
            {
                case BlockType.Planes:
                    if (pane.Page != 0) return;
                    if (!Carry.Empty) { DropAt(pane, d); return; }
                    PickUpFlight(pane, d);
                    break;
                case BlockType.Orders: if (MainPlaneId >= 0) TakeUp(CarryKind.Order, pane.SelectedId); break;
                case BlockType.Freight: if (MainPlaneId >= 0) TakeUp(CarryKind.Freight, pane.SelectedId); break;
                case BlockType.Routes: if (MainPlaneId >= 0) TakeUp(CarryKind.Route, pane.SelectedId); break;
            }
        }

        /// <summary>Lets go of the carried card over a window: onto the week of the plane under it.</summary>
        private void DropOn(Block b, Vector2Int l)
        {
            for (int side = 0; side < 2; side++)
            {
                if (side == 1 && !b.Double) continue;
                var pane = b.PaneOf(side == 1);
                if (!pane.IsDetail(BlockType.Planes) || pane.Page != 0) continue;
                if (DropAt(pane, l - Geom(b, side == 1).InputOrigin)) return;
            }
        }

        /// <summary>The day row and hour column of a point of the pane's client area.</summary>
        private static bool GridCell(Vector2Int d, out int row, out int hour)
        {
            row = hour = -1;
            if (d.x < GridX || d.x >= GridX + 24 * CellW || d.y < GridY || d.y >= GridY + 7 * CellH) return false;
            hour = (d.x - GridX) / CellW;
            row = (d.y - GridY) / CellH;
            return true;
        }

        /// <summary>Hours the carried card covers on the plane: the flight and the hour after it.</summary>
        private int CarryCells(Plane plane)
        {
            if (!CarryCities(out int from, out int to)) return 1;
            return FlightPlanner.Duration(W, plane, from, to) + 1;
        }

        private bool CarryCities(out int from, out int to)
        {
            from = to = 0;
            switch (Carry.Kind)
            {
                case CarryKind.Route:
                    var r = W.RouteById(Carry.Id);
                    if (r == null) return false;
                    from = r.From; to = r.To; return true;
                case CarryKind.Order:
                    var o = P.Contracts.Find(Carry.Id);
                    if (o == null) return false;
                    from = o.From; to = o.To; return true;
                case CarryKind.Freight:
                    var f = P.Freights.Find(Carry.Id);
                    if (f == null) return false;
                    from = f.From; to = f.To; return true;
            }
            return false;
        }

        /// <summary>The hour the carried bar starts at when the pointer is at column
        /// <paramref name="dx"/>: the bar is centred on the pointer, rounded to the hour.</summary>
        private static int SnapHour(int dx, int cells) => Mathf.FloorToInt((dx - cells * CellW / 2f + 3 - GridX) / CellW);

        /// <summary>Puts the carried card onto the plane's week at the point; false when the point
        /// is off the grid.</summary>
        private bool DropAt(Pane pane, Vector2Int d)
        {
            if (!GridCell(d, out int row, out int hour)) return false;
            var plane = P.Planes.Find(pane.SelectedId);
            if (plane == null) return false;
            int date = W.Clock.Date + row;
            var card = Carry;
            var cmd = new PlaceFlightCommand(P.Index, plane.Id, card.Kind, card.Id, date, SnapHour(d.x, CarryCells(plane)))
            {
                ClickDate = date, ClickHour = hour,
            };
            var result = W.Execute(cmd);
            _carryDrag = false;
            if (!result.Ok) { Note(FailTextFor(result.Reason)); return true; }
            // The plan check drops what no longer fits into the coming seven days: then the card
            // is still in the hand.
            if (!plane.Plan.Contains(card.Kind, card.Id) && cmd.PickedUpKind == 0)
            {
                Note(FailTextFor("outside-week"));
                return true;
            }
            _note = null;
            App.Audio.Play("SOUND/pap2.raw", 1);
            // What the flight replaced comes into the hand; freight stays there while tons are open.
            if (cmd.PickedUpKind != 0) Carry = new Carry { Kind = cmd.PickedUpKind, Id = cmd.PickedUpId };
            else if (card.Kind == CarryKind.Freight && (P.Freights.Find(card.Id)?.TonsOpen ?? 0) > 0) Carry = card;
            else Carry = Carry.None;
            return true;
        }

        /// <summary>Takes the flight under the point off the schedule and into the hand.</summary>
        private void PickUpFlight(Pane pane, Vector2Int d)
        {
            var plane = P.Planes.Find(pane.SelectedId);
            if (plane == null || !GridCell(d, out int row, out int hour)) return;
            int i = EntryAt(plane, (W.Clock.Date + row) * 24 + hour);
            if (i < 0) return;
            var e = plane.Plan.Entries[i];
            if (e.Kind == 3) { Note(PlannerTexts.Get("auto.why")); return; }
            var result = W.Execute(new RemoveFlightCommand(P.Index, plane.Id, i));
            if (!result.Ok) { Note(FailTextFor(result.Reason)); return; }
            TakeUp(e.Kind, e.ObjectId);
        }

        private static int EntryAt(Plane plane, int abs)
        {
            var entries = plane.Plan.Entries;
            for (int i = 0; i < entries.Length; i++)
                if (entries[i].Kind != 0 && entries[i].StartAbs <= abs && entries[i].LandAbs >= abs) return i;
            return -1;
        }

        private void Note(string text)
        {
            _note = text;
            _noteUntil = Time.unscaledTime + 4f;
            App.Audio.Play("SOUND/click.raw", 1);
        }

        /// <summary>Cursor and tooltips over the panes, and the flight card of a bar of the week.</summary>
        private void PaneHover(Block b, Vector2Int l, InputState input)
        {
            for (int side = 0; side < 2; side++)
            {
                if (side == 1 && !b.Double) continue;
                var pane = b.PaneOf(side == 1);
                if (pane.Type == BlockType.None) continue;
                var g = Geom(b, side == 1);
                if (PaneGeom.In(g.Prev, l) && pane.Page > 0 || PaneGeom.In(g.Next, l) && pane.Page < pane.Pages - 1
                    || !pane.IsIndex && PaneGeom.In(g.Index, l)) App.Ui.Cursor = CursorLook.Hot;
                var d = l - g.InputOrigin;
                if (d.x < 0 || d.y < 0 || d.x >= ClientW || d.y >= ClientH) continue;
                if (pane.IsIndex)
                {
                    if (pane.Type != BlockType.Info) App.Ui.Cursor = CursorLook.Hot;
                }
                else if (pane.IsDetail(BlockType.Planes) && pane.Page == 0 && GridCell(d, out int row, out int hour))
                {
                    var plane = P.Planes.Find(pane.SelectedId);
                    if (plane == null) continue;
                    if (!Carry.Empty) { App.Ui.Cursor = CursorLook.Hot; continue; }
                    int i = EntryAt(plane, (W.Clock.Date + row) * 24 + hour);
                    if (i < 0 || !Enhanced) continue;
                    var e = plane.Plan.Entries[i];
                    // The card waits for the pointer to rest on one flight.
                    int key = plane.Id * 64 + i;
                    if (key != _hoverKey || _hoverEntry.StartAbs != e.StartAbs) { _hoverKey = key; _hoverSince = Time.unscaledTime; }
                    _hoverEntry = e; _hoverPlane = plane.Id; _hoverOn = true;
                }
                else if (ActionAt(pane, d) >= 0) App.Ui.Cursor = CursorLook.Hot;
            }
        }

        public override void Animate(float dt)
        {
            base.Animate(dt);
            if (Globe == null) return;
            if (TurnDir != 0)
            {
                _turnTarget = -1;
                Globe.Alpha = Globe.Alpha + Mathf.RoundToInt(TurnDir * TurnSpeed * dt) & 65535;
            }
            else if (_turnTarget >= 0 && Globe.TurnTowards(_turnTarget)) _turnTarget = -1;
            // The lists change under an open index (orders taken, planes bought).
            if (State == null) return;
            foreach (Block b in Blocks)
            {
                if (b.Left.IsIndex) UpdatePages(b.Left, b);
                if (b.Right.IsIndex) UpdatePages(b.Right, b);
            }
        }

        /// <summary>The gamepad's targets: the page buttons and rows of every pane, the rooms' own.</summary>
        private void PadTargets(InputState input)
        {
            if (!W.Options.GamepadSupport) return;
            var t = App.Ui.Targets;
            Vector2Int? first = null;
            foreach (Block b in Blocks)
            {
                var bs = new Vector2Int(RX + b.Pos.x, b.Pos.y);
                if (first == null) first = bs + new Vector2Int(b.Size.x / 2, 10);
                for (int side = 0; side < 2; side++)
                {
                    if (side == 1 && !b.Double) continue;
                    var pane = b.PaneOf(side == 1);
                    if (pane.Type == BlockType.None) continue;
                    var g = Geom(b, side == 1);
                    if (pane.Page > 0) t.Add(Offset(g.Prev, bs));
                    if (pane.Page < pane.Pages - 1) t.Add(Offset(g.Next, bs));
                    if (!pane.IsIndex) t.Add(Offset(g.Index, bs));
                    if (!pane.IsIndex || pane.Type == BlockType.Info) continue;
                    int h = BlockType.RowHeight(pane.Type);
                    for (int r = 0; r < BlockType.ListPageSize(pane.Type); r++)
                        t.Add(new RectInt(bs.x + g.InputOrigin.x, bs.y + g.InputOrigin.y + r * h, ClientW, h));
                }
                AddChromeTargets(b, bs, t);
            }
            AddRoomTargets(t);
            var home = RoomHome() ?? first;
            t.Home = home;
            if (_padHomeNext && home != null && input.PadActive) { App.Ui.Pad.Warp(home.Value); _padHomeNext = false; }
        }

        // ------------------------------------------------------------------ drawing

        protected override void DrawRoom(Screen2D s)
        {
            if (Globe != null && W != null)
            {
                UpdateGlobeOverlay();
                var centre = GlobeOrigin + GlobeView.CentreOffset;
                Globe.Draw(s, new Vector2Int(RX + centre.x, centre.y));
            }
            if (State == null || W == null) return;
            var mouse = App.InputNow.Mouse;
            var blocks = Blocks;
            // The list is frontmost first: draw from the back.
            for (int i = blocks.Count - 1; i >= 0; i--)
            {
                Block b = blocks[i];
                int x = RX + b.Pos.x, y = b.Pos.y;
                var l = new Vector2Int(mouse.x - x, mouse.y - y);
                DrawBlockChrome(s, b, x, y, l);
                if (!BlockContentVisible(b)) continue;
                DrawPane(s, b, false, x, y, l);
                if (b.Double) DrawPane(s, b, true, x, y, l);
                DrawBlockOverlay(s, b, x, y, l);
            }
        }

        private PlannerFonts _fonts;
        private IFont Codes => IsLaptop && Enhanced && W.Options.PlannerHiResLaptop ? FineCodeFont(App.Ui.Kit) : null;

        private void DrawPane(Screen2D s, Block b, bool right, int x, int y, Vector2Int l)
        {
            var pane = b.PaneOf(right);
            if (pane.Type == BlockType.None) return;
            var g = Geom(b, right);
            var f = _fonts ??= FineFonts(App.Ui.Kit, IsLaptop);
            var o = new Vector2Int(x + g.Client.x, y + g.Client.y);
            f.Title.Draw(s, x + g.Title.x, y + g.Title.y, Title(pane), TextAlign.Left);
            if (pane.Pages > 1) f.Black.Draw(s, x + g.PageNo.x, y + g.PageNo.y, (pane.Page + 1) + "/" + pane.Pages, TextAlign.Center);
            var d = l - g.InputOrigin;
            if (pane.IsIndex) DrawList(s, b, pane, o, d, f);
            else if (pane.Type == BlockType.Planes) DrawPlane(s, pane, o, d, f);
            else DrawLines(s, o, DetailLines(pane), f);
            if (!pane.IsIndex) DrawActions(s, pane, o, d, f);
        }

        private string Title(Pane pane)
        {
            if (pane.IsIndex) return Std("Tool", 3000 + pane.Type);
            switch (pane.Type)
            {
                case BlockType.Planes: return P.Planes.Find(pane.SelectedId)?.Name ?? "";
                case BlockType.Cities: return W.Data.Cities.All.FirstOrDefault(c => c.Id == pane.SelectedId)?.Name ?? "";
                case BlockType.Orders: var o = P.Contracts.Find(pane.SelectedId); return o == null ? "" : RouteCodes(o.From, o.To);
                case BlockType.Freight: var fr = P.Freights.Find(pane.SelectedId); return fr == null ? "" : RouteCodes(fr.From, fr.To);
                case BlockType.Routes: var r = W.RouteById(pane.SelectedId); return r == null ? "" : RouteCodes(r.From, r.To);
            }
            return "";
        }

        private string Code(int city) => W.City(city)?.ShortCode ?? "?";
        private string RouteCodes(int from, int to) => Code(from) + "-" + Code(to);
        private string CityName(int city) => W.City(city)?.Name ?? "?";
        private string Day(int date) => Std("Schd", 3010 + Weekday(W, date));

        private void DrawList(Screen2D s, Block b, Pane pane, Vector2Int o, Vector2Int d, PlannerFonts f)
        {
            if (pane.Type == BlockType.Info) { DrawLines(s, o, InfoLines(), f); return; }
            int h = BlockType.RowHeight(pane.Type), size = BlockType.ListPageSize(pane.Type);
            var rows = new List<(string, string)>();
            switch (pane.Type)
            {
                case BlockType.Cities: rows.AddRange(CityList().Select(c => (c.Name, c.ShortCode))); break;
                case BlockType.Planes: rows.AddRange(PlaneList(b).Select(p => (p.Name, p.Maker + " " + p.Model))); break;
                case BlockType.Orders: rows.AddRange(OrderList().Select(c => (RouteCodes(c.From, c.To) + "  " + c.Persons, Day(c.Date) + " - " + Day(c.LastDate)))); break;
                case BlockType.Freight: rows.AddRange(FreightList().Select(c => (RouteCodes(c.From, c.To) + "  " + UiKit.Unit(UiKit.UnitT, c.Tons), Day(c.Date) + " - " + Day(c.LastDate)))); break;
                case BlockType.Routes: rows.AddRange(RouteList().Select(W.RouteById).Where(r => r != null).Select(r => (RouteCodes(r.From, r.To), CityName(r.From) + " - " + CityName(r.To)))); break;
            }
            int hot = d.x >= 0 && d.x < ClientW && d.y >= 0 ? d.y / h : -1;
            for (int r = 0; r < size; r++)
            {
                int at = pane.Page * size + r;
                if (at >= rows.Count) break;
                int y = o.y + r * h;
                if (r == hot) s.FillRect(new RectInt(o.x, y, ClientW, h), RowHighlight);
                f.Black.Draw(s, o.x + 2, y + 1, rows[at].Item1, TextAlign.Left);
                // Rows of 26 px have a second line.
                if (h > 13) f.Grey.Draw(s, o.x + 2, y + 12, rows[at].Item2, TextAlign.Left);
                else f.Grey.Draw(s, o.x + ClientW - 2, y + 1, rows[at].Item2, TextAlign.Right);
            }
        }

        private static void DrawLines(Screen2D s, Vector2Int o, List<string> lines, PlannerFonts f)
        {
            for (int i = 0; i < lines.Count; i++) f.Black.Draw(s, o.x + 2, o.y + 1 + 13 * i, lines[i] ?? "", TextAlign.Left);
        }

        private List<string> InfoLines()
        {
            int open = OrderList().Count(c => c.InPlan == 0);
            return new List<string>
            {
                P.Airline, UiKit.Money(P.Money), "",
                PlannerTexts.Get("fleet") + ": " + P.Planes.Count,
                Std("Tool", 3000 + BlockType.Orders) + ": " + OrderList().Count() + " (" + open + ")",
                Std("Tool", 3000 + BlockType.Freight) + ": " + FreightList().Count(),
                Std("Tool", 3000 + BlockType.Routes) + ": " + RouteList().Count(),
            };
        }

        private List<string> DetailLines(Pane pane)
        {
            var lines = new List<string>();
            switch (pane.Type)
            {
                case BlockType.Cities:
                    var city = W.Data.Cities.All.FirstOrDefault(c => c.Id == pane.SelectedId);
                    if (city == null) break;
                    lines.Add(city.Name + " (" + city.ShortCode + ")");
                    lines.Add(city.Region);
                    if (city.Id != W.HomeCity) lines.Add(CityName(W.HomeCity) + ": " + UiKit.Unit(UiKit.UnitKm, W.Distance(W.HomeCity, city.Id) / 1000));
                    break;
                case BlockType.Orders:
                    var o = P.Contracts.Find(pane.SelectedId);
                    if (o == null) break;
                    lines.Add(CityName(o.From) + " - " + CityName(o.To));
                    lines.Add(UiKit.Unit(UiKit.UnitKm, W.Distance(o.From, o.To) / 1000) + ", " + o.Persons);
                    lines.Add(Day(o.Date) + " - " + Day(o.LastDate));
                    lines.Add("+" + UiKit.Money(o.Premium) + "  -" + UiKit.Money(o.Penalty));
                    if (o.InPlan != 0) lines.Add(PlannerTexts.Get("fail.planned"));
                    break;
                case BlockType.Freight:
                    var fr = P.Freights.Find(pane.SelectedId);
                    if (fr == null) break;
                    lines.Add(CityName(fr.From) + " - " + CityName(fr.To));
                    lines.Add(UiKit.Unit(UiKit.UnitKm, W.Distance(fr.From, fr.To) / 1000));
                    lines.Add(Day(fr.Date) + " - " + Day(fr.LastDate));
                    lines.Add("+" + UiKit.Money(fr.Premium) + "  -" + UiKit.Money(fr.Penalty));
                    lines.Add(PlannerTexts.Get("try.tons", fr.Tons - fr.TonsOpen, fr.Tons, fr.TonsOpen));
                    break;
                case BlockType.Routes:
                    var r = W.RouteById(pane.SelectedId);
                    if (r == null) break;
                    lines.Add(CityName(r.From) + " - " + CityName(r.To));
                    lines.Add(UiKit.Unit(UiKit.UnitKm, W.Distance(r.From, r.To) / 1000));
                    int ri = W.RouteIndexOf(r.Id);
                    if (ri >= 0) lines.Add(UiKit.Money(P.RentRoutes[ri].TicketPrice) + "  " + UiKit.Unit(UiKit.UnitPercent, P.RentRoutes[ri].Load));
                    break;
            }
            return lines;
        }

        /// <summary>A plane's schedule: the week grid on page 0, the plane on page 1, then its flights.</summary>
        private void DrawPlane(Screen2D s, Pane pane, Vector2Int o, Vector2Int d, PlannerFonts f)
        {
            var plane = P.Planes.Find(pane.SelectedId);
            if (plane == null) return;
            var kit = App.Ui.Kit;
            if (pane.Page == 0)
            {
                int hoverRow = GridCell(d, out int row, out _) ? row : -1;
                WeekGrid.DrawBackground(s, Assets, kit, W, o, hoverRow, Enhanced);
                WeekGrid.DrawEntries(s, Assets, kit, W, plane.Plan.Entries, o, Enhanced, Codes);
                return;
            }
            var lines = new List<string>();
            if (pane.Page == 1)
            {
                lines.Add(plane.Maker + " " + plane.Model);
                lines.Add((plane.MaxPassengers + plane.MaxPassengersFC).ToString());
                lines.Add(UiKit.Unit(UiKit.UnitKm, plane.Range) + ", " + UiKit.Unit(UiKit.UnitKmh, plane.Speed));
                lines.Add(UiKit.Unit(UiKit.UnitPercent, plane.Condition));
                if (PlaneLocation.IsOnGround(plane.Location)) lines.Add(CityName(plane.Location));
            }
            else
            {
                int first = (pane.Page - 2) * BlockType.ListPageSize(BlockType.Planes);
                foreach (var e in plane.Plan.Entries.Where(e => e.Kind != 0).Skip(first).Take(BlockType.ListPageSize(BlockType.Planes)))
                {
                    lines.Add(FlightCard.DayHour(W, Assets, e.StartAbs) + "  " + RouteCodes(e.From, e.To));
                    lines.Add(FlightCard.KindName(e.Kind));
                }
            }
            DrawLines(s, o, lines, f);
        }

        // ------------------------------------------------------------------ giving back, branch, plan and name

        /// <summary>Top of a detail page's actions, one 13 px row each.</summary>
        private const int ActionY = 117;

        /// <summary>The detail page's actions (text keys): an order or freight job is given back, a
        /// branch given up; a plane's second page renames it, repeats its plan or clears it.</summary>
        private List<string> Actions(Pane pane)
        {
            var list = new List<string>();
            switch (pane.Type)
            {
                case BlockType.Orders: if (P.Contracts.Find(pane.SelectedId) != null) list.Add("act.giveback"); break;
                case BlockType.Freight: if (P.Freights.Find(pane.SelectedId) != null) list.Add("act.giveback"); break;
                case BlockType.Cities: if (pane.SelectedId != W.HomeCity && P.RentCities[W.CityIndex(pane.SelectedId)].Rank != 0) list.Add("act.dropbranch"); break;
                case BlockType.Planes: if (pane.Page == 1) list.AddRange(new[] { "act.rename", "act.repeat", "act.clear" }); break;
            }
            return list;
        }

        /// <summary>The action row under a point of the detail page's client area, or -1.</summary>
        private int ActionAt(Pane pane, Vector2Int d)
        {
            int row = d.y < ActionY ? -1 : (d.y - ActionY) / 13;
            return d.x >= 0 && d.x < ClientW && row < Actions(pane).Count ? row : -1;
        }

        private void DrawActions(Screen2D s, Pane pane, Vector2Int o, Vector2Int d, PlannerFonts f)
        {
            var actions = Actions(pane);
            int hot = ActionAt(pane, d);
            for (int i = 0; i < actions.Count; i++)
            {
                int y = o.y + ActionY + 13 * i;
                if (i == hot) s.FillRect(new RectInt(o.x, y, ClientW, 13), RowHighlight);
                f.Black.Draw(s, o.x + 2, y + 1, PlannerTexts.Get(actions[i]), TextAlign.Left);
            }
        }

        /// <summary>A press on an action row: the question first where there is one, then the
        /// command; true when the press was on a row.</summary>
        private bool ActionClick(Block b, Pane pane, Vector2Int d)
        {
            int action = ActionAt(pane, d);
            if (action < 0) return false;
            int id = pane.SelectedId;
            var at = new Vector2Int(App.InputNow.Mouse.x - RX, App.InputNow.Mouse.y);
            switch (pane.Type)
            {
                case BlockType.Orders:
                    var o = P.Contracts.Find(id);
                    Menus.Open(RequestMenu.Create(o.Penalty > 0 ? RequestMenu.KillAuftrag : RequestMenu.KillAuftrag0, new object[] { CityName(o.From), CityName(o.To), o.Penalty },
                        () => Run(b, pane, new CancelContractCommand(P.Index, id), true)), at);
                    break;
                case BlockType.Freight:
                    var fr = P.Freights.Find(id);
                    Menus.Open(RequestMenu.Create(fr.Penalty > 0 ? RequestMenu.KillFAuftrag : RequestMenu.KillFAuftrag0, new object[] { CityName(fr.From), CityName(fr.To), fr.Penalty },
                        () => Run(b, pane, new CancelContractCommand(P.Index, id, true), true)), at);
                    break;
                case BlockType.Cities:
                    Menus.Open(RequestMenu.Create(RequestMenu.KillCity, new object[] { CityName(id) }, () => Run(b, pane, new DropBranchCommand(P.Index, W.CityIndex(id)))), at);
                    break;
                case BlockType.Planes:
                    string name = P.Planes.Find(id).Name;
                    if (action == 0) Menus.Open(new TextEntryMenu(MenuIds.RenamePlane, 3099, name, n => Run(b, pane, new RenamePlaneCommand(P.Index, id, n)), new object[] { name }), at);
                    else if (action == 1) Run(b, pane, new ExtendPlanCommand(P.Index, id));
                    else Menus.Open(RequestMenu.Create(RequestMenu.KillPlan, new object[] { name }, () => Run(b, pane, new ClearPlanCommand(P.Index, id))), at);
                    break;
            }
            return true;
        }

        /// <summary>Runs an action's command; a refusal shows its reason beside the pointer. A page
        /// whose order is given back turns back to its list.</summary>
        private void Run(Block b, Pane pane, PlayerCommand cmd, bool backToIndex = false)
        {
            var result = W.Execute(cmd);
            if (!result.Ok) { Note(FailTextFor(result.Reason)); return; }
            if (backToIndex) BackToIndex(pane);
            UpdatePages(pane, b);
            PaperSound();
        }

        // ------------------------------------------------------------------ the fleet list

        /// <summary>The dock column beside the canvas that holds the fleet list (as it holds the
        /// counters' plane panel); the list rows are 13 px, the planes take rows 3 to 11.</summary>
        private const int DockColW = 205, FleetRows = 9;
        private static readonly string[] StateKeys = { "status.all", "status.problem", "status.idle", "status.air", "status.ground" };

        /// <summary>With the planner tools the fleet list stands beside the canvas, when the screen
        /// is wide enough for it.</summary>
        private bool FleetShown => Enhanced && App.Screen.Width - CanvasWidth - 3 >= DockColW;
        /// <summary>The fleet window's top left on the screen.</summary>
        private Vector2Int FleetOrigin => new Vector2Int(RX + CanvasWidth + 3, 4);

        private static string TypeName(Plane plane) => plane.Maker + " " + plane.Model;

        /// <summary>Whether the plane is in a state of <see cref="FleetFilter"/>, judged from its plan
        /// (a flight the card shows in red, nothing planned from now on) and where it is.</summary>
        private bool InState(Plane plane, int state)
        {
            int now = W.Clock.Date * 24 + W.Clock.Hour;
            var coming = plane.Plan.Entries.Where(e => e.Kind != 0 && e.LandAbs >= now);
            switch (state)
            {
                case FleetFilter.Problem:
                    return plane.Problem > 0 || plane.CrewPilots < plane.Pilots || plane.CrewAttendants < plane.Attendants
                        || coming.Any(e => e.GateWarning || e.Gate == FlightEntry.GateNone || e.Okay != 0);
                case FleetFilter.Idle: return !coming.Any();
                case FleetFilter.Airborne: return !PlaneLocation.IsOnGround(plane.Location);
                case FleetFilter.Ground: return PlaneLocation.IsOnGround(plane.Location);
            }
            return true;
        }

        /// <summary>The player's planes that pass the fleet filter; its scroll (wheel, arrows) is
        /// kept inside the list here.</summary>
        private List<Plane> FleetList()
        {
            var f = State.Fleet;
            var list = P.Planes.Items.Where(p => p.Name.IndexOf(f.Search, System.StringComparison.OrdinalIgnoreCase) >= 0
                && (f.Type.Length == 0 || TypeName(p) == f.Type) && InState(p, f.State)).ToList();
            f.Scroll = Mathf.Clamp(f.Scroll, 0, Mathf.Max(0, list.Count - FleetRows));
            return list;
        }

        /// <summary>The fleet list under the pointer takes the typed letters (the search), the wheel
        /// and the clicks: the type and state rows step their filter, a plane opens its schedule,
        /// then Reset and, in the title, "arrange". True when the pointer is over it.</summary>
        private bool FleetInput(InputState input)
        {
            var l = input.Mouse - FleetOrigin;
            if (!FleetShown || l.x < 0 || l.y < 0 || l.x >= 199 || l.y >= 210) return false;
            var f = State.Fleet;
            foreach (char ch in input.Typed) if (!char.IsControl(ch)) f.Search += ch;
            if (input.Backspace && f.Search.Length > 0) f.Search = f.Search.Substring(0, f.Search.Length - 1);
            input.Typed.Clear();
            f.Scroll -= System.Math.Sign(input.Wheel);
            var list = FleetList();
            var d = l - new Vector2Int(21, 22);
            int row = d.x >= 0 && d.x < ClientW && d.y >= 0 ? d.y / 13 : -1;
            var plane = row >= 3 && row < 3 + FleetRows ? list.ElementAtOrDefault(f.Scroll + row - 3) : null;
            bool reset = row == 12 && f.Active, arrange = CanArrange && l.x >= 150 && l.x <= 172 && l.y >= 4 && l.y <= 18;
            int step = l.x < 20 && l.y >= 23 && l.y <= 44 ? -FleetRows : l.x < 20 && l.y >= 165 && l.y <= 186 ? FleetRows : 0;
            if (row == 1 || row == 2 || plane != null || reset || arrange || step != 0) App.Ui.Cursor = CursorLook.Hot;
            if (row == 1) App.Ui.Tooltip.Set(PlannerTexts.Get("filter.type"));
            if (row == 2) App.Ui.Tooltip.Set(PlannerTexts.Get("filter.status"));
            if (arrange) App.Ui.Tooltip.Set(PlannerTexts.Get("arrange"));
            if (!input.LeftDown || input.Consumed) return true;
            input.Consume();
            if (arrange) { ArrangeWindows(); return true; }
            if (plane != null) { OpenPlaneFromFleet(plane); return true; }
            if (step != 0) f.Scroll += step;
            else if (reset) f.Reset();
            else if (row == 1)
            {
                // The type steps through the fleet's types, then back to all.
                var types = P.Planes.Items.Select(TypeName).Distinct().OrderBy(t => t, System.StringComparer.Ordinal).ToList();
                int at = types.IndexOf(f.Type);
                f.Type = at + 1 < types.Count ? types[at + 1] : "";
            }
            else if (row == 2) f.State = (f.State + 1) % FleetFilter.StateCount;
            else return true;
            App.Audio.Play("SOUND/click.raw", 1);
            return true;
        }

        /// <summary>The fleet window in the dimmed dock column: the search, the type and state
        /// filters, the planes, Reset, and the count under it.</summary>
        private void DrawFleet(Screen2D s)
        {
            if (!FleetShown || State == null) return;
            int col = RX + CanvasWidth;
            s.FillRect(new RectInt(col, 0, s.Width - col, CanvasHeight), new Color32(0, 0, 0, 215));
            var o = FleetOrigin;
            var c = o + new Vector2Int(21, 22);
            var f = _fonts ??= FineFonts(App.Ui.Kit, IsLaptop);
            var ff = State.Fleet;
            var list = FleetList();
            s.Draw(Assets.Texture("room/globe_b.gli", "WINDOW"), o.x, o.y);
            f.Title.Draw(s, o.x + 41, o.y + 7, PlannerTexts.Get("fleet"), TextAlign.Left);
            if (CanArrange) f.Title.Draw(s, o.x + 161, o.y + 5, "#", TextAlign.Center);
            var d = App.InputNow.Mouse - c;
            int hot = d.x >= 0 && d.x < ClientW && d.y >= 0 ? d.y / 13 : -1;
            if (hot == 1 || hot == 2 || hot >= 3 && hot < 3 + FleetRows && ff.Scroll + hot - 3 < list.Count || hot == 12 && ff.Active)
                s.FillRect(new RectInt(c.x, c.y + hot * 13, ClientW, 13), RowHighlight);
            void Line(int row, string text, IFont font, TextAlign align = TextAlign.Left)
                => font.Draw(s, align == TextAlign.Left ? c.x + 2 : c.x + ClientW - 2, c.y + row * 13 + 1, text, align);
            Line(0, ff.Search.Length > 0 ? ff.Search : PlannerTexts.Get("search"), ff.Search.Length > 0 ? f.Black : f.Grey);
            Line(1, ff.Type.Length > 0 ? ff.Type : PlannerTexts.Get("type.all"), f.Black);
            Line(2, PlannerTexts.Get(StateKeys[ff.State]), f.Black);
            for (int r = 0; r < FleetRows && ff.Scroll + r < list.Count; r++)
            {
                Line(3 + r, list[ff.Scroll + r].Name, f.Black);
                Line(3 + r, list[ff.Scroll + r].Model, f.Grey, TextAlign.Right);
            }
            if (list.Count == 0) Line(3, PlannerTexts.Get(P.Planes.Count == 0 ? "noplanes" : "none"), f.Grey);
            if (ff.Active) Line(12, PlannerTexts.Get("clear"), f.Black);
            f.Title.Draw(s, o.x + 104, o.y + 195, PlannerTexts.Get("count", list.Count, P.Planes.Count), TextAlign.Center);
        }

        public override void Draw(Screen2D s)
        {
            base.Draw(s);
            DrawFleet(s);
        }

        // ------------------------------------------------------------------ the globe

        /// <summary>Where a point of the earth is on the canvas, if it is on the front of the globe.</summary>
        private bool GlobePoint(float lon, float lat, out Vector2Int c)
        {
            bool front = Globe.Project(lon, lat, out var offset);
            var centre = GlobeOrigin + GlobeView.CentreOffset;
            c = new Vector2Int(centre.x + Mathf.RoundToInt(offset.x), centre.y + Mathf.RoundToInt(offset.y));
            return front;
        }

        /// <summary>The player's own plane shown on the globe within 4 px of the canvas point, or null.</summary>
        private Plane PlaneOnGlobe(Vector2Int c)
        {
            if (Globe == null || P == null || !ShowPlanesOf(P.Index)) return null;
            foreach (var plane in P.Planes.Items)
                if (GlobePoint(plane.GlobeX, plane.GlobeY, out var at) && Mathf.Abs(at.x - c.x) <= 4 && Mathf.Abs(at.y - c.y) <= 4)
                    return plane;
            return null;
        }

        /// <summary>The planes and routes on the globe; the open plane's week is drawn as its legs.</summary>
        private void UpdateGlobeOverlay()
        {
            Globe.Dots.Clear();
            Globe.Lines.Clear();
            int sig = 17;
            for (int p = 0; p < W.Players.Length; p++)
            {
                var pl = W.Players[p];
                if (State.DisplayRoutes[p] != 0)
                    for (int i = 0; i < pl.RentRoutes.Length && i < W.RouteTable.Count; i++)
                    {
                        if (!pl.RentRoutes[i].Licensed) continue;
                        AddLine(W.RouteTable[i].From, W.RouteTable[i].To, PlayerColour[p]);
                        sig = sig * 31 + i * 4 + p;
                    }
                if (!ShowPlanesOf(p)) continue;
                foreach (var plane in pl.Planes.Items)
                {
                    Globe.Dots.Add((plane.GlobeX, plane.GlobeY, PlayerColour[p]));
                    sig = sig * 31 + plane.GlobeX * 1000 + plane.GlobeY;
                }
            }
            var main = MainPlaneId >= 0 ? P.Planes.Find(MainPlaneId) : null;
            if (main != null)
                foreach (var e in main.Plan.Entries)
                {
                    if (e.Kind == 0 || e.LandDate < W.Clock.Date) continue;
                    AddLine(e.From, e.To, new Color32(255, 255, 255, 255));
                    sig = sig * 31 + e.From * 7 + e.To;
                }
            Globe.SetOverlaySignature(sig);
        }

        private void AddLine(int from, int to, Color32 colour)
        {
            var a = W.City(from);
            var z = W.City(to);
            if (a == null || z == null) return;
            Globe.Lines.Add(new GlobeView.Line { Lon1 = a.GlobeX, Lat1 = a.GlobeY, Lon2 = z.GlobeX, Lat2 = z.GlobeY, Colour = colour, Steps = GlobeView.StepsFor(W.Distance(from, to)) });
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

        /// <summary>Works out the pane's page count and keeps its page inside it. A plane's page
        /// shows its week, then the plane, then its flights six to a page.</summary>
        protected void UpdatePages(Pane pane, Block b)
        {
            int rows = 0;
            if (pane.IsDetail(BlockType.Planes))
            {
                var plane = P?.Planes.Find(pane.SelectedId);
                int flights = plane?.Plan.Count ?? 0;
                pane.Pages = 2 + Mathf.Max(1, (flights + 5) / 6);
                pane.Page = Mathf.Clamp(pane.Page, 0, pane.Pages - 1);
                return;
            }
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
        protected void BeginMove(Block b, Vector2Int l)
        {
            BringToFront(b);
            _moving = b;
            _grab = l;
        }

        /// <summary>Steps a plane detail pane to the previous or next plane, keeping its page; a
        /// plane no longer in the list steps to the first.</summary>
        protected void JumpPlane(Block b, Pane pane, int dir)
        {
            var ids = PlaneList(b).Select(p => p.Id).ToList();
            if (ids.Count == 0) return;
            int index = ids.IndexOf(pane.SelectedId);
            int page = pane.Page;
            pane.SelectedId = index < 0 ? ids[0] : ids[(index + dir + ids.Count) % ids.Count];
            UpdatePages(pane, b);
            pane.Page = Mathf.Min(page, pane.Pages - 1);
            PaperSound();
        }

        /// <summary>Turns the globe towards the city.</summary>
        protected void TurnToCity(int cityId)
        {
            var city = W?.Data.Cities.All.FirstOrDefault(c => c.Id == cityId);
            if (city != null) _turnTarget = GlobeView.TargetFor(city.GlobeX);
        }

        /// <summary>Draws what the pointer carries: over a plane's week the bar where it would go,
        /// elsewhere the card; then the card of the flight under the pointer and the last note.</summary>
        protected void DrawCarry(Screen2D s)
        {
            if (W == null || P == null) return;
            var mouse = App.InputNow.Mouse;
            var kit = App.Ui.Kit;
            if (_hoverOn && Carry.Empty && Time.unscaledTime - _hoverSince >= FlightCard.Delay)
            {
                var plane = P.Planes.Find(_hoverPlane);
                FlightCard.Draw(s, mouse.x + 12, mouse.y + 12, FlightCard.Width, FlightCard.Lines(W, Assets, kit, P, plane, _hoverEntry));
            }
            if (_note != null && Time.unscaledTime < _noteUntil)
                FlightCard.Draw(s, mouse.x + 12, mouse.y - 30, FlightCard.Width, new List<(string, IFont)> { (_note, kit.SmallRed) });
            if (Carry.Empty || !CarryCities(out int from, out int to)) return;

            Block b = HitBlock(mouse);
            if (b != null && BlockContentVisible(b))
                for (int side = 0; side < 2; side++)
                {
                    if (side == 1 && !b.Double) continue;
                    var pane = b.PaneOf(side == 1);
                    var g = Geom(b, side == 1);
                    var d = new Vector2Int(mouse.x - RX, mouse.y) - b.Pos - g.InputOrigin;
                    var plane = P.Planes.Find(pane.SelectedId);
                    if (!pane.IsDetail(BlockType.Planes) || pane.Page != 0 || plane == null || !GridCell(d, out int row, out _)) continue;
                    int cells = CarryCells(plane);
                    int x = RX + b.Pos.x + g.Client.x + GridX + SnapHour(d.x, cells) * CellW;
                    int y = b.Pos.y + g.Client.y + GridY + row * CellH;
                    WeekGrid.DrawBar(s, Assets, kit, x, y, Carry.Kind, cells, Code(from), Code(to), 0, false, 0, int.MaxValue, Codes);
                    return;
                }
            var tex = kit.Std("ZETTEL01");
            var box = new Rect(mouse.x - tex.width * .15f, mouse.y - tex.height * .15f, tex.width * .3f, tex.height * .3f);
            s.DrawScaled(tex, box, new Rect(0, 0, tex.width, tex.height), Color.white, false);
            kit.VerySmall.Draw(s, mouse.x, mouse.y + (int)(tex.height * .15f) + 1, RouteCodes(from, to), TextAlign.Center);
        }

        protected IEnumerable<City> CityList() => W?.Data.Cities.All ?? Enumerable.Empty<City>();
        protected IEnumerable<Plane> PlaneList(Block b) => P?.Planes.Items ?? Enumerable.Empty<Plane>();
        protected IEnumerable<Contract> OrderList() => P?.Contracts.Items ?? Enumerable.Empty<Contract>();
        protected IEnumerable<FreightContract> FreightList() => P?.Freights.Items ?? Enumerable.Empty<FreightContract>();
        /// <summary>The route ids the route pane lists: the routes the player has rented.</summary>
        protected IEnumerable<int> RouteList()
        {
            if (W == null || P == null) yield break;
            for (int i = 0; i < P.RentRoutes.Length && i < W.RouteTable.Count; i++)
                if (P.RentRoutes[i].Licensed) yield return W.RouteTable[i].Id;
        }
    }
}
