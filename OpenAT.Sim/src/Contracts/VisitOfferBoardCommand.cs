/*
 * Player commands that act on the contract boards. A visit refills one board, or both boards of a
 * branch city, within each board's refill budget, and the accept commands move one posting to the
 * player. Each Check holds the bounds, emptiness and access tests that Do does not repeat: Do
 * indexes boards with no null or range tests of its own. Accepting clones the posting, resets its
 * planning fields and clears the slot with the empty marker that board's refill looks for. It then
 * publishes ContractAccepted carrying the clone.
 */
using OpenAT.Sim.Core;
using OpenAT.Sim.Fleet;

namespace OpenAT.Sim.Contracts;

/// <summary>Which board a "visit" refills.</summary>
public enum OfferBoard
{
    TravelAgency, LastMinute, Branch, FreightOffice, BranchFreight,
    MuseumCity,  // city-local museum/heritage brochure board
    /// <summary>
    /// Foreign and Freight share the values of Branch and BranchFreight, so every switch and lookup
    /// below treats them as those members.
    /// </summary>
    Foreign = Branch, Freight = BranchFreight
}

/// <summary>
/// A player's visit to a board: refills it within its budget. A branch visit refills both
/// branch boards and marks the city as called.
/// </summary>
public sealed class VisitOfferBoardCommand : PlayerCommand
{
    public OfferBoard Board;
    public int Minimum;             // required occupied postings after refill
    public int CityIndex = -1;          // branch boards require a branch city
    public VisitOfferBoardCommand(int player, OfferBoard board, int cityIndex = -1, int minimum = 0)
        : base(player) { Board = board; CityIndex = cityIndex; Minimum = minimum; }

    protected override CommandResult Check(World w, Player p)
    {
        // Only branch boards take a city, so only they are bounds-checked. A visit tests neither
        // opening hours nor branch ownership.
        if (Board is OfferBoard.Branch or OfferBoard.BranchFreight)
            if (CityIndex < 0 || CityIndex >= w.ForeignContracts.Length) return CommandResult.Fail("bad-city");
        return CommandResult.Success;
    }

    protected override void Do(World w, Player p)
    {
        switch (Board)
        {
            case OfferBoard.TravelAgency: ContractBoards.RefillTravelAgency(w, Minimum); break;
            case OfferBoard.LastMinute: ContractBoards.RefillLastMinute(w, Minimum); break;
            case OfferBoard.FreightOffice: ContractBoards.RefillFreightOffice(w, Minimum); break;
            case OfferBoard.Branch:
                // Both branch boards are refilled with the same Minimum. Each refill spends its
                // own board's budget, so one visit empties both budgets.
                ContractBoards.RefillForeign(w, CityIndex, Minimum);
                ContractBoards.RefillForeignFreight(w, CityIndex, Minimum);
                // The bound test lets a city beyond CalledCities still be refilled without being
                // marked.
                if (CityIndex < p.CalledCities.Length) p.CalledCities[CityIndex] = true;
                break;
            case OfferBoard.BranchFreight: ContractBoards.RefillForeignFreight(w, CityIndex, Minimum); break;
        }
    }
}

/// <summary>Accept a passenger contract from the travel agency, the last-minute counter or a
/// branch board. Copies the offer to the player, clears the slot and publishes the event.</summary>
public sealed class AcceptContractCommand : PlayerCommand
{
    public OfferBoard Board;          // TravelAgency, LastMinute, Branch
    public int Slot;
    public bool IgnoreOpeningHours;
    public int ContractId;              // assigned

    /// <summary>Branch city index; required for branch boards.</summary>
    public int CityIndex = -1;
    public AcceptContractCommand(int player, OfferBoard board, int slot, int cityIndex = -1)
        : base(player) { Board = board; Slot = slot; CityIndex = cityIndex; }

    /// <summary>
    /// Maps the board kind to a passenger board. Freight kinds and an out-of-range branch city give
    /// null, which Check reports as bad-board.
    /// </summary>
    private ContractBoard B(World w) => Board switch
    {
        OfferBoard.TravelAgency => w.TravelAgency,
        OfferBoard.LastMinute => w.LastMinute,
        OfferBoard.Branch => CityIndex >= 0 && CityIndex < w.ForeignContracts.Length ? w.ForeignContracts[CityIndex] : null,
        _ => null,
    };

    protected override CommandResult Check(World w, Player p)
    {
        var board = B(w);
        if (board == null) return CommandResult.Fail("bad-board");
        // IsEmpty treats a null slot or a Premium at or below zero as empty, so a slot cleared by
        // an earlier accept fails here.
        if (Slot < 0 || Slot >= ContractBoard.Slots || board.IsEmpty(Slot)) return CommandResult.Fail("empty-slot");
        // Hours apply only to the two home counters. At exactly 16:00, Time equals
        // GameClock.At(16, 0), which is 960_000; that is not below the limit, so the last-minute
        // counter fails as closed. It is also closed all of weekday 5.
        if (!IgnoreOpeningHours)
        {
            if (Board == OfferBoard.LastMinute && !CounterHours.LastMinuteOpen(w)) return CommandResult.Fail("closed");
            if (Board == OfferBoard.TravelAgency && !CounterHours.TravelAgencyOpen(w)) return CommandResult.Fail("closed");
        }
        // A branch board needs a facility rented by the player or by a cooperating player still in
        // the game. The home city never counts.
        if (Board == OfferBoard.Branch && !CounterHours.HasBranch(w, p, CityIndex)) return CommandResult.Fail("no-branch");
        return CommandResult.Success;
    }

    protected override void Do(World w, Player p)
    {
        var board = B(w);
        // The clone is taken before the slot is cleared, so the player keeps the premium: a
        // posting worth 5000 is held at 5000 while the slot drops to 0.
        var copy = board.Offers[Slot].Clone();
        copy.InPlan = 0;
        copy.Okay = 1;
        ContractId = p.Contracts.Add(copy);
        // Zero is the value RefillContracts regenerates, so the slot can be refilled by the next
        // visit that has budget.
        board.Offers[Slot].Premium = 0;   // clear the slot
        // Anything other than the last-minute counter or a branch is reported as the travel
        // agency, the only other kind Check lets through.
        var source = Board == OfferBoard.LastMinute
            ? ContractSource.LastMinute
            : Board == OfferBoard.Branch ? ContractSource.Branch : ContractSource.TravelAgency;
        w.Events.Publish(new ContractAccepted { Player = p, Contract = copy, Source = source });
    }
}

/// <summary>Take a freight offer off the freight office's board or a branch city's board.</summary>
public sealed class AcceptFreightCommand : PlayerCommand
{
    public OfferBoard Board;          // FreightOffice, BranchFreight
    public int Slot;
    public int FreightId;
    public int CityIndex = -1;          // required for branch freight boards
    public AcceptFreightCommand(int player, OfferBoard board, int slot, int cityIndex = -1)
        : base(player) { Board = board; Slot = slot; CityIndex = cityIndex; }

    /// <summary>
    /// Branch and BranchFreight both resolve to the city's freight board, so a branch accept
    /// reaches the same slots as a branch-freight one.
    /// </summary>
    private FreightBoard B(World w) => Board switch
    {
        OfferBoard.FreightOffice => w.FreightOffice,
        OfferBoard.BranchFreight => CityIndex >= 0 && CityIndex < w.ForeignFreight.Length ? w.ForeignFreight[CityIndex] : null,
        OfferBoard.Branch => CityIndex >= 0 && CityIndex < w.ForeignFreight.Length ? w.ForeignFreight[CityIndex] : null,
        _ => null,
    };

    protected override CommandResult Check(World w, Player p)
    {
        var b = B(w);
        if (b == null) return CommandResult.Fail("bad-board");
        if (Slot < 0 || Slot >= FreightBoard.Slots) return CommandResult.Fail("empty-slot");
        // The freight office marks empty with -1, so only negatives count there, while branch
        // freight boards also treat zero as empty. No opening hours are checked for freight.
        var empty = Board == OfferBoard.FreightOffice ? b.Offers[Slot].Premium < 0 : b.Offers[Slot].Premium <= 0;
        if (empty) return CommandResult.Fail("empty-slot");
        if (Board != OfferBoard.FreightOffice && !CounterHours.HasBranch(w, p, CityIndex)) return CommandResult.Fail("no-branch");
        return CommandResult.Success;
    }

    protected override void Do(World w, Player p)
    {
        var board = B(w);
        var copy = board.Offers[Slot].Clone();
        copy.InPlan = 0;
        copy.Okay = 1;
        copy.TonsOpen = copy.TonsLeft = copy.Tons;
        FreightId = p.Freights.Add(copy);
        // Each board is cleared with the marker its refill looks for: RefillFreightOffice replaces
        // a Premium below zero, and RefillForeignFreight a Premium at or below zero.
        board.Offers[Slot].Premium = Board == OfferBoard.FreightOffice ? -1 : 0;
        w.Events.Publish(new ContractAccepted
            { Player = p, Freight = copy, Source = Board == OfferBoard.FreightOffice ? ContractSource.FreightOffice : ContractSource.BranchFreight });
    }
}
