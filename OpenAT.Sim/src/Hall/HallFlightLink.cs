/*
 * Serves the hall's flight questions from the World's player data: a plane's flight entry (gate
 * and start hour), whether a plane stands at a gate, an airline's security flags, and which
 * airline owns a gate number. AddNewPassengers turns upcoming departures into queued hall persons
 * and advances each flight's PArrived count. The display strings live in two parallel 60-slot
 * arrays that are rebuilt lazily: every text or tooltip read goes through EnsureFresh, which
 * repaints only when the stamped date or hour differs from the clock, and Invalidate forces the
 * next read to repaint.
 */
using OpenAT.Formats;
using OpenAT.Sim.Airport;
using OpenAT.Sim.Core;
using OpenAT.Sim.Data;
using OpenAT.Sim.Fleet;
using OpenAT.Sim.Tutorial;

namespace OpenAT.Sim.Hall
{
    /// <summary>The classic side of the hall surface's flight contract: table lookups into
    /// <c>World</c>, repainting of the display slots, and spawning the first waiting passengers.
    /// The 60 display strings are rewritten from the plans whenever the simulated day or hour
    /// changes.</summary>
    public sealed class HallFlightLink : IHallFlightLink, IHallFlightTooltips
    {
        /// <summary>
        /// Slots 0..29 are per gate; Repaint writes a departure both to slot gate and to slot 30 +
        /// gate, and an arrival only to 30 + gate.
        /// </summary>
        public const int DisplaysPerHalf = 30;
        /// <summary>Passengers one spawned person stands for, before and after the first 100
        /// arrivals of a flight.</summary>
        public const int PassengersPerPerson = 15, PassengersPerPersonLater = 45;

        private readonly World _w;
        private readonly string[] _short = new string[60], _long = new string[60];
        /// <summary>
        /// A date of int.MinValue never matches the clock, so the first read always repaints.
        /// </summary>
        private int _stampDate = int.MinValue, _stampHour = -1;

        public HallFlightLink(World w)
        {
            _w = w;
            for (int i = 0; i < _short.Length; i++) _short[i] = _long[i] = "";
        }

        /// <summary>
        /// Indexes outside 0..3 give null, which makes callers report no flight or zero flags
        /// instead of indexing past the players.
        /// </summary>
        private Player PlayerAt(int airline) => airline < 0 || airline >= 4 ? null : _w.Players[airline];

        public bool TryGetFlight(int airline, int planeId, int flightIndex, out int gate, out int startHour)
        {
            // The out values are set before any early return, so a caller sees gate -1 whenever
            // the result is false.
            gate = -1; startHour = 0;
            Plane p = PlayerAt(airline)?.Planes.Find(planeId);
            if (p == null || flightIndex < 0 || flightIndex >= FlightPlan.Size) return false;
            ref FlightEntry e = ref p.Plan.Entries[flightIndex];
            if (e.Kind == FlightKinds.Empty) return false;
            gate = e.Gate; startHour = e.StartHour;
            return true;
        }

        public bool PlaneAtGate(int airline, int planeId) => _w.Hall != null && _w.Hall.PlaneAtGate(airline, planeId);

        public int SecurityFlags(int airline)
        {
            Player p = PlayerAt(airline);
            // A missing player short-circuits to 0 without asking the sabotage rule.
            return p != null ? _w.Rules.Get<IFlightSabotageState>().SecurityFlags(_w, p) : 0;
        }

        /// <summary>Spawns the passengers waiting for each airline's next passenger flight from
        /// the home city in the hour before its departure, up to two per call, until the flight's
        /// passenger count has arrived.</summary>
        public void AddNewPassengers(World w, HallState hall)
        {
            TeakRand r = w.PersonRandCreate;
            int date = w.Clock.Date, hour = w.Clock.Hour, minute = w.Clock.Minute;
            for (int ai = 0; ai < Player.Count; ai++)
            {
                Player p = w.Players[ai];
                if (p.IsOut) continue;
                foreach (Plane pl in p.Planes.Items)
                {
                    int idx = pl.Plan.NextStart;
                    if (idx < 0) continue;
                    ref FlightEntry f = ref pl.Plan.Entries[idx];
                    if (f.Kind != FlightKinds.Route && f.Kind != FlightKinds.Order) continue;
                    int total = f.Passengers + f.PassengersFC;
                    // Spawning happens only in the hour before departure on the start date, e.g. a
                    // flight with StartHour 10 spawns during hour 9, and stops once PArrived
                    // reaches the passenger total.
                    if (f.StartHour - 1 != hour || f.StartDate != date || f.PArrived >= total || f.Gate == FlightEntry.GateNone || f.From != w.HomeCity) continue;
                    for (int k = 0; k < 2; k++)
                    {
                        // Before minute 20 a draw spawns only when Rand(6) is 0; a skipped draw
                        // leaves PArrived unchanged.
                        if (r.Rand(6) != 0 && minute < 20) continue;
                        // Business is read before PArrived grows, so the first PassengersFC
                        // arrivals are the first-class ones.
                        bool business = f.PArrived < f.PassengersFC;
                        if (!TutorialEngine.SpawnFirstPassenger(w, hall, r, ai, pl.Id, idx))
                        {
                            Pt? seat = hall.RandomRune(RuneId.Creation, 0, r);
                            int type = r.Rand(2);
                            int clan = hall.CustomerId(0, type, r);
                            if (seat != null && clan >= 0) hall.AddPersonToQueue(clan, seat.Value, Reason.Flying, ai, pl.Id, idx, business ? Mood.TicketFC : Mood.Ticket, business);
                        }
                        // PArrived still grows when no seat or clan was found. With a total of 120
                        // the count runs 0, 15, ..., 90, 105, then 150 clamped to 120: eight
                        // persons.
                        f.PArrived += f.PArrived < 100 ? PassengersPerPerson : PassengersPerPersonLater;
                        if (f.PArrived > total) f.PArrived = total;
                    }
                }
            }
        }

        public int GateOwner(int gate)
        {
            // When several airlines hold the same gate number, the highest airline index wins; -1
            // means no owner.
            int owner = -1;
            for (int ai = 0; ai < Player.Count; ai++)
            {
                Player p = _w.Players[ai]; if (p.IsOut) continue;
                GateRecord[] gs = p.Gates.Gates;
                for (int g = 0; g < gs.Length; g++) if (gs[g].Used && gs[g].Number == gate) owner = ai;
            }
            return owner;
        }

        public string FlightDisplayText(int index)
        {
            // The unsigned cast rejects negative and too-large indexes in one compare.
            EnsureFresh(); return (uint)index < (uint)_short.Length ? _short[index] : "";
        }

        public string FlightDisplayTooltip(int index)
        {
            EnsureFresh(); return (uint)index < (uint)_long.Length ? _long[index] : "";
        }

        private void EnsureFresh()
        {
            if (_stampDate != _w.Clock.Date || _stampHour != _w.Clock.Hour) Repaint();
        }

        public void Invalidate() => _stampDate = int.MinValue;

        /// <summary>Rewrites the 60 display strings from the planes' flight lists for the current
        /// hour: a slot shows a flight from the home city starting this or the next hour, or a
        /// flight landing at home this hour; the earliest hour shown wins.</summary>
        public void Repaint()
        {
            World w = _w;
            _stampDate = w.Clock.Date; _stampHour = w.Clock.Hour;
            int date = w.Clock.Date, hour = w.Clock.Hour, home = w.HomeCity;
            // printed keeps the hour shown in each slot; 999 is above any hour, so the first
            // flight for a slot always prints.
            var printed = new int[_short.Length];
            for (int i = 0; i < _short.Length; i++) { _short[i] = _long[i] = ""; printed[i] = 999; }
            for (int ai = 0; ai < Player.Count; ai++)
            {
                foreach (Plane p in w.Players[ai].Planes.Items)
                {
                    int start = p.Plan.NextStart;
                    if (start >= 0)
                    {
                        ref FlightEntry f = ref p.Plan.Entries[start];
                        // The gate bound keeps both slot indexes inside the 60 entries; the
                        // departure prints StartHour + 1, while an arrival prints LandHour as it
                        // is.
                        if ((f.Kind == FlightKinds.Route || f.Kind == FlightKinds.Order)
                            && f.Gate >= 0 && f.Gate < DisplaysPerHalf && f.StartDate == date
                            && (f.StartHour - 1 == hour || f.StartHour == hour) && f.From == home)
                        {
                            Print(printed, f.Gate, f.From, f.To, f.StartHour + 1);
                            Print(printed, DisplaysPerHalf + f.Gate, f.From, f.To, f.StartHour + 1);
                        }
                    }
                    int next = p.Plan.NextFlight;
                    if (next >= 0)
                    {
                        ref FlightEntry f = ref p.Plan.Entries[next];
                        if ((f.Kind == FlightKinds.Route || f.Kind == FlightKinds.Order)
                            && f.Gate >= 0 && f.Gate < DisplaysPerHalf && f.LandDate == date && f.LandHour == hour && f.To == home)
                            Print(printed, DisplaysPerHalf + f.Gate, f.From, f.To, f.LandHour);
                    }
                }
            }
        }

        private void Print(int[] printed, int slot, int from, int to, int hh)
        {
            if (hh >= printed[slot]) return;   //The earliest hour already printed stays
            // A city id not found leaves the slot and its printed hour as they were.
            City a = _w.Data.Cities.Find(from), b = _w.Data.Cities.Find(to);
            if (a == null || b == null) return;
            // The short form joins the two codes as from-to and appends the hour as hh:00; the
            // long form uses the city names.
            _short[slot] = Code(a) + "-" + Code(b) + " " + hh + ":00";
            _long[slot] = a.Name + "-" + b.Name + " " + hh + ":00";
            printed[slot] = hh;
        }

        /// <summary>
        /// A null or empty ShortCode falls back to the full name.
        /// </summary>
        private static string Code(City c) => !string.IsNullOrEmpty(c.ShortCode) ? c.ShortCode : c.Name;
    }
}
