using OpenAT.Sim.Core;

namespace OpenAT.Sim.AI;

/// <summary>"RoboAT4.PHONE_CALL" --- a robot phones a human player.</summary>
public sealed class RobotPhoneCall : ISimEvent
{
    public readonly Player Robot;
    public readonly Player Human;

    public RobotPhoneCall(Player robot, Player human) { Robot = robot; Human = human; }
}

/// <summary>"WRITE_SABOTAGE_INFO" --- a robot's sabotage decision against a
/// target: the family and severity tried, whether it was
/// <see cref="Blocked"/> and whether it was <see cref="Placed"/>.</summary>
public sealed class RobotSabotageDecided : ISimEvent
{
    public Player Robot = null!;
    public Player Target = null!;
    public SabotageFamily Family;
    public int Severity;
    public bool Blocked, Placed;
}
