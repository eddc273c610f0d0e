using OpenAT.Sim.Core;

namespace OpenAT.Sim.Tutorial
{
    /// <summary>Contributed to mission setup: difficulty 0 is the tutorial, so it starts
    /// at step 0.</summary>
    public sealed class TutorialSetup : ISetupStep
    {
        public string Name => "tutorial";
        /// <summary>
        /// Runs late in mission setup, after Difficulty has been set.
        /// </summary>
        public int Order => 960;

        public void Apply(World w, NewGameSettings s)
        {
            // Resets the step even when the tutorial is off, so a later start begins at 0.
            w.Tutorial.Active = w.Difficulty == 0;
            w.Tutorial.Step = 0;
            w.Tutorial.Monolog = false;
        }
    }

    /// <summary>Each new day clears the tutorial flags.</summary>
    public sealed class TutorialNightSystem : SimSystem
    {
        public override string Name => "tutorial.night";
        public override int Order => 800;

        /// <summary>
        /// Turns the tutorial off after the first day; it does not come back on its own.
        /// </summary>
        public override void OnNewDay(World w)
        {
            w.Tutorial.Active = false;
            w.Tutorial.Monolog = false;
        }
    }

    public static class TutorialModule
    {
        public static void Register(World w)
        {
            w.SetupSteps.Add(new TutorialSetup());
            w.Systems.Add(new TutorialNightSystem());
        }
    }
}
