/*
 * Player commands for the auction boards and branch offices, each validated in Check against the
 * world before Do changes it. BidCommand turns its board kind and slot into a live slip through
 * SlipOf, then hands the bid to AuctionBoard.Bid along with the optional snapshot the bidder saw.
 * DropBranchCommand clears a held branch anywhere but the home city.
 */
using OpenAT.Sim.Core;
using OpenAT.Sim.Fleet;

namespace OpenAT.Sim.Airport
{
    /// <summary>Bid one increment on a slip of the city, route or gate board.</summary>
    public sealed class BidCommand : PlayerCommand
    {
        public AuctionKind Kind;
        public int Slot;
        /// <summary>
        /// Snapshot of the slip as the bidder saw it; Bid copies its leader and price onto the live
        /// slip first when the leaders differ.
        /// </summary>
        public AuctionSlip OnEntry;

        public BidCommand(int player, AuctionKind kind, int slot, AuctionSlip onEntry = null) : base(player)
        {
            Kind = kind;
            Slot = slot;
            OnEntry = onEntry;
        }

        private AuctionSlip SlipOf(World w)
        {
            // A slot outside 0..6 yields null, which Check reports as bad-slot; any kind other
            // than City or Route reads the gate board.
            if (Slot < 0 || Slot >= AuctionBoard.Slots) return null;
            switch (Kind)
            {
                case AuctionKind.City: return w.Auctions.Cities[Slot];
                case AuctionKind.Route: return w.Auctions.Routes[Slot];
                default: return w.Auctions.Gates[Slot];
            }
        }

        protected override CommandResult Check(World w, Player p)
        {
            var slip = SlipOf(w);
            if (slip == null) return CommandResult.Fail("bad-slot");
            // Route slips mark emptiness with 0, since the board constructor seeds them with
            // ObjectId 0, while city and gate slips use -1.
            if (Kind == AuctionKind.Route ? slip.ObjectId <= 0 : slip.ObjectId < 0) return CommandResult.Fail("empty-slot");
            if (Kind == AuctionKind.City && p.RentCities[slip.ObjectId].Rank != 0) return CommandResult.Fail("has-branch");
            // A current leader passes only when OnEntry names a different leader.
            if (slip.Player == p.Index && (OnEntry == null || OnEntry.Player == slip.Player)) return CommandResult.Fail("leading");
            return CommandResult.Success;
        }

        protected override void Do(World w, Player p)
        {
            AuctionBoard.Bid(w, p, SlipOf(w), OnEntry);
        }
    }

    /// <summary>Give up the branch office in a city; the home city cannot be dropped.</summary>
    public sealed class DropBranchCommand : PlayerCommand
    {
        public int CityIndex;

        public DropBranchCommand(int player, int cityIndex) : base(player)
        {
            CityIndex = cityIndex;
        }

        protected override CommandResult Check(World w, Player p)
        {
            if (CityIndex < 0 || CityIndex >= p.RentCities.Length) return CommandResult.Fail("bad-city");
            if (p.RentCities[CityIndex].Rank == 0) return CommandResult.Fail("no-branch");
            // The index is mapped to a city id because HomeCity is compared as an id.
            if (w.CityIdAt(CityIndex) == w.HomeCity) return CommandResult.Fail("home");
            return CommandResult.Success;
        }

        protected override void Do(World w, Player p)
        {
            // Rent and Image keep their values, but Owned and the board's holder count read Rank
            // alone.
            p.RentCities[CityIndex].Rank = 0;
        }
    }
}
