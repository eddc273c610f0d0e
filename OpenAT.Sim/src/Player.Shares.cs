using System;
using OpenAT.Sim.Core;
using OpenAT.Sim.Stats;

namespace OpenAT.Sim;

public sealed partial class Player
{
    /// <summary>The share price of this player's own airline.</summary>
    public double SharePrice
    {
        // SharePrices[0] holds this airline's own price; the other slots of the array are not read
        // here.
        get => SharePrices[0];
        set => SharePrices[0] = value;
    }

    /// <summary>A price shock; the price is floored at zero.</summary>
    public void ShockSharePrice(double factor)
    {
        // A negative factor could push the price below zero, so the floor follows the
        // multiplication.
        SharePrice *= factor;
        if (SharePrice < 0) SharePrice = 0;
    }

    /// <summary>Changes the trusted dividend by <paramref name="delta"/>, not below <paramref name="floor"/>.</summary>
    public void ChangeTrust(int delta, int floor = 0)
    {
        // The floor defaults to 0, so the trusted dividend never goes negative unless a caller
        // passes a lower floor.
        TrustedDividend += delta;
        if (TrustedDividend < floor) TrustedDividend = floor;
    }

    /// <summary>Buys <paramref name="count"/> shares of <paramref name="target"/> in
    /// 1000-share blocks; each block raises that airline's share price.</summary>
    public long BuyShares(Player target, long count)
    {
        long value = 0;
        int i = target.Index;
        while (count > 0)
        {
            // Trading goes in blocks of at most 1000 so the price moves after every block; 2500
            // shares trade as 1000, 1000 and 500.
            long current = Math.Min(1000, count);
            SharesOwned[i] += current;
            // Each block is charged at the price in effect before that block raises it.
            value += (long)(current * target.SharePrice);
            // The price rises by SharesIssued/(SharesIssued-current); with 10000 issued, a 1000
            // block lifts 100 to about 111.1. The guard skips the division once the block would
            // use up every issued share.
            if (target.SharesIssued - current > 0)
                target.SharePrice = target.SharePrice * target.SharesIssued
                                    / (target.SharesIssued - current);
            // Written as !(>= 0) so that a NaN price is also reset to zero.
            if (!(target.SharePrice >= 0)) target.SharePrice = 0;
            count -= current;
        }
        if (value != 0)
        {
            // A buy of 10000 costs 10000 + 1000 + 100 = 11100.
            value = value + (value / 10) + 100;   // fee and bank charge
            Book(-value, 3150);
            // The cost basis includes the fee, so it tracks what was actually paid.
            ShareCostBasis[i] += value;
            Statistics.Add(StatId.ExpenseOther, -value);
        }
        return value;
    }

    /// <summary>Sells <paramref name="count"/> shares of <paramref name="target"/> in
    /// 1000-share blocks; each block lowers that airline's share price.</summary>
    public long SellShares(Player target, long count)
    {
        int i = target.Index;
        long value = 0;
        // The cost basis shrinks in proportion to the shares kept: selling 500 of 2000 leaves 3/4
        // of it. This runs before the loop lowers SharesOwned.
        if (count > 0 && SharesOwned[i] > 0)
            ShareCostBasis[i] = ShareCostBasis[i] * (SharesOwned[i] - count) / SharesOwned[i];
        while (count > 0)
        {
            long current = Math.Min(1000, count);
            SharesOwned[i] -= current;
            value += (long)(current * target.SharePrice);
            if (target.SharesIssued > 0)
                target.SharePrice = target.SharePrice * (target.SharesIssued - current)
                                    / target.SharesIssued;
            if (!(target.SharePrice >= 0)) target.SharePrice = 0;
            count -= current;
        }
        if (value != 0)
        {
            // A tenth is kept as the fee. Without the FixShareSaleFee option, 100 is added to the
            // proceeds; with it, 100 is taken off.
            value = value - (value / 10) + (World != null && World.Options.FixShareSaleFee ? -100 : 100);
            Book(value, 3151);
            Statistics.Add(StatId.IncomeOther, value);
        }
        return value;
    }

    /// <summary>Shares that may still be issued, floored to hundreds.</summary>
    public long IssuableShares => (MaxShares - SharesIssued) / 100L * 100;

    /// <summary>Shares for an issue — <c>MaxShares - SharesIssued</c> times the %.</summary>
    public long SharesForPercent(int percent) =>
        World != null && World.Options.FixShareIssueRounding
            ? percent * IssuableShares / 100
            : percent * (MaxShares - SharesIssued) / 100;

    // The part of an issue the market takes, by discount.
    public static long MarketTakes(long n, int discount) =>
        discount == 5 ? n : discount == 3 ? n * 8 / 10 : n * 6 / 10;

    /// <summary>
    /// A tenth of the issue's value, rounded down to hundreds: 1234 shares at 95 give 11723, then
    /// 11700.
    /// </summary>
    public static long IssueFee(long n, long issuePrice) => n * issuePrice / 10 / 100 * 100;

    /// <summary>Issues <paramref name="n"/> new shares. The market takes part of them
    /// for cash at a discount, the issue fee is charged, the other holders' loss
    /// from the lower price is settled, and the rest stays with this player.</summary>
    public void IssueShares(long n, int discount)
    {
        World w = World;
        // The other holders' losses are measured against oldPrice, the price before the issue.
        double oldPrice = SharePrice;
        long issuePrice = (long)(SharePrice - discount);
        long takes = MarketTakes(n, discount);
        // The fee is charged on all n shares at the discounted price, not only on the part the
        // market takes.
        long fee = IssueFee(n, issuePrice);
        Book(takes * issuePrice, 3162);
        Book(-fee, 3160);
        Statistics.Add(StatId.IncomeOther, takes * issuePrice - fee);
        // diluting the market
        SharePrice = (SharePrice * SharesIssued + (double)issuePrice * takes) / (SharesIssued + takes);
        if (SharePrice < 0) SharePrice = 0;
        // By default, every share this player does not hold counts as diluted.
        long diluted = SharesIssued - SharesOwned[Index];
        // With FixDilutionFreeFloat, only shares held by other players count as diluted.
        if (w != null && w.Options.FixDilutionFreeFloat)
        {
            diluted = 0;
            foreach (Player p in w.Players)
                if (p != this) diluted += p.SharesOwned[Index];
        }
        // The issuer pays out the value lost on the diluted shares, and each other player is
        // credited below with the loss on its own holding.
        Book(-(long)(diluted * (oldPrice - SharePrice)), 3161);
        if (w != null)
            foreach (Player p in w.Players)
                if (p != this)
                {
                    long saved = (long)(p.SharesOwned[Index] * (oldPrice - SharePrice));
                    p.Book(saved, 3161);
                    p.Statistics.Add(StatId.IncomeOther, saved);
                }
        // The issued count changes only after the price and compensation are worked out from the
        // old count.
        SharesIssued += n;
        // The shares the market did not take stay with this player.
        SharesOwned[Index] += n - takes;
    }

    /// <summary>The daily dividend bookings: the dividend paid on shares held by
    /// others and the dividend received from other active airlines, each a 365th
    /// of the yearly amount.</summary>
    public void BookDividends()
    {
        bool fix = World != null && World.Options.FixDividendStatistics;
        // This is the dividend on shares held outside this player; each booking charges 1/365 of
        // it.
        long value = (SharesIssued - SharesOwned[Index]) * Dividend;
        if (value != 0) Book(-value / 365, 3140);
        // Without FixDividendStatistics, the statistics receive the full yearly amount rather than
        // the daily share.
        Statistics.Add(StatId.ExpenseOther, fix ? -value / 365 : -value);
        long gain = 0;
        if (World != null)
            foreach (Player p in World.Players)
                if (p != this && !p.IsOut) gain += SharesOwned[p.Index] * p.Dividend;
        if (gain != 0) Book(gain / 365, 3141);
        Statistics.Add(StatId.IncomeOther, fix ? gain / 365 : gain);
    }

    /// <summary>dividend ÷ share price × 100%.</summary>
    public double DividendYield => SharePrice > 0 ? Dividend * 100.0 / SharePrice : 0;

    /// <summary>The security advisor's rebate on a purchase, a tenth of his quality
    /// in percent; <c>inDutyFree</c> picks the duty-free remark.</summary>
    public long BodyguardRebate(long price, bool inDutyFree = false)
    {
        int quality = AdvisorQuality(Staff.AdvisorType.Security);
        // Advisors of quality 20 or less give no rebate and no remark.
        if (quality <= 20) return 0;
        World?.Events.Publish(new AdvisorMessage(this, (int)Staff.AdvisorType.Security,
                                                 inDutyFree ? 6001 : 6000,
                                                 price, quality / 10));
        // Quality 55 gives 5%; the price is cut to hundreds first, so 1099 at 5% gives 50.
        long rebate = price / 100 * (quality / 10);
        Book(rebate, 3130);
        return rebate;
    }
}
