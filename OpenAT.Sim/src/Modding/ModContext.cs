using System;

namespace OpenAT.Sim.Modding
{
    /// <summary>
    /// Handed to a code mod's <see cref="IOpenATMod.OnLoad"/>: its manifest, the mod log, and the
    /// registrations it makes (kept only when every entry point of the mod loads).
    /// </summary>
    public sealed class ModContext
    {
        public readonly ModManifest Manifest;
        public readonly ModRegistrations Reg = new ModRegistrations();
        private readonly Action<string> _log;

        public ModContext(ModManifest manifest, Action<string> log)
        {
            Manifest = manifest;
            _log = log;
        }

        /// <summary>A line in the mod log, led by the mod's id.</summary>
        public void Log(string message) { if (_log != null) _log(Manifest?.Id + ": " + message); }
    }
}
