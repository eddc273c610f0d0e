namespace OpenAT.View.UI;

/// <summary>Who speaks an advisor message. The numbers are the simulation's advisor numbers
/// (<see cref="OpenAT.Sim.AdvisorMessage.Advisor"/>, <see cref="OpenAT.Sim.Staff.AdvisorType"/>):
/// 0 is the assistant.</summary>
public enum AdvisorKind
{
    Assistant = 0,
    Personnel = 1,
    Kerosene = 2,
    Route = 3,
    Contract = 4,
    Info = 6,
    Plane = 7,
    Fitness = 8,
    Security = 9,
}

/// <summary>How an advisor message is queued: a comment is dropped for a newer one of the
/// same advisor, an urgent one goes to the front.</summary>
public enum AdvisorUrgency
{
    Comment,
    Normal,
    Urgent,
}
