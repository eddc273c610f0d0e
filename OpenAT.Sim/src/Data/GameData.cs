namespace OpenAT.Sim.Data;

using OpenAT.Formats;
using OpenAT.Sim.Modding; using OpenAT.Sim.Core;
using System; using System.Collections.Generic; using System.IO; using System.Linq; using System.Text; using System.Threading.Tasks;

/// <summary>
/// All static game data loaded once at startup: cities, plane types, routes, plane names,
/// texts and finance tables.
/// </summary>
public sealed class GameData
{
    public PlaneDesignCatalog DesignCatalog;          // parts/relations catalog for plane design
    public Dictionary<int, PlaneDesign> MissionDesigns = new Dictionary<int, PlaneDesign>();   // pl45.pln/pl48.pln configs
    public readonly Registry<City> Cities = new Registry<City>();
    public readonly Registry<PlaneType> PlaneTypes = new Registry<PlaneType>();
    public readonly List<RouteDef> Routes = new List<RouteDef>();
    public readonly List<string> PlaneNamesPreferred = new List<string>();
    public readonly List<string> PlaneNamesFallback = new List<string>();
    public readonly Tunables Tunables = Tunables.CreateDefault();
    public TextResource StdText;                // std_ger.res: UI text (menus, labels, months)
    public TextResource DialogText;             // dlg_ger.res: dialog texts

    public const int MaxPlaneTypes = 30;        // compatibility pool size, not a new-game seat cap
    public ModSet Mods;

    public static GameData Load(GameInstall install, TextResource.Language lang = TextResource.Language.German)
    {
        var data = new GameData();
        // The text resources are optional; the CSV tables below are read unconditionally.
        if (install.Exists("misc/std_ger.res"))
        {
            data.StdText = TextResource.Parse(install.ReadAllBytes("misc/std_ger.res"));
            data.StdText.Lang = lang;
        }
        if (install.Exists("misc/dlg_ger.res"))
        {
            data.DialogText = TextResource.Parse(install.ReadAllBytes("misc/dlg_ger.res"));
            data.DialogText.Lang = lang;
        }
        // 1) the city.csv table of destination cities
        data.LoadCities(CsvTable.Parse(install.ReadAllBytes("data/city.csv"), true, true));

        // 2) the planetyp.csv table of aircraft types for sale
        data.LoadPlaneTypes(CsvTable.Parse(install.ReadAllBytes("data/planetyp.csv"), true, true));

        // 3) the routen.csv table of flight routes: base
        //    ticket prices between city pairs
        data.LoadRoutes(CsvTable.Parse(install.ReadAllBytes("data/routen.csv"), true, true));

        // 4) the pnames.csv table of names for new aircraft,
        //    preferred pool first
        if (install.Exists("data/pnames.csv"))
            data.LoadPlaneNames(CsvTable.Parse(install.ReadAllBytes("data/pnames.csv"), true, true));

        // 5) the finance tables
        FinanceData.Load(data, install);
        // Runs after cities and plane types are in place.
        data.LoadDesigner(install);

        return data;
    }

    // loads the plane design catalog and the mission plane designs;
    // a .pln file that fails to parse is skipped
    private void LoadDesigner(GameInstall install)
    {
        DesignCatalog = PlaneDesignCatalog.Load(install);
        // Only these two mission numbers have design files; a missing file leaves no entry.
        foreach (int m in new[] { 45, 48 })     // mission designs
        {
            string n = "misc/pl" + m + ".pln";
            if (!install.Exists(n)) continue;
            try
            {
                MissionDesigns[m] = PlaneDesign.ReadPln(install.ReadAllBytes(n));
            }
            catch (Exception e) when (e is ArgumentException || e is IndexOutOfRangeException) { /* layout not as recognized: ignore */ }
        }
    }

    // in-game city codes are either the shipped codes or IATA ones, selected by a user option
    public void UseRealCodes(bool real)
    {
        foreach (City c in Cities.All)
        {
            // GoodCode is filled once, so repeated calls never overwrite the shipped code with an
            // IATA code.
            if (c.GoodCode == null)
                c.GoodCode = c.ShortCode;
            // Cities without an IATA code keep the shipped code even when real codes are selected.
            c.ShortCode = (real && !string.IsNullOrEmpty(c.IataCode)) ? c.IataCode : c.GoodCode;
        }
    }

    // city.csv columns are
    //   id;name;region;area;shortCode;IATA;wave;resBase;textCount;photoName;photoCount;
    //   population;globeX;globeY;mapX;mapY;officeRent;newInAddOn
    // - type tag 0x01000000 + id; duplicate ids are rejected
    // - ShortCode may carry trailing spaces, so trimmed; Wave "-" means none
    public void LoadCities(CsvTable t)
    {
        int ix = 0;
        foreach (var c in t.Rows)
        {
            // Short rows are skipped silently and take no Index.
            if (c.Length < 18) continue;
            var city = new City
            {
                Id = CsvTable.Atoi(c[0]) + City.IdBase,
                Index = ix++,
                Name = c[1].Trim(),
                Region = c[2].TrimEnd(),
                AreaCode = CsvTable.Atoi(c[3]),
                ShortCode = c[4].Trim(),
                GoodCode = c[4].Trim(),
                IataCode = c[5].Trim(),
                Wave = c[6].Trim() == "-" ? null : c[6].Trim(),
                TextResBase = CsvTable.Atoi(c[7]),
                TextCount = CsvTable.Atoi(c[8]),
                PhotoName = c[9].Trim(),
                PhotoCount = CsvTable.Atoi(c[10]),
                Population = CsvTable.Atoi(c[11]),
                GlobeX = CsvTable.Atoi(c[12]),
                GlobeY = CsvTable.Atoi(c[13]),
                MapX = CsvTable.Atoi(c[14]),
                MapY = CsvTable.Atoi(c[15]),
                OfficeRent = CsvTable.Atoi(c[16]),
                NewInAddOn = CsvTable.Atoi(c[17])
            };
            // Checked before Register so a repeated id fails the whole load instead of replacing a
            // city.
            if (Cities.Contains(city.Id))
                throw new FormatException("duplicate city id " + city.Id);
            Cities.Register(city);
        }
    }

    // indices are handed out from the top of the MaxPlaneTypes pool downward
    public void LoadPlaneTypes(CsvTable t)
    {
        // The first plane type gets Index 29, the next 28 and so on; more than 30 rows yields
        // negative indexes.
        int slot = MaxPlaneTypes - 1;
        for (int i = 0; i < t.Rows.Count; i++)
        {
            var c = t.Rows[i];
            if (c.Length < 23) continue;
            var type = new PlaneType
            {
                Id = CsvTable.Atoi(c[0]) + 0x10000000,
                Index = slot--,
                Manufacturer = c[1].Trim(),
                Name = c[2].Trim(),
                NotepadPhoto = c[3].Trim(),
                PhotoCount = CsvTable.Atoi(c[4]),
                FirstMission = CsvTable.Atoi(c[5]),
                FirstDay = CsvTable.Atoi(c[6]),
                FirstYearBuilt = CsvTable.Atoi(c[7]),
                Wingspan = CsvTable.Atoi(c[8]),
                Length = CsvTable.Atoi(c[9]),
                Height = CsvTable.Atoi(c[10]),
                TakeoffWeight = CsvTable.Atoi(c[11]),
                Seats = CsvTable.Atoi(c[12]),
                Speed = CsvTable.Atoi(c[13]),
                Range = CsvTable.Atoi(c[14]),
                Engines = c[15].Trim(),
                Thrust = CsvTable.Atoi(c[16]),
                Pilots = CsvTable.Atoi(c[17]),
                Attendants = CsvTable.Atoi(c[18]),
                TankSize = CsvTable.Atoi(c[19]),
                FuelBurn = CsvTable.Atoi(c[20]),
                Price = CsvTable.Atoi(c[21]),
                MaintenanceFactor = CsvTable.Atof(c[22]),
                Comment = CsvTable.RestOfLine(t.Lines[i], 23),
            };
            PlaneTypes.Register(type);
        }
    }

    public City CityByName(string name)     // first case-insensitive match
    {
        foreach (var c in Cities.All)
            if (string.Equals(c.Name, name.Trim(), StringComparison.OrdinalIgnoreCase))
                return c;
        return null;
    }

    // routen.csv columns are level;from;to;rent;rentFactor
    // each row yields both directions; the resulting table is then sorted by
    // departure city name and re-indexed
    public void LoadRoutes(CsvTable t)
    {
        Routes.Clear();
        // Route ids share the city id offset and are numbered in file order, two per row.
        int relId = City.IdBase;
        foreach (var c in t.Rows)
        {
            if (c.Length < 5) continue;
            // An unknown city name aborts loading rather than dropping the route.
            var from = CityByName(c[1])
                ?? throw new FormatException("routen.csv: unknown city " + c[1]);
            var to = CityByName(c[2])
                ?? throw new FormatException("routen.csv: unknown city " + c[2]);
            // Only the forward direction is checked; a row repeating an earlier pair in reverse is
            // skipped too, because both directions were already added.
            if (Routes.Exists(x => x.FromCity == from.Id && x.ToCity == to.Id)) continue;   // skip duplicate flight relation

            int level = CsvTable.Atoi(c[0]);
            int rent = CsvTable.Atoi(c[3]);
            double factor = CsvTable.Atof(c[4]);
            bool newInDeluxe = from.NewInAddOn == 2 || to.NewInAddOn == 2;
            Routes.Add(new RouteDef { Id = relId++, Level = level,
                FromCity = from.Id, ToCity = to.Id,
                Rent = rent, Factor = factor, NewInDeluxe = newInDeluxe });
            Routes.Add(new RouteDef { Id = relId++, Level = level,
                FromCity = to.Id, ToCity = from.Id,
                Rent = rent, Factor = factor, NewInDeluxe = newInDeluxe });
        }

        // sort by departure city name
        var order = new List<(RouteDef r, int at)>();
        for (int i = 0; i < Routes.Count; i++)
            order.Add((Routes[i], i));          // stable: ties keep file order
        // List.Sort is not stable, so the original position breaks ties to keep file order.
        order.Sort((x, y) =>
        {
            // Ordinal, culture-independent comparison keeps the order the same on every machine.
            int v = string.CompareOrdinal(Cities[x.r.FromCity].Name,
                                          Cities[y.r.FromCity].Name);
            return v != 0 ? v : x.at.CompareTo(y.at);
        });
        Routes.Clear();
        for (int i = 0; i < order.Count; i++)
        {
            order[i].r.Index = i;               // re-indexed after the sort
            Routes.Add(order[i].r);
        }
    }

    // pnames.csv columns are name;flag - flag 1 puts the name into the preferred pool
    // (at most 200 names), anything else into the fallback pool (at most 100 names)
    public void LoadPlaneNames(CsvTable t)
    {
        foreach (var c in t.Rows)
        {
            if (c.Length < 2) continue;
            // Any flag other than 1, including an unparsable one, goes to the fallback pool.
            if (CsvTable.Atoi(c[1]) == 1)   // preferred pool
            {
                // Names beyond the cap are dropped, not moved to the other pool.
                if (PlaneNamesPreferred.Count < 200)
                    PlaneNamesPreferred.Add(c[0].Trim());
            }
            else
            {
                if (PlaneNamesFallback.Count < 100)
                    PlaneNamesFallback.Add(c[0].Trim());
            }
        }
    }

    /// <summary>
    /// Uses the same 0x10000000 offset applied in LoadPlaneTypes.
    /// </summary>
    public PlaneType PlaneTypeByCsvId(int csvId) => PlaneTypes.Find(csvId + 0x10000000);
}
