/*
 * Event that carries a command, held untyped as an object.
 */
using OpenAT.Sim.Core;

namespace OpenAT.Sim
{
    public sealed class CommandExecuted : ISimEvent
    {
        public readonly object Command;
        public CommandExecuted(object c) { Command = c; }
    }
}
