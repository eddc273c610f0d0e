namespace OpenAT.Sim.Staff;

/// <summary>
/// The three ways out of a strike. The numbering is load-bearing for the
/// formulas.
/// </summary>
public enum StrikeEndOption
{
    /// <summary>
    /// Values are used in formulas, so the listed order does not matter but the numbers do.
    /// </summary>
    RaiseSalaries = 2,
    Threaten = 1,
    BribeDrunk = 3,
    StartNow = RaiseSalaries,
    Finish = Threaten,
}
