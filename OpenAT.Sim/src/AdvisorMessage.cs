/*
 * Holds three sim value types: AdvisorMessage is an event naming a player, an advisor number and a
 * text id with format arguments; OperationsCounters is a plain set of running totals;
 * RecordRoomStackCommand is a validated command that copies a room stack and an optional camera
 * position onto one player.
 */
using OpenAT.Sim.Core;

namespace OpenAT.Sim
{
    /// <summary>A message from an advisor, or from the secretary.</summary>
    public sealed class AdvisorMessage : ISimEvent
    {
        /// <summary>
        /// Advisor value that marks a message as coming from the secretary.
        /// </summary>
        public const int Secretary = 0;

        public readonly Player Player;
        public readonly int Advisor;
        public readonly int TextId;
        public readonly object[] Args;
        public int AppendTextId;
        public bool Comment;

        /// <summary>
        /// The args array is kept as given, not copied.
        /// </summary>
        public AdvisorMessage(Player p, int advisor, int textId, params object[] args)
        {
            Player = p;
            Advisor = advisor;
            TextId = textId;
            Args = args;
        }
    }

    /// <summary>Operation counters.</summary>
    public sealed class OperationsCounters
    {
        public int FlightsToday;
        public long Passengers;
        public long Miles;
        public int Contracts;
        public long Freight;
        public long FreightFree;
        public int OrderFlights;
        public int OrderFlightsToday;
    }

    /// <summary>
    /// Records where the player is: the room stack and the optional camera position.
    /// </summary>
    public sealed class RecordRoomStackCommand : ICommand<World>
    {
        /// <summary>
        /// Validate rejects stacks longer than ten rooms; exactly ten is still accepted.
        /// </summary>
        public const int MaxDepth = 10;

        public readonly int PlayerIndex;
        public readonly int[] Rooms;
        public readonly int? CameraX, CameraY;

        public RecordRoomStackCommand(int player, int[] rooms, int? cameraX = null, int? cameraY = null)
        {
            PlayerIndex = player;
            // A null stack is stored as empty, so Validate and Apply never see null.
            Rooms = rooms ?? System.Array.Empty<int>();
            CameraX = cameraX;
            CameraY = cameraY;
        }

        public CommandResult Validate(World w)
        {
            if (PlayerIndex < 0 || PlayerIndex >= 4) return CommandResult.Fail("bad-player");
            if (Rooms.Length > MaxDepth) return CommandResult.Fail("too-deep");
            return CommandResult.Success;
        }

        public void Apply(World w)
        {
            var p = w.Players[PlayerIndex];
            // Cloned so the player's stack does not share the command's array.
            p.RoomStack = (int[])Rooms.Clone();
            // Null camera values clear any earlier position.
            p.CameraX = CameraX;
            p.CameraY = CameraY;
        }
    }
}
