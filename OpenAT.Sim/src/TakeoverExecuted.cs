/*
 * Event naming the acquiring player, the target player and the takeover mode, all set once.
 */
using OpenAT.Sim.Core;

namespace OpenAT.Sim
{
    public sealed class TakeoverExecuted : ISimEvent
    {
        public readonly Player Acquirer;
        public readonly Player Target;
        public readonly TakeoverMode Mode;
        public TakeoverExecuted(Player a, Player t, TakeoverMode m) { Acquirer = a; Target = t; Mode = m; }
    }
}
