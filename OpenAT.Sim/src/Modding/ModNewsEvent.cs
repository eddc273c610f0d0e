using OpenAT.Sim.Core;

namespace OpenAT.Sim.Modding
{
    /// <summary>News a mod publishes for the players: the view delivers it as an advisor
    /// message. A negative player index means every player.</summary>
    public sealed class ModNewsEvent : ISimEvent
    {
        public readonly int PlayerIndex;
        public readonly string Text;
        public ModNewsEvent(int playerIndex, string text) { PlayerIndex = playerIndex; Text = text; }

        public override string ToString() => $"ModNewsEvent(p{PlayerIndex}, {Text})";
    }
}
