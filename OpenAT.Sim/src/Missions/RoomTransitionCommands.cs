using OpenAT.Sim.Core;

namespace OpenAT.Sim.Missions
{
    /// <summary>
    /// A player ends the working day. Allowed while playing and after nine; once every
    /// human player still in the game has called it a day, the world does.
    /// </summary>
    public sealed class CallItADayCommand : ICommand<World>
    {
        public readonly int Player;

        public CallItADayCommand(int player) { Player = player; }

        public CommandResult Validate(World w)
        {
            // The range check runs before the array access, so an index outside 0..3 fails
            // validation instead of throwing.
            if (Player < 0 || Player >= 4 || w.Players[Player].IsOut) return CommandResult.Fail("bad-player");
            if (w.Clock.State != DayState.Playing) return CommandResult.Fail("not-playing");
            // 540000 is treated as nine o'clock; a time exactly equal to it is still refused.
            if (w.Clock.Time <= GameClock.DayStart) return CommandResult.Fail("before-nine");
            return CommandResult.Success;
        }

        public void Apply(World w)
        {
            w.Players[Player].CalledItADay = true;
            bool everyone = true;
            // Computer players and players who are out do not block the end of the day; only
            // humans still in the game must all have called it.
            foreach (var p in w.Players)
                if (!p.IsOut && p.IsHuman && !p.CalledItADay) everyone = false;
            if (everyone) w.CallItADay = true;
        }
    }

    /// <summary>
    /// The player leaves the morning briefing and starts the working day. The hall places
    /// the players after the briefing; unless a player is in office state 1, every human
    /// player still in the game then walks to their own room.
    /// </summary>
    public sealed class StartWorkingDayCommand : ICommand<World>
    {
        public CommandResult Validate(World w)
        {
            if (w.Clock.State != DayState.Morning) return CommandResult.Fail("not-morning");
            return CommandResult.Success;
        }

        public void Apply(World w)
        {
            w.StartWorkingDay();
            // Without a hall the day still starts; only the placing and walking are skipped.
            if (w.Hall == null) return;
            w.Hall.PlaceAfterBriefing();
            bool hostReported = false;
            // A single player in office state 1 stops every human from walking, not just that
            // player.
            foreach (var p in w.Players) if (!p.IsOut && p.OfficeState == 1) { hostReported = true; break; }
            foreach (var p in w.Players)
                if (!p.IsOut && p.Owner == HallPlayerOwner.Human && !hostReported)
                    w.Hall.WalkToRoom(p.Index, 10 + 10 * p.Index);
        }
    }

    /// <summary>
    /// The player waits for a room.
    /// </summary>
    public sealed class WaitForRoomCommand : ICommand<World>
    {
        public readonly int Player;
        public readonly int Room;

        public WaitForRoomCommand(int player, int room) { Player = player; Room = room; }

        public CommandResult Validate(World w)
        {
            if (w.Hall == null) return CommandResult.Fail("hall.none");
            // Player is bounded here but Room is stored unchecked.
            if (Player < 0 || Player >= 4) return CommandResult.Fail("bad-player");
            return CommandResult.Success;
        }

        public void Apply(World w) { w.Hall.Players[Player].WaitForRoom = Room; }
    }
}
