/*
 * Sets up a new game as a series of ordered setup steps that each read and change the shared
 * World. The world step runs first and places the mission cities and routes or the earthquake
 * city, depending on difficulty. It also sets the refill intervals and updates route demand. Later
 * steps reset each airline's offices, gates, starting planes and contracts, rent starting routes
 * and branches, assign crew and gates, fill the auction and contract boards and the used-plane
 * market, and copy the mission design for the AI.
 */
using System;
using OpenAT.Sim.Airport;
using OpenAT.Sim.Contracts;
using OpenAT.Sim.Core;
using OpenAT.Sim.Data;
using OpenAT.Sim.Routes;

namespace OpenAT.Sim.Fleet
{
    /// <summary>
    /// Einrichtung eines neuen Spiels. Schwierigkeit 3 = Mission, Schwierigkeit 13 = Erdbeben.
    /// </summary>
    public static class OperationsSetup
    {
        /// <summary>Setup-Schritte: Welt, Airlines, Startrouten, Crew und Gates, Bretter, Missionsentwurf.</summary>
        public static void Register(World w)
        {
            // The order values fix the sequence: world, airlines, start routes, crew and gates,
            // boards, mission design. Airlines must run before start routes, because it clears
            // RentCities, which the branch logic in StartRoutes then fills.
            w.SetupSteps.Add(new Step("ops.world", 100, WorldSetup));
            w.SetupSteps.Add(new Step("ops.airlines", 200, Airlines));
            w.SetupSteps.Add(new Step("ops.start-routes", 300, StartRoutes));
            w.SetupSteps.Add(new Step("ops.crew-gates", 400, CrewAndGates));
            w.SetupSteps.Add(new Step("ops.boards", 500, Boards));
            w.SetupSteps.Add(new Step("ops.mission-design", 510, MissionDesign));
        }

        /// <summary>Missionsentwurf der Schwierigkeit aus den Daten in AI.MissionDesign kopieren, falls vorhanden.</summary>
        private static void MissionDesign(World w, NewGameSettings s)
        {
            // The design is cloned, so later changes to the AI's design leave the shared data
            // entry untouched. Difficulties without an entry leave AI.MissionDesign as it was.
            if (w.Data.MissionDesigns.TryGetValue(w.Difficulty, out PlaneDesign? m)) w.AI.MissionDesign = m.Clone();
        }

        private static void WorldSetup(World w, NewGameSettings s)
        {
            // Both calls run before the demand update at the end of this method, so any mission
            // routes are already in the route table when demand is updated.
            if (w.Difficulty == 3) CreateMissionCities(w);
            if (w.Difficulty == 13) CreateEarthquakeCity(w);
            w.EnsureOperationsArrays();
            w.TravelAgency.RefillTicks = w.LastMinute.RefillTicks = w.FreightOffice.RefillTicks = 6;
            w.MuseumRefillTicks = 6;
            // Runs last, after the mission routes have been appended with Demand 0.
            RouteOps.UpdateDemand(w);
        }
        /// <summary>Mission: die 6 Zielstaedte bestimmen, je Stadt eine Route Heimatstadt nach Ziel und eine zurück.</summary>
        public static void CreateMissionCities(World w)
        {
            Registry<City> cities = w.Data.Cities;
            if (cities.Count == 0) return;
            // With no cities the method returns early and MissionCityIds stays unchanged.
            // Otherwise the cities are sorted by ascending population, with the original index as
            // a tie-breaker, which keeps equal populations in a fixed order. Reading the list from
            // the end therefore starts at the largest city.
            var list = new System.Collections.Generic.List<City>(cities.All);
            var sorted = new System.Collections.Generic.List<(City c, int i)>();
            for (int i = 0; i < list.Count; i++) sorted.Add((list[i], i));
            sorted.Sort((a, b) => a.c.Population != b.c.Population ? a.c.Population.CompareTo(b.c.Population) : a.i.CompareTo(b.i));
            list = sorted.ConvertAll(x => x.c);
            // feste Zielstaedte über ihren Namen (mehrere Schreibweisen), sonst 0
            string[][] names =
            {
                new[] { "Río de Janeiro", "Rio de Janeiro" },
                new[] { "Nova Iorque", "Nueva York", "New York" },
                new[] { "Tóquio", "Tokio", "Tokyo" },
                new[] { "Deli", "Delhi", "Dillí" },
                new[] { "Joanesburgo", "Johanesburgo", "Johannesburg" },
                new[] { "Moskau", "Moskou", "Moscovo", "Moscou", "Mosca", "Moscú", "Moscow", "Moskva" }
            };
            // Each slot takes the id of the first spelling that CityByName finds, or 0 if none
            // matches.
            for (int city = 0; city < 6; city++)
            {
                w.MissionCityIds[city] = 0;
                foreach (string name in names[city])
                {
                    City? found = w.Data.CityByName(name);
                    if (found != null) { w.MissionCityIds[city] = found.Id; break; }
                }
            }
            for (int city = 0; city < 6; city++)
            {
                int id = w.MissionCityIds[city];
                // A slot is replaced if it holds the home city, 0, or a city more than 12000000
                // away. The replacement is the largest city that passes the same tests and is not
                // yet anywhere in MissionCityIds, including later slots that still hold named
                // cities. If no city qualifies, the slot keeps its old value.
                if (id == w.HomeCity || id == 0 || w.Distance(id, w.HomeCity) > 12000000)
                {   // von der groessten Stadt abwärts; nicht die Heimatstadt, nicht weiter als die Obergrenze, noch nicht gewählt
                    for (int i = list.Count - 1; i >= 0; i--)
                    {
                        int challenger = list[i].Id;
                        if (challenger != w.HomeCity && w.Distance(challenger, w.HomeCity) <= 12000000
                            && Array.IndexOf(w.MissionCityIds, challenger) < 0) { w.MissionCityIds[city] = challenger; break; }
                    }
                }
            }
            var routes = w.RouteTable;
            int maxId = 0;
            // New route ids continue from the highest existing id. For example, if the maximum is
            // 40, the first pair gets 41 and 42.
            foreach (Route route in routes) maxId = Math.Max(maxId, route.Id);
            for (int city = 0; city < 6; city++)
            {   // Mission: je Stadt eine Route Heimatstadt nach Ziel und eine zurück
                // Only the outbound direction is checked; if it exists, no pair is added for that
                // city.
                if (w.RouteIndex(w.HomeCity, w.MissionCityIds[city]) >= 0) continue;
                var out1 = new Route { Id = ++maxId, Level = 1, From = w.HomeCity, To = w.MissionCityIds[city], Rent = 6000, Factor = 1.0, Demand = 0, Synthetic = true };
                var back = new Route { Id = ++maxId, Level = 1, From = out1.To, To = out1.From, Rent = 6000, Factor = 1.0, Demand = 0, Synthetic = true };
                // Index is set to the list position before Add, so it equals the route's position
                // in RouteTable.
                out1.Index = routes.Count; routes.Add(out1);
                back.Index = routes.Count; routes.Add(back);
            }
        }
        /// <summary>
        /// Erdbeben: Stadt mit Entfernung zur Heimat möglichst nahe 5.000.000 und |GlobeY| unter 20; liegt die beste mehr als 2.000.000 daneben, zählt jede Stadt.
        /// </summary>
        public static void CreateEarthquakeCity(World w)
        {
            System.Collections.Generic.IReadOnlyList<City> cities = w.Data.Cities.All;
            // Scanning from the last city with a strict less-than means that on a tie the city
            // with the higher index wins. Example: cities at distances 4,800,000 and 5,300,000
            // give deviations of 200,000 and 300,000, so the first one is chosen if its |GlobeY|
            // is under 20.
            int quake = -1, best = 2000000000;
            for (int i = cities.Count - 1; i >= 0; i--)
            {
                int dist = Math.Abs(w.Distance(cities[i].Id, w.HomeCity) - 5000000);
                if (dist < best && Math.Abs(cities[i].GlobeY) < 20) { quake = i; best = dist; }
            }
            // This also covers the case where no city passed the GlobeY filter, because best then
            // still holds 2,000,000,000. The second pass checks all cities, but it only replaces
            // the first result with a strictly closer one.
            if (best > 2000000)
            {
                for (int i = cities.Count - 1; i >= 0; i--)
                {
                    int dist = Math.Abs(w.Distance(cities[i].Id, w.HomeCity) - 5000000);
                    if (dist < best) { quake = i; best = dist; }
                }
            }
            // With no cities at all, CrisisCityId becomes 0.
            w.CrisisCityId = quake >= 0 ? cities[quake].Id : 0;
        }

        /// <summary>Startflugzeuge je Spiel: Schwierigkeit 2 = 100, 114; 3 = 100, 104; sonst 100, 105.</summary>
        public static int[] StartingTypes(int difficulty)
        {
            // Each call returns a new array, so callers can change it freely. The ids are CSV ids,
            // resolved in Airlines through PlaneTypeByCsvId.
            if (difficulty == 2) return new[] { 100, 114 };
            if (difficulty == 3) return new[] { 100, 104 };
            return new[] { 100, 105 };
        }

        private static void Airlines(World w, NewGameSettings s)
        {
            int homeIdx = w.CityIndex(w.HomeCity);
            City home = w.Data.Cities.Find(w.HomeCity);
            for (int p = 0; p < Player.Count; p++)
            {
                Player player = w.Players[p];
                // Every office is reset to default. The player keeps only the home-city office at
                // rank 1, and only if the home city is found in the city index.
                for (int i = 0; i < player.RentCities.Length; i++) player.RentCities[i] = default;
                if (homeIdx >= 0) { player.RentCities[homeIdx].Rank = 1; player.RentCities[homeIdx].Rent = home.OfficeRent; }
                for (int i = 0; i < player.RentRoutes.Length; i++) player.RentRoutes[i] = new RentRoute();
                player.Gates.Clear();
                player.Gates.Rent(p, 1000);
                player.Planes.Clear();
                // The generator is seeded with 1 for every player, so each player's starting
                // purchases draw the same random sequence.
                var rand = new TeakRand(1);
                foreach (int typeId in StartingTypes(w.Difficulty))
                {
                    PlaneType? type = w.Data.PlaneTypeByCsvId(typeId);
                    if (type == null) continue;
                    // Ids without a matching type are skipped, so a player may start with fewer
                    // than two planes. The trade is published with price 0.
                    Plane plane = PlaneMarket.BuyNew(w, player, type, rand, true);
                    w.Events.Publish(new PlaneTraded { Player = player, Plane = plane, Price = 0, Source = "start" });
                }
                foreach (Plane plane in player.Planes.Items)
                {
                    plane.Sponsored = true;   // Start-Flugzeuge sind gesponsert (Marktwert ein Zehntel)
                    // The marker and condition changes apply to all of the player's planes after
                    // the purchases. Difficulty 11 sets condition, worst and target condition to
                    // 60, and difficulty 17 sets them to 35.
                    if (w.Difficulty == 11) plane.TargetCondition = plane.WorstCondition = plane.Condition = 60;
                    if (w.Difficulty == 17) plane.TargetCondition = plane.WorstCondition = plane.Condition = 35;
                }
                player.Contracts.Clear();
                player.Freights.Clear();
                w.CalcPlayerMaximums(true);
                if (w.TravelHolding && w.Difficulty != 19)
                {   // je 2 Startaufträge
                    // The seed is the game seed plus the player index, so each player gets
                    // different but repeatable starting contracts. No starting contracts are given
                    // without TravelHolding or at difficulty 19.
                    player.ContractRandom.SetSeed(s.Seed + p);
                    for (int i = 0; i < 2; i++)
                    {
                        Contract contract = ContractGenerator.Begin(w, 0, player.ContractRandom);
                        player.Contracts.Add(contract);
                        w.Events.Publish(new ContractAccepted { Player = player, Contract = contract, Source = ContractSource.Start });
                    }
                }
            }
        }

        private static void StartRoutes(World w, NewGameSettings s)
        {
            // No starting routes are rented at difficulties 3 and below or at difficulty 12.
            if (w.Difficulty <= 3 || w.Difficulty == 12) return;
            var routes = w.RouteTable;
            Registry<City> cities = w.Data.Cities;
            for (int p = 0; p < Player.Count; p++)
            {
                // Player p takes the (p+1)-th route from the end of the table that touches the
                // home city. Player 0 takes the last such route and player 1 the second-last. If
                // there are too few, the player gets no route.
                int want = p + 1;
                for (int i = routes.Count - 1; i >= 0; i--)
                {
                    Route route = routes[i];
                    if (!route.Touches(w.HomeCity)) continue;
                    if (--want > 0) continue;   // jeder Spieler bekommt eine andere Route an der Heimatstadt
                    RouteOps.Rent(w, w.Players[p], route.From, route.To, route.Rent);
                    // Without TravelHolding only the route is rented. With it, the player also
                    // gets a branch at each end of the route that is not the home city.
                    if (!w.TravelHolding) break;
                    if (route.From != w.HomeCity) GiveBranch(w, p, w.CityIndex(route.From));
                    if (route.To == w.HomeCity) break;
                    GiveBranch(w, p, w.CityIndex(route.To));
                    break;
                }
            }
            // je Spieler die naechste Stadt jenseits von 1.000.000 als zusaetzliche Niederlassung
            var near = new int[Player.Count];
            for (int pp = 0; pp < Player.Count; pp++)
            {
                // Each player is given the city closest to home that is more than 1,000,000 away
                // and not already chosen for an earlier player. If none remains, the value is -1.
                int found = int.MaxValue, closest = -1;
                for (int i = cities.Count - 1; i >= 0; i--)
                    if (cities.All[i].Id != w.HomeCity)
                    {
                        int dist = w.Distance(cities.All[i].Id, w.HomeCity);
                        for (int j = 0; j < pp; j++) if (near[j] == i) dist = int.MaxValue;   // schon einem früheren Spieler zugedacht
                        if (dist > 1000000 && dist < found) { found = dist; closest = i; }
                    }
                near[pp] = closest;
            }
            if (w.TravelHolding)
                for (int p = 0; p < Player.Count; p++)
                    for (int i = 0; i < Player.Count; i++)
                    {
                        // Player p tries near[p] first, then near[p+1] and so on, wrapping around.
                        // The player gets a branch in the first of these cities where they have no
                        // office yet (rank 0).
                        int cityIndex = near[(p + i) % Player.Count];
                        if (cityIndex >= 0 && w.Players[p].RentCities[cityIndex].Rank == 0) { GiveBranch(w, p, cityIndex); break; }
                    }
        }
        /// <summary>Niederlassung in der Stadt geben; Rang = 1 + Zahl der anderen Spieler, die dort schon sind.</summary>
        private static void GiveBranch(World w, int player, int cityIndex)
        {
            if (cityIndex < 0) return;
            int rank = 1;
            // Counts the other players who already have an office in the city. For example, if two
            // others are there, the new branch gets rank 3.
            for (int i = 0; i < Player.Count; i++) if (i != player && w.Players[i].RentCities[cityIndex].Rank != 0) rank++;
            w.Players[player].RentCities[cityIndex].Rank = rank;
            w.Players[player].RentCities[cityIndex].Rent = w.Data.Cities.All[cityIndex].OfficeRent;
        }

        private static void CrewAndGates(World w, NewGameSettings s)
        {
            foreach (Player player in w.Players)
            {
                // The crew mapping rule is looked up for each player. Gate planning runs after
                // crew mapping for the same player.
                w.Rules.Get<ICrewMapping>().MapCrew(w, player);
                GatePlanner.PlanGates(w, player);
            }
        }

        private static void Boards(World w, NewGameSettings s)
        {
            w.Auctions.Randomize(w, 2);
            // At setup the boards are filled with the game seed and true. The nightly refill in
            // OperationsSystems passes null and false instead.
            ContractBoards.FillAll(w, s.Seed, true);
            PlaneMarket.CreateUsedPlanes(w);
        }

        /// <summary>
        /// Wraps a delegate, so each private method above can be registered as a named setup step
        /// with an order value.
        /// </summary>
        private sealed class Step : ISetupStep
        {
            private readonly Action<World, NewGameSettings> _apply;
            public Step(string name, int order, Action<World, NewGameSettings> apply) { Name = name; Order = order; _apply = apply; }
            public string Name { get; }
            public int Order { get; }
            public void Apply(World w, NewGameSettings s) => _apply(w, s);
        }
    }
}
