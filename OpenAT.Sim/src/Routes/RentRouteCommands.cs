/*
 * Three player commands that act on a route-table position: renting a route, dropping it, and
 * setting its ticket prices. Each one checks the index and the player's RentRoute entry in Check,
 * which returns a failure code string, and Do passes the change to RouteOps.
 */
using OpenAT.Sim.Core;
using OpenAT.Sim.Fleet;

namespace OpenAT.Sim.Routes;

/// <summary>Rent a route at your own office.</summary>
public sealed class RentRouteCommand : PlayerCommand {
	public int RouteIndex;			// route-table position

	public RentRouteCommand(int player,int routeIndex) : base(player) { RouteIndex=routeIndex; }

	protected override CommandResult Check(World w,Player p) {
		if(RouteIndex<0 || RouteIndex>=w.RouteTable.Count) return CommandResult.Fail("no-route");
		// The range check above has to come first, because RouteIndex indexes RentRoutes here.
		RentRoute s=p.RentRoutes[RouteIndex];
		if(s.Licensed) return CommandResult.Fail("already-rented");
		// When RouteOps refuses the route, DaysLow picks the reason: 7 or more, including the
		// default 99, gives not-eligible, and a lower count such as 3 gives cooldown.
		if(!RouteOps.IsRentable(w,p,RouteIndex)) return s.DaysLow>=7 ? CommandResult.Fail("not-eligible") : CommandResult.Fail("cooldown");
		// Renting fails when NextRank for the route returns more than 3, for example 4.
		if(RouteOps.NextRank(w,RouteIndex)>3) return CommandResult.Fail("rank-full");
		return CommandResult.Success;
	}

	protected override void Do(World w,Player p) { RouteOps.RentAtOffice(w,p,RouteIndex); }
}

/// <summary>Give up a rented route.</summary>
public sealed class DropRouteCommand : PlayerCommand {
	public int RouteIndex;

	public DropRouteCommand(int player,int routeIndex) : base(player) { RouteIndex=routeIndex; }

	protected override CommandResult Check(World w,Player p) {
		if(RouteIndex<0 || RouteIndex>=w.RouteTable.Count) return CommandResult.Fail("no-route");
		if(!p.RentRoutes[RouteIndex].Licensed) return CommandResult.Fail("not-rented");
		// A rented route that RouteOps.InUse reports as in use cannot be dropped.
		if(RouteOps.InUse(w,p,RouteIndex)) return CommandResult.Fail("in-use");
		return CommandResult.Success;
	}

	protected override void Do(World w,Player p) { RouteOps.Drop(w,p,RouteIndex); }
}

/// <summary>
/// Set the economy and first-class ticket prices of a rented route.
/// </summary>
public sealed class SetTicketPricesCommand : PlayerCommand {
	public int RouteIndex;
	public int Economy;
	public int FirstClass;

	public SetTicketPricesCommand(int player,int routeIndex,int economy,int firstClass) : base(player) {
		RouteIndex=routeIndex; Economy=economy; FirstClass=firstClass;
	}

	/// <summary>Builds the command for one of the route's preset price levels, first class at twice economy.</summary>
	public static SetTicketPricesCommand Preset(World w,int player,int routeIndex,int preset) {
		// The preset level gives one factor, which becomes the economy price; a factor of 120 sets
		// economy to 120 and first class to 240.
		int factor=RouteOps.Preset(w,routeIndex,preset);
		return new SetTicketPricesCommand(player,routeIndex,factor,factor*2);
	}

	protected override CommandResult Check(World w,Player p) {
		if(RouteIndex<0 || RouteIndex>=w.RouteTable.Count) return CommandResult.Fail("no-route");
		// Prices can be set only on a route the player rents now, meaning Rank is not 0.
		if(!p.RentRoutes[RouteIndex].Licensed) return CommandResult.Fail("not-rented");
		return CommandResult.Success;
	}

	protected override void Do(World w,Player p) { RouteOps.SetPrices(w,p,RouteIndex,Economy,FirstClass); }
}
