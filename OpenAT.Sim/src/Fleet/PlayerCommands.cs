/*
 * Player commands share a two-step protocol. Validate rejects player indices outside 0..3 and
 * players already out, then defers to the subclass's Check. Apply runs Do on the same player
 * without validating again. The commands buy new, designed or used planes, sell and rename planes,
 * set equipment and repair targets, shift the cabin split, change attendants and copy or paste
 * equipment. After a change to a fleet or its crew needs, most of them ask the ICrewMapping rule
 * to remap crew. The equipment checks price a change by writing it onto the plane for a moment,
 * reading the pending refit cost and restoring the old targets.
 */
using System;
using OpenAT.Sim.Airport;
using OpenAT.Sim.Core;
using OpenAT.Sim.Data;

namespace OpenAT.Sim.Fleet
{
    /// <summary>
    /// Check and Do both receive the player that PlayerIndex resolves to in w.Players.
    /// </summary>
    public abstract class PlayerCommand : ICommand<World>
    {
        public int PlayerIndex;
        protected PlayerCommand(int player) => PlayerIndex = player;

        protected Player P(World w) => w.Players[PlayerIndex];
        protected abstract CommandResult Check(World w, Player p);
        protected abstract void Do(World w, Player p);

        public CommandResult Validate(World w)
        {
            // The range test runs before w.Players is indexed, so a bad index fails here and never
            // reaches the array.
            if (PlayerIndex < 0 || PlayerIndex >= 4) return CommandResult.Fail("no-player");
            if (w.Players[PlayerIndex].IsOut) return CommandResult.Fail("player-out");
            return Check(w, w.Players[PlayerIndex]);
        }

        /// <summary>
        /// Apply does no checks of its own, so Validate has to succeed first.
        /// </summary>
        public void Apply(World w) => Do(w, w.Players[PlayerIndex]);
    }

    // Purchases, sales, equipment and the copy clipboard.

    public static class PurchaseQuantities
    {
        /// <summary>The buy dialog's quantity choices.</summary>
        public static readonly int[] Allowed = { 1, 2, 3, 5, 10 };
        /// <summary>
        /// A membership test against Allowed; for example, 4 fails because it isn't in the list.
        /// </summary>
        public static bool IsAllowed(int n) => Array.IndexOf(Allowed, n) >= 0;
    }

    /// <summary>Brand-new aircraft from the broker: funds and availability
    /// checks up front; the purchase rebate is credited after.</summary>
    public sealed class BuyPlaneCommand : PlayerCommand
    {
        public int TypeId;
        public int Quantity = 1;
        public BuyPlaneCommand(int player, int typeId, int quantity = 1) : base(player)
        { TypeId = typeId; Quantity = quantity; }

        /// <summary>
        /// Looks the id up by type first and falls back to the CSV-id lookup when that gives null.
        /// </summary>
        PlaneType Type(World w) => w.Data.PlaneTypes.Find(TypeId) ?? w.Data.PlaneTypeByCsvId(TypeId);

        protected override CommandResult Check(World w, Player p)
        {
            var t = Type(w);
            if (t == null) return CommandResult.Fail("unknown-type");
            if (!PlaneMarket.IsAvailable(w, t)) return CommandResult.Fail("not-available");
            if (!PurchaseQuantities.IsAllowed(Quantity)) return CommandResult.Fail("bad-quantity");
            // Multiplies as long so that a large price times 10 doesn't overflow int.
            if (!p.CanAfford((long)t.Price * Quantity)) return CommandResult.Fail("too-expensive");
            return CommandResult.Success;
        }

        protected override void Do(World w, Player p)
        {
            var t = Type(w);
            // The generator is seeded with the current date, so purchases on the same date start
            // from the same seed.
            var rand = new TeakRand(w.Clock.Date);
            for (int i = 0; i < Quantity; i++)
            {
                var pl = PlaneMarket.BuyNew(w, p, t, rand, false);
                // One event per plane, each carrying the unit price.
                w.Events.Publish(new PlaneTraded { Player = p, Plane = pl, Price = t.Price, Source = "broker" });
            }
            // The rebate is applied once, over the total, after every plane has been bought.
            w.Rules.Get<IPurchaseRebate>().Apply(w, p, (long)t.Price * Quantity);
            w.Rules.Get<ICrewMapping>().MapCrew(w, p);
        }
    }

    /// <summary>A plane built from a finished design, priced by its
    /// stats.</summary>
    public sealed class BuyDesignedPlaneCommand : PlayerCommand
    {
        public PlaneDesign Design;
        public int Quantity = 1;
        public BuyDesignedPlaneCommand(int player, PlaneDesign design, int quantity = 1)
            : base(player) { Design = design; Quantity = quantity; }

        protected override CommandResult Check(World w, Player p)
        {
            if (Design == null || !Design.IsBuildable(w.DesignCatalog)) return CommandResult.Fail("not-buildable");
            if (!PurchaseQuantities.IsAllowed(Quantity)) return CommandResult.Fail("bad-quantity");
            // The design's stats are computed here and again in Do, each time from
            // w.DesignCatalog.
            if (!p.CanAfford(Design.Stats(w.DesignCatalog).Cost * Quantity)) return CommandResult.Fail("too-expensive");
            return CommandResult.Success;
        }

        protected override void Do(World w, Player p)
        {
            var rand = new TeakRand(w.Clock.Date);
            // Computed once and used as the unit price for every plane and its event.
            long cost = Design.Stats(w.DesignCatalog).Cost;
            for (int i = 0; i < Quantity; i++)
            {
                var pl = PlaneMarket.BuyDesigned(w, p, Design, rand);
                w.Events.Publish(new PlaneTraded { Player = p, Plane = pl, Price = cost, Source = "designer" });
            }
            w.Rules.Get<IPurchaseRebate>().Apply(w, p, cost * Quantity);
            w.Rules.Get<ICrewMapping>().MapCrew(w, p);
        }
    }

    /// <summary>Arrive at the museum to see the second-hand selection; this
    /// marks the day's visit.</summary>
    public sealed class EnterMuseumCommand : PlayerCommand
    {
        public EnterMuseumCommand(int player) : base(player) { }
        protected override CommandResult Check(World w, Player p) => CommandResult.Success;

        protected override void Do(World w, Player p)
        {
            // Refills the used-plane offers on every entry, then marks the visit.
            PlaneMarket.RefillUsedPlanes(w);
            p.VisitedMuseumToday = true;
        }
    }

    /// <summary>Opening hours: the museum is closed on weekdays 5 and 6
    /// (the weekend).</summary>
    public static class MuseumHours
    {
        /// <summary>
        /// Weekday values 5 and 6 are closed; every other value counts as open.
        /// </summary>
        public static bool IsOpen(World w) =>
            w.Clock.Weekday != 5 && w.Clock.Weekday != 6;
    }

    /// <summary>Second-hand planes from the museum selection.</summary>
    public sealed class BuyUsedPlaneCommand : PlayerCommand
    {
        public int Slot;
        public BuyUsedPlaneCommand(int player, int slot) : base(player) => Slot = slot;

        protected override CommandResult Check(World w, Player p)
        {
            if (!MuseumHours.IsOpen(w)) return CommandResult.Fail("closed");
            // A bought slot is null, so it fails here just like an index out of range.
            if (Slot < 0 || Slot >= w.UsedPlanes.Length || w.UsedPlanes[Slot] == null)
                return CommandResult.Fail("no-offer");
            if (!p.CanAfford(w.UsedPlanes[Slot].MarketValue)) return CommandResult.Fail("too-expensive");
            return CommandResult.Success;
        }

        protected override void Do(World w, Player p)
        {
            var pl = w.UsedPlanes[Slot];
            // The price is taken from the offer before it is cloned and removed.
            int price = pl.MarketValue;
            var clone = pl.Clone();
            // Example: a clone in condition 80 gets WorstCondition 60.
            clone.WorstCondition = clone.Condition - 20;
            p.Planes.Add(clone);
            w.UsedPlanes[Slot] = null;                       // bought offers drop out
            // Buying resets the museum's refill counter to 0.
            w.MuseumRefillTicks = 0;
            // The negative amount debits the price under code 2010.
            p.Book(-price, 2010, clone.Name);
            PlaneMarket.SortFleet(p);
            w.Rules.Get<IPurchaseRebate>().Apply(w, p, price);
            w.Rules.Get<ICrewMapping>().MapCrew(w, p);
            w.Events.Publish(new PlaneTraded { Player = p, Plane = clone, Price = price, Source = "museum" });
        }
    }

    /// <summary>Sale at the plane's sale price. Gated by museum hours;
    /// flights planned with the plane block the sale.</summary>
    public sealed class SellPlaneCommand : PlayerCommand
    {
        public int PlaneId;
        /// <summary>A bankruptcy's asset realisation skips the museum hours.</summary>
        public bool IgnoreOpeningHours;
        public SellPlaneCommand(int player, int planeId) : base(player) => PlaneId = planeId;

        protected override CommandResult Check(World w, Player p)
        {
            var pl = p.Planes.Find(PlaneId);
            if (pl == null) return CommandResult.Fail("no-plane");
            // The flag skips only the hours check; planned flights still block the sale.
            if (!IgnoreOpeningHours && !MuseumHours.IsOpen(w)) return CommandResult.Fail("closed");
            if (!FlightPlanner.CanBeSold(w, pl)) return CommandResult.Fail("flights-planned");
            return CommandResult.Success;
        }

        protected override void Do(World w, Player p)
        {
            var pl = p.Planes.Find(PlaneId);
            // Priced before removal and booked as a positive amount under code 2011.
            int price = PlaneMarket.SalePrice(pl);
            p.Book(price, 2011, pl.Name);
            p.Planes.Remove(PlaneId);
            // After removal, crew, contract and freight usage and the gate plan are all recomputed
            // for the smaller fleet.
            w.Rules.Get<ICrewMapping>().MapCrew(w, p);
            Contracts.ContractUsage.UpdateContracts(w, p);
            Contracts.ContractUsage.UpdateFreight(w, p);
            GatePlanner.PlanGates(w, p);
            w.Events.Publish(new PlaneTraded { Player = p, Plane = pl, Price = price, Sold = true, Source = "museum" });
        }
    }

    /// <summary>Rename a plane.</summary>
    public sealed class RenamePlaneCommand : PlayerCommand
    {
        public int PlaneId;
        public string Name;
        public RenamePlaneCommand(int player, int planeId, string name) : base(player)
        { PlaneId = planeId; Name = name; }
        protected override CommandResult Check(World w, Player p)
        {
            if (p.Planes.Find(PlaneId) == null) return CommandResult.Fail("no-plane");
            // A name must hold a non-whitespace character and be at most 20 characters long.
            if (string.IsNullOrWhiteSpace(Name) || Name.Length > 20) return CommandResult.Fail("bad-name");
            return CommandResult.Success;
        }
        protected override void Do(World w, Player p) => p.Planes.Find(PlaneId).Name = Name;
    }

    /// <summary>Per-item equipment level. Item 1 is accepted without an
    /// affordability check.</summary>
    public sealed class SetEquipmentCommand : PlayerCommand
    {
        public int PlaneId;
        public int Item;
        public int Level;
        public SetEquipmentCommand(int player, int planeId, int item, int level) : base(player)
        { PlaneId = planeId; Item = item; Level = level; }

        protected override CommandResult Check(World w, Player p)
        {
            var pl = p.Planes.Find(PlaneId);
            if (pl == null) return CommandResult.Fail("no-plane");
            // Items run 0..7 and levels 0..2; item 1 returns before the cost check.
            if (Item < 0 || Item >= 8 || Level < 0 || Level > 2) return CommandResult.Fail("bad-level");
            if (Item == 1) return CommandResult.Success;
            // Price the pending refits with the new level, then restore it.
            int was = pl.EquipmentTarget[Item];
            pl.EquipmentTarget[Item] = Level;
            long delta = FlightOps.PendingRefitCost(p);
            pl.EquipmentTarget[Item] = was;
            // Passes when the total pending refit cost is no more than the player's money.
            return delta <= p.Money ? CommandResult.Success : CommandResult.Fail("too-expensive");
        }

        protected override void Do(World w, Player p)
            => p.Planes.Find(PlaneId).EquipmentTarget[Item] = Level;
    }

    /// <summary>Shift the cabin split between economy and first class by ten
    /// percentage points of capacity, a first-class seat taking the room of
    /// two economy seats. Rejected if a class would go negative or if open
    /// flights carry more passengers than the new layout holds.</summary>
    public sealed class ChangeFirstClassCommand : PlayerCommand
    {
        public int PlaneId;
        public bool More;
        public ChangeFirstClassCommand(int player, int planeId, bool more) : base(player)
        { PlaneId = planeId; More = more; }

        /// <summary>Recomputes from the plane's current capacities the new
        /// (economy, firstclass); false if invalid. When the economy count
        /// would not change, one first-class seat is moved by hand.</summary>
        public static bool Compute(Plane pl, bool more, out int eco, out int fc)
        {
            // Capacity is counted in economy seats, with each first-class seat worth two. Example:
            // 100 economy and 10 first-class seats give a total of 120 and a share of 10*2*100/120
            // = 16, rounded to 20. With more, the share is 30, giving 18 first-class and 84
            // economy seats.
            long total = pl.MaxPassengers + pl.MaxPassengersFC * 2L;
            eco = pl.MaxPassengers; fc = pl.MaxPassengersFC;
            if (total <= 0) return false;
            long p = (long)pl.MaxPassengersFC * 2 * 100 / total;
            p = (p + 5) / 10 * 10;                        // round to the nearest ten percent
            p += more ? 10 : -10;
            long newFc = total * p / 2 / 100;
            long newEco = total - newFc * 2;
            // When rounding leaves economy unchanged, exactly one first-class seat is traded for
            // two economy seats in the requested direction.
            if (newEco == pl.MaxPassengers) { if (more) { newFc++; newEco -= 2; } else { newFc--; newEco += 2; } }
            eco = (int)newEco; fc = (int)newFc;
            // A share pushed below zero fails. Example: 0 first class and fewer gives a share of
            // -10, so newFc comes out at -6 and the result is false.
            return newFc >= 0 && newEco >= 0;
        }

        protected override CommandResult Check(World w, Player p)
        {
            var pl = p.Planes.Find(PlaneId);
            if (pl == null) return CommandResult.Fail("no-plane");
            // A false result from Compute is reported as out-of-range.
            if (!Compute(pl, More, out int eco, out int fc)) return CommandResult.Fail("out-of-range");
            // The new capacity must still hold the largest open flight.
            if (eco + fc < FlightPlanner.MaxPassengerOpenFlight(w, p, pl))
                return CommandResult.Fail("open-flight-too-big");
            return CommandResult.Success;
        }

        protected override void Do(World w, Player p)
        {
            var pl = p.Planes.Find(PlaneId);
            // Recomputed from the same plane fields, so it matches Check's result as long as the
            // plane hasn't changed in between.
            Compute(pl, More, out int eco, out int fc);
            pl.MaxPassengers = eco;
            pl.MaxPassengersFC = fc;
        }
    }

    /// <summary>+/- one attendant, validated: at least what's needed, at
    /// most double that.</summary>
    public sealed class ChangeAttendantsCommand : PlayerCommand
    {
        public int PlaneId;
        public int Delta;
        public ChangeAttendantsCommand(int player, int planeId, int delta) : base(player)
        { PlaneId = planeId; Delta = delta; }
        protected override CommandResult Check(World w, Player p)
        {
            var pl = p.Planes.Find(PlaneId);
            if (pl == null) return CommandResult.Fail("no-plane");
            // Only the sign of Delta counts, so a Delta of 5 acts as +1. Example: with 4 required
            // attendants, MaxAttendants may range over 4..8.
            int nv = pl.MaxAttendants + Math.Sign(Delta);
            if (nv < pl.Attendants || nv > pl.Attendants * 2) return CommandResult.Fail("out-of-range");
            return CommandResult.Success;
        }
        protected override void Do(World w, Player p)
        {
            // Crew is remapped because the attendant need has changed.
            p.Planes.Find(PlaneId).MaxAttendants += Math.Sign(Delta);
            w.Rules.Get<ICrewMapping>().MapCrew(w, p);
        }
    }

    /// <summary>Copy the selected plane's equipment targets to the clipboard,
    /// or paste them back onto the selection. The clipboard is per-player.</summary>
    public sealed class CopyPasteEquipmentCommand : PlayerCommand
    {
        public int PlaneId;
        public bool Paste;
        public CopyPasteEquipmentCommand(int player, int planeId, bool paste) : base(player)
        { PlaneId = planeId; Paste = paste; }

        protected override CommandResult Check(World w, Player p)
        {
            var pl = p.Planes.Find(PlaneId);
            if (pl == null) return CommandResult.Fail("no-plane");
            if (!Paste) return CommandResult.Success;
            if (p.EquipmentClipboard == null) return CommandResult.Fail("nothing-copied");
            // Price the paste, then restore the plane's targets.
            var wasTarget = (int[])pl.EquipmentTarget.Clone();
            ApplyPaste(w, p, pl);
            long delta = FlightOps.PendingRefitCost(p);
            Array.Copy(wasTarget, pl.EquipmentTarget, 8);
            return delta <= p.Money ? CommandResult.Success : CommandResult.Fail("too-expensive");
        }

        /// <summary>Items 4 to 7 only, unless the cabin-equipment paste
        /// option is on, in which case all eight are pasted.</summary>
        static void ApplyPaste(World w, Player p, Plane pl)
        {
            // Starts at item 0 when the option is set and at item 4 otherwise.
            for (int i = w.Options.FixPasteCabinEquipment ? 0 : 4; i < 8; i++)
                pl.EquipmentTarget[i] = p.EquipmentClipboard[i];
        }

        protected override void Do(World w, Player p)
        {
            var pl = p.Planes.Find(PlaneId);
            if (!Paste)
            {   // The clipboard also carries the cabin-crew ratio.
                // A cloned copy, so later edits to the plane leave the clipboard unchanged.
                p.EquipmentClipboard = (int[])pl.EquipmentTarget.Clone();
                // Example: 6 maximum for 4 required attendants stores 1.5. With no required
                // attendants, 1 is stored.
                p.AttendantRatioClipboard = pl.Attendants > 0 ? (double)pl.MaxAttendants / pl.Attendants : 1;
            }
            else
                ApplyPaste(w, p, pl);
        }
    }

    /// <summary>Repair target for one plane (0 = all of them), 0..100 in
    /// steps of 5.</summary>
    public sealed class SetRepairTargetCommand : PlayerCommand
    {
        public int PlaneId;       // 0 = every plane
        public int Target;
        public SetRepairTargetCommand(int player, int planeId, int target) : base(player)
        { PlaneId = planeId; Target = target; }

        protected override CommandResult Check(World w, Player p)
        {
            // Only multiples of 5 from 0 to 100 are accepted; 37, for example, is rejected.
            if (Target < 0 || Target > 100 || (Target % 5) != 0) return CommandResult.Fail("bad-target");
            // PlaneId 0 skips the plane lookup because it addresses every plane.
            if (PlaneId != 0 && p.Planes.Find(PlaneId) == null) return CommandResult.Fail("no-plane");
            return CommandResult.Success;
        }

        protected override void Do(World w, Player p)
        {
            // Sets the target on every plane when PlaneId is 0, otherwise only on the matching
            // plane.
            foreach (var pl in p.Planes.Items)
                if (PlaneId == 0 || pl.Id == PlaneId) pl.TargetCondition = Target;
        }
    }
}
