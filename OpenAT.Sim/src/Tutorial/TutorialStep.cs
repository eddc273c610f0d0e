/*
 * Holds the tutorial's step codes as plain integers that grow in listed order, from NotStarted at
 * 0 and Start at 999 up to Farewell at 2002.
 */
namespace OpenAT.Sim.Tutorial;

/// <summary>
/// Numeric values of the tutorial step state machine. Save compatibility
/// requires these integers, not names.
/// </summary>
public static class TutorialStep
{
    public const int NotStarted = 0;
    public const int Start = 999;
    public const int Welcome = 1000;
    public const int GoToBoss = 1100;
    public const int AtBoss = 1230;
    public const int Briefing = 1240;
    public const int GoToOffice = 1310;
    public const int InOffice = 1400;
    public const int ClickGlobe = 1401;
    public const int InPlanner = 1500;
    public const int PlannerIntro = 1501;
    public const int OpenPlanes = 1502;
    public const int OpenPlane = 1503;
    public const int OpenOrders = 1504;
    public const int TakeOrder = 1505;
    public const int PlaceOrder = 1506;
    public const int BackToHall = 1507;
    /// <summary>
    /// The hall steps run 1600, then 1602 to 1605, leaving 1601 unassigned, and PlaneLeft jumps to
    /// 2000, so a new step can fit into such gaps without renumbering.
    /// </summary>
    public const int InHall = 1600;
    public const int PassengersComing = 1602;
    public const int CheckingIn = 1603;
    public const int Waiting = 1604;
    public const int PlaneAtGate = 1605;
    public const int PlaneLeft = 2000;
    public const int Farewell = 2002;
}
