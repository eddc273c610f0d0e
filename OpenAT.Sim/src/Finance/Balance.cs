/*
 * Keeps a player's running income and expense totals and defines the finance commands a player can
 * issue. BalanceSheet takes booking lines through Record, which sorts each amount into one field
 * by its reason id, and works out Income, Expense and Total from those fields on every read. Each
 * command derives from PlayerFinanceCommand. Validate checks the player slot and that the player
 * is still in, then calls the subclass Check, and Apply passes the same player to Run. The share
 * commands also publish a rival-move event after changing state.
 */
using System;
using System.Linq;
using OpenAT.Formats;
using OpenAT.Sim.Core;

namespace OpenAT.Sim.Finance
{
    // TBalanceCalc: long-term income/expense totals
    public sealed class BalanceSheet
    {
        /// <summary>
        /// Record only ever adds non-negative amounts, so expenses are stored as positive sums and
        /// only Total subtracts them.
        /// </summary>
        public long Tickets;
        public long Orders;
        public long Kerosene;
        public long LoanInterest;
        public long DepositInterest;
        public long GateRent;
        public long BranchRent;
        public long RouteRent;
        public long Penalties;
        public long Staff;
        public long Maintenance;
        public long DividendsPaid;
        public long DividendsReceived;

        /// <summary>
        /// Sets all thirteen totals to zero across the two chained assignments.
        /// </summary>
        public void Clear()
        {
            Tickets = Orders = Kerosene = LoanInterest = DepositInterest = GateRent = BranchRent = RouteRent = 0;
            Penalties = Staff = Maintenance = DividendsPaid = DividendsReceived = 0;
        }

        /// <summary>
        /// A shallow copy is enough because every field is a long.
        /// </summary>
        public BalanceSheet Clone() { return (BalanceSheet)MemberwiseClone(); }

        /// <summary>
        /// Income sums four fields and Expense nine, so DividendsReceived raises Total while
        /// DividendsPaid lowers it. For example, 1,000 in tickets against 300 in kerosene gives a
        /// Total of 700.
        /// </summary>
        public long Income { get { return DepositInterest + Tickets + Orders + DividendsReceived; } }
        public long Expense { get { return LoanInterest + Kerosene + Staff + Penalties + Maintenance + GateRent + BranchRent + RouteRent + DividendsPaid; } }
        public long Total { get { return Income - Expense; } }

        // TBalanceCalc.AddBalance: only the listed text ids are tallied
        public void Record(int reason, long amount)
        {
            // The sign is dropped and each amount is capped at int.MaxValue. Whether a line counts
            // as income or expense depends only on the reason.
            long a = Math.Min(amount < 0 ? -amount : amount, int.MaxValue);
            // A reason that is not listed matches no case, so the sheet stays unchanged. For
            // example, Record(2021, -5000) adds 5000 to Kerosene, and Record(2030, 3,000,000,000)
            // adds 2,147,483,647 to Tickets.
            switch (reason)
            {
                // Reasons 2000 and 2002 both add to LoanInterest.
                case 2000:
                case 2002: LoanInterest += a; break;
                case 2001: DepositInterest += a; break;
                case 2021: Kerosene += a; break;
                case 2030: Tickets += a; break;
                case 2050: GateRent += a; break;
                case 2051: BranchRent += a; break;
                case 2052: RouteRent += a; break;
                case 2060: Penalties += a; break;
                case 2061: Orders += a; break;
                case 2070: Staff += a; break;
                case 3110: Maintenance += a; break;
                case 3140: DividendsPaid += a; break;
                case 3141: DividendsReceived += a; break;
            }
        }
    }

    /// <summary>
    /// Each subclass supplies Check and Run. The player is looked up by PlayerIndex on every call,
    /// so a command keeps no player reference.
    /// </summary>
    public abstract class PlayerFinanceCommand : Core.ICommand<World>
    {
        public readonly int PlayerIndex;
        public readonly bool ByPhone;

        protected PlayerFinanceCommand(int player, bool byPhone = false)
        {
            PlayerIndex = player;
            ByPhone = byPhone;
        }

        /// <summary>
        /// The index range is tested before the array lookup, and IsOut before Check, so Check
        /// always gets an in-range player who is still in play.
        /// </summary>
        public CommandResult Validate(World w)
        {
            // Only four player slots exist.
            if (PlayerIndex < 0 || PlayerIndex >= 4) return CommandResult.Fail("bad-player");
            Player p = w.Players[PlayerIndex];
            if (p.IsOut) return CommandResult.Fail("player-out");
            return Check(w, p);
        }

        protected abstract CommandResult Check(World w, Player p);

        public void Apply(World w)
        {
            // Apply does not validate again, so callers must run Validate first.
            Run(w, w.Players[PlayerIndex]);
        }

        protected abstract void Run(World w, Player p);

        protected CommandResult NotByPhone()
        {
            return ByPhone ? CommandResult.Fail("by-phone") : CommandResult.Success;
        }
    }

    public sealed class TakeLoanCommand : PlayerFinanceCommand
    {
        public readonly long Amount;

        public TakeLoanCommand(int player, long amount, bool byPhone = false) : base(player, byPhone) { Amount = amount; }

        protected override CommandResult Check(World w, Player p)
        {
            // The checks run in a fixed order. With a limit of 5,000, an amount of 999 fails as
            // too-small, while 6,000 fails as over-limit before the minimum is ever tested.
            if (ByPhone) return CommandResult.Fail("by-phone");
            long limit = p.CreditLimit();
            if (limit <= 0) return CommandResult.Fail("no-credit");
            if (Amount > limit) return CommandResult.Fail("over-limit");
            if (Amount < 1000) return CommandResult.Fail("too-small");
            return CommandResult.Success;
        }

        protected override void Run(World w, Player p) { p.TakeLoan(Amount); }
    }

    public sealed class RepayLoanCommand : PlayerFinanceCommand
    {
        public readonly long Amount;

        public RepayLoanCommand(int player, long amount, bool byPhone = false) : base(player, byPhone) { Amount = amount; }

        protected override CommandResult Check(World w, Player p)
        {
            if (ByPhone) return CommandResult.Fail("by-phone");
            // When Credit is zero or less, the amount is never examined, so the reply is no-loan
            // rather than bad-amount.
            if (p.Credit <= 0) return CommandResult.Fail("no-loan");
            if (Amount <= 0 || Amount > p.MaxRepayment()) return CommandResult.Fail("bad-amount");
            return CommandResult.Success;
        }

        protected override void Run(World w, Player p) { p.RepayLoan(Amount); }
    }

    public sealed class SetDividendCommand : PlayerFinanceCommand
    {
        public readonly int Dividend;

        public SetDividendCommand(int player, int dividend, bool byPhone = false) : base(player, byPhone) { Dividend = dividend; }

        protected override CommandResult Check(World w, Player p)
        {
            if (ByPhone) return CommandResult.Fail("by-phone");
            // Both bounds are inclusive, so 0 and Player.MaxDividend are both accepted.
            return Dividend >= 0 && Dividend <= Player.MaxDividend ? CommandResult.Success : CommandResult.Fail("bad-dividend");
        }

        protected override void Run(World w, Player p) { p.Dividend = Dividend; }
    }

    public sealed class BuySharesCommand : PlayerFinanceCommand
    {
        public readonly int Target;
        public readonly long Count;

        public BuySharesCommand(int player, int target, long count, bool byPhone = false) : base(player, byPhone) { Target = target; Count = count; }

        protected override CommandResult Check(World w, Player p)
        {
            if (ByPhone) return CommandResult.Fail("by-phone");
            // The range test comes first, so w.Players is never indexed with a bad Target. A
            // target who is out fails with the same reason as a bad index.
            if (Target < 0 || Target >= 4 || w.Players[Target].IsOut) return CommandResult.Fail("target-out");
            Player t = w.Players[Target];
            // The count must be positive and no larger than the target's free float as reported by
            // World.FreeFloat.
            if (Count <= 0 || Count > w.FreeFloat(t)) return CommandResult.Fail("bad-amount");
            // The cast to long drops any fraction of the product. For example, with cash of
            // 200,000 and a cost of 1,300,000, cash would fall to -1,100,000, which is below
            // -1,000,000, so the purchase fails.
            long cost = (long)(Count * t.SharePrice);
            // Buying is refused if it would take cash below -1,000,000. A cost of zero always
            // passes.
            if (cost != 0 && p.Money - cost < -1000000) return CommandResult.Fail("debt-limit");
            return CommandResult.Success;
        }

        protected override void Run(World w, Player p)
        {
            p.BuyShares(w.Players[Target], Count);
            // The event is published only after the shares have moved, and Previous carries the
            // target company.
            w.Events.Publish(new Staff.RivalMove { Rival = p, Kind = Staff.RivalMoveKind.BoughtShares, Previous = w.Players[Target], Count = Count });
        }
    }

    public sealed class SellSharesCommand : PlayerFinanceCommand
    {
        public readonly int Target;
        public readonly long Count;

        public SellSharesCommand(int player, int target, long count, bool byPhone = false) : base(player, byPhone) { Target = target; Count = count; }

        protected override CommandResult Check(World w, Player p)
        {
            if (ByPhone) return CommandResult.Fail("by-phone");
            if (Target < 0 || Target >= 4 || w.Players[Target].IsOut) return CommandResult.Fail("target-out");
            // A player can sell only shares already held in the target, read from SharesOwned at
            // the target's index.
            if (Count <= 0 || Count > p.SharesOwned[Target]) return CommandResult.Fail("bad-amount");
            return CommandResult.Success;
        }

        protected override void Run(World w, Player p) { p.SellShares(w.Players[Target], Count); }
    }

    public sealed class IssueSharesCommand : PlayerFinanceCommand
    {
        public readonly int Percent;
        public readonly int Discount;

        public IssueSharesCommand(int player, int percent, int discount, bool byPhone = false) : base(player, byPhone)
        {
            Percent = percent;
            Discount = discount;
        }

        protected override CommandResult Check(World w, Player p)
        {
            if (ByPhone) return CommandResult.Fail("by-phone");
            // These thresholds are tested before the option values, so under 10,000 issuable
            // shares fails whatever Percent and Discount are.
            if (p.IssuableShares < 10000) return CommandResult.Fail("too-few-shares");
            if (p.SharePrice < 10.0) return CommandResult.Fail("price-too-low");
            if (Percent != 10 && Percent != 25 && Percent != 50 && Percent != 75 && Percent != 100)
                return CommandResult.Fail("bad-percent");
            // The discount is limited to 5, 3 or 1.
            if (Discount != 5 && Discount != 3 && Discount != 1) return CommandResult.Fail("bad-discount");
            return CommandResult.Success;
        }

        protected override void Run(World w, Player p)
        {
            // The percent is turned into a share count once, and that same count is passed to
            // IssueShares and to the event.
            long n = p.SharesForPercent(Percent);
            p.IssueShares(n, Discount);
            w.Events.Publish(new Staff.RivalMove { Rival = p, Kind = Staff.RivalMoveKind.IssuedShares, Count = n });
        }
    }
}
