/*
 * Tutorial commands issued from the UI. TutorialStepCommand runs only when the tutorial is active
 * and its From matches the current step, so a stale or repeated click fails with "tutorial.step".
 * It then optionally sets Monolog, advances, and can end the tutorial. CancelTutorialCommand turns
 * the tutorial off, and at 9:00 in the morning state on step 1300 or 1240 it also starts the
 * working day before publishing TutorialCancelled.
 */
using System;
using OpenAT.Sim.Core;

namespace OpenAT.Sim.Tutorial
{
    /// <summary>Advances the tutorial from the UI.</summary>
    public sealed class TutorialStepCommand : ICommand<World>
    {
        public readonly int From;
        public readonly int To;
        public readonly bool SkipCurrent;
        public readonly bool End;
        public readonly bool? Monolog;

        public readonly int[] Texts;
        public readonly object[] Args;

        public TutorialStepCommand(int from, int to, int[] texts, object[] args = null,
            bool skipCurrent = false, bool? monolog = null, bool end = false)
        {
            From = from;
            To = to;
            Texts = texts ?? Array.Empty<int>();
            Args = args;
            SkipCurrent = skipCurrent;
            Monolog = monolog;
            End = end;
        }

        public CommandResult Validate(World w)
        {
            if (!w.Tutorial.Active) return CommandResult.Fail("tutorial.off");
            if (w.Tutorial.Step != From) return CommandResult.Fail("tutorial.step");
            return CommandResult.Success;
        }

        public void Apply(World w)
        {
            // A null Monolog keeps the current flag; a given value is set before Advance
            // publishes.
            if (Monolog.HasValue) w.Tutorial.Monolog = Monolog.Value;
            TutorialEngine.Advance(w, To, SkipCurrent, Args, Texts);
            // Active is cleared only after the event is published.
            if (End) w.Tutorial.Active = false;
        }
    }

    /// <summary>Stops the tutorial.</summary>
    public sealed class CancelTutorialCommand : ICommand<World>
    {
        public CommandResult Validate(World w)
        {
            return w.Tutorial.Active ? CommandResult.Success : CommandResult.Fail("tutorial.off");
        }

        public void Apply(World w)
        {
            var t = w.Tutorial;

            t.Monolog = false;
            t.Active = false;

            // Example: cancelling at 9:00 on step 1300 in the morning state starts the working
            // day; at 9:01 or on another step it does not.
            bool shouldStart = w.Clock.Hour == 9 && w.Clock.Minute == 0
                && (t.Step == 1300 || t.Step == 1240)
                && w.Clock.State == Core.DayState.Morning;

            if (shouldStart) w.Execute(new Missions.StartWorkingDayCommand());
            // Cancelling leaves Step unchanged, so the event reports the step that was reached.
            w.Events.Publish(new TutorialCancelled(t.Step, shouldStart));
        }
    }
}
