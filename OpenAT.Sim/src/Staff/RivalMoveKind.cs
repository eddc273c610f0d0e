namespace OpenAT.Sim.Staff;

/// <summary>
/// The kind of move a rival made.
/// </summary>
public enum RivalMoveKind
{
    /// <summary>
    /// OutbidGate is the default value, 0.
    /// </summary>
    OutbidGate,
    OutbidBranch,
    IssuedShares,
    BoughtShares
}
