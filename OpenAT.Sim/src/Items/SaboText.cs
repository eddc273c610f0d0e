namespace OpenAT.Sim.Items;

/// <summary>
/// Negative precondition/descriptor text IDs of the sabotage subsystem.
/// </summary>
public static class SaboText
{
    /// <summary>1021: target not in trust.</summary>
    public const int NoTrust = 1021;
    /// <summary>1045: the human victim closed their only remaining firm.</summary>
    public const int VictimOut = 1045;
    /// <summary>1100: input already exists.</summary>
    public const int AlreadyPending = 1100;
    /// <summary>1300: computer saboteur has no laptop.</summary>
    public const int NoLaptop = 1300;
    /// <summary>6000: human cannot afford.</summary>
    public const int CannotAfford = 6000;
}
