namespace OpenAT.Sim.Staff;

/// <summary>
/// An advisor's kind.
/// </summary>
public enum AdvisorType
{
    /// <summary>
    /// Secretary is 0, the default value.
    /// </summary>
    Secretary,
    Personnel,
    Kerosene,
    Route,
    Order,
    Finance,
    Informer,
    PlaneAnalyst,
    Fitness,
    Security,
}
