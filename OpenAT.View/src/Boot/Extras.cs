/*
 * Stores GameOptions on/off switches in PlayerPrefs under the "OpenAT.Extra." prefix. Defaults
 * come by reflection from a freshly constructed GameOptions. ApplyTo copies every listed switch
 * into an options object, and Set saves a change and also forwards it to a running session.
 */
using OpenAT.Formats;
using OpenAT.Sim;

namespace OpenAT.View.Boot
{
    /// <summary>
    /// GameOptions switches kept as per-machine preferences. ApplyTo copies them into
    /// game options; Set also sends the change to a running session with SetOptionCommand.
    /// </summary>
    public static class Extras
    {
        // Per-machine view preferences
        const string Prefix = "OpenAT.Extra.";
        /// <summary>
        /// Stored as 1 or 0, and any non-zero value reads as on; an unset key falls back to the
        /// GameOptions default.
        /// </summary>
        public static bool Get(string field)
            => UnityEngine.PlayerPrefs.GetInt(Prefix + field, Default(field) ? 1 : 0) != 0;
        /// <summary>
        /// The name must be a public bool field of GameOptions; otherwise GetField returns null and
        /// this throws.
        /// </summary>
        static bool Default(string field)
            => (bool)typeof(GameOptions).GetField(field).GetValue(new GameOptions());
        public static void Set(GameApp app, string field, bool on)
        {
            UnityEngine.PlayerPrefs.SetInt(Prefix + field, on ? 1 : 0);
            UnityEngine.PlayerPrefs.Save();
            // Only reaches the world when a session exists.
            app.Session?.World.Execute(new SetOptionCommand(field, on));
        }
        public static void ApplyTo(GameOptions o)
        {
            foreach (var sw in All)
                typeof(GameOptions).GetField(sw.Field).SetValue(o, Get(sw.Field));
        }

        public static readonly Switch[] All =
        {
            new Switch("PlannerEnhancements", "PLANNER TOOLS", "PLANER-EXTRAS"),
            new Switch("PlannerHiResFilofax", "HI-RES FILOFAX", "FILOFAX HD"),
            new Switch("PlannerHiResLaptop", "HI-RES LAPTOP", "LAPTOP HD"),
            new Switch("GamepadSupport", "GAMEPAD", "GAMEPAD"),
            new Switch("SkipStartWalk", "SKIP START WALK", "STARTGANG WEG"),
            new Switch("PadFollowCamera", "PAD CAMERA", "PAD-KAMERA"),
        };

        public sealed class Switch
        {
            public readonly string Field, En, De;
            public Switch(string field, string en, string de) { Field = field; En = en; De = de; }
            /// <summary>
            /// German gets the De label; every other language gets En.
            /// </summary>
            public string Label(TextResource.Language l) => l == TextResource.Language.German ? De : En;
        }
    }
}
