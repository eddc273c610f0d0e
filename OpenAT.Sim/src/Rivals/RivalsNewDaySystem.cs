using OpenAT.Sim.Core;

namespace OpenAT.Sim.Rivals
{
    /// <summary>
    /// Clears each player's bored flag at the start of a new day.
    /// </summary>
    public sealed class RivalsNewDaySystem : SimSystem
    {
        public override string Name => "rivals.new-day";
        public override int Order => 300;

        /// <summary>
        /// Runs for each player every new day, so a bored flag lasts at most until the next day
        /// begins.
        /// </summary>
        public override void OnPlayerNewDay(World w, Player p) => p.BoredOfPlayer = false;
    }
}
