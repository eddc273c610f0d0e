/*
 * Date events: DaySystem publishes EveningStarted when a day ends and MorningStarted when the
 * night reaches DayStart.
 */
using OpenAT.Sim.Core;

namespace OpenAT.Sim.Systems
{
    public sealed class EveningStarted : ISimEvent
    {
        public readonly int Date;
        public EveningStarted(int d) => Date = d;
    }

    public sealed class MorningStarted : ISimEvent
    {
        public readonly int Date;
        public MorningStarted(int d) => Date = d;
    }
}
