/*
 * Event payload types implementing ISimEvent, plus the default rule implementations that callers
 * fetch with w.Rules.Get<T>(). The fuel-cost rule turns a city pair into fuel units and prices
 * them from the world kerosene price, adjusted by whatever fuel account rule is registered. The
 * crew mapping spreads the player's pilots and attendants over planes by shortage. The wear and
 * daily-condition rules keep condition within a byte range and use a wrap check. The remaining
 * rules return fixed values.
 */
using System;
using System.Collections.Generic;
using OpenAT.Sim.Airport;
using OpenAT.Sim.Contracts;
using OpenAT.Sim.Core;
using OpenAT.Sim.Routes;

namespace OpenAT.Sim.Fleet
{
    public sealed class FlightBooked : ISimEvent
    {
        public Player Player;
        public Plane Plane;
        public FlightEntry Entry;
        public int Kind;
        public int DistanceM;
        public long Income;          // ticket/contract total
        public long FuelCost;
        public long FoodCost;
        public long TankCost;
        public int TankUnitsUsed;
        public long Saldo;
        public long BonusPaid;
        public int Passengers;
        public int PassengersFC;
        public bool TouchesHome;
        public int FreightTons;
        public bool FreightFree;
        public bool ContractCounted;
        public bool OrderFlightCounted;
        public bool NoGate;
    }

    public sealed class FlightLanded : ISimEvent
    {
        public Player Player;
        public Plane Plane;
        public FlightEntry Entry;
        public int City;
        public bool AtHome;
        public bool NoGate;
    }

    public sealed class PassengersEvaluated : ISimEvent
    {
        public Player Player;
        public Plane Plane;
        public int Satisfied;
        public int Unsatisfied;
    }

    public sealed class FlightDelayed : ISimEvent
    {
        public Player Player;
        public Plane Plane;
        public int EntryIndex;
        public int ReasonTextId;   // localisation key
    }

    public sealed class PlaneBreakdown : ISimEvent
    {
        public Player Player;
        public Plane Plane;
        public int Hours;
        public Contract SparePartContract;
    }

    public sealed class PlaneIncident : ISimEvent
    {
        public Player Player;
        public Plane Plane;
        public int Code;
        public bool Seasonal;
    }

    public sealed class PlaneTraded : ISimEvent
    {
        public Player Player;
        public Plane Plane;
        public long Price;
        public bool Sold;
        public string Source;
    }

    public sealed class MaintenanceBooked : ISimEvent
    {
        public Player Player;
        public long Amount;
    }

    public sealed class PlaneRefitted : ISimEvent
    {
        public Player Player;
        public Plane Plane;
        public long Cost;
    }

    public sealed class ContractAccepted : ISimEvent
    {
        public Player Player;
        public Contract Contract;       // null for freight
        public FreightContract Freight; // null for passenger
        public ContractSource Source;
    }

    public sealed class ContractExpired : ISimEvent
    {
        public Player Player;
        public Contract Contract;
        public FreightContract Freight;
        public long Penalty;
    }

    public sealed class LetterSent : ISimEvent
    {
        public readonly Player Player;
        public readonly string Group;
        public readonly int TextId;
        public readonly object[] Args;

        /// <summary>
        /// Assigns all four read-only fields in one tuple assignment; Args holds the params array
        /// as passed.
        /// </summary>
        public LetterSent(Player p, string group, int textId, params object[] args) =>
            (Player, Group, TextId, Args) = (p, group, textId, args);
    }

    /// <summary>First passenger flight ever.</summary>
    public sealed class FirstRouteFlight : ISimEvent
    {
        public Player Player;
        public int AirlinesBefore;
    }

    /// <summary>A route licence was rented, dropped or reclassified.</summary>
    public sealed class RouteLicenceChanged : ISimEvent
    {
        public Player Player;
        public int RouteIndex;
        public string Change;
    }

    public sealed class AuctionWon : ISimEvent
    {
        public Player Player;
        public string Kind;
        public int ObjectId;
        public long Price;
    }

    /// <summary>Tank fuel not available.</summary>
    public sealed class NoTankFuelAccount : IFuelAccount, IRule
    {
        /// <summary>
        /// Kind 1 takes the unadjusted branch of the fuel cost rule's market price, and the closed
        /// tank means every unit is bought at market.
        /// </summary>
        public int Kind(World w, Player p) => 1;
        public bool TankOpen(World w, Player p) => false;
        public int TankContent(World w, Player p) => 0;
        public double TankPrice(World w, Player p) => 0;
        public int BadKerosene(World w, Player p) => 0;
        /// <summary>
        /// Drains nothing: returns 0 units and an imputed cost of 0.
        /// </summary>
        public int Drain(World w, Player p, int units, string planeName, out long imputedCost)
        {
            imputedCost = 0;
            return 0;
        }
    }

    public sealed class OriginalFlightFuelCost : IFlightFuelCost, IRule
    {
        /// <summary>Fuel units from the distance in km, the burn rate and the speed.</summary>
        public int FuelUnits(int distanceM, int burn, int speed) =>
            speed <= 0 ? 0 : distanceM / 1000 * burn / 160 / speed;

        /// <summary>Market kerosene price for the units, by fuel account kind
        /// (0 doubles, 2 halves); without a player the plain price.</summary>
        private static int Market(World w, Player p, int units) => p == null
            ? units * w.Kerosene
            : w.Rules.Get<IFuelAccount>().Kind(w, p) switch
            {
                0 => units * w.Kerosene * 2,
                2 => units * w.Kerosene / 2,
                _ => units * w.Kerosene,
            };

        /// <summary>
        /// Distance is in metres, and FuelUnits divides left to right in integers. Example:
        /// 5,000,000 m, burn 2000 and speed 800 give 5000 * 2000 / 160 / 800 = 78. A speed of 0 or
        /// below yields 0.
        /// </summary>
        private int Units(World w, int from, int to, int burn, int speed) =>
            FuelUnits(w.Distance(from, to), burn, speed);

        /// <summary>Cost projection with open tank fuel deducted; floor 1000.</summary>
        public int Estimate(World w, Player p, int from, int to, int burn, int speed)
        {
            // Open tank contents are deducted at no cost. Example: 78 units with 30 in the tank
            // leaves 48 at market price. The 1000 minimum applies even when the tank covers the
            // whole flight.
            int units = Units(w, from, to, burn, speed);
            if (p != null)
            {
                var acc = w.Rules.Get<IFuelAccount>();
                if (acc.TankOpen(w, p))
                    units -= Math.Min(acc.TankContent(w, p), units);
            }
            return Math.Max(1000, Market(w, p, units));
        }

        /// <summary>Planner estimate: tank fuel at tank price first, floor 1000.</summary>
        public int Planner(World w, Player p, int from, int to, int burn, int speed)
        {
            int units = Units(w, from, to, burn, speed);
            int cost = 0;
            if (p != null)
            {
                var acc = w.Rules.Get<IFuelAccount>();
                if (acc.TankOpen(w, p))
                {
                    // Tank units are charged at TankPrice, multiplied as a double and then
                    // truncated to int. Example: 30 units at 2.5 cost 75, and the rest is priced
                    // at market.
                    int t = Math.Min(acc.TankContent(w, p), units);
                    cost += (int)(acc.TankPrice(w, p) * t);
                    units -= t;
                }
            }
            cost += Market(w, p, units);
            return Math.Max(1000, cost);
        }

        /// <summary>Booking-time market cost after open tank fuel. No 1000 floor.</summary>
        public int Booking(World w, Player p, int from, int to, int burn, int speed)
        {
            // Same deduction as Estimate, but with no floor, so a flight fully covered by tank
            // fuel costs 0 here.
            int units = Units(w, from, to, burn, speed);
            var acc = w.Rules.Get<IFuelAccount>();
            if (acc.TankOpen(w, p))
                units -= Math.Min(acc.TankContent(w, p), units);
            return Market(w, p, units);
        }

        /// <summary>3 when the tank holds mostly bad kerosene, or when no tank
        /// fuel is available on account kind 2; else 1.</summary>
        public int BadKeroseneFactor(World w, Player p)
        {
            var acc = w.Rules.Get<IFuelAccount>();
            bool tank = acc.TankOpen(w, p);
            int content = acc.TankContent(w, p);
            // content > 0 keeps the percentage from dividing by zero. Example: 51 bad units out of
            // 100 is 51 %, above 50, so the factor is 3; 50 bad units gives 1.
            if (tank && content > 0 && acc.BadKerosene(w, p) * 100 / content > 50)
                return 3;
            // Kind 2 is the halved-price kind in the market price; without tank fuel it still
            // returns factor 3.
            if ((!tank || content == 0) && acc.Kind(w, p) == 2)
                return 3;
            return 1;
        }
    }

    public sealed class DefaultMechanicLevel : IMechanicLevel, IRule
    {
        /// <summary>
        /// Level 2 selects the repair price at index 2 and the mode 2 branch of the daily condition
        /// rule.
        /// </summary>
        public int Level(World w, Player p) => 2;
    }

    public sealed class NoStrikes : IStrikeStatus, IRule
    {
        public bool IsStriking(World w, Player p) => false;
    }

    /// <summary>Crew state taken from the counts assigned to each plane.</summary>
    public sealed class CountCrewMapping : ICrewMapping, IRule
    {
        /// <summary>
        /// Reads back the counts that MapCrew stores on each plane.
        /// </summary>
        public CrewState Crew(World w, Player p, Plane plane) =>
            new CrewState { Pilots = plane.CrewPilots, Attendants = plane.CrewAttendants, Quality = plane.PersonalQuality };

        /// <summary>Resets all crews, then hands out pilots and attendants;
        /// leftover attendants fill the remaining capacity.</summary>
        public void MapCrew(World w, Player p)
        {
            // Every crew is reset first, so repeated calls don't accumulate. Quality is set to 60
            // for each plane whatever its staffing.
            var planes = p.Planes.ToList();
            foreach (var plane in planes)
            {
                plane.CrewPilots = 0;
                plane.CrewAttendants = 0;
                plane.PersonalQuality = 60;
            }
            // Pilots: the plane with the smallest open need is served first.
            Assign(planes, p.PilotCount, pilots: true);
            // Attendants: fill shortage, then spill into remaining capacity.
            int left = Assign(planes, p.AttendantCount, pilots: false);
            // Attendants left after every shortage is filled go to planes in list order, up to
            // each plane's MaxAttendants. Pilots left over are not assigned anywhere.
            for (int i = 0; i < planes.Count && left > 0; i++)
                for (; left > 0 && planes[i].CrewAttendants < planes[i].MaxAttendants; left--)
                    planes[i].CrewAttendants++;
        }

        private static int Assign(List<Plane> planes, int count, bool pilots)
        {
            // Each unit goes to the plane with the smallest positive remaining need, with ties
            // going to the lowest index. Example: with needs 3 and 1 and two pilots, the first
            // fills the need of 1 and the second goes to the other plane.
            for (; count > 0; count--)
            {
                int best = -1;
                int bestShort = 999;
                for (int i = 0; i < planes.Count; i++)
                {
                    int need = pilots ? planes[i].Pilots - planes[i].CrewPilots
                                      : planes[i].Attendants - planes[i].CrewAttendants;
                    if (need > 0 && need < bestShort) { bestShort = need; best = i; }
                }
                // Once no plane has a shortage, the remaining count is returned unassigned.
                if (best < 0) break;
                if (pilots) planes[best].CrewPilots++;
                else planes[best].CrewAttendants++;
            }
            return count;
        }
    }

    public sealed class NoFlightSabotage : IFlightSabotageState, IRule
    {
        public bool PressStatement(World w, Player p) => false;
        public int BrochureTarget(World w, Player p) => -1;
        public int SecurityFlags(World w, Player p) => 0;
    }

    public sealed class NoPurchaseRebate : IPurchaseRebate, IRule
    {
        public void Apply(World w, Player p, long price) { }
    }

    public sealed class FixedGateCount : IAirportGateCount, IRule
    {
        /// <summary>
        /// A public field, so the count can be changed after the rule is registered.
        /// </summary>
        public int Gates = 4;
        public int GateCount(World w) => Gates;
    }

    /// <summary>Books the day's extra repair costs plus the mode's daily
    /// repair price for every plane.</summary>
    public sealed class DirectMaintenanceBooking : IMaintenanceBooking, IRule
    {
        public void Book(World w, Player p, long extra, int planes, int mode)
        {
            // Casting to long before the multiply spreads the monthly price per plane over 30
            // days. Example: mode 2 with 3 planes gives 48000 * 3 / 30 = 4800, plus extra. mode is
            // not clamped here; NightlyUpkeep clamps it before calling.
            long sum = extra + (long)Maintenance.RepairPrice[mode] * planes / 30;
            p.Book(-sum, 3110);
        }
    }

    public sealed class BasicIncidentEconomics : IIncidentEconomics, IRule
    {
        /// <summary>
        /// Falls back to a loss of 2 when there are no tunables or the key is absent.
        /// </summary>
        public void QualityIncident(World w, Player p) =>
            p.ChangeImage(-(w.Tunables?.Int("incident.qualityImageLoss", 2) ?? 2));

        /// <summary>
        /// Falls back to 75000 when there are no tunables, and is booked under code 3501.
        /// </summary>
        public void SeasonalIncident(World w, Player p) =>
            p.Book(-(w.Tunables?.Long("incident.seasonalCost") ?? 75000), 3501);
    }

    public sealed class OriginalPlaneWear : IPlaneWearRule, IRule
    {
        public int ApplyWear(World w, Player p, Plane plane, int distanceM, int bkf)
        {
            // Integer arithmetic: older planes and a larger bkf wear faster, and longer distances
            // raise the first factor in whole steps. Example: distance 0, build year 2000, bkf 1
            // gives 1 * 15 * 1 / 15 = 1.
            int wear = (1 + distanceM * 10 / 40_040_174) * (2015 - plane.BuildYear) * bkf / 15;
            // A percentage other than 100 scales the wear, computed in long: 50 halves it.
            int wearPct = w.Tunables?.Int("fleet.wearPercent", 100) ?? 100;
            if (wearPct != 100)
                wear = (int)((long)wear * wearPct / 100);
            // Subtraction binds before &, so the result is masked to 0..255, and values above 200
            // count as having gone below zero. Example: condition 10 with wear 15 gives -5 & 0xFF
            // = 251, which returns 0.
            int c = plane.Condition - wear & 0xFF;
            return c > 200 ? 0 : c;
        }
    }

    public sealed class OriginalMaintenance : IMaintenanceRule, IRule
    {
        /// <summary>
        /// Decay days depend on the parity of slot + condition + date, so planes in different slots
        /// decay on different days. Modes outside 0..3 return the condition unchanged.
        /// </summary>
        public int DailyCondition(World w, Player p, Plane plane, int slot, int mode, TeakRand rand)
        {
            int c = plane.Condition;
            int date = w.Clock.Date;
            switch (mode)
            {
                case 0:
                    // The & applies to the whole sum. Mode 0 only decays, by 2 whenever the sum is
                    // even. Condition 1 becomes -1 & 0xFF = 255, which the next line resets to 0.
                    if ((slot + c + date & 1) == 0) c = c - 2 & 0xFF;
                    if (c > 200) c = 0;
                    break;
                case 1:
                    // Repairs 5 on non-decay days.
                    if ((slot + c + date & 7) == 0) c = c - 2 & 0xFF;
                    else c = Math.Min(c + 5, 100);
                    if (c > 200) c = 0;
                    break;
                case 2:
                    // Adds a random amount plus 2, drawn from a wider range from condition 60
                    // upward, capped at 100.
                    c = c < 60 ? Math.Min(c + rand.Rand(5) + 2, 100)
                               : Math.Min(c + rand.Rand(8) + 2, 100);
                    break;
                case 3:
                    // Example: 55 becomes 73, and 90 becomes 105, capped at 100.
                    c = Math.Min(c + (c < 60 ? 18 : 15), 100);
                    break;
            }
            return c;
        }
    }
}
