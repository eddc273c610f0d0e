/*
 * Event that carries one integer date, NewDate.
 */
using OpenAT.Sim.Core;

namespace OpenAT.Sim
{
    public sealed class DayChanged : ISimEvent
    {
        public readonly int NewDate;
        public DayChanged(int d) { NewDate = d; }
    }
}
