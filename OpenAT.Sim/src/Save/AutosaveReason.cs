namespace OpenAT.Sim.Save;

/// <summary>Daily autosave occasions.</summary>
public enum AutosaveReason
{
    /// <summary>
    /// Occasions on which the day's autosave runs.
    /// </summary>
    FiveOClock,
    CallItADay,
    Bankruptcy
}
