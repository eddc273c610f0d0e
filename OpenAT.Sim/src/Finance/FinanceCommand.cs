/*
 * Player-issued finance commands. Each one pairs a Check, which returns a failure code or Success,
 * with a Run that changes player or world state. Validation covers ranges and ownership, plus a
 * shared debt floor: a purchase is refused if it would leave money below -1,000,000. Several
 * commands only record a choice on the player or the world, while buying kerosene or tanks and
 * running ads pass the work to Player and Advertising.
 */
using System.Collections.Generic;
using OpenAT.Sim.Core;

namespace OpenAT.Sim.Finance
{
    /// <summary>Request an offer to take over or merge another player's company.</summary>
    public sealed class RequestTakeoverCommand : PlayerFinanceCommand
    {
        public readonly int Target;
        public readonly TakeoverMode Mode;

        /// <summary>
        /// byPhone defaults to false, and Check refuses any request made by phone.
        /// </summary>
        public RequestTakeoverCommand(int player, int target, TakeoverMode mode, bool byPhone = false) : base(player, byPhone)
        {
            Target = target;
            Mode = mode;
        }

        protected override CommandResult Check(World w, Player p)
        {
            // Checks run in order and the first failure wins, so a computer player asking by phone
            // gets by-phone.
            if (ByPhone) return CommandResult.Fail("by-phone");
            if (p.IsComputer) return CommandResult.Fail("humans-only");
            if (Mode == TakeoverMode.None) return CommandResult.Fail("bad-mode");
            if (Target == p.Index) return CommandResult.Fail("self");
            // The target index must be 0 to 3, with the bound 4 written out here, and the target
            // must still be in the game.
            if (Target < 0 || Target >= 4 || w.Players[Target].IsOut) return CommandResult.Fail("target-out");
            Player tg = w.Players[Target];
            if (p.SharesOwned[Target] == 0) return CommandResult.Fail("no-shares");
            // The acquirer needs at least half of the target's issued shares: with 10000 issued,
            // 5000 pass and 4999 fail. The zero check above still matters when half rounds down to
            // 0.
            if (p.SharesOwned[Target] < tg.SharesIssued / 2) return CommandResult.Fail("below-half");
            // Blocked when the target holds 30% or more of the acquirer's own issued shares, for
            // example 3000 of 10000.
            if (tg.SharesOwned[p.Index] >= p.SharesIssued * 3 / 10) return CommandResult.Fail("target-holds-30");
            return CommandResult.Success;
        }

        protected override void Run(World w, Player p)
        {
            // Run only records a pending takeover on the world; no shares or money move here.
            w.PendingTakeover = Mode;
            w.TakeoverAcquirer = p.Index;
            w.TakeoverTarget = Target;
        }
    }

    /// <summary>Collect the hidden extra money found in the bank's storage bin.</summary>
    public sealed class CollectBankBinMoneyCommand : PlayerFinanceCommand
    {
        public const long Amount = 100000L;

        public CollectBankBinMoneyCommand(int player) : base(player) { }

        protected override CommandResult Check(World w, Player p)
        {
            if (!w.MoneyInBankBin) return CommandResult.Fail("no-money");
            return CommandResult.Success;
        }

        protected override void Run(World w, Player p)
        {
            // The flag is cleared before the money is booked, so the money can be taken only once
            // per flag. Afterwards Check fails with no-money.
            w.MoneyInBankBin = false;
            p.Book(Amount, 2006);
        }
    }

    public sealed class EnterBankCommand : PlayerFinanceCommand
    {
        public EnterBankCommand(int player) : base(player) { }
        protected override CommandResult Check(World w, Player p) => CommandResult.Success;
        /// <summary>
        /// Check always succeeds, so every run applies the advisor perk.
        /// </summary>
        protected override void Run(World w, Player p) => p.ApplyFinanceAdvisorPerk();
    }

    /// <summary>Buy kerosene into the tank.</summary>
    public sealed class BuyKeroseneCommand : PlayerFinanceCommand
    {
        public readonly KeroseneKind Kind;
        public readonly int Barrels;
        public BuyKeroseneCommand(int player, KeroseneKind kind, int barrels) : base(player) { Kind = kind; Barrels = barrels; }

        protected override CommandResult Check(World w, Player p)
        {
            // Barrels must fit the free space, which is capacity minus contents. A purchase of 0
            // barrels is allowed.
            if (Barrels < 0 || Barrels > p.Tank - p.TankContents) return CommandResult.Fail("bad-amount");
            long cost = Player.TankPurchaseCost(Player.PricePerBarrel(w.Kerosene, Kind), Barrels);
            // A zero cost skips the debt test. Otherwise money after the cost must stay at or
            // above -1,000,000: 200000 cash with a 1,500,000 cost gives -1,300,000 and fails.
            if (cost != 0 && p.Money - cost < -1000000L) return CommandResult.Fail("debt-limit");
            return CommandResult.Success;
        }

        protected override void Run(World w, Player p) => p.BuyKerosene(Kind, Barrels);
    }

    public sealed class ChooseKeroseneCommand : PlayerFinanceCommand
    {
        public readonly KeroseneKind Kind;
        public ChooseKeroseneCommand(int player, KeroseneKind kind) : base(player) { Kind = kind; }
        protected override CommandResult Check(World w, Player p)
        {
            // The kind is range-checked as an integer from 0 to 2, because an enum variable can
            // hold any integer.
            if ((int)Kind < 0 || (int)Kind > 2) return CommandResult.Fail("bad-kind");
            return CommandResult.Success;
        }
        protected override void Run(World w, Player p) => p.ChooseKerosene(Kind);
    }

    public sealed class BuyTankCommand : PlayerFinanceCommand
    {
        public readonly int Model;
        public readonly int Multiplier;
        public BuyTankCommand(int player, int model, int multiplier) : base(player) { Model = model; Multiplier = multiplier; }
        protected override CommandResult Check(World w, Player p)
        {
            if (Model < 0 || Model > 3) return CommandResult.Fail("bad-model");
            // Only the multipliers 1, 2, 3, 5 and 10 are accepted.
            if (Multiplier != 1 && Multiplier != 2 && Multiplier != 3 && Multiplier != 5 && Multiplier != 10) return CommandResult.Fail("bad-multiplier");
            // Model is checked first because it indexes TankPricePerUnit. The unit price is
            // widened to long before multiplying.
            if (p.Money - (long)Player.TankPricePerUnit[Model] * Multiplier < -1000000L) return CommandResult.Fail("debt-limit");
            return CommandResult.Success;
        }
        protected override void Run(World w, Player p) => p.BuyTank(Model, Multiplier);
    }

    public sealed class SetTankOpenCommand : PlayerFinanceCommand
    {
        public readonly bool Open;
        public SetTankOpenCommand(int player, bool open) : base(player) { Open = open; }
        protected override CommandResult Check(World w, Player p) => CommandResult.Success;
        /// <summary>
        /// Not validated; the value is stored as given.
        /// </summary>
        protected override void Run(World w, Player p) => p.TankOpen = Open;
    }

    public sealed class AdCampaignCommand : PlayerFinanceCommand
    {
        public readonly AdType Type;
        public readonly int Tier;
        public readonly int RouteId;
        public AdCampaignCommand(int player, AdType type, int tier, int routeId = 0) : base(player) { Type = type; Tier = tier; RouteId = routeId; }
        protected override CommandResult Check(World w, Player p)
        {
            // Tier must be 0 to 5.
            if (Tier < 0 || Tier > 5) return CommandResult.Fail("bad-tier");
            // Route ads need the route to be among the rented ones. The ids are copied into a list
            // so Contains can be used.
            if (Type == AdType.Route && !new List<int>(w.OperationsBridge.RentedRouteIds(w, p)).Contains(RouteId)) return CommandResult.Fail("route-not-rented");
            if (p.Money - Advertising.PriceOf(Type, Tier) < -1000000L) return CommandResult.Fail("debt-limit");
            return CommandResult.Success;
        }
        protected override void Run(World w, Player p) => Advertising.Run(w, p, Type, Tier, RouteId);
    }

    public sealed class SetMechModeCommand : PlayerFinanceCommand
    {
        public readonly int Level;
        public SetMechModeCommand(int player, int level) : base(player) { Level = level; }
        protected override CommandResult Check(World w, Player p)
        {
            if (Level < 0 || Level > 3) return CommandResult.Fail("bad-level");
            // Level 0 is accepted only when MechTrust is 2; levels 1 to 3 always pass.
            if (Level == 0 && p.MechTrust != 2) return CommandResult.Fail("not-offered");
            return CommandResult.Success;
        }
        protected override void Run(World w, Player p) => p.MechMode = Level;
    }

    public sealed class SetSecurityFlagsCommand : PlayerFinanceCommand
    {
        public readonly int Flags;
        public SetSecurityFlagsCommand(int player, int flags) : base(player) { Flags = flags; }
        protected override CommandResult Check(World w, Player p) => CommandResult.Success;
        /// <summary>
        /// Not validated: any flag combination is stored as given.
        /// </summary>
        protected override void Run(World w, Player p) => p.SecurityFlags = Flags;
    }
}
