using System; using System.Collections.Generic; using OpenAT.Sim;
using OpenAT.Sim.Contracts; using OpenAT.Sim.Data; using OpenAT.Sim.Fleet;
using OpenAT.Sim.Staff; using OpenAT.View.Render; using OpenAT.View.Rooms.Framework;
using OpenAT.View.Rooms.Planner; using OpenAT.View.UI; using OpenAT.View.UI.Dialog; using UnityEngine;
using P = OpenAT.Sim.Fleet.Plane; using Cn = OpenAT.Sim.Contracts.Contract; using C = OpenAT.Sim.Data.City;
namespace OpenAT.View.Rooms.Counters {
/// <summary>
/// Base of the order counters. Offer cards hang on the wall, and a taken card flies into the player's hand.
/// The offer tip shows an offer's details. A panel lets the player try an offer on a plane's week schedule
/// before taking it.
/// </summary>
public abstract class OrderCounterRoom : RoomScreen {
    // --- plane panel: plan a plane's route without leaving the counter ------------------------------
    int _panelPlane = -1;             // -1 = auto: first plane that can fly the offer, else the first plane at all
    Vector2Int _panelPos = new Vector2Int(-1, -1); // draggable by its title bar; -1 = not placed yet
    int _trySlot = -1;              // counter slot the tried offer is on; offers carry no stable id
    OfferFingerprint _tryOffer;     // the tried offer as it was when the panel opened
    bool _padHomeNext;              // gamepad: warp to the panel's home on the next pass
    const int PanelW = 199, WinH = 210;  // panel width; height of the window above the card
    bool _picking;                  // the plane list replaces the schedule
    int _pickScroll;                // picker top row, PickRows rows at a time — there can be far more planes than rows
    Planner.PlannerFonts _panelFonts;
    IFont _panelCodes;              // fleet codes; null in the plain counter panel
    const int DockColW = 205;       // the dock column beside the canvas
    const int TabId = 200;          // hotspot ids of the tabs on the filled cards
    bool _panelOpen, _panelDrag, _panelMouse;   // _panelMouse: pointer currently over it -> modal vs room hotspots
    bool _dragMoved;
    Vector2Int _panelGrab;          // point grabbed on the title bar
    bool PadOn { get { return W != null && W.Options.GamepadSupport; } }
    // stick activity follows the cursor into the panel
    void PadFollow() { if (App.InputNow.PadActive && PadOn) _padHomeNext = true; }
    // the room's pad home: the tab of a card some plane can fly, else any tab, topmost then leftmost
    protected void PadRoomHome() {
        if (!PadOn || _panelOpen) return;
        RectInt? best = null; bool bestHit = false;
        var planes = Planes();
        // Walks all six slots. A tab some plane can fly beats one none can. Within a class, a row
        // more than 8 px higher wins, and within 8 px the leftmost wins.
        for (int i = 0; i < 6; i++) {
            if (!SlotFilled(i) || SlotBusy(i)) continue;
            var t = TabRect(i);
            var f = OfferFingerprint.Of(W, Board, i);
            var hit = f != null && planes.Exists(pl => WhyNot(pl, f) == null);
            bool better = best == null ||
                (hit && !bestHit) || (hit == bestHit && (t.y < best.Value.y - 8 ||
                 (Math.Abs(t.y - best.Value.y) <= 8 && t.x < best.Value.x)));
            if (better) { best = t; bestHit = hit; }
        }
        // Room rects are canvas-relative on x, so RX shifts the home into screen space. y needs no
        // shift.
        if (best != null) App.Ui.Targets.Home = new Vector2Int(RX + best.Value.x + best.Value.width / 2, best.Value.y + best.Value.height / 2);
    }
    int PadFreeSlot(P pl) {
        // The flight's hours plus the turnaround, plus one hour of margin.
        int n = TryCells(pl) + 1;
        // Earliest start is two hours past now, and never before the offer's first day. Example:
        // day 3 at 10:00 with an offer from day 4 gives max(84, 96) = 96.
        int first = Mathf.Max(W.Clock.Date * 24 + W.Clock.Hour + 2, _tryOffer.Date * 24);
        // Latest start leaves room for n hours before the offer's last day ends or the week shown
        // ends, whichever comes first.
        int last = Mathf.Min((_tryOffer.LastDate + 1) * 24 - 1, (W.Clock.Date + 7) * 24 - 1) - n;
        for (int abs = first; abs <= last; abs++) {
            bool free = true;
            foreach (var e in pl.Plan.Entries)
                if (e.Kind != 0 && e.StartAbs <= abs + n && e.LandAbs >= abs - 1) { free = false; abs = e.LandAbs + 1; break; }
            if (free) return abs;
        }
        return -1;
    }
    // the panel's pad home, exactly where its hit tests sit
    Vector2Int? PadPanelHome(Vector2Int o) {
        if (_picking) {
            var eligible = Eligible();
            // When the scroll sits at or past the list's end there is no row to home on.
            if (eligible.Count <= _pickScroll) return null;
            int row0 = 0;
            for (int r = 0; r < PickRows && _pickScroll + r < eligible.Count; r++)
                if (PadFreeSlot(eligible[_pickScroll + r]) >= 0) { row0 = r; break; }   // a plane that can bid
            // 21/22 is the client origin under the title strip, and 86 is about the middle of the
            // 172 px row.
            return new Vector2Int(o.x + 21 + 86, o.y + 22 + row0 * PickRowH + PickRowH / 2);
        }
        // the apply button when it can be used, else the first free cell for the carried throw
        if (!_tryCarry && (CanApply || CanTakeAndApply)) return new Vector2Int(ApplyBtn.x + RX + ApplyBtn.width / 2, ApplyBtn.y + ApplyBtn.height / 2);
        var pl = P.Planes.Find(_panelPlane);
        if (!_tryCarry || pl == null || _tryOffer == null) return null;
        int abs = PadFreeSlot(pl);
        // With no free slot, falls back to 09:00 of the offer's first day, but never sooner than
        // two hours from now.
        if (abs < 0) abs = Mathf.Max(W.Clock.Date * 24 + W.Clock.Hour + 2, _tryOffer.Date * 24 + 9);
        // The row is clamped into the 7 shown days, so a late fallback still lands on the grid.
        int row = Mathf.Clamp(abs / 24 - W.Clock.Date, 0, 6), hour = abs % 24;
        // The x aims at the middle of the bar that Snap would centre on the pointer, and is capped
        // at the grid's last pixel column (24 + 144 - 1).
        return new Vector2Int(Mathf.Min(o.x + 21 + 24 + hour * 6 + TryCells(pl) * 6 / 2 - 2, o.x + 21 + 24 + 144 - 1), o.y + 22 + 17 + row * 19 + 9);
    }
    // the panel's pad targets: close, the trial buttons, plane list or grid
    void PanelPadTargets(InputState input) {
        if (W == null || !W.Options.GamepadSupport) return;
        var t = App.Ui.Targets;
        var o = PanelOrigin + new Vector2Int(RX, 0);
        void L(int x1, int y1, int x2, int y2) => t.Add(o.x + x1, o.y + y1, o.x + x2, o.y + y2);
        void C(RectInt r) => t.Add(new RectInt(r.x + RX, r.y, r.width, r.height));
        var home = PadPanelHome(o);
        t.Home = home;
        // The warp happens once per request, so the stick only moves the cursor when PadFollow
        // asked for it.
        if (_padHomeNext && home != null) { App.Ui.Pad.Warp(home.Value); _padHomeNext = false; }
        L(173, 3, 191, 19);                           // close x
        C(CloseBtn);
        if (CanReset) C(ResetBtn);
        if (CanApply || CanTakeAndApply) C(ApplyBtn);
        if (_picking) {
            // Eligible can be shorter than PickRows, and then only the existing rows become
            // targets.
            int rows = Mathf.Min(PickRows, Eligible().Count - _pickScroll);
            for (int r = 0; r < rows; r++) t.Add(new RectInt(o.x + 21, o.y + 22 + r * PickRowH, 172, PickRowH));
            if (_pickScroll > 0) L(0, 23, 19, 23 + 21);
            if (_pickScroll + PickRows < Eligible().Count) L(0, 165, 19, 186);
            // The picker has no plane steps or grid, and the shoulder buttons are not read while
            // it is open.
            return;
        } else {
            L(150, 4, 160, 18); L(161, 4, 172, 18);   // plane steps
            L(41, 3, 145, 19);                        // the title's name opens the picker
            for (int hour = 0; hour < 7; hour++)
                for (int col = 0; col < 24; col++)
                    t.Add(new RectInt(o.x + 21 + 24 + col * 6, o.y + 22 + 17 + hour * 19, 6, 19));
        }
        // The shoulder value is zeroed after use so no later handler steps the plane again in the
        // same pass.
        if (input.PadShoulder != 0) { StepPlane(input.PadShoulder); input.PadShoulder = 0; PadFollow(); }
    }
    bool PanelFine => Enhanced && W.Options.PlannerHiResLaptop;
    int PickRowH => PanelFine ? 18 : 26;
    /// <summary>
    /// 170 px of list height: 9 rows at 18 px or 6 rows at 26 px.
    /// </summary>
    int PickRows => 170 / PickRowH;
    Planner.PlannerFonts PanelFonts {
        get {
            if (!PanelFine) return new Planner.PlannerFonts {
                Black = App.Ui.Kit.SmallBlack, Red = App.Ui.Kit.SmallRed,
                Grey = App.Ui.Kit.SmallGrey, Dark = App.Ui.Kit.SmallGrey,
                Title = App.Ui.Kit.NormalGreen ?? App.Ui.Kit.SmallBlack };
            // The fine fonts are built once and cached. The plain set is rebuilt on each call.
            return _panelFonts ?? (_panelFonts = Planner.PlannerRoom.FineFonts(App.Ui.Kit, true));
        }
    }
    IFont PanelCodes {
        // Null without the fine layout, so WeekGrid falls back to its own code font.
        get { return PanelFine ? _panelCodes ?? (_panelCodes = Planner.PlannerRoom.FineCodeFont(App.Ui.Kit)) : null; }
    }
    // the planes the plan can be tried on: those able to fly the offer, the ones on the ground in the
    // origin city first, then the rest in the picker's own order
    List<P> Eligible() {
        var flyable = Planes().FindAll(CanFly);
        if (_tryOffer == null) return flyable;
        int from = _tryOffer.From;
        // Only planes on the ground in the offer's origin city move up front. Both lists keep the
        // Planes() order.
        var near = flyable.FindAll(p => PlaneLocation.IsOnGround(p.Location) && p.Location == from);
        flyable.RemoveAll(p => near.Contains(p));
        near.AddRange(flyable);
        return near;
    }
    // the plane list replacing the schedule; _pickScroll keeps the plane on show on screen
    void OpenPicker() {
        _picking = true;
        var ok = Eligible();
        int at = ok.FindIndex(p => p.Id == _panelPlane);
        // Scrolls so the current plane is on screen without running past the last full page. An
        // unknown plane starts at the top.
        _pickScroll = at < 0 ? 0 : Math.Max(0, Math.Min(at, ok.Count - PickRows));
        App.Audio.Play("SOUND/click.raw");
    }
    void PickPlane(P pl) { _panelPlane = pl.Id; _picking = false; App.Audio.Play("SOUND/paptake.raw"); OnTrialPlaneChanged(); PadFollow(); }
    /// <summary>
    /// Only rows of full pages count. Callers still check the row against the list length.
    /// </summary>
    int PickRowAt(Vector2Int l) { var d = l - new Vector2Int(21, 22); if (d.x < 0 || d.x >= 172 || d.y < 0 || d.y >= PickRows * PickRowH) return -1; return d.y / PickRowH; }
    bool PickerInput(InputState input, Vector2Int l) {
        if (!_picking) return false;
        var eligible = Eligible();
        int row = PickRowAt(l);
        // A row past the end of a short list is not a hit.
        bool hit = row >= 0 && _pickScroll + row < eligible.Count;
        bool up = InL(l, 0, 23, 19, 44) && _pickScroll > 0;     // the list's own arrows
        bool down = InL(l, 0, 165, 19, 186) && _pickScroll + PickRows < eligible.Count;
        if (hit | up | down) App.Ui.Cursor = CursorLook.Hot;
        if ((up | down) && input.LeftDown && !input.Consumed) {
            input.Consume();
            // The arrows page by a whole page, and the wheel below moves one row at a time. Both
            // are clamped to [0, Count - PickRows].
            _pickScroll = Math.Max(0, Math.Min(_pickScroll + (up ? -PickRows : PickRows), eligible.Count - PickRows));
            App.Audio.Play("SOUND/click.raw");
            return true;
        }
        if (input.Wheel != 0 && InL(l, 21, 22, 193, 192))
            _pickScroll = Math.Max(0, Math.Min(_pickScroll - Math.Sign(input.Wheel), eligible.Count - PickRows));
        if (hit && input.LeftDown && !input.Consumed) { input.Consume(); PickPlane(eligible[_pickScroll + row]); }
        // Returning true tells PanelInput the picker owned this pass, so the grid handling is
        // skipped.
        return true;
    }
    // where the plane is just now: its ground city, else the city of the flight it is on
    string WhereText(P pl) {
        if (PlaneLocation.IsOnGround(pl.Location)) return Std("Schd", 1105) + " " + (W.City(pl.Location)?.Name ?? "?");
        // An airborne plane is shown at the destination of the flight covering the current hour,
        // or at its plan's start city.
        int now = W.Clock.Date * 24 + W.Clock.Hour, city = pl.Plan.StartCity;
        foreach (var e in pl.Plan.Entries) if (e.Kind != 0 && e.StartAbs <= now && e.LandAbs >= now) { city = e.To; break; }
        return Std("Schd", 1102) + " " + (W.City(city)?.Name ?? "?");
    }
    // up to PickRows rows; a row is the plane's name and capacity, then where it is and its condition;
    // a red name is not crew-complete
    void DrawPicker(Screen2D s, Vector2Int client, Vector2Int cm) {
        var fonts = PanelFonts; var eligible = Eligible();
        int rowH = PickRowH, rows = PickRows;
        // Clamps after the list may have shrunk since the last scroll. The Max keeps it at 0 on
        // short lists.
        _pickScroll = Math.Max(0, Math.Min(_pickScroll, eligible.Count - rows));
        if (eligible.Count == 0) { fonts.Red.DrawBlock(s, new RectInt(client.x + 2, client.y + 4, 168, 60),
            PlannerTexts.Get("pick.none"), Color.white, TextAlign.Left, false); return; }
        // Index of the hovered row in client coordinates. A negative y or a pointer outside 172 px
        // gives -1.
        int hoverRow = cm.x >= 0 && cm.x < 172 && cm.y >= 0 ? cm.y / rowH : -1;
        bool fine = PanelFine;
        for (int i = 0; i < rows && _pickScroll + i < eligible.Count; i++) {
            var pl = eligible[_pickScroll + i]; int y = client.y + i * rowH;
            if (i == hoverRow) s.FillRect(new RectInt(client.x, y, 172, rowH), Highlight);
            bool ground = PlaneLocation.IsOnGround(pl.Location) && pl.Location == _tryOffer?.From;
            var nameFont = PlaneRed(pl) ? fonts.Red : fonts.Black;
            // Freight shows tons from Seats / 10. Passengers show both cabin classes together.
            string right = _tryOffer != null && _tryOffer.Freight
                ? UiKit.Unit(UiKit.UnitT, pl.Seats / 10) : (pl.MaxPassengers + pl.MaxPassengersFC).ToString();
            int rw = nameFont.Measure(right);
            nameFont.Draw(s, client.x, y + 1, ClipF(nameFont, pl.Name, 165 - rw), TextAlign.Left);
            nameFont.Draw(s, client.x + 168, y + 1, right, TextAlign.Right);
            var whereFont = ground ? fonts.Black : fonts.Grey;
            string condition = UiKit.Unit(UiKit.UnitPercent, pl.Condition);
            whereFont.Draw(s, client.x, y + (fine ? 9 : 11), ClipF(whereFont, WhereText(pl), 160 - whereFont.Measure(condition)), TextAlign.Left);
            whereFont.Draw(s, client.x + 168, y + (fine ? 9 : 11), condition, TextAlign.Right);
        }
    }
    /// <summary>
    /// Cuts one character at a time until the text fits. A single character is always kept, even if
    /// too wide.
    /// </summary>
    static string ClipF(OpenAT.View.Render.IFont f, string t, int w) { if (t == null) return ""; while (t.Length > 1 && f.Measure(t) > w) t = t.Substring(0, t.Length - 1); return t; }
    /// <summary>
    /// The panel and tabs are off during the tutorial, even when the option is set.
    /// </summary>
    protected bool Enhanced { get { return W != null && W.Options.PlannerEnhancements && !OpenAT.View.Tutorial.TutorialView.Active; } }
    // where the panel opens when nothing has been dragged
    protected virtual Vector2Int PanelHome { get { return new Vector2Int(437, 4); } }
    // the panel docks beside the canvas when the free desk beside it is wide enough
    bool PanelExpanded { get { return Enhanced && App.Screen.Width - CanvasWidth - 3 >= DockColW; } }
    // an open panel under the pointer is pointer-exclusive: the room's own hotspots behind it stay dead
    protected bool PanelHasMouse { get { return _panelOpen && _panelMouse; } }
    protected bool PanelBlocksHotspots() {
        if (!PanelHasMouse) return false;
        // Clears the counter's hover so no card stays highlighted under the panel.
        Hover = -1;                 // the counter's own hover waits underneath
        return true;
    }
    // a docked panel shifts the canvas over to make room for it
    void ApplyPanelLayout() {
        // Turning the enhancements off closes an open panel on the next update.
        if (!Enhanced) _panelOpen = false;
        PaneOriginX = _panelOpen && PanelExpanded
            ? Math.Max(0, (App.Screen.Width - CanvasWidth - 3 - DockColW) / 2) : null;
    }
    int CardH { get { return PanelExpanded ? 218 : 170; } }
    /// <summary>
    /// A docked panel sits at a fixed spot, and a floating one where it was dragged.
    /// </summary>
    Vector2Int PanelOrigin { get { return PanelExpanded ? new Vector2Int(643, 4)
        : _panelPos; } }
    /// <summary>
    /// Covers the window, a 4 px gap and the card below.
    /// </summary>
    RectInt PanelRect { get { var o = PanelOrigin; return new RectInt(o.x, o.y, PanelW, WinH + 4 + CardH); } }
    // the card directly under the window, exactly the window's width, its buttons in the bottom row
    RectInt CardRect { get { var o = PanelOrigin; return new RectInt(o.x, o.y + WinH + 4, PanelW, CardH); } }
    RectInt CloseBtn { get { var c = CardRect; return new RectInt(c.xMax - 50, c.yMax - 17, 46, 14); } }
    static bool In(RectInt r, Vector2Int p) { return p.x >= r.xMin && p.x < r.xMax && p.y >= r.yMin && p.y < r.yMax; }
    static bool InL(Vector2Int l, int x1, int y1, int x2, int y2) { return l.x >= x1 && l.x <= x2 && l.y >= y1 && l.y <= y2; }
    // the tab on the card's top right corner
    protected virtual RectInt TabRect(int slot) { var r = SlotRect(slot); return new RectInt(r.xMax - 15, r.yMin + 1, 14, 12); }
    protected void TabHotspots() {
        if (!Enhanced) return;
        PadRoomHome();
        for (int i = 0; i < 6; i++) {
            if (!SlotFilled(i) || SlotBusy(i)) continue;
            var r = TabRect(i);
            // Hotspot ids TabId + slot (200..205) stay clear of the card ids 0..5 used by
            // CardHotspots.
            if (!Hot(r.xMin, r.yMin, r.xMax - 1, r.yMax - 1, TabId + i, 0, CursorLook.Hot)) continue;
            App.Ui.Tooltip.Set(PlannerTexts.Get("try"));
        }
    }
    // a click on a card's tab opens the plane panel for that offer
    protected bool TabClick(int id) {
        // Only the six tab ids are ours. Other ids go to the room.
        if (id < TabId || id >= TabId + 6) return false;
        OpenPanel(id - TabId);
        return true;
    }
    protected void DrawTabs(Screen2D s) {
        if (!Enhanced || W == null) return;
        var mouse = App.InputNow.Mouse;
        for (int slot = 0; slot < 6; slot++) {
            if (!SlotFilled(slot) || SlotBusy(slot)) continue;
            var r = TabRect(slot);
            var full = new RectInt(RX + r.x, r.y, r.width, r.height);
            bool raised = In(full, mouse) || (_panelOpen && _trySlot == slot);
            s.FillRect(full, raised ? PaperDark : Paper);
            s.FrameRect(full, Ink);
            for (int d = 0; d < 3; d++) s.FillRect(new RectInt(full.x + 3, full.y + 3 + d * 3, 8, 1), Ink);
            s.FillRect(new RectInt(full.x + 6, full.y + 2, 1, 8), Ink);
        }
    }
    void OpenPanel(int slot) {
        _panelOpen = true; _trySlot = slot;
        _tryOffer = OfferFingerprint.Of(W, Board, slot);
        // The first opening puts the panel at its home. Later openings keep the dragged position.
        if (_panelPos.x < 0) _panelPos = PanelHome;
        // keep the last plane tried if it can fly the offer, else the first that can, else the first plane
        if ((P.Planes.Find(_panelPlane) == null || !CanFly(P.Planes.Find(_panelPlane))) ) {
            var all = Planes();
            var first = all.Find(CanFly);
            // -1 when the player has no planes, and the title then shows "noplanes".
            _panelPlane = first?.Id ?? (all.Count > 0 ? all[0].Id : -1);
        }
        // the panel opens on the plane list
        _picking = true; _pickScroll = 0;
        App.Audio.Play("SOUND/paptake.raw");
        OnTrialOpened(); PadFollow();
    }
    void ClosePanel() { _panelOpen = false; _panelDrag = false; _picking = false; _trySlot = -1; _tryOffer = null; OnTrialClosed(); }
    /// <summary>
    /// Offers carry no id, so "still there" means the slot's current offer matches the fingerprint
    /// taken on opening.
    /// </summary>
    bool OfferThere { get { return _tryOffer != null && _tryOffer.SameAs(OfferFingerprint.Of(W, Board, _trySlot)); } }
    static bool PlaneRed(P pl) { return pl.CrewPilots < pl.Pilots || pl.CrewAttendants < pl.Attendants || pl.Problem > 0; }
    // the red crew-incomplete planes first, then alphabetical
    List<P> Planes() { var l = P.Planes.ToList(); l.Sort((x, y) => { int a = PlaneRed(x) ? 0 : 1, b = PlaneRed(y) ? 0 : 1;
        // Ordinal comparison keeps the order stable across cultures.
        return a != b ? a - b : string.CompareOrdinal(x.Name, y.Name); }); return l; }
    bool CanFly(P pl) { return pl != null && WhyNot(pl) == null; }
    string WhyNot(P pl) { return WhyNot(pl, _tryOffer); }
    string WhyNot(P pl, OfferFingerprint o) {
        if (o == null) return null;
        // A flight of 24 hours or more can't fit in a day row, so it counts as out of range as
        // well.
        if (W.Distance(o.From, o.To) > pl.Range * 1000 || W.FlightHours(o.From, o.To, pl.Speed) >= 24) return PlannerTexts.Get("plane.range");
        // Freight is never turned down on size here.
        if (!o.Freight && o.Amount > pl.MaxPassengers + pl.MaxPassengersFC) return PlannerTexts.Get("plane.small");
        return null;
    }
    void StepPlane(int d) {
        // Steps through the able planes, or through all of them when none is able.
        var all = Eligible(); if (all.Count == 0) all = Planes(); if (all.Count == 0) return;   // steps go through the able planes
        int at = all.FindIndex(p => p.Id == _panelPlane);
        // The double modulo wraps negative steps. Example: at 0 with d = -1 and 5 planes, (-1 % 5
        // + 5) % 5 = 4. An unknown plane starts at index 0.
        _panelPlane = all[((at < 0 ? 0 : at + d) % all.Count + all.Count) % all.Count].Id;
        App.Audio.Play("SOUND/click.raw"); OnTrialPlaneChanged();
    }
    void PanelInput(InputState input) {
        // Both flags reset each pass, so they hold only while the pointer is really over the
        // panel.
        _panelMouse = false; _hoverOn = false;
        if (!_panelOpen) return;
        // Re-evaluates when the world changed, before any hit test reads _result.
        TrialRefresh();
        PanelPadTargets(input);
        if (input.Escape) { input.Escape = false; ClosePanel(); return; }
        var l = new Vector2Int(input.Mouse.x - RX, input.Mouse.y);
        if (_panelDrag) {
            if (input.LeftHeld) {
                // Keeps part of the panel on the canvas. It may run 99 px off the left edge.
                var p = new Vector2Int(Mathf.Clamp(l.x - _panelGrab.x, -99, 541), Mathf.Clamp(l.y - _panelGrab.y, 0, 400));
                // A press that moves 2 px or less is a click, not a drag. Once moved, the panel
                // follows every pixel.
                if (_dragMoved || (p - _panelPos).sqrMagnitude > 4) { _dragMoved = true; _panelPos = p; }
            } else { _panelDrag = false;
                // A title click without dragging opens the picker, since the press first started a
                // drag.
                if (!_dragMoved && !_picking && TitleName(l - PanelOrigin)) OpenPicker(); }
            _panelMouse = true; App.Ui.Cursor = CursorLook.Hot; input.Consume();
            return;
        }
        // Outside the panel the room keeps its hotspots.
        if (!In(PanelRect, l)) { TrialOutsideInput(input, l); return; }
        _panelMouse = true;
        var o = PanelOrigin;
        var c = l - o;                // panel client coords
        bool header = !_picking;
        if (InL(c, 173, 3, 191, 19) || (header && InL(c, 150, 4, 172, 18)) || In(CloseBtn, l)
            || (header && TitleName(c))) App.Ui.Cursor = CursorLook.Hot;
        if (header && InL(c, 150, 4, 160, 18)) App.Ui.Tooltip.Set(PlannerTexts.Get("prev"));
        if (header && InL(c, 161, 4, 172, 18)) App.Ui.Tooltip.Set(PlannerTexts.Get("next"));
        if (header && TitleName(c)) App.Ui.Tooltip.Set(PlannerTexts.Get("pick"));
        if (InL(c, 173, 3, 191, 19)) App.Ui.Tooltip.Set(PlannerTexts.Get("close"));
        // Wheel up over the title strip steps to the previous plane.
        if (header && input.Wheel != 0 && InL(c, 0, 0, PanelW, 20)) StepPlane(input.Wheel > 0 ? -1 : 1);
        if (PickerInput(input, c)) {
            if (input.RightDown && !input.Consumed) { input.Consume(); ClosePanel(); return; }
            if (!input.LeftDown || input.Consumed) return;
            input.Consume();
            if (InL(c, 173, 3, 191, 19) || In(CloseBtn, l)) { ClosePanel(); return; }
            // In the picker, a floating panel still drags by its title bar, left of the arrows.
            if (!PanelExpanded && InL(c, 0, 0, 149, 20)) { _panelDrag = true; _dragMoved = false; _panelGrab = l - o; }
            return;
        }
        TrialGridHover(input, c);      // the week grid under the pointer
        // Right click first drops the carried throw. Only without one does it close the panel.
        if (input.RightDown && !input.Consumed) { input.Consume(); if (!TrialRightClick()) ClosePanel(); return; }   // drops a loose throw first, else closes
        if (!input.LeftDown || input.Consumed) return;
        input.Consume();
        if (InL(c, 173, 3, 191, 19) || In(CloseBtn, l)) { ClosePanel(); return; }
        if (InL(c, 150, 4, 160, 18)) { StepPlane(-1); return; }
        if (InL(c, 161, 4, 172, 18)) { StepPlane(+1); return; }
        // The trial's buttons and the grid come before the title, which lies outside the grid
        // anyway.
        if (TrialClick(input, l, c)) return;
        if (PanelExpanded && TitleName(c)) { OpenPicker(); return; }        // the title's name opens the list
        if (!PanelExpanded && InL(c, 0, 0, 149, 20)) { _panelDrag = true; _dragMoved = false; _panelGrab = l - o; }  // a floating panel drags by its title bar
    }
    static bool TitleName(Vector2Int l) { return InL(l, 41, 3, 145, 19); }   // between the title's left edge and the arrow buttons
    // the window with its title strip, the plane list or the plane's week grid, then the card under it
    protected void DrawPanel(Screen2D s) {
        if (!_panelOpen || W == null) return;
        // a docked panel dims the free desk beside the canvas
        if (PanelExpanded) { int l = RX + CanvasWidth; s.FillRect(new RectInt(l, 0, s.Width - l, CanvasHeight), new Color32(0, 0, 0, 215)); }
        var o = PanelOrigin;
        var c = new Vector2Int(RX + o.x, o.y);                 // screen coords of the panel's client origin
        // The same client coordinates PanelInput hit-tests with, so the hover highlights match the
        // clicks.
        var mouse = App.InputNow.Mouse - c;                    // client coords, as PanelInput computes
        bool held = App.InputNow.LeftHeld;
        s.SmoothArt = PanelFine;
        s.Draw(Assets.Texture("room/globe_b.gli", "WINDOW"), c.x, c.y);
        var plan = P.Planes.Find(_panelPlane);
        var fonts = PanelFonts;
        if (_picking) fonts.Title.Draw(s, c.x + 41, c.y + 7, ClipF(fonts.Title, PlannerTexts.Get("pick"), 104), TextAlign.Left);
        else {
            if (TitleName(mouse)) s.FillRect(new RectInt(c.x + 39, c.y + 4, 108, 14), Highlight);
            fonts.Title.Draw(s, c.x + 41, c.y + 7, ClipF(fonts.Title, plan?.Name ?? PlannerTexts.Get("noplanes"), 104), TextAlign.Left);
            foreach (var (x, t) in new[] { (150, "<"), (161, ">") }) {
                if (InL(mouse, x, 4, x + 10, 18)) s.FillRect(new RectInt(c.x + x, c.y + 4, 11, 14), Highlight);
                fonts.Title.Draw(s, c.x + x + 5, c.y + 5, t, TextAlign.Center);
            }
        }
        if (InL(mouse, 173, 3, 191, 19)) s.Draw(Assets.Texture("room/globe_b.gli", held ? "CLOSE2" : "CLOSE1"), c.x + 174, c.y);
        var grid = c + new Vector2Int(21, 22);
        if (_picking) {
            string icon = "BACK2";
            if (Assets.Has("room/globe_b.gli", icon)) s.Draw(Assets.Texture("room/globe_b.gli", icon), grid.x - 1, grid.y - 2);
            s.PushClip(new RectInt(grid.x - 2, grid.y - 2, 176, 172));
            DrawPicker(s, grid, mouse - new Vector2Int(21, 22));
            s.PopClip();
            // Rounds up, with at least one page on an empty list.
            int pages = Math.Max(1, (Eligible().Count + PickRows - 1) / PickRows);
            fonts.Title.Draw(s, c.x + 104, c.y + 195, _pickScroll / PickRows + 1 + "/" + pages, TextAlign.Center);
        } else if (plan != null) {
            var shownWorld = TrialWorld ?? W;
            // The trial's flights are only in the sandbox clone, and the real plane is the
            // fallback when there is no sandbox.
            var shown = shownWorld.Players[P.Index].Planes.Find(plan.Id) ?? plan;   // the trial's flights land in the sandbox's clone
            var ghostCell = mouse - new Vector2Int(21, 22);
            // The grid spans 144 px across (24 h × 6) and 133 px down (7 days × 19).
            int hoverRow = ghostCell.x >= 24 && ghostCell.x < 24 + 144 && ghostCell.y >= 17 && ghostCell.y < 17 + 133
                ? (ghostCell.y - 17) / 19 : -1;
            s.PushClip(new RectInt(grid.x - 2, grid.y - 2, 176, 172));
            WeekGrid.DrawBackground(s, Assets, App.Ui.Kit, shownWorld, grid, hoverRow, true);
            DrawOfferWindow(s, grid);
            WeekGrid.DrawEntries(s, Assets, App.Ui.Kit, shownWorld, shown.Plan.Entries, grid, true, PanelCodes);
            DrawTrialOverlay(s, shownWorld, shown, grid, ghostCell);
            s.PopClip();
            // The position counts in Planes(), not in the eligible list that the steps walk.
            fonts.Title.Draw(s, c.x + 104, c.y + 195, (Planes().FindIndex(p => p.Id == plan.Id) + 1) + "/" + Planes().Count, TextAlign.Center);
        }
        s.SmoothArt = false;
        DrawPanelCard(s, plan);
        DrawTrialHoverCard(s);
    }
    // the days outside the offer's window are dimmed on the grid
    void DrawOfferWindow(Screen2D s, Vector2Int client) {
        if (_tryOffer == null) return;
        int today = W.Clock.Date;
        for (int i = 0; i < 7; i++) {
            int day = today + i;
            // Days outside [Date, LastDate] are greyed so the player sees where the leg can go.
            if (day < _tryOffer.Date || day > _tryOffer.LastDate)
                s.Draw(WeekGrid.Sched(Assets, 51), client.x + 24 - 1, client.y + 17 + i * 19);
        }
    }
    string Std(string g, int id) => Assets.StdText.Get(g, id) ?? "";
    string Day(int date) => Std("Schd", 3010 + PlannerRoom.Weekday(W, date));
    string DayHour(int abs) => Std("Schd", 3000 + PlannerRoom.Weekday(W, abs / 24)) + " " + (abs % 24).ToString("00") + ":00";
    // the card under the window: the offer, the plane's verdict, the trial lines, then its buttons
    void DrawPanelCard(Screen2D s, P pl) {
        var c = CardRect; c = new RectInt(RX + c.x, c.y, c.width, c.height);
        var mouse = App.InputNow.Mouse;
        var kit = App.Ui.Kit; BitmapFont f = kit.SmallBlack;
        s.FillRect(c, Paper); s.FrameRect(c, Ink);
        int y = c.y + 3;
        kit.SmallBlack.Draw(s, c.x + 5, y, PlannerTexts.Get("try"), TextAlign.Left); y += 13;
        void Line(string t, BitmapFont font = null) {
            // Lines stop 30 px above the card's bottom, clear of the button row.
            if (y > c.yMax - 30) return;
            y += (font ?? f).DrawBlock(s, new RectInt(c.x + 5, y, c.width - 10, 60), t ?? "", Color.white, TextAlign.Left, false) + 1;
        }
        if (_tryOffer != null) {     // route, then amount, last day and premium
            var fromCity = W.City(_tryOffer.From); var toCity = W.City(_tryOffer.To);
            Line(Clip(f, (fromCity?.Name ?? "?") + " - " + (toCity?.Name ?? "?"), c.width - 10));
            // The trailing colon of the label is dropped before it is used after the amount.
            string persons = _tryOffer.Freight ? UiKit.Unit(UiKit.UnitT, _tryOffer.Amount) : _tryOffer.Amount + " " + Std("Auft", 1000).TrimEnd(':');
            string until = _tryOffer.Date == _tryOffer.LastDate ? Day(_tryOffer.LastDate) : Std("Schd", 3009) + " " + Day(_tryOffer.LastDate);
            Line(persons + ", " + until + ", " + UiKit.Money(_tryOffer.Premium));
        }
        if (_picking) Line(PlannerTexts.Get(Eligible().Count > 0 ? "pick.how" : "pick.none"), kit.SmallGrey);
        else if (pl == null) Line(PlannerTexts.Get("noplanes"), kit.SmallGrey);
        else { string bad = WhyNot(pl); if (bad != null) Line(bad, kit.SmallRed); }
        // an offer gone from the counter can no longer be taken
        if (!OfferThere && !TrialAccepted) Line(PlannerTexts.Get("try.gone"), kit.SmallRed);
        else if (!_picking) DrawTrialLines(Line);
        DrawTrialButtons(s, c, mouse);
        // CloseBtn is canvas-relative. Shifting it by RX matches it to the screen-space mouse.
        bool closeHot = In(new RectInt(RX + CloseBtn.x, CloseBtn.y, CloseBtn.width, CloseBtn.height), mouse);
        var closeR = new RectInt(RX + CloseBtn.x, CloseBtn.y, CloseBtn.width, CloseBtn.height);
        s.FillRect(closeR, closeHot ? PaperDark : Paper); s.FrameRect(closeR, Ink);
        f.Draw(s, closeR.x + closeR.width / 2, closeR.y + 1, PlannerTexts.Get("close"), TextAlign.Center);
    }
    // ---------------------------------------------------------------------------------------------
    // trying an offer: the legs laid on the grid are evaluated in a sandbox, and only applied to the
    // real schedule once the offer is taken
    OfferTrial _trial; TrialResult _result;
    int _acceptedId = -1;      // the tried offer's real id once taken
    bool _tryCarry;            // the loose throw: written but not yet placed
    /// <summary>
    /// Once set, Evaluate keeps _result null and the trial can't be reset or applied again.
    /// </summary>
    bool _applied;             // the trial ran into the real schedule; it never re-runs
    string _trialMsg;          // the message line of the last button or drop
    /// <summary>
    /// Compared against LiveStamp() each pass to tell whether _result is out of date.
    /// </summary>
    long _stamp;               // the world state _result was computed for
    static readonly Color32 Paper = new Color32(236, 228, 204, 255), PaperDark = new Color32(206, 196, 166, 255),
        Ink = new Color32(40, 40, 40, 255), Highlight = new Color32(32, 160, 255, 60),
        TrialFrame = new Color32(255, 255, 255, 255), TrialFrameOuter = new Color32(220, 40, 160, 255),
        ShiftFrame = new Color32(255, 150, 0, 255),       // moved flights
        Ghost = new Color32(255, 255, 255, 110);
    bool _hoverOn; int _hoverPlane; float _hoverSince; int _hoverKey = -1;
    FlightEntry _hoverEntry;
    /// <summary>
    /// A sandbox from a failed accept isn't shown. The real world is drawn instead.
    /// </summary>
    World TrialWorld { get { return _result == null || _result.AcceptFailure != null ? null : _result.Sandbox; } }
    bool TrialAccepted { get { return _acceptedId >= 0; } }
    int TrialKind { get { return _tryOffer == null || !_tryOffer.Freight ? 2 : 4; } }   // 2 = passengers, 4 = freight
    /// <summary>
    /// The tried slot, while its offer is still there and not yet taken.
    /// </summary>
    bool IsTried(int slot) { return _panelOpen && _trial != null && slot == _trySlot && !TrialAccepted && OfferThere; }
    void OnTrialOpened() {
        _trial = new OfferTrial(W, P.Index, Board, _trySlot);
        _result = null; _acceptedId = -1; _applied = false; _trialMsg = null;
        // A new trial starts with the throw in hand.
        _tryCarry = true;
        Evaluate();
    }
    void OnTrialClosed() { _trial = null; _result = null; _tryCarry = false; _acceptedId = -1; _applied = false; _trialMsg = null; }
    void OnTrialPlaneChanged() { }
    void OnTriedOfferAccepted(int id) { _acceptedId = id; _tryCarry = false; _trialMsg = null; Evaluate(); }
    // a cheap hash of what the trial depends on: the clock, the plans, the player's orders and the offer
    long LiveStamp() {
        // Overflow just wraps, since long arithmetic is unchecked by default. Only equality with
        // the last stamp matters.
        long h = W.Clock.Date * 31 + W.Clock.Hour;
        foreach (var pl in P.Planes.Items) {
            h = h * 131L + pl.Id;
            foreach (var e in pl.Plan.Entries)
                if (e.Kind != 0) h = h * 31L + e.Kind * 7919 + e.ObjectId * 17 + e.StartAbs;
        }
        h = h * 31L + P.Contracts.Count * 7 + P.Freights.Count;
        var o = OfferFingerprint.Of(W, Board, _trySlot);
        if (o != null) h = h * 31L + o.Premium + o.From * 3 + o.To;
        return h;
    }
    void Evaluate() {
        _stamp = LiveStamp();
        if (_trial == null || _applied) { _result = null; return; }
        // An offer gone and not taken leaves nothing to evaluate, and the throw is dropped.
        if (!TrialAccepted && !OfferThere) { _result = null; _tryCarry = false; return; }
        try { _result = _trial.Evaluate(W, _acceptedId); }
        catch (Exception e) { Debug.LogError("OpenAT trial: evaluation failed: " + e); _result = null; _trialMsg = PlannerTexts.Get("try.error"); }
    }
    void TrialRefresh() {
        if (_trial == null) return;
        if (LiveStamp() != _stamp) Evaluate();
    }
    void TrialOutsideInput(InputState input, Vector2Int canvas) { }
    bool TrialRightClick() {
        if (!_tryCarry) return false;
        _tryCarry = false;
        return true;
    }
    RectInt ResetBtn { get { var c = CardRect; return new RectInt(c.x + 4, c.yMax - 17, 46, 14); } }
    RectInt ApplyBtn { get { var c = CardRect; return new RectInt(c.x + 54, c.yMax - 17, 88, 14); } }
    bool CanReset { get { return _trial != null && _trial.Legs.Count > 0 && !_applied && !_picking; } }
    /// <summary>
    /// Applying needs the offer taken, at least one leg, and no blocker in the current result.
    /// </summary>
    bool CanApply { get { return TrialAccepted && !_applied && _trial != null && _trial.Legs.Count > 0 && _result != null && OfferTrial.ApplyBlocker(_result) == null; } }
    // an offer not taken yet is taken first, then the trial applied, while the offer is still there
    bool CanTakeAndApply { get { return !TrialAccepted && !_picking && _trial != null && _trial.Legs.Count > 0 && OfferThere && _result != null && OfferTrial.ApplyBlocker(_result) == null; } }

    // the 24x7 week grid under the title strip: 6 px per hour, 19 px per day
    static bool Cell(Vector2Int l, out int row, out int hour) {
        var d = l - new Vector2Int(21, 22); row = hour = -1;      // client origin under the title strip
        // Hour cells are 24..167 across and days 17..149 down. Example: d = (60, 36) gives hour 6,
        // row 1.
        if (d.x < 24 || d.x >= 168 || d.y < 17 || d.y >= 150) return false;
        hour = (d.x - 24) / 6; row = (d.y - 17) / 19; return true;
    }
    // hours the offer's flight takes on this plane, one more for the turnaround
    int TryCells(OpenAT.Sim.Fleet.Plane pl) { return pl != null && _tryOffer != null ? W.FlightHours(_tryOffer.From, _tryOffer.To, pl.Speed) + 1 : 1; }
    void Snap(Vector2Int l, P pl, out int row, out int col) {
        var d = l - new Vector2Int(21, 22); int cells = TryCells(pl) * 6;
        // Centres the bar on the pointer and rounds to the nearest hour. Example: 3 cells (18 px)
        // and d.x = 60 gives floor((60 - 9 + 3 - 24) / 6) = 5.
        col = Mathf.FloorToInt((d.x - cells / 2f + 3 - 24) / 6f);
        // Rounds y to the nearest day row. Example: d.y = 36 gives floor(18.5 / 19) = 0.
        row = Mathf.FloorToInt((d.y - 9.5f + 9 - 17) / 19f);
    }
    // the buttons answer first; then a carried throw is dropped on the grid, or a placed leg taken up again
    bool TrialClick(InputState input, Vector2Int canvas, Vector2Int l) {
        if (_trial == null) return false;
        if (CanReset && In(ResetBtn, canvas)) {
            _trial.Legs.Clear(); _tryCarry = true;
            Evaluate(); App.Audio.Play("SOUND/click.raw");
            return true;
        }
        if (CanApply && In(ApplyBtn, canvas)) { ApplyTrial(null); return true; }
        if (CanTakeAndApply && In(ApplyBtn, canvas)) { TakeAndApply(); return true; }
        // After applying, or off the grid, the click goes on to the title and drag handling.
        if (_applied || !Cell(l, out _, out _)) return false;
        if (!TrialAccepted && !OfferThere) return true;
        var pl = P.Planes.Find(_panelPlane); if (pl == null) return true;
        if (_tryCarry) {
            Snap(l, pl, out int row, out int col);
            var leg = new TrialLeg { PlaneId = pl.Id, Date = W.Clock.Date + row, Hour = col };
            // The leg's hour is normalised to 0..23 and the overflow carried into the date.
            while (leg.Hour < 0) { leg.Hour += 24; leg.Date--; } while (leg.Hour > 23) { leg.Hour -= 24; leg.Date++; }
            var backup = new List<TrialLeg>(_trial.Legs);
            bool noBid = TrialKind == 2;
            // A passenger drop replaces the earlier leg rather than adding one.
            if (noBid) _trial.Legs.Clear();      // a passenger order is one flight, one leg at most
            _trial.Legs.Add(leg);
            Evaluate();
            var placed = _result != null && _result.Legs.Count > 0 ? _result.Legs[_result.Legs.Count - 1] : null;
            // Only the leg just dropped is judged. It is the last one in the result.
            if (placed == null || !placed.Ok) {
                // the drop does not fit: say why and keep the legs as they were
                _trialMsg = placed == null ? PlannerTexts.Get("try.error") : Planner.PlannerRoom.FailTextFor(placed.Reason);
                _trial.Legs.Clear();
                _trial.Legs.AddRange(backup);
                Evaluate();
                return true;
            }
            _trialMsg = null; App.Audio.Play("SOUND/pap2.raw");
            // Freight keeps the throw in hand while tons are still open.
            _tryCarry = TrialKind == 4 && _result.TonsOpen > 0;
            if (!_tryCarry) PadFollow();     // the throw is placed; the cursor is still on the desk
            return true;
        }
        // taking one up: only a leg of this trial on this plane, under the clicked hour
        if (TrialWorld?.Players[P.Index].Planes.Find(pl.Id) == null || !Cell(l, out int dayRow, out int hour)) return true;
        int abs = (W.Clock.Date + dayRow) * 24 + hour;
        // Result legs pair with trial legs by index, so removing index i takes up that leg.
        for (int i = 0; i < _result.Legs.Count && i < _trial.Legs.Count; i++) {
            var r = _result.Legs[i];
            if (r.Ok && r.Leg.PlaneId == pl.Id && abs >= r.StartAbs && abs <= r.LandAbs) { _trial.Legs.RemoveAt(i); _tryCarry = true; Evaluate(); App.Audio.Play("SOUND/paptake.raw"); return true; }
        }
        return true;
    }
    // takes the offer from the counter, then applies the trial shown when the button was pressed
    void TakeAndApply() {
        // Taking the offer re-evaluates. Applying uses the result the player saw when pressing the
        // button.
        var shown = _result;
        OnClick(_trySlot);
        // A refused take leaves the trial open, with a message.
        if (!TrialAccepted) { _trialMsg = PlannerTexts.Get("try.nottaken"); return; }
        // A take that went through but left the trial unable to apply reports the blocker, or
        // "changed" when there is no result.
        if (!CanApply) { _trialMsg = PlannerTexts.Get("try.notapplied", ReasonText(_result != null ? OfferTrial.ApplyBlocker(_result) ?? "changed" : "changed")); return; }
        ApplyTrial(shown);
    }
    void ApplyTrial(TrialResult shown) {
        string failed;
        try { failed = _trial.Apply(W, _acceptedId, shown ?? _result); }
        catch (Exception e) { Debug.LogError("OpenAT trial: apply failed: " + e); failed = "error"; }
        // A successful apply ends the trial for good. See _applied.
        if (failed == null) { _applied = true; _result = null; _trialMsg = PlannerTexts.Get("try.applied"); App.Audio.Play("SOUND/pap2.raw"); return; }
        // re-evaluating shows the legs again where they can be moved
        _trialMsg = PlannerTexts.Get("try.notapplied", ReasonText(failed)); Evaluate();
    }

    string ReasonText(string reason) {
        switch (reason) {
        case "changed": return PlannerTexts.Get("try.changed");
        case "replaces-flight": return PlannerTexts.Get("try.replaces");
        case "offer-gone": return PlannerTexts.Get("try.gone");
        case "closed": return PlannerTexts.Get("try.closed");
        case "no-legs": return PlannerTexts.Get("try.nolegs");
        default: return Planner.PlannerRoom.FailTextFor(reason);
        }
    }

    // the grid's hover: a carried throw shows a hot cursor, else the flight under the pointer starts the hover card
    void TrialGridHover(InputState input, Vector2Int l) {
        var pl = P.Planes.Find(_panelPlane); int row, hour;
        if (pl == null || !Cell(l, out row, out hour)) return;
        if (_tryCarry && (TrialAccepted || OfferThere)) { App.Ui.Cursor = CursorLook.Hot; return; }
        var gw = TrialWorld ?? W;
        var shown = gw.Players[P.Index].Planes.Find(pl.Id) ?? pl;
        int abs = (W.Clock.Date + row) * 24 + hour;
        var entries = shown.Plan.Entries;
        for (int i = 0; i < entries.Length; i++) {
            var e = entries[i];
            if (e.Kind == 0 || e.StartAbs > abs || e.LandAbs < abs) continue;
            if (TrialWorld != null && e.Kind == TrialKind && e.ObjectId == _result.ObjectId && !_applied)
                App.Ui.Cursor = CursorLook.Hot;
            // The key is plane and entry index. The check on StartAbs below also restarts the
            // delay when a different leg takes the same index.
            int key = pl.Id * 64 + i;           // hover resets when the pointer moves to another leg
            if (key != _hoverKey || _hoverEntry.StartAbs != e.StartAbs) { _hoverKey = key; _hoverSince = Time.unscaledTime; }
            _hoverEntry = e; _hoverPlane = pl.Id; _hoverOn = true;
            return;
        }
    }
    // the flight's card beside the pointer, with the trial's own notes appended in red
    void DrawTrialHoverCard(Screen2D s) {
        // The card waits 0.35 s of unscaled time on one leg, so it also shows while the game is
        // paused.
        if (!_hoverOn || Time.unscaledTime - _hoverSince < 0.35f) return;
        var kit = App.Ui.Kit;
        var e = _hoverEntry;
        var gw = TrialWorld ?? W;
        var trialPlayer = gw.Players[P.Index];
        var lines = OpenAT.View.Rooms.Planner.FlightCard.Lines(gw, Assets, kit, trialPlayer, trialPlayer.Planes.Find(_hoverPlane), e);
        bool ours = TrialWorld != null && !_applied;
        bool isTrial = ours && e.Kind == TrialKind && e.ObjectId == _result.ObjectId;
        var plan = P.Planes.Find(_hoverPlane);
        if (isTrial) lines.Add((PlannerTexts.Get("try.card"), kit.SmallRed));
        else if (e.Kind == 3) {      // a ferry flight: one the trial adds, else an automatic one
            bool book = ours && plan != null;
            foreach (var leg in plan?.Plan.Entries ?? System.Array.Empty<FlightEntry>())
                if (leg.Kind == 3 && leg.From == e.From && leg.To == e.To && leg.StartAbs == e.StartAbs) { book = false; break; }
            lines.Add(book ? (PlannerTexts.Get("try.newferry"), kit.SmallRed) : (PlannerTexts.Get("auto.why"), kit.SmallGrey));
        } else if (ours && plan != null) {
            // a flight the trial moved away from where it starts in the real plan
            int from = -1;
            foreach (var leg in plan.Plan.Entries)
                if (leg.Kind == e.Kind && leg.ObjectId == e.ObjectId) { if (leg.StartAbs == e.StartAbs) { from = -1; break; } from = leg.StartAbs; }
            if (from >= 0) lines.Add((PlannerTexts.Get("try.movedby", DayHour(from)), kit.SmallRed));
        }
        var m = App.InputNow.Mouse;
        FlightCard.Draw(s, m.x + 14, m.y + 18, 190, lines, false);
    }
    // a two-colour outline: one pixel round the rect, then a second one outside it
    void Outline(Screen2D s, RectInt r, Color32 a, Color32 b) {
        // The height grows by one less than the width, so the bottom edge stays on the bar's last
        // row.
        s.FrameRect(new RectInt(r.x - 1, r.y - 1, r.width + 2, r.height + 1), a);
        s.FrameRect(new RectInt(r.x - 2, r.y - 2, r.width + 4, r.height + 3), b);
    }
    // the trial's flight outlined, moved flights framed, and the carried throw as a ghost bar under the pointer
    void DrawTrialOverlay(Screen2D s, World gw, P trialPlane, Vector2Int client, Vector2Int cm) {
        if (_trial == null) return;
        if (TrialWorld != null && !_applied) {
            var realPlane = P.Planes.Find(trialPlane.Id);
            foreach (var e in trialPlane.Plan.Entries) {
                if (e.Kind == 0) continue;
                if (e.Kind == TrialKind && e.ObjectId == _result.ObjectId)          // the try's own flight
                    WeekGrid.Segments(gw, e, client, r => Outline(s, r, TrialFrame, TrialFrameOuter));
                else if (e.Kind != 3 && realPlane != null) {
                    // A flight is framed as moved when the real plan has its object but never at
                    // this start hour.
                    bool same = false, others = false;   // a ferry never draws the orange frame
                    foreach (var n in realPlane.Plan.Entries)
                        if (n.Kind == e.Kind && n.ObjectId == e.ObjectId) { others = true; same |= n.StartAbs == e.StartAbs; }
                    if (others && !same) WeekGrid.Segments(gw, e, client, r => s.FrameRect(r, ShiftFrame));
                }
            }
        }
        var pl = P.Planes.Find(_panelPlane);
        // The ghost bar shows only while the throw is in hand and the offer can still be used.
        if (!_tryCarry || pl == null || (!TrialAccepted && !OfferThere)) return;
        var cp = cm + new Vector2Int(21, 22);
        if (!Cell(cp, out _, out _)) return;
        Snap(cp, pl, out int row, out int col);
        int cells = TryCells(pl);
        int x = client.x + 24 + col * 6 + 1, y = client.y + 17 + row * 19;
        string CityOf(int id) => W.City(id)?.ShortCode ?? "?";
        WeekGrid.DrawBar(s, Assets, App.Ui.Kit, x, y, TrialKind, cells, CityOf(_tryOffer.From), CityOf(_tryOffer.To), 0, false, 0, int.MaxValue, PanelCodes);
        // Drawn after the bar, the translucent white marks it as not placed yet.
        s.FillRect(new RectInt(x, y, cells * 6, 19), Ghost);
        Outline(s, new RectInt(x, y, cells * 6, 19), TrialFrame, TrialFrameOuter);
    }
    // the review block: the message, each leg's verdict and side effects, the tons, the gate warnings and the hint
    void DrawTrialLines(System.Action<string, BitmapFont> line) {
        var kit = App.Ui.Kit;
        if (_trialMsg != null) line(_trialMsg, _applied ? kit.SmallBlack : kit.SmallRed);
        if (TrialAccepted) line(PlannerTexts.Get(_applied ? "try.scheduled" : "try.accepted"), kit.SmallBlack);
        if (_applied || _trial == null) return;
        if (_result == null) return;
        if (_result.AcceptFailure != null) { line(PlannerTexts.Get("try.cannot", ReasonText(_result.AcceptFailure)), kit.SmallRed); return; }
        for (int i = 0; i < _result.Legs.Count; i++) {
            var rs = _result.Legs[i]; var pl = P.Planes.Find(rs.Leg.PlaneId);
            string plane = pl?.Name ?? "?";
            if (!rs.Ok) line(plane + ": " + Planner.PlannerRoom.FailTextFor(rs.Reason), kit.SmallRed);
            else {
                // Only the landing hour is shown, with no weekday, even when the flight lands on
                // the next day.
                string when = DayHour(rs.StartAbs) + "-" + (rs.LandAbs % 24).ToString("00") + ":00";
                // a leg moved from the hour it was dropped on says so
                if (rs.StartAbs != rs.Leg.RequestedAbs) when += " " + PlannerTexts.Get("try.wanted", DayHour(rs.Leg.RequestedAbs));
                line(plane + ": " + when + (TrialKind == 4 ? ", " + UiKit.Unit(UiKit.UnitT, rs.Tons) : ""), kit.SmallBlack);
                var adds = new List<string>();
                if (rs.FerriesAdded > 0) adds.Add(PlannerTexts.Get("res.ferry", rs.FerriesAdded));
                if (rs.FerriesRemoved > 0) adds.Add(PlannerTexts.Get("res.ferrygone", rs.FerriesRemoved));
                if (rs.OtherFlightsMoved > 0) adds.Add(PlannerTexts.Get("res.shift", rs.OtherFlightsMoved));
                if (rs.GateWarning) adds.Add(PlannerTexts.Get("gate.none"));
                if (adds.Count > 0) line(string.Join("; ", adds), kit.SmallBlack);
                if (rs.Okay != 0) line(Std("Auft", 2320 + rs.Okay), kit.SmallRed);
                if (rs.PickedUpKind != 0) line(PlannerTexts.Get("try.replaces"), kit.SmallRed);
            }
        }
        // Shows placed tons out of the total, with the rest still open.
        if (TrialKind == 4 && _result.Tons > 0) line(PlannerTexts.Get("try.tons", _result.Tons - _result.TonsOpen, _result.Tons, _result.TonsOpen), kit.SmallBlack);
        // Only gate warnings added by the trial are reported.
        if (_result.GateWarningsAfter > _result.GateWarningsBefore) line(PlannerTexts.Get("try.gates", _result.GateWarningsAfter - _result.GateWarningsBefore), kit.SmallRed);
        if (_trial.Legs.Count > 0) line(PlannerTexts.Get("try.only"), kit.SmallGrey);   // the actual schedule stays the same
        line(PlannerTexts.Get(_tryCarry ? "try.place" : _trial.Legs.Count > 0 ? "try.move" : "try.pick"), kit.SmallGrey);
    }
    void DrawTrialButtons(Screen2D s, RectInt card, Vector2Int mouse) {
        var f = App.Ui.Kit.SmallBlack;
        void Btn(RectInt b, string t) { var r = new RectInt(RX + b.x, b.y, b.width, b.height); s.FillRect(r, In(r, mouse) ? PaperDark : Paper); s.FrameRect(r, Ink); f.Draw(s, r.x + r.width / 2, r.y + 1, t, TextAlign.Center); }
        if (CanReset) Btn(ResetBtn, PlannerTexts.Get("clear"));
        if (CanApply) Btn(ApplyBtn, PlannerTexts.Get("try.apply"));
        else if (CanTakeAndApply) Btn(ApplyBtn, PlannerTexts.Get("try.takeapply"));
    }
    // ---- driver state ----
    protected World W => App.Session?.World;
    protected Player P => App.Session?.Local;
    protected virtual RectInt SlotRect(int slot) { var p = SlotPos[slot]; return new RectInt(p.x, p.y, 70, 65); }
    protected virtual bool FreightBoard => false;

    /// <summary>
    /// -1 and 0 mark the visit as entering or leaving, with no offer chosen.
    /// </summary>
    protected override void OnRoomEnter() { if (W != null) W.Execute<VisitOfferBoardCommand>(new VisitOfferBoardCommand(P.Index, Board, -1, 0)); }
    protected override void OnLeaveRoom() { if (W != null && App.Session != null) W.Execute<VisitOfferBoardCommand>(new VisitOfferBoardCommand(P.Index, Board, -1, 0)); }
    protected abstract OfferBoard Board { get; }
    protected abstract Vector2Int[] SlotPos { get; }
    protected abstract Vector2Int TipPos { get; }

    protected bool SlotFilled(int slot) {
        if (W == null) return false;
        // A negative premium counts as an empty freight slot.
        if (FreightBoard) return W.FreightOffice.Offers[slot] != null && !(W.FreightOffice.Offers[slot].Premium < 0);
        var b = Board == OfferBoard.LastMinute ? W.LastMinute : W.TravelAgency;
        return !b.IsEmpty(slot);
    }
    protected Contract Offer(int slot) { return (Board == OfferBoard.LastMinute ? W.LastMinute : W.TravelAgency).Offers[slot]; }
    protected virtual bool Open => true;

    public override void Update(InputState input, float dt) {
        ApplyPanelLayout();
        // the panel takes input while no menu or dialog is up and the pointer is above the dock
        if (Menus != null && !Menus.IsOpen && !IsDialogOpen && input.Mouse.y < Screen.Height - 40) PanelInput(input); else _panelMouse = false;
        base.Update(input, dt);
        // A counter that closes while the player is inside sends the player out, but not during a
        // menu or dialog.
        if (W != null && !Open && !IsDialogOpen && !Menus.IsOpen && App.Rooms.Current == this) Leave();
    }

    public override void Animate(float dt) {
        for (int i = 0; i < 6; i++) {
            if (Fly[i] < 0) continue;
            Fly[i] += dt / FlySeconds;
            // -1 means idle. The card's flight is finished once it reaches 1.
            if (Fly[i] >= 1f) { Fly[i] = -1f; OnFlyDone(i); }
        }
    }
    protected virtual bool SlotBusy(int i) { return Fly[i] >= 0; }
    protected virtual void DrawOfferTip(Screen2D s) { }
    protected sealed override void DrawOverlay(Screen2D s) { DrawOfferTip(s); DrawPanel(s); }

    protected readonly float[] Fly = { -1, -1, -1, -1, -1, -1 };
    protected virtual float FlySeconds => 0.333f;
    protected Cn[] FlyCard = new Cn[6];                    // the offer that moved, per slot (a freight offer has none)
    protected OpenAT.Sim.Contracts.FreightContract[] FlyFreight = new OpenAT.Sim.Contracts.FreightContract[6];  // its freight twin
    protected virtual void OnFlyDone(int slot) { }

    // the card under the pointer, and the advisor's comment on it once when the pointer reaches it
    protected int Hover = -1;
    int _commented = -1;

    protected void CardHotspots() {
        Hover = -1;
        // Walks from the top slot down, so where cards overlap the one drawn last wins.
        for (int i = 5; i >= 0; i--) {
            if (!SlotFilled(i) || SlotBusy(i)) continue;
            var r = SlotRect(i);
            if (!Hot(r.xMin, r.yMin, r.xMax - 1, r.yMax - 1, i, 0, CursorLook.Hot)) continue;
            Hover = i; break;
        }
        // The advisor speaks once for each card the pointer reaches, and again only after leaving
        // it.
        if (Hover >= 0 && Hover != _commented) {
            _commented = Hover;
            if (P.HasAdvisor(AdvisorType.Order)) { P best; int r = FreightBoard ? ContractAdvisor.RateFreight(W, P, W.FreightOffice.Offers[Hover], out best) : ContractAdvisor.Rate(W, P, Offer(Hover), out best); string note = Assets.StdText.Get("Advi", r); if (note != null && best != null) note = DialogText.Format(note, best.Name); if (note != null) App.Advisors.Queue(AdvisorKind.Contract, note, AdvisorUrgency.Comment); }
        }
        if (Hover < 0 && _commented >= 0) { _commented = -1; App.Advisors.NoComments(); }
    }

    // takes the offer in the slot; the card then flies off the wall
    protected bool Take(int slot) {
        // Read before the take, because the take refills the slot and the fingerprint would no
        // longer match.
        bool doubled = IsTried(slot);              // the offer open in the panel
        int id;
        if (FreightBoard) {
            FreightContract card = W.FreightOffice.Offers[slot].Clone();    // FlyCard needs values, not the offer object it is about to recycle
            var cmd = new AcceptFreightCommand(P.Index, Board, slot, -1);
            // A refused command leaves the board and the fly state as they were.
            if (!W.Execute(cmd).Ok) return false;
            FlyFreight[slot] = card; id = cmd.FreightId;
        } else {
            Contract card = Offer(slot).Clone();   // the board refills the slot
            var cmd = new AcceptContractCommand(P.Index, Board, slot, -1);
            if (!W.Execute(cmd).Ok) return false;
            FlyCard[slot] = card; id = cmd.ContractId;
        }
        // The trial goes over to the taken contract's real id.
        if (doubled) OnTriedOfferAccepted(id);
        App.Audio.Play("SOUND/paptake.raw");
        Fly[slot] = 0f;
        App.Advisors.NoComments();
        return true;
    }

    static string Short(string city) {   // names of three words are cut to the first word
        if (city == null) return "";
        int spaces = 0;
        foreach (char c in city) if (c == ' ') spaces++;
        // Exactly three words, that is two spaces. Longer names stay whole.
        return spaces == 2 ? city.Substring(0, city.IndexOf(' ')) : city;
    }
    // the codes, then the two city names, all centred on the card
    protected void DrawCardText(Screen2D s, int x, int y, int w, int from, int to) {
        var f = App.Ui.Kit.SmallBlack;
        var fromCity = W.City(from); var toCity = W.City(to);
        int cx = x + w / 2;
        f.Draw(s, cx, y + 14, (fromCity?.ShortCode ?? "?") + "-" + (toCity?.ShortCode ?? "?"), TextAlign.Center);
        f.Draw(s, cx, y + 31, Clip(f, Short(fromCity?.Name), w - 4), TextAlign.Center);
        f.Draw(s, cx, y + 41, "-", TextAlign.Center);
        f.Draw(s, cx, y + 52, Clip(f, Short(toCity?.Name), w - 4), TextAlign.Center);
    }
    protected static string Clip(BitmapFont f, string t, int w) { if (t == null) return ""; while (t.Length > 1 && f.Measure(t) > w) t = t.Substring(0, t.Length - 1); return t; }
    protected void DrawCard(Screen2D s, int slot, int from, int to, Vector2Int target = default) {
        // One of three paper looks, chosen by slot.
        var tex = App.Ui.Kit.Std("ZETTEL0" + (slot % 3 + 1));
        var p = SlotPos[slot];
        if (Fly[slot] >= 0f) {
            // The card shrinks to 29% on its way to the hand.
            float t = Fly[slot]; float scale = Mathf.Lerp(1f, .29f, t);
            float px = Mathf.Lerp(p.x, target.x, t), py = Mathf.Lerp(p.y, target.y, t);
            s.DrawScaled(tex, new Rect(RX + px, py, tex.width * scale, tex.height * scale), new Rect(0, 0, tex.width, tex.height), Color.white, false);
        } else {
            s.Draw(tex, RX + p.x, p.y);
            DrawCardText(s, RX + p.x, p.y, tex.width, from, to);
        }
    }
    // the offer tip: a passenger offer as a short form, a freight offer with its rows and the planes able to fly it
    protected void DrawOrderTip(Screen2D s, int from, int to, int persons, int tons, int date, int last, long premium, long penalty, bool freight = false) {
        var bloc = Assets.Texture("gli/tipau.gli", "BLOC1");
        int x = RX + TipPos.x, y = TipPos.y;
        s.Draw(bloc, x, y);
        var f = App.Ui.Kit.SmallBlack;
        int lx = x + 28, rx = x + 222;
        int ly = y + 12;
        void Row(string label, string value) { f.Draw(s, lx, ly, label, TextAlign.Left); f.Draw(s, rx, ly, value, TextAlign.Right); ly += 12; }
        var fromCity = W.City(from); var toCity = W.City(to);
        if (!freight) {
            int cx = x + 32, cy = y + 20;
            void Line(int dy, string label, string value) { f.Draw(s, cx, cy + dy, label, TextAlign.Left); f.Draw(s, cx + 85, cy + dy, value, TextAlign.Left); }
            f.Draw(s, cx, y + 3, Std("Auft", 900), TextAlign.Left);
            string route = fromCity?.Name + " - " + toCity?.Name;
            // The long route falls back step by step to codes until it fits in 170 px.
            if (f.Measure(route) > 170) route = fromCity?.Name + " - " + toCity?.ShortCode;
            if (f.Measure(route) > 170) route = fromCity?.ShortCode + " - " + toCity?.ShortCode;
            f.Draw(s, cx, cy, route, TextAlign.Left);
            // Today is checked before the day range.
            string when = W.Clock.Date == last ? Std("Auft", 2002) : date == last ? Day(date) : Std("Schd", 3009) + " " + Day(last);
            Line(22, Std("Auft", 1003), when);
            Line(44, Std("Auft", 1007), UiKit.Unit(UiKit.UnitKm, W.Distance(from, to) / 1000));
            Line(55, Std("Auft", 1000), persons.ToString());
            Line(66, Std("Auft", 1002), UiKit.Money(penalty));
            Line(88, Std("Auft", 1001), UiKit.Money(premium));
            DrawRouteOnMap(s, x, y, fromCity, toCity);     // the red route between the two cities
            return;
        }
        f.Draw(s, lx, ly, Std("Auft", freight ? 902 : 900), TextAlign.Left); ly += 14;
        f.Draw(s, lx, ly, Clip(f, fromCity?.Name, 190), TextAlign.Left); ly += 11;
        f.Draw(s, lx, ly, Clip(f, "- " + toCity?.Name, 190), TextAlign.Left); ly += 16;
        if (freight) Row(Std("Auft", 1008), UiKit.Unit(UiKit.UnitT, tons)); else Row(Std("Auft", 1000), persons.ToString());
        Row(Std("Auft", 1003), DateRange(date, last));
        Row(Std("Auft", 1001), UiKit.Money(premium));
        Row(Std("Auft", 1002), UiKit.Money(penalty));
        Row(Std("Auft", 1007), UiKit.Unit(UiKit.UnitKm, W.Distance(from, to) / 1000));
        int i = 0, px = lx, py = ly + 4;
        foreach (var pl in P.Planes.Items) {
            if (W.Distance(from, to) > pl.Range * 1000 || W.FlightHours(from, to, pl.Speed) >= 24) continue;
            if (!freight && pl.MaxPassengers + pl.MaxPassengersFC < persons) continue;
            // The tenth able plane stops the loop. i already counts it, so the "none" icon isn't
            // drawn.
            if (i++ >= 9) break;                                                         // nine plane icons at most
            s.Draw(Assets.Texture("gli/tipau.gli", "PL_" + "BVRJ"[P.Index] + "00"), px, py);
            px += 20;
        }
        if (i == 0) s.Draw(Assets.Texture("gli/tipau.gli", "PL_SW00"), px, py);   // no plane can fly it
        DrawRouteOnMap(s, x, y, fromCity, toCity);
    }
    void DrawRouteOnMap(Screen2D s, int x, int y, City a, City b) {
        // Maps globe coordinates into the tip's map inset.
        Vector2 M(City c) => new Vector2(x + 42 + (c.GlobeX + 170) * 178f / 345f, y + 188 + c.GlobeY * 0.62f);
        if (a != null && b != null) {
            var fg = new Color32(200, 0, 0, 255);
            Vector2 p = M(a), q = M(b);
            // One pixel per step of length, so the line has no gaps.
            int steps = Mathf.Max(1, Mathf.CeilToInt((q - p).magnitude));
            for (int k = 0; k <= steps; k++) { Vector2 v = Vector2.Lerp(p, q, (float)k / steps); s.FillRect(new RectInt((int)v.x, (int)v.y, 1, 1), fg); }
            s.FillRect(new RectInt((int)p.x - 1, (int)p.y - 1, 3, 3), fg);
            s.FillRect(new RectInt((int)q.x - 1, (int)q.y - 1, 3, 3), fg);
        }
    }
    string DateRange(int date, int last) {
        int today = W.Clock.Date;
        string D(int d) { int n = d - today; if (n == 0) return Assets.StdText.Get("Auft", 2002); if (n == 1) return Assets.StdText.Get("Auft", 2001); return DialogText.Format(Assets.StdText.Get("Auft", 2000) ?? "%li", (long)n); }
        if (date == last) return D(date);
        // An offer already running shows only the days left until its last day.
        if (date <= today) return DialogText.Format(Assets.StdText.Get("Auft", 2010) ?? "%li", (long)(last - today));
        return DialogText.Format(Assets.StdText.Get("Auft", 2011) ?? "%li %li", (long)(date - today), (long)(last - today));
    }
}
}
