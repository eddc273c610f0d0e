using OpenAT.Sim.Core;
using OpenAT.Sim.Data;
using OpenAT.Sim.Fleet;

namespace OpenAT.Sim.Airport
{
    /// <summary>The gates one player rents at the home airport and their hourly occupancy over
    /// the coming week.</summary>
    public sealed class PlayerGates
    {
        /// <summary>
        /// Hours covers one week at one counter per hour, 168 in all.
        /// </summary>
        public const int Records = 30, Hours = 7 * 24;
        /// <summary>
        /// Counts rented records and is not lowered anywhere shown; PlanGates relies on it, so
        /// gates are assigned from records 0 to NumRented-1.
        /// </summary>
        public int NumRented;
        public readonly GateRecord[] Gates = new GateRecord[Records];
        public readonly int[] Occupancy = new int[Hours];

        public PlayerGates() { Clear(); }
        public void Clear()
        {
            // A Rent of -1 marks a free record, so a gate with rent 0 still counts as held.
            for (int i = 0; i < Records; i++) Gates[i] = new GateRecord { Number = 0, Rent = -1 };
            NumRented = 0;
            for (int i = 0; i < Hours; i++) Occupancy[i] = 0;
        }

        /// <summary>Take a fresh gate record at a given gate number + monthly rent.  Returns false if
        /// the player already holds 30 gates.</summary>
        public bool Rent(int number, int monthlyRent)
        {
            for (int i = 0; i < Records; i++)
            {
                if (Gates[i].Rent == -1)
                {
                    NumRented++;
                    Gates[i].Number = number;
                    Gates[i].Rent = monthlyRent;
                    return true;
                }
            }
            return false;
        }

        /// <summary>True if this player owns gate <paramref name="number"/>.</summary>
        public bool HasGate(int number)
        {
            for (int i = 0; i < Records; i++)
                if (Gates[i].Used && Gates[i].Number == number) return true;
            return false;
        }

        /// <summary>Sum of (rent / 30) over the gates this player owns.</summary>
        public long DailyRent
        {
            get
            {
                long s = 0;
                // Each rent is divided by Records (30) with integer division: a rent of 3300 gives
                // 110 a day, and one of 29 gives 0.
                for (int i = 0; i < Records; i++) if (Gates[i].Used) s += Gates[i].Rent / Records;
                return s;
            }
        }
    }

    /// <summary>One rented gate.  <c>Rent == -1</c> marks an empty slot (no lease).</summary>
    public struct GateRecord
    {
        public int Number;     // global gate number
        public int Rent;       // monthly rent; -1 = empty slot
        public bool Used => Rent != -1;
    }

    /// <summary>Assigns owned gates to flights at the home airport and renumbers owned gates.</summary>
    public static class GatePlanner
    {
        /// <summary>Rebuild the hourly gate occupancy of the coming week from the flight plans and give
        /// each future flight at the home airport a gate.  A departure holds a gate for its hour and the
        /// one before, an arrival for the hour before landing.  When the rented gates run out the flight
        /// gets gate -1 and, for the local player, the flights around that hour get a gate warning.
        /// Flights not touching the home airport get gate -2.</summary>
        public static void PlanGates(World w, Player p)
        {
            var g = p.Gates;
            int date = w.Clock.Date, hour = w.Clock.Hour, home = w.HomeCity;
            // Reset the per-hour counters before the new pass.
            for (int h = 0; h < PlayerGates.Hours; h++) g.Occupancy[h] = 0;
            // Clear every gate warning before the new pass.
            foreach (var pl in p.Planes.Items)
                for (int c = FlightPlan.Size - 1; c >= 0; c--)
                    pl.Plan.Entries[c].GateWarning = false;
            foreach (var pl in p.Planes.Items)
            {
                var row = pl.Plan.Entries;
                for (int col = FlightPlan.Size - 1; col >= 0; col--)
                {
                    ref var e = ref row[col];
                    if (e.Kind != FlightKinds.Route && e.Kind != FlightKinds.Order) continue;
                    // Gate -2 marks a flight that never touches the home airport, as opposed to -1
                    // for a home flight with no free gate.
                    if (e.From != home && e.To != home) { e.Gate = FlightEntry.GateAway; continue; }
                    bool isFuture = e.IsFuture(date, hour);
                    // Past flights keep the gate they already had; only future ones are reset and
                    // reassigned.
                    if (isFuture) e.Gate = FlightEntry.GateNone;   // default: no gate
                    bool isLocalDep = e.From == home;
                    int tmp = isLocalDep
                        ? e.StartHour + (e.StartDate - date) * 24
                        : e.LandHour - 1 + (e.LandDate - date) * 24;
                    // tmp is hours from the start of today; a departure also needs tmp-1, so hours
                    // 0, 1 and 167 are never booked.
                    if (tmp <= 1 || tmp >= PlayerGates.Hours - 1) continue;   // outside the planned week
                    if (isLocalDep)
                    {
                        if (g.Occupancy[tmp] < g.NumRented && g.Occupancy[tmp - 1] < g.NumRented)
                        {
                            // The counter grows past both hours, so the gate at that record is
                            // free throughout the two-hour hold.
                            int used = System.Math.Max(g.Occupancy[tmp], g.Occupancy[tmp - 1]);
                            if (isFuture) e.Gate = g.Gates[used].Number;
                            // The mask is ineffective while counters stay under 256, which
                            // NumRented of at most 30 plus one ensures.
                            g.Occupancy[tmp - 1] = g.Occupancy[tmp] = (used + 1) & 0xFF;
                        }
                        else
                        {
                            if (isFuture) e.Gate = FlightEntry.GateNone;
                            // Setting the counter above NumRented marks the hour as full, so every
                            // later flight in the same hour fails as well.
                            g.Occupancy[tmp] = g.Occupancy[tmp - 1] = (g.NumRented + 1) & 0xFF;
                            if (p.Owner == PlayerKind.Local) WarnDeparture(w, p, tmp);
                        }
                    }
                    else
                    {
                        if (g.Occupancy[tmp] < g.NumRented)
                        {
                            if (isFuture) e.Gate = g.Gates[g.Occupancy[tmp]].Number;
                            g.Occupancy[tmp]++;
                        }
                        else
                        {
                            if (isFuture) e.Gate = FlightEntry.GateNone;
                            g.Occupancy[tmp] = (g.NumRented + 1) & 0xFF;
                            if (p.Owner == PlayerKind.Local) WarnArrival(w, p, tmp);
                        }
                    }
                }
            }
        }

        private static void WarnDeparture(World w, Player p, int tmp)
        {
            int date = w.Clock.Date, home = w.HomeCity;
            foreach (var pl in p.Planes.Items)
            {
                var row = pl.Plan.Entries;
                for (int c = FlightPlan.Size - 1; c >= 0; c--)
                {
                    ref var e = ref row[c];
                    if (e.Kind != FlightKinds.Route && e.Kind != FlightKinds.Order) continue;
                    // Departures within one hour of the clash get a warning, as do arrivals whose
                    // landing hour is tmp or tmp+1.
                    if (e.From == home && System.Math.Abs(e.StartHour + (e.StartDate - date) * 24 - tmp) < 2)
                        e.GateWarning = true;
                    else if (e.To == home)
                    {
                        int h = e.LandHour + (e.LandDate - date) * 24;
                        if (h == tmp || h == tmp + 1) e.GateWarning = true;
                    }
                }
            }
        }

        private static void WarnArrival(World w, Player p, int tmp)
        {
            int date = w.Clock.Date, home = w.HomeCity;
            foreach (var pl in p.Planes.Items)
            {
                var row = pl.Plan.Entries;
                for (int c = FlightPlan.Size - 1; c >= 0; c--)
                {
                    ref var e = ref row[c];
                    if (e.Kind != FlightKinds.Route && e.Kind != FlightKinds.Order) continue;
                    int leg = e.StartHour + (e.StartDate - date) * 24;
                    // Departures whose start hour is tmp or tmp+1 share the arrival's gate hour
                    // and get a warning.
                    if (e.From == home && (leg == tmp || leg == tmp + 1)) { e.GateWarning = true; continue; }
                    if (e.To == home && e.LandHour - 1 + (e.LandDate - date) * 24 == tmp)
                        e.GateWarning = true;
                }
            }
        }

        /// <summary>Renumber all gates held by active players to a contiguous 0.. list, player by
        /// player in their record order.</summary>
        public static void Renumber(World w)
        {
            int n = 0;
            foreach (var p in w.Players)
            {
                if (p.IsOut) continue;
                // Only records below NumRented are visited, so a used record past that count keeps
                // its old number.
                for (int i = 0; i < p.Gates.NumRented && i < PlayerGates.Records; i++)
                {
                    if (!p.Gates.Gates[i].Used) continue;
                    // Gate numbers become 0..n-1 over the players in order, so numbers stored
                    // elsewhere, such as on flights, no longer match until the next plan.
                    p.Gates.Gates[i].Number = n;
                    n++;
                }
            }
        }
    }
}
