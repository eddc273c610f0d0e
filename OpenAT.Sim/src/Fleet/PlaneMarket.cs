/*
 * Supplies planes to players. It builds the broker list of new types open at the current
 * difficulty and date, buys new or designed planes, and fills, empties and refills a fixed row of
 * used offers. Each plane gets a name that no plane in any fleet carries, taken from a preferred
 * list, then a fallback list, then a fixed default. A purchase places the plane at its city's
 * globe position, sizes its attendant target from the fleet, books the price and re-sorts the
 * fleet by name.
 */
using System.Collections.Generic;
using OpenAT.Sim.Core;
using OpenAT.Sim.Data;

namespace OpenAT.Sim.Fleet
{
    public static class PlaneMarket
    {
        public const string FallbackName = "Unnamed";

        // the broker's list: planes whose age window covers the difficulty and
        // whose intro date has passed (TPlaneList.RefreshSellList via TPlaneType.Existence)
        public static bool IsAvailable(World w, PlaneType t)
        {
            int d = w.Difficulty;
            // Types from an earlier mission than the difficulty are always listed. Types from the
            // same mission, or any type at difficulty -1, wait for their first day: at difficulty
            // 3 on day 40, a mission-3 type first available on day 50 is not listed.
            return t.FirstMission < d || ((t.FirstMission == d || d == -1) && t.FirstDay <= w.Clock.Date);
        }

        // TPlaneList.UpdatePlaneTypeIndices: sort by type index
        public static List<PlaneType> TypesByIndex(World w)
        {
            var l = new List<PlaneType>(w.Data.PlaneTypes.All);
            // Sorting a copy leaves the world's type collection in its own order.
            l.Sort((a, b) => a.Index.CompareTo(b.Index));
            return l;
        }

        public static List<PlaneType> BrokerList(World w)
        {
            var r = new List<PlaneType>();
            foreach (PlaneType t in TypesByIndex(w))
            {
                if (IsAvailable(w, t)) r.Add(t);
            }
            return r;
        }

        public static PlaneType RandomExistingType(World w, TeakRand r)
        {
            List<PlaneType> l = BrokerList(w);
            if (l.Count == 0) return null;
            return l[r.Rand(l.Count)];
        }

        // TPlaneNameList.IndexOfName: scans every player's fleet
        public static bool IsNameInUse(World w, string name)
        {
            foreach (Player p in w.Players)
            {
                foreach (Plane pl in p.Planes.Items)
                {
                    // Ordinal comparison, so names that differ only in case count as different.
                    if (string.Equals(pl.Name, name, System.StringComparison.Ordinal)) return true;
                }
            }
            return false;
        }

        // picks random names from the preferred list until one is free, falls back
        // to the fallback list, and finally to "Unnamed" (TPlaneList.BuyNewPlane / BuildUsedPlanes)
        public static string UnusedName(World w, TeakRand r)
        {
            List<string> pool = w.Data.PlaneNamesPreferred;
            List<string> fallback = w.Data.PlaneNamesFallback;
            if (pool.Count > 1)
            {
                for (int tries = 0; tries < pool.Count; tries++)
                {
                    // Index 0 is never used. Random picks are tried as often as the list is long,
                    // and then the sweep below takes the first free entry.
                    string n = pool[1 + r.Rand(pool.Count - 1)];
                    if (!IsNameInUse(w, n)) return n;
                }
                // the pick loop can keep hitting taken names; one sweep guarantees an answer
                for (int i = 1; i < pool.Count; i++)
                {
                    if (!IsNameInUse(w, pool[i])) return pool[i];
                }
            }
            // Lists with fewer than two entries are skipped, since only entries after the first
            // are used.
            if (fallback.Count > 1)
            {
                for (int tries = 0; tries < fallback.Count; tries++)
                {
                    string n = fallback[1 + r.Rand(fallback.Count - 1)];
                    if (!IsNameInUse(w, n)) return n;
                }
                for (int i = 1; i < fallback.Count; i++)
                {
                    if (!IsNameInUse(w, fallback[i])) return fallback[i];
                }
            }
            return FallbackName;
        }

        public static int NewBuildYear(World w)
        {
            // One year per 365 days counted from 2002: day 400 gives 2003.
            return 2002 + w.Clock.Date / 365;
        }

        // TPlayer.BuyNewPlane: the new plane's target attendants match the fleet's
        // average service level
        public static double AverageAttendantRatio(World w, Player p)
        {
            // Ratio of the fleet's summed attendant maximum to the attendants serving; each plane
            // counts the smaller of its mapped crew and its attendant count. With no crew, as in
            // an empty fleet, the ratio is 1.
            long crew = 0;
            long max = 0;
            ICrewMapping cm = w.Rules.Get<ICrewMapping>();
            foreach (Plane pl in p.Planes.Items)
            {
                crew += System.Math.Min(cm.Crew(w, p, pl).Attendants, pl.Attendants);
                max += pl.MaxAttendants;
            }
            if (crew == 0) return 1;
            return (double)max / crew;
        }

        public static Plane BuyNew(World w, Player p, PlaneType t, TeakRand names, bool free = false)
        {
            var pl = Plane.FromType(t, UnusedName(w, names), 100, NewBuildYear(w), w.HomeCity);
            SetGlobe(w, pl);
            // Type attendants times the fleet ratio, kept between 0 and twice the plane's
            // attendants: a ratio of 1.25 with 8 attendants gives 10.
            pl.MaxAttendants = (int)(t.Attendants * AverageAttendantRatio(w, p));
            if (pl.MaxAttendants < 0) pl.MaxAttendants = 0;
            if (pl.MaxAttendants > pl.Attendants * 2) pl.MaxAttendants = pl.Attendants * 2;
            p.Planes.Add(pl);
            if (!free) p.Book(-t.Price, 2010, pl.Name);
            // Re-sorting after every add keeps the fleet in name order.
            SortFleet(p);
            return pl;
        }

        public static Plane BuyDesigned(World w, Player p, PlaneDesign d, TeakRand names)
        {
            var pl = Plane.FromDesign(d, w.DesignCatalog, UnusedName(w, names), NewBuildYear(w), w.HomeCity);
            SetGlobe(w, pl);
            pl.MaxAttendants = (int)(pl.Attendants * AverageAttendantRatio(w, p));
            if (pl.MaxAttendants < 0) pl.MaxAttendants = 0;
            if (pl.MaxAttendants > pl.Attendants * 2) pl.MaxAttendants = pl.Attendants * 2;
            p.Planes.Add(pl);
            p.Book(-pl.Price, 2010, pl.Name);
            SortFleet(p);
            return pl;
        }

        public static void SortFleet(Player p)
        {
            // TPlaneList.Sort's PlaneCompare: ascending by name string
            p.Planes.Sort((a, b) => string.CompareOrdinal(a.Name, b.Name));
        }

        static void SetGlobe(World w, Plane pl)
        {
            City c = w.Data.Cities.Find(pl.Location);
            if (c != null)
            {
                pl.GlobeX = c.GlobeX;
                pl.GlobeY = c.GlobeY;
            }
        }

        // TPlaneList.BuildUsedPlanes: one museum offer
        public static Plane CreateUsedPlane(World w, int slot)
        {
            // Seeded by date plus slot, so each slot draws its own sequence for the day.
            var rand = new TeakRand(w.Clock.Date + slot);
            // This condition only serves plane creation and is replaced further down.
            int condition = rand.Rand(80) + 11;
            PlaneType t = RandomExistingType(w, rand);
            if (t == null) return null;
            string name = UnusedName(w, rand);
            var pl = Plane.FromType(t, name, condition, 1900, w.HomeCity);
            SetGlobe(w, pl);
            // Types first built before 1990 count back from 1990, later ones from 1996, each by a
            // random amount bounded by the years since FirstYear.
            pl.BuildYear = pl.FirstYear < 1990
                ? 1990 - rand.Rand(1990 - pl.FirstYear)
                : 1996 - CRem(rand, 1996 - pl.FirstYear);
            // Condition starts at build year minus 1925 plus a random offset, a base of 60 for
            // 1985. After the byte mask, values under 20 or over 200 become 20 and the rest is
            // capped at 100, so it ends in 20..100.
            int cond = (pl.BuildYear - 1950 + 25 + rand.Rand(40) - 20) & 0xFF;
            if (cond < 20 || cond > 200) cond = 20;
            if (cond > 100) cond = 100;
            pl.Condition = cond;
            pl.TargetCondition = cond;
            return pl;
        }

        static int CRem(TeakRand r, int n)
        {
            // A zero span returns 0 instead of taking a remainder by zero, which would throw.
            return n == 0 ? 0 : r.Rand() % n;
        }

        public static void CreateUsedPlanes(World w)
        {
            for (int i = 0; i < w.UsedPlanes.Length; i++)
            {
                w.UsedPlanes[i] = CreateUsedPlane(w, i);
            }
            // At difficulty 50, from day 40 to day 50, the offers just made are removed again.
            if (w.Difficulty == 50 && w.Clock.Date >= 40 && w.Clock.Date <= 50)
            {
                for (int i = 0; i < w.UsedPlanes.Length; i++) w.UsedPlanes[i] = null;
            }
        }

        // one new offer per 20 ticks waited (TAMTApp.CheckNewUsedPlane)
        public static void RefillUsedPlanes(World w)
        {
            // Up to counter/20 empty slots are filled, so 45 fills two; the counter resets as soon
            // as any slot is filled.
            int missing = System.Math.Min(w.UsedPlanes.Length, w.MuseumRefillTicks / 20);
            for (int i = 0; i < w.UsedPlanes.Length && missing > 0; i++)
            {
                if (w.UsedPlanes[i] == null)
                {
                    w.UsedPlanes[i] = CreateUsedPlane(w, i);
                    missing--;
                    w.MuseumRefillTicks = 0;
                }
            }
            if (w.Difficulty == 50 && w.Clock.Date >= 40 && w.Clock.Date <= 50)
            {
                for (int i = 0; i < w.UsedPlanes.Length; i++) w.UsedPlanes[i] = null;
            }
        }

        public static int SalePrice(Plane pl)
        {
            // Ninety percent of market value, rounded down: 1000000 gives 900000.
            return pl.MarketValue * 9 / 10;
        }
    }
}
