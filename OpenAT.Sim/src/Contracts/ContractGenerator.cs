using System.Linq;
using OpenAT.Sim.Core;
using OpenAT.Sim.Data;

namespace OpenAT.Sim.Contracts;

/// <summary>
/// Board contract offers: last-minute, abroad, start-of-game, manager orders and freight. An offer too big
/// for the player's largest plane or longest range is drawn again, up to a try limit. The area type picks
/// how the route is drawn and scales the premium.
/// </summary>
public static class ContractGenerator
{
    public const int MaxEarlyDistance = 10_000_000; // 10 Mm

    /// <summary>Area type 0 draws both cities within one of four areas, 1 and 4 link the home city with a
    /// city of its area (4 also keeps the route inside the early distance), any other two random cities.</summary>
    public static void RandomCities(World w, int areaType, int homeCity, TeakRand r, out int from, out int to)
    {
        var cities = w.Data.Cities;
        // If the home city is not in the city list, area 1 is used.
        int homeArea = cities.Find(w.HomeCity)?.AreaCode ?? 1;
        int guard = 0;
        do
        {
            // Both cities are cleared on every pass, so a failed draw never keeps the cities of
            // the pass before.
            from = to = 0;
            switch (areaType)
            {
                case 0:
                    {
                        int area = 1 + r.Rand(4);
                        from = CityGeo.RandomCity(cities, r, area);
                        to = CityGeo.RandomCity(cities, r, area);
                        break;
                    }
                case 1:
                case 4:
                    from = CityGeo.RandomCity(cities, r, homeArea);
                    to = CityGeo.RandomCity(cities, r, homeArea);
                    if (r.Rand(2) == 0) from = homeCity;
                    else to = homeCity;
                    break;
                default: // any two cities
                    from = CityGeo.RandomCity(cities, r, 0);
                    to = CityGeo.RandomCity(cities, r, 0);
                    break;
            }
            guard++;
            // After 300 passes any two different cities are accepted and the distance limit is
            // dropped. With fewer than two cities, or after 10000 passes, the loop ends even if
            // the cities are the same.
            if (guard > 300 && from != to) break;
            if (from != to && (areaType != 4 || w.Distance(from, to) <= MaxEarlyDistance)) break;
        } while (cities.Count >= 2 && guard <= 10000);
    }

    // Size distributions: `tiny` is the size for the rarest draw; early days and the easy difficulty
    // favour the small sizes.
    private static int SizeRoll(World w, int s, int tiny, ref int premium, ref int penalty)
    {
        int day = w.Clock.Date;
        bool easy = w.Difficulty == 0;
        // Only a roll of 0 gives the rarest size; its premium is multiplied by 4 and its penalty
        // set to four times that premium.
        if (s == 0) { premium *= 4; penalty = premium * 4; return tiny; }
        // On the easy difficulty only the two smallest sizes are ever drawn.
        if (s < 15 || (day < 4 && s < 30) || (day < 8 && s < 20) || (easy && s < 70)) { premium = premium * 3 / 4; return 90; }
        if (s < 40 || easy) return 180;
        if (s < 70) { premium = premium * 5 / 4; return 280; }
        if (s < 90) { premium = premium * 6 / 4; return 340; }
        premium = premium * 7 / 4; return 430;
    }

    private static int FreightSizeRoll(World w, int s, ref int premium, ref int penalty)
    {
        int day = w.Clock.Date;
        bool easy = w.Difficulty == 0;
        if (s == 0) { premium *= 4; penalty = premium * 4; return 1; }
        if (s < 15 || (day < 4 && s < 30) || (day < 8 && s < 20) || (easy && s < 70)) { premium = premium * 3 / 4; return 15; }
        if (s < 40 || easy) return 30;
        if (s < 70) { premium = premium * 5 / 4; return 40; }
        if (s < 90) { premium = premium * 6 / 4; return 60; }
        premium = premium * 7 / 4; return 100;
    }

    private static void AreaMultiplier(int areaType, ref int premium)
    {
        if (areaType == 1) premium = premium * 3 / 2; // ×1.5
        if (areaType == 2) premium = premium * 8 / 5; // ×1.6
    }

    /// <summary>An offer for the last-minute board.</summary>
    public static Contract LastMinute(World w, int areaType, TeakRand r)
    {
        int tries = 0;
        int day = w.Clock.Date;
        Contract c = new();
        do
        {
            RandomCities(w, areaType, w.HomeCity, r, out c.From, out c.To);
            c.Date = c.LastDate = day;
            c.InPlan = 0;
            c.Premium = w.ContractBasePrice(c.From, c.To, 130);
            // The penalty is half of the price before the 5/4 raise; the multiply and divide by
            // 100 do not change it.
            c.Penalty = (c.Premium / 2) * 100 / 100;
            c.Premium = c.Premium * 5 / 4;
            int v = r.Rand(100);
            if (v >= 50)
            {
                // 50..59 moves the job to tomorrow, 60..79 doubles the pay with a penalty of four
                // times that pay, 80..94 halves the pay, and 95..99 doubles the pay with no
                // penalty.
                if (v < 60) { c.Date++; c.LastDate++; }
                else if (v < 80) { c.Premium *= 2; c.Penalty = c.Premium * 4; }
                else if (v < 95) c.Premium /= 2;
                else { c.Premium *= 2; c.Penalty = 0; }
            }
            c.Persons = SizeRoll(w, r.Rand(100), 1, ref c.Premium, ref c.Penalty);
            AreaMultiplier(areaType, ref c.Premium);
        } while ((c.Persons > w.PlayerMaxPassengers || w.Distance(c.From, c.To) > w.PlayerMaxLength)
                 && tries++ < 100);
        return c;
    }

    /// <summary>An offer for the abroad board of the given city.</summary>
    public static Contract Abroad(World w, int areaType, int cityId, TeakRand listRandom)
    {
        int tries = 0;
        int day = w.Clock.Date;
        var r = new TeakRand(listRandom.Rand()); // one draw of the list stream seeds a fresh independent stream
        var cities = w.Data.Cities;
        Contract c = new();
        while (true)
        {
            c.From = CityGeo.RandomCity(cities, r, 0);
            c.To = CityGeo.RandomCity(cities, r, 0);
            if (r.Rand(2) == 0) c.From = cityId;
            else c.To = cityId;
            // A pair of one city or, for area type 4, one beyond the early distance is drawn again.
            if (cities.Count > 1 && (c.From == c.To || (areaType == 4 && w.Distance(c.From, c.To) > MaxEarlyDistance))) continue;
            c.Persons = 180;
            c.Date = day + 1 + r.Rand(3);
            c.LastDate = c.Date;
            c.InPlan = 0;
            c.Premium = w.ContractBasePrice(c.From, c.To, 120);
            c.Penalty = (c.Premium / 2) * 100 / 100;
            if (r.Rand(5) == 4) c.LastDate += r.Rand(5); // open end dates
            int k = r.Rand(100);
            if (k >= 50)
            {
                if (k < 65) { c.Date = day; c.LastDate = day + 4 + r.Rand(3); }       // completely open
                else if (k < 80) { c.Premium *= 2; c.Penalty = c.Premium * 2; c.LastDate = c.Date = day + 1; } // one day only
                else if (k < 95) c.Premium /= 2;
                else { c.Premium *= 2; c.Penalty = 0; }                              // without fine
            }
            // The size roll comes after the date roll and may overwrite the penalty the date roll
            // set.
            c.Persons = SizeRoll(w, r.Rand(100), 2, ref c.Premium, ref c.Penalty);
            AreaMultiplier(areaType, ref c.Premium);
            // An offer open over several days starts today and keeps 80% of its pay.
            if (c.Date != c.LastDate) { c.Date = day; c.Premium = c.Premium * 4 / 5; }
            if (c.Persons <= w.PlayerMaxPassengers && w.Distance(c.From, c.To) <= w.PlayerMaxLength) break;
            if (tries++ >= 100) break;
        }
        return c;
    }

    /// <summary>
    /// The start-of-game offer: 90 persons from the home city, at most 5 Mm. An offer too big for the
    /// airline is drawn again for up to 80 tries; the loop also ends on an offer within the airline's
    /// minimum or after 60 tries. An offer still too big becomes penalty-free, pays double and is open
    /// from today for five days.
    /// </summary>
    public static Contract Begin(World w, int areaType, TeakRand r)
    {
        int tries = 0;
        int day = w.Clock.Date;
        Contract c = new();
        int v;
        long dist;
        while (true)
        {
            RandomCities(w, areaType, w.HomeCity, r, out c.From, out c.To);
            // The home city is set after the draw, so RandomCities supplies only the destination
            // city.
            c.From = w.HomeCity; // the start offer always flies out of the home city
            // A rejected pair does not count as a try, so this check alone never ends the loop.
            if (w.Data.Cities.Count > 1 && (c.From == c.To || w.Distance(c.From, c.To) > 5_000_000)) continue;
            c.Date = c.LastDate = day;
            c.Persons = 90;
            c.InPlan = 0;
            c.Premium = w.ContractBasePrice(c.From, c.To, 100);
            c.Penalty = (c.Premium / 2) * 100 / 100;
            v = r.Rand(100);
            if (v >= 50)
            {
                // Rolls of 60..69 change nothing.
                if (v < 60) c.LastDate = day + 6;
                else if (v >= 70 && v < 95)
                {
                    c.Premium *= 2;
                    c.Penalty = c.Premium * 2;
                    c.LastDate = day + 1;
                }
                else if (v >= 95) { c.Premium *= 2; c.Penalty = 0; }
            }
            AreaMultiplier(areaType, ref c.Premium);
            if (c.Date != c.LastDate) c.Premium = c.Premium * 4 / 5;
            tries++;
            dist = w.Distance(c.From, c.To);
            if (c.Persons > w.PlayerMaxPassengers || dist > w.PlayerMaxLength)
            {
                if (tries < 80) continue;
            }
            // The loop stops early only on an offer that also fits the airline's smallest plane
            // and shortest range.
            if (c.Persons <= w.PlayerMinPassengers && dist <= w.PlayerMinLength) break;
            if (tries >= 60) break;
        }
        if (c.Persons > w.PlayerMaxPassengers || dist > w.PlayerMaxLength)
        {
            c.Penalty = 0;
            c.Premium *= 2;
            c.Date = day;
            c.LastDate = c.Date + 5;
        }
        return c;
    }

    /// <summary>A manager's order: a single flight on day +1..3 at 115% of the base price, with a doubled
    /// penalty.</summary>
    public static Contract ManagerOrder(World w, int areaType, TeakRand r)
    {
        int tries = 0;
        int day = w.Clock.Date;
        Contract c = new();
        do
        {
            RandomCities(w, areaType, w.HomeCity, r, out c.From, out c.To);
            c.Persons = 180;
            c.Date = day + 1 + r.Rand(3);
            c.LastDate = c.Date;
            c.InPlan = 0;
            c.Premium = w.ContractBasePrice(c.From, c.To, 115);
            // The multiply by 2 is applied after the halving, so the penalty equals the whole base
            // price.
            c.Penalty = (c.Premium / 2) * 100 / 100 * 2;
            if (r.Rand(5) == 4) c.LastDate += r.Rand(5);
            int v = r.Rand(100);
            if (v >= 50)
            {
                if (v < 60) { c.Date = day; c.LastDate = day + 4 + r.Rand(3); }
                else if (v >= 70)
                {
                    if (v < 80) { c.Premium *= 2; c.Penalty = c.Premium * 2; c.LastDate = c.Date = day + 1; }
                    else if (v < 95) c.Premium /= 2;
                    else { c.Premium *= 2; c.Penalty = 0; }
                }
            }
            c.Persons = SizeRoll(w, r.Rand(100), 2, ref c.Premium, ref c.Penalty);
            AreaMultiplier(areaType, ref c.Premium);
            if (c.Date != c.LastDate) { c.Date = day; c.Premium = c.Premium * 4 / 5; }
        } while ((c.Persons > w.PlayerMaxPassengers || w.Distance(c.From, c.To) > w.PlayerMaxLength)
                 && tries++ < 100);
        return c;
    }

    private static void FreightBody(World w, FreightContract f, int areaType, TeakRand r)
    {
        int day = w.Clock.Date;
        f.Tons = 30;
        f.Date = day + 1 + r.Rand(3);
        f.LastDate = f.Date;
        f.InPlan = 0;
        // The tons set here only hold until FreightSizeRoll replaces them below.
        f.Premium = w.ContractBasePrice(f.From, f.To, 105);
        f.Penalty = (f.Premium / 2) * 100 / 100;
        if (r.Rand(5) == 4) f.LastDate += r.Rand(5);
        int v = r.Rand(100);
        if (v >= 50)
        {
            if (v < 60) { f.Date = day; f.LastDate = day + 4 + r.Rand(3); }
            else if (v >= 70)
            {
                if (v < 80) { f.Premium *= 2; f.Penalty = f.Premium * 2; f.LastDate = f.Date = day + 1; }
                else if (v < 95) f.Premium /= 2;
                else { f.Premium *= 2; f.Penalty = 0; }
            }
        }
        f.Tons = FreightSizeRoll(w, r.Rand(100), ref f.Premium, ref f.Penalty);
        AreaMultiplier(areaType, ref f.Premium);
        if (f.Date != f.LastDate) { f.Date = day; f.Premium = f.Premium * 4 / 5; }
        // Crisis cargo goes out for free, with the penalty cut in half.
        if (f.To == w.CrisisCityId && w.Difficulty == 13) { f.Premium = 0; f.Penalty /= 2; }
        // Bigger jobs pay a tonnage premium on top.
        if (f.Tons > 80) f.Premium *= 5;
        else if (f.Tons > 60) f.Premium *= 4;
        else if (f.Tons > 30) f.Premium *= 3;
    }

    /// <summary>An offer for the freight office board, drawn again while longer than the airline's range;
    /// in a crisis most of the cargo goes to the crisis city.</summary>
    public static FreightContract FreightOffice(World w, int areaType, TeakRand r)
    {
        int tries = 0;
        FreightContract f = new() { InPlan = 0, Okay = 1 };
        var cities = w.Data.Cities;
        do
        {
            if (w.Difficulty == 13 && r.Rand(100) > 25 && w.CrisisCityId != 0)
            {
                f.To = w.CrisisCityId; // most of the cargo flies to the crisis city
                // With more than one city the start city is never the crisis city.
                do f.From = CityGeo.RandomCity(cities, r, 0); while (cities.Count > 1 && f.From == w.CrisisCityId);
            }
            else RandomCities(w, areaType, w.HomeCity, r, out f.From, out f.To);
            FreightBody(w, f, areaType, r);
        } while (w.Distance(f.From, f.To) > w.PlayerMaxLength && tries++ < 100);
        f.TonsOpen = f.TonsLeft = f.Tons;
        return f;
    }

    public static FreightContract FreightAbroad(World w, int areaType, int cityId, TeakRand r)
    {
        int tries = 0;
        FreightContract f = new() { InPlan = 0, Okay = 1 };
        var cities = w.Data.Cities;
        while (true)
        {
            f.From = CityGeo.RandomCity(cities, r, 0);
            f.To = CityGeo.RandomCity(cities, r, 0);
            if (r.Rand(2) == 0) f.From = cityId;
            else f.To = cityId;
            // Drawn again like in Abroad().
            if (cities.Count > 1 && (f.From == f.To || (areaType == 4 && w.Distance(f.From, f.To) > MaxEarlyDistance))) continue;
            FreightBody(w, f, areaType, r);
            if (w.Distance(f.From, f.To) <= w.PlayerMaxLength) break;
            if (tries++ >= 100) break;
        }
        f.TonsOpen = f.TonsLeft = f.Tons;
        return f;
    }
}
