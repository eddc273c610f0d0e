using System.Collections.Generic;
using OpenAT.Sim.Core;
using OpenAT.Sim.Staff;

namespace OpenAT.Sim.Missions
{
    /// <summary>The player is out of the game, and why.</summary>
    public sealed class PlayerOut : ISimEvent
    {
        public readonly Player Player;
        public readonly OutReason Reason;

        public PlayerOut(Player p, OutReason r) { Player = p; Reason = r; }
    }

    /// <summary>The game is over, with the player concerned and the reason if any.</summary>
    public sealed class GameOver : ISimEvent
    {
        public readonly Player Player;
        public readonly OutReason? Reason;

        public GameOver(Player p, OutReason? r) { Player = p; Reason = r; }
    }

    /// <summary>A player met the running rule's <see cref="IMissionRule.HasWon"/>.</summary>
    public sealed class MissionWon : ISimEvent
    {
        public readonly Player Player;
        public MissionWon(Player p) { Player = p; }
    }

    /// <summary>
    /// The mission's morning report: the ratings board, the leader, whether the mission
    /// ended this morning, and who won.
    /// </summary>
    public sealed class MissionReport : ISimEvent
    {
        public readonly long[] Ratings;       // [player] — the ratings board
        public readonly int Leader;           // the mission's leader
        public readonly bool Ended;           // did the mission end this morning
        public readonly IReadOnlyList<Player> Winners;

        public MissionReport(long[] ratings, int leader, bool ended, IReadOnlyList<Player> winners)
        { Ratings = ratings; Leader = leader; Ended = ended; Winners = winners; }
    }

    /// <summary>
    /// One airline's morning review: the image comment band, the average plane condition,
    /// the average crew quality and the fleet size.
    /// </summary>
    public sealed class AirlineReviewed : ISimEvent
    {
        public readonly Player Player;
        public readonly int ImageCommentBase;
        public readonly int AverageCondition;
        public readonly int AverageCrewQuality;
        public readonly int Planes;

        public AirlineReviewed(Player p, int imageComment, int cond, int crew, int planes)
        { Player = p; ImageCommentBase = imageComment; AverageCondition = cond; AverageCrewQuality = crew; Planes = planes; }
    }

}
