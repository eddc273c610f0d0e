/*
 * Holds each plane's 60-row flight schedule and keeps it a time-ordered chain of connected legs.
 * Each row stores a kind and an object id, and its city pair is re-read from the route, contract
 * or freight that id names; times are stored as a day plus an hour. FlightPlanner.Check is the
 * central repair pass: it sorts, refreshes future rows, inserts transit legs between cities that
 * don't connect, pushes starts behind landings, trims to a seven-day window and plans gates.
 * AfterEdit runs Check after edits, and the nightly Rollover retires landed rows and moves
 * licensed route rows a week ahead before calling Check.
 */
using OpenAT.Sim.Airport;
using OpenAT.Sim.Contracts;
using OpenAT.Sim.Core;
using OpenAT.Sim.Routes;

namespace OpenAT.Sim.Fleet
{
    /// <summary>One flight plan row. Absolute time index = date*24 + hour.</summary>
    public struct FlightEntry
    {
        /// <summary>
        /// Compared against FlightKinds constants throughout; Check and Rollover create and clear
        /// transit rows themselves, so those rows never come from a route, contract or freight.
        /// </summary>
        public int Kind;            // 0 empty, 1 standard route, 2 passenger contract, 3 empty flight, 4 freight
        public int ObjectId;
        /// <summary>
        /// RefreshCities resets From and To for route, contract and freight rows each time Check
        /// handles a future row, so writing these fields directly does not last for such rows.
        /// </summary>
        public int From;            // overwritten by ObjectId resolution
        public int To;
        public int StartDate;       // game-absolute
        /// <summary>
        /// Can reach 24 or 25 when Check places a transit two hours after 22:00 or 23:00 with the
        /// hour-wrap option off; SetLanding still yields a wrapped landing hour and the right date.
        /// </summary>
        public int StartHour;       // 0..23 possibly >=24 for hour wrap
        public int LandDate;
        public int LandHour;        // 0..23
        public int Passengers;
        public int PassengersFC;
        public int PArrived;
        public int HoursBefore;
        public int TicketPrice;
        public int TicketPriceFC;
        public int Gate;            // -1 when none
        public const int GateNone = -1, GateAway = -2;   // GateAway: neither end is the home city
        public bool GateWarning;
        public int Okay;

        /// <summary>
        /// Only Kind, ObjectId and Gate differ from the struct default. Code that clears a row by
        /// setting Kind alone leaves its old times and counts in place.
        /// </summary>
        public static FlightEntry Empty => new FlightEntry
        {
            Kind = FlightKinds.Empty, ObjectId = -1, Gate = GateNone,
        };

        public bool IsEmpty => Kind == FlightKinds.Empty;
        public bool IsPassengerFlight => Kind == FlightKinds.Order || Kind == FlightKinds.Route;
        /// <summary>
        /// Absolute hour index: day 3 at hour 5 gives 3 * 24 + 5 = 77.
        /// </summary>
        public int StartAbs => StartDate * 24 + StartHour;
        public int LandAbs => LandDate * 24 + LandHour;

        /// <summary>
        /// A row is future only if it starts more than one hour after the current hour. At 10:00 a
        /// start at 11 on the same day is not future, but one at 12 is. Check leaves rows that are
        /// not future untouched.
        /// </summary>
        public bool IsFuture(int date, int hour) =>
            StartDate > date || (StartDate == date && StartHour > hour + 1);

        public override string ToString() =>
            $"k{Kind} {From:X}->{To:X} {StartDate}/{StartHour}-{LandDate}/{LandHour} p{Passengers}/{PassengersFC} g{Gate}";
    }

    /// <summary>One plane's 60-row flight plan.</summary>
    public sealed class FlightPlan
    {
        public const int Size = 60;
        public readonly FlightEntry[] Entries = new FlightEntry[Size];
        /// <summary>
        /// Index of the first occupied row that has not yet landed. The scan goes by index, so it
        /// is the next flight only when the rows are sorted by start time.
        /// </summary>
        public int NextFlight = -1;   // index, -1 when none
        /// <summary>
        /// Index of the first occupied row that starts no earlier than one hour before the current
        /// hour, -1 when none.
        /// </summary>
        public int NextStart = -1;
        /// <summary>
        /// City the plane stands in before its first row. Rollover sets it to the destination of
        /// each row it retires, and Check inserts a transit leg from here when the first row
        /// departs from another city.
        /// </summary>
        public int StartCity;

        public FlightPlan()
        {
            // Rows start as FlightEntry.Empty so that Gate is GateNone and ObjectId is -1 rather
            // than zero.
            for (int i = 0; i < Size; i++)
                Entries[i] = FlightEntry.Empty;
        }

        public void UpdateNextFlight(int date, int hour)
        {
            NextFlight = -1;
            for (int k = 0; k < Size; k++)
            {
                ref var e = ref Entries[k];
                // A row landing in the current hour still counts as upcoming, so at 14:00 a row
                // landing at 14 is chosen.
                if (!e.IsEmpty && (e.LandDate > date ||
                    (e.LandDate == date && e.LandHour >= hour)))
                { NextFlight = k; return; }
            }
        }

        public void UpdateNextStart(int date, int hour)
        {
            NextStart = -1;
            for (int k = 0; k < Size; k++)
            {
                ref var e = ref Entries[k];
                // StartHour + 1 >= hour keeps a row that started one hour ago: at 10:00 a row that
                // started at 9 still qualifies, one that started at 8 does not.
                if (!e.IsEmpty && (e.StartDate > date ||
                    (e.StartDate == date && e.StartHour + 1 >= hour)))
                { NextStart = k; return; }
            }
        }

        public void UpdatePointers(int date, int hour)
        {
            UpdateNextFlight(date, hour);
            UpdateNextStart(date, hour);
        }

        /// <summary>
        /// With the default id2 of int.MinValue, only id1 matches unless a second id is passed. The
        /// kind must match exactly.
        /// </summary>
        public bool Contains(int kind, int id1, int id2 = int.MinValue)
        {
            for (int k = 0; k < Size; k++)
                if (Entries[k].Kind == kind &&
                    (Entries[k].ObjectId == id1 || Entries[k].ObjectId == id2))
                    return true;
            return false;
        }

        public int Count
        {
            // Counts occupied rows anywhere in the array, not only the leading block.
            get { int n = 0; for (int i = 0; i < Size; i++) if (Entries[i].Kind != FlightKinds.Empty) n++; return n; }
        }
    }

    public static class FlightPlanner
    {
        /// <summary>
        /// Whole hours from the world's flight-time function at the plane's speed; every landing
        /// computed here goes through it.
        /// </summary>
        public static int Duration(World w, Plane plane, int from, int to) =>
            w.FlightHours(from, to, plane.Speed);

        /// <summary>Moves start hours of 24 and more into the following days.</summary>
        private static void WrapStart(ref FlightEntry e)
        {
            while (e.StartHour >= 24) { e.StartHour -= 24; e.StartDate++; }
        }

        private static void SetLanding(World w, Plane plane, ref FlightEntry e)
        {
            // The landing is the start plus the duration, carried into later days by integer
            // division. Starting at 22 with 5 hours gives land hour 3 on the next day, and a start
            // hour above 23 still gives the right date.
            int dur = Duration(w, plane, e.From, e.To);
            e.LandHour = (e.StartHour + dur) % 24;
            e.LandDate = e.StartDate + (e.StartHour + dur) / 24;
        }

        /// <summary>Insertion sort, empty rows last. Key is start time when
        /// requested, else the existing order is kept.</summary>
        public static void Sort(FlightEntry[] f, bool byTime)
        {
            // Stable: an item moves only past rows it strictly precedes, so rows with equal start
            // times keep their order.
            for (int j = 1; j < f.Length; j++)
            {
                var item = f[j];
                int i = j - 1;
                while (i >= 0 && Before(ref item, ref f[i], byTime))
                    f[i + 1] = f[i--];
                f[i + 1] = item;
            }
        }

        private static bool Before(ref FlightEntry a, ref FlightEntry b, bool byTime)
        {
            // Empty rows go last whatever byTime is. With byTime false this is a stable compaction
            // that moves occupied rows to the front in their present order.
            if (b.Kind == FlightKinds.Empty) return a.Kind != FlightKinds.Empty;
            if (a.Kind == FlightKinds.Empty) return false;
            if (!byTime) return false;
            return a.StartDate < b.StartDate || (a.StartDate == b.StartDate && a.StartHour < b.StartHour);
        }

        /// <summary>
        /// Sorts the plan, refreshes the city pairs of future rows, inserts
        /// transit rows where legs don't connect, pushes starts past the
        /// previous landing, drops rows beyond seven days, aligns transit
        /// landings to the next leg and finally plans the gates.
        /// </summary>
        public static void Check(World w, Player p, Plane plane, bool sort = true, bool planGates = true)
        {
            // The clock is read once, so every pass uses the same date and hour. After each Sort
            // the passes treat the first empty row as the end of the plan.
            var plan = plane.Plan;
            var entries = plan.Entries;
            int date = w.Clock.Date;
            int hour = w.Clock.Hour;
            int n = FlightPlan.Size;

            Sort(entries, sort);

            // 1) Future entries: refresh city/landing, drop what's too long for
            //    one flight time; remove + move up stays implicit via re-sort.
            for (int k = n - 1; k >= 0; k--)
            {
                ref var e = ref entries[k];
                if (!e.IsFuture(date, hour)) continue;
                // Future transit rows are dropped because passes 2 and 3 rebuild every needed
                // transit from the refreshed city pairs.
                if (e.Kind == FlightKinds.Transit) { e.Kind = FlightKinds.Empty; continue; }
                if (e.Kind == FlightKinds.Empty) continue;
                if (!RefreshCities(w, p, ref e)) { e.Kind = FlightKinds.Empty; continue; }
                int dur = Duration(w, plane, e.From, e.To);
                e.LandHour = (e.StartHour + dur) % 24;
                // Unlike SetLanding, this moves the date by at most one day, when the hour wraps.
                // That is enough because rows of 24 hours or more are cleared just below. Example:
                // a start at 20 with 6 hours lands at 2 on the next day.
                e.LandDate = e.StartDate + (e.LandHour < e.StartHour ? 1 : 0);
                if (dur >= 24)
                {
                    e.Kind = FlightKinds.Empty;
                    // Advice 2310 goes to the player. The row is cleared in place and drops out of
                    // the sequence at the next Sort.
                    w.Advise(p, 2310); // flight time exceeds 24h
                }
            }
            // Compacts the rows cleared above so the first empty row again marks the end.
            Sort(entries, sort);

            // 2) Prefix a transit leg from the start city if the first leg starts elsewhere.
            if (entries[0].Kind != FlightKinds.Empty && entries[0].From != plan.StartCity)
            {
                // Shifts every row down one slot to free slot 0, which overwrites the row in the
                // last slot. The new transit leaves the start city two hours after the current
                // hour and flies to the first real leg's origin.
                for (int k = n - 1; k > 0; k--) entries[k] = entries[k - 1];
                ref var e0 = ref entries[0];
                e0.Kind = FlightKinds.Transit;
                e0.From = plan.StartCity;
                e0.To = entries[1].From;
                e0.StartDate = date;
                e0.StartHour = hour + 2;
                if (w.Options.FixFlightHourWrap) WrapStart(ref e0);
                SetLanding(w, plane, ref e0);
            }

            // 3) Zero-length gaps.
            for (int k = 0; k < n - 1; k++)
            {
                // Whenever legs k and k+1 don't connect, a transit is inserted at k+1 whose To
                // equals the next leg's From. On the next iteration that pair then matches, so
                // nothing is inserted twice.
                if (entries[k + 1].Kind == FlightKinds.Empty) break;
                int toCity = entries[k + 1].From;
                if (toCity != entries[k].To)
                {
                    // The shift leaves the original row at k+1 in place, so the transit keeps that
                    // row's ObjectId, passenger counts, prices and gate; only kind, cities and
                    // times are replaced.
                    for (int m = n - 1; m > k + 1; m--) entries[m] = entries[m - 1];
                    ref var e = ref entries[k + 1];
                    e.Kind = FlightKinds.Transit;
                    e.From = entries[k].To;
                    e.To = toCity;
                    e.StartHour = entries[k].LandHour;
                    e.StartDate = entries[k].LandDate;
                    // The transit departs when the previous leg lands, but never before today and
                    // never earlier than two hours after the current hour.
                    if (e.StartDate < date) e.StartDate = date;
                    if (e.StartDate == date && e.StartHour <= hour + 1) e.StartHour = hour + 2;
                    if (w.Options.FixFlightHourWrap) WrapStart(ref e);
                    SetLanding(w, plane, ref e);
                }
            }

            // 4) Nudge forward: start at least 1h after landing onto REAL rows.
            for (int k = 0; k < n - 1; k++)
            {
                if (entries[k + 1].Kind == FlightKinds.Empty) break;
                // The earliest allowed start is one hour after landing, carried over midnight: a
                // landing on day 5 at 23 requires day 6, hour 0.
                int needH = (entries[k].LandHour + 1) % 24;
                int needD = entries[k].LandDate + (entries[k].LandHour + 1) / 24;
                ref var e = ref entries[k + 1];
                // Starts are only moved later, to exactly the required hour, and the landing is
                // recomputed. This can in turn push the following row on the next iteration.
                if (e.StartDate < needD)
                {
                    e.StartDate = needD; e.StartHour = needH; SetLanding(w, plane, ref e);
                }
                else if (e.StartDate == needD && e.StartHour < needH)
                {
                    e.StartHour = needH; SetLanding(w, plane, ref e);
                }
            }

            // 5) 7-day window clamp, skipped while owner 0 is dragging in the planner.
            if (p.Owner != 0 || !p.PlannerDragging)
            {
                // Skipped while owner 0 drags in the planner, so rows past the window survive
                // while being moved.
                for (int k = 0; k < n; k++)
                {
                    if (entries[k].Kind == FlightKinds.Empty) break;
                    // If today is day 10, every row starting on day 17 or later is cleared.
                    // Cleared rows stay in place until the next Sort, and later rows are still
                    // examined because they start no earlier.
                    if (entries[k].StartDate >= date + 7)
                    {
                        entries[k].Kind = FlightKinds.Empty;
                        // A transit directly before a cleared row served only that row, so it is
                        // cleared too.
                        if (k > 0 && entries[k - 1].Kind == FlightKinds.Transit)
                            entries[k - 1].Kind = FlightKinds.Empty;
                    }
                }
            }

            // 6) Align future transit landings to one hour before the next leg's start.
            for (int k = 0; k < n - 1; k++)
            {
                // Stops at the first empty row, which may be a row the clamp just cleared, so
                // transits beyond it are not realigned.
                if (entries[k + 1].Kind == FlightKinds.Empty) break;
                ref var e = ref entries[k];
                // Only future transits move; a transit already due or in the air keeps its times.
                if (e.Kind != FlightKinds.Transit || !e.IsFuture(date, hour)) continue;
                int needH = (entries[k + 1].StartHour - 1 + 24) % 24;
                // The target landing is one hour before the next start, stepping back a day when
                // the next leg starts at hour 0: a next start of day 8, hour 0 gives day 7, hour
                // 23.
                int needD = entries[k + 1].StartDate - (entries[k + 1].StartHour == 0 ? 1 : 0);
                // Transits only move later, so the plane waits at its origin and arrives just
                // before the connecting leg. A transit that already lands after the target is left
                // alone.
                if (e.LandDate < needD || (e.LandDate == needD && e.LandHour < needH))
                {
                    e.LandDate = needD;
                    e.LandHour = needH;
                    int dur = Duration(w, plane, e.From, e.To);
                    // Adding 480 (20 days of hours) keeps the % operand non-negative. The date
                    // formula (LandHour - dur - 23) / 24 with C# truncation equals floor((LandHour
                    // - dur) / 24). Example: landing at 1 after 3 hours gives start hour 22 and (1
                    // - 3 - 23) / 24 = -1, the previous day.
                    e.StartHour = (e.LandHour - dur + 480) % 24;
                    e.StartDate = e.LandDate + (e.LandHour - dur - 23) / 24;
                }
            }

            // PlanGates receives only the world and the player, so gates are planned for the
            // player as a whole rather than for this plane alone.
            if (planGates)
                GatePlanner.PlanGates(w, p);
        }

        /// <summary>Refresh contract/route city pairs; false = route lost → row removed.</summary>
        public static bool RefreshCities(World w, Player p, ref FlightEntry e)
        {
            // Transit and empty rows carry no object, fall to the default case and count as valid.
            switch (e.Kind)
            {
                case FlightKinds.Route:
                    // Routes are looked up in the world, and contracts and freight in the player's
                    // own lists. A missing object returns false, and Check then clears the row.
                    var r = w.RouteById(e.ObjectId);
                    if (r == null) return false;
                    e.From = r.From; e.To = r.To;
                    return true;
                case FlightKinds.Order:
                    var c = p.Contracts.Find(e.ObjectId);
                    if (c == null) return false;
                    e.From = c.From; e.To = c.To;
                    return true;
                case FlightKinds.Freight:
                    var f = p.Freights.Find(e.ObjectId);
                    if (f == null) return false;
                    e.From = f.From; e.To = f.To;
                    return true;
                default:
                    return true;
            }
        }

        /// <summary>Repeats the block of licensed route rows until the plan covers seven days.</summary>
        public static void Extend(World w, Player p, Plane plane)
        {
            var f = plane.Plan.Entries;
            int n = FlightPlan.Size;
            int date = w.Clock.Date;
            int rows = 0;
            // Expects occupied rows at the front: j becomes the first empty index and count the
            // number of occupied rows.
            for (; rows < n && f[rows].Kind != FlightKinds.Empty; rows++) { }
            int j = rows;
            int count = rows;
            // Finds the first route row starting today or later. The repeated block runs from it
            // to the last occupied row and may include contract, freight or transit rows, which
            // are never copied.
            for (rows = 0; rows < n; rows++)
                if (f[rows].Kind == FlightKinds.Route && f[rows].StartDate >= date) break;
            if (rows >= n || j <= 0) return;
            int k = rows;
            count -= rows;
            if (count <= 0) return;
            ref var last = ref f[k + count - 1];
            ref var first = ref f[k];
            // gap is the block's period in hours: from the first start to one hour past the last
            // landing, plus a repositioning flight and one more hour when the block ends in a
            // different city from where it starts. Example: the first row starts at absolute hour
            // 248 and the last lands at 254 in the same city, so gap is 7.
            int gap = last.LandAbs - first.StartAbs + 1;
            if (last.To != first.From) gap += Duration(w, plane, last.To, first.From) + 1;
            int lastLand = last.LandAbs;
            // A block is copied while another whole block fits in the 60 rows and the last landing
            // plus one period stays before the seven-day limit, counted from the start of today.
            while (gap > 0 && j + count <= n &&
                   lastLand + gap < (date + 7) * 24)
            {
                for (rows = 0; rows < count; rows++)
                {
                    // The source is the matching row of the block written last, so each copy lies
                    // one period after the previous one.
                    var src = f[j + rows - count];
                    if (src.Kind != FlightKinds.Route) continue;
                    int idx = w.RouteIndexOf(src.ObjectId);
                    // Unlicensed route rows and non-route rows are skipped, and their target slot
                    // keeps its old content.
                    if (idx < 0 || !p.RentRoutes[idx].Licensed) continue;
                    var e = src;
                    e.StartHour += gap;
                    e.LandHour += gap;
                    // With the hour-wrap option hours are brought into 0..23; without it an hour
                    // of exactly 24 is left as it is.
                    int maxH = w.Options.FixFlightHourWrap ? 23 : 24;
                    while (e.LandHour > maxH) { e.LandHour -= 24; e.LandDate++; }
                    while (e.StartHour > maxH) { e.StartHour -= 24; e.StartDate++; }
                    f[j + rows] = e;
                    // lastLand moves only when a row is written. If the block holds no licensed
                    // route, copying goes on without writing until the slots run out.
                    lastLand = e.LandAbs;
                }
                j += count;
            }
        }

        /// <summary>Daily rollover: retires landed rows, moves licensed route
        /// rows a week ahead (after the latest landing when needed), rechecks
        /// the plan and turns transit rows that match a route into route rows.</summary>
        public static void Rollover(World w, Player p, Plane plane)
        {
            var plan = plane.Plan;
            var f = plan.Entries;
            int date = w.Clock.Date;

            int curDate = 0, curHour = 0;
            // curDate and curHour end up one hour after the latest landing among occupied rows,
            // carried over midnight. Rescheduled route rows may not start before this point.
            for (int k = 0; k < FlightPlan.Size; k++)
                if (!f[k].IsEmpty && (f[k].LandDate > curDate ||
                                      (f[k].LandDate == curDate && f[k].LandHour > curHour)))
                { curDate = f[k].LandDate; curHour = f[k].LandHour + 1; if (curHour >= 24) { curHour = 0; curDate++; } }

            for (int k = 0; k < FlightPlan.Size; k++)
            {
                ref var e = ref f[k];
                // Rows landing today or later are untouched; only rows that landed before today
                // are retired or rescheduled.
                if (e.LandDate >= date) continue;
                if (e.Kind == FlightKinds.Order || e.Kind == FlightKinds.Transit || e.Kind == FlightKinds.Freight)
                {
                    // StartCity follows each retired row in index order, so in a time-sorted plan
                    // it ends at the destination of the latest landed row.
                    plan.StartCity = e.To;
                    e.Kind = FlightKinds.Empty;     // retire
                }
                if (e.Kind == FlightKinds.Route)
                {
                    int idx = w.RouteIndexOf(e.ObjectId);
                    if (idx >= 0 && p.RentRoutes[idx].Licensed)
                    {
                        plan.StartCity = e.To;
                        // A licensed route repeats one week later with arrivals reset, HoursBefore
                        // set to 48 and the ticket price re-read from the licence.
                        e.StartDate += 7;
                        e.LandDate += 7;
                        e.PArrived = 0;
                        e.HoursBefore = 48;
                        e.TicketPrice = p.RentRoutes[idx].TicketPrice;
                        // A moved row that would start before the plane is free is pushed,
                        // together with its landing, by the difference, and its landing becomes
                        // the new free time. Example: free at day 9, hour 6, and the row starts at
                        // day 9, hour 2, so gap is 4 and it starts at 6.
                        if (e.StartDate < curDate || (e.StartDate == curDate && e.StartHour < curHour))
                        {
                            int gap = curDate * 24 + curHour - (e.StartDate * 24 + e.StartHour);
                            e.LandHour += gap; e.StartHour += gap;
                            while (e.StartHour >= 24) { e.StartHour -= 24; e.StartDate++; }
                            while (e.LandHour >= 24) { e.LandHour -= 24; e.LandDate++; }
                            curDate = e.LandDate;
                            curHour = e.LandHour + 1;
                            while (curHour >= 24) { curHour -= 24; curDate++; }
                        }
                    }
                    // Clears unlicensed routes, and licensed ones that still land before today
                    // after the move.
                    if (e.Kind == FlightKinds.Route && e.LandDate < date) e.Kind = FlightKinds.Empty;
                }
            }
            // Runs with sorting and gate planning enabled, which rebuilds the transit legs for the
            // updated plan.
            Check(w, p, plane);
            // A transit flying the same city pair as a route row takes over that row's kind,
            // object id and ticket price. When several routes match, the last one in the array
            // wins.
            for (int k = 0; k < FlightPlan.Size; k++)
            {
                if (f[k].Kind != FlightKinds.Transit) continue;
                for (int m = 0; m < FlightPlan.Size; m++)
                {
                    if (f[m].Kind != FlightKinds.Route) continue;
                    if (f[k].From == f[m].From && f[k].To == f[m].To)
                    {
                        f[k].Kind = f[m].Kind;
                        f[k].ObjectId = f[m].ObjectId;
                        f[k].TicketPrice = f[m].TicketPrice;
                    }
                }
            }
        }

        /// <summary>False while a route, contract or freight row has not landed
        /// at least two hours ago.</summary>
        public static bool CanBeSold(World w, Plane plane)
        {
            int date = w.Clock.Date, hour = w.Clock.Hour;
            var f = plane.Plan.Entries;
            for (int k = FlightPlan.Size - 1; k >= 0; k--)
            {
                // At 10:00 a row landing today at 8 passes (8 > 8 is false) and one landing at 9
                // blocks. At hour 0 or 1 any landing today blocks. Transit rows never block.
                if ((f[k].Kind == FlightKinds.Route || f[k].Kind == FlightKinds.Order || f[k].Kind == FlightKinds.Freight) &&
                    (f[k].LandDate > date || (f[k].LandDate == date && f[k].LandHour > hour - 2)))
                    return false;
            }
            return true;
        }

        /// <summary>Largest contract load (persons, or tons×10 for freight) on
        /// rows that have not landed before today.</summary>
        public static int MaxPassengerOpenFlight(World w, Player p, Plane plane)
        {
            int max = 0;
            foreach (var e in plane.Plan.Entries)
            {
                // Rows landed before today are skipped, and rows whose object is no longer found
                // add nothing.
                if (e.LandDate < w.Clock.Date) continue;
                if (e.Kind == FlightKinds.Order)
                {
                    var c = p.Contracts.Find(e.ObjectId);
                    if (c != null && c.Persons > max) max = c.Persons;
                }
                else if (e.Kind == FlightKinds.Freight)
                {
                    var fr = p.Freights.Find(e.ObjectId);
                    // Freight counts ten per ton, so 12 tons compares as 120 against passenger
                    // counts.
                    if (fr != null && fr.Tons * 10 > max) max = fr.Tons * 10;
                }
            }
            return max;
        }

        /// <summary>After any edit: update pointers, check the plan, then refresh contract and freight usage.</summary>
        public static void AfterEdit(World w, Player p, Plane plane, bool sort = true)
        {
            // Pointers are refreshed after Check, so they reflect the plan as checked, not as
            // edited.
            Check(w, p, plane, sort);
            plane.Plan.UpdatePointers(w.Clock.Date, w.Clock.Hour);
            // Contract and freight usage are recomputed last, from the checked plan.
            ContractUsage.UpdateContracts(w, p);
            ContractUsage.UpdateFreight(w, p);
        }
    }
}
