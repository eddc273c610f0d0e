using System.Collections.Generic;
using OpenAT.Sim.Core;
using OpenAT.Sim.Save;

namespace OpenAT.Sim.Missions
{
    /// <summary>
    /// The project's briefing recorder: subscriptions for the morning's events
    /// (<see cref="MissionReport"/>, <see cref="AirlineReviewed"/>, <see cref="PlayerOut"/>,
    /// <see cref="MissionWon"/>, <see cref="GameOver"/>, <see cref="TakeoverExecuted"/>) during the
    /// MissionsSystem morning, accumulated into this extension.
    /// Transient and unsaved: the briefing window is read right after the morning.
    /// </summary>
    public sealed class BriefingLog
    {
        /// <summary>The game date the entries belong to — a record left over from an earlier date is noise.</summary>
        public int Date = -1;
        public MissionReport Report;
        public readonly List<AirlineReviewed> Reviews = new List<AirlineReviewed>();
        public readonly List<PlayerOut> Outs = new List<PlayerOut>();
        public readonly List<MissionWon> Winners = new List<MissionWon>();
        public GameOver GameOver;
        public TakeoverExecuted Takeover;

        /// <summary>The extension key — the shared channel between the recorder and its readers.</summary>
        public const string Key = "missions.briefing";

        public static BriefingLog Of(World w)
        {
            object o;
            BriefingLog log;
            // An entry under this key that is not a BriefingLog is replaced by a fresh log rather
            // than raising an error.
            if (w.Extensions.TryGetValue(Key, out o) && (log = o as BriefingLog) != null) return log;
            log = new BriefingLog();
            w.Extensions[Key] = log;
            return log;
        }

        public AirlineReviewed ReviewOf(int player)
        {
            // The first review found for the player is returned; later duplicates are ignored.
            foreach (var r in Reviews) if (r.Player.Index == player) return r;
            return null;
        }

        /// <summary>Why the player is out, or null.</summary>
        public OutReason? OutReasonOf(int player)
        {
            foreach (var o in Outs) if (o.Player.Index == player) return o.Reason;
            return null;
        }

        public bool Won(int player)
        {
            foreach (var w in Winners) if (w.Player.Index == player) return true;
            return false;
        }

        /// <summary>Whether there is new news this morning.</summary>
        public bool HasNews => Winners.Count > 0 || Outs.Count > 0 || GameOver != null || Takeover != null || (Report != null && Report.Ended);

        /// <summary>
        /// Whether the news concerns the player: a win, an out, or a takeover the player is part of.
        /// </summary>
        public bool HasNewsFor(int player)
        {
            if (Won(player) || OutReasonOf(player).HasValue) return true;
            // The game-over entry alone does not count as news for a player; only wins, outs and
            // takeovers do.
            return Takeover != null && (Takeover.Target.Index == player || Takeover.Acquirer.Index == player);
        }

        /// <summary>Called by the recorder at the morning — the entries of the new date, not the old.</summary>
        internal void Reset(int date)
        {
            Date = date;
            Report = null;
            Reviews.Clear();
            Outs.Clear();
            Winners.Clear();
            GameOver = null;
            Takeover = null;
        }
    }

    /// <summary>
    /// The subscriptions of the briefing recorder — registered by the game, not by the core:
    /// the mission rules fire their events on any world, and a permanent subscription to a
    /// system event would shift those worlds' dispatcher composition.
    /// </summary>
    public static class BriefingRecorder
    {
        /// <summary>
        /// Registration is guarded by the lock because the factory list is process-wide and can be
        /// reached from more than one thread.
        /// </summary>
        static readonly object Lock = new object();
        static bool _registered;

        /// <summary>The key of the recorder's subscriptions on the world.</summary>
        const string Key = "missions.briefing-subscriptions";

        const int MorningReviewSystemOrder = 300;
        /// <summary>
        /// The open and close systems sit one order step either side of the review at 300, so the
        /// subscriptions catch exactly the events fired at that step; another system placed at 299
        /// or 301 would make the bracket unreliable.
        /// </summary>
        const int MorningBriefingOpenOrder = MorningReviewSystemOrder - 1;
        const int MorningBriefingCloseOrder = MorningReviewSystemOrder + 1;

        /// <summary>
        /// Once per process: register the two systems bracketing the mission review,
        /// one just before it and one just after. The game calls this.
        /// </summary>
        public static void Register()
        {
            lock (Lock)
            {
                if (_registered) return;
                _registered = true;
                World.SystemFactories.Add(() => new Open());
                // Open is added before Close so that, at equal construction time, the pair is
                // always created together.
                World.SystemFactories.Add(() => new Close());
            }
        }

        /// <summary>
        /// The systems of the running world: a game rebuilt from a snapshot runs the registered
        /// factories, but one built directly gets them here — idempotent by the open system's name.
        /// </summary>
        public static void Ensure(World w)
        {
            // Only Open is looked up, so a world holding Close without Open would get a second
            // Close.
            if (w.Systems.Find(Open.SystemName) != null) return;
            w.Systems.Add(new Open());
            w.Systems.Add(new Close());
        }

        sealed class Open : SimSystem
        {
            /// <summary>The system's name — Ensure's idempotency mark, matched against Find.</summary>
            public const string SystemName = "missions.briefing-open";

            public override string Name => SystemName;
            public override int Order => MorningBriefingOpenOrder;

            public override void OnMorning(World w)
            {
                var log = BriefingLog.Of(w);
                // The reset happens before subscribing, so the morning's events land in a log that
                // already carries the new date.
                log.Reset(w.Clock.Date);
                var subs = new List<System.IDisposable>
                {
                    w.Events.Subscribe<MissionReport>(e => log.Report = e),
                    w.Events.Subscribe<AirlineReviewed>(e => log.Reviews.Add(e)),
                    w.Events.Subscribe<PlayerOut>(e => log.Outs.Add(e)),
                    w.Events.Subscribe<MissionWon>(e => log.Winners.Add(e)),
                    w.Events.Subscribe<GameOver>(e => log.GameOver = e),
                    w.Events.Subscribe<TakeoverExecuted>(e => log.Takeover = e),
                };
                // The subscriptions are stored on the world so that Close, a separate object, can
                // dispose exactly these ones.
                w.Extensions[Key] = subs;
            }
        }

        sealed class Close : SimSystem
        {
            public override string Name => "missions.briefing-close";
            public override int Order => MorningBriefingCloseOrder;

            public override void OnMorning(World w)
            {
                object o;
                // When Open did not run this morning there is nothing to dispose, and Close does
                // nothing.
                if (!w.Extensions.TryGetValue(Key, out o) || !(o is List<System.IDisposable>)) return;
                var subs = (List<System.IDisposable>)o;
                foreach (var d in subs) d.Dispose();
                // The key is removed so that a later Close on the same world cannot dispose the
                // same subscriptions twice.
                w.Extensions.Remove(Key);
            }
        }
    }
}
