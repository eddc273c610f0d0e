using OpenAT.Sim.Core;

namespace OpenAT.Sim.AI;

/// <summary>The engine's default rival rule set: nothing is ever suspected, placed, sold or given, so a World with nothing registered behaves like one with no rivalry in it.</summary>
public sealed class NoRivalActions : IRivalActions, IRule
{
    /// <summary>
    /// Every query answers with nothing suspected, not owned or not working, and every setter or
    /// giver does nothing.
    /// </summary>
    public int SuspicionLevel(World w, Player p) => 0;
    public bool HasPendingSabotage(World w, Player p) => false;
    public int SaboteurTrust(World w, Player p) => 0;
    public void SetSaboteurTrust(World w, Player p, int trust) { }

    public bool PlaceSabotage(World w, Player attacker, Player target, SabotageFamily family,
        int severity, int planeId) => false;

    /// <summary>
    /// The security office is always reported open, so it never closes room 123 for a robot.
    /// </summary>
    public bool SecurityOfficeOpen(World w) => true;
    public bool BoltCutterAvailable(World w) => false;
    public bool TakeBoltCutter(World w, Player p) => false;
    public void CutSecurityPower(World w, Player p) { }
    public int LaptopQuality(World w, Player p) => 0;
    public bool LaptopWorking(World w, Player p) => false;
    public bool LaptopSoldToday(World w) => false;
    public void GiveLaptop(World w, Player p) { }
    public bool HasMobilePhone(World w, Player p) => false;
    public void GiveMobilePhone(World w, Player p) { }
    public bool OfficeDestroyed(World w, Player p) => false;
    /// <summary>
    /// With these defaults no human can be phoned.
    /// </summary>
    public bool CanPhone(World w, Player human) => false;
}
