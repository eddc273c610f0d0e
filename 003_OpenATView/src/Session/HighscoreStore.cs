using OpenAT.Sim.Stats;

namespace OpenAT.View.Session
{
    /// <summary>
    /// The highscore table the highscore screen shows. Declared here for that screen; keeping
    /// the table between runs and entering the scores of finished games is still to come, so
    /// the table starts empty on every run.
    /// </summary>
    public static class HighscoreStore
    {
        public static HighscoreTable Table { get; } = new HighscoreTable();
    }
}
