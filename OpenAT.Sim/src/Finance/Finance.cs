/*
 * Runs the finance side of each simulated day. It defines three event types for strikes and
 * personal letters, a factory that yields the daily systems, and the small systems themselves.
 * Each system has a name and an Order number, and reacts either once per player (OnPlayerNewDay)
 * or once per world (OnNewDay), mostly by handing the work to Player, World and registered rules.
 * The yield order in Create does not follow the Order values: kerosene (1700) is yielded after
 * wealth tax (2300), and wealth tax and newspapers share 2300. Some systems depend on state that
 * others touch: DailyResetSystem clears MaintenanceBookedToday, which MaintenanceSystem checks,
 * and BalanceSheetRolloverSystem empties Today, whose total the dividend trust update reads.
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
    /// <summary>An industrial strike begins today, lasting a whole number of hours.</summary>
    public sealed class StrikeStarted : ISimEvent
    {
        public readonly Player Player;
        public readonly int Hours;
        public StrikeStarted(Player p, int hours) { Player = p; Hours = hours; }
    }

    /// <summary>The player's own strike ends.</summary>
    public sealed class StrikeEnded : ISimEvent
    {
        public readonly Player Player;
        public readonly int EndType;
        public StrikeEnded(Player p, int endType) { Player = p; EndType = endType; }
    }

    /// <summary>A personal letter turned up in a player's post.</summary>
    public sealed class FlavourLetter : ISimEvent
    {
        public readonly Player Player;
        public readonly int Index;
        /// <summary>
        /// Index comes from the FlavourLetterSystem draw, which is at most 16 there. TextBase adds
        /// ten per index, so index 3 maps to 2030.
        /// </summary>
        public FlavourLetter(Player p, int c) { Player = p; Index = c; }
        /// <summary>The text resource base for this letter.</summary>
        public int TextBase => 2000 + 10 * Index;
    }

    /// <summary>
    /// Every yield return builds a new object, so each enumeration of Create hands out fresh system
    /// instances.
    /// </summary>
    public static class FinanceSystems
    {
        public static IEnumerable<ISimSystem> Create()
        {
            yield return new DailyResetSystem();
            yield return new AiImageBonusSystem();
            yield return new AiBonusSystem();
            yield return new StatisticsRollSystem();
            yield return new MoneyAndShareHistorySystem();
            yield return new InterestAndSecuritySystem();
            yield return new RentSystem();
            yield return new SalarySystem();
            yield return new DividendSystem();
            yield return new FlavourLetterSystem();
            yield return new MaintenanceSystem();
            yield return new WealthTaxSystem();
            yield return new KerosenePriceSystem();
            yield return new ComparisonHeadlineSystem();
            yield return new NewspaperSystem();
            yield return new LabourMarketSystem();
            yield return new BalanceSheetRolloverSystem();
            yield return new StrikeCountdownSystem();
            yield return new StrikeHourSystem();
            yield return new SharePriceSystem();
            yield return new EveningStatisticsSystem();
            yield return new Missions.MorningReviewSystem();
        }
    }

    /// <summary>Daily strike, sabotage and maintenance counters.</summary>
    public sealed class DailyResetSystem : SimSystem
    {
        public override string Name => "finance.daily-reset";
        public override int Order => 300;

        /// <summary>
        /// Both day counters rise by one for every player. The maintenance flag is cleared so that
        /// MaintenanceSystem can book the bill again for the new day.
        /// </summary>
        public override void OnPlayerNewDay(World w, Player p)
        {
            p.DaysWithoutStrike++;
            p.Counters.DaysWithoutSabotage++;
            p.MaintenanceBookedToday = false;
        }
    }

    /// <summary>The computer companies' daily image wobble.</summary>
    public sealed class AiImageBonusSystem : SimSystem
    {
        public override string Name => "finance.ai-image-bonus";
        public override int Order => 400;

        public override void OnPlayerNewDay(World w, Player p)
        {
            // Applies only to computer players on levels where ImageBonus allows it. The change is
            // the date modulo 3, so date 7 adds 1 and any multiple of 3 adds nothing.
            if (p.IsComputer && Missions.MissionTargets.ImageBonus(w.Difficulty)) p.ChangeImage(w.Clock.Date % 3);
        }
    }

    /// <summary>Finance bonus paid to computer companies on harder levels.</summary>
    public sealed class AiBonusSystem : SimSystem
    {
        public override string Name => "finance.ai-bonus";
        public override int Order => 500;

        public override void OnPlayerNewDay(World w, Player p)
        {
            // A bonus is set at most once: once it is nonzero the method returns early. A day that
            // earns nothing leaves it at 0, so it is evaluated again the next day.
            if (!p.IsComputer || p.Bonus != 0) return;
            Missions.IMissionRule r = w.Rules.Get<Missions.IMissionRule>();
            // sense flips the comparisons on levels where a lower rating wins. Negating the rival
            // rating lets a single > test serve both directions.
            long sense = Missions.MissionTargets.LowerIsBetter(w.Difficulty) ? -1 : 1;
            long player = r.Rating(w, w.Players[w.LocalPlayer], false);
            long rival = r.Rating(w, p, false) * sense;
            // Adds up to three 100000 steps, one for each threshold the rival falls behind.
            // Higher-is-better example: player 900 and rival 500 pass 900 > 500 and 600 > 500 but
            // fail 450 > 500, giving 200000 before the multiplier.
            if (player * sense > rival) p.Bonus += 100000;
            // With sense -1 these tests become: the rival rating is above 1.5 times the player's
            // rating, then above 2 times it.
            if ((sense > 0 ? player * 2 / 3 : -player * 3 / 2) > rival) p.Bonus += 100000;
            if ((sense > 0 ? player / 2 : -player * 2) > rival) p.Bonus += 100000;
            // The multiplier scales the summed steps, so a bonus of 0 stays 0.
            p.Bonus *= Missions.MissionTargets.BonusMultiplier(w.Difficulty);
        }
    }

    /// <summary>Rolls each statistics period.</summary>
    public sealed class StatisticsRollSystem : SimSystem
    {
        public override string Name => "finance.statistics-roll";
        public override int Order => 800;

        public override void OnPlayerNewDay(World w, Player p)
        {
            p.Statistics.Roll(w.Clock.Date, w.Options.FixStatisticsDayShift);
        }
    }

    /// <summary>Money history, share history and share capital.</summary>
    public sealed class MoneyAndShareHistorySystem : SimSystem
    {
        public override string Name => "finance.money-share-history";
        public override int Order => 1200;

        public override void OnPlayerNewDay(World w, Player p)
        {
            // Shifts the money history one slot toward index 0 and drops the oldest value, so the
            // last slot always holds the money at this point of the day.
            Array.Copy(p.MoneyPast, 1, p.MoneyPast, 0, p.MoneyPast.Length - 1);
            p.MoneyPast[p.MoneyPast.Length - 1] = p.Money;
            // Share prices run the other way: index 0 is the newest, every slot moves up by one,
            // and slot 9 is lost. Slot 0 keeps its old value until it is next written.
            for (int i = 9; i >= 1; i--) p.SharePrices[i] = p.SharePrices[i - 1];
            w.Rules.Get<ISharePriceRule>().OvernightPenalty(w, p);
            // The share ceiling grows 5% a day in integer steps, so 20000 becomes 21000. It stops
            // at 250,000,000.
            p.MaxShares = Math.Min(p.MaxShares * 105 / 100, 250000000L);
        }
    }

    /// <summary>Overnight interest and security costs.</summary>
    public sealed class InterestAndSecuritySystem : SimSystem
    {
        public override string Name => "finance.interest-security";
        public override int Order => 1400;

        public override void OnPlayerNewDay(World w, Player p)
        {
            // Interest is booked before security costs within this call, so it is computed on the
            // balance before those costs come off.
            w.Rules.Get<IInterestRule>().BookOvernightInterest(w, p);
            p.BookSecurityCosts();
        }
    }

    /// <summary>Daily rent.</summary>
    public sealed class RentSystem : SimSystem
    {
        public override string Name => "finance.rents";
        public override int Order => 1500;

        public override void OnPlayerNewDay(World w, Player p) { p.BookRents(); }
    }

    /// <summary>Daily salary payment.</summary>
    public sealed class SalarySystem : SimSystem
    {
        public override string Name => "finance.salaries";
        public override int Order => 1600;

        public override void OnPlayerNewDay(World w, Player p) { p.BookSalaries(); }
    }

    /// <summary>Daily dividend and trust drift.</summary>
    public sealed class DividendSystem : SimSystem
    {
        public override string Name => "finance.dividends";
        public override int Order => 1900;

        public override void OnPlayerNewDay(World w, Player p)
        {
            // Dividends are booked first, so p.Today.Total, which UpdateTrust reads, already
            // includes them.
            p.BookDividends();
            w.Rules.Get<ISharePriceRule>().UpdateTrust(w, p);
        }
    }

    /// <summary>Random personal letters.</summary>
    public sealed class FlavourLetterSystem : SimSystem
    {
        public override string Name => "finance.flavour-letters";
        public override int Order => 2000;

        public override void OnPlayerNewDay(World w, Player p)
        {
            // Draws repeat while the roll is at most 16, with a cap of 1000 draws. The draw
            // happens for every player, so the random stream advances the same way whether or not
            // a letter is sent.
            for (int times = 0; times < 1000; times++)
            {
                int c = w.FlavourRandom.Rand() % 80;
                if (c > 16) break;
                // Only human players who are not marked out receive letters; several letters can
                // arrive in one day.
                if (p.Owner == Participant.Human && !p.IsOut)
                    w.Events.Publish(new FlavourLetter(p, c));
            }
        }
    }

    /// <summary>Premises maintenance bill.</summary>
    public sealed class MaintenanceSystem : SimSystem
    {
        public override string Name => "finance.maintenance";
        public override int Order => 2150;

        public override void OnPlayerNewDay(World w, Player p)
        {
            int d = w.Clock.Date;

            // Difficulty 50 has scripted shocks on fixed dates: a share shock on date 18, an image
            // loss on 55, and a worker-happiness drop for human players on 20 and 45.
            if (w.Difficulty == 50)
            {
                if (d == 18) p.ShockSharePrice(0.2);
                if (d == 55) p.ChangeImage(-200);
                if (!p.IsComputer && (d == 20 || d == 45)) w.Workers.AddHappiness(p.Index, -45);
            }

            // Skipped when maintenance was already booked today. The number of planes from the
            // operations bridge sizes the bill.
            if (!p.MaintenanceBookedToday)
                p.BookMaintenance(0, w.OperationsBridge.Planes(w, p).Count);
        }
    }

    /// <summary>Daily wealth tax.</summary>
    public sealed class WealthTaxSystem : SimSystem
    {
        public override string Name => "finance.wealth-tax";
        public override int Order => 2300;

        public override void OnPlayerNewDay(World w, Player p)
        {
            long tax = p.WealthTax();
            // Tax is booked as a negative amount under code 3600. A zero tax books nothing.
            if (tax != 0) p.Book(-tax, 3600);
        }
    }

    /// <summary>Daily kerosene price update.</summary>
    public sealed class KerosenePriceSystem : SimSystem
    {
        public override string Name => "finance.kerosene-price";
        public override int Order => 1700;

        public override void OnNewDay(World w) { w.UpdateKerosenePrice(); }
    }

    /// <summary>Daily comparison headlines between companies.</summary>
    public sealed class ComparisonHeadlineSystem : SimSystem
    {
        public override string Name => "finance.comparison-headlines";
        public override int Order => 2100;
        public override void OnNewDay(World w) => w.Newspapers.Comparison(w);
    }

    /// <summary>Daily newspaper delivery.</summary>
    public sealed class NewspaperSystem : SimSystem
    {
        public override string Name => "finance.newspapers";
        public override int Order => 2300;

        public override void OnNewDay(World w)
        {
            Newspapers np = w.Newspapers;
            // Headlines are reloaded from data, then Interpolate and SortByPriority run in that
            // order before subscribers learn whether the day's paper is interesting.
            np.Reload(w, FinanceData.Headlines(w.Data));
            np.Interpolate(w);
            np.SortByPriority();
            w.Events.Publish(new NewspapersUpdated(np.IsInteresting));
        }
    }

    /// <summary>Daily labour-market update.</summary>
    public sealed class LabourMarketSystem : SimSystem
    {
        public override string Name => "finance.labour-market";
        public override int Order => 2700;

        public override void OnNewDay(World w) { w.Workers.NewDay(w); }
    }

    /// <summary>Today's balance becomes yesterday's in the statement.</summary>
    public sealed class BalanceSheetRolloverSystem : SimSystem
    {
        public override string Name => "finance.balance-rollover";
        public override int Order => 3000;

        public override void OnNewDay(World w)
        {
            foreach (Player p in w.Players)
            {
                // A separator line marks the day break in every player's statement, including
                // computer players and players marked out.
                p.AddStatementLine(new StatementLine {Separator = true});
                // Clone comes before Clear: assigning Today directly would make Yesterday the same
                // object, and clearing it would wipe both.
                p.Yesterday = p.Today.Clone();
                p.Today.Clear();
            }
        }
    }
}
