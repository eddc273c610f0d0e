/*
 * Two implementations of the bridge that finance code queries for a player's planes, rents,
 * branches and rented routes. One answers every query with zero or an empty list and ignores all
 * changes. The other keeps per-player collections indexed by Player.Index that callers fill
 * directly, and takeovers and liquidations move or clear those collections.
 */
using System.Collections.Generic;
using OpenAT.Sim.Core;

namespace OpenAT.Sim.Finance
{
    /// <summary>One monthly rent line per rental reason.</summary>
    public struct RentItem { public int Reason; public long MonthlyRent; public RentItem(int reason, long monthlyRent) { Reason = reason; MonthlyRent = monthlyRent; } }

    /// <summary>Bridge that reports no operations: zero everywhere.</summary>
    public sealed class NullOperationsBridge : IOperationsBridge, IRule
    {
        /// <summary>
        /// One shared empty array of each kind is returned to every caller.
        /// </summary>
        private static readonly PlaneSnapshot[] NoPlanes = new PlaneSnapshot[0];
        private static readonly RentItem[] NoRents = new RentItem[0];
        private static readonly int[] NoRoutes = new int[0];
        public IReadOnlyList<PlaneSnapshot> Planes(World w, Player p) => NoPlanes;
        public IReadOnlyList<RentItem> Rents(World w, Player p) => NoRents;
        public int BranchCount(World w, Player p) => 0;
        public int RouteCount(World w, Player p) => 0;
        public IReadOnlyList<int> RentedRouteIds(World w, Player p) => NoRoutes;
        public int GetRouteImage(World w, Player p, int routeId) => 0;
        public void SetRouteImage(World w, Player p, int routeId, int image) { }
        public void AbsorbOperations(World w, Player acquirer, Player target) { }
        public long LiquidateOperations(World w, Player target) => 0;
    }

    /// <summary>Writable bridge for tests: seed a player's planes, rents, branches and
    /// routes and the bridge reports them.</summary>
    public sealed class ListOperationsBridge : IOperationsBridge, IRule
    {
        /// <summary>
        /// Arrays sized by Player.Count and indexed by Player.Index; Planes and Rents return these
        /// live lists themselves.
        /// </summary>
        public readonly List<PlaneSnapshot>[] PlaneLists = new List<PlaneSnapshot>[Player.Count];
        public readonly List<RentItem>[] RentLists = new List<RentItem>[Player.Count];
        public readonly int[] Branches = new int[Player.Count];
        // Route image per rented route.
        public readonly Dictionary<int, int>[] RouteImages = new Dictionary<int, int>[Player.Count];

        /// <summary>
        /// Allocates every per-player collection, so no query meets a null entry.
        /// </summary>
        public ListOperationsBridge()
        {
            for (int i = 0; i < Player.Count; i++) { PlaneLists[i] = new List<PlaneSnapshot>(); RentLists[i] = new List<RentItem>(); RouteImages[i] = new Dictionary<int, int>(); }
        }

        public IReadOnlyList<PlaneSnapshot> Planes(World w, Player p) => PlaneLists[p.Index];
        public IReadOnlyList<RentItem> Rents(World w, Player p) => RentLists[p.Index];
        public int BranchCount(World w, Player p) => Branches[p.Index];
        /// <summary>
        /// A route counts as rented exactly when it has an image entry.
        /// </summary>
        public int RouteCount(World w, Player p) => RouteImages[p.Index].Count;

        public IReadOnlyList<int> RentedRouteIds(World w, Player p)
        {
            // Returns a sorted copy, so callers get ascending ids and cannot change the dictionary
            // through the result.
            var keys = new List<int>(RouteImages[p.Index].Keys);
            keys.Sort();
            return keys;
        }

        public int GetRouteImage(World w, Player p, int routeId) => RouteImages[p.Index].TryGetValue(routeId, out var v) ? v : 0;
        /// <summary>
        /// Only routes already present are updated, so setting an image never rents a new route.
        /// </summary>
        public void SetRouteImage(World w, Player p, int routeId, int image) { if (RouteImages[p.Index].ContainsKey(routeId)) { RouteImages[p.Index][routeId] = image; } }

        public void AbsorbOperations(World w, Player acquirer, Player target)
        {
            // Planes and rents move to the acquirer, while branch counts and route images stay
            // with the target.
            PlaneLists[acquirer.Index].AddRange(PlaneLists[target.Index]);
            PlaneLists[target.Index].Clear();
            RentLists[acquirer.Index].AddRange(RentLists[target.Index]);
            RentLists[target.Index].Clear();
        }

        public long LiquidateOperations(World w, Player target)
        {
            long sale = 0;
            // The sale is the sum of the target's plane values; branch counts are left unchanged.
            foreach (var pl in PlaneLists[target.Index]) { sale += pl.Value; }
            PlaneLists[target.Index].Clear();
            RentLists[target.Index].Clear();
            RouteImages[target.Index].Clear();
            return sale;
        }
    }
}
