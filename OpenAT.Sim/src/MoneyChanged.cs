/*
 * Player events: MoneyChanged carries an amount and an integer reason code, and ImageChanged
 * carries a signed change in image; each field is set once in its constructor.
 */
using OpenAT.Sim.Core;

namespace OpenAT.Sim
{
    public sealed class MoneyChanged : ISimEvent
    {
        public readonly Player Player;
        public readonly long Amount;
        public readonly int Reason;

        public MoneyChanged(Player p, long amount, int reason)
        {
            Player = p;
            Amount = amount;
            Reason = reason;
        }
    }

    public sealed class ImageChanged : ISimEvent
    {
        public readonly Player Player;
        public readonly int Delta;

        public ImageChanged(Player p, int delta)
        {
            Player = p;
            Delta = delta;
        }
    }
}
