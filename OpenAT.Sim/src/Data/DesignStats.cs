namespace OpenAT.Sim.Data;

/// <summary>
/// The figures of a plane design, worked out from its parts by PlaneDesign.Stats.
/// </summary>
public sealed class DesignStats
{
    public long Cost;
    public int Weight;          // kg
    public int Seats;
    public int Range;           // km
    public int Speed;           // km/h
    public int Pilots, Attendants;
    public int Tank;            // l
    public int Burn;            // l/h
    public int Noise;
    public int Maintenance;     // percent over normal upkeep (Plane.MaintenanceFactor = (Maintenance + 100) / 100)
}
