using OpenAT.Sim.Core;
using OpenAT.Sim.Fleet;

namespace OpenAT.Sim.Contracts;

/// <summary>
/// A 6-slot postings board (last-minute counter, travel agency, per-city branch).
/// Empty slot = <c>Premium &lt;= 0</c>.
/// </summary>
public sealed class ContractBoard
{
    public const int Slots = 6;
    public readonly Contract[] Offers = new Contract[Slots];
    public readonly TeakRand Random = new();
    /// <summary>
    /// Starts full, so the first visit can regenerate all six slots.
    /// </summary>
    public int RefillTicks = Slots;   // refill budget, spent by a refill

    public ContractBoard()
    {
        // Slots begin as non-null placeholders, so the refill code can read Premium without a null
        // check.
        for (var i = 0; i < Slots; i++) Offers[i] = new Contract { Premium = 0 };
    }

    /// <summary>
    /// Both null and a non-positive premium count as empty.
    /// </summary>
    public bool IsEmpty(int slot) => Offers[slot] == null || Offers[slot].Premium <= 0;
}

/// <summary>A 6-slot freight board. The freight office marks an empty slot with
/// <c>Premium == -1</c>.</summary>
public sealed class FreightBoard
{
    public const int Slots = 6;
    public readonly FreightContract[] Offers = new FreightContract[Slots];
    public readonly TeakRand Random = new();
    public int RefillTicks = Slots;

    public FreightBoard()
    {
        // Freight office code treats a premium below 0 as empty, but the branch freight code
        // treats a premium of 0 or less as empty.
        for (var i = 0; i < Slots; i++) Offers[i] = new FreightContract { Premium = -1 };
    }
}
