/*
 * Sets a bool field of GameOptions, chosen by name through reflection.
 */
using OpenAT.Sim.Core;

namespace OpenAT.Sim
{
    /// <summary>Changes a bool option.</summary>
    public sealed class SetOptionCommand : ICommand<World>
    {
        public readonly string Name;
        public readonly bool Value;

        public SetOptionCommand(string name, bool value)
        {
            Name = name;
            Value = value;
        }

        public CommandResult Validate(World w)
        {
            // GetField(string) matches public fields by exact, case-sensitive name; a null name, a
            // missing field or a non-bool field all fail.
            var f = Name == null ? null : typeof(GameOptions).GetField(Name);
            if (f == null || f.FieldType != typeof(bool)) return CommandResult.Fail("option.unknown");
            return CommandResult.Success;
        }

        /// <summary>
        /// Needs Validate to have passed, since it looks the field up again and writes Value into
        /// w.Options.
        /// </summary>
        public void Apply(World w) =>
            typeof(GameOptions).GetField(Name).SetValue(w.Options, Value);
    }
}
