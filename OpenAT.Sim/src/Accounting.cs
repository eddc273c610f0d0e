namespace OpenAT.Sim
{
    /// <summary>
    /// Booking reasons for Player.Book: statement text ids, as the numbers given at the other
    /// Book calls. Contract penalties go under 2060, which the balance counts as penalties.
    /// </summary>
    public static class Accounting
    {
        public const int ContractPenalty = 2060;
        public const int FreightPenalty = 2060;
        public const int SabotageCost = 3502;
        public const int EmergencyCost = 3504;
        public const int FinesPaid = 3505;
        public const int FinesReceived = 3506;
        public const int BuildingConstruction = 3507;
    }

    /// <summary>The newspapers, as indexes for Newspapers.AddOverride.</summary>
    public static class Paper
    {
        /// <summary>Paper 0, the one with the big picture.</summary>
        public const int ITakeIt = 0;
    }

    /// <summary>One line of the bank statement; a separator line only marks a break.</summary>
    public struct StatementLine
    {
        public long Amount;
        public int Reason;
        public string Detail;
        public bool Separator;
    }

    /// <summary>What Player.DrawTankFuel took from the own tank, and its cost at the tank's price.</summary>
    public struct TankDraw
    {
        public int FromTank;
        public long ImputedCost;
    }

    /// <summary>Crew assigned to one plane.</summary>
    public sealed class CrewInfo
    {
        public int Pilots;
        public int Attendants;
        public int Quality;
    }
}
