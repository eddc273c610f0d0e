/*
 * Draws and drives the airport hall of the local World. Each frame, Update advances a millisecond
 * ticker, handles warp, menus, the bottom bar, keys, mouse and stick, moves the camera with
 * FocusCamera on frames where the sim ticked, and sets ambient sound levels from what is near the
 * view. Draw paints, inside a clip of HallHeight rows, the horizon parallax, then the planes, then
 * buildings and persons merged by sort key, and after that the status bar, menus and advisors.
 * Input writes _edgeZone and _scrollFast, which the camera reads, while _manualScroll and _padCam
 * choose its mode. OnEnter must run first because it creates the world, hall and graphics that
 * Update and Draw need.
 */
using System;
using System.Collections.Generic;
using OpenAT.Formats;
using OpenAT.Sim;
using OpenAT.Sim.Core;
using OpenAT.Sim.Data;
using OpenAT.Sim.Hall;
using OpenAT.View.Boot;
using OpenAT.View.Render;
using OpenAT.View.Rooms.Framework;
using OpenAT.View.Rooms.Items;
using OpenAT.View.Rooms.Rivals;
using OpenAT.View.Screens;
using OpenAT.View.Tutorial;
using OpenAT.View.UI;
using OpenAT.View.UI.Menus;
using UnityEngine;
using Plane = OpenAT.Sim.Fleet.Plane;
using Mood = OpenAT.Sim.Hall.Mood;

namespace OpenAT.View.Airport
{
    /// <summary>The airport hall: the scrolling camera, the planes, the
    /// buildings and the persons, driven from the local World.</summary>
    [ScreenName("hall")]
    public sealed class AirportScreen : GameScreen, IStatusBarHost
    {
        /// <summary>
        /// Height in pixels of the hall view. Hall drawing is clipped to rows 0 to HallHeight - 1,
        /// and the rows below belong to the status bar.
        /// </summary>
        public const int HallHeight = 440;

        /// <summary>
        /// The session world, the hall state taken from it, and the graphics built for that hall.
        /// OnEnter sets all three, and OnExit disposes the graphics.
        /// </summary>
        private World _w;
        private HallState _h;
        private HallGraphics _g;
        /// <summary>
        /// The last five horizontal moves of the player person, oldest first, shifted by one on
        /// each FocusCamera call. Each entry starts at -1000, and RestoreCamera sets them all to
        /// zero.
        /// </summary>
        private readonly int[] _lastDeltas = { -1000, -1000, -1000, -1000, -1000 };
        /// <summary>
        /// Unscaled time of the last camera move. Within 0.5 s of it, FocusCamera keeps using the
        /// chase branch.
        /// </summary>
        private float _lastScrollTime = -10f;
        /// <summary>
        /// For each trigger index (Build.Par), the trigger serial last seen and the Ticker at which
        /// its one-shot animation started, or -1 while it rests on frame 0.
        /// </summary>
        private readonly Dictionary<int, (int Serial, long Start)> _triggerStarts =
            new Dictionary<int, (int Serial, long Start)>();
        private readonly StatusBar _bar = new StatusBar();

        // --- Camera ---

        /// <summary>Left edge of the view in hall coordinates.</summary>
        public int ViewX;

        /// <summary>Top edge of the view in hall coordinates.</summary>
        public int ViewY;

        /// <summary>
        /// Camera speed in pixels per FocusCamera call. For X, a new speed is held back through
        /// _lastCamSpeedX and only becomes _acceptedCamSpeedX once it repeats or is zero.
        /// </summary>
        private int _camSpeedX;
        private int _camSpeedY;
        private int _lastPlayerPos;
        private int _lastCamSpeedX;
        private int _acceptedCamSpeedX;
        /// <summary>
        /// Unscaled time of the last hall click, used with _lastClickPos to detect a double click.
        /// </summary>
        private float _lastClick = -10f;
        /// <summary>
        /// While true, the camera moves only by _manualSpeed (edge or key scrolling) and does not
        /// follow the player. The speed is ramped in steps of 2 and capped at -44..44.
        /// </summary>
        private bool _manualScroll;
        private int _manualSpeed;

        /// <summary>-1 near the left edge, 1 near the right, 0 middle.</summary>
        private int _edgeZone;
        /// <summary>
        /// Chooses the fast edge-scroll target of 44 rather than 14. HandleInput sets it from the
        /// held left button and the arrow keys.
        /// </summary>
        private bool _scrollFast;
        /// <summary>
        /// Set once the camera has been centred on entry, or when RestoreCamera has placed it, so
        /// Draw does not centre it again.
        /// </summary>
        private bool _centred;
        /// <summary>
        /// Real time in milliseconds since entering, advanced by dt in Update. Ticker derives the
        /// animation clock from it.
        /// </summary>
        private double _tickerMs;

        // position of the last click, for the double click
        private Vector2Int _lastClickPos;

        // tooltip hover
        private int _hoverRoom;
        /// <summary>
        /// Unscaled time at which the mouse moved onto the current _hoverRoom.
        /// </summary>
        private float _hoverSince;
        /// <summary>
        /// The player whose ReturnToHallCommand Update sends once unscaled time passes _returnAt,
        /// or -1 when none is pending.
        /// </summary>
        private int _pendingReturn = -1; private float _returnAt;
        /// <summary>
        /// Subscription to room requests, made only in standalone mode. OnExit disposes both this
        /// and the sound subscription.
        /// </summary>
        private IDisposable _roomSub;
        private Vector2Int _mouse;
        private IDisposable _soundSub;

        // --- Menus ---

        private MenuHost _menus;
        public MenuHost Menus => _menus;
        /// <summary>
        /// This screen never reports an open dialog.
        /// </summary>
        public bool IsDialogOpen => false;

        public int CanvasX => OX;

        private int W => Screen.Width;

        /// <summary>The camera limits.</summary>
        private int MinViewX => _h.LeftEnd;

        /// <summary>
        /// The right camera limit is the hall's right end plus 320 minus the view width, but never
        /// below LeftEnd. For example, LeftEnd 0, RightEnd 2000 and width 640 give 1680, and a view
        /// wider than the hall stays at LeftEnd.
        /// </summary>
        private int MaxViewX => Math.Max(_h.LeftEnd, _h.RightEnd + 320 - W);

        private int Local => _w.LocalPlayer;

        internal int ViewWidth => W;

        /// <summary>
        /// One ticker step per 32 ms of real time, truncated. For example, 1000 ms gives 31.
        /// </summary>
        private long Ticker => (long)(_tickerMs / 32.0);

        // --- Plane bitmaps ---

        private const string PlaneLib = "gli/glplanes.gli";
        /// <summary>
        /// Index layout: 0-3 are the runway planes per airline, 4 is the engine plate, 7 and 8 are
        /// extra parts, 9-11 the base nose, cabin and tail, and then five entries per airline
        /// starting at 9 + airline * 5.
        /// </summary>
        private static readonly string[] PlaneBms =
        {
            "999SB", "999SV", "999SR", "999SG",
            "FLUG07", "FLUG08", "FLUG09", "FLUG10", "FLUG11",
            // close-up planes per airline
            "FLUGB01", "FLUGB02", "FLUGB03", "FLUGB06", "FLUGB07",
            "FLUGV01", "FLUGV02", "FLUGV03", "FLUGV06", "FLUGV07",
            "FLUGR01", "FLUGR02", "FLUGR03", "FLUGR06", "FLUGR07",
            "FLUGG01", "FLUGG02", "FLUGG03", "FLUGG06", "FLUGG07",
        };

        /// <summary>
        /// The asset set whose textures PlaneSprites holds. Both are static, so every instance of
        /// the screen shares the cache.
        /// </summary>
        private static GameAssets _planeAssets;

        private static readonly Dictionary<string, HallSprite> PlaneSprites =
            new Dictionary<string, HallSprite>();

        /// <summary>
        /// Loads a plane bitmap once and caches it under "o|" or "k|" plus the name, so the opaque
        /// and keyed textures of one bitmap stay separate. A missing bitmap is cached as null, so
        /// it is not looked up again.
        /// </summary>
        private HallSprite PlaneBm(int index, bool opaque = false)
        {
            // The cache belongs to one asset set; when Assets changes, the old textures are
            // dropped before any lookup.
            if (!ReferenceEquals(_planeAssets, Assets))
            {
                PlaneSprites.Clear();
                _planeAssets = Assets;
            }

            string name = PlaneBms[index];
            string key = (opaque ? "o|" : "k|") + name;
            if (PlaneSprites.TryGetValue(key, out HallSprite s))
                return s;
            Bitmap16 b = Assets.Bitmap(PlaneLib, name);
            s = b == null ? null : new HallSprite
            {
                Tex = GameAssets.ToTexture(b, "plane " + name, !opaque),
                W = b.Width, H = b.Height,
            };
            PlaneSprites[key] = s;
            return s;
        }

        /// <summary>
        /// True when the command line holds -openat-debugflow; it only turns on extra log lines for
        /// clicks.
        /// </summary>
        private static readonly bool DebugFlow =
            Array.IndexOf(Environment.GetCommandLineArgs(), "-openat-debugflow") >= 0;

        /// <summary>
        /// Makes the debug camera position from DebugFlights apply on the first draw only.
        /// </summary>
        private bool _debugCameraDone;

        /// <summary>Tooltip for a flight display index.</summary>
        private string FlightDisplayTooltip(int index)
        {
            // Prefers the richer tooltip when the flight source offers IHallFlightTooltips, and
            // otherwise falls back to the plain display text. The result is null when the hall has
            // no flights.
            return _h.Flights is IHallFlightTooltips tooltips
                ? tooltips.FlightDisplayTooltip(index)
                : _h.Flights?.FlightDisplayText(index);
        }

        /// <summary>
        /// Draws in two passes: first the planes on the field (Ort -1 or -2), then the planes at
        /// the gates, so gate planes cover field planes. Planes with Ort 0 are skipped, as are
        /// planes whose airline is not 0-3 or whose plane id no longer resolves.
        /// </summary>
        private void DrawPlanes(Screen2D s)
        {
            DebugFlights.HallShown(App);
            if (!_debugCameraDone)
            {
                _debugCameraDone = true;
                // The debug X position also switches on manual scrolling, so the camera stays
                // where it was put instead of following the player.
                if (DebugFlights.CameraX is int debugX)
                {
                    ViewX = debugX;
                    ClampView();
                    _manualScroll = true;
                }
            }

            IReadOnlyList<HallPlane> planes = _h.Planes;
            for (int pass = 0; pass < 2; pass++)
            {
                foreach (HallPlane p in planes)
                {
                    if (p.Ort == 0)
                        continue;
                    // Field planes are placed with half the scroll (ViewX / 2), which makes them
                    // move slower than the hall as a far layer. The X is their centre and Y + 14
                    // their bottom.
                    bool landing = p.Ort == -1 || p.Ort == -2;
                    if (landing != (pass == 0))
                        continue;
                    // The unsigned cast also rejects negative airline numbers.
                    Plane pl = (uint)p.Airline < 4
                        ? _w.Players[p.Airline].Planes.Find(p.PlaneId)
                        : null;
                    if (pl == null)
                        continue;
                    // A designed plane (TypeId -1 with a design) is drawn from its parts. Any
                    // other plane gets seats / 60 cabin pieces, so 130 seats give 2 cabins.
                    if (landing)
                        DrawRunwayPlane(s, p.Airline, p.Pos.X - ViewX / 2,
                            p.Pos.Y + 14);
                    else if (pl.TypeId == -1 && pl.Design != null)
                        DrawDesignedPlane(s, pl.Design, p.Pos.X - ViewX,
                            p.Pos.Y - (ViewY - 5));
                    else
                        DrawCloseUpPlane(s, p.Airline, pl.Seats / 60,
                            p.Pos.X - ViewX, p.Pos.Y - (ViewY - 5));
                }
            }
        }

        /// <summary>The airline logos on the gate buildings —
        /// bricks 520 and 522.</summary>
        private void DrawGateLogos(Screen2D s, int brickId, int owner,
            int x, int y)
        {
            // Only owners 0-3 have logos; the unsigned compare also drops -1, meaning no owner.
            if ((uint)owner >= 4)
                return;
            // Brick 520 gets the TLOGO sprite twice, at x + 20 and x + 134. Brick 522 gets one
            // SLOGO at x + 17, y + 76.
            if (brickId == 520 && _g.Std("TLOGO" + owner) is HallSprite a)
            {
                DrawSprite(s, a, x + 20, y + 5);
                DrawSprite(s, a, x + 134, y + 5);
            }
            else if (brickId == 522 && _g.Std("SLOGO" + owner) is HallSprite b)
                DrawSprite(s, b, x + 17, y + 76);
        }

        /// <summary>The runway plane: bitmap 0-3 by airline, x is the centre,
        /// y the bottom.</summary>
        private void DrawRunwayPlane(Screen2D s, int owner, int x, int y)
        {
            // owner & 3 keeps the index within the four runway bitmaps.
            HallSprite bm = PlaneBm(owner & 3);
            if (bm != null)
                DrawSprite(s, bm, x - bm.W / 2, y - bm.H);
        }

        /// <summary>A designed plane: the design's own part sprites
        /// (P2D_*), unscaled, at their 2D offsets.</summary>
        private void DrawDesignedPlane(Screen2D s, PlaneDesign d, int x, int y)
        {
            // Skipped only when its origin is more than 2000 px off either side, because part
            // offsets can reach far from the origin.
            if (x + 2000 < 0 || x - 2000 > s.Width)
                return;
            foreach (DesignPart part in d.Parts)
            {
                if (_g.Std("P2D_" + part.ShortName) is HallSprite bm)
                    DrawSprite(s, bm, x + part.Pos2dX, y + part.Pos2dY);
            }
        }

        /// <summary>The close-up aircraft standing at the gate, built from
        /// a nose, the cabin pieces (cabins = seats / 60) and a tail.</summary>
        private void DrawCloseUpPlane(Screen2D s, int owner, int cabins,
            int x, int y)
        {
            // The first entry of this airline's five-bitmap set. For example, owner 2 gives 19,
            // the first FLUGR bitmap. For owner 0 it equals baseNose, so the colour overlays below
            // are skipped for that owner.
            int airline = 9 + (owner & 3) * 5;

            const int baseNose = 9;
            const int baseCabin = 10;
            const int baseTail = 11;
            const int enginePlate = 4;

            HallSprite nose = PlaneBm(baseNose);
            HallSprite cabinPiece = PlaneBm(baseCabin, true);
            HallSprite tailPiece = PlaneBm(baseTail);
            HallSprite plate = PlaneBm(enginePlate);
            HallSprite noseColour = PlaneBm(airline);
            HallSprite cabinColour = PlaneBm(airline + 1, true);
            HallSprite tailColour = PlaneBm(airline + 2);
            HallSprite h4 = PlaneBm(8);
            HallSprite hs = PlaneBm(7);
            // Without any of the six body sprites the plane is not drawn at all. The plate, h4 and
            // hs sprites are optional.
            if (nose == null || cabinPiece == null || tailPiece == null
                || noseColour == null || cabinColour == null || tailColour == null)
                return;
            if (x + 2000 < 0 || x - 2000 > s.Width)
                return;

            // Starts at minus half the total width so the plane is centred on x. Widths come from
            // the colour sprites: nose 40, tail 50 and two cabins of 30 give -(40 + 50 + 60) / 2 =
            // -75.
            int ix = -(noseColour.W + tailColour.W + cabinColour.W * cabins) / 2;
            DrawSprite(s, nose, x + ix, y - nose.H);
            if (owner != 0)
                DrawSprite(s, noseColour, x + ix, y - nose.H);
            ix += noseColour.W;
            for (int i = 0; i < cabins; i++)
            {
                DrawSprite(s, cabinPiece, x + ix, y - cabinPiece.H);
                if (owner != 0)
                    DrawSprite(s, cabinColour, x + ix, y - cabinPiece.H);
                ix += cabinColour.W;
            }

            // Only the plate's width is used here, as an offset for the two extra parts.
            int wx = plate != null ? plate.W : 0;
            if (h4 != null)
                DrawSprite(s, h4, x - wx / 2 + 28, y - 20 - 42 - 57);
            // The tail is drawn 19 px lower than a plain bottom alignment at y.
            DrawSprite(s, tailPiece, x + ix, y - tailPiece.H + 19);
            if (owner != 0)
                DrawSprite(s, tailColour, x + ix, y - tailPiece.H + 19);
            if (hs != null)
                DrawSprite(s, hs, x - wx / 2, y - 20 - 8 - 19);
        }

        /// <summary>
        /// Creates the menu host and hall session, preloads the graphics and subscribes to events.
        /// When no hall exists, it returns early and leaves _g and the subscriptions unset, and
        /// Update and Draw then do nothing hall-related.
        /// </summary>
        public override void OnEnter()
        {
            Shown = this;
            // With no room locations, the global ambient volume is set to 100.
            if (App.Rooms.Locations.Count == 0)
                App.Audio.SetGlobalAmbientVolume(100);
            _menus = new MenuHost(App, () => OX);
            _w = HallBoot.EnsureHallSession(App);
            _h = _w?.Hall;
            if (_h == null) return;
            _g = new HallGraphics(Assets, _h.Data, _w.Clock.Season);
            var sw = System.Diagnostics.Stopwatch.StartNew();
            _g.Preload(_h.Layout, _h.TodayInGame);
            Debug.Log($"OpenAT hall: graphics preloaded in {sw.ElapsedMilliseconds} ms");
            _soundSub = _w.Events.Subscribe<HallSound>(OnSound);
            // In standalone mode the screen answers room requests itself. The local player is
            // returned 1.5 s later through _pendingReturn in Update, and any other player is
            // returned at once.
            if (HallBoot.Standalone)
                _roomSub = _w.Events.Subscribe<RoomRequested>(e =>
                {
                    Debug.Log("OpenAT hall: " + e);
                    if (e.Player == Local) { _pendingReturn = e.Player; _returnAt = Time.unscaledTime + 1.5f; }
                    else _w.Execute(new ReturnToHallCommand(e.Player));
                });
            CenterCameraOnPlayer();
        }

        /// <summary>
        /// Shown and the ambience are only reset if this instance is still the shown hall, so a
        /// newer hall screen keeps its state. Warp is switched off, since it only makes sense in
        /// the hall.
        /// </summary>
        public override void OnExit()
        {
            _soundSub?.Dispose();
            _roomSub?.Dispose();
            if (ReferenceEquals(Shown, this))
            {
                Shown = null;
                // Leaving the hall switches the ambience off.
                App.Audio.StopAmbience();
            }
            if (App.Session != null)
                App.Session.Driver.Warp = false;
            _g?.Dispose();
        }

        /// <summary>
        /// Plays a hall sound only while the local player is in the hall and the sound lies within
        /// 400 px of the view centre. For example, ViewX 1000 and width 640 give a centre of 1320,
        /// so a sound at 1700 plays and one at 1750 does not.
        /// </summary>
        private void OnSound(HallSound e)
        {
            if (!_h.Players[Local].InHall) return;        // the player is in a room
            // only within 400 px of the view centre
            if (Math.Abs(ViewX + W / 2 - e.X) < 400)
                App.Audio.Play("SOUND/" + e.File, 0.6f);
        }

        // --- Frame loop ---

        public override void Update(InputState input, float dt)
        {
            // Without a hall there is nothing to update.
            if (_h == null) return;
            // The world may replace its hall object; the screen switches to the new one and stops
            // if there is none.
            if (!ReferenceEquals(_w.Hall, _h))
            {
                _h = _w.Hall;
                if (_h == null) return;
            }

            // The animation ticker runs on real frame time, independent of game speed.
            _tickerMs += dt * 1000.0;
            Person me = _h.PlayerPerson(Local);
            UpdateWarp(input, me);

            // Sends the delayed return once its time has passed, then clears it.
            if (_pendingReturn >= 0 && Time.unscaledTime > _returnAt)
            {
                _w.Execute(new ReturnToHallCommand(_pendingReturn));
                _pendingReturn = -1;
            }

            // The advisors see the input before the hall handles it.
            App.Advisors.Update(dt, OX, input, !_menus.IsOpen);
            // Here onHall is true when the mouse is at or below HallHeight, that is, over the
            // bottom bar.
            _menus.Animate(dt);
            bool onHall = input.Mouse.y >= HallHeight;
            // While a menu is open the hall gets nothing else but the
            // bottom bar.
            if (_menus.IsOpen)
            {
                if (onHall)
                    _bar.Update(this, input);
                _menus.Update(input, dt);
                _edgeZone = 0;
            }
            else if (_bar.Update(this, input) || HandleKeys(input))
            { _edgeZone = 0; _hoverRoom = 0; }
            else
                HandleInput(input, me);

            // The left stick walks, except with a menu or fast travel open.
            StickWalk(!_menus.IsOpen && !App.Ui.FastTravel.IsOpen);

            UpdateCursor(input, me);
            // The camera moves once per frame in which the session ran at least one tick. With no
            // session, or a paused one, it stays still.
            int ticks = App.Session?.TicksThisFrame ?? 0;
            if (ticks > 0 && me != null)
                FocusCamera(me.ScreenPos);

            // The ambience follows what is near the view: the persons, the planes at the gates
            // and those on the field (drawn at half the scroll); a plane 800 px away is silent.
            int people = 0, gates = 0, field = 0, mid = ViewX + W / 2;
            // Persons within one view width of the centre count, and the person level is 5 per
            // person.
            foreach (Person p in _h.Persons)
                if (Math.Abs(p.ScreenPos.X - mid) < W) people++;
            // Level is 100 minus distance / 8, so a plane 400 px away gives 50 and one 800 px away
            // gives 0. Field planes are measured at half scroll, the same way DrawPlanes places
            // them.
            foreach (HallPlane p in _h.Planes)
                if (p.Ort == -1 || p.Ort == -2) field = Math.Max(field, 100 - Math.Abs(p.Pos.X - ViewX / 2 - W / 2) / 8);
                else gates = Math.Max(gates, 100 - Math.Abs(p.Pos.X - mid) / 8);
            App.Audio.SetAmbientLevel(GameAudio.AmbientPeople, people * 5);
            App.Audio.SetAmbientLevel(GameAudio.AmbientJetOutside, gates);
            App.Audio.SetAmbientLevel(GameAudio.AmbientJetField, field);

            if (MotionProbe.Active)
                MotionProbe.Frame(me, ViewX, ticks);
        }

        // --- Input ---

        private void HandleInput(InputState input, Person me)
        {
            // Reads the mouse for hover, edge scroll and clicks on the hall area, which is the
            // mouse inside the view above HallHeight.
            Vector2Int m = input.Mouse;
            _mouse = m;
            bool onHall = m.y >= 0 && m.y < HallHeight && m.x >= 0 && m.x < W;
            // Pad targets are published every frame in which the hall handles input.
            AddPadTargets();
            _edgeZone = 0;
            if (onHall)
            {
                // The edge zone is 10 px wide and only applies when the camera can still move that
                // way. The arrow keys then override the mouse, and a stick walk cancels both.
                if (m.x <= 10 && ViewX > MinViewX) _edgeZone = -1;
                if (m.x >= W - 10 && ViewX < MaxViewX) _edgeZone = 1;
            }
            if (input.Left && ViewX > MinViewX) _edgeZone = -1;
            if (input.Right && ViewX < MaxViewX) _edgeZone = 1;
            if (App.Ui.Pad.Walk != Vector2.zero) _edgeZone = 0;
            // A held left button or an arrow key picks the fast scroll speed.
            _scrollFast = input.LeftHeld || input.Left || input.Right;

            // The hover point and the marked area are in hall coordinates. Area 254 counts as no
            // room.
            _h.Hover = onHall ? new Pt(m.x + ViewX, m.y + ViewY) : null;
            int room = onHall ? _h.MarkedArea(new Pt(m.x + ViewX, m.y + ViewY)) : 0;
            if (room == 254) room = 0;   // railing of the mezzanine
            // The hover start time is reset whenever the room under the mouse changes.
            if (room != _hoverRoom)
            {
                _hoverRoom = room;
                _hoverSince = Time.unscaledTime;
            }

            // A right click returns the camera to following. If the player is more than a view
            // width from the view centre, the camera jumps straight to them.
            if (input.RightDown && onHall)
            {
                _manualScroll = false;
                _manualSpeed = 0;
                if (me != null && Math.Abs(me.ScreenPos.X - ViewX - W / 2) > W)
                    CenterCameraOnPlayer();
            }

            // A left click walks only when nothing else consumed it, the mouse is inside the hall,
            // it is not in an edge zone, and a player person exists.
            if (input.LeftDown && !input.Consumed && onHall && _edgeZone == 0
                && me != null)
            {
                // A double click is a second click within 0.4 s and less than 8 px from the first
                // (squared distance below 64).
                bool dbl = Time.unscaledTime - _lastClick < 0.4f
                           && (m - _lastClickPos).sqrMagnitude < 64;
                _lastClick = Time.unscaledTime;
                _lastClickPos = m;
                // A click ends the pad follow camera unless the stick is walking at that moment.
                if (!_stickOn)
                    _padCam = false;
                // Following resumes only if the player is on screen, with a 5 px margin. Otherwise
                // a scrolled camera stays put.
                if (me.Position.X - ViewX > -5 && me.Position.X - ViewX < W + 5)
                    _manualScroll = false;

                var t = new Pt(m.x + ViewX, m.y + ViewY);
                if (App.Session != null)
                    App.Session.Driver.Warp = false;
                // Clicks are first tested against each other player in the hall. The box is 14 px
                // either side of the drawn foot point and 60 px above it, with the same -7/+1
                // offsets as DrawPerson. Only when WalkToPlayerCommand fails does the click become
                // a plain walk.
                for (int other = 0; other < 4; other++)
                {
                    if (other == Local)
                        continue;
                    Person op = _h.PlayerPerson(other);
                    if (op == null || !_h.Players[other].InHall)
                        continue;
                    int px = op.ScreenPos.X - 7;
                    int py = op.ScreenPos.Y + 1;
                    if (t.X >= px - 14 && t.X <= px + 14 && t.Y >= py - 60 && t.Y <= py)
                    {
                        CommandResult target = _w.Execute(
                            new WalkToPlayerCommand(Local, other));
                        if (DebugFlow)
                            Debug.Log("OpenAT hall: walk to player " + other + ": " + target);
                        if (target.Ok)
                            return;
                    }
                }
                CommandResult result = _w.Execute(new WalkToClickCommand(Local, t, dbl));
                if (result.Ok && dbl)
                    App.Audio.Click();
                if (!result.Ok && DebugFlow)
                    Debug.Log("OpenAT hall: click ignored at " + _w.Clock.ClockText
                        + ": " + result);
            }
        }

        /// <summary>Publishes the walkable areas on screen as pad
        /// targets.</summary>
        private void AddPadTargets()
        {
            // Each marked area except 0 and 254 becomes a rectangle in view coordinates. The
            // corners are inclusive, so P1.X 100 and P2.X 143 give a width of 44. Areas fully off
            // the hall view are skipped.
            foreach (AreaMarker a in _h.Layout.Areas)
            {
                if (a.Par == 0 || a.Par == 254) continue;   // no-walk, railing
                var r = new RectInt(a.P1.X - ViewX, a.P1.Y - ViewY,
                    a.P2.X - a.P1.X + 1, a.P2.Y - a.P1.Y + 1);
                if (r.xMax <= 0 || r.x >= W || r.yMax <= 0 || r.y >= HallHeight)
                    continue;
                App.Ui.Targets.Add(r);
            }
        }

        /// <summary>True while the stick is walking the player.</summary>
        private bool _stickOn;

        /// <summary>The camera follows a stick walk only when the
        /// PadFollowCamera option is on.</summary>
        private bool _padCam;

        /// <summary>
        /// Turns the stick into a walk command. The length scales the magnitude to 0-1000, and an
        /// axis counts only if its part exceeds 0.38 of the magnitude, which gives eight
        /// directions. For example, (0.9, 0.3) has magnitude 0.949 and threshold 0.36, so it walks
        /// right only.
        /// </summary>
        private void StickWalk(bool allowed)
        {
            Vector2 walk = allowed ? App.Ui.Pad.Walk : Vector2.zero;
            float mag = walk.magnitude;
            int len = Mathf.Clamp(Mathf.RoundToInt(mag * 1000f), 0, 1000);
            // A released stick sends a single stop command, and only if a stick walk was running.
            if (len == 0)
            {
                if (_stickOn)
                    _w.Execute(new StickWalkCommand(Local, 0, 0, 0));   // stop
                _stickOn = false;
                return;
            }
            int dx = Mathf.Abs(walk.x) > 0.38f * mag ? Math.Sign(walk.x) : 0;
            int dy = Mathf.Abs(walk.y) > 0.38f * mag ? Math.Sign(walk.y) : 0;
            // If the world rejects the walk, _stickOn and the camera flags keep their previous
            // values.
            if (!_w.Execute(new StickWalkCommand(Local, dx, dy, len)).Ok)
                return;
            _stickOn = true;
            _manualScroll = false;                // drop the edge scrolling
            _padCam = _w.Options.PadFollowCamera; // follow the player
            if (App.Session != null)
                App.Session.Driver.Warp = false;   // a stick walk is a walk, not a warp
        }

        /// <summary>Uses an item from the given slot.</summary>
        public void UseItem(int slot, int item)
        {
            // Delegates to ItemUseView with this screen as the host.
            ItemUseView.Use(this, slot, item, 1, -1);
        }

        /// <summary>
        /// Returns true when a key was consumed. Option keys come first, then speed keys, then Tab,
        /// then the room hotkeys.
        /// </summary>
        private bool HandleKeys(InputState input)
        {
            if (RoomHotkeys.HandleOptionKeys(App, input, _menus.IsOpen))
                return true;
            GameSession s = App.Session;
            if (s == null)
                return false;
            foreach (char c in input.Typed)
            {
                // GameSpeed cycles through 0-3. '-' adds 3 modulo 4, so from 0 it goes to 3 and
                // from 2 to 1.
                if (c == '+')
                    s.Local.GameSpeed = (s.Local.GameSpeed + 1) % 4;
                else if (c == '-')
                    s.Local.GameSpeed = (s.Local.GameSpeed + 3) % 4;
            }
            // Tab opens the call-it-a-day request at (320, 220) when global keys are allowed.
            if (input.Tab && RoomHotkeys.GlobalKeysAllowed(App, _w, _menus.IsOpen))
            {
                _menus.Open(RequestMenu.Create(RequestMenu.CallItADay,
                    null,
                    () => GameFlow.CallItADay(App),
                    null), new Vector2Int(320, 220));
                return true;
            }
            return RoomHotkeys.Handle(App, input, _menus.IsOpen);
        }

        private void UpdateCursor(InputState input, Person me)
        {
            // The cursor is left alone while a menu is open or the mouse is over the bar.
            if (_menus.IsOpen || input.Mouse.y >= HallHeight) return;
            GameUi ui = App.Ui;
            // The edge arrows show only when the mouse itself is within 10 px of the edge, not
            // when the zone came from the keys.
            if (_edgeZone < 0 && input.Mouse.x <= 10) { ui.Cursor = CursorLook.Left; return; }
            if (_edgeZone > 0 && input.Mouse.x >= W - 10) { ui.Cursor = CursorLook.Right; return; }
            // Over a room, the cursor turns hot and the tooltip is shown, and the walk arrows are
            // not checked.
            if (_hoverRoom != 0) ui.Cursor = CursorLook.Hot;
            if (_hoverRoom != 0)
            {
                string t = TooltipText(_hoverRoom);
                if (!string.IsNullOrEmpty(t)) ui.Tooltip.Set(t);
                return;
            }
            // While the player is walking (Dir not 8, the same test UpdateWarp uses), an
            // off-screen player is shown by a walk arrow. The thresholds are 40 px past the left
            // edge and 10 px past the right.
            if (me != null && me.Dir != 8 && _h.Players[Local].InHall)
            {
                int off = me.ScreenPos.X - ViewX;
                if (off < -40) { ui.Cursor = CursorLook.WalkLeft; return; }
                if (off > W + 10) { ui.Cursor = CursorLook.WalkRight; return; }
            }
        }

        // --- Camera ---

        private void UpdateWarp(InputState input, Person me)
        {
            // Needs both a session driver and a player person.
            SimDriver d = App.Session?.Driver;
            if (d == null || me == null) return;
            HallPlayer hp = _h.Players[Local];
            // Space cancels a running tutorial; otherwise it warps the
            // walking player to the destination.
            if (input.Space && !_menus.IsOpen && TutorialView.Active)
            {
                TutorialView.Cancel(App);
                return;
            }
            // Space starts the warp only while the player is in the hall and walking.
            if (input.Space && hp.InHall && me.Dir != 8)
                d.Warp = true;
            // The warp ends when the player leaves the hall, or stands (Dir 8) with PrimaryTarget
            // equal to TertiaryTarget. The camera then jumps to the player, since it did not
            // follow the warp.
            if (d.Warp && (!hp.InHall ||
                (me.Dir == 8 && hp.PrimaryTarget == hp.TertiaryTarget)))
            {
                d.Warp = false;
                CenterCameraOnPlayer();
            }
        }

        /// <summary>The camera speed for a distance: the rounded square
        /// root of half the distance, signed.</summary>
        private static int Inertia(int a, int b)
        {
            // For distance d the result is sqrt((d + 1) / 2 + 0.5), truncated. So d = 100 gives
            // sqrt(51) = 7, and d = 1 gives 1; any nonzero distance gives at least 1.
            if (a > b) return (int)Math.Sqrt((a - b + 1) / 2.0 + 0.5);
            if (a < b) return -(int)Math.Sqrt((b - a + 1) / 2.0 + 0.5);
            return 0;
        }

        private void ClampView()
        {
            if (ViewX < MinViewX) ViewX = MinViewX;
            if (ViewX > MaxViewX) ViewX = MaxViewX;
        }

        /// <summary>Restores the exact camera of a saved game, so the hall
        /// does not jump back to the player on load.</summary>
        public void RestoreCamera(int x, int y)
        {
            // Manual scroll keeps the camera where it was saved, and _centred stops Draw from
            // recentring it. Speeds and deltas are zeroed and the player position recorded, so the
            // first FocusCamera delta is a real move.
            ViewX = x;
            ViewY = y;
            _centred = true;
            _manualScroll = true;
            _manualSpeed = _camSpeedX = _camSpeedY =
                _lastCamSpeedX = _acceptedCamSpeedX = 0;
            Person me = _h?.PlayerPerson(Local);
            if (me != null)
                _lastPlayerPos = me.ScreenPos.X;
            for (int k = 0; k < _lastDeltas.Length; k++)
                _lastDeltas[k] = 0;
        }

        /// <summary>Centres X on the local player clamped to the ends; near
        /// the top the view moves up.</summary>
        public void CenterCameraOnPlayer()
        {
            // X is clamped to the ends. Y is only raised to -10 when the player is above Y 155,
            // and FocusCamera later eases it back.
            Person me = _h?.PlayerPerson(Local);
            if (me == null) return;
            ViewX = me.ScreenPos.X - W / 2;
            ClampView();
            if (me.ScreenPos.Y < 155)
                ViewY = -10;
        }

        /// <summary>
        /// Called once per frame in which the sim ticked. It updates the move average, then either
        /// scrolls manually, follows by stick, chases with inertia, or slowly centres a standing
        /// player. After that it adjusts and clamps Y and clamps X.
        /// </summary>
        private void FocusCamera(Pt pos)
        {
            int center = W / 2;
            // During a warp all X speeds are zeroed, so the camera carries no momentum into it.
            if (App.Session != null && App.Session.Driver.Warp)
                _camSpeedX = _camSpeedY = _lastCamSpeedX = _acceptedCamSpeedX = 0;

            // The average of the last five player moves; an irregular
            // series counts as no move.
            Array.Copy(_lastDeltas, 1, _lastDeltas, 0, 4);
            _lastDeltas[4] = pos.X - _lastPlayerPos;
            // Each new delta is compared with the mean so far. Deltas 4, 4, 5, 4, 4 pass and give
            // 21 / 5 = 4, while 4, 4, 20 fails at the third step, since |8 / 2 - 20| = 16 > 8, and
            // gives 0.
            int avg = _lastDeltas[0];
            for (int i = 1; i < 5; i++)
            {
                if (Math.Abs(avg / i - _lastDeltas[i]) > 8) { avg = 0; break; }
                avg += _lastDeltas[i];
            }
            avg /= 5;
            _lastPlayerPos = pos.X;
            // In an edge zone, the manual speed ramps by 2 per call toward ±44 when fast or ±14
            // when slow, and the follow speeds are dropped.
            if (_edgeZone != 0)
            {
                _camSpeedX = _camSpeedY = 0;
                int targetSpeed = _scrollFast ? 44 : 14;
                if (_edgeZone < 0)
                {
                    if (_manualSpeed > -targetSpeed) _manualSpeed -= 2;
                    if (_manualSpeed < -44) _manualSpeed = -44;
                }
                else
                {
                    if (_manualSpeed < targetSpeed) _manualSpeed += 2;
                    if (_manualSpeed > 44) _manualSpeed = 44;
                }
                _manualScroll = true;
                _padCam = false;       // edge scrolling takes the camera over
            }
            // The speed decays by 4 toward 0 without an edge zone, or in slow mode above 8. So a
            // slow scroll from 0 climbs 2, 4, 6, 8 and then alternates 6 and 8, since each step to
            // 10 is cut back by 4.
            if (_edgeZone == 0 || (!_scrollFast && Math.Abs(_manualSpeed) > 8))
            {
                if (_manualSpeed > 0) _manualSpeed = Math.Max(0, _manualSpeed - 4);
                if (_manualSpeed < 0) _manualSpeed = Math.Min(0, _manualSpeed + 4);
            }

            if (_manualScroll)
            {
                ViewX += _manualSpeed;
                ClampView();
            }
            else
            {
                _manualSpeed = 0;

                // The target centres the player and is clamped to the ends. origX keeps the
                // unclamped value so the code can tell whether clamping happened. The Y target is
                // the player's Y minus 160, limited to -10..0.
                int x = pos.X - center;
                int origX = x;
                if (x < MinViewX) x = MinViewX;
                if (x > MaxViewX) x = MaxViewX;
                int y = pos.Y - 160;
                if (y < -10) y = -10;
                if (y > 0) y = 0;

                float now = Time.unscaledTime;
                if (_padCam)
                {
                    // Stick walk with the follow option: the camera chases the
                    // player directly, aiming ahead by the last move.
                    int avgAim = x == origX ? _lastDeltas[4] : 0;
                    int diff = x - ViewX;
                    int delta = (int)Math.Round(diff * 0.35 + avgAim * 0.65);
                    if (Math.Abs(diff) <= 2) delta = diff;
                    ViewX += delta;
                    _camSpeedX = _lastCamSpeedX = _acceptedCamSpeedX = 0;
                    if (delta != 0)
                        _lastScrollTime = now;
                    // Release once the stick is off and the target is reached.
                    if ((!_stickOn && ViewX == x) || !_w.Options.PadFollowCamera)
                        _padCam = false;       // arrived / option off: normal camera
                }
                else if (Math.Abs(origX - ViewX) > center * 2 / 3 || _camSpeedX != 0
                         || now - _lastScrollTime < 0.5f)
                {
                    // Chase with inertia plus the player's own speed.
                    int newX = Inertia(x, x + (ViewX - x) * 2) + avg;
                    if (newX > _camSpeedX) _camSpeedX++;
                    if (newX < _camSpeedX) _camSpeedX--;
                    if (newX * _camSpeedX < 0 || Math.Abs(avg - _camSpeedX) > 4)
                    {
                        if (newX > _camSpeedX) _camSpeedX++;
                        if (newX < _camSpeedX) _camSpeedX--;
                    }
                    // A changed speed takes effect only when the same value comes up on a later
                    // call, or when it is zero. Otherwise the call reverts to the accepted speed
                    // and remembers the new one.
                    if (_acceptedCamSpeedX != _camSpeedX)
                    {
                        if (_lastCamSpeedX == _camSpeedX || _camSpeedX == 0)
                            _acceptedCamSpeedX = _camSpeedX;
                        else
                        {
                            _lastCamSpeedX = _camSpeedX;
                            _camSpeedX = _acceptedCamSpeedX;
                        }
                    }
                }
                // A player who stands still for a while gets slowly
                // centred.
                else if (_h.Players[Local].DidntMove > 100)
                {
                    int newX = Inertia(x, ViewX);
                    if (newX > _camSpeedX) _camSpeedX++;
                    if (newX < _camSpeedX) _camSpeedX--;
                }
                // Y speeds up by 1 when the target speed is more than 3 ahead or below 4, and
                // never exceeds the target speed, so the camera does not overshoot vertically.
                int newY = Inertia(y, ViewY);
                if (newY > 0)
                {
                    if (newY > _camSpeedY + 3 || newY > _camSpeedY && newY < 4) _camSpeedY++;
                    if (newY < _camSpeedY) _camSpeedY = newY;
                }
                else if (newY < 0)
                {
                    if (newY < _camSpeedY - 3 || newY < _camSpeedY && newY > -4) _camSpeedY--;
                    if (newY > _camSpeedY) _camSpeedY = newY;
                }
                else
                    _camSpeedY = newY;
                // settled on the target while the player stands: stop dead
                // instead of creeping one pixel at a time
                if (_lastDeltas[4] == 0 && Math.Abs(_camSpeedX) <= 2
                    && ((ViewX + _camSpeedX - x) * (ViewX - x)) <= 0)
                    _camSpeedX = 0;
                if (_camSpeedX != 0)
                    _lastScrollTime = now;
                ViewX += _camSpeedX;
                ViewY += _camSpeedY;
                // Only the left limit is applied here; the full clamp follows at the end.
                if (ViewX < MinViewX)
                    ViewX = MinViewX;
                _acceptedCamSpeedX = _camSpeedX;
            }

            // Y: move back down towards the right end and clamp.
            if (ViewY < 0 && ViewX > (_h.LeftEnd + _h.RightEnd * 4) / 5)
                ViewY++;
            if (ViewX > _h.RightEnd - 800)
                ViewY = 0;
            if (ViewY < -10) ViewY = -10;
            if (ViewY > 0) ViewY = 0;
            ClampView();
        }

        // --- Drawing ---

        public override void Draw(Screen2D s)
        {
            // Without a hall, only a dark background over 480 rows is drawn.
            if (_h == null)
            {
                s.FillRect(new RectInt(0, 0, s.Width, 480), new Color32(20, 20, 30, 255));
                return;
            }
            // Centres the camera on the first draw at which the player person exists, unless
            // RestoreCamera already placed it.
            if (!_centred && _h.PlayerPerson(Local) != null)
            {
                CenterCameraOnPlayer();     // the default centre on entry
                _centred = true;
            }
            // The layers are drawn back to front inside the hall clip. The bar, menus and advisors
            // come after the clip, so they can cover the bottom rows.
            s.FillRect(new RectInt(0, 0, s.Width, HallHeight), new Color32(0, 0, 0, 255));
            s.PushClip(new RectInt(0, 0, s.Width, HallHeight));
            DrawHorizon(s);
            DrawPlanes(s);
            DrawBuildsAndPersons(s);
            s.PopClip();
            _bar.Draw(s, this, App.InputNow);
            _menus.Draw(s, App.InputNow);
            App.Advisors.Draw(s, OX);
        }

        /// <summary>
        /// Skips null sprites and textures, and sprites lying fully outside the width or the hall
        /// height. Alpha tints the whole sprite.
        /// </summary>
        private void DrawSprite(Screen2D s, HallSprite sp, int x, int y, byte alpha = 255)
        {
            if (sp?.Tex == null)
                return;
            if (x + sp.W < 0 || x > s.Width || y + sp.H < 0 || y > HallHeight)
                return;
            s.Draw(sp.Tex, x, y, new Color32(255, 255, 255, alpha));
        }

        /// <summary>The horizon with parallax in the open parts of the hall,
        /// then the right open end.</summary>
        private void DrawHorizon(Screen2D s)
        {
            // Takes bricks 5000-5004 as five horizon layers; a missing layer gets width 0.
            HallData d = _h.Data;
            BrickDef[] layers = new BrickDef[5];
            for (int i = 0; i < 5; i++)
                layers[i] = d.Brick(5000 + i);
            int[] sizes = new int[5];
            for (int i = 0; i < 5; i++)
                sizes[i] = layers[i]?.Width ?? 0;
            IReadOnlyList<ClipMarker> clip = _h.Layout.ClipMarkers;
            // The clip markers split the hall into X ranges. A range from the previous marker to
            // marker i takes the type of marker i - 1: type 2065 gets no horizon, and type 2066
            // only from y 168 down. Ranges ending left of the view are skipped, and the loop stops
            // once a marker passes the right edge.
            int prev = 0;
            for (int i = 1; i < clip.Count; i++)
            {
                ClipMarker region = clip[i - 1];
                // only the part inside the view is drawn
                if (region.Type != 2065 && clip[i].X >= ViewX)
                {
                    // type 2066: only below height 168
                    int vx1 = Math.Max(prev - ViewX, 0);
                    int vx2 = Math.Min(clip[i].X - ViewX, s.Width);
                    int minY = region.Type == 2066 ? 168 : 0;
                    if (vx2 > vx1)
                    {
                        s.PushClip(new RectInt(vx1, minY, vx2 - vx1, HallHeight - minY));
                        DrawParallax(s, layers, sizes);
                        s.PopClip();
                    }
                }
                prev = clip[i].X;
                if (prev >= ViewX + s.Width) break;
            }
            // Brick 5006 closes the right open end, drawn 109 px left of RightEnd at y 220.
            BrickDef end = d.Brick(5006);
            if (end != null)
                DrawSprite(s, _g.Brick(end.Frames.Length != 0 ? end.Frames[0] : null,
                    end.NonTrans == 1),
                    _h.RightEnd - ViewX - 20 - 89, 220);
        }

        /// <summary>
        /// Layers 0 and 1 tile together as one pair, scrolling at 16/64 of the view speed. Layers
        /// 2-4 scroll at 30, 42 and 56 sixty-fourths at y 34, 78 and 150, so nearer layers move
        /// faster.
        /// </summary>
        private void DrawParallax(Screen2D s, BrickDef[] layers, int[] sizes)
        {
            // the two far layers scroll together with factor 16
            int pair = sizes[0] + sizes[1];
            if (pair > 0 && layers[0] != null && layers[1] != null)
            {
                HallSprite l0 = _g.Brick(layers[0].Frames[0], layers[0].NonTrans == 1);
                HallSprite l1 = _g.Brick(layers[1].Frames[0], layers[1].NonTrans == 1);
                // Shift binds after subtraction. With ViewX 640 and a pair of 600, (100000 -
                // 10240) >> 6 = 1402, and 1402 % 600 - 600 = -398. Tiles are then drawn from that
                // offset until the width is covered.
                int dx = (100000 - ViewX * 16 >> 6) % pair - pair;
                for (int sx = s.Width / pair + 2; sx >= 0; sx--)
                {
                    DrawSprite(s, l0, dx + sx * pair, 0);
                    DrawSprite(s, l1, dx + sizes[0] + sx * pair, 0);
                }
            }
            int[] faktor = { 0, 0, 30, 42, 56 };
            int[] y = { 0, 0, 34, 78, 150 };
            for (int i = 2; i < 5; i++)
            {
                if (sizes[i] <= 0 || layers[i] == null) continue;
                HallSprite l = _g.Brick(layers[i].Frames[0], layers[i].NonTrans == 1);
                int dx = (100000 - ViewX * faktor[i] >> 6) % sizes[i] - sizes[i];
                for (int sx = s.Width / sizes[i] + 2; sx >= 0; sx--)
                    DrawSprite(s, l, dx + sx * sizes[i], y[i]);
            }
        }

        /// <summary>
        /// The high part is 60 above Y 170 and 20 otherwise, and the low part is Y. Y 200 gives 20
        /// * 65536 + 200 and Y 150 gives 60 * 65536 + 150, so persons higher up sort after, and in
        /// front of, the rest.
        /// </summary>
        private static int PersonKey(Person p)
        {
            // persons above Y 170 sort in front of the mezzanine
            return ((p.ScreenPos.Y < 170 ? 60 : 20) << 16) + p.ScreenPos.Y;
        }

        /// <summary>Buildings and persons share the sort keys, so they merge
        /// by z key (the persons list is already sorted).</summary>
        private void DrawBuildsAndPersons(Screen2D s)
        {
            // Merges the two lists by key, so draw order stays right only while both are in
            // ascending key order.
            IReadOnlyList<Build> builds = _h.Layout.Builds;
            IReadOnlyList<Person> persons = _h.Persons;
            int b = 0, p = 0;
            int viewLo = ViewX - 400, viewHi = ViewX + s.Width + 400;
            while (b < builds.Count || p < persons.Count)
            {
                // Skips builds with brick ids from 2000 up, and builds more than 400 px outside
                // the view.
                while (b < builds.Count && (builds[b].BrickId >= 2000
                       || builds[b].X > viewHi
                       || builds[b].X + builds[b].Brick.Width < viewLo))
                    b++;
                int zb = b < builds.Count ? builds[b].SortKey : int.MaxValue;
                int zp = p < persons.Count ? PersonKey(persons[p]) : int.MaxValue;
                if (zb == int.MaxValue && zp == int.MaxValue) break;
                // On equal keys the person is drawn first, so the building covers it.
                if (zp <= zb)
                {
                    DrawPerson(s, persons[p]);
                    p++;
                }
                else
                {
                    DrawBuild(s, builds[b]);
                    b++;
                }
            }
        }

        /// <summary>The animation frame of a brick: phase -1 runs the
        /// animation from the ticker, phase 100+ runs it with an offset.</summary>
        private int Frame(BrickDef b, int phase = -1, bool forceAnim = false)
        {
            // Returns -1 without frames. With speed 0 it returns 0, unless forceAnim sets the
            // speed to 1.
            int count = b.Frames.Length;
            if (count == 0) return -1;
            int speed = forceAnim && b.AnimSpeed == 0 ? 1 : b.AnimSpeed;
            if (speed == 0) return 0;
            int frame = phase;
            // An untriggered or forced brick with phase -1 runs Ticker / speed modulo count: count
            // 4, speed 3 and Ticker 31 give 10 % 4 = 2. Phase 100 and up adds phase - 100 as an
            // offset. Any other phase is used as the frame itself.
            if (b.Triggered == 0 | forceAnim)
            {
                if (phase == -1) frame = (int)(Ticker / speed % count);
                else if (phase >= 100) frame = (int)((phase - 100 + Ticker / speed) % count);
            }
            // Type 90 steps through frames by their wait times: with times 3, 5 and a sum of 8, a
            // tick position of 4 gives frame 1 (4 - 3 = 1, then 1 - 5 < 0).
            if (b.Triggered == 90 && b.WaitSum > 0)
            {
                long pos = (Ticker / speed) % b.WaitSum;
                for (int i = 0; i < count; i++)
                {
                    pos -= b.WaitTimes[i];
                    if (pos < 0) { frame = i; break; }
                }
            }
            // The result is clamped into the frame range.
            if (frame < 0) frame = 0;
            if (frame >= count) frame = count - 1;
            return frame;
        }

        private void DrawFrame(Screen2D s, BrickDef b, int frame, int x, int y)
        {
            // Frames out of range draw nothing. NonTrans 1 selects the opaque texture, and
            // NonTrans 2 on a still brick draws at half alpha (128).
            if (frame < 0 || frame >= b.Frames.Length) return;
            HallSprite sp = _g.Brick(b.Frames[frame], b.NonTrans == 1);
            byte alpha = b.NonTrans == 2 && b.AnimSpeed == 0 ? (byte)128 : (byte)255;
            DrawSprite(s, sp, x, y, alpha);
        }

        /// <summary>
        /// Both bounds are inclusive.
        /// </summary>
        private static bool InIds(int id, int a, int b) => id >= a && id <= b;

        private void DrawBuild(Screen2D s, in Build bd)
        {
            BrickDef b = bd.Brick;
            int id = b.Id;
            // The brick is turned to view coordinates and culled with a 2 px margin on the left.
            int x = bd.X - ViewX, y = bd.Y - ViewY;
            if (x + b.Width < -2 || x > s.Width) return;

            // Triggered type 1 is handled per id. Brick 841 is hidden, 852 is always animated, and
            // 421 shows frame 1 while the paper clip is not taken. Everything else plays once per
            // trigger.
            if (b.Triggered == 1)
            {
                if (id == 841) return;
                if (id == 852)
                {
                    // always animated
                    DrawFrame(s, b, Frame(b, forceAnim: true), x, y);
                    return;
                }
                // the paper clip: frame 1 while the item is not taken
                if (id == 421)
                {
                    DrawFrame(s, b, _w != null && !_w.Items.PaperClip
                        && b.Frames.Length > 1 ? 1 : 0, x, y);
                    return;
                }
                // a triggered brick plays its animation once after its
                // trigger serial changes, then rests on frame 0
                int phase = 0;
                // On first sight, the current serial is recorded as resting, so an existing state
                // is not replayed. A later serial change starts at Ticker, and the frame is
                // elapsed / AnimSpeed. With speed 2 and 4 frames started at 10, Ticker 15 gives
                // frame 2 and Ticker 18 resets to resting.
                if ((uint)bd.Par < (uint)_h.TriggerSerial.Length && b.AnimSpeed > 0)
                {
                    int serial = _h.TriggerSerial[bd.Par];
                    if (!_triggerStarts.TryGetValue(bd.Par, out var st))
                    {
                        st = (serial, -1);
                        _triggerStarts[bd.Par] = st;
                    }
                    if (st.Serial != serial)
                    {
                        st = (serial, Ticker);
                        _triggerStarts[bd.Par] = st;
                    }
                    if (st.Start >= 0)
                    {
                        long pos = (Ticker - st.Start) / b.AnimSpeed;
                        if (pos >= b.Frames.Length)
                            _triggerStarts[bd.Par] = (serial, -1);
                        else
                            phase = (int)pos;
                    }
                }
                DrawFrame(s, b, phase, x, y);
                return;
            }
            // The sprite is moved up by H * open / 256 and clipped to its own rectangle. So 256
            // moves it fully out of view, 0 shows it whole, and 128 shows its lower half in the
            // upper half of the rectangle.
            if (b.Triggered == 2)
            {
                // shop shutter, moved by the opening hours
                int shutterOpen = ShutterOpen(b.BaseY);
                HallSprite full = _g.Brick(b.Frames.Length != 0 ? b.Frames[0] : null,
                    b.NonTrans == 1);
                if (full == null) return;
                s.PushClip(new RectInt(x, y, full.W, full.H));
                DrawSprite(s, full, x, y - (full.H * shutterOpen >> 8));
                s.PopClip();
                return;
            }
            // doors 718-729: the frame follows the door angle
            if (InIds(id, 718, 729))
            {
                // The door angle from the hall state serves as a direct frame number, clamped by
                // Frame.
                int phase = (uint)bd.Par < (uint)_h.Doors.Length
                    ? _h.Doors[bd.Par].Winkel : 0;
                DrawFrame(s, b, Frame(b, phase), x, y);
                return;
            }
            // mezzanine railing 760-775: invisible
            if (InIds(id, 760, 775)) return;
            // these bricks animate with a phase offset from their position
            int walk = (bd.X + bd.Y / 2) / 44
                       + bd.Y / 22;
            if (InIds(id, 450, 452))
            {
                DrawFrame(s, b, Frame(b, walk * 2 % 7 + 100), x, y);
                return;
            }
            if (InIds(id, 453, 455))
            {
                DrawFrame(s, b, Frame(b, walk % 7 + 100), x, y);
                return;
            }
            if (id == 457 || id == 458)
            {
                DrawFrame(s, b, Frame(b, (6 - walk * 2 % 7) + 100), x, y);
                return;
            }
            // the gate owner: -1 = none, 0-3 = the airlines
            int deskOwner = _h.Flights?.GateOwner(bd.Par) ?? -1;
            if (id == 492)
            {
                DrawFrame(s, b, Frame(b, deskOwner + 1), x, y);
                return;
            }
            // Bricks 337 and 338 show bit 0 of the owner's security flags, and frame 0 without an
            // owner.
            if (id == 337 || id == 338)
            {
                DrawFrame(s, b, Frame(b, deskOwner >= 0
                    ? _h.Flights.SecurityFlags(deskOwner) & 1 : 0), x, y);
                return;
            }
            // Bricks 521/522 show the gate's security state and the owner's logo.
            if (id == 521 || id == 522)
            {
                // Bit 1024 gives frame 2, otherwise bit 256 gives frame 1, and neither gives 0. A
                // set 1024 wins over 256.
                int security = deskOwner >= 0 ? _h.Flights.SecurityFlags(deskOwner) : 0;
                DrawFrame(s, b, Frame(b, (security & 1024) != 0 ? 2
                    : (security & 256) != 0 ? 1 : 0), x, y);
                DrawGateLogos(s, id, deskOwner, x, y);
                return;
            }
            // All other bricks animate from the ticker. The flight text and the logos of 500 and
            // 520 are drawn after the frame, so they lie on top.
            DrawFrame(s, b, Frame(b, -1), x, y);
            if (id == 500 || id == 520)
            {
                DrawFlightDisplay(s, in bd, x, y);
            }

            if (id == 520)
            {
                DrawGateLogos(s, id, deskOwner, x, y);
            }
        }

        /// <summary>The flight display text on bricks 500 and 520, in
        /// small_wh.mcf, clipped to 132x12 pixels.</summary>
        private void DrawFlightDisplay(Screen2D s, in Build bd, int x, int y)
        {
            // Brick 500 shows display Par and brick 520 shows display 30 + Par. The text is placed
            // at (6, 2) or (43, 5) inside the brick, and the normal font stands in when the small
            // one is missing.
            if (_h.Flights == null) return;
            string text = bd.BrickId == 500
                ? _h.Flights.FlightDisplayText(bd.Par)
                : _h.Flights.FlightDisplayText(30 + bd.Par);
            if (string.IsNullOrEmpty(text)) return;
            var font = Assets.Font("small_wh.mcf") ?? Assets.Font("norm_wh.mcf");
            if (font == null) return;
            s.PushClip(new RectInt(
                x + (bd.BrickId == 500 ? 6 : 43),
                y + (bd.BrickId == 500 ? 2 : 5),
                132, 12));
            font.Draw(s, x + (bd.BrickId == 500 ? 6 : 43),
                y + (bd.BrickId == 500 ? 2 : 5), text, TextAlign.Left);
            s.PopClip();
        }

        /// <summary>Shutter position by the shop's opening hours:
        /// 256 fully shut, 0 fully open.</summary>
        private int ShutterOpen(int shop)
        {
            // Weekdays 5 and 6 count as the weekend. Each change ramps linearly over 2000 time
            // units. Shops 0, 1 and 3 go from 0 to 256, while the closing ramps of shops 0, 2 and
            // 4 go from 256 to 0; at t 659000, shop 1 gives 1000 * 256 / 2000 = 128.
            int t = _w.Clock.Time;
            int day = _w.Clock.Weekday;
            bool weekend = day == 5 || day == 6;
            switch (shop)
            {
                // On weekends, shop 0 ramps back to 0 from 960000. Before that time the weekday
                // rules apply.
                case 0 when weekend && t > 962000: return 0;
                case 0 when weekend && t > 960000: return 256 - (t - 960000) * 256 / 2000;
                case 0 when t < 598000: return 0;
                case 0 when t > 600000: return 256;
                case 0: return (t - 598000) * 256 / 2000;
                // Shop 1 stays at 0 all of day 6, shop 2 all of day 5, and shop 3 all weekend.
                // Shop 6 is at 256 from 720000 on weekdays only, and unknown shops are always 256.
                case 1 when t < 658000 || day == 6: return 0;
                case 1 when t > 660000: return 256;
                case 1: return (t - 658000) * 256 / 2000;
                case 2 when t > 962000 || day == 5: return 0;
                case 2 when t < 960000: return 256;
                case 2: return 256 - (t - 960000) * 256 / 2000;
                case 3 when t < 658000 | weekend: return 0;
                case 3 when t > 660000: return 256;
                case 3: return (t - 658000) * 256 / 2000;
                case 4 when t > 1022000: return 0;
                case 4 when t < 1020000: return 256;
                case 4: return 256 - (t - 1020000) * 256 / 2000;
                case 5 when t > 960000: return 0;
                case 5: return 256;
                case 6 when t >= 720000 && !weekend: return 256;
                case 6: return 0;
                default: return 256;
            }
        }

        private void DrawPerson(Screen2D s, Person p)
        {
            // A person without a clan is not drawn. The foot point is taken 7 px left of and 1 px
            // below the screen position, matching the click box in HandleInput.
            ClanDef k = _h.Clan(p.ClanId);
            if (k == null) return;
            var pos = new Pt(p.ScreenPos.X - ViewX - 7,
                              p.ScreenPos.Y - ViewY + 1);

            // non-player persons of the lower groups get a small offset
            // from their flight plane index
            if (!(!k.IsPlayer && (p.LookDir == 6 || p.LookDir == 7))
                && k.Group <= 30 && !k.IsPlayer)
            {
                pos += new Pt(p.FlightPlaneIndex & 3, p.FlightPlaneIndex >> 2 & 3);
            }

            // A first cull with wide margins; the second one follows after the gimmick offset.
            if (pos.X + 200 < 0 || pos.X > s.Width + 100) return;

            int dir = p.LookDir;
            // a player does not run on this spot
            bool runStop = p.Position.Y / 22 + 5 == 13
                && (_h.PlateAt(p.Position.X / 44, p.Position.Y / 22 + 5) & 240) == 80;
            bool run = k.IsPlayer ? p.Running && !runStop : p.Running;

            if (dir == 4)
                pos += new Pt(k.GimmickOffsetX, k.GimmickOffsetY);

            int grp;
            int faktor = Math.Max(1, k.Faktor);
            // Running in directions 0-7 uses groups 10-17 and doubles faktor, so each frame lasts
            // twice as many phase steps.
            if (dir < 8 & run)
            {
                grp = dir + 10;
                faktor *= 2;
            }
            else
                grp = Math.Min(dir, 13);
            int phase = p.Phase;

            // A player on the phone who is not the local player stands in
            // the phone pose.
            bool phoneIdle = k.IsPlayer && OnThePhone(k.Type - 21);
            if (phoneIdle && dir < 4 && k.Type - 21 != Local)
            {
                phase = dir;
                dir = 8;
                grp = 8;
            }

            int frames;
            int frame;
            // Walking or direction 9 shows frame phase / faktor, and phase restarts at 0 past the
            // last frame: faktor 2, 8 frames and phase 9 give frame 4. Other directions use group
            // 8 with phase as the frame, and a phone pose with 8 or more frames cycles frames 4-7.
            if (dir < 8 || dir == 9)
            {
                frames = k.FrameCount(grp);
                if (frames == 0) return;
                if (phase / faktor >= frames) phase = 0;
                frame = phase / faktor;
            }
            else
            {
                grp = 8;
                int count = k.FrameCount(grp);
                if (count == 0) return;
                if (phase >= count) phase = 0;
                frame = phase;
                if (phoneIdle && dir == 8 && count >= 8)
                    frame = (phase & 3) + 4;
            }

            // Second cull, after the offsets.
            if (pos.X <= -60 || pos.X >= s.Width + 50) return;

            HallPlayer hallPlayer = k.IsPlayer ? _h.Players[k.Type - 21] : null;
            // A player going to or coming from the security room gets no shadow. Neither does clan
            // type 30 or group 5.
            bool atSecurity = hallPlayer != null && (hallPlayer.DirectToRoom == OpenAT.Sim.Hall.RoomIds.Security
                                                     || hallPlayer.ExRoom == OpenAT.Sim.Hall.RoomIds.Security);

            if (k.Type != 30 && grp != 5 && !atSecurity)
            {
                var shadows = k.Shadows[grp];
                if (shadows != null && shadows.Length != 0)
                {
                    // The shadow frame follows the same frame or phase as the body, modulo the
                    // shadow count.
                    HallSprite shadow = _g.Shadow(
                        dir < 8 || dir == 9
                        ? shadows[frame % shadows.Length]
                        : shadows[phase % shadows.Length]);
                    if (shadow != null)
                        DrawSprite(s, shadow,
                            pos.X - shadow.W / 2 + k.ShadowOffsetX,
                            pos.Y - (shadow.H - 1) + k.ShadowOffsetY);
                }
            }
            // The body is centred on the foot X with its bottom row on the foot Y, plus the clan
            // offsets. The mood balloon comes last, on top.
            HallSprite sp = _g.PersonFrame(k, grp, frame);
            if (sp != null)
                DrawSprite(s, sp,
                    pos.X - sp.W / 2 + k.OffsetX,
                    pos.Y - (sp.H - 1) + k.OffsetY);

            DrawMood(s, p, k);
        }

        /// <summary>True while a player is on the phone: the local player's
        /// phone or rival call screen, or a computer player with a phone
        /// partner.</summary>
        private bool OnThePhone(int player)
        {
            // Only players 0-3. The local player counts from an open phone room or a rival call
            // screen on the phone, and a computer player only when the option is on and it has a
            // phone partner.
            if ((uint)player >= 4) return false;
            if (player == Local)
            {
                if (App.Rooms.Phone != null) return true;
                foreach (GameScreen screen in App.Screens.All)
                    if (screen is RivalCallScreen c && c.OnPhone) return true;
                return false;
            }
            return _w.Options.ComputerPhonePose && _w.Players[player].IsComputer
                && _h.Players[player].PhonePartner != 0;
        }

        /// <summary>The mood balloon above the head, fading in and out, with
        /// the airline logo for some moods.</summary>
        private void DrawMood(Screen2D s, Person p, ClanDef k)
        {
            // The balloon shows for countdowns 1 to 60, except for persons whose Y is between 150
            // and 219.
            if (p.MoodCountdown <= 0 || p.MoodCountdown > 60) return;
            if (p.ScreenPos.Y <= 219 && p.ScreenPos.Y >= 150) return;   // no balloon in this band
            // Phase 8 is invisible and phase 3 is the steady state. The countdowns 60 to 50 step
            // from 8 down to 3 to fade in, and 10 to 1 step back up to fade out. Alpha is (8 -
            // phase) * 255 / 8, so phase 3 gives 159.
            int phase = 3;                                               // the fade phase
            if (60 - p.MoodCountdown < 11)
                phase = 8 - (60 - p.MoodCountdown) / 2;
            else if (p.MoodCountdown < 11)
                phase = 8 - p.MoodCountdown / 2;
            if (phase < -1 || phase > 8) return;

            HallSprite mood = _g.Std("MOOD" + Mood.BitmapNumber(p.Mood).ToString("00"));
            if (mood == null) return;
            // The balloon sits above the head, using the height of the clan's first frame, or 60
            // when it has none.
            int hairH = _g.PersonFrame(k, 0, 0)?.H ?? 60;
            int x = p.ScreenPos.X - ViewX + 7 - mood.W * 4 / 5;
            int y = p.ScreenPos.Y - ViewY - mood.H - hairH - 1;
            byte alpha = (byte)Mathf.Clamp((8 - phase) * 255 / 8, 0, 255);
            DrawSprite(s, mood, x, y, alpha);
            // Some moods add the flight airline's logo at (8, 10), with the same fade, for
            // airlines 0-3.
            if (Mood.ShowsAirlineLogo(p.Mood) && (uint)p.FlightAirline < 4)
                DrawSprite(s, _g.Std("SLOGO" + p.FlightAirline), x + 8, y + 10, alpha);
        }

        private string TooltipText(int room)
        {
            // Areas 140-199 are flight displays with index area - 140. Other areas look up the
            // Tool text 5000 + area.
            if (room >= 140 && room < 200)
                return FlightDisplayTooltip(room - 140);
            string s = Assets.StdText.Get("Tool", 5000 + room);
            if (s == null) return null;
            // office and personnel tooltips name the airline
            if (OpenAT.Sim.Hall.RoomIds.IsOfficeOrPersonnel(room))
            {
                // The player is area / 10 - 1, so area 31 names the airline of player 2. An
                // airline without a name replaces %s with nothing.
                int p = room / 10 - 1;
                if (p >= 0 && p < 4 && s.Contains("%s"))
                    s = s.Replace("%s", _w.Players[p].Airline ?? "");
            }
            return s;
        }

        /// <summary>
        /// Set in OnEnter and cleared in OnExit only by the same instance.
        /// </summary>
        internal static AirportScreen Shown;
    }
}
