namespace OpenAT.Sim.Data;

using OpenAT.Sim.Core;

/// <summary>
/// One row of planetyp.csv: an aircraft type for sale (GameData.LoadPlaneTypes fills it).
/// Plain public fields, since data mods copy and set them by name.
/// </summary>
public sealed class PlaneType : IContent
{
    public int Id { get; set; }             // csv id + 0x10000000
    public int Index;                       // slot 0..29, handed out from 29 downward
    public string Manufacturer = "";
    public string Name = "";
    public string NotepadPhoto = "";
    public int PhotoCount;
    public int FirstMission;                // first mission in which the type is offered
    public int FirstDay;                    // first game day on which it is offered
    public int FirstYearBuilt;
    public int Wingspan, Length, Height;    // m
    public int TakeoffWeight;               // t
    public int Seats;
    public int Speed;                       // km/h
    public int Range;                       // km
    public string Engines = "";
    public int Thrust;
    public int Pilots, Attendants;
    public int TankSize;                    // l
    public int FuelBurn;                    // l/h
    public int Price;
    public double MaintenanceFactor = 1;
    public string Comment = "";             // rest of the row after column 23

    /// <summary>Manufacturer and model, e.g. "Boeing 747".</summary>
    public string FullName => string.IsNullOrEmpty(Manufacturer) ? Name : Manufacturer + " " + Name;
}
