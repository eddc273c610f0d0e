using System;
using OpenAT.Sim.Core;
using OpenAT.Sim.Contracts;

namespace OpenAT.Sim.Fleet
{
    /// <summary>Commits a place-flight choice to a plane's 60-slot plan: the
    /// chosen slot is filled, its cities refreshed, passengers counted and
    /// the plane's plan re-checked.</summary>
    public sealed class PlaceFlightCommand : PlayerCommand
    {
        public int PlaneId;
        public int Kind;            // 1 = route, 2 = contract, 4 = freight
        public int ObjectId;        // route/contract/freight id
        public int StartDate, StartHour;
        /// <summary>Click position in the grid; defaults to the start.</summary>
        public int? ClickDate, ClickHour;
        /// <summary>Returns what was overwritten to make room; only flights
        /// still in the future count.</summary>
        public int PickedUpKind;
        public int PickedUpId;

        public PlaceFlightCommand(int player, int planeId, int kind, int objectId, int startDate, int startHour)
            : base(player) { PlaneId = planeId; Kind = kind; ObjectId = objectId; StartDate = startDate; StartHour = startHour; }

        bool Cities(World w, Player p, out int from, out int to)
        {
            from = to = 0;
            switch (Kind)
            {
                case FlightKinds.Route:
                    var route = w.RouteById(ObjectId);
                    if (route == null) return false;
                    from = route.From; to = route.To; return true;
                case FlightKinds.Order:
                    var c = p.Contracts.Find(ObjectId);
                    if (c == null) return false;
                    from = c.From; to = c.To; return true;
                case FlightKinds.Freight:
                    var f = p.Freights.Find(ObjectId);
                    if (f == null) return false;
                    from = f.From; to = f.To; return true;
                default: return false;
            }
        }

        protected override CommandResult Check(World w, Player p)
        {
            var pl = p.Planes.Find(PlaneId);
            if (pl == null) return CommandResult.Fail("no-plane");
            if (!Cities(w, p, out int from, out int to)) return CommandResult.Fail("no-object");
            // Route-kind flights require a licence on that route; the other kinds are not checked
            // here.
            if (Kind == FlightKinds.Route) { var rr = p.RentRoutes[w.RouteIndexOf(ObjectId)]; if (!rr.Licensed) return CommandResult.Fail("route-not-rented"); }
            // Range in metres, and the leg must take less than a day.
            if (w.Distance(from, to) > pl.Range * 1000) return CommandResult.Fail("too-far");
            // Legs lasting 24 hours or more are refused, so a flight never spans more than one day
            // boundary.
            if (FlightPlanner.Duration(w, pl, from, to) >= 24) return CommandResult.Fail("too-far");
            // A contract already done or already in the plan can't be placed.
            if (Kind == FlightKinds.Order)
            {
                var c = p.Contracts.Find(ObjectId);
                // InPlan -1 marks a finished contract and 1 one already in the plan.
                if (c.InPlan == -1) return CommandResult.Fail("contract-done");
                if (c.InPlan == 1) return CommandResult.Fail("contract-planned");
            }
            // The start must lie within the coming week.
            int sd = StartDate, sh = StartHour;
            Normalise(ref sd, ref sh);
            if (sd < w.Clock.Date || sd >= w.Clock.Date + 7)
                return CommandResult.Fail("outside-week");
            return CommandResult.Success;
        }

        static void Normalise(ref int date, ref int hour)
        {
            // Hours outside 0..23 are carried into the date. For example, date 10 at hour 26
            // becomes date 11 at hour 2.
            while (hour < 0) { hour += 24; date -= 1; }
            while (hour > 23) { hour -= 24; date += 1; }
        }

        protected override void Do(World w, Player p)
        {
            var pl = p.Planes.Find(PlaneId);
            int date = StartDate, hour = StartHour;
            Normalise(ref date, ref hour);
            // A flight today starts at least two hours from now.
            if (date == w.Clock.Date && hour <= w.Clock.Hour + 1) { hour = w.Clock.Hour + 2; if (w.Options.FixFlightHourWrap) Normalise(ref date, ref hour); }

            // The new flight overwrites the slot covering the click hour when
            // that flight is still in the future, reporting what it picked
            // up; otherwise it goes into the last slot.
            int cd = ClickDate ?? StartDate, ch = ClickHour ?? StartHour;
            Normalise(ref cd, ref ch);
            var entries = pl.Plan.Entries;
            int idx = -1;
            // The scan runs from slot 59 down, so the highest slot covering the click wins. Empty
            // slots and kind 3 entries are never picked up.
            for (int i = FlightPlan.Size - 1; i >= 0; i--)
            {
                ref var s = ref entries[i];
                if (s.Kind != FlightKinds.Empty &&
                    (s.StartDate < cd || (s.StartDate == cd && s.StartHour <= ch)) &&
                    (s.LandDate > cd || (s.LandDate == cd && s.LandHour >= ch)) &&
                    s.Kind != FlightKinds.Transit)
                { idx = i; break; }
            }
            PickedUpKind = FlightKinds.Empty; PickedUpId = 0;
            if (idx >= 0 && entries[idx].IsFuture(w.Clock.Date, w.Clock.Hour))
            { PickedUpKind = entries[idx].Kind; PickedUpId = entries[idx].ObjectId; }
            else idx = FlightPlan.Size - 1;

            ref var e = ref entries[idx];
            // Okay is cleared so that AfterEdit re-evaluates the slot.
            e.Okay = 0;
            e.StartDate = date; e.StartHour = hour;
            e.Kind = Kind;
            e.ObjectId = ObjectId;
            if (Kind == FlightKinds.Route)
            {
                var rr = p.RentRoutes[w.RouteIndexOf(ObjectId)];
                // Route flights fix their ticket prices at placement time from the current
                // licence.
                e.TicketPrice = rr.TicketPrice;
                e.TicketPriceFC = rr.TicketPriceFC;
            }
            FlightPlanner.RefreshCities(w, p, ref e);
            // Masked to 8 bits, so the count wraps past 255 hours.
            e.HoursBefore = ((e.StartDate - w.Clock.Date) * 24 + (e.StartHour - w.Clock.Hour)) & 0xFF;
            w.Rules.Get<IRoutePassengerRule>().Calculate(w, p, pl, ref e);
            // Passenger counts are computed before arrivals are reset and before the plan check.
            e.PArrived = 0;
            FlightPlanner.AfterEdit(w, p, pl, true);
        }
    }
}
