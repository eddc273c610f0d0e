using System.Collections.Generic;
using OpenAT.Sim.Core;

namespace OpenAT.Sim.Finance
{
    public interface ICreditLimitRule : IRule
    {
        long CreditLimit(World w, Player p);
    }

    public interface IInterestRule : IRule
    {
        void BookOvernightInterest(World w, Player p);
    }

    public interface ISharePriceRule : IRule
    {
        void Hourly(World w, Player p, int noise);
        void OvernightPenalty(World w, Player p);
        void UpdateTrust(World w, Player p);
    }

    public interface IKerosenePriceRule : IRule
    {
        int NextPrice(World w, int price);
    }

    public interface ICompanyValueRule : IRule
    {
        long CompanyValue(World w, Player p);
    }

    /// <summary>What the finance side sees of a player's planes, rents and routes.</summary>
    public interface IOperationsBridge : IRule
    {
        IReadOnlyList<PlaneSnapshot> Planes(World w, Player p);
        IReadOnlyList<RentItem> Rents(World w, Player p);
        int BranchCount(World w, Player p);
        int RouteCount(World w, Player p);
        IReadOnlyList<int> RentedRouteIds(World w, Player p);
        int GetRouteImage(World w, Player p, int routeId);
        void SetRouteImage(World w, Player p, int routeId, int image);
        void AbsorbOperations(World w, Player acquirer, Player target);
        long LiquidateOperations(World w, Player target);
    }

    /// <summary>A copy of one plane's figures for the finance side.</summary>
    public sealed class PlaneSnapshot
    {
        public int Id;
        public string Name;
        public int Condition;
        public long Value;
        public int RequiredPilots;
        public int RequiredAttendants;
        public int MaxAttendants;
        public bool StandingAtCity;
        /// <summary>-1 when no flight is coming.</summary>
        public int NextLandingHour, NextLandingDate;
        public bool IsDesigned;
        public int Seats;
        public int FuelUse;
        public int Speed;
        public int SeatLevel, TrayLevel, DecorLevel, EngineLevel, TyreLevel, ElectronicsLevel, SafetyLevel;
    }

    /// <summary>
    /// The kerosene quality: premium costs double, cheap half the market price. The value is
    /// the fuel account's Kind (Normal is 1).
    /// </summary>
    public enum KeroseneKind
    {
        Premium,
        Normal,
        Cheap,

        // The names the kerosene dealer uses, in the same order.
        Petrol = Premium,
        Jetfuel = Normal,
        Diesel = Cheap,
    }

    /// <summary>The ad campaign kinds; the value picks the row of Advertising's price table.</summary>
    public enum AdType
    {
        Company,
        Route,
        Everything,

        // Other names used by the ad agency.
        Best = Company,
        Special = Everything,
    }

    /// <summary>How a statistics row is shown.</summary>
    public enum StatRowKind
    {
        Blank,
        Heading,
        Value,
        Currency,
        SinglePercent,
        Percent,
        ShareValue,
        SumCurrency,
        SumDiff,

        // The names the statistics room uses.
        Total = SumDiff,
        Money = Currency,
        Costs = SumCurrency,
        Asking = ShareValue,
        Planes = Value,
    }
}
