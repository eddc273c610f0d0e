namespace OpenAT.Sim.Contracts;

/// <summary>Where an accepted contract came from.</summary>
public enum ContractSource
{
    Start,
    LastMinute,
    TravelAgency,
    Branch,
    BranchFreight,
    FreightOffice,
    ManagerOrder,
    SparePart,
}

/// <summary>The offer boards a computer player takes passenger orders from.</summary>
public enum OfferSource
{
    TravelAgency,
    LastMinute,
    /// <summary>The boards of the foreign branches.</summary>
    Abroad,
}
