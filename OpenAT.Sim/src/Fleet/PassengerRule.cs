/*
 * Fills in a flight entry's endpoints, landing time and passenger counts. For a route flight
 * starting at least two hours ahead, the player's share of route demand comes from weights over
 * all players, built from ticket price, rank and how often the route is flown. That share is then
 * cut for short notice, high price, night hours, low image and plane noise, and capped by seats.
 * First class follows the same path with its own thresholds and also needs enough cabin equipment.
 * MoveFlightCommand shifts planned flights and reruns the world's registered passenger rule on
 * each moved entry.
 */
using OpenAT.Sim.Core;
using OpenAT.Sim.Data;

namespace OpenAT.Sim.Fleet
{
    // TPlayer.CalculatePassengers, the two route branches: how many passengers wait
    // for each group-route flight. Contract flights take their given party size.
    public sealed class OriginalRoutePassengers : IRoutePassengerRule, IRule
    {
        public void Calculate(World w, Player p, Plane plane, ref FlightEntry e)
        {
            if (e.Kind == FlightKinds.Route)
            {
                OpenAT.Sim.Routes.Route r = w.RouteById(e.ObjectId);
                // Unknown route ids leave the entry untouched.
                if (r == null) return;
                e.From = r.From;
                e.To = r.To;
                int hours = w.FlightHours(e.From, e.To, plane.Speed);
                e.LandHour = (e.StartHour + hours) % 24;
                // Landing on an earlier clock hour than the start means the next day: starting at
                // 22 with a 5 hour flight lands at 3 on StartDate+1.
                e.LandDate = e.StartDate + (e.LandHour < e.StartHour ? 1 : 0);
                int today = w.Clock.Date;
                int hour = w.Clock.Hour;
                // Counts are recomputed only for flights starting on a later day or at least two
                // hours ahead today; nearer flights keep the counts they have.
                if (e.StartDate > today || (e.StartDate == today && hour + 1 < e.StartHour))
                {
                    int idx = r.Index;
                    int basePrice = w.ReferencePrice(r.From, r.To);
                    IFlightSabotageState sab = w.Rules.Get<IFlightSabotageState>();
                    bool psBoost = sab.PressStatement(w, p);

                    int myTicket = e.TicketPrice;
                    long myWeight, total;
                    Weights(w, p, idx, myTicket, basePrice, 3, 5, 6, 150, out myWeight, out total);
                    // Demand is split in proportion to this player's weight among all players,
                    // then limited to 1.5 times the economy seats.
                    long passengers = total > 0 ? r.Demand * myWeight / total : 0;
                    passengers = System.Math.Min(passengers, plane.MaxPassengers + plane.MaxPassengers / 2);
                    if (e.HoursBefore > 48) e.HoursBefore = 48;
                    // HoursBefore is capped at 48 and written back into the entry; fewer hours
                    // scale demand by (h+48)/96, so 24 hours keeps three quarters.
                    if (e.HoursBefore < 48) passengers = passengers * (e.HoursBefore + 48) / 96;
                    int cap = basePrice * 3;
                    // Tickets above three times the reference price lose demand in proportion:
                    // with reference 100 and ticket 400, 290/400 remains.
                    if (myTicket > cap && cap > 10 && myTicket > 0) passengers = passengers * (cap - 10) / myTicket;
                    passengers = Night(passengers, e.StartHour, e.LandHour);
                    passengers = ImageAndNoise(p, idx, plane.Noise, passengers, 60, 80, 100, 110);
                    // The proportional share and the seat count are applied again as final caps
                    // after all the cuts.
                    if (total > 0) passengers = System.Math.Min(passengers, r.Demand * myWeight / total);
                    passengers = System.Math.Min(passengers, plane.MaxPassengers);
                    e.Passengers = (ushort)passengers;
                    // When the press statement check holds, the count is replaced by 1 plus the
                    // count mod 3, leaving 1 to 3 passengers.
                    if (psBoost) e.Passengers = (ushort)(1 + e.Passengers % 3);

                    // Without the first-class option, first-class demand is weighed with the
                    // economy ticket price.
                    int myFirst = w.Options.FixFirstClassDemand ? e.TicketPriceFC : e.TicketPrice;
                    long myFcWeight, fcTotal;
                    Weights(w, p, idx, myFirst, basePrice, 9, 15, 18, 170, out myFcWeight, out fcTotal, true);
                    long fc = fcTotal > 0 ? r.Demand * myFcWeight / fcTotal : 0;
                    fc = System.Math.Min(fc, plane.MaxPassengersFC + plane.MaxPassengersFC / 2);
                    if (e.HoursBefore > 72) e.HoursBefore = 72;
                    // First class scales by (h+48)/120, so 24 hours ahead keeps 0.6 of its demand.
                    if (e.HoursBefore < 72) fc = fc * (e.HoursBefore + 48) / 120;
                    int fcCap = basePrice * 3;
                    // First class is cut only above nine times the reference price, three times
                    // the economy threshold.
                    if (myFirst > fcCap * 3 && fcCap > 10 && myFirst > 0) fc = fc * (fcCap - 10) / myFirst;
                    fc = Night(fc, e.StartHour, e.LandHour);
                    // first class actually boards only when the cockpit is safe (TPlayer.IsPlaneSafe);
                    // the sum counts two of the player's security flags as well
                    int security = sab.SecurityFlags(w, p);
                    int fi = (plane.Equipment[0] + plane.Equipment[1]
                        + plane.Equipment[2] + plane.Equipment[3]
                        + plane.Equipment[4] + plane.Equipment[5]
                        + plane.Equipment[6] + plane.Equipment[7]
                        + (((security & 1024) != 0) ? 1 : 0)
                        + (((security & 2048) != 0) ? 1 : 0));
                    // Below a sum of 6 no first class boards. From 6 to 18 demand scales by
                    // (sum-6)/8, so 10 gives half, 14 the full amount and 18 one and a half times.
                    // Above 18 it is left unchanged.
                    if (fi < 6) fc = 0;
                    else if (fi <= 18) fc = fc * (fi - 6) / 8;
                    fc = ImageAndNoise(p, idx, plane.Noise, fc, 40, 60, 80, 100);
                    if (fcTotal > 0) fc = System.Math.Min(fc, r.Demand * myFcWeight / fcTotal);
                    fc = System.Math.Min(fc, plane.MaxPassengersFC);
                    e.PassengersFC = (ushort)fc;
                    if (psBoost) e.PassengersFC = (ushort)(1 + e.PassengersFC % 3);
                }
            }
            else if (e.Kind == FlightKinds.Order)
            {
                Contracts.Contract c = p.Contracts.Find(e.ObjectId);
                if (c == null) return;
                // Economy seats fill first; the rest of the party goes to first class without a
                // seat check.
                e.Passengers = (ushort)System.Math.Min(plane.MaxPassengers, c.Persons);
                e.PassengersFC = (ushort)(c.Persons - e.Passengers);
            }
        }

        /// <summary>
        /// Gives the caller's weight and the sum over all players for one route. A ticket of 200
        /// with reference 100 stays under every threshold: 10000/200=50, rank 1 with rank1=150
        /// makes 75, AvgFlown 6 makes 75*10/13=57, and a computer owner adds a quarter for 71. An
        /// unranked caller still counts 1.
        /// </summary>
        static void Weights(World w, Player me, int routeIndex, int t, int basePrice,
                            int th1, int th2, int th3, int rank1, out long mine, out long total, bool fc = false)
        {
            mine = 0;
            total = 0;
            int stored = t;
            foreach (Player o in w.Players)
            {
                // The caller's price is restored each pass because fair competition overwrites t
                // with the other player's own price.
                t = stored;
                OpenAT.Sim.Routes.RentRoute rt = o.RentRoutes[routeIndex];
                long weight;
                if (rt.Rank != 0)
                {
                    if (w.Options.FairRouteCompetition && o != me) t = fc ? rt.TicketPriceFC : rt.TicketPrice;
                    weight = (t != 0) ? 10000 / t : 100000;
                    if (t > basePrice * th1) weight = weight * 9 / 10;
                    if (t > basePrice * th2) weight = weight * 9 / 10;
                    if (t > basePrice * th3) weight = weight * 8 / 10;
                    // Flooring at 1 keeps a ranked player in the split even at extreme prices.
                    if (weight == 0) weight = 1;
                    if (rt.Rank == 1) weight = weight * rank1 / 100;
                    if (rt.Rank == 2) weight = weight * 120 / 100;
                    if (rt.AvgFlown > 4)
                    {
                        weight = weight * 10 / (10 + System.Math.Min(rt.AvgFlown - 3, 10));
                        if (weight < 1) weight = 1;
                    }
                    if (o.IsComputer) weight += weight / 4;
                }
                else
                {
                    weight = (o == me) ? 1 : 0;
                }
                if (o == me) mine = weight;
                total += weight;
            }
        }

        static long Night(long x, int start, int land)
        {
            // A start or landing hour outside 5..22 each cuts demand to 5/6, so a flight entirely
            // at night keeps 25/36.
            if (start < 5 || start > 22) x = x * 5 / 6;
            if (land < 5 || land > 22) x = x * 5 / 6;
            return x;
        }

        static long ImageAndNoise(Player p, int routeIndex, int noise, long x, int n1, int n2, int n3, int n4)
        {
            // Route image weighs four times company image. The sum plus 200 is clamped to 0..1000,
            // so the factor (400+img)/1100 runs from about 0.36 to about 1.27.
            int img = p.RentRoutes[routeIndex].Image * 4 + p.Image + 200;
            if (img < 0) img = 0;
            if (img > 1000) img = 1000;
            x = (ushort)(x * (400 + img) / 1100);
            // Each noise threshold passed divides by 1.1, so a plane above all four keeps about 68
            // percent.
            if (noise > n1) x = (ushort)(x * 1000 / 1100);
            if (noise > n2) x = (ushort)(x * 1000 / 1100);
            if (noise > n3) x = (ushort)(x * 1000 / 1100);
            if (noise > n4) x = (ushort)(x * 1000 / 1100);
            return x;
        }
    }

    // The flight planner's Move button (TPlanFlightDlg.BClick): shift a flight
    // to a new start and repair the rest of the plan around it.
    public sealed class MoveFlightCommand : PlayerCommand
    {
        public int PlaneId;
        public int EntryIndex;
        public int StartDate;
        public int StartHour;
        public bool Chain;
        /// <summary>
        /// NewDate and NewHour are outputs: Do stores the clamped start there.
        /// </summary>
        public int NewDate;
        public int NewHour;

        public MoveFlightCommand(int player, int planeId, int entryIndex, int startDate, int startHour, bool chain = false)
            : base(player)
        {
            PlaneId = planeId;
            EntryIndex = entryIndex;
            StartDate = startDate;
            StartHour = startHour;
            Chain = chain;
        }

        // TPlanFlightDlg.BClick: keep the new start inside today..today+6 and at
        // least two hours from now
        public static void Clamp(World w, ref int date, ref int hour)
        {
            // Hours are first normalised by moving days: hour -3 on day 12 becomes hour 21 on day
            // 11. With today 10 at hour 22, a request for day 10 hour 5 becomes day 11 hour 0, and
            // anything past today+6 becomes today+6 at hour 23.
            int today0 = w.Clock.Date;
            int hour0 = w.Clock.Hour;
            while (hour < 0) { hour += 24; date--; }
            while (hour > 23) { hour -= 24; date++; }
            if (date < today0) { date = today0; hour = 0; }
            if (date == today0 && hour < hour0 + 2)
            {
                hour = hour0 + 2;
                if (hour > 23) { hour -= 24; date++; }
            }
            if (date > today0 + 6) { date = today0 + 6; hour = 23; }
        }

        protected override CommandResult Check(World w, Player p)
        {
            Plane pl = p.Planes.Find(PlaneId);
            if (pl == null) return CommandResult.Fail("no-plane");
            if (EntryIndex < 0 || EntryIndex >= FlightPlan.Size) return CommandResult.Fail("bad-entry");
            FlightEntry e = pl.Plan.Entries[EntryIndex];
            if (e.Kind != FlightKinds.Route && e.Kind != FlightKinds.Order
                && e.Kind != FlightKinds.Freight) return CommandResult.Fail("bad-entry");
            if (!e.IsFuture(w.Clock.Date, w.Clock.Hour)) return CommandResult.Fail("too-late");
            return CommandResult.Success;
        }

        protected override void Do(World w, Player p)
        {
            Plane pl = p.Planes.Find(PlaneId);
            FlightEntry[] entries = pl.Plan.Entries;
            int date = StartDate;
            int hour = StartHour;
            Clamp(w, ref date, ref hour);
            NewDate = date;
            NewHour = hour;
            int start = entries[EntryIndex].StartAbs;
            // Delta is the hour difference between the clamped target and the entry's current
            // absolute start; zero leaves the plan as it is.
            int delta = date * 24 + hour - start;
            if (delta == 0) return;
            for (int i = 0; i < FlightPlan.Size; i++)
            {
                // With Chain, later entries that start in the future move too, unless they are
                // empty or transit entries; earlier or past flights stay.
                bool move = i == EntryIndex || (Chain && entries[i].Kind != FlightKinds.Empty
                    && entries[i].Kind != FlightKinds.Transit && entries[i].StartAbs > start
                    && entries[i].IsFuture(w.Clock.Date, w.Clock.Hour));
                if (!move) continue;
                ref FlightEntry e = ref entries[i];
                int s = e.StartAbs + delta;
                e.StartDate = s / 24;
                e.StartHour = s % 24;
                int l = e.LandAbs + delta;
                e.LandDate = l / 24;
                e.LandHour = l % 24;
                // HoursBefore is recomputed from the new start and masked to 0..255.
                e.HoursBefore = ((e.StartDate - w.Clock.Date) * 24 + e.StartHour - w.Clock.Hour) & 0xFF;
                if (e.Kind == FlightKinds.Freight) e.Okay = 0;
                // Counts follow the new times through whichever route passenger rule the world
                // holds.
                w.Rules.Get<IRoutePassengerRule>().Calculate(w, p, pl, ref e);
            }
            // The planner's post-edit step runs once, after every entry has moved.
            FlightPlanner.AfterEdit(w, p, pl, true);
        }
    }
}
