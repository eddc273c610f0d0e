using OpenAT.Sim.Core;
using OpenAT.Sim.Hall;

namespace OpenAT.Sim.AI;

/// <summary>
/// The robot's tuning: the day's filler picks, what each action costs in work
/// ticks, where each one takes the robot, and the defaults the planner falls
/// back on.
/// </summary>
public sealed class RobotTuning
{
    /// <summary>The day's fillers, drawn until the day is full.</summary>
    public List<RobotAction> DefaultPicks = new()
    {
        RobotAction.Petrol, RobotAction.Broker, RobotAction.Sabotage, RobotAction.Sabotage,
        RobotAction.Office, RobotAction.Office, RobotAction.Bank, RobotAction.Bank,
        RobotAction.Personnel, RobotAction.Personnel, RobotAction.Kiosk,
        RobotAction.Mechanic, RobotAction.Mechanic, RobotAction.Museum, RobotAction.LastMinute,
        RobotAction.TravelAgency, RobotAction.Cargo, RobotAction.Cargo, RobotAction.DutyFree,
        RobotAction.Advertising, RobotAction.Advertising, RobotAction.Board, RobotAction.Telescope,
        RobotAction.Ricks, RobotAction.RouteBox, RobotAction.Nasa,
        RobotAction.Security, RobotAction.Security, RobotAction.Security,
        RobotAction.Designer, RobotAction.Designer,
    };

    /// <summary>
    /// Ticks spent working after each action; an action not listed here costs
    /// 100 (see <see cref="Work"/>).
    /// </summary>
    public Dictionary<RobotAction, int> WorkTicks = new()
    {
        [RobotAction.StartDay] = 100,
        [RobotAction.Office] = 100,
        [RobotAction.Personnel] = 100,
        [RobotAction.Broker] = 100,
        [RobotAction.Petrol] = 100,
        [RobotAction.Bank] = 100,
        [RobotAction.EmitShares] = 120,
        [RobotAction.Nasa] = 100,
        [RobotAction.Telescope] = 100,
        [RobotAction.Ricks] = 100,
        [RobotAction.Kiosk] = 100,
        [RobotAction.BuyUsedPlane] = 140,
        [RobotAction.DutyFree] = 100,
        [RobotAction.LastMinute] = 140,
        [RobotAction.TravelAgency] = 140,
        [RobotAction.Cargo] = 140,
        [RobotAction.Board] = 140,
        [RobotAction.RouteBox] = 140,
        [RobotAction.Security] = 140,
        [RobotAction.Security2] = 20,
        [RobotAction.Designer] = 140,
        [RobotAction.Advertising] = 140,
        [RobotAction.RaiseMoney] = 140,
        [RobotAction.Mechanic] = 0,
        [RobotAction.Museum] = 100,
        [RobotAction.Sabotage] = 100,
    };

    /// <summary>Extra ticks when the museum or the saboteur's room is busy.</summary>
    public int MuseumBusyTicks = 200; public int SabotageBusyTicks = 200;
    /// <summary>Fixed work ticks at the mechanic.</summary>
    public int MechanicFixedTicks = 100;
    /// <summary>The first stand of a day, plus that much more per player slot: who reaches each room first is that.</summary>
    public int InitialIdleTicks = 10; public int InitialIdlePerSlot = 10;
    /// <summary>How many sweeps a robot is allowed to stand still for before it plans anew.</summary>
    public int StandStillLimit = 10;
    /// <summary>The walk time used when the robot does not walk through the hall.</summary>
    public int TeleportWalkTicks = 300;
    /// <summary>
    /// How many times the planner may re-roll a day.
    /// </summary>
    public int MaxPlannerRolls = 1000;

    /// <summary>
    /// The room an action takes the robot to; 0 for none.
    /// </summary>
    public static int RoomOf(World w, Player p, RobotAction a) => a switch
    {
        RobotAction.StartDay or RobotAction.Office => RoomIds.OfficeA + 10 * p.Index,
        RobotAction.Personnel => RoomIds.PersonnelA + 10 * p.Index,
        RobotAction.Bank or RobotAction.EmitShares or RobotAction.RaiseMoney => RoomIds.Bank,
        RobotAction.Petrol => RoomIds.ArabAir,
        RobotAction.Sabotage => RoomIds.Sabotage,
        RobotAction.Kiosk => RoomIds.Kiosk,
        RobotAction.Mechanic => RoomIds.Werkstatt,
        RobotAction.Museum or RobotAction.BuyUsedPlane => RoomIds.Museum,
        RobotAction.DutyFree => RoomIds.Shop1,
        RobotAction.Board => RoomIds.Aufsicht,
        RobotAction.Nasa => RoomIds.Nasa,
        RobotAction.Broker => RoomIds.Makler,
        RobotAction.Ricks => RoomIds.Ricks,
        RobotAction.RouteBox => RoomIds.RouteBox,
        RobotAction.Designer => RoomIds.Designer,
        RobotAction.Security or RobotAction.Security2 => RoomIds.Security,
        RobotAction.Advertising => RoomIds.Werbung,
        RobotAction.LastMinute => RoomIds.LastMinute,
        RobotAction.TravelAgency => RoomIds.Reisebuero,
        RobotAction.Cargo => RoomIds.Fracht,
        RobotAction.Telescope => w.Difficulty == 5 ? RoomIds.Insel : RoomIds.Rushmore,
        _ => 0,
    };

    /// <summary>PHONE_AVOID: Telescope, Ricks and Kiosk are the chit-chat actions.</summary>
    public static bool IsChitChat(RobotAction a) => a is RobotAction.Telescope or RobotAction.Ricks or RobotAction.Kiosk;

    /// <summary>A deep copy, so the picks and work ticks can be edited without touching the original.</summary>
    public RobotTuning Clone()
    {
        var t = (RobotTuning)MemberwiseClone();
        t.DefaultPicks = new List<RobotAction>(DefaultPicks);
        t.WorkTicks = new Dictionary<RobotAction, int>(WorkTicks);
        return t;
    }

    /// <summary>The work ticks of an action, 100 when it is not listed.</summary>
    public int Work(RobotAction a) => WorkTicks.TryGetValue(a, out var t) ? t : 100;
}
