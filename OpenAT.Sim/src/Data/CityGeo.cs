namespace OpenAT.Sim.Data;

using System;
using OpenAT.Sim.Core;

/// <summary>Spherical distance/flight-time math; also <see cref="CityDistanceCache"/> for hot paths.</summary>
public static class CityGeo
{
    /// <summary>
    /// Meters around the equator; one degree of arc is EarthCircumference / 360, about 111222 m.
    /// </summary>
    public const int EarthCircumference = 40040174;
    /// <summary>
    /// Truncated pi, used in both directions of the degree conversion, so rounding largely cancels.
    /// </summary>
    public const double Pi = 3.14159;
    /// <summary>
    /// Upper clamp on every computed distance, well below half the circumference.
    /// </summary>
    public const int MaxDistance = 16440000;

    /// <summary>International distance between two cities, in
    /// meters</summary>
    public static int Distance(City a, City b)
    {
        // A missing city yields distance 0 rather than an exception.
        if (a == null || b == null) return 0;
        int distance;

        if (a.Id == b.Id)
            distance = 0;                               // same city
        else
        {
            // globe coords lon/lat in deg -> unit sphere
            float x1 = (float)Math.Cos(a.GlobeX * Pi / 180);
            float z1 = (float)Math.Sin(a.GlobeX * Pi / 180);
            float y1 = (float)Math.Sin(a.GlobeY * Pi / 180);
            float r1 = (float)Math.Sqrt(1 - y1 * y1);
            x1 *= r1; z1 *= r1;
            float x2 = (float)Math.Cos(b.GlobeX * Pi / 180);
            float z2 = (float)Math.Sin(b.GlobeX * Pi / 180);
            float y2 = (float)Math.Sin(b.GlobeY * Pi / 180);
            float r2 = (float)Math.Sqrt(1 - y2 * y2);
            x2 *= r2; z2 *= r2;

            // Dot product of the two sphere points; it can drift slightly past ±1 in float, hence
            // the clamp before Acos.
            float x = x1 * x2 + y1 * y2 + z1 * z2;
            double l1 = Math.Sqrt(x1 * x1 + y1 * y1 + z1 * z1);
            double l2 = Math.Sqrt(x2 * x2 + y2 * y2 + z2 * z2);
            double cos = x / l1 / l2;
            if (cos > 1) cos = 1;
            if (cos < -1) cos = -1;

            // Angle in degrees times meters per degree, e.g. a 90 degree angle gives 90 * 40040174
            // / 360 = 10010043 m.
            distance = (int)(Math.Abs((float)(Math.Acos(cos) * 180 / Pi))
                                        * (double)EarthCircumference / 360);
            if (distance > MaxDistance) distance = MaxDistance;
        }
        return distance;
    }

    /// <summary>Flight duration in hours at the given cruise
    /// speed: ceil(distance / speed) plus one, at least two</summary>
    public static int FlightHours(int distanceM, int speedKmh)
    {
        // A zero or negative speed would divide by zero, so a fixed 99 hours is returned.
        if (speedKmh <= 0) return 99;
        // distanceM / speedKmh is hours times 1000; e.g. 1000000 m at 800 km/h gives 1250, then
        // (1250 + 999) / 1000 + 1 = 3.
        int h = (distanceM / speedKmh + 999) / 1000 + 1;  // ceil hours + 1
        return h < 2 ? 2 : h;
    }

    /// <summary>RANDOMIZE_ZIEL: pick a random city id, optionally restricted
    /// to an area code (0 = any).</summary>
    public static int RandomCity(Registry<City> cities, TeakRand rand,
                                 int areaCode = 0)
    {
        var list = cities.All;
        int n = 0;
        for (int i = list.Count - 1; i >= 0; i--)
            if (areaCode == 0 || list[i].AreaCode == areaCode) n++;
        // With no match the first registered city is returned, or 0 if the registry is empty.
        if (n == 0) return list.Count > 0 ? list[0].Id : 0;   // no city in that area
        // n becomes 1..n, counting down to the chosen match in the same order as the counting
        // pass.
        n = rand.Rand(n) + 1;
        for (int i = list.Count - 1; i >= 0; i--)
            if (areaCode == 0 || list[i].AreaCode == areaCode)
                if (--n == 0) return list[i].Id;
        return list[0].Id;  // should not happen
    }
}

/// <summary>
/// All-pairs city-distance cache, filled lazily. Great-circle distance between
/// cities is a pure function of their globe coordinates.
/// </summary>
public sealed class CityDistanceCache
{
    private readonly Registry<City> _cities;
    private readonly int[] _cache;
    private readonly int _n;

    public CityDistanceCache(Registry<City> cities)
    {
        _cities = cities; _n = cities.Count;
        // Sized at construction; cities registered later fall outside and are computed on every
        // call.
        _cache = new int[_n * _n];
        for (int i = 0; i < _cache.Length; i++) _cache[i] = -1;   // 0 is a real distance, so use -1 for "unset"
    }

    public int Get(int cityIdA, int cityIdB)
    {
        int a = _cities.IndexOf(cityIdA), b = _cities.IndexOf(cityIdB);
        if (a < 0 || b < 0) return 0;
        // Indexes at or beyond _n are not cached, so this path recomputes the distance each time.
        if (a >= _n || b >= _n) return CityGeo.Distance(_cities[cityIdA], _cities[cityIdB]);   // city added after the cache was built
        // Row-major by b; Get(A, B) and Get(B, A) use separate slots and each is computed once.
        int k = a + (b * _n);
        int d = _cache[k];
        if (d < 0) _cache[k] = d = CityGeo.Distance(_cities.All[a], _cities.All[b]);
        return d;
    }
}
