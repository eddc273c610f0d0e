using OpenAT.Sim.Hall;

namespace OpenAT.Sim.AI;

/// <summary>
/// ROBO_RUN_TO_ROOM's part that needs the rest of the game: is the room open,
/// is it there at all, and is it one a robot shares with every other player.
/// A World with a hall asks the hall; a World without one falls back to the
/// clock and the difficulty.
/// </summary>
public static class RobotRooms
{
    /// <summary>Opening-time gate for ROBO_RUN_TO_ROOM: too early, too late, the wrong weekday, or (security office) shut.</summary>
    public static bool IsClosed(World w, int room)
    {
        // The security-office check runs before the hall check, so a shut office closes room 123
        // with or without a hall.
        if (room == RoomIds.Security && !w.Rules.Get<IRivalActions>().SecurityOfficeOpen(w)) return true;
        if (w.Hall != null)
            return w.Hall.ClosedMenu(room) >= 0;
        int t = w.Clock.Time, wd = w.Clock.Weekday;
        return room switch
        {
            RoomIds.Shop1 => t < OpeningHours.DutyOpen || (wd is 5 or 6) && t > OpeningHours.DutyClose,
            RoomIds.ArabAir => t < OpeningHours.ArabOpen || wd == 6,
            RoomIds.LastMinute => t > OpeningHours.LastClose || wd == 5,
            RoomIds.Museum => t < OpeningHours.MuseOpen || wd is 5 or 6,
            RoomIds.Reisebuero => t > OpeningHours.ReisClose,
            RoomIds.Makler => t > OpeningHours.MaklClose,
            RoomIds.Werbung => (w.Difficulty >= 2 || w.Difficulty == -1) && (t < OpeningHours.WerbOpen || wd is 5 or 6),
            _ => false,
        };
    }

    /// <summary>Whether a room is there at all: from the hall's layout, or without a hall by difficulty and the travel holding.</summary>
    public static bool Exists(World w, int room)
    {
        if (w.Hall != null)
            return w.Hall.Layout.HasRune(RuneId.ToShop, room);
        return room switch
        {
            RoomIds.Nasa => w.Difficulty is 5 or 20,               // NASA
            RoomIds.Insel => w.Difficulty == 5,                     // Telescope
            RoomIds.LastMinute or RoomIds.Reisebuero => w.TravelHolding,
            _ => true,
        };
    }

    /// <summary>The shared rooms: every room from 80 up except 113 and 114.</summary>
    public static bool IsShared(int room) => room is >= 80 and not RoomIds.WcF and not RoomIds.WcM;
}
