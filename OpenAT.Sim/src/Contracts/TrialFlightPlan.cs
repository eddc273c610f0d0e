using System.Collections.Generic;
using System.Linq;
using OpenAT.Sim.Core;
using OpenAT.Sim.Fleet;

namespace OpenAT.Sim.Contracts;

/// <summary>A proposed leg: plane and requested departure day and hour.</summary>
public struct TrialLeg
{
    public int PlaneId;
    public int Date;
    public int Hour;
    /// <summary>
    /// The absolute hour counted from day zero; for example, day 3 at hour 5 is 77.
    /// </summary>
    public int RequestedAbs => Date * 24 + Hour;
}

/// <summary>Verdict for one proposed leg.</summary>
public sealed class TrialLegResult
{
    public TrialLeg Leg;
    public bool Ok;
    public string? Reason;
    /// <summary>
    /// -1 means no time was worked out for the leg.
    /// </summary>
    public int StartAbs = -1, LandAbs = -1;
    public int Okay, Tons;
    public bool GateWarning;
    public int FerriesAdded, FerriesRemoved, OtherFlightsMoved;
    public int PickedUpKind, PickedUpId;
}

/// <summary>Whole-proposal verdict: per-leg results and the acceptance bookkeeping.</summary>
public sealed class TrialResult
{
    public readonly List<TrialLegResult> Legs = new();
    public World? Sandbox;
    /// <summary>
    /// -1 means no contract was made by the acceptance.
    /// </summary>
    public int ObjectId = -1;
    public string? AcceptFailure;
    public int Tons, TonsOpen;
    public int GateWarningsBefore, GateWarningsAfter;
    /// <summary>True when the acceptance held and every leg is ok.</summary>
    public bool AllOk => AcceptFailure == null && Legs.All(l => l.Ok);
}
