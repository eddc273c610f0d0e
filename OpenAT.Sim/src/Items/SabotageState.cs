using System;
using System.Collections.Generic;

namespace OpenAT.Sim.Items {
/// <summary>Per-player sabotage state: trust, hints and pending orders.</summary>
public sealed class SabotageState {
    public int Trust;
    public int Hints;
    /// <summary>Pending orders: the mode per family, the victims and the target plane.</summary>
    public int PlaneMode, PlaneSelecting, PersonMode, SpecialMode;
    public bool PlaneArmed;
    public int PlaneVictim = -1, PlaneTarget = -1, PersonVictim = -1, SpecialVictim = -1;
    public bool PlaneForeign, PersonForeign, SpecialForeign;     // the foreign flag of each pending order
    /// <summary>
    /// Only modes count as pending; victims and target are reset separately by ClearPending.
    /// </summary>
    public bool AnyPending => PlaneMode != 0 || PersonMode != 0 || SpecialMode != 0;
    public void ClearPending()
    {
        PlaneMode = PersonMode = SpecialMode = 0;
        PlaneVictim = PersonVictim = SpecialVictim = PlaneTarget = -1;
        PlaneArmed = false; PlaneSelecting = 0;
        PlaneForeign = PersonForeign = SpecialForeign = false;
    }
    public int Annoyances;
}

/// <summary>Family and mode of one sabotage act; Date is the day the act
/// was committed on.</summary>
public sealed class SabotageAct {
    /// <summary>Perpetrator value of a foreign act.</summary>
    public const int Foreign = -2;
    public int Perpetrator;
    public int Victim;
    public PrankFamily Family;
    public int Mode;
    public int ActCode;
    public int Date;
    public bool IsForeign => Perpetrator == Foreign;
    /// <summary>
    /// Person mode 1 gives 2075 and mode 4 gives 2078; plane codes equal the mode; special mode 1
    /// gives 2091.
    /// </summary>
    public static int Code(PrankFamily f, int mode) => f switch {
        PrankFamily.Person => 2075 + mode - 1,
        PrankFamily.Plane => mode,
        _ => 2090 + mode
    };
    public override string ToString() => $"act {Family}{Mode} {Perpetrator}->{Victim} d{Date}";
}

public sealed class SabotageReportLine {
    public SabotageAct Act;
    public int CommentId;
    public int IntroId;
    public long Fine;
}

/// <summary>Prices, hint points, sympathy and pictures per prank mode.</summary>
public static class SabotageTables {
    /// <summary>
    /// The highest mode in each family, matching the last index of that family's price table.
    /// </summary>
    public static int Cap(PrankFamily f) => f switch {
        PrankFamily.Person => 4,
        PrankFamily.Plane => 5,
        _ => 6
    };

    /// <summary>Price of a mode in its family, 0 outside the table.</summary>
    public static long Price(PrankFamily f, int mode) {
        var table = f switch { PrankFamily.Person => PersonPrice, PrankFamily.Plane => PlanePrice,
                               _ => SpecialPrice };
        // Index 0 is a placeholder, so mode 0, negative modes and modes past the table give 0.
        return mode >= 1 && mode < table.Length ? table[mode] : 0;
    }

    public static int Hints(PrankFamily f, int mode) {
        var table = f switch { PrankFamily.Person => PersonHints, PrankFamily.Plane => PlaneHints,
                               _ => SpecialHints };
        // Person mode 2 costs no hints, since its table entry is 0.
        return mode >= 1 && mode < table.Length ? table[mode] : 0;
    }

    /// <summary>The office bit a mode depends on, or -1 when it needs none.</summary>
    public static int BlockingBit(PrankFamily f, int mode) => (f, mode) switch
    {
        (PrankFamily.Plane, 3) or (PrankFamily.Plane, 4) => 7,
        (PrankFamily.Plane, _) => 6,
        (PrankFamily.Person, 1) or (PrankFamily.Person, 3) => 0,
        (PrankFamily.Person, 2) => 1,
        (PrankFamily.Person, 4) => 2,
        (PrankFamily.Special, 1) or (PrankFamily.Special, 5) => 8,
        (PrankFamily.Special, 2) or (PrankFamily.Special, 3) or (PrankFamily.Special, 6) => 5,
        (PrankFamily.Special, 4) => 3,
        _ => -1
    };

    /// <summary>The refusal text for a mode's blocking bit, or 0.</summary>
    public static int RefusalText(PrankFamily f, int mode) => BlockingBit(f, mode) switch
    {
        0 => 2090,
        1 => 2091,
        2 => 2092,
        3 => 2093,
        5 => 2095,
        6 => 2096,
        7 => 2097,
        8 => 2098,
        _ => 0
    };

    /// <summary>
    /// Prices and hints rise with the mode; plane mode 5 costs 100000 and gives 100 hints.
    /// </summary>
    public static readonly long[] PlanePrice = { 0, 1000, 5000, 10000, 50000, 100000 };
    public static readonly long[] PersonPrice = { 0, 10000, 25000, 50000, 250000 };
    public static readonly long[] SpecialPrice = { 0, 100000, 500000, 1_000_000, 2_000_000, 5_000_000, 8_000_000 };
    public static readonly int[] PlaneHints = { 0, 2, 4, 10, 20, 100 };
    public static readonly int[] PersonHints = { 0, 8, 0, 25, 40 };
    public static readonly int[] SpecialHints = { 0, 8, 15, 25, 30, 50, 70 };
    /// <summary>
    /// Sympathy deltas are negative or zero and indexed by mode like the prices.
    /// </summary>
    public static readonly int[] PlaneSympathy = { 0, -5, -15, -35, -80, -200 };
    public static readonly int[] PersonSympathy = { 0, -10, 0, -50, 0 };
    /// <summary>
    /// Index 0 has no picture so the table lines up with mode numbers.
    /// </summary>
    public static readonly string[] PlanePicture = { null, "SALZ", "SKELETT", "REIFEN", "FEUER", "SUPERMAN" };
}

/// <summary>A day's report of sabotage acts and their fines.</summary>
public sealed class SabotageReport {
    /// <summary>True when any line carries a fine.</summary>
    public bool HasExposure {
        // A fine of 0 or less does not count as exposure.
        get { foreach (var l in Lines) if (l.Fine > 0) return true; return false; }
    }
    public int Date = -1;
    public readonly List<SabotageReportLine> Lines = new();
}

/// <summary>Selects a plane prank against a victim without requiring an offer
/// and marks the mode as needed.</summary>
public sealed class SelectPlanePrankCommand : ItemPlayerCommand {
    public readonly int Victim, Mode;
    public SelectPlanePrankCommand(int player, int victim, int mode) : base(player) { Victim = victim; Mode = mode; }
    /// <summary>
    /// targetChosen is false here, unlike OrderPrankCommand, and no target plane is checked.
    /// </summary>
    protected override OpenAT.Sim.Core.CommandResult Check(World w, Player p) =>
        OrderPrankCommand.Result(SabotageEngine.CheckOrder(w, p, Victim, PrankFamily.Plane, Mode, -1, targetChosen: false));
    protected override void Run(World w, Player p) {
        // The victim, not the ordering player, gets the mode marked.
        SabotageEngine.MarkNeeded(w.Players[Victim], PrankFamily.Plane, Mode);
        p.Sabotage.PlaneSelecting = Mode;
    }
}

/// <summary>Orders a prank of any family against a victim, optionally at a
/// target plane.</summary>
public sealed class OrderPrankCommand : ItemPlayerCommand {
    public readonly int Victim, Mode, Target;
    public readonly PrankFamily Family;
    public OrderPrankCommand(int player, int victim, PrankFamily family, int mode, int target = -1)
        : base(player) { Victim = victim; Family = family; Mode = mode; Target = target; }

    /// <summary>Maps a check code to a command result.</summary>
    internal static OpenAT.Sim.Core.CommandResult Result(int code) => code == 0
        ? OpenAT.Sim.Core.CommandResult.Success
        : code switch {
            -1 => OpenAT.Sim.Core.CommandResult.Fail("bad-victim"),
            -2 => OpenAT.Sim.Core.CommandResult.Fail("not-offered"),
            -3 => OpenAT.Sim.Core.CommandResult.Fail("bad-target"),
            _ => OpenAT.Sim.Core.CommandResult.Fail("sabo-" + code)
        };
    protected override OpenAT.Sim.Core.CommandResult Check(World w, Player p) =>
        Result(SabotageEngine.CheckOrder(w, p, Victim, Family, Mode, Target, targetChosen: true));
    protected override void Run(World w, Player p) =>
        SabotageEngine.Commit(w, p, Victim, Family, Mode, Target);
}

/// <summary>Sympathy between players, kept within -1000..1000.</summary>
public sealed class LedgerSympathy : IRivalSympathy, OpenAT.Sim.Core.IRule {
    public int Get(World w, int who, int towards) => w.Items.Sympathy[who, towards];
    public void Change(World w, int who, int towards, int delta) {
        int v = w.Items.Sympathy[who, towards] + delta;
        // Clamped after adding, so a delta of -300 at -900 leaves -1000.
        w.Items.Sympathy[who, towards] = Math.Max(-1000, Math.Min(1000, v));
    }
}
}
