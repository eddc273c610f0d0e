using System;
using System.Collections.Generic;
using OpenAT.Sim;
using OpenAT.Sim.Core;
using OpenAT.Sim.Hall;
using OpenAT.Sim.Items;
using OpenAT.Sim.Missions;
using OpenAT.Sim.Systems;
using OpenAT.Sim.Testing;
using OpenAT.Sim.Tutorial;
using OpenAT.View.Airport;
using OpenAT.View.Boot;
using OpenAT.View.Rooms.Rivals;
using OpenAT.View.Screens;
using OpenAT.View.UI;
using OpenAT.View.UI.Menus;
using UnityEngine;
using Time = UnityEngine.Time;

namespace OpenAT.View.Rooms.Framework
{
    /// <summary>
    /// Top-level director for the game's day: plays the opening walk to the hall, raises the
    /// briefing and evening screens, and carries the local player's hall requests from the
    /// simulation into whichever room window is on screen.
    ///
    /// Two state machines advance here:
    ///  - the daily routine: a frozen clock before the working day starts shows the briefing,
    ///    on the first day after the players have walked to the hall;
    ///  - room requests: the simulation tells the front end through <c>HallRequest</c> and
    ///    <c>RoomRequested</c>; this class opens the matching window or menu and executes the
    ///    reply commands.
    /// </summary>
    public sealed class GameFlow : MonoBehaviour
    {
        private static readonly bool _debugFlow =
            Array.IndexOf(Environment.GetCommandLineArgs(), "-openat-debugflow") >= 0;

        /// <summary>How long another human player stays in a room before the front end sends
        /// them back to the hall (added to the clock's time, times 1000).</summary>
        public static int ComputerRoomMinutes = 10;

        private OpenAT.Sim.World _world;
        private readonly List<IDisposable> _subs = new List<IDisposable>();
        private int _briefedDate = -1;
        private bool _eveningPending;

        // The opening walk to the hall, bound to the session.
        private int _startWalk;               // 0 needed, 1 walking, -1 done/none
        private float _startWalkSince;
        private bool _startWaitHeld;          // this screen's counted reference to Ui.WaitCounter

        /// <summary>
        /// Releases <see cref="_startWaitHeld"/>'s counted reference to the app-wide
        /// <see cref="GameUi.WaitCounter"/>, if this screen still holds one.
        /// </summary>
        private void ReleaseStartWait(GameApp app)
        {
            // Release happens at most once per hold, and the counter never goes below zero even if
            // someone else has already lowered it.
            if (!_startWaitHeld)
            {
                return;
            }

            _startWaitHeld = false;
            if (app.Ui.WaitCounter > 0)
            {
                app.Ui.WaitCounter--;
            }
        }
        // A room the hall asked for while a window could not be opened over the tutorial.
        private int _deferredRoom;

        /// <summary>
        /// Players the front end holds in a room: (player, date, time at which they are sent
        /// back to the hall).
        /// </summary>
        private readonly List<(int Player, int Date, int Millis)> _aiInRoom =
            new List<(int Player, int Date, int Millis)>();

        // Dev aids parsed once from the command line.
        private int _timewarp = -1;
        private int _walkTo = -1;
        private int _walkDay;
        private int _walkAt = 10;
        private int _evening = -1; // -1 unread, 0 off, 1 call it a day once the day runs, 2 done
        private bool _newGameDone;

        /// <summary>The scenario loaded from the command line, if any.</summary>
        private Scenario _scenario;
        // 0 = not read yet, -1 = no scenario, 1 = waiting for the session, 2 = applied.
        private int _scenarioStep;

        /// <summary>
        /// Loads <c>-openat-scenario &lt;file&gt;</c> as soon as the assets are in, starts a new
        /// game with the scenario's settings, and applies the scenario on the first frame of the
        /// playing session. Applies once; later ticks are no-ops.
        /// </summary>
        private void ScenarioHook(GameApp app)
        {
            if (_scenarioStep == 0)
            {
                // The step is set to -1 before parsing so that a missing argument or a failed read
                // is never tried again.
                _scenarioStep = -1;
                string[] args = CommandLine.Args;
                int i = Array.FindIndex(
                    args,
                    a => string.Equals(a, "-openat-scenario", StringComparison.OrdinalIgnoreCase));
                if (i < 0 || i + 1 >= args.Length)
                {
                    return;
                }

                try
                {
                    _scenario = Scenario.Parse(System.IO.File.ReadAllText(args[i + 1]));
                }
                catch (Exception ex)
                {
                    Debug.LogError($"OpenAT scenario: cannot read {args[i + 1]}: {ex.Message}");
                    return;
                }

                // Settings is read only after Parse succeeded, so _scenario is not null here.
                app.StartNewGame(_scenario.Settings(app.Assets.GameData));

                // A scenario skips the opening walk.
                _startWalk = -1;
                _scenarioStep = 1;
                return;
            }

            // Apply waits for the session that StartNewGame creates, which may arrive in a later
            // frame.
            if (_scenarioStep != 1 || app.Session == null)
            {
                return;
            }

            _scenarioStep = 2;
            OpenAT.Sim.World w = app.Session.World;
            _scenario.Apply(w);
            // An EveningStarted raised while the scenario was applied must not open the evening
            // screen over the state it set up.
            _eveningPending = false;
            if (w.Clock.State != DayState.Loading)
            {
                _briefedDate = w.Clock.Date; // a working day opens on the desk, no briefing
            }

            foreach (string warning in _scenario.Warnings)
            {
                Debug.LogWarning($"OpenAT scenario: {warning}");
            }

            Debug.Log($"OpenAT scenario: applied, day {w.Clock.Date} {w.Clock.ClockText.Trim()}, "
                      + $"money {w.Local.Money}");
            int room = ScenarioRoom(_scenario.Room);
            if (room > 0 && !app.Rooms.Enter(room))
            {
                Debug.LogWarning($"OpenAT scenario: cannot open room {_scenario.Room}");
            }
        }

        /// <summary>Maps the scenario's optional room value to a building-room number: a number
        /// directly, otherwise the <see cref="ScreenNameAttribute"/> name of a room screen.</summary>
        private static int ScenarioRoom(string room)
        {
            if (string.IsNullOrEmpty(room))
            {
                return 0;
            }

            if (int.TryParse(room, out int numeric))
            {
                return numeric;
            }

            foreach (System.Reflection.Assembly assembly in AppDomain.CurrentDomain.GetAssemblies())
            {
                Type[] types;
                try
                {
                    types = assembly.GetTypes();
                }
                catch (System.Reflection.ReflectionTypeLoadException ex)
                {
                    // GetTypes can fail when some types cannot load. The types that did load are
                    // still searched, and the null entries are dropped.
                    types = Array.FindAll(ex.Types, t => t != null);
                }

                foreach (Type type in types)
                {
                    // Only room types count. The first RoomAttribute supplies the id, and a name
                    // matching several rooms returns the first one found.
                    object[] attrs = type.GetCustomAttributes(typeof(RoomAttribute), false);
                    if (attrs.Length == 0)
                    {
                        continue;
                    }

                    foreach (object named in type.GetCustomAttributes(typeof(ScreenNameAttribute), false))
                    {
                        if (string.Equals(((ScreenNameAttribute)named).Name, room,
                                StringComparison.OrdinalIgnoreCase))
                        {
                            return ((RoomAttribute)attrs[0]).Id;
                        }
                    }
                }
            }

            // Zero means no room, so the caller does not try to enter anything.
            return 0;
        }

        /// <summary>
        /// Command-line test hooks: the scenario, <c>-openat-newgame [difficulty]</c>,
        /// <c>-openat-timewarp n</c>, <c>-openat-walkto room</c> (with <c>-openat-walkday</c> and
        /// <c>-openat-walkat</c>) and <c>-openat-evening</c>.
        /// </summary>
        private void TestHooks(GameApp app)
        {
            if (app.Assets != null)
            {
                ScenarioHook(app);
            }

            // These arguments are read only once. Each -openat-newgame present starts a game, and
            // a missing or non-numeric difficulty gives -1.
            if (!_newGameDone && app.Assets != null)
            {
                _newGameDone = true;
                string[] args = Environment.GetCommandLineArgs();
                for (int i = 0; i < args.Length; i++)
                {
                    if (string.Equals(args[i], "-openat-newgame", StringComparison.OrdinalIgnoreCase))
                    {
                        int difficulty = -1;
                        if (i + 1 < args.Length && int.TryParse(args[i + 1], out int parsed))
                        {
                            difficulty = parsed;
                        }

                        app.StartNewGame(new NewGameSettings { Difficulty = difficulty, LocalPlayer = 0 });
                    }
                }
            }

            if (_timewarp < 0)
            {
                _timewarp = 1;
                string[] args = Environment.GetCommandLineArgs();
                // The loop stops one short of the end because each flag needs a value after it. A
                // value that does not parse gives 0 through TryParse.
                for (int i = 0; i < args.Length - 1; i++)
                {
                    if (string.Equals(args[i], "-openat-timewarp", StringComparison.OrdinalIgnoreCase))
                    {
                        int.TryParse(args[i + 1], out _timewarp);
                    }
                }
            }

            // The speed-up applies only during the working day. At other times the factor is put
            // back to 1.
            if (_timewarp > 1 && app.Session != null && app.Session.World.Clock.State == DayState.Working)
            {
                app.Session.Driver.ClockClickFactor = _timewarp;
            }
            else if (_timewarp > 1 && app.Session != null)
            {
                app.Session.Driver.ClockClickFactor = 1;
            }

            if (_walkTo < 0)
            {
                _walkTo = 0;
                string[] args = Environment.GetCommandLineArgs();
                for (int i = 0; i < args.Length - 1; i++)
                {
                    if (string.Equals(args[i], "-openat-walkto", StringComparison.OrdinalIgnoreCase))
                    {
                        int.TryParse(args[i + 1], out _walkTo);
                    }

                    if (string.Equals(args[i], "-openat-walkday", StringComparison.OrdinalIgnoreCase))
                    {
                        int.TryParse(args[i + 1], out _walkDay);
                    }

                    if (string.Equals(args[i], "-openat-walkat", StringComparison.OrdinalIgnoreCase))
                    {
                        int.TryParse(args[i + 1], out _walkAt);
                    }
                }
            }

            World world = app.Session?.World;
            if (_evening < 0)
            {
                _evening = Array.IndexOf(Environment.GetCommandLineArgs(), "-openat-evening") < 0 ? 0 : 1;
            }

            // 540000 is the same working-day start used for room 107. The hook fires once, after
            // that time has passed.
            if (_evening == 1 && world != null && world.Clock.State == DayState.Working
                && world.Clock.Time > GameClock.DayStart)
            {
                Debug.Log($"OpenAT flow: evening hook: {world.Execute(new CallItADayCommand(world.LocalPlayer))}");
                _evening = 2;
            }

            if (_walkTo > 0 && world?.Hall != null && world.Clock.Date >= _walkDay
                && world.Clock.State == DayState.Working
                && world.Clock.Time > GameClock.DayStart + _walkAt * GameClock.UnitsPerMinute)
            {
                CommandResult result = world.Execute(new WalkToRoomCommand(world.LocalPlayer, _walkTo));
                Debug.Log($"OpenAT flow: walk to room {_walkTo}: {result}");
                _walkTo = 0;
                // After the walk the time warp ends for good, so the scene plays at normal speed.
                _timewarp = 1;
                app.Session.Driver.ClockClickFactor = 1;
            }
        }

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
        private static void Create()
        {
            var go = new GameObject("OpenAT.GameFlow");
            // The object survives scene loads, so one director and its subscriptions last for the
            // whole application.
            DontDestroyOnLoad(go);
            go.AddComponent<GameFlow>();
        }

        private static GameApp App => GameApp.Instance;

        /// <summary>Registers the briefing recorder before the first scene loads.</summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.BeforeSceneLoad)]
        private static void RegisterSystems()
        {
            BriefingRecorder.Register();
        }

        /// <summary>Ends the local player's day.</summary>
        public static void CallItADay(GameApp app)
        {
            GameSession session = app.Session;
            if (session != null)
            {
                session.World.Execute(new CallItADayCommand(session.World.LocalPlayer));
            }
        }

        /// <summary>
        /// The briefing is over: start the working day and leave the briefing rooms (107, 108)
        /// if one of them is on screen.
        /// </summary>
        public static void EndBriefing(GameApp app)
        {
            GameSession session = app.Session;
            if (session == null)
            {
                return;
            }

            session.World.Execute(new StartWorkingDayCommand());
            // Only the briefing rooms are left here. Any other room on screen stays open.
            if (app.Rooms.CurrentRoom is 107 or 108)
            {
                app.Rooms.LeaveAll();
            }
        }

        private void Update()
        {
            GameApp app = App;
            if (app == null)
            {
                return;
            }

            TestHooks(app);

            if (_debugFlow && Time.frameCount % 120 == 0)
            {
                var flowSb = new System.Text.StringBuilder("OpenAT flow: screens");
                foreach (GameScreen s in app.Screens.All)
                {
                    flowSb.Append(' ').Append(s.GetType().Name);
                }
                flowSb.Append(" rooms ").Append(string.Join(",", app.Rooms.Locations));
                World shown = app.Session?.World;
                if (shown?.Hall != null)
                {
                    HallPlayer hp = shown.Hall.Players[shown.LocalPlayer];
                    Person me = shown.Hall.PlayerPerson(shown.LocalPlayer);
                    flowSb.Append(" | ").Append(shown.Clock.ClockText)
                        .Append(" room ").Append(hp.Room)
                        .Append(" direct ").Append(hp.DirectToRoom)
                        .Append(" ex ").Append(hp.ExRoom)
                        .Append(" wait ").Append(hp.WaitForRoom)
                        .Append(" thrown ").Append(hp.ThrownOutOfRoom)
                        .Append(" walkToPlayer ").Append(hp.IsWalkingToPlayer)
                        .Append(" busy107 ").Append(shown.Hall.RoomBusy[107])
                        .Append(" me ").Append(me);
                }
                Debug.Log(flowSb.ToString());
            }

            World world = app.Session?.World;
            if (!ReferenceEquals(world, _world))
            {
                Bind(world);
            }

            if (world == null || app.Assets == null)
            {
                return;
            }

            // A hall can appear after Bind, so it is wired as soon as it is seen.
            if (world.Hall != null && !ReferenceEquals(world.Hall, _wiredHall))
            {
                Wire(world, world.Hall);
            }

            // While the options screen is up, the day scenes and room windows wait.
            foreach (GameScreen s in app.Screens.All)
            {
                if (s is OptionsScreen)
                {
                    return;
                }
            }

            GameClock clock = world.Clock;
            bool hasBase = HasAirportBase(app);

            // The evening screen takes over in the frame after EveningStarted. It is checked
            // before the deferred room and briefing logic so that neither can open a room over it.
            if (_eveningPending)
            {
                _eveningPending = false;
                ClosePhone(app);
                // Room 8 is the evening screen. When it is already current, nothing is closed or
                // re-entered.
                if (app.Rooms.CurrentRoom != RoomIds.Abend)
                {
                    app.Rooms.LeaveAll();
                    if (!app.Rooms.Enter(RoomIds.Abend))
                    {
                        Debug.Log("OpenAT: no evening screen");
                    }
                }

                return;
            }

            // The deferred room is opened only if the local player is still in it according to the
            // hall. A request that the player has since walked away from is dropped.
            if (_deferredRoom != 0 && TutorialEngine.RoomWindowsAllowed(world))
            {
                int deferred = _deferredRoom;
                // Clearing the deferred room before entering means a failed Enter is not retried
                // on every frame.
                _deferredRoom = 0;
                if (world.Hall == null || world.Hall.Players[world.LocalPlayer].Room == deferred)
                {
                    app.Rooms.Enter(deferred);
                }
            }

            // A frozen clock on the first day with the tutorial running and a base screen up
            // only keeps the hall going.
            if (clock.State == DayState.Loading && clock.Frozen && clock.Date == 0
                && TutorialEngine.Running(world)
                && hasBase)
            {
                if (world.Hall != null)
                {
                    PumpHall(app, world);
                }

                return;
            }

            if (clock.State == DayState.Loading && clock.Frozen)
            {
                int current = app.Rooms.CurrentRoom;
                // While the briefing holds the screen, the date is marked as briefed, so leaving
                // the briefing does not raise it a second time.
                if (current is 107 or 108)
                {
                    // The briefing has the screen.
                    ReleaseStartWait(app);
                    _briefedDate = clock.Date;
                    return;
                }

                // Room 8 is kept out of this shortcut so that the evening screen does not start
                // the next day.
                if (!hasBase && current != 8)
                {
                    // Without a base screen but with a room open, the day starts at once and
                    // the local player stops where he stands.
                    if (app.Rooms.Locations.Count > 0)
                    {
                        world.Execute(new StartWorkingDayCommand());
                        Person person = world.Hall?.PlayerPerson(world.LocalPlayer);
                        if (person != null)
                        {
                            world.Execute(new WalkToTileCommand(
                                world.LocalPlayer, HallState.TileOfPosition(person.Position)));
                        }
                    }

                    return;
                }

                // Once a date has had its briefing, the frozen clock only waits until the day is
                // started elsewhere.
                if (_briefedDate == clock.Date && current != 8)
                {
                    return;
                }

                // The walk happens only on day 0, with the hall present, no room open and the walk
                // not yet done. On any other day the briefing opens directly.
                if (clock.Date == 0 && world.Hall != null && current != 8
                    && app.Rooms.Locations.Count == 0 && _startWalk >= 0)
                {
                    if (_startWalk == 0)
                    {
                        // First pass: every player still in the game walks to room 107, so the
                        // day visibly begins from the hall. The walk holds the wait counter.
                        foreach (Player player in world.Players)
                        {
                            if (!player.IsOut)
                            {
                                world.Execute(new WalkToRoomCommand(player.Index, 107));
                            }
                        }

                        _startWalkSince = Time.unscaledTime;
                        _startWalk = 1;
                        if (!_startWaitHeld)
                        {
                            app.Ui.WaitCounter++;
                            _startWaitHeld = true;
                        }
                    }

                    // Escape, space, a right click or a pad's left button skip the walk when the
                    // option allows it.
                    InputState input = app.InputNow;
                    // The 0.5 second delay keeps the key press that started the game from also
                    // skipping the walk.
                    bool skip = world.Options.SkipStartWalk
                        && (Time.unscaledTime - _startWalkSince) > 0.5f
                        && (input.Escape || input.Space || input.RightDown
                            || (input.PadActive && input.LeftDown));
                    // A missing or confused view must not strand the start of a real day:
                    // after the safety bound the walk is abandoned like a skip.
                    if (!skip && Time.unscaledTime - _startWalkSince < 60f)
                    {
                        PumpHall(app, world);
                        return;
                    }

                    // A skip and a timeout end the walk in the same way: it is marked done and the
                    // wait hold is dropped.
                    _startWalk = -1;
                    ReleaseStartWait(app);
                }

                _briefedDate = clock.Date;
                ClosePhone(app);
                app.Rooms.LeaveAll();
                // Room 107 is the briefing. If it cannot be entered, the day has to start here, or
                // the frozen clock would never move.
                if (!app.Rooms.Enter(RoomIds.Aufsicht))
                {
                    // No briefing screen: start the day from the desk.
                    world.Execute(new StartWorkingDayCommand());
                }

                return;
            }

            if (world.Hall != null)
            {
                PumpHall(app, world);
            }
        }

        private static bool HasAirportBase(GameApp app)
        {
            foreach (GameScreen screen in app.Screens.All)
            {
                // Room screens also host a status bar, so they are excluded to find a real base
                // screen.
                if (screen is IStatusBarHost && screen is not RoomScreen)
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>Closes the phone screen if it is open.</summary>
        private static void ClosePhone(GameApp app)
        {
            if (app.Rooms.Phone == null)
            {
                return;
            }

            app.Screens.Remove(app.Rooms.Phone);
            app.Rooms.Phone = null;
        }

        private void Bind(World w)
        {
            // Subscriptions to the old world are disposed first, so its events cannot reach state
            // that now belongs to the new world.
            foreach (IDisposable s in _subs)
            {
                s.Dispose();
            }

            _subs.Clear();
            _aiInRoom.Clear();
            _eveningPending = false;
            _briefedDate = -1;
            // A scenario skips the opening walk. Any other new session needs it again.
            _startWalk = _scenarioStep > 0 ? -1 : 0;

            // The start walk's counted hold belongs to the session it was raised for; a new
            // session must not inherit the old one's WaitCounter.
            if (_startWaitHeld && App != null)
            {
                ReleaseStartWait(App);
            }

            _deferredRoom = 0;
            _world = w;
            if (w == null)
            {
                RoomHost.WalkHandler = null;
                return;
            }

            BriefingRecorder.Ensure(w);

            _subs.Add(w.Events.Subscribe<EveningStarted>(_ => _eveningPending = true));
            _subs.Add(w.Events.Subscribe<RoomRequested>(OnRoomRequested));
            _subs.Add(w.Events.Subscribe<HallRequest>(OnHallRequest));
            // _wiredHall is reset so that a hall which appears later in this world is wired by
            // Update.
            _wiredHall = null;
            RoomHost.WalkHandler = null;
            if (w.Hall != null)
            {
                Wire(w, w.Hall);
            }
        }

        private HallState _wiredHall;

        private void Wire(World w, HallState h)
        {
            _wiredHall = h;
            // The delegates read App at call time, not at wiring. A later GameApp instance, or
            // none at all, is seen without wiring again.
            h.UiBusy = p => p == w.LocalPlayer && UiBusy(App);
            h.IsRoomBusy = (room, except) => IsRoomBusy(App, w, room, except);

            // RoomHost walks the local player into a room through the hall.
            RoomHost.WalkHandler = room =>
                w.Hall?.Players[w.LocalPlayer] != null
                && w.Execute(new WalkToRoomCommand(w.LocalPlayer, room)).Ok;
        }

        /// <summary>
        /// While this is true the hall does not offer the local player requests: the phone is
        /// open, a dialog or menu is open in the current room, or a base screen's menu is open.
        /// </summary>
        public static bool UiBusy(GameApp app)
        {
            if (app == null)
            {
                return false;
            }

            if (app.Rooms.Phone != null)
            {
                return true;
            }

            RoomScreen room = app.Rooms.Current;
            if (room != null && (room.IsDialogOpen || (room.Menus != null && room.Menus.IsOpen)))
            {
                return true;
            }

            foreach (GameScreen screen in app.Screens.All)
            {
                // RoomScreen menus are checked above.
                if (screen is IStatusBarHost host && screen is not RoomScreen
                    && host.Menus != null && host.Menus.IsOpen)
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Whether another player uses a room: rooms 0 and 1 never count, room 107 is free at
        /// the exact time 540000, the local player counts by the rooms the front end has open
        /// and the others by where the hall puts them.
        /// </summary>
        public static bool IsRoomBusy(GameApp app, World w, int room, int except)
        {
            if (room is 1 or 0)
            {
                return false;
            }

            // Room 107 is free at exactly 540000 because that is when every player is inside it
            // together for the briefing. Any other time uses the normal check.
            if (room == RoomIds.Aufsicht && w.Clock.Time == GameClock.DayStart)
            {
                return false;
            }

            // The loop covers players 0 to 3 only, so Players must hold at least four entries.
            for (int p = 0; p < 4; p++)
            {
                if (p == except || w.Players[p].IsOut)
                {
                    continue;
                }

                // For the local player, busy means the rooms the front end has open, not the
                // hall's position for him. A window still open in front therefore keeps its room
                // busy.
                if (p == w.LocalPlayer && app != null)
                {
                    foreach (int other in app.Rooms.Locations)
                    {
                        if (other == room)
                        {
                            return true;
                        }
                    }
                }
                else if (w.Hall != null && w.Hall.Players[p].Room == room)
                {
                    return true;
                }
            }

            return false;
        }

        private void OnRoomRequested(RoomRequested e)
        {
            GameApp app = App;
            World w = _world;
            if (app == null || w == null)
            {
                return;
            }

            if (e.Player != w.LocalPlayer)
            {
                // Another human player in a room is sent back to the hall after
                // ComputerRoomMinutes (see PumpHall).
                if (!w.Players[e.Player].IsComputer)
                {
                    // Computer players never get an entry, so the hall alone returns them. The
                    // expiry adds whole thousands of clock units. At a time of 600000 with the
                    // default of 10, the player is sent back once the time reaches 610000.
                    _aiInRoom.Add((e.Player, w.Clock.Date, w.Clock.Time + ComputerRoomMinutes * GameClock.UnitsPerMinute));
                }

                return;
            }

            Debug.Log($"OpenAT flow: hall requests room {e.Room}");
            if (!TutorialEngine.RoomWindowsAllowed(w))
            {
                _deferredRoom = e.Room;
                return;
            }

            if (!app.Rooms.Enter(e.Room))
            {
                // Screens we would need are missing: send the player back so he is not stuck.
                Debug.Log($"OpenAT: room {e.Room} requested by the hall is not available");
                w.Execute(new ReturnToHallCommand(e.Player));
            }
        }

        private void OnHallRequest(HallRequest e)
        {
            GameApp app = App;
            World w = _world;
            if (app == null || w == null || e.Player != w.LocalPlayer)
            {
                return;
            }

            // Kind 13 is handled before the menu check, so it is applied even while a menu is
            // open.
            if (e.Kind == 13)
            {
                // Stayed too long in one room: out you go.
                Debug.Log($"OpenAT flow: stayed too long in room {e.Room}");
                app.Rooms.LeaveFrom(e.Room);
                return;
            }

            MenuHost menus = TopHost(app)?.Menus;
            // An already open menu drops the request rather than stacking a second one.
            if (menus == null || menus.IsOpen)
            {
                return;
            }

            var at = new Vector2Int(320, 220);
            HallPlayer hallPlayer = w.Hall?.Players[e.Player];
            switch (e.Kind)
            {
                case 1:
                {
                    // Doorbell: only on a working day, offering to call it a day.
                    if (w.Clock.State != DayState.Working)
                    {
                        return;
                    }

                    menus.Open(RequestMenu.Create(RequestMenu.CallItADay, null, () => CallItADay(app), null), at, 0.17f);
                    return;
                }
                case 2:
                    menus.Open(new FilofaxMenu(2), at, 0.17f);
                    return;
                case 3:
                    menus.Open(new FluegeMenu(), at, 0.175f);
                    return;
                case 4:
                {
                    // Vending machine: the sound tells whether the player got a Red Bull.
                    var vend = new UseVendingMachineCommand(e.Player);
                    if (!w.Execute(vend).Ok)
                    {
                        return;
                    }

                    app.Audio.Play(vend.GotRedBull ? "SOUND/vending.raw" : "SOUND/fused.raw",
                        app.Audio.GlobalAmbient);
                    return;
                }
                case 5:
                case 6:
                {
                    // The requesting room's airline names the line; the reply walks to the room
                    // the player was thrown out of, or to his own office.
                    int rival = e.Room / 10 - 1;
                    object[] names = { rival >= 0 && rival < 4 ? w.Players[rival].Airline : "" };
                    // The target is fixed when the menu opens, not when the player replies.
                    int room = hallPlayer != null
                        ? hallPlayer.ThrownOutOfRoom
                        : RoomIds.OfficeOf(e.Player);
                    menus.Open(
                        RequestMenu.Create(
                            e.Kind == 5 ? 5 : 10,
                            names,
                            () => w.Execute(new WalkToRoomCommand(e.Player, room)),
                            null),
                        at, 0.17f);
                    return;
                }
                case 7:
                case 9:
                {
                    // Wait for the room, or stop waiting.
                    object[] names = { w.Players[e.Player].Airline };
                    int room = e.Room;
                    menus.Open(
                        RequestMenu.Create(
                            e.Kind == 7 ? 2 : 11,
                            names,
                            () => w.Execute(new WaitForRoomCommand(e.Player, room)),
                            () => w.Execute(new WaitForRoomCommand(e.Player, 0))),
                        at, 0.17f);
                    return;
                }
                case 8:
                    menus.Open(RequestMenu.Create(RequestMenu.Forbidden, null, null, null), at, 0.17f);
                    return;
                case 10:
                    menus.Open(new ClosedMenu(e.Arg), at, 0.17f);
                    return;
                case 12:
                    // A computer rival calls back.
                    if (e.Room is >= 0 and < 4 && w.Players[e.Room].IsComputer
                        && !RivalCallScreen.IsOpen(app))
                    {
                        app.Screens.Push(new RivalCallScreen(e.Room, false, true)
                        {
                            TopicPending = false,
                        });
                        return;
                    }
                    // Kind 12 falls through to end the talk when the rival is not a computer
                    // player or a call screen is already open.
                    break;
                default:
                    return;
            }

            // No rival screen to show: end the talk.
            w.Execute(new EndTalkCommand(e.Player));
        }

        /// <summary>The screen that owns the room windows (desk, hall or guest office).</summary>
        private static IStatusBarHost TopHost(GameApp app)
        {
            if (app.Rooms.Current != null)
            {
                return app.Rooms.Current;
            }

            var screens = app.Screens.All;
            // The search runs from the top of the stack down, so the most recently pushed base
            // screen wins.
            for (int i = screens.Count - 1; i >= 0; i--)
            {
                // The topmost base screen.
                if (screens[i] is IStatusBarHost host)
                {
                    return host;
                }
            }

            return null;
        }

        private void PumpHall(GameApp app, World w)
        {
            // Players the front end holds in a room go back to the hall once their time is up,
            // the date changes or the working day is over.
            for (int i = _aiInRoom.Count - 1; i >= 0; i--)
            {
                (int player, int date, int millis) = _aiInRoom[i];
                // Any one of three conditions ends the hold: a later date, the time reached, or a
                // clock state other than Working. So a hold raised late in the day ends at the
                // evening even if its time never comes.
                if (w.Clock.Date > date || w.Clock.Time >= millis || w.Clock.State != DayState.Working)
                {
                    w.Execute(new ReturnToHallCommand(player));
                    _aiInRoom.RemoveAt(i);
                }
            }

            // The local player waits in the hall for a room that is free now: walk in.
            HallPlayer hallPlayer = w.Hall.Players[w.LocalPlayer];
            // Before walking in, the wait is cleared. Then the next frame does not see the same
            // free room again and issue a second walk while the first is under way.
            if (hallPlayer.WaitForRoom != 0 && hallPlayer.InHall
                && w.Clock.State == DayState.Working
                && !IsRoomBusy(app, w, hallPlayer.WaitForRoom, w.LocalPlayer))
            {
                int room = hallPlayer.WaitForRoom;
                w.Execute(new WaitForRoomCommand(w.LocalPlayer, 0));
                w.Execute(new WalkToRoomCommand(w.LocalPlayer, room));
            }
        }
    }
}
