using System;
using System.Collections.Generic;
using OpenAT.Sim.Contracts;
using OpenAT.Sim.Core;
using OpenAT.Sim.Data;
using OpenAT.Sim.Fleet;
using OpenAT.Sim.Routes;
using OpenAT.Sim.Staff;

namespace OpenAT.Sim.Airport
{
    /// <summary>One slip on an auction board.  <see cref="ObjectId"/> is the city index or route id
    /// the bid is for, or for a gate slip the gate number.  <c>WasInterested</c> is true iff the local
    /// player bid on it at least once; the month-end letter then lists the slip as won or lost.</summary>
    public sealed class AuctionSlip
    {
        /// <summary>
        /// Asking price in money units; Bid raises it by a tenth of itself, rounded down, each time
        /// the lead changes hands.
        /// </summary>
        public int Price;
        /// <summary>
        /// Branch rank the winner receives; Post sets it to the number of current holders plus one.
        /// </summary>
        public int Rank;
        /// <summary>
        /// Shallow copy; every field is a value type, so the clone shares nothing with the
        /// original.
        /// </summary>
        public AuctionSlip Clone() => (AuctionSlip)MemberwiseClone();
        public int ObjectId = -1;
        public int  Player = -1;          // current leader — -1 = nobody, index into Players
        public bool WasInterested;
    }

    /// <summary>The three auction boards (routes, cities, gates) with seven slots each.</summary>
    public sealed class AuctionBoard
    {
        public const int Slots = 7;
        public readonly AuctionSlip[] Routes = new AuctionSlip[Slots];
        public readonly AuctionSlip[] Cities = new AuctionSlip[Slots];
        public readonly AuctionSlip[] Gates  = new AuctionSlip[Slots];

        public AuctionBoard()
        {
            for (int i = 0; i < Slots; i++)
            {
                // Route slips use 0 as "empty" rather than -1, matching the ObjectId != 0 test in
                // Resolve and the ObjectId <= 0 test in BidCommand.
                Routes[i] = new AuctionSlip { ObjectId = 0 };
                Cities[i] = new AuctionSlip();
                Gates[i]  = new AuctionSlip();
            }
        }

        /// <summary>Refresh the boards: clear leaders and gate slips, then (when branches can be held)
        /// roll up to ten times with a 30 % chance of posting a random city that fewer than three players
        /// hold; on difficulty 3 also pick a city that is neither home nor a mission city.  Finally list
        /// every gate number no active player owns.</summary>
        public void Randomize(World w, int day)
        {
            // Route and city ObjectIds are kept, so a slip nobody led stays posted; only gate
            // slips are wiped and rebuilt each refresh.
            for (int i = 0; i < Slots; i++) { Routes[i].WasInterested = Cities[i].WasInterested = Gates[i].WasInterested = false;
                                               Routes[i].Player = Cities[i].Player = Gates[i].Player = -1;
                                               Gates[i].ObjectId = -1; }
            int numCities = 0, numGates = 0;
            // Seeded from the game date and start time, so a given day always produces the same
            // boards.
            var rand = new TeakRand(w.Clock.Date + (int)w.Clock.StartTime);
            var cities = w.Data.Cities;

            if (w.TravelHolding && cities.Count > 0)
            {
                // Rolls are capped at ten, and fewer are made early on; with day 0 no city is ever
                // posted.
                for (int i = 0; i < Math.Min(day, 10); i++)
                {
                    if (rand.Rand(100) < 30 && numCities < 3)
                    {
                        int obj = -1, used = 0, tries; bool clash;
                        for (tries = 0; tries < 5; tries++)
                        {
                            obj = cities.IndexOf(CityGeo.RandomCity(cities, rand));
                            used = Holders(w, obj);
                            // A city counts as taken when three players already hold it or it is
                            // already on the board.
                            clash = used >= 3 || Posted(obj);
                            if (!clash) break;
                        }
                        // tries reaching 5 means every attempt clashed, so nothing is posted and
                        // obj is ignored.
                        if (tries < 5) Post(w, ref numCities, obj, used);
                    }
                    if (w.Difficulty == 3 && numCities < 4)
                    {
                        int obj = -1, used = 0, tries; bool ok;
                        for (tries = 0; tries < 10; tries++)
                        {
                            obj = cities.IndexOf(CityGeo.RandomCity(cities, rand));
                            used = Holders(w, obj);
                            ok = used < 3 && !Posted(obj);
                            if (ok)
                            {
                                bool illegal = obj == w.CityIndex(w.HomeCity);
                                foreach (int m in w.MissionCityIds) if (m != 0 && w.CityIndex(m) == obj) illegal = true;
                                if (!illegal) break;
                            }
                        }
                        // Without the option only the first five of the ten tries count as
                        // success; a city found on tries 5 to 9 is dropped.
                        if (tries < (w.Options.FixMissionBranchTries ? 10 : 5) && numCities < Slots) Post(w, ref numCities, obj, used);
                    }
                }
            }

            // On day 0 only gates 0 to 3 are offered; later the gate count comes from the rules.
            int maxGates = w.Clock.Date == 0 ? 4 : w.Rules.Get<IAirportGateCount>().GateCount(w);
            // dst walks gate numbers while i counts posted slips, so owned gates are skipped
            // without using a slot.
            for (int dst = 0, i = 0; dst < maxGates && i < Slots; dst++)
            {
                bool occupied = false;
                foreach (var pl in w.Players)
                    if (!pl.IsOut && pl.Gates.HasGate(dst)) occupied = true;
                if (!occupied)
                {
                    Gates[numGates].ObjectId = dst;
                    Gates[numGates].Player = -1;
                    // Lower gate numbers cost more: gate 0 is 3000, gate 5 is 2500.
                    Gates[numGates].Price = 3000 - dst * 100;
                    Gates[numGates].Rank = 0;
                    i++; numGates++;
                }
            }
        }

        private void Post(World w, ref int numCities, int obj, int used)
        {
            // Guards the fixed seven-slot array when both posting rules fill it.
            if (numCities >= Slots) return;
            var s = Cities[numCities];
            s.ObjectId = obj; s.Player = -1; s.Price = w.Data.Cities.All[obj].OfficeRent; s.Rank = used + 1;
            numCities++;
        }

        /// <summary>Number of players holding a branch in city index <paramref name="cityIndex"/>.</summary>
        private static int Holders(World w, int cityIndex)
        {
            int n = 0;
            foreach (var p in w.Players)
                if (cityIndex >= 0 && cityIndex < p.RentCities.Length && p.RentCities[cityIndex].Rank != 0) n++;
            return n;
        }

        private bool Posted(int obj)
        {
            foreach (var s in Cities) if (s.ObjectId == obj) return true;
            return false;
        }

        /// <summary>Bid one increment on this slip.  Fails if the slot is empty or we already lead.
        /// The bid is +10% on the current price, rounded down; if <paramref name="onEntry"/> shows
        /// another leader it overrides the slip first.</summary>
        public static bool Bid(World w, Player p, AuctionSlip slip, AuctionSlip onEntry = null)
        {
            if (slip.ObjectId < 0 || slip.Player == p.Index) return false;
            // When onEntry disagrees with the slip, its leader and price are taken over before
            // raising, so the bid builds on the state the bidder saw.
            if (onEntry != null && slip.Player != onEntry.Player) { slip.Player = onEntry.Player; slip.Price = onEntry.Price; }
            // Checked again because the onEntry override may have made this player the leader.
            if (slip.Player == p.Index) return false;
            int previousLeader = slip.Player;
            // Integer division: 3000 becomes 3300, and a price below 10 never rises.
            slip.Price += slip.Price / 10;
            slip.Player = p.Index;
            if (p.Index == w.LocalPlayer) slip.WasInterested = true;
            // Tell listeners that the previous leader of a city or gate slip was outbid.
            if (previousLeader >= 0 && previousLeader < Player.Count && w.Auctions != null)
            {
                bool isGate = Array.IndexOf(w.Auctions.Gates, slip) >= 0;
                bool isCity = Array.IndexOf(w.Auctions.Cities, slip) >= 0;
                if (isGate || isCity)
                    w.Events.Publish(new RivalMove
                    {
                        Rival = p,
                        Kind = isGate ? RivalMoveKind.OutbidGate : RivalMoveKind.OutbidBranch,
                        Previous = w.Players[previousLeader],
                        ObjectId = slip.ObjectId,
                    });
            }
            return true;
        }

        /// <summary>"Hammer falls":  every slip with a leader becomes a rented branch / route / gate;
        /// slips without a leader stay.  The local player gets a letter listing the slips he bid on,
        /// won and lost.</summary>
        public void Resolve(World w)
        {
            var hitItems = new List<string>();
            var missItems = new List<string>();
            for (int i = 0; i < Slots; i++)
            {
                var cs = Cities[i];
                if (cs.ObjectId != -1 && cs.Player != -1)
                {
                    var p = w.Players[cs.Player];
                    // Only slips the local player bid on appear in the letter: a hit if he won, a
                    // miss otherwise.
                    if (cs.WasInterested) (cs.Player == w.LocalPlayer ? hitItems : missItems).Add("city:" + cs.ObjectId);
                    p.RentCities[cs.ObjectId].Rank = cs.Rank;
                    p.RentCities[cs.ObjectId].Image = 0;
                    p.RentCities[cs.ObjectId].Rent = cs.Price;
                    // The winner pays three times the price at once; the price itself is stored as
                    // the branch rent.
                    p.Book(-(long)cs.Price * 3, 2040, w.Data.Cities.All[cs.ObjectId].Name);
                    w.Events.Publish(new AuctionWon { Player = p, Kind = "city", ObjectId = cs.ObjectId, Price = cs.Price });
                    // Clearing the slip stops it from being awarded again on the next Resolve.
                    cs.ObjectId = -1; cs.Player = -1;
                }
                var rs = Routes[i];
                // An ObjectId that no longer names a route yields null, and the slip is left
                // untouched.
                var route = rs.ObjectId != 0 ? w.RouteById(rs.ObjectId) : null;
                if (route != null && rs.Player != -1)
                {
                    var p = w.Players[rs.Player];
                    if (rs.WasInterested) (rs.Player == w.LocalPlayer ? hitItems : missItems).Add("route:" + rs.ObjectId);
                    RouteOps.Rent(w, p, route.From, route.To, rs.Price);
                    p.Book(-(long)rs.Price * 3, 2041, ContractUsage.CityPair(w, route.From, route.To));
                    w.Events.Publish(new AuctionWon { Player = p, Kind = "route", ObjectId = rs.ObjectId, Price = rs.Price });
                    rs.ObjectId = 0; rs.Player = -1;
                }
                var gs = Gates[i];
                if (gs.ObjectId != -1 && gs.Player != -1)
                {
                    var p = w.Players[gs.Player];
                    // The letter shows gates numbered from 1, while ObjectId counts from 0.
                    if (gs.WasInterested) (gs.Player == w.LocalPlayer ? hitItems : missItems).Add("gate:" + (gs.ObjectId + 1));
                    // Rent returns false when all 30 records are full; the result is ignored, so
                    // the price is still charged.
                    p.Gates.Rent(gs.ObjectId, gs.Price);
                    p.Book(-(long)gs.Price * 3, 2042, null);
                    w.Events.Publish(new AuctionWon { Player = p, Kind = "gate", ObjectId = gs.ObjectId, Price = gs.Price });
                    gs.ObjectId = -1; gs.Player = -1;
                }
            }
            // The letter goes out only when the local player bid on at least one slip.
            if (hitItems.Count > 0 || missItems.Count > 0)
                w.Events.Publish(new LetterSent(w.Local, "Misc", 2600,
                    new object[] { string.Join(";", hitItems), string.Join(";", missItems) }));
        }
    }
}
