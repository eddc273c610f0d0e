/*
 * Computes each player's mission rating and win test by switching on the world's difficulty id.
 * Rating reads the player's mission counters, money, profit, image and statistics, plus the plane
 * list from the operations bridge. HasWon mostly compares the same inputs with MissionTargets
 * constants, calls Rating back for several ids, or uses NobodyHigher to check leadership among
 * players still in. For id 15, HasWon reads ServicePoints, which only Rating refreshes, so Rating
 * has to run first on a given morning for the win test to see the current sum.
 */
using System;
using OpenAT.Sim.Core;
using OpenAT.Sim.Finance;
using OpenAT.Sim.Staff;
using OpenAT.Sim.Stats;

namespace OpenAT.Sim.Missions
{
    /// <summary>
    /// The original mission ratings – win_diff. Inputs are the deterministic sim counters,
    /// recomputed statistics or recorded state; no snapshot cached.
    /// </summary>
    public sealed class MissionRuleOriginal : IMissionRule, IRule
    {
        /// <summary>
        /// Counts the set bits across all 32 positions; for example, flags 0b1011 gives 3. Bit 31
        /// is tested too, since the mask 1 &lt;&lt; 31 is negative but still isolates that bit.
        /// </summary>
        static int Bits(int flags)
        {
            int n = 0;
            for (int i = 0; i < 32; i++) if ((flags & (1 << i)) != 0) n++;
            return n;
        }

        /// <summary>Caps a value at the signed 32-bit maximum 2147483647.</summary>
        static long Clamp32(long v) => v > 2147483647 ? 2147483647 : v;

        /// <summary>
        /// The player's rating in the running mission, by difficulty id; -1 for a player
        /// who is out, 0 for a mission without a rating.
        /// </summary>
        public long Rating(World w, Player p, bool other = false)
        {
            // An out player rates -1, below any rating NobodyHigher could compare for a player
            // still in.
            if (p.IsOut) return -1;
            var c = p.Counters;
            // The plane list is fetched once for every id, even those that never use it.
            var planes = w.OperationsBridge.Planes(w, p);
            switch (w.Difficulty)
            {
                case 0: return c.Orders;                                                   // tutorial_ready
                case -1: case 1: return c.Passengers;                                      // people_first
                case 2: return Clamp32(p.Profit);                                          // get_rich
                case 3: return c.ConnectFlags;                                             // my_airport
                case 4: return p.Image / 10;                                               // better_image
                case 5: return Bits(c.RocketFlags);                                        // world_peace
                // With positive money the rating is the credit alone; otherwise the overdraft is
                // added. For example, credit 100000 and money -20000 give 120000. HasWon wins this
                // id only at exactly 0.
                case 11: return Clamp32(p.Money > 0 ? p.Credit : p.Credit - p.Money);      // debts
                case 12: return c.Freight;                                                 // cargo_king
                case 13: return c.ReliefFreight;                                           // saving_jobs
                case 14: return c.Miles;                                                   // more_miles
                case 15:                                                                   // love_plane
                {
                    long sum = 0;
                    // Adds the seven equipment levels of every plane.
                    foreach (var pl in planes) sum += pl.SeatLevel + pl.TrayLevel + pl.DecorLevel + pl.EngineLevel + pl.TyreLevel + pl.ElectronicsLevel + pl.SafetyLevel;
                    // Computer players get a flat 2 points per plane instead of the crew bonus.
                    if (p.IsComputer) sum += 2L * planes.Count;
                    else
                        foreach (var wk in w.Workers.Workers)
                            if (wk.Employer == p.Index && wk.PlaneId != -1 && wk.Talent > 50)
                                sum += (wk.Talent - 60) / 15;
                    // The sum is stored so HasWon's id 15 test can read it without recomputing.
                    c.ServicePoints = sum; return sum;
                }
                case 16: case 49: case 50: return Clamp32(p.Statistics.Today(StatId.CompanyValue));         // international
                case 17:                                                                   // high_image
                {
                    long sum = 0; foreach (var pl in planes) sum += pl.Condition;
                    // The result is the integer average condition; with no planes it is 0, which
                    // avoids dividing by zero.
                    return planes.Count <= 0 ? 0 : sum / planes.Count;
                }
                case 18: return (long)p.SharePrice;                                        // highflyer — share price
                case 19: return c.OrderFlights;                                            // travel_to_work
                case 20: return Bits(c.RocketFlags);                                       // eco_activist
                case 41: return p.Money;                                                   // bear
                case 42:                                                                   // maintenance
                {
                    int n = 0; foreach (var pl in planes) if (pl.Condition >= 90 && pl.TyreLevel == 2 && pl.EngineLevel == 2 && pl.SafetyLevel == 2 && pl.ElectronicsLevel == 2) n++;
                    return n;
                }
                case 43:                                                                   // quality
                {
                    var s = p.Statistics;
                    long passengers = 0;
                    // With the option set, passengers are summed over past days 1 to 5; otherwise
                    // the figure is the day-1 reading minus the day-6 reading.
                    if (w.Options.FixStatisticsDayShift) for (int day = 1; day <= 5; day++) passengers += s.PastDay(StatId.Passengers, day);
                    else passengers = s.PastDay(StatId.Passengers, 1) - s.PastDay(StatId.Passengers, 6);
                    // The divisor sums plane counts over past days, capped by the date, so on day
                    // 3 only three days count. For example, 5000 passengers over 10 plane-days
                    // rate 500.
                    long cur = 0; for (int day = 0; day < Math.Min(w.Clock.Date, 5); day++) cur += s.PastDay(StatId.Planes, day + 1);
                    return cur == 0 ? 0 : passengers / cur;
                }
                case 44: case 46: return c.DaysWithoutSabotage;                            // big_boss
                case 45:                                                                   // dynamic_city
                {
                    int n = 0; foreach (var pl in planes) if (pl.Seats >= 600 && pl.IsDesigned) n++;
                    return n;
                }
                case 47:                                                                   // frequent_flyer
                {
                    var s = p.Statistics;
                    long sum = 0; long cnt = 0;
                    // The plain rating is the average share price over past days 1 to min(29,
                    // date), each day truncated to int; date 0 gives 0.
                    if (!other) { for (int day = 1; day <= Math.Min(29, w.Clock.Date); day++) { sum += (int)s.PastDay(StatId.SharePrice, day); cnt++; } return cnt <= 0 ? 0 : sum / cnt; }
                    // With other set, the rating instead counts days 0 to 29 on which shares were
                    // issued and the player's own holding was at most 20 percent.
                    for (int day = 0; day <= 29; day++) { var t = s.PastDay(StatId.SharesIssued, day); if (t > 0 && s.PastDay(StatId.SharesHeldBase + p.Index, day) * 100 / t <= 20) sum++; }
                    return sum;
                }
                case 48:                                                                   // fuel_efficient
                {
                    // A designed plane counts when FuelUse * 100 / Speed is at most 500; for
                    // example, fuel 40 at speed 900 gives 4000 / 900 = 4.
                    int n = 0; foreach (var pl in planes) if (pl.IsDesigned && pl.Seats > 0 && pl.Speed > 0 && (pl.FuelUse * 100 / pl.Speed) <= 500) n++;
                    return n;
                }
                default: return 0;
            }
        }

        static bool NobodyHigher(World w, Player p, Func<Player, long> value)
        {
            long mine = value(p);
            // Only a strictly higher value among players still in blocks the win, so players tied
            // at the top each win.
            foreach (var o in w.Players) if (!o.IsOut && value(o) > mine) return false;
            return true;
        }

        public bool HasWon(World w, Player p)
        {
            var c = p.Counters;
            int planeCount = w.OperationsBridge.Planes(w, p).Count;
            switch (w.Difficulty)
            {
                case 0: return c.Orders >= MissionTargets.TutorialOrders;
                case 1: return c.Passengers >= MissionTargets.Passengers;
                case 2: return p.Profit >= MissionTargets.Profit;
                case 3: return c.ConnectFlags >= MissionTargets.Flags;
                case 4: return p.Image >= MissionTargets.Image;
                case 5: return Bits(c.RocketFlags) >= MissionTargets.Flags;
                // Win at a rating of exactly 0, meaning no credit and no overdraft left.
                case 11: return Rating(w, p) == 0;
                case 12: return c.Freight >= MissionTargets.Freight;
                case 13: return NobodyHigher(w, p, o => o.Counters.ReliefFreight);
                case 14: return NobodyHigher(w, p, o => o.Counters.Miles);
                // This reads the value Rating stored on its last id-15 run, not a fresh sum.
                case 15: return c.ServicePoints > MissionTargets.Service;                  // service_points
                case 16: case 49: case 50: return NobodyHigher(w, p, o => o.Statistics.Today(StatId.CompanyValue)); // international
                case 17:
                    // At least two planes are needed, and every one must be at condition 90 or
                    // more.
                    if (planeCount < 2) return false;                                      // high_image
                    foreach (var pl in w.OperationsBridge.Planes(w, p)) if (pl.Condition < 90) return false;
                    return true;
                case 18: return p.SharePrice >= MissionTargets.Shares;                     // highflyer — share price
                case 19: return c.OrderFlights >= MissionTargets.OrderFlights;
                case 20: return Bits(c.RocketFlags) >= MissionTargets.Flags;
                case 41: return p.Money >= MissionTargets.AtfsMoney;
                // The rating counts qualifying planes, so rating ≥ planeCount means all of at
                // least five planes meet the maintenance standard.
                case 42: return planeCount >= 5 && Rating(w, p) >= planeCount;             // maintenance
                case 43: return planeCount >= 4 && Rating(w, p) >= MissionTargets.AtfsPassengersAvg; // quality
                case 44: case 46: return planeCount >= 5 && c.DaysWithoutSabotage >= MissionTargets.AtfsDaysWithoutSabotage; // big_boss
                case 45: return Rating(w, p) >= 3;                                         // dynamic_city
                case 47:                                                                   // frequent_flyer
                    if (Rating(w, p) < 200) return false;
                    // Every one of the 30 days needs shares issued and the own-holding percent
                    // within the target; a single day with none issued fails the test.
                    for (int day = 0; day <= 29; day++) { var t = p.Statistics.PastDay(StatId.SharesIssued, day); if (t <= 0) return false; if (p.Statistics.PastDay(StatId.SharesHeldBase + p.Index, day) * 100 / t > MissionTargets.AtfsOwnSharePercent) return false; }
                    return true;
                case 48: return Rating(w, p) >= 5;                                         // fuel_efficient
                // Ids not listed here, including -1, never win through this test.
                default: return false;
            }
        }
    }
}
