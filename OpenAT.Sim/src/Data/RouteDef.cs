namespace OpenAT.Sim.Data;

/// <summary>
/// One direction of a routen.csv row (GameData.LoadRoutes makes two per row).
/// Plain public fields, since data mods set them by name.
/// </summary>
public sealed class RouteDef
{
    public int Id;                  // 0x01000000 + number in file order
    public int Index;               // position after sorting by departure city name
    public int Level;
    public int FromCity, ToCity;    // city ids
    public int Rent;
    public double Factor;           // rent factor
    public bool NewInDeluxe;        // one end is a city of the add-on
}
