using System;
using System.Collections.Generic;
using OpenAT.Sim;
using OpenAT.Sim.Core;
using OpenAT.Sim.Fleet;
using WalkToRoomCommand = OpenAT.Sim.Hall.WalkToRoomCommand;
using OpenAT.Sim.Missions;
using OpenAT.Sim.Tutorial;
using OpenAT.View.Airport;
using OpenAT.View.Boot;
using OpenAT.View.Render;
using OpenAT.View.Rooms.Aufsicht;
using OpenAT.View.Rooms.Framework;
using OpenAT.View.Rooms.Planner;
using OpenAT.View.UI;
using OpenAT.View.UI.Dialog;
using UnityEngine;

namespace OpenAT.View.Tutorial
{
    /// <summary>The tutorial steps the planner rooms wait for.</summary>
    public static class Lessons
    {
        public static class Trans
        {
            /// <summary>The step at which the player opens the planes tab of the Filofax.</summary>
            public const int FlightTab = TutorialStep.OpenPlanes;
        }
    }

    /// <summary>
    /// The tutorial's part on screen: its button on the status bar, the glows around what to
    /// click next and the clicks it holds back. The steps themselves move on in
    /// <see cref="TutorialDriver"/>, through <see cref="TutorialStepCommand"/>; the hall's steps
    /// (1600 to 2000) are the simulation's own.
    /// </summary>
    public static class TutorialView
    {
        // Office hot spot of the globe (OfficeRoom.ClickGlobe) and where it lies on the canvas.
        private const int OfficeGlobe = 10;
        private static readonly RectInt OfficeGlobeRect = PaneGeom.R(275, 162, 386, 236);
        private static readonly RectInt OfficeExitRect = PaneGeom.R(535, 52, 639, 292);
        // The Filofax tabs of the globe room, relative to the book (GlobeRoom.LeftTabAt/RightTabAt).
        private static readonly RectInt PlanesTab = PaneGeom.R(28, 260, 108, 290);
        private static readonly RectInt OrdersTab = PaneGeom.R(272, 258, 343, 289);

        private static World World => GameApp.Instance?.Session?.World;

        /// <summary>The tutorial runs: difficulty 0 and not yet ended or cancelled.</summary>
        public static bool Active => World is World w && TutorialEngine.Running(w);

        private static int Step => World?.Tutorial.Step ?? 0;

        /// <summary>Ends the tutorial.</summary>
        public static void Cancel(GameApp app)
        {
            World w = app.Session?.World;
            if (w == null || !w.Execute(new CancelTutorialCommand()).Ok) return;
            // The tutorial kept the boss from starting his briefing; a morning in his room
            // without it would never end.
            if (app.Rooms.Current is AufsichtRoom boss && boss.IsMorning && !boss.IsDialogOpen)
                boss.StartBriefing(false);
        }

        /// <summary>Whether the point is over the tutorial button of the status bar.</summary>
        public static bool OverButton(int width, Vector2Int p, int top)
        {
            UiKit k = GameApp.Instance?.Ui?.Kit;
            if (k == null || !k.HasStd("TUT01")) return false;
            // The button sits left of the bar's right-hand art, its face 8 across and 11 down.
            Texture2D tut = k.Std("TUT01"), face = k.Std("TUT02");
            int x = width - k.Std("STATLIN6").width + 1 - tut.width + 8, y = top + 11;
            return p.x >= x && p.x < x + face.width && p.y >= y && p.y < y + face.height;
        }

        /// <summary>True when the tutorial holds back a click on the room's hot spot.</summary>
        public static bool BlockClick(RoomScreen room, int id)
        {
            if (!Active || Step < TutorialStep.GoToOffice) return false;
            int step = Step;
            if (RoomIds.IsOffice(room.RoomId))
            {
                // Until the planner is done only the globe may be clicked, then only the door.
                if (step < TutorialStep.BackToHall) return id != OfficeGlobe;
                return step < TutorialStep.InHall && id != RoomScreen.ExitId;
            }
            // The planner is not left before its lesson is over.
            return room.RoomId == RoomIds.Globe && step < TutorialStep.BackToHall && id == RoomScreen.ExitId;
        }

        /// <summary>True when the tutorial holds back a right click in the room.</summary>
        public static bool BlockRightClick(RoomScreen room)
        {
            int step = Step;
            return Active && step >= TutorialStep.GoToOffice && step < TutorialStep.BackToHall
                && (RoomIds.IsOffice(room.RoomId) || room.RoomId == RoomIds.Globe);
        }

        /// <summary>Draws the glows around what the player should click next.</summary>
        public static void DrawGlows(Screen2D s, int canvasX, int roomId, Vector2Int? blockOrigin)
        {
            if (!Active) return;
            int step = Step;
            var origin = new Vector2Int(canvasX, 0);
            if (RoomIds.IsOffice(roomId))
            {
                if (step == TutorialStep.ClickGlobe) Glow(s, OfficeGlobeRect, origin);
                else if (step == TutorialStep.BackToHall) Glow(s, OfficeExitRect, origin);
            }
            else if (roomId == RoomIds.Globe && blockOrigin.HasValue)
            {
                var book = origin + blockOrigin.Value;
                if (step == TutorialStep.OpenPlanes) Glow(s, PlanesTab, book);
                else if (step == TutorialStep.OpenOrders) Glow(s, OrdersTab, book);
            }
        }

        // A frame that pulses twice a second, two pixels wide.
        private static void Glow(Screen2D s, RectInt r, Vector2Int at)
        {
            float pulse = 0.5f + 0.5f * Mathf.Sin(Time.unscaledTime * Mathf.PI * 4f);
            var c = new Color32(255, 230, 60, (byte)(120 + 135 * pulse));
            var rect = new RectInt(r.x + at.x, r.y + at.y, r.width, r.height);
            s.FrameRect(rect, c);
            s.FrameRect(new RectInt(rect.x - 1, rect.y - 1, rect.width + 2, rect.height + 2), c);
        }

        /// <summary>The Filofax tabs the tutorial opens the planner on; false when it sets none.</summary>
        public static bool InitialFilofax(out int left, out int right)
        {
            // The book opens closed, so the lesson can have the planes tab opened.
            left = right = BookType.No;
            return Active && Step < TutorialStep.OpenPlane;
        }

        /// <summary>Left tabs only at the lesson that opens the planes, and after the planner's lessons.</summary>
        public static bool LeftTabAllowed => !Active || Step >= TutorialStep.BackToHall || Step == TutorialStep.OpenPlanes;

        /// <summary>Of the right tabs only the orders, until the planner's lessons are over.</summary>
        public static bool RightTabAllowed(int tab) => !Active || Step >= TutorialStep.BackToHall || tab == BookType.Longitude;

        public static void LeftTabOpened(int tab)
        {
            if (tab == BookType.Flight) TutorialDriver.Go(World, TutorialStep.OpenPlanes, TutorialStep.OpenPlane, true);
        }

        public static void RightTabOpened(int tab)
        {
            if (tab == BookType.Longitude && At(TutorialStep.OpenOrders))
                TutorialDriver.Go(World, TutorialStep.OpenOrders, TutorialStep.TakeOrder, true);
        }

        /// <summary>Whether the tutorial is at the given step.</summary>
        public static bool At(int step) => World is World w && TutorialEngine.At(w, step);
    }

    /// <summary>
    /// Moves the tutorial on from what the player does, each frame: a step that only talks moves
    /// on once the advisor has said its lines, a step that asks for something once it is done.
    /// Each step's text is its number in the "Tuto" texts; the advisor says the texts of every
    /// step, the simulation's hall steps too.
    /// </summary>
    internal sealed class TutorialDriver : MonoBehaviour
    {
        // Room windows are allowed from here on (TutorialEngine.RoomWindowsAllowed).
        private const int BossDoor = 1200;
        // The briefing is over.
        private const int AfterBriefing = 1300;

        private World _world;
        private readonly List<IDisposable> _subs = new List<IDisposable>();

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
        private static void Create()
        {
            var go = new GameObject("OpenAT.Tutorial");
            DontDestroyOnLoad(go);
            go.AddComponent<TutorialDriver>();
        }

        /// <summary>Moves the tutorial from one step to the next; nothing when it has moved on already.</summary>
        internal static bool Go(World w, int from, int to, bool skipCurrent = false)
            => w != null && w.Execute(new TutorialStepCommand(from, to, new[] { to }, skipCurrent: skipCurrent)).Ok;

        private void Bind(World w)
        {
            foreach (IDisposable s in _subs) s.Dispose();
            _subs.Clear();
            _world = w;
            if (w == null) return;
            _subs.Add(w.Events.Subscribe<TutorialAdvanced>(OnAdvanced));
            _subs.Add(w.Events.Subscribe<TutorialCancelled>(_ => GameApp.Instance?.Advisors.ClearQueue()));
        }

        private void OnAdvanced(TutorialAdvanced e)
        {
            GameApp app = GameApp.Instance;
            if (app?.Assets == null) return;
            if (e.SkipCurrent) app.Advisors.SkipCurrent();
            foreach (int id in e.Texts)
            {
                string template = app.Assets.StdText.Get("Tuto", id);
                if (template != null) app.Advisors.Queue(AdvisorKind.Assistant, DialogText.Format(template, e.Args));
            }
        }

        private void Update()
        {
            GameApp app = GameApp.Instance;
            World w = app?.Session?.World;
            if (!ReferenceEquals(w, _world)) Bind(w);
            if (w == null || app.Assets == null) return;
            bool running = TutorialEngine.Running(w);
            // The advisor keeps standing after his last line while the tutorial's monolog lasts.
            app.Advisors.Monolog = running && w.Tutorial.Monolog;
            if (!running) return;

            bool silent = app.Advisors.Silent;
            int room = app.Rooms.CurrentRoom;
            int local = w.LocalPlayer;
            int step = w.Tutorial.Step;
            switch (step)
            {
                case TutorialStep.NotStarted:
                    if (HallOnScreen(app)) Go(w, step, TutorialStep.Start);
                    break;
                case TutorialStep.Start:
                    Go(w, step, TutorialStep.Welcome);
                    break;
                case TutorialStep.Welcome:
                    // Every airline walks to the boss's room for the morning's briefing.
                    if (!silent || w.Hall == null) break;
                    foreach (Player p in w.Players)
                        if (!p.IsOut) w.Execute(new WalkToRoomCommand(p.Index, RoomIds.Aufsicht));
                    Go(w, step, TutorialStep.GoToBoss);
                    break;
                case TutorialStep.GoToBoss:
                    // The hall holds the room's window back until this step is left. A player
                    // with no figure in the hall to walk goes straight in.
                    if (w.Hall.PlayerPerson(local) == null)
                    {
                        if (Go(w, step, BossDoor, true)) app.Rooms.Enter(RoomIds.Aufsicht);
                    }
                    else if (w.Hall.Players[local].Room == RoomIds.Aufsicht) Go(w, step, BossDoor, true);
                    break;
                case BossDoor:
                    if (room == RoomIds.Aufsicht) Go(w, step, TutorialStep.AtBoss);
                    break;
                case TutorialStep.AtBoss:
                    if (!silent) break;
                    (app.Rooms.Current as AufsichtRoom)?.StartBriefing(true);
                    Go(w, step, TutorialStep.Briefing);
                    break;
                case TutorialStep.Briefing:
                    // The briefing's end starts the working day and closes the room.
                    if (w.Clock.State != DayState.Morning || room != RoomIds.Aufsicht) Go(w, step, AfterBriefing);
                    break;
                case AfterBriefing:
                    if (!silent) break;
                    // Without the briefing's own end the tutorial starts the day, which sends the
                    // player to his office.
                    if (w.Clock.State == DayState.Morning) w.Execute(new StartWorkingDayCommand());
                    Go(w, step, TutorialStep.GoToOffice);
                    break;
                case TutorialStep.GoToOffice:
                    if (room == RoomIds.OfficeOf(local)) Go(w, step, TutorialStep.InOffice);
                    break;
                case TutorialStep.InOffice:
                case TutorialStep.InPlanner:
                case TutorialStep.PlannerIntro:
                case TutorialStep.PlaceOrder:
                case TutorialStep.PlaneLeft:
                    if (silent) Go(w, step, step == TutorialStep.PlaneLeft ? TutorialStep.Farewell : step + 1);
                    break;
                case TutorialStep.ClickGlobe:
                    if (room == RoomIds.Globe) Go(w, step, TutorialStep.InPlanner, true);
                    break;
                case TutorialStep.OpenPlane:
                    if (PlannerState.Of(w.Local).Filofax?.Left.IsDetail(BookType.Flight) == true)
                        Go(w, step, TutorialStep.OpenOrders, true);
                    break;
                case TutorialStep.OpenOrders:
                    // Orders already open on the right count once the lines are said.
                    if (silent && PlannerState.Of(w.Local).Filofax?.Right.Type == BookType.Longitude)
                        Go(w, step, TutorialStep.TakeOrder);
                    break;
                case TutorialStep.TakeOrder:
                    if (OrderPlanned(w.Local)) Go(w, step, TutorialStep.PlaceOrder, true);
                    break;
                case TutorialStep.BackToHall:
                    if (app.Rooms.Locations.Count == 0) Go(w, step, TutorialStep.InHall, true);
                    break;
                case TutorialStep.Farewell:
                    if (silent)
                        w.Execute(new TutorialStepCommand(step, step, null, monolog: false, end: true));
                    break;
            }
        }

        private static bool HallOnScreen(GameApp app)
        {
            foreach (GameScreen s in app.Screens.All)
                if (s is AirportScreen) return true;
            return false;
        }

        private static bool OrderPlanned(Player p)
        {
            foreach (Plane plane in p.Planes.Items)
                foreach (FlightEntry e in plane.Plan.Entries)
                    if (e.Kind == FlightKinds.Order) return true;
            return false;
        }
    }
}
