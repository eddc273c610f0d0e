/*
 * Default finance rules and new-game setup. The rule classes implement the credit limit, overnight
 * interest, share price, kerosene price and company value, and several of them change behaviour on
 * World options. The daily systems fetch some of them through w.Rules. FinanceSetup resets each
 * player's money, shares, tank, strike and counter state, and sets the world's bank-bin flag,
 * letter random stream and newspapers. StartingCrewSetup, with a later Order, hires reserve
 * workers for human players to match what their planes need, then maps crews for all players.
 */
using System;
using System.Collections.Generic;
using OpenAT.Sim.Core;
using OpenAT.Sim.Data;
using OpenAT.Sim.Fleet;
using OpenAT.Sim.Modding;
using OpenAT.Sim.Staff;
using OpenAT.Sim.Stats;

namespace OpenAT.Sim.Finance
{
    /// <summary>Overdraft headroom.</summary>
    public sealed class CreditLimitRule : ICreditLimitRule
    {
        /// <summary>
        /// Reads the option from the world and passes it to the static form, which takes the flag
        /// directly.
        /// </summary>
        public long CreditLimit(World w, Player p) => Original(p, w.Options.FixCreditLimit);

        public static long Original(Player p, bool fix)
        {
            // The base limit is half the net balance minus the credit already taken: money
            // 1,000,000 and credit 100,000 give 450,000 - 100,000 = 350,000.
            long limit = (p.Money - p.Credit) / 2 - p.Credit;
            if (p.Credit < 200000L)
                limit = Math.Max(limit, 200000L - (fix ? p.Credit : limit));
            // The result is clamped to the range 0 to int.MaxValue.
            return Math.Min(int.MaxValue, Math.Max(0, limit));
        }
    }

    /// <summary>Overnight interest and loan-rate charges.</summary>
    public sealed class InterestRule : IInterestRule
    {
        public void BookOvernightInterest(World w, Player p)
        {
            PlayerStatistics stats = p.Statistics;

            if (p.Money > 0)
            {
                // A positive balance earns the yearly savings rate split per day: 3,650,000 at 5%
                // books 500.
                long i = p.Money * p.SavingsRate / 100 / 365;
                p.Book(i, 2001);
                stats.Add(33, i);
            }

            // This reads Money after the booking above; that amount is never negative, so it
            // cannot turn a positive balance negative.
            if (p.Money < 0)
            {
                // The original applies the savings rate to an overnight
                // overdraft; the fix.overdraft-interest option applies the
                // loan rate.
                int rate = w.Options.FixOverdraftInterest ? p.LoanRate : p.SavingsRate;
                // Money is negative here, so i is negative and the booking is a charge.
                long i = p.Money * rate / 100 / 365;
                p.Book(i, 2002);
                stats.Add(38, i);
            }

            // This reads Money after both blocks above have booked. Overdraft and loan charges
            // both go into statistic 38.
            if (p.Credit > 0)
            {
                // The original charges the loan rate on the cash balance;
                // fix.loan-interest charges it on the credit taken instead.
                long i = w.Options.FixLoanInterest ? -p.Credit * p.LoanRate / 100 / 365 : -p.Money * p.LoanRate / 100 / 365;
                p.Book(i, 2000);
                stats.Add(38, i);
            }
        }
    }

    /// <summary>Share-price dynamics.</summary>
    public sealed class SharePriceRule : ISharePriceRule
    {
        public void Hourly(World w, Player p, int noise)
        {
            // A trusted dividend above the real one is pulled halfway down each hour, so 20
            // against 10 becomes 15.
            if (p.TrustedDividend > p.Dividend) p.TrustedDividend = (p.TrustedDividend + p.Dividend) / 2;

            int d = w.Clock.Date;
            int h = w.Clock.Hour;
            int i = p.Index;

            double price = p.SharePrice;
            // The price drifts one-thirtieth toward ten times the trusted dividend: 300 with trust
            // 10 gives (8700 + 100) / 30 ≈ 293.3.
            price = ((price * 29) + (10 * p.TrustedDividend)) / 30;
            // Two slow sine waves over total hours add at most 1/180 and 1/150 of the price. The
            // second wave's period depends on the player index, so companies move out of step.
            price += Math.Sin((((d * 24) + h) / 50.0)) * price / 180;
            price += Math.Sin((((d * 24) + 100 + h) / (i + 30.0))) * price / 150;

            // The noise supplied by the caller moves the price by at most 1/50 of itself.
            price += Math.Sin(noise) * price / 50.0;

            // NaN / +Inf force 0.
            // `!(x >= 0)` is true for NaN too, without comparing against NaN.
            if (!(price >= 0) || double.IsInfinity(price)) price = 0;

            p.SharePrice = price;
        }

        public void OvernightPenalty(World w, Player p)
        {
            // Compares slots 1 and 2 of the company-value series. The cuts stack, so a drop of
            // more than 5,000,000 multiplies the price by 0.97 × 0.97 × 0.95 ≈ 0.894.
            StatSeries s = p.Statistics[StatId.CompanyValue];
            long todaysProfit = s[1];
            long overnightProfit = s[2];

            if (todaysProfit < overnightProfit) p.SharePrice *= 97.0 / 100;
            if (todaysProfit < overnightProfit - 1000000) p.SharePrice *= 97.0 / 100;
            if (todaysProfit < overnightProfit - 5000000) p.SharePrice *= 95.0 / 100;
        }

        public void UpdateTrust(World w, Player p)
        {
            // Reads today's running total; when called from DividendSystem, that total already
            // includes the dividends booked there.
            long dayProfit = p.Today.Total;

            // After a profit day, trust rises by one only on odd dates, and only while it is below
            // the dividend.
            bool odd = (w.Clock.Date & 1) != 0;
            if (dayProfit > 0 && odd && p.TrustedDividend < p.Dividend) p.TrustedDividend++;
            // After a loss, trust below half the dividend still rises on odd dates; otherwise it
            // drops by one. With dividend 10 on an odd date, trust 4 becomes 5 and trust 6 becomes
            // 5.
            if (dayProfit < 0 && p.TrustedDividend < p.Dividend / 2)
            {
                if (odd) p.TrustedDividend++;
            }
            else if (dayProfit < 0) p.TrustedDividend--;
        }
    }

    /// <summary>Kerosene price dynamics.</summary>
    public sealed class KerosenePriceRule : IKerosenePriceRule
    {
        public const int Min = 300;
        public const int Max = 700;

        static int Clamp(int v, int min, int max) => v < min ? min : v > max ? max : v;

        static int Noise(TeakRand r)
        {
            // A small roll plus a larger extra that counts only when the kick draw is below 3. The
            // draw order is fixed, so reordering these calls changes every later value from the
            // same generator.
            int roll = r.Rand(21) - 10;
            int kick = r.Rand(20) < 3 ? 1 : 0;
            int extra = r.Rand(41) - 20;
            return roll + (kick * extra);
        }

        /// <summary>Per-game oil-crisis switch.</summary>
        public static bool Crisis(int difficulty, int date)
        {
            // Difficulty 49 is always in crisis; difficulty 50 only on dates 3–10 and 35–55.
            return difficulty == 49 || (difficulty == 50 && (date >= 3 && date <= 10 || date >= 35 && date <= 55));
        }

        public int NextPrice(World w, int price)
        {
            // Tunables may override the bounds; when Tunables is null the constants 300 and 700
            // apply.
            int min = w.Tunables?.Int("kerosene.min", Min) ?? Min;
            int max = w.Tunables?.Int("kerosene.max", Max) ?? Max;

            int date = w.Clock.Date;

            // A new generator is seeded with the date for each call, so the same date produces the
            // same draws.
            var r = new TeakRand(date);
            int n = Noise(r);
            int tableBonus = r.Rand(6);
            price += n
                   + (int)(Math.Sin((date + tableBonus) / 3.0) * 20)
                   + (int)(Math.Sin(date * 1.7) * 20);

            if (Crisis(w.Difficulty, date))
            {
                int[] past = w.KerosenePast;

                // In a crisis, a draw above 2 raises the price by a quarter, so 400 becomes 500.
                // Otherwise, if stored prices 6 to 8 are all above 550, the price is halved.
                if (r.Rand(20) > 2) price += price / 4;
                else if (past[8] > 550 && past[7] > 550 && past[6] > 550) price -= price / 2;

                // Clamped before the twenty extra noise rolls, then clamped again on return.
                price = Clamp(price, min, max);

                for (int i = 0; i < 20; i++) price += Noise(r);
            }

            return Clamp(price, min, max);
        }
    }

    /// <summary>Company valuation.</summary>
    public sealed class CompanyValueRule : ICompanyValueRule
    {
        public long CompanyValue(World w, Player p)
        {
            long value = 0;
            var ops = w.OperationsBridge;

            // The value sums the fleet, the market value of every share holding at each issuer's
            // current price, and money net of credit. For example, 5000 shares at 12.5 add 62,500,
            // truncated to whole units.
            foreach (PlaneSnapshot pl in ops.Planes(w, p)) value += pl.Value;

            for (int i = 0; i < Player.Count; i++)
                if (p.SharesOwned[i] != 0) value += (long)(p.SharesOwned[i] * w.Players[i].SharePrice);

            value += p.Money - p.Credit;
            return value;
        }
    }

    /// <summary>Starting money, loans, shares, kerosene, workers and opening headlines.</summary>
    public sealed class FinanceSetup : ISetupStep
    {
        public const int StepOrder = 800;

        public string Name => "finance.setup";
        public int Order => StepOrder;

        struct Setup { public int moneyPct; }

        /// <summary>
        /// A percentage of 100 returns the amount untouched and 50 halves it; the multiplication
        /// happens in long before the division.
        /// </summary>
        static long Start(long m, ref Setup s) => s.moneyPct == 100 ? m : m * s.moneyPct / 100;

        public void Apply(World w, NewGameSettings s)
        {
            int diff = w.Difficulty;
            Mission.StartValues vals = Mission.Start(diff);
            // Marks the game kinds for which a negative computer bonus is kept as it is below.
            bool loadGame = Mission.IsAtfs(diff);

            w.InitKerosene();
            w.Workers.Init(FinanceData.Workers(w.Data));
            // The pool is generated right after Init, before the three advisors are ensured.
            w.Workers.NewDay(w); // (re)generate today's agent pool
            w.Workers.EnsureAdvisor(w, (int)AdvisorType.Personnel);
            w.Workers.EnsureAdvisor(w, (int)AdvisorType.Order);
            w.Workers.EnsureAdvisor(w, (int)AdvisorType.PlaneAnalyst);

            var tune = w.Tunables ?? Tunables.CreateDefault();
            var setup = new Setup { moneyPct = tune.Int("finance.startMoneyPercent") };

            var pl = w.Players;
            for (int i = 0; i < pl.Length; i++)
            {
                Player p = pl[i];
                p.Money = Start(vals.HumanMoney, ref setup);
                p.Credit = vals.Credit;
                // Computer players receive the gap between computer and human start money as a
                // bonus; humans get 0.
                long bonus = p.IsComputer ? Start(vals.ComputerMoney, ref setup) - Start(vals.HumanMoney, ref setup) : 0;
                // A negative AI bonus has its sign flipped, or is clamped to
                // zero under FixComputerBonusAbs.
                if (!loadGame && bonus < 0) bonus = w.Options.FixComputerBonusAbs ? 0 : -bonus;
                // Outside the loadGame kinds, the bonus stored here is never negative.
                p.Bonus = bonus;
                p.LoanRate = vals.LoanRate + tune.Int("finance.loanRateDelta");
                p.SavingsRate = vals.SavingsRate + tune.Int("finance.savingsRateDelta");

                Array.Clear(p.MoneyPast, 0, p.MoneyPast.Length);

                p.Statement.Clear();
                p.HistoricMoney = p.Money;
                p.Today.Clear();
                p.Yesterday.Clear();
                p.Profit = 0;
                // Difficulty 16 starts every company with an image of 300.
                p.Image = diff == 16 ? 300 : 0;

                p.SharesIssued = 10000;
                p.MaxShares = 20000;
                p.Dividend = 10;
                p.TrustedDividend = 10;

                for (int d = 0; d < 10; d++) p.SharePrices[d] = tune.Int("shares.startPrice");

                for (int j = 0; j < Player.Count; j++)
                {
                    p.SharesOwned[j] = 0;
                    p.ShareCostBasis[j] = 0;
                }

                // The issuer starts with 8000 of its 10000 issued shares. The cost basis is taken
                // at the current share price.
                p.SharesOwned[p.Index] = p.SharesIssued * 8 / 10;   // each company holds most of its own shares
                p.ShareCostBasis[p.Index] = (long)(p.SharePrice * p.SharesOwned[p.Index]);

                p.KeroseneKind = KeroseneKind.Normal;
                p.Tank = tune.Int("fuel.tankStartCapacity");
                p.TankContents = 0;
                p.TankPrice = 0;
                p.TankOpen = false;
                p.BadKerosene = 0;

                // On difficulties 49 and 50, computer players start with a 5000 tank that is
                // already open.
                if (p.IsComputer && (diff == 49 || diff == 50))   // oil crisis missions
                {
                    p.Tank = 5000;
                    p.TankOpen = true;
                }

                p.MechMode = 2;
                p.MechTrust = 0;
                p.SecurityFlags = 0;
                p.ImageGotWorse = false;

                p.StrikeHours = 0;
                p.StrikeNotified = false;
                p.StrikeEndCountdown = 0;
                p.StrikeEndType = 0;
                p.StrikePlanned = false;
                // Strike state is cleared, but DaysWithoutStrike starts at 20 rather than 0.
                p.DaysWithoutStrike = 20;

                p.Counters.Clear();
                p.Statistics.Clear();
            }

            // Whether extra money waits in the bank's storage bin, seeded
            // from the start time.
            w.MoneyInBankBin = new TeakRand((int)w.Clock.StartTime).Rand(100) > 75;

            w.PendingTakeover = TakeoverMode.None;
            // -1 means there is no takeover party.
            w.TakeoverAcquirer = w.TakeoverTarget = -1;
            w.GameEnded = false;

            // Seeding from the settings seed makes letter draws repeat for the same seed.
            w.FlavourRandom.SetSeed(s.Seed);

            Newspapers np = w.Newspapers;
            // Unlike the daily newspaper system, setup builds the comparison headlines here and
            // does not sort by priority.
            np.Init();
            np.Reload(w, FinanceData.Headlines(w.Data));
            np.Interpolate(w);
            np.Comparison(w);
        }
    }

    /// <summary>Starting crew for human companies.</summary>
    public sealed class StartingCrewSetup : ISetupStep
    {
        public const int StepOrder = 850;
        public string Name => "finance.starting-crew";
        public int Order => StepOrder;

        public void Apply(World w, NewGameSettings s)
        {
            List<Worker> pool = w.Workers.Workers;

            foreach (Player p in w.Players)
            {
                // Computer players, and every player when the pool is empty, are skipped. Each
                // human player gets a generator seeded from the start time plus its index.
                if (p.IsComputer || pool.Count == 0) continue;
                var r = new TeakRand((int)(w.Clock.StartTime + p.Index));
                long pilots = 0;
                long attendants = 0;
                // The crew needed is summed over all of the player's planes.
                foreach (PlaneSnapshot plane in w.OperationsBridge.Planes(w, p))
                {
                    pilots += plane.RequiredPilots;
                    attendants += plane.RequiredAttendants;
                }
                Hire(pool, r, p, WorkerType.Pilot, pilots);
                Hire(pool, r, p, WorkerType.Attendant, attendants);
            }

            ICrewMapping map = w.Rules.Get<ICrewMapping>();
            foreach (Player p in w.Players)
            {
                // Mapping runs for every player, computers included. It uses a registered
                // ICrewMapping when one exists and MapWorkers(false) otherwise.
                if (map != null) map.MapCrew(w, p);
                else p.MapWorkers(false);
            }
        }

        static void Hire(List<Worker> pool, TeakRand r, Player p, int type, long count)
        {
            // Each wanted worker is a random pick from the whole pool, retried up to a million
            // times until the pick is a reserve worker of the right type.
            for (long i = 0; i < count; i++)
            {
                Worker w = null;
                for (int retry = 0; retry < 1000000; retry++)
                {
                    Worker c = pool[r.Rand(pool.Count)];
                    if (c.Employer != WorkerType.Reserve || c.Type != type) continue;
                    w = c;
                    break;
                }
                // If no match turns up, hiring for this type stops and the rest of the count stays
                // unfilled.
                if (w == null) return;
                w.Employer = p.Index;
                // PlaneId -1 means no plane yet; the crew mapping in Apply runs after all hiring.
                w.PlaneId = -1;
            }
        }
    }
}
