/*
 * Builds a development start position from JSON. Parse maps the keys onto fields, turning item and
 * security names into indices and collecting problems in Warnings rather than throwing. Settings
 * derives NewGameSettings with local player 0 and start time 0. Apply then works on a world: it
 * simulates AdvanceDays whole days, sets money, items, laptop, security, advisors, planes, routes,
 * orders and freight for the local player, optionally plans flights, and can start the day and
 * tick to TimeOfDay. A failed command or lookup adds a warning, and the remaining steps still run.
 */
using System;
using System.Collections.Generic;
using OpenAT.Sim.Core;
using Fleet = OpenAT.Sim.Fleet;
using Rt = OpenAT.Sim.Routes;
using Con = OpenAT.Sim.Contracts;
using Fin = OpenAT.Sim.Finance;
using Itm = OpenAT.Sim.Items;
using ItmCat = OpenAT.Sim.Items.ItemCatalog;
using Stf = OpenAT.Sim.Staff;

namespace OpenAT.Sim.Testing
{
    /// <summary>
    /// Sets up a custom starting position for development and testing: starts from a new
    /// game, then applies bought items and security, planes, routes and orders, and can run
    /// the clock to a given time of day.
    /// </summary>
    public sealed class Scenario
    {
        /// <summary>
        /// Passed on as Difficulty; -1 matches the NewGameSettings default.
        /// </summary>
        public int Mission = -1;
        public int Seed = 12345;
        public string HomeCity;

        /// <summary>Full days simulated before handing over: the scenario starts this many
        /// days in.</summary>
        public int AdvanceDays;
        public bool SkipBriefing;
        /// <summary>
        /// A GameClock.At value; Apply ticks the running day until the clock reaches it.
        /// </summary>
        public int? TimeOfDay;
        /// <summary>
        /// Null leaves the player's money unchanged.
        /// </summary>
        public long? Money;

        public readonly List<int> Items = new List<int>();

        /// <summary>Laptop quality (1–4), battery and infection.</summary>
        public int? LaptopQuality;
        public int? LaptopBattery;
        public int? LaptopVirus;

        public readonly List<int> Security = new List<int>();
        /// <summary>
        /// Apply caps talent at 100 and keeps the worker's own talent when the given value is zero
        /// or less.
        /// </summary>
        public readonly List<(int AdvisorType, int Talent)> Advisors = new List<(int, int)>();
        /// <summary>
        /// Type is a plane name or a numeric id; Parse makes Count at least 1.
        /// </summary>
        public readonly List<(string Type, int Count)> Planes = new List<(string, int)>();
        public readonly List<string> Warnings = new List<string>();

        /// <summary>
        /// Counts that Apply tries to reach; each stops early once enough succeed and warns about
        /// any shortfall.
        /// </summary>
        public int Routes;
        public int Orders;
        public int Freight;
        public bool PlanFlights;

        public string Room;

        public static Scenario Parse(string json)
        {
            // Missing keys take the defaults shown; negative counts and days are clamped to zero.
            var o = Modding.Json.ParseObject(json);
            var s = new Scenario
            {
                Mission = o.Int("mission", -1),
                Seed = o.Int("seed", 12345),
                HomeCity = o.Str("homeCity"),
                AdvanceDays = Math.Max(0, o.Int("advanceDays", 0)),
                SkipBriefing = o.Bool("skipBriefing", false),
                Routes = Math.Max(0, o.Int("routes", 0)),
                Orders = Math.Max(0, o.Int("orders", 0)),
                Freight = Math.Max(0, o.Int("freight", 0)),
                PlanFlights = o.Bool("planFlights", false),
                Room = o.Str("room"),
            };
            // Only a present key sets Money, so an absent key and 0 differ; the cast drops any
            // fraction.
            if (o.Has("money")) s.Money = (long)o.Num("money", 0);

            string time = o.Str("time");
            if (!string.IsNullOrEmpty(time))
            {
                // Expects "hh:mm": "14:30" becomes GameClock.At(14, 30), while "14" or "2pm" only
                // adds a warning.
                var parts = time.Split(':');
                if (parts.Length == 2 && int.TryParse(parts[0], out int hh)
                    && int.TryParse(parts[1], out int mm)) s.TimeOfDay = GameClock.At(hh, mm);
                else s.Warnings.Add("bad time " + time);
            }

            // A missing array counts as empty; entries may be names or numeric indices.
            foreach (var it in o.Arr("items") ?? new List<object>())
            {
                int id = Lookup(ItemNames, it);
                if (id >= 0) s.Items.Add(id);
                else s.Warnings.Add("unknown item " + it);
            }
            var lap = o.Obj("laptop");
            if (lap != null)
            {
                // Only keys that are present get set; the others stay null and Apply leaves those
                // values alone.
                if (lap.Has("quality")) s.LaptopQuality = lap.Int("quality");
                if (lap.Has("battery")) s.LaptopBattery = lap.Int("battery");
                if (lap.Has("virus")) s.LaptopVirus = lap.Int("virus");
            }
            foreach (var sec in o.Arr("security") ?? new List<object>())
            {
                int id = Lookup(SecurityNames, sec);
                if (id >= 0) s.Security.Add(id);
                else s.Warnings.Add("unknown security option " + sec);
            }
            var adv = o.Obj("advisors");
            if (adv != null)
                foreach (Stf.AdvisorType t in Enum.GetValues(typeof(Stf.AdvisorType)))
                {
                    var k = t.ToString().ToLowerInvariant();
                    if (adv.Has(k)) s.Advisors.Add(((int)t, adv.Int(k)));
                }
            // Entries that are not objects are skipped without a warning.
            foreach (var p in o.Arr("planes") ?? new List<object>())
                if (p is Modding.JsonObject po)
                    s.Planes.Add((po.Str("type"), Math.Max(1, po.Int("count", 1))));
            return s;
        }

        /// <summary>
        /// A number that is not a string is an index, truncated and kept only if in range (with
        /// ItemNames, 3.7 gives 3 and 40 gives -1); a string is trimmed, stripped of spaces and
        /// hyphens and lower-cased, so "Stink-Perfume" finds index 25; no match gives -1.
        /// </summary>
        private static int Lookup(string[] names, object v)
        {
            if (Modding.Json.TryNumber(v, out double d) && !(v is string))
                return (int)d >= 0 && (int)d < names.Length ? (int)d : -1;
            var s = ((v as string) ?? "").Trim().Replace(" ", "").Replace("-", "")
                .ToLowerInvariant();
            return Array.IndexOf(names, s);
        }

        /// <summary>
        /// An unknown city keeps the default HomeCity and adds a warning.
        /// </summary>
        public NewGameSettings Settings(Data.GameData data)
        {
            var ns = new NewGameSettings
            {
                Difficulty = Mission,
                Seed = Seed,
                LocalPlayer = 0,
                StartTime = 0,
            };
            if (!string.IsNullOrEmpty(HomeCity))
            {
                var c = data.CityByName(HomeCity);
                if (c != null) ns.HomeCity = c.Id;
                else Warnings.Add("unknown city " + HomeCity);
            }
            return ns;
        }

        public void Apply(World w)
        {
            // Every setting below goes to the local player.
            var p = w.Local;

            // Full days in advance: run to the next morning, start the working day and
            // call it a day.
            for (int d = 0; d < AdvanceDays; d++)
            {
                RunToMorning(w);
                Run(w, new Missions.StartWorkingDayCommand(), "start day");
                // Sends the local figure to the tile it already stands on.
                StayInHall(w);
                for (int i = 0; i < 100; i++) w.Tick();
                Run(w, new Missions.CallItADayCommand(w.LocalPlayer), "call it a day");
            }
            // One more run, so setup continues at the frozen morning after the last simulated day.
            if (AdvanceDays > 0) RunToMorning(w);

            // Written straight to the player, not through a command.
            if (Money.HasValue) p.Money = Money.Value;

            foreach (int it in Items)
            {
                // Index 0, the laptop, is bought free through ItemEngine; other items go into the
                // inventory, and a false result from Items.Add is reported as a full inventory.
                if (it == 0) Itm.ItemEngine.BuyLaptop(w, p, free: true);
                else if (!p.Items.Add(it)) Warnings.Add("inventory full for item "
                     + ItemNames[it]);
            }
            if (LaptopQuality.HasValue)
            {
                // A quality needs a laptop in the inventory; quality is clamped to 1–4 (7 becomes
                // 4), and battery is reset to that quality's catalog value.
                if (!p.HasItem(0) && !p.Items.Add(0)) Warnings.Add("inventory full for the laptop");
                p.LaptopQuality = Math.Max(1, Math.Min(4, LaptopQuality.Value));
                p.LaptopBattery = ItmCat.LaptopBattery[p.LaptopQuality];
            }
            // Runs after the quality step, so an explicit battery overrides the catalog value.
            if (LaptopBattery.HasValue) p.LaptopBattery = LaptopBattery.Value;
            if (LaptopVirus.HasValue) p.LaptopVirus = LaptopVirus.Value;

            if (Security.Count > 0)
            {
                // Bits are added to the existing flags: "bank" (3) and "gate" (8) add 8 and 256.
                int flags = p.SecurityFlags;
                foreach (int b in Security) flags |= 1 << b;
                Run(w, new Fin.SetSecurityFlagsCommand(p.Index, flags), "security");
            }

            foreach (var (type, talent) in Advisors)
            {
                // The first unemployed worker of that type in list order is hired by setting
                // Employer directly.
                Stf.Worker free = null;
                foreach (var wk in w.Workers.Workers)
                    if (wk.Type == type && !wk.IsEmployed) { free = wk; break; }
                if (free == null) { Warnings.Add("no free advisor of type " + type); continue; }
                free.Employer = p.Index;
                if (talent > 0) free.Talent = Math.Min(100, talent);
            }

            foreach (var (type, count) in Planes)
            {
                var pt = FindType(w, type);
                if (pt == null) { Warnings.Add("unknown plane type " + type); continue; }
                // One command per plane, so each failed purchase gets its own warning.
                for (int i = 0; i < count; i++)
                    Run(w, new Fleet.BuyPlaneCommand(p.Index, pt.Id, 1), "buy " + type);
            }

            int rented = 0;
            // Scans the route table in order and rents routes leaving the home city until Routes
            // succeed; a single failure adds no warning.
            for (int r = 0; r < w.RouteTable.Count && rented < Routes; r++)
                if (w.RouteTable[r].From == w.HomeCity
                    && w.Execute(new Rt.RentRouteCommand(p.Index, r)).Ok) rented++;
            if (rented < Routes) Warnings.Add("rented " + rented + " of " + Routes + " routes");

            if (Orders > 0)
            {
                Run(w, new Con.VisitOfferBoardCommand(p.Index, Con.OfferBoard.TravelAgency,
                    -1, Orders), "travel agency");
                int done = 0;
                // Only the first six board slots are tried and empty ones are skipped, so at most
                // six orders come from here.
                for (int i = 0; i < 6 && done < Orders; i++)
                    if (!w.TravelAgency.IsEmpty(i)
                        && w.Execute(new Con.AcceptContractCommand(p.Index,
                            Con.OfferBoard.TravelAgency, i, -1) { IgnoreOpeningHours = true }).Ok)
                        done++;
                if (done < Orders) Warnings.Add("accepted " + done + " of " + Orders + " orders");
            }
            if (Freight > 0)
            {
                Run(w, new Con.VisitOfferBoardCommand(p.Index, Con.OfferBoard.FreightOffice,
                    -1, Freight), "cargo office");
                int done = 0;
                // Unlike orders, freight slots are not checked for emptiness; a failed accept just
                // moves on.
                for (int i = 0; i < 6 && done < Freight; i++)
                    if (w.Execute(new Con.AcceptFreightCommand(p.Index,
                        Con.OfferBoard.FreightOffice, i, -1)).Ok) done++;
                if (done < Freight)
                    Warnings.Add("accepted " + done + " of " + Freight + " freight orders");
            }

            // Planned after contracts are accepted, since PlanOrders walks p.Contracts.
            if (PlanFlights) PlanOrders(w, p);

            // Acts only when the clock sits in the morning, for example after AdvanceDays brought
            // it there.
            if (SkipBriefing && w.Clock.State == DayState.Morning)
            {
                Run(w, new Missions.StartWorkingDayCommand(), "start day");
                StayInHall(w);
            }
            if (TimeOfDay.HasValue)
            {
                if (w.Clock.State == DayState.Morning)
                {
                    Run(w, new Missions.StartWorkingDayCommand(), "start day");
                    StayInHall(w);
                }
                int d0 = w.Clock.Date;
                // Ticks until the time is reached, stopping if the date changes, the state leaves
                // Playing or 2,000,000 ticks pass; a time already past runs no ticks.
                for (int i = 0; i < 2_000_000 && w.Clock.Date == d0 && w.Clock.Time < TimeOfDay.Value
                     && w.Clock.State == DayState.Playing; i++)
                    w.Tick();
            }
        }

        /// <summary>
        /// A numeric string is tried as an id, then as a CSV id; otherwise the first type whose
        /// Name or FullName matches, ignoring case, wins.
        /// </summary>
        private static Data.PlaneType FindType(World w, string type)
        {
            if (string.IsNullOrEmpty(type)) return null;
            if (int.TryParse(type, out int id))
                return w.Data.PlaneTypes.Find(id) ?? w.Data.PlaneTypeByCsvId(id);
            foreach (var pt in w.Data.PlaneTypes.All)
                if (string.Equals(pt.Name, type, StringComparison.OrdinalIgnoreCase)
                    || string.Equals(pt.FullName, type, StringComparison.OrdinalIgnoreCase))
                    return pt;
            return null;
        }

        private void PlanOrders(World w, Player p)
        {
            // For each contract, tries every plane on each day from the later of its start and
            // today up to its LastDate, stopping at the first placed flight.
            foreach (var c in p.Contracts.Items)
            {
                bool placed = false;
                foreach (var f in p.Planes.Items)
                    for (int d = Math.Max(c.Date, w.Clock.Date); d <= c.LastDate && !placed; d++)
                        placed = w.Execute(new Fleet.PlaceFlightCommand(p.Index, f.Id, kind:
                            2, c.Id, d, 8)).Ok;
                if (!placed) Warnings.Add("could not plan an order");
            }
        }

        /// <summary>
        /// Executes the command and turns a failed result into a warning labelled with what.
        /// </summary>
        private void Run(World w, ICommand<World> cmd, string what)
        {
            var r = w.Execute(cmd);
            if (!r.Ok) Warnings.Add(what + ": " + r);
        }

        private static void RunToMorning(World w)
        {
            // Stops at a morning with a frozen clock, the state DaySystem enters at DayStart; the
            // 2,000,000-tick limit ends the loop without a warning.
            for (int i = 0; i < 2_000_000 && (w.Clock.State != DayState.Morning
                                              || !w.Clock.Frozen); i++)
                w.Tick();
        }

        private static void StayInHall(World w)
        {
            // Does nothing when there is no hall or no figure for the local player.
            var me = w.Hall?.PlayerPerson(w.LocalPlayer);
            if (me != null)
                w.Execute(new Hall.WalkToTileCommand(w.LocalPlayer,
                    Hall.HallState.TileOfPosition(me.Position)));
        }

        /// <summary>
        /// Position is the item index; Lookup compares against these lower-case names with no
        /// spaces or hyphens, and Apply treats index 0 as the laptop.
        /// </summary>
        public static readonly string[] ItemNames =
        {
            "laptop", "phone", "filofax", "machinegun", "beer", "cigar", "oil", "postcard",
            "pills", "spider", "dart", "diskette", "bra", "horseshoe", "chocolates",
            "spikedchocolates", "paperclip", "glue", "glove", "redbull", "stinkbomb",
            "glowingcoal", "coal", "pliers", "perfume", "stinkperfume",
        };

        /// <summary>
        /// Position is the bit number set in SecurityFlags.
        /// </summary>
        public static readonly string[] SecurityNames =
        {
            "office", "laptop", "personnel", "bank", "routeboard", "administration",
            "planeinterior", "planeexterior", "gate",
        };
    }
}
