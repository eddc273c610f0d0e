using OpenAT.Sim.Core;
using OpenAT.Sim.Data;

namespace OpenAT.Sim.Routes;

/// <summary>
/// A route between two cities, as built from its route table definition.
/// </summary>
public sealed class Route : IContent {
	public int Id { get; set; }
	public int Index;
	public int Level;
	public int From;
	public int To;
	public int Rent;
	public double Factor;
	public int Demand;
	public bool NewInDeluxe;
	/// <summary>a route generated at runtime rather than loaded from the route table</summary>
	public bool Synthetic;

	/// <summary>
	/// Demand and Synthetic are not set from the definition and keep their defaults.
	/// </summary>
	public static Route FromDef(RouteDef d) {
		return new Route { Id=d.Id,Index=d.Index,Level=d.Level,From=d.FromCity,To=d.ToCity,Rent=d.Rent,Factor=d.Factor,NewInDeluxe=d.NewInDeluxe };
	}

	public bool Touches(int city) { return From==city || To==city; }

	/// <summary>
	/// Cities print in hexadecimal, so cities 10 and 255 show as "A-&gt;FF".
	/// </summary>
	public override string ToString() { return string.Format("route {0} {1:X}->{2:X}",Index,From,To); }
}
