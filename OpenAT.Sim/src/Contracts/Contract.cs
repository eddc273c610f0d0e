/*
 * Passenger and freight contracts are plain value records. Boards hold them in slots, and
 * accepting hands the player a clone, so the posting and the held contract never share an object.
 */
using OpenAT.Sim.Fleet;

namespace OpenAT.Sim.Contracts;

/// <summary>A passenger contract, on a board or held by a player.</summary>
public sealed class Contract : IAlbumItem
{
    public int Id { get; set; }
    public int From;
    public int To;
    public int Persons;
    public int Date;
    public int LastDate;
    /// <summary>
    /// Premium also marks a posting as empty. A passenger board slot is empty when Premium is at or
    /// below zero.
    /// </summary>
    public int Premium;
    public int Penalty;
    public int InPlan;
    public int Okay = 1;
    public bool ManagerOrder;

    /// <summary>
    /// MemberwiseClone is shallow, but every field here is a value type, so the copy is fully
    /// independent.
    /// </summary>
    public Contract Clone() => (Contract)MemberwiseClone();

    public override string ToString()
        => $"contract {From:X}->{To:X} {Persons}p d{Date}-{LastDate} +{Premium}/-{Penalty} plan{InPlan}";
}

/// <summary>A freight contract, on a board or held by a player.</summary>
public sealed class FreightContract : IAlbumItem
{
    public int Id { get; set; }
    public int From;
    public int To;
    public int Tons;
    /// <summary>
    /// On acceptance TonsOpen and TonsLeft both start equal to Tons.
    /// </summary>
    public int TonsLeft;
    public int TonsOpen;
    public int Date;
    public int LastDate;
    public int Premium;
    public int Penalty;
    public int InPlan;
    public int Okay = 1;

    public FreightContract Clone() => (FreightContract)MemberwiseClone();

    public override string ToString()
        => $"freight {From:X}->{To:X} {Tons}t ({TonsLeft} left) d{Date}-{LastDate} +{Premium}/-{Penalty}";
}
