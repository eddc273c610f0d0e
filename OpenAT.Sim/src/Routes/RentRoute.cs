using OpenAT.Sim.Core;
using OpenAT.Sim.Fleet;

namespace OpenAT.Sim.Routes;

/// <summary>
/// A player's state for one route: rank, load, prices and day counters. Rank==0 means not rented.
/// </summary>
public sealed class RentRoute {
	/// <summary>
	/// Any non-zero rank counts as licensed.
	/// </summary>
	public int Rank;			// 0 means not rented
	public int AvgFlown;
	public int Load;
	public int LoadFC;
	public int RouteShare;
	public int CarriedToday;
	public int Image;
	public int Rent;
	public int TicketPrice;
	public int TicketPriceFC;
	public int DaysWithLoss;
	/// <summary>
	/// Starts at 99 rather than 0; RentRouteCommand reports "not-eligible" instead of "cooldown"
	/// once this is 7 or more.
	/// </summary>
	public int DaysLow = 99;
	public bool Licensed => Rank != 0;
	/// <summary>
	/// Also starts at 99 rather than 0.
	/// </summary>
	public int LastFlown = 99;
}
