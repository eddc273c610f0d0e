using OpenAT.Sim.Core;

namespace OpenAT.Sim.Staff
{
    /// <summary>
    /// A rival's move the informer may report: outbidding for a gate or a
    /// branch, issuing shares or buying shares.
    /// </summary>
    public sealed class RivalMove : ISimEvent
    {
        public Player Rival;
        public RivalMoveKind Kind;
        public Player Previous;
        public int ObjectId;
        /// <summary>
        /// Number of shares for the share kinds.
        /// </summary>
        public long Count;
    }
}
