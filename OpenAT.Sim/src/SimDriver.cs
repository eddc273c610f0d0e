using System;
using Core = OpenAT.Sim.Core;

namespace OpenAT.Sim
{
    /// <summary>
    /// Turns elapsed real time into simulation ticks at the speed given by
    /// Multipliers[level] × ClockClickFactor. Warp (level 4) and the night (level 5)
    /// bypass the game speed.
    /// </summary>
    public sealed class SimDriver
    {
        /// <summary>
        /// Indexed by speed level 0 to 5; index 4 is warp and index 5 is the night.
        /// </summary>
        public static readonly int[] Multipliers = { 1, 2, 4, 8, 150, 600 };
        public const int WarpLevel = 4;
        public const int NightLevel = 5;

        private readonly World _world;
        /// <summary>
        /// Real milliseconds not yet turned into whole 50 ms steps, carried over to the next call.
        /// </summary>
        private double _msCarry;

        public bool Warp;

        /// <summary>Ends the current batch of ticks after the next tick.</summary>
        public bool EndBatch;

        public int ClockClickFactor = 1;

        public SimDriver(World world)
        {
            _world = world;
        }

        /// <summary>
        /// The slowest speed among active human players, or 3 if there are none; after that the
        /// night, call-it-a-day and warp rules override it.
        /// </summary>
        public int EffectiveLevel
        {
            get
            {
                var w = _world;
                var c = w.Clock;
                int level = 3;
                bool any = false;
                foreach (var p in w.Players)
                {
                    if (p.IsOut || p.IsComputer || p.CalledItADay) continue;
                    level = any ? Math.Min(level, p.GameSpeed) : p.GameSpeed;
                    any = true;
                }

                // Calling it a day, or any time before 540000, forces the night speed.
                if (w.CallItADay || c.Time < Core.GameClock.DayStart) level = NightLevel;
                if (c.Time < Core.GameClock.At(8, 0) || c.Time >= Core.GameClock.DayEnd)
                {
                    if (c.State == Core.DayState.Night) level = NightLevel;
                }

                // Warp is checked last, so it overrides even the night speed.
                if (Warp) level = WarpLevel;
                return level;
            }
        }

        /// <summary>Ticks executed in the last Advance call (0 if none ran).</summary>
        public int LastRun { get; private set; }

        /// <returns>Ticks executed.</returns>
        public int Advance(double realMs)
        {
            LastRun = 0;
            _msCarry += realMs;
            // One step for every 50 ms; the small epsilon keeps rounding error from losing a step,
            // for example 49.9999999 plus 0.0000001.
            int requested = (int)((_msCarry + 1e-6) / 50d);
            if (requested <= 0) return 0;
            _msCarry -= requested * 50d;
            // Limits a long stall to 400 steps (20 s of real time).
            if (requested > 400)
                requested = 400;

            int perTick = Multipliers[EffectiveLevel] * Math.Max(1, ClockClickFactor);
            // The loop runs one step's worth of ticks for every requested step, so one call never
            // runs more than requested × perTick ticks.
            int cap = requested * perTick;

            int ran = 0;
            for (int i = 0; i < cap; i++)
            {
                if (_world.Paused) break;

                bool wasFrozen = _world.Clock.Frozen;
                int before = _world.Clock.Time;
                _world.Tick();
                ran++;
                // EndBatch applies once and is then cleared.
                if (EndBatch) { EndBatch = false; break; }

                int now = _world.Clock.Time;
                // Stopping at these boundaries lets the next call work out the speed again for the
                // new part of the day.
                if (!wasFrozen && _world.Clock.Frozen) break;
                if (before < Core.GameClock.At(8, 0) && now >= Core.GameClock.At(8, 0)) break;
                if (before < Core.GameClock.DayStart && now >= Core.GameClock.DayStart) break;
            }
            LastRun = ran;
            return ran;
        }
    }
}
