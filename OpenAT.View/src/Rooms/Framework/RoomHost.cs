using System;
using System.Collections.Generic;
using OpenAT.Sim.Core;
using OpenAT.View.Boot;
using OpenAT.View.Screens;
using OpenAT.View.UI;
using OpenAT.View.UI.Dialog;
using UnityEngine;

namespace OpenAT.View.Rooms.Framework
{
    /// <summary>
    /// Wires the rooms into the game's screen stack — a queue of open rooms,
    /// up to 10 deep; only the topmost room is shown.
    /// </summary>
    public sealed class RoomHost
    {
        /// <summary>The longest queue the game keeps.</summary>
        public const int MaxDepth = 10;

        private readonly GameApp _app;
        // set when the next entry into the own office should go on to the globe
        public bool WalkToGlobe;
        /// <summary>Optional handler for <see cref="WalkTo"/>: when it takes the room, the queue is
        /// only given up and the room is not entered.</summary>
        public static Func<int, bool> WalkHandler;
        // collapses the variants of a room: every office is one, and so are the personnel rooms
        private static int Collapse(int room)
        {
            // Every office collapses to 10 and the personnel rooms 21, 31 and 41 to 11, so a visit
            // to any variant counts for all of them.
            if (RoomIds.IsOffice(room)) return 10;
            switch (room)
            {
                case 21: case 31: case 41: return 11;
                default: return room;
            }
        }
        /// <summary>The rooms the player has been in, kept with the local player's extensions.</summary>
        private HashSet<int> Visited
        {
            get
            {
                var p = _app.Session?.Local;
                // Without a session, visits go to a throwaway set and are not kept with any
                // player.
                if (p == null) return _noSession;
                // A missing entry or one of another type is replaced by a new empty set, so the
                // getter never returns null.
                if (!p.Extensions.TryGetValue(RoomVisits, out var v) || !(v is HashSet<int> s))
                    p.Extensions[RoomVisits] = s = new HashSet<int>();
                return s;
            }
        }
        private readonly HashSet<int> _noSession = new HashSet<int>();
        /// <summary>Whether the player has been in the room (or one of its variants).</summary>
        public bool WasVisited(int room) => Visited.Contains(Collapse(room));
        public void MarkVisited(int room) => Visited.Add(Collapse(room));

        public RoomHost(GameApp app) { _app = app; }

        /// <summary>The topmost room screen (the airport base excepted), or null.</summary>
        public RoomScreen Current { get; private set; }

        /// <summary>The room on top of the queue; an empty queue counts as the airport (room 1).</summary>
        public int CurrentRoom => _stack.Count > 0 ? _stack[_stack.Count - 1] : 1;

        /// <summary>Screen fades can be switched off; early in the day they are skipped,
        /// except on the first day.</summary>
        private bool FadeAllowed
        {
            get
            {
                // The "OpenAT.Fade" pref defaults to 1; only a stored 0 turns fades off.
                if (PlayerPrefs.GetInt("OpenAT.Fade", 1) == 0) return false;
                GameClock clock = _app.Session?.World.Clock;
                // With no clock, fades are allowed; otherwise only after 09:00, or at any hour
                // when Date is 0.
                return clock == null || clock.Hour > 9 || clock.Date == 0;
            }
        }

        private void Fade(int room)
        {
            // Room 7 is never faded.
            if (room != 7 && FadeAllowed)
                _app.Ui.Fade.Start(_app.Screen);
        }

        /// <summary>Forget the queue, the current room and any call.</summary>
        public void Reset()
        {
            _stack.Clear();
            Current = null;
            Phone = null;
            WalkToGlobe = false;
        }

        /// <summary>A room screen that was pushed from outside takes its place on the queue.</summary>
        internal void Attach(RoomScreen room)
        {
            // Attaching the same screen again changes nothing; a room id already queued is not
            // added twice.
            if (Current == room) return;
            Current = room;
            int id = room.RoomId;
            if (!_stack.Contains(id)) _stack.Add(id);
        }

        public bool Enter(int room)
        {
            // A room already on the queue is refused, so each id appears at most once, and the
            // queue never grows past MaxDepth.
            if (_stack.Contains(room) || _stack.Count >= MaxDepth) return false;
            // walking to the globe: the own office goes on the queue, then the globe opens above it
            var session = _app.Session;
            // The globe detour needs room 6 to be registered, not yet queued and room on the queue
            // for both; otherwise the office is entered as usual and WalkToGlobe stays set.
            if (WalkToGlobe && session != null && room == RoomIds.OfficeOf(session.World.LocalPlayer)
                && RoomRegistry.Has(RoomIds.Globe) && !_stack.Contains(RoomIds.Globe) && _stack.Count + 1 < MaxDepth)
            {
                WalkToGlobe = false;
                // The office id is queued without creating its screen, so leaving the globe
                // recreates the office from the queue.
                if (Current != null) _app.Screens.Remove(Current);
                Current = null;
                _stack.Add(room);
                // The checks above leave room 6 free and a place for it on the queue, so the
                // recursive Enter(RoomIds.Globe) opens the globe.
                return Enter(RoomIds.Globe);
            }

            var screen = RoomRegistry.Create(room);
            // An unregistered room leaves the queue, the current screen and WalkToGlobe as they
            // were.
            if (screen == null)
            {
                UnityEngine.Debug.Log($"OpenAT: room {room} not implemented");
                return false;
            }
            Fade(room);
            // Only the top room is kept on the screen stack; the one below is removed and
            // recreated when it comes back on top.
            if (Current != null) _app.Screens.Remove(Current);
            _stack.Add(room);
            Current = screen;
            _app.Screens.Push(screen);
            return true;
        }

        /// <summary>Leave the current room, back along the queue.</summary>
        public void Leave()
        {
            if (_stack.Count == 0) return;
            int top = _stack[_stack.Count - 1];
            // The fade starts before the screens change, using the room being left.
            Fade(top);
            _stack.RemoveAt(_stack.Count - 1);
            if (Current != null) _app.Screens.Remove(Current);
            Current = null;
            // The advisors are silenced on every leave, whether or not the player reaches the
            // hall.
            _app.Advisors.NoComments();
            if (_stack.Count > 0)
            {
                // The room below is built anew from its id, so it does not keep the state it had
                // before it was covered.
                var below = RoomRegistry.Create(_stack[_stack.Count - 1]);
                if (below != null)
                {
                    Current = below;
                    _app.Screens.Push(below);
                    return;
                }
                // If the room below can't be created, the whole queue is dropped and the player
                // goes back to the hall.
                _stack.Clear();
            }
            BackInHall();
            // The base is pushed only after BackInHall, so handlers of ReturnedToAirport run
            // before the hall or lobby screen is there.
            EnsureAirportBase();
        }

        /// <summary>Leaving the rooms: the local player returns to the hall, the ambient sound
        /// comes back to full volume and <see cref="ReturnedToAirport"/> fires.</summary>
        private void BackInHall()
        {
            var world = _app.Session?.World;
            if (world?.Hall != null)
                UnityEngine.Debug.Log("OpenAT flow: back in the hall: "
                    + world.Execute(new OpenAT.Sim.Hall.ReturnToHallCommand(world.LocalPlayer)));
            _app.Audio.SetGlobalAmbientVolume(100);
            ReturnedToAirport?.Invoke();
        }

        /// <summary>Raised when the last room was left and the player is back at the airport.</summary>
        public event System.Action ReturnedToAirport;

        /// <summary>Give up the queue and come back to the airport.
        /// The queue is emptied without asking the rooms.</summary>
        public void LeaveAll()
        {
            // With an empty queue nothing happens: no fade, no hall return and no event.
            if (_stack.Count == 0) return;
            Fade(CurrentRoom);
            _stack.Clear();
            if (Current != null) _app.Screens.Remove(Current);
            Current = null;
            BackInHall();
            EnsureAirportBase();
        }

        /// <summary>Leave the given room together with every room above it on the queue.</summary>
        public void LeaveFrom(int room)
        {
            int i = _stack.IndexOf(room);
            if (i < 0) return;
            // Index 0 means the whole queue is left, so this goes to LeaveAll rather than popping
            // down to an empty queue.
            if (i == 0) { LeaveAll(); return; }
            while (_stack.Count > i + 1) _stack.RemoveAt(_stack.Count - 1);
            // After the trim the given room is on top, and Leave pops it and recreates the one
            // below.
            Leave();
        }

        /// <summary>Each global hotkey: push the room on, or close it again (open → the button closes).</summary>
        public void ToggleRoom(int room)
        {
            // Pressing the key of the top room closes it; a room lower in the queue gets Enter,
            // which refuses it.
            if (CurrentRoom == room) Leave();
            else Enter(room);
        }

        /// <summary>Give up the queue and enter the room, unless <see cref="WalkHandler"/> takes it.</summary>
        public void WalkTo(int room)
        {
            // The queue is given up in both cases; the handler only decides whether the room is
            // entered as well.
            if (WalkHandler != null && WalkHandler(room)) { LeaveAll(); return; }
            LeaveAll();
            Enter(room);
        }

        /// <summary>Pushes the airport base when no screen other than rooms and calls is left.</summary>
        private void EnsureAirportBase()
        {
            int bases = 0;
            foreach (GameScreen screen in _app.Screens.All)
                if (!(screen is RoomScreen) && !(screen is PhoneCallScreen)) bases++;
            if (bases == 0) _app.Screens.Push(CreateAirportBase());
        }

        // ---- phone ----

        /// <summary>Set and held by the phone screen for the length of a call.</summary>
        public PhoneCallScreen Phone { get; internal set; }

        /// <summary>Whether a talker can be called: the talker's room exists, the player is not
        /// in it already, and the clock is within the room's phone hours.</summary>
        public bool PhoneReachable(int talker)
        {
            var info = Talkers.Get(talker);
            if (info == null || info.Room < 0 || !RoomRegistry.Has(info.Room)) return false;
            // A talker can't be called from inside their own room.
            if (CurrentRoom == info.Room) return false;
            var clock = _app.Session?.World.Clock;
            // Without a clock every reachable room counts as open.
            if (clock == null) return true;
            int hour = clock.Hour, weekday = clock.Weekday;
            switch (info.Room)
            {
                case 104:
                    // Room 104 answers from 11:00 on, except on weekday 6.
                    return hour >= 11 && weekday != 6;
                case 102:
                    // Rooms 102 and 109 answer only on weekdays 0 to 4, from 11:00 and 12:00 on.
                    return hour >= 11 && weekday < 5;
                case 105: // only before 16:00
                    return hour < 16;
                case 109:
                    return hour >= 12 && weekday < 5;
                default:
                    return true;
            }
        }

        /// <summary>Calls a talker: a busy tone when the talker can't be reached, else a dial
        /// tone and the phone screen; par1 is an optional dialog entry.</summary>
        public bool PhoneCall(int talker, int par1 = -1)
        {
            // Only one call at a time; a second call while Phone is set gets the busy tone.
            if (Phone != null || !PhoneReachable(talker))
            {
                _app.Audio.Play("SOUND/busy.raw", 1f);
                return false;
            }
            var room = RoomRegistry.Create(Talkers.Get(talker).Room);
            if (room == null) { _app.Audio.Play("SOUND/busy.raw", 1f); return false; }
            _app.Audio.Play(UnityEngine.Random.value < 0.5f ? "SOUND/dial1.raw" : "SOUND/dial2.raw", 1f);
            // Every connected call is booked through Book(-1, 3200, null) before the screen opens;
            // a refused call books nothing.
            _app.Session?.Local.Book(-1, 3200, null);
            var screen = new PhoneCallScreen(room, talker, par1);
            // Phone is set before the push and cleared by the call screen when it has rolled out.
            Phone = screen;
            _app.Screens.Push(screen);
            return true;
        }
        /// <summary>The screen at the bottom of the stack — the hall, or the lobby
        /// when there is no hall screen.</summary>
        public static Func<OpenAT.View.UI.GameScreen> CreateAirportBase =
            () => ScreenFactory.Create("hall") ?? new LobbyScreen();
        // the key the visited rooms are kept under in the player's extensions
        private const string RoomVisits = "openat.visitedRooms";
        /// <summary>The rooms the player currently has open, in queue order — for a save.</summary>
        public IReadOnlyList<int> Locations => _stack;
        /// <summary>Rebuild a saved run's queue: the top room's screen is recreated and
        /// pushed; ids that are no longer known rooms are left out.</summary>
        public void Restore(IEnumerable<int> rooms)
        {
            Reset();
            foreach (int room in rooms)
            {
                // Rooms 0 and 1 are the airport itself and are never queued; duplicates and
                // anything past MaxDepth are dropped, as Enter would.
                if (room == 1 || room == 0 || !RoomRegistry.Has(room)) continue;
                if (_stack.Contains(room) || _stack.Count >= MaxDepth) continue;
                _stack.Add(room);
            }
            if (_stack.Count == 0) return;
            var screen = RoomRegistry.Create(_stack[_stack.Count - 1]);
            // If the top room can't be built, the restored queue is dropped and nothing is pushed.
            if (screen == null) { _stack.Clear(); return; }
            Current = screen;
            _app.Screens.Push(screen);
        }
        private readonly List<int> _stack = new List<int>();
    }
}
