/*
 * Tutorial events: TutorialAdvanced carries the player, the old and new step, a skip flag, text
 * ids and args, with null arrays replaced by empty ones so handlers can iterate them directly;
 * TutorialCancelled carries the step at cancellation and whether the working day was started.
 */
using System;
using OpenAT.Sim.Core;

namespace OpenAT.Sim.Tutorial
{
    /// <summary>Published when the tutorial step changes.</summary>
    public sealed class TutorialAdvanced : ISimEvent
    {
        public readonly Player Player;
        public readonly int From, To;
        public readonly bool SkipCurrent;
        public readonly int[] Texts;
        public readonly object[] Args;

        public TutorialAdvanced(Player p, int from, int to, bool skipCurrent, int[] texts,
            object[] args)
        {
            Player = p;
            From = from;
            To = to;
            SkipCurrent = skipCurrent;
            Texts = texts ?? Array.Empty<int>();
            Args = args ?? Array.Empty<object>();
        }
    }

    public sealed class TutorialCancelled : ISimEvent
    {
        public readonly int Step;
        public readonly bool DayStarted;

        public TutorialCancelled(int step, bool dayStarted)
        {
            Step = step;
            DayStarted = dayStarted;
        }
    }
}
