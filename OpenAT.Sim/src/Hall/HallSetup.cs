using OpenAT.Sim.Core;
using OpenAT.Sim.Data;

namespace OpenAT.Sim.Hall
{
    /// <summary><see cref="ISetupStep"/> building the hall on top of a new
    /// game. When the world's data carries no hall nothing happens and the
    /// world runs exactly as without it.</summary>
    public sealed class HallSetup : ISetupStep
    {
        public string Name => "hall";
        /// <summary>
        /// Order 900 places this step after earlier setup steps.
        /// </summary>
        public int Order => 900;

        public void Apply(World w, NewGameSettings s)
        {
            var data = HallContent.For(w.Data);
            if (data == null) return;
            Create(w, data, firstDay: true);
        }

        internal static void Create(World w, HallData data, bool firstDay)
        {
            var layout = new HallLayout(data, w.Difficulty, HallLayout.DefaultLevels());
            var state = new HallState(w, layout);
            state.Flights = HallFlights.Factory?.Invoke(w);
            w.Hall = state;
            // the random streams are seeded to the game date before the
            // clans and the new day are set up
            w.PersonRandCreate.SetSeed(w.Clock.Date);
            w.PersonRandMisc.SetSeed(w.Clock.Date);
            state.UpdateClansInGame(firstDay);
            state.NewDay();
            // on the first morning the players come in through the airport's entrance; the
            // start walk takes them from there to the boss's briefing
            if (firstDay) state.PlaceAt(RoomIds.AirportExit);
        }
    }
}
