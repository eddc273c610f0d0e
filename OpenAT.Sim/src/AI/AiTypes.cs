using OpenAT.Sim.Core;

namespace OpenAT.Sim.AI;

/// <summary>One thing a computer player can do in a day; mostly a visit to one room.</summary>
public enum RobotAction
{
    /// <summary>None is 0, an empty queue slot.</summary>
    None,
    StartDay,
    Office,
    Personnel,
    Bank,
    EmitShares,
    RaiseMoney,
    Petrol,
    Sabotage,
    Kiosk,
    Mechanic,
    Museum,
    BuyUsedPlane,
    DutyFree,
    Board,
    Nasa,
    Broker,
    Ricks,
    RouteBox,
    Designer,
    Security,
    Security2,
    Advertising,
    LastMinute,
    TravelAgency,
    Cargo,
    Telescope,
}

/// <summary>
/// A behaviour a computer player has at some difficulty levels; the rows of
/// <see cref="RobotFeatureTable.OriginalRows"/>, numbered from 0.
/// </summary>
public enum RobotFeature
{
    Sabotage,
    Freight,
    Advertising,
    LateBoard,
    Nasa,
    NeverGiveRouteUp,
    Routes,
    SuggestRoutes,
    ForceRoutes,
    HardAdvertising,
    SellShares,
    BuyOwnShares,
    RebuyShares,
    TutorialLimit,
    RouteMission,
    MuchAdvertising,
    BonusX2,
    BonusX4,
    BonusX8,
    RouteBox,
    Abroad,
    MuchSabotage,
    PaybackCredit,
    MuchFreight,
    FreeFreight,
    RunFreight,
    Luxury,
    TravelHolding,
    ImageBonus,
    GoodPlanes,
    RepairPlanes,
    HighSharePrice,
    WorkQuick,
    HoardMoney,
    EmitMuchShares,
    WorkVeryQuick,
    AllRun,
    DontBuyAnyShares,
    MaxCredit,
    Max4Planes,
    Max5Planes,
    Max10Planes,
    NoChitChat,
    OftenMechanic,
    ShortFlights,
    ExtremeSabotage,
    SecurityOffice,
    Broker,
    PetrolAir,
    Max20Percent,
    Tanks,
    Designer,
    DesignerBuy,

    /// <summary>The name the room hotkeys use for the travel agency counters' row.</summary>
    Productivity = TravelHolding,
}

/// <summary>The kinds of prank a computer player orders.</summary>
public enum SabotageFamily
{
    Plane,
    Office,
    Special,
}

/// <summary>Which difficulty level has which robot feature.</summary>
public interface IRobotFeatures : IRule
{
    bool Has(World w, RobotFeature f);
}

/// <summary>A computer player's mind: called by the AI systems at the points of its day.</summary>
public interface IRobotBrain : IRule
{
    void NewGame(World w, Player p);
    void MorningInit(World w, Player p);
    void Pump(World w, Player p);
    void Arrived(World w, Player p, int room);
    void RoomBusy(World w, Player p, int room);
    void PlanRoutes(World w, Player p);
}

/// <summary>What the computer players can do to and learn about their rivals: sabotage, items, phones.</summary>
public interface IRivalActions : IRule
{
    int SuspicionLevel(World w, Player p);
    bool HasPendingSabotage(World w, Player p);
    int SaboteurTrust(World w, Player p);
    void SetSaboteurTrust(World w, Player p, int trust);
    bool PlaceSabotage(World w, Player attacker, Player target, SabotageFamily family, int severity, int planeId);
    bool SecurityOfficeOpen(World w);
    bool BoltCutterAvailable(World w);
    bool TakeBoltCutter(World w, Player p);
    void CutSecurityPower(World w, Player p);
    int LaptopQuality(World w, Player p);
    bool LaptopWorking(World w, Player p);
    bool LaptopSoldToday(World w);
    void GiveLaptop(World w, Player p);
    bool HasMobilePhone(World w, Player p);
    void GiveMobilePhone(World w, Player p);
    bool OfficeDestroyed(World w, Player p);
    bool CanPhone(World w, Player human);
}
