/*
 * A highscore slot that counts as empty only when Score and Session are both zero, whatever Name
 * holds.
 */
namespace OpenAT.Sim.Stats
{
    public sealed class HighscoreEntry
    {
        public const string EmptyName = "---";

        public string Name = EmptyName;
        public uint Session;
        public long Score;

        public bool IsEmpty => Score == 0 && Session == 0;
    }
}
