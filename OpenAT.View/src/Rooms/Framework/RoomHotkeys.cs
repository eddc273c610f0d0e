using System.Collections.Generic;
using OpenAT.Formats;
using OpenAT.Sim;
using OpenAT.Sim.AI;
using OpenAT.Sim.Core;
using OpenAT.Sim.Hall;
using OpenAT.Sim.Tutorial;
using OpenAT.View.Boot;
using OpenAT.View.Screens;
using OpenAT.View.UI;
using OpenAT.View.UI.Menus;

namespace OpenAT.View.Rooms.Framework
{
    /// <summary>
    /// The game's global hotkeys: each letter opens its room in the current keyboard layout,
    /// and F2, Escape, F3 and F4 open the options. The room keys work between 08:00 and 18:00,
    /// outside the dialogs and menus, and not once the day has been called.
    /// </summary>
    public static class RoomHotkeys
    {
        /// <summary>The own office.</summary>
        public const int OwnOffice = 10;
        /// <summary>
        /// 11 stands for the own personnel room and is mapped to the player's real one in Go.
        /// </summary>
        public const int OwnPersonnel = 11;
        public const int Telescope = 118;

        /// <summary>
        /// _lastKey and _lastKeyTime hold the last room key for the double-press run; -10 makes the
        /// first press never count as one.
        /// </summary>
        private static char _lastKey;

        /// <summary>The keyboard layouts with their own letters.</summary>
        public enum Layout { GermanDutch, Portuguese, Other }

        public static Layout LayoutOf(TextResource.Language lang)
        {
            switch (lang)
            {
                case TextResource.Language.Portugues: return Layout.Portuguese;
                case TextResource.Language.Deutsch:
                case TextResource.Language.Nederla:   return Layout.GermanDutch;
                default:                              return Layout.Other;
            }
        }

        /// <summary>Which room a letter opens; 0 = no room is keyed to it.</summary>
        public static int Target(char key, Layout layout)
        {
            var table = layout == Layout.Portuguese ? Portuguese : layout == Layout.GermanDutch ? German : Other;
            // The tables hold upper-case letters only, so lower-case keys are folded first.
            char upper = char.ToUpperInvariant(key);
            return table.TryGetValue(upper, out int room) ? room : 0;
        }

        /// <summary>The letter that opens a room in the layout ('\0' when none does).</summary>
        public static char KeyFor(int target, Layout layout)
        {
            var table = layout == Layout.Portuguese ? Portuguese : layout == Layout.GermanDutch ? German : Other;
            foreach (var kv in table)
                if (kv.Value == target) return kv.Key;
            return '\0';
        }

        /// <summary>During the tutorial every global room key is ignored.</summary>
        public static bool TutorialBlocksGlobalKeys(World w)
            => w != null && TutorialEngine.Running(w);

        /// <summary>Without a world only an open dialog or menu blocks the keys; with one, the
        /// full <see cref="KeysAllowed"/> gate applies.</summary>
        public static bool GlobalKeysAllowed(GameApp app, World w, bool dialogOrMenuOpen)
        {
            // With no world, only the dialog check applies to options; room keys still need
            // KeysAllowed, which is false without a world.
            if (w == null) return !dialogOrMenuOpen;
            return KeysAllowed(app, w, dialogOrMenuOpen);
        }

        /// <summary>F2 outside the global gate: out of dialogs and menus, and once the clock is
        /// past its start.</summary>
        public static bool RoomF2Allowed(World w, bool dialogOrMenuOpen)
            => !dialogOrMenuOpen && (w == null || w.Clock.Time > GameClock.DayStart);

        /// <summary>F2 opens Options→Start whenever the global keys or <see cref="RoomF2Allowed"/>
        /// let it; Escape, F3 and F4 need the global gate. Returns true when a key opened the menu.</summary>
        public static bool HandleOptionKeys(GameApp app, InputState input, bool dialogOrMenuOpen)
        {
            // Only the first option key that qualifies is handled, in the order F2, Escape, F3,
            // F4.
            if (!input.Escape && !input.F2 && !input.F3 && !input.F4) return false;
            var world = app.Session?.World;
            bool global = GlobalKeysAllowed(app, world, dialogOrMenuOpen);
            // F2 may open the options in rooms 8 and 2 or outside the day hours, where the global
            // gate is closed.
            if (input.F2 && (global || RoomF2Allowed(world, dialogOrMenuOpen)))
            {
                app.OpenOptions(OptionsPage.Start);
                return true;
            }
            if (!global) return false;
            if (input.Escape) { app.OpenOptions(OptionsPage.Start); return true; }
            if (input.F3) { app.OpenOptions(OptionsPage.Load); return true; }
            if (input.F4) { app.OpenOptions(OptionsPage.Save); return true; }
            return false;
        }

        /// <summary>Whether a global key is live: only during the day between 08:00 and 18:00,
        /// outside dialogs and menus, before the day is called, outside the tutorial and rooms
        /// 8 and 2, and while the local player is neither walking to a player nor on the stairs.</summary>
        public static bool KeysAllowed(GameApp app, World w, bool dialogOrMenuOpen)
        {
            if (w == null || dialogOrMenuOpen) return false;
            GameClock clock = w.Clock;
            // Room keys need a clock past 540000, the Day state and an hour from 8 to 17.
            if (clock.Time <= GameClock.DayStart || clock.State != DayState.Day
                || clock.Hour < 8 || clock.Hour >= 18) return false;
            if (w.CallItADay || w.Local.CalledItADay || TutorialBlocksGlobalKeys(w)) return false;
            // Being in room 8 or room 2 blocks every global key.
            if (app.Rooms.CurrentRoom == 8 || app.Rooms.CurrentRoom == 2) return false;
            if (w.Hall != null)
            {
                HallPlayer me = w.Hall.Players[w.LocalPlayer];
                Person person = w.Hall.PlayerPerson(w.LocalPlayer);
                // IsWalkingToPlayer is -1 when no walk to a player is under way; any other value
                // blocks the keys.
                if (me.IsWalkingToPlayer != -1) return false;                                         // a player is walking
                if (person != null && OpenAT.Sim.Hall.RoomIds.IsStairs(person.StatePar)) return false; // on the stairs
            }
            return true;
        }

        /// <summary>Handles this frame's typed letters; true when one was consumed.</summary>
        public static bool Handle(GameApp app, InputState input, bool dialogOrMenuOpen)
        {
            if (input.Typed.Count == 0) return false;
            World w = app.Session?.World;
            Layout layout = LayoutOf(app.Assets.Language);
            bool handled = false;
            foreach (char chr in input.Typed)
            {
                char key = char.ToUpperInvariant(chr);
                int target = Target(key, layout);
                // The gate is checked again for every letter, since a previous letter may have
                // changed the current room.
                if (target == 0 || !KeysAllowed(app, w, dialogOrMenuOpen)) continue;
                // the same key twice in quick succession runs there
                float now = UnityEngine.Time.unscaledTime;
                // The time is recorded for every letter that maps to a room, even one then
                // refused, so a second quick press of it runs.
                bool run = key == _lastKey && now - _lastKeyTime < 0.3f; _lastKey = key; _lastKeyTime = now;
                // Shift with the key for 109 is ignored here, but it still counts as the last key
                // pressed.
                if (target == 109 && input.Shift) continue;
                if (Go(app, w, target, run)) handled = true;
            }
            return handled;
        }

        private static bool InQueue(GameApp app, int room)
        {
            foreach (int r in app.Rooms.Locations) if (r == room) return true;
            return false;
        }

        /// <summary>Travels to a global-key room from anywhere a key works (a bar entry).</summary>
        public static bool Travel(GameApp app, int target, bool run)
        {
            World w = app.Session?.World;
            return w != null && KeysAllowed(app, w, false) && Go(app, w, target, run);
        }

        /// <summary>Every room a global key serves in the layout.</summary>
        public static IEnumerable<int> Targets(Layout layout) =>
            layout == Layout.Portuguese ? Portuguese.Values : layout == Layout.GermanDutch ? German.Values : Other.Values;

        /// <summary>Checks the room's conditions, maps the key's room to the one to visit and
        /// walks there; rooms already on the queue are refused.</summary>
        private static bool Go(GameApp app, World w, int target, bool run)
        {
            int me = w.LocalPlayer;
            int difficulty = w.Difficulty;
            RoomHost rooms = app.Rooms;
            switch (target)
            {
                case 103:
                case 111:
                    if (!w.Rules.Get<IRobotFeatures>().Has(w, RobotFeature.Productivity)) return false;
                    break;
                case 115:
                    // Room 115 is only open at difficulty 5 or 20, and 121 only from difficulty 12
                    // up or at -1.
                    if (difficulty != 5 && difficulty != 20) return false;
                    break;
                case 85:
                case 104:
                    if (difficulty == 0) return false;
                    break;
                case 121:
                    if (difficulty < 12 && difficulty != -1) return false;
                    break;
                case 123:
                case 125:
                    // Rooms 123 and 125 need their rune in the hall layout; without a hall they
                    // are always allowed.
                    if (w.Hall != null && !w.Hall.Layout.HasRune(2033, target)) return false;
                    break;
                case Telescope:
                    if (InQueue(app, Telescope) || InQueue(app, 116)
                        || InQueue(app, 122)) return false;
                    // The telescope key opens 122 at difficulty 20 and 116 at difficulty 5; it is
                    // refused while any of the three is queued.
                    target = difficulty == 20 ? 122
                           : difficulty == 5 ? 116 : Telescope;
                    break;
                case OwnOffice:
                    target = RoomIds.OfficeOf(me);
                    if (InQueue(app, target)) return false;
                    // Going to the office directly cancels any pending globe detour.
                    rooms.WalkToGlobe = false;
                    break;
                case OwnPersonnel:
                    target = RoomIds.PersonalOf(me);
                    break;
                case 6:
                    if (InQueue(app, 6)) return false;
                    if (rooms.CurrentRoom == RoomIds.OfficeOf(me))
                        return rooms.Enter(6); // already in the office: open the globe directly
                    rooms.WalkToGlobe = true; // goes to the office first, then on to the globe
                    target = RoomIds.OfficeOf(me);
                    break;
            }
            // Mapped targets are checked again, so the personnel room and the globe's office are
            // refused while queued.
            if (InQueue(app, target)) return false;
            Walk(app, w, target, run);
            return true;
        }

        /// <summary>Without a hall, the room is opened through the host's own walk; otherwise
        /// the local player walks (or runs) there, and a closed room shows its menu.</summary>
        private static void Walk(GameApp app, World w, int room, bool run)
        {
            HallState hall = w.Hall;
            if (hall == null) { app.Rooms.WalkTo(room); return; }
            int me = w.LocalPlayer;
            int close = hall.ClosedMenu(room);
            bool stuck = hall.Players[me].IsStuck > 0; // a stuck player can't run
            // The command runs before LeaveAll, so the walk starts from the hall state the player
            // was in.
            CommandResult result = w.Execute(new WalkToRoomCommand(me, room, run && !stuck));
            // The queue is left even when the walk fails.
            app.Rooms.LeaveAll();
            UnityEngine.Debug.Log($"OpenAT hotkey: walk to {room}{(run ? " (run)" : "")}: {result}");
            // The closed-room menu opens only when the walk failed, the room has a closed menu and
            // no menu is already open.
            if (!result.Ok && close >= 0)
            {
                var menus = OpenAT.View.Airport.AirportScreen.Shown?.Menus;
                if (menus != null && !menus.IsOpen)
                    menus.Open(new ClosedMenu(close), new UnityEngine.Vector2Int(320, 220), 0.17f, false);
            }
        }

        // ---- layouts ----

        private static readonly Dictionary<char, int> German = new Dictionary<char, int>
        {
            { 'T', 111 }, { 'B', 10 },  { 'C', 84 },  { 'D', 80 },
            { 'E', 109 }, { 'G', 6 },   { 'U', 107 }, { 'S', 118 },
            { 'I', 101 }, { 'L', 103 }, { 'M', 102 }, { 'N', 115 },
            { 'P', 11 },  { 'R', 85 },  { 'F', 105 }, { 'K', 100 },
            { 'W', 110 }, { 'A', 104 }, { 'H', 121 }, { 'X', 125 }, { 'Y', 123 },
        };

        private static readonly Dictionary<char, int> Portuguese = new Dictionary<char, int>
        {
            { 'T', 111 }, { 'O', 10 },  { 'C', 84 },  { 'D', 80 },
            { 'I', 109 }, { 'G', 6 },   { 'U', 107 }, { 'S', 118 },
            { 'K', 101 }, { 'L', 103 }, { 'M', 102 }, { 'N', 115 },
            { 'P', 11 },  { 'R', 85 },  { 'E', 105 }, { 'B', 100 },
            { 'W', 110 }, { 'A', 104 }, { 'H', 121 },
        };

        private static readonly Dictionary<char, int> Other = new Dictionary<char, int>
        {
            { 'T', 111 }, { 'B', 100 }, { 'C', 84 },  { 'D', 80 },
            { 'E', 105 }, { 'G', 6 },   { 'U', 107 }, { 'S', 118 },
            { 'O', 10 },  { 'L', 103 }, { 'M', 102 }, { 'N', 115 },
            { 'P', 11 },  { 'R', 85 },  { 'I', 109 }, { 'K', 101 },
            { 'W', 110 }, { 'A', 104 }, { 'H', 121 }, { 'X', 125 }, { 'Y', 123 },
        };

        private static float _lastKeyTime = -10f;
    }
}
