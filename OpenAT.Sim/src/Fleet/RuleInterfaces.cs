using OpenAT.Sim.Core;
using OpenAT.Sim.Routes;

namespace OpenAT.Sim.Fleet
{
    /// <summary>How many gates the airport has.</summary>
    public interface IAirportGateCount : IRule
    {
        int GateCount(World w);
    }

    /// <summary>Which crew flies a plane, and how the staff is spread over the planes.</summary>
    public interface ICrewMapping : IRule
    {
        CrewState Crew(World w, Player p, Plane plane);
        void MapCrew(World w, Player p);
    }

    /// <summary>Fuel units and their cost for one leg.</summary>
    public interface IFlightFuelCost : IRule
    {
        int FuelUnits(int distanceM, int burn, int speed);
        int Estimate(World w, Player p, int from, int to, int burn, int speed);
        int Planner(World w, Player p, int from, int to, int burn, int speed);
        int Booking(World w, Player p, int from, int to, int burn, int speed);
        int BadKeroseneFactor(World w, Player p);
    }

    /// <summary>What pranks and security measures change on a player's flights.</summary>
    public interface IFlightSabotageState : IRule
    {
        bool PressStatement(World w, Player p);
        int BrochureTarget(World w, Player p);
        int SecurityFlags(World w, Player p);
    }

    /// <summary>The company's own kerosene tank.</summary>
    public interface IFuelAccount : IRule
    {
        int Kind(World w, Player p);
        bool TankOpen(World w, Player p);
        int TankContent(World w, Player p);
        double TankPrice(World w, Player p);
        int BadKerosene(World w, Player p);
        int Drain(World w, Player p, int units, string planeName, out long imputedCost);
    }

    public interface IIncidentEconomics : IRule
    {
        void QualityIncident(World w, Player p);
        void SeasonalIncident(World w, Player p);
    }

    public interface IMaintenanceBooking : IRule
    {
        void Book(World w, Player p, long extra, int planes, int mode);
    }

    public interface IMaintenanceRule : IRule
    {
        int DailyCondition(World w, Player p, Plane plane, int slot, int mode, TeakRand rand);
    }

    public interface IMechanicLevel : IRule
    {
        int Level(World w, Player p);
    }

    public interface IPlaneWearRule : IRule
    {
        int ApplyWear(World w, Player p, Plane plane, int distanceM, int bkf);
    }

    public interface IPurchaseRebate : IRule
    {
        void Apply(World w, Player p, long price);
    }

    public interface IRouteDemandRule : IRule
    {
        int Potential(World w, Route r);
        int NextDemand(World w, Route r);
    }

    public interface IRoutePassengerRule : IRule
    {
        void Calculate(World w, Player p, Plane plane, ref FlightEntry e);
    }

    public interface IStrikeStatus : IRule
    {
        bool IsStriking(World w, Player p);
    }

    /// <summary>An album entry; the album assigns the Id.</summary>
    public interface IAlbumItem
    {
        int Id { get; set; }
    }
}
