namespace OpenAT.Sim.Data;

using OpenAT.Sim.Core;

/// <summary>
/// A destination city. Parsed from city.csv.
///
/// The in-game city id is the CSV id plus <see cref="IdBase"/>.
/// </summary>
public sealed class City : IContent
{
    /// <summary>
    /// Added to the CSV id, so city ids and plane type ids (offset 0x10000000) fall in separate
    /// ranges.
    /// </summary>
    public const int IdBase = 0x01000000;       // pseudo-type offsets kept for compatibility

    public int Id { get; set; }                 // CSV id plus IdBase
    /// <summary>
    /// Assigned in load order over rows with enough columns, so it can differ from the CSV id.
    /// </summary>
    public int Index;                           // position in the Cities registry
    public string Name;                         // internal name
    public string Region;                       // internal region (US state, Canada, ...)
    public int AreaCode;                        // country/area
    public string ShortCode;                    // e.g. "NYC", "FRK"
    /// <summary>
    /// Holds the shipped code so UseRealCodes can switch back after ShortCode was replaced.
    /// </summary>
    public string GoodCode;                     // the shipped short code, kept when IATA codes are in use
    public string IataCode;                     // IATA code, used by UseRealCodes
    public string Wave;                         // null when in none
    public int TextResBase;                     // base id of the city info texts
    public int TextCount;                       // number of city info texts
    public string PhotoName;                    // photo file name
    public int PhotoCount;                      // variant photos, 0 = none
    public int Population;
    /// <summary>
    /// Integer degrees; Distance reads GlobeX as longitude and GlobeY as latitude.
    /// </summary>
    public int GlobeX, GlobeY;                  // longitude/latitude in degrees
    public int MapX, MapY;                      // map position
    public int OfficeRent;                      // office rent
    /// <summary>
    /// Value 2 marks routes touching this city as NewInDeluxe.
    /// </summary>
    public int NewInAddOn;                      // 1 = add-on, 2 = deluxe edition, 0 = base game

    public override string ToString() => Name;
}
