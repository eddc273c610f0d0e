using OpenAT.Sim.Data;

namespace OpenAT.Sim.AI;

/// <summary>A computer player's state: its action queue, walk, work countdown and day plans.</summary>
public sealed class RobotState
{
    /// <summary>The action queue; slot 0 is the current action, None marks an empty slot.</summary>
    public RobotAction[] Queue = new RobotAction[5];

    /// <summary>The action being carried out, the queue's slot 0.</summary>
    public RobotAction Current
    {
        get => Queue[0];
        set => Queue[0] = value;
    }

    public RobotAction LastAction;
    /// <summary>Ticks still to wait after an action.</summary>
    public int WorkCountdown;
    /// <summary>The room the robot is in; 0 in the hall.</summary>
    public int InRoom;
    /// <summary>The room the robot walks to; 0 for none.</summary>
    public int WalkTarget;
    /// <summary>Ticks left of a timed walk; -1 when the hall does the walking.</summary>
    public int WalkTicksLeft = -1;
    /// <summary>Sweeps the robot has stood idle.</summary>
    public int StandStill;
    /// <summary>Ticks the robot still can't act.</summary>
    public int Stunned;
    public bool RunningToToilet;

    public bool RouteMode;
    public bool WantsRoutes;
    public bool SavingForPlane;
    public bool SavingForRocket;
    /// <summary>Range in km a plane must have for the planned routes; 0 when none is needed.</summary>
    public int NeedsBiggerPlane;
    public int CalledPlayer;

    /// <summary>Clock times of the day's last visits; -1 when not yet visited today.</summary>
    public int TimeOffice = -1, TimePersonnel = -1, TimeBoard = -1, TimeAgents = -1;

    public int LastExecDate = -1, LastExecTime = -1;
    public RobotAction LastExecAction;
    public int ActionsExecuted;
    /// <summary>Executed actions by kind.</summary>
    public int[] ActionCounts = new int[Enum.GetValues(typeof(RobotAction)).Length];

    /// <summary>Empties the whole queue, the current action with it.</summary>
    public void ClearQueue() => Array.Fill(Queue, RobotAction.None);

    /// <summary>The robot can't act for the next <paramref name="ticks"/> pumps.</summary>
    public void Stun(int ticks) => Stunned = ticks;
}

/// <summary>Switches for mended robot behaviour; each fix is on unless switched off.</summary>
public sealed class RobotOptions
{
    public bool FixBranchBidTable = true;
    public bool FixCargoFreePoint = true;
    public bool FixCompetitorCount = true;
    public bool FixDemandComparison = true;
    public bool FixLateBoardTimer = true;
    public bool FixMechanicVisitTime = true;
    public bool FixMuseumMultiBuy = true;
    public bool FixOfficeTimer = true;
    public bool FixRescueHourWrap = true;
    public bool FixRouteBoxRentTable = true;
    public bool FixRouteLossTest = true;
    public bool FixRouteSurveyOrders = true;
    public bool FixRouteWipe = true;
    public bool FixSavingPrecedence = true;
}

/// <summary>The world's state of the computer players taken together.</summary>
public sealed class AiState
{
    /// <summary>Flights booked per player, today and in all.</summary>
    public int[] FlightsToday = new int[Player.Count];
    public int[] FlightsTotal = new int[Player.Count];
    /// <summary>Computer players in each room, by room id; cleared every day.</summary>
    public int[] RoomOccupancy = new int[256];
    public int Seed;
    public RobotTuning Tuning = new RobotTuning();
    public RobotOptions Options = new RobotOptions();
    /// <summary>The plane design of the current mission, if it has one.</summary>
    public PlaneDesign MissionDesign;

    /// <summary>Logs a robot decision.</summary>
    public void Log(World w, Player p, string text) =>
        System.Diagnostics.Debug.WriteLine($"robot {p.Index} day {w.Clock.Date} {w.Clock.ClockText}: {text}");
}
