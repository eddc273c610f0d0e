/*
 * Applies a bought advertisement to a player and charges the tier's price from a fixed table.
 * Company image goes straight to the player. Route images are read and written through the world's
 * operations bridge, for one route and its opposite direction or for every rented route. Buying
 * the cheapest tier also publishes a letter event to each computer player still in the game.
 */
using System;
using OpenAT.Sim.Core;
using OpenAT.Sim.Stats;

namespace OpenAT.Sim.Finance
{
    /// <summary>
    /// Published once per active computer player when someone buys a cheapest-tier ad. RouteId is
    /// whatever the buyer passed, 0 by default.
    /// </summary>
    public sealed class WorstAdLetter : ISimEvent
    {
        public readonly Player Recipient;
        public readonly Player Advertiser;
        public readonly AdType Type;
        public readonly int RouteId;

        public WorstAdLetter(Player to, Player from, AdType t, int routeId)
        {
            Recipient = to;
            Advertiser = from;
            Type = t;
            RouteId = routeId;
        }

        /// <summary>
        /// Each ad type gets its own base, spaced ten apart: 9900 plus ten times the type's integer
        /// value.
        /// </summary>
        public int LetterBase { get { return 9900 + 10 * (int)Type; } }
    }

    public static class Advertising
    {
        /// <summary>
        /// Six tiers per ad type, one row per type in the order of the AdType integer values;
        /// PriceOf reads entry type*6+tier, so tier must be 0..5.
        /// </summary>
        public static readonly long[] Price =
        {
             1000,   10000,   50000,  100000,   250000,   2500000,
             2000,    8000,   22000,   56000,  120000,   1400000,
             5000,   93000,  290000,  870000,  4925000,  60000000,
        };

        public static long PriceOf(AdType t, int tier)
        {
            return Price[(int)t * 6 + tier];
        }

        public static int CompanyImageGain(AdType t, int tier)
        {
            long price = PriceOf(t, tier);
            // Integer division runs left to right: a price of 250000 at tier 4 gives
            // 250000/10000=25, times 10 is 250, and 250/55 is 4.
            if (t == AdType.Company) return (int)(price / 10000 * (tier + 6) / 55);
            if (t == AdType.Everything) return (int)(price / 15000 * (tier + 6) / 55);
            return 0;
        }

        public static int RouteImageGain(AdType t, int tier)
        {
            long price = PriceOf(t, tier);
            if (t == AdType.Route) return (byte)(price / 30000);
            // Everything ads scale by (tier+6)/6 before dividing, so a price of 240000 at tier 0
            // gives 240000*6/6/120000=2.
            if (t == AdType.Everything) return (byte)(price * (tier + 6) / 6 / 120000);
            return 0;
        }

        static int AddRouteImage(int image, int gain)
        {
            int v = (byte)(image + gain);
            // The sum is cut to a byte and then capped, so the route image written back is never
            // above 100.
            return v > 100 ? 100 : v;
        }

        public static void Run(World w, Player p, AdType type, int tier, int routeId = 0)
        {
            IOperationsBridge ops = w.OperationsBridge;
            long price = PriceOf(type, tier);
            // Types outside these three cases change no image but are still charged below.
            switch (type)
            {
                case AdType.Company:
                    p.ChangeImage(CompanyImageGain(type, tier));
                    break;
                case AdType.Route:
                    int g = RouteImageGain(type, tier);
                    ops.SetRouteImage(w, p, routeId, AddRouteImage(ops.GetRouteImage(w, p, routeId), g));
                    // The same gain goes to the opposite direction; a 0 from ReverseRoute means
                    // there is none and it is skipped.
                    int rev = ReverseRoute(w, routeId);
                    if (rev != 0) ops.SetRouteImage(w, p, rev, AddRouteImage(ops.GetRouteImage(w, p, rev), g));
                    break;
                case AdType.Everything:
                    p.ChangeImage(CompanyImageGain(type, tier));
                    int g2 = RouteImageGain(type, tier);
                    foreach (int id in ops.RentedRouteIds(w, p))
                    {
                        ops.SetRouteImage(w, p, id, AddRouteImage(ops.GetRouteImage(w, p, id), g2));
                    }
                    break;
            }
            // TAdviceRec.Run: the cheapest tier sends a letter about the ad to every
            // active computer player
            if (tier == 0)
            {
                foreach (Player o in w.Players)
                {
                    if (o.Owner == Owner.Computer && !o.IsOut)
                        w.Events.Publish(new WorstAdLetter(o, p, type, routeId));
                }
            }
            // The price is entered as a negative other-expense statistic, booked under 3120 plus
            // the tier, and then passed to the bodyguard rebate.
            p.Statistics.Add(StatId.ExpenseOther, -price);
            p.Book(-price, 3120 + tier, null);
            p.BodyguardRebate(price, false);
        }

        // The opposite direction of the selected route (AdvertisingDlg.FindRevRoute)
        public static int ReverseRoute(World w, int routeId)
        {
            Data.RouteDef found = null;
            foreach (var r in w.Data.Routes)
            {
                if (r.Id == routeId) { found = r; break; }
            }
            if (found == null) return 0;
            // Searching from the end means that when several routes run the opposite way, the last
            // one in the list is returned.
            for (int i = w.Data.Routes.Count - 1; i >= 0; i--)
            {
                var r = w.Data.Routes[i];
                if (r.FromCity == found.ToCity && r.ToCity == found.FromCity) return r.Id;
            }
            return 0;
        }

        // The image report text for a company image: negative and positive images
        // use different slopes (PlayerInfoDlg.FormShow)
        public static int ImageReportText(int image)
        {
            // Division truncates toward zero: image -500 gives 2503-1=2502, image 500 gives
            // 2504+2=2506, and exactly 0 has its own value 2520.
            if (image < 0) return 2503 + image / 251;
            return image == 0 ? 2520 : 2504 + image / 167;
        }
    }
}
