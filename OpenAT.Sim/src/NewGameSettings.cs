/*
 * Setup values for a new game: Difficulty defaults to -1, Seed to 12345, and the three name arrays
 * hold Player.Count entries.
 */
namespace OpenAT.Sim
{
    public sealed class NewGameSettings
    {
        public int Difficulty = -1;

        public int HomeCity;
        public int LocalPlayer;
        public Owner[] Owners;
        public string[] PlayerNames = new string[Player.Count];
        public string[] AirlineNames = new string[Player.Count];
        public string[] Abbreviations = new string[Player.Count];

        public int Seed = 12345;

        public long? StartTime;
    }
}
