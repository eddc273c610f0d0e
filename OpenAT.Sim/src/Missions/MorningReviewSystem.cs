namespace OpenAT.Sim.Missions;

using OpenAT.Sim.Core;
using OpenAT.Sim.Fleet;
using OpenAT.Sim.Mail;

/// <summary>
/// The morning tail of the day change: statistics, the takeover
/// wind-up, the mission report, then the per-firm review. Day 0 stops
/// after the statistics; dissolved firms are skipped. A firm whose
/// image drops to -991 or whose money falls below -5,000,000 is
/// removed.
/// </summary>
public sealed class MorningReviewSystem : SimSystem
{
    public const string SystemName = "missions.morning-review";

    public override string Name => SystemName;

    public override int Order => 300;

    public override void OnMorning(World w)
    {
        // Once the game has ended no later step runs, including the statistics update.
        if (w.GameEnded)
        {
            return;
        }

        w.UpdateStatistics();
        // Day 0 records statistics only; takeovers, the mission check and reviews begin on the
        // first real day change.
        if (w.Clock.Date == 0)
        {
            return;
        }

        w.ExecuteTakeover();
        // A takeover can end the game, so the mission report and reviews must not run afterwards.
        if (w.GameEnded)
        {
            return;
        }

        // Difficulty -1 has no mission, so every firm goes straight to review.
        if (w.Difficulty != -1
            && MissionReport(w))
        {
            return;
        }

        foreach (Player firm in w.Players)
        {
            if (!firm.IsOut)
            {
                Review(w, firm);
                // Removing a firm can end the game; the remaining firms are then left unreviewed.
                if (w.GameEnded)
                {
                    return;
                }
            }
        }
    }

    /// <summary>
    /// Rates every firm, finds the leader and the winners and publishes
    /// the mission report. Returns true when the mission ended.
    /// </summary>
    public static bool MissionReport(World w)
    {
        IMissionRule rule = w.Rules.Get<IMissionRule>();
        int difficulty = w.Difficulty;

        // Ratings are taken for all four slots, including firms that are out, so the report keeps
        // one entry per slot.
        var ratings = new long[4];
        for (int i = 0; i < 4; i++)
        {
            ratings[i] = rule.Rating(
                w, w.Players[i], false);
        }

        // Slot 0 is the starting leader even if it is out; only challengers are checked for IsOut.
        int leader = 0;
        bool lower = MissionTargets.LowerIsBetter(difficulty);
        for (int i = 1; i < 4; i++)
        {
            if (!w.Players[i].IsOut
                && (lower
                    ? ratings[i] < ratings[leader]
                    : ratings[i] > ratings[leader]))
            {
                leader = i;
            }
        }

        var winners = new List<Player>();
        foreach (Player firm in w.Players)
        {
            if (!firm.IsOut && rule.HasWon(w, firm))
            {
                winners.Add(firm);
            }
        }

        int dayLimit = MissionTargets.DayLimit(difficulty);
        // A day limit ends the mission on that date whatever the ratings are; otherwise either any
        // winner or only the leader counts.
        bool won = dayLimit > 0
            ? w.Clock.Date >= dayLimit
            : MissionTargets.AnyoneWins(difficulty)
                ? winners.Count > 0
                : rule.HasWon(w, w.Players[leader]);

        w.Events.Publish(new MissionReport(ratings, leader, won, winners));
        if (!won)
        {
            return false;
        }

        foreach (Player firm in winners)
        {
            w.Events.Publish(new MissionWon(firm));
        }

        w.GameEnded = true;
        Player local = w.Players[w.LocalPlayer];
        // Every human or computer firm that did not win gets no GameOver; only the local player is
        // told here.
        if (!winners.Contains(local))
        {
            w.Events.Publish(new GameOver(local, null));
        }
        return true;
    }

    /// <summary>
    /// The per-firm review: image text, average plane condition and
    /// crew quality, then removal of a firm at rock bottom.
    /// </summary>
    public static void Review(World w, Player p)
    {
        int image;
        // A worsened image overrides the band for one review only; the flag is cleared so the next
        // morning rates the value again.
        if (p.ImageGotWorse)
        {
            image = 0;
            p.ImageGotWorse = false;
        }
        else if (p.Image < -100)
        {
            image = 2021;
        }
        else if (p.Image > 500)
        {
            image = 2026;
        }
        else if (p.Image > 100)
        {
            image = 2025;
        }
        else
        {
            image = 2024;
        }

        // Condition and crew quality averaged over the firm's planes.
        var planes = w.OperationsBridge.Planes(w, p);
        int condition = 0;
        int quality = 0;
        foreach (OpenAT.Sim.Finance.PlaneSnapshot plane in planes)
        {
            condition += plane.Condition;
            quality += p.CrewQuality(plane.Id);
        }

        // With no planes both averages stay 0, which avoids a division by zero.
        if (planes.Count > 0)
        {
            condition /= planes.Count;
            quality /= planes.Count;
        }

        w.Events.Publish(new AirlineReviewed(
            p, image, condition, quality, planes.Count));

        // Image is checked first, so a firm that is both at rock bottom and deep in debt is
        // removed for its image.
        if (p.Image < -990)
        {
            w.RemovePlayer(p, OutReason.Image);
            return;
        }

        // The limit is strict: exactly -5,000,000 keeps the firm in the game.
        if (p.Money < -5000000L)
        {
            w.RemovePlayer(p, OutReason.Bankrupt);
        }
    }
}
