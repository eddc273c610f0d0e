using System;
using System.Collections.Generic;
using OpenAT.Sim.Core;
using OpenAT.Sim.Data;
using OpenAT.Sim.Save;

namespace OpenAT.Sim.Modding
{
    /// <summary>
    /// The loaded mods, in load order: the object every runtime hook goes through.
    ///
    /// A hook that throws is logged (a failing content edit also fails its mod) rather
    /// than crashing the game.
    /// </summary>
    public sealed class ModSet
    {
        public const string StampKey = "openat.mods";

        private readonly Action<string> _log;
        private readonly List<LoadedMod> _mods = new List<LoadedMod>();
        private readonly List<string> _messages = new List<string>(); // load log (diagnosable)

        public ModSet(Action<string> log = null) { _log = log; }

        /// <summary>All discovered mods, in load order, including disabled and failed ones.</summary>
        public IReadOnlyList<LoadedMod> All { get { return _mods; } }
        /// <summary>Only the mods whose behaviour is applied.</summary>
        public IEnumerable<LoadedMod> Active { get { foreach (var m in _mods) if (m.IsActive) yield return m; } }
        public int ActiveCount { get { int n = 0; foreach (var m in _mods) if (m.IsActive) n++; return n; } }
        /// <summary>What the loader reported (ids, data files, assemblies, why a mod did not load).</summary>
        public IReadOnlyList<string> Messages { get { return _messages; } }

        /// <summary>The loaded mod with this id, or null.</summary>
        public LoadedMod Find(string id)
        {
            // Exact, case-sensitive id match, unlike the loader's lookups.
            return _mods.Find(m => m.Id == id && m.IsActive);
        }

        internal void Add(LoadedMod m) { _mods.Add(m); }

        internal void SetLoadOrder(List<LoadedMod> ordered)
        {
            // Everything not being loaded (disabled, duplicate, failed) goes last, in discovery order.
            var rest = _mods.FindAll(m => !ordered.Contains(m));
            _mods.Clear();
            _mods.AddRange(ordered);
            _mods.AddRange(rest);
        }

        public void Log(string message)
        {
            // Locked because Log can be called from mod code on other threads.
            lock (_messages) _messages.Add(message);
            if (_log != null) _log("OpenAT mods: " + message);
        }

        internal void Fail(LoadedMod m, string error)
        {
            m.Status = ModStatus.Failed;
            m.Error = error;
            Log((m.Id ?? m.Manifest?.Directory) + ": FAILED, skipped: " + error);
        }

        /// <summary>
        /// Registers a code mod given an already-instantiated entry point, for hosts that
        /// load the assembly themselves.
        /// </summary>
        public LoadedMod AddCodeMod(ModManifest manifest, IOpenATMod mod)
        {
            var m = new LoadedMod { Manifest = manifest, Status = ModStatus.Loaded };
            // Appended after any loader-ordered mods; no dependency check or ordering applies.
            _mods.Add(m);
            RunOnLoad(m, new[] { mod });
            if (m.IsActive) Log(m.Id + " " + manifest.Version + " loaded (code: " + mod.GetType().FullName + ")");
            return m;
        }

        internal void RunOnLoad(LoadedMod m, IEnumerable<IOpenATMod> mods)
        {
            // All entry points of a mod succeed or none of their registrations are kept; the first
            // throwing OnLoad fails the mod.
            var staged = new ModRegistrations();
            foreach (var mod in mods)
            {
                var ctx = new ModContext(m.Manifest, Log);
                try { mod.OnLoad(ctx); }
                catch (Exception e)
                {
                    Fail(m, mod.GetType().FullName + ".OnLoad threw " + e.GetType().Name + ": " + e.Message);
                    return;
                }
                staged.AddFrom(ctx.Reg);
                // Instances that ran OnLoad before a later one threw stay listed, though their
                // registrations are dropped.
                m.Instances.Add(mod);
            }
            m.Reg.AddFrom(staged);
        }

        // ------------------------------------------------------------------------ edits

        /// <summary>
        /// Applies every active mod's content edits to <paramref name="data"/> and marks it
        /// as edited by this set. Applying the same set again does nothing; data already
        /// edited by another set is refused.
        /// </summary>
        public GameData ApplyData(GameData data)
        {
            if (data == null) throw new ArgumentNullException("data");
            // The set claims the data before any edit runs, so a second call, even after a failed
            // edit, returns at once.
            if (data.Mods == this) return data;
            if (data.Mods != null) throw new InvalidOperationException("the game data already has mods applied");
            data.Mods = this;
            foreach (var m in _mods)
                if (m.IsActive)
                    foreach (var edit in m.Reg.DataEdits)
                        try { edit(data); }
                        catch (Exception e) { Fail(m, "content edit failed: " + e.Message); break; }
            // Report the tunables the edits changed.
            foreach (var line in data.Tunables.Changes()) Log("tunable " + line);
            return data;
        }

        /// <summary>Default run options with every active mod's edits applied.</summary>
        public GameOptions CreateOptions()
        {
            var o = new GameOptions();
            foreach (var m in _mods)
                if (m.IsActive)
                    foreach (var edit in m.Reg.OptionEdits)
                        try { edit(o); }
                        catch (Exception e) { Log(m.Id + ": option edit failed: " + e.Message); }
            return o;
        }

        /// <summary>
        /// Runs every active mod's world hooks over the world and refreshes its mod stamp.
        /// A hook that throws is logged and skipped; the game still runs.
        /// </summary>
        public void ApplyWorld(World w)
        {
            // With no active mods the world gets no stamp here.
            if (ActiveCount == 0) return;
            foreach (var m in _mods)
                if (m.IsActive)
                    foreach (var hook in m.Reg.WorldHooks)
                        try { hook(w); }
                        catch (Exception e) { Log(m.Id + ": world hook failed (skipped for this world): " + e.GetType().Name + ": " + e.Message); }
            ModState.Get<ModStamp>(w, StampKey).Update(this);
        }

        /// <summary>The set signature used by the save guard: one "id version" per active mod.</summary>
        public List<string> Signature()
        {
            var sig = new List<string>();
            // Example entry: "Better.Ai 1.2.0"; ids must not contain spaces, since CheckSave
            // splits on the first one.
            foreach (var m in _mods) if (m.IsActive) sig.Add(m.Id + " " + m.Manifest.Version);
            return sig;
        }

        // ---------------------------------------------------------------------- commands

        public IEnumerable<ModRoom> Rooms { get { foreach (var m in _mods) if (m.IsActive) foreach (var r in m.Reg.Rooms) yield return r; } }
        public IEnumerable<ModScreen> Screens { get { foreach (var m in _mods) if (m.IsActive) foreach (var s in m.Reg.Screens) yield return s; } }
        public IEnumerable<string> CommandNames { get { foreach (var m in _mods) if (m.IsActive) foreach (var c in m.Reg.Commands) yield return c.Key; } }

        /// <summary>Instantiates a mod's console command, passing it its arguments.</summary>
        public ICommand<World> CreateCommand(string name, World w, params string[] args)
        {
            Func<World, string[], ICommand<World>> f = null;
            foreach (var m in _mods)
                if (m.IsActive)
                    foreach (var kv in m.Reg.Commands)
                        if (string.Equals(kv.Key, name, StringComparison.OrdinalIgnoreCase)) f = kv.Value;
            // Returns null for an unknown name; args default to empty so the factory never sees
            // null.
            return f == null ? null : f(w, args ?? new string[0]);
        }

        // ------------------------------------------------------------------------ saves

        /// <summary>
        /// Warnings for a loaded world: mods the save was made with but that are not loaded
        /// now (their state is ignored), and mods loaded now that the save did not have.
        /// Empty when the set matches.
        /// </summary>
        public static List<string> CheckSave(World w)
        {
            var warn = new List<string>();
            // A world whose data has no mods applied compares as "no mods".
            var now = w.Data?.Mods?.Signature() ?? new List<string>();
            List<string> saved = null;
            // Only a stamp that came from a save counts; a freshly set up world gives no removal
            // or version warnings.
            if (w.Extensions.TryGetValue(StampKey, out var o) && o is ModStamp stamp && stamp.LoadedFromSave) saved = stamp.SavedWith;
            saved = saved ?? new List<string>();
            foreach (var s in saved)
            {
                var id = s.Split(' ')[0];
                var have = now.Find(n => n.Split(' ')[0] == id);
                if (have == null) warn.Add("saved with mod " + s + ", which is not loaded now (its state is ignored)");
                else if (have != s) warn.Add("saved with mod " + s + ", loaded now: " + have);
            }
            foreach (var n in now)
            {
                var id = n.Split(' ')[0];
                if (!saved.Exists(s => s.Split(' ')[0] == id)) warn.Add("mod " + n + " was not active when the game was saved");
            }
            return warn;
        }
    }

    /// <summary>
    /// The mods a world was set up or saved with, kept in the save itself.
    /// <see cref="SavedWith"/> holds what a loaded save named.
    /// </summary>
    public sealed class ModStamp : ISaveHooks
    {
        public List<string> Mods = new List<string>();
        [NotSaved] public List<string> SavedWith;
        [NotSaved] public bool LoadedFromSave;
        public void Update(ModSet set) { Mods = set.Signature(); }
        /// <summary>
        /// Saves the current set, so a save always records the mods it was made with.
        /// </summary>
        void ISaveHooks.OnBeforeSave(World w) { Mods = w.Data?.Mods?.Signature() ?? new List<string>(); }
        /// <summary>
        /// Keeps the saved list for CheckSave, then records the current set so the next save
        /// reflects it.
        /// </summary>
        void ISaveHooks.OnAfterLoad(World w) { SavedWith = new List<string>(Mods); LoadedFromSave = true; Mods = w.Data?.Mods?.Signature() ?? new List<string>(); }
    }

    /// <summary>A registered tunable number, with its range (used to clamp and to show).</summary>
    public sealed class TunableDef
    {
        public readonly string Key;
        public readonly double Default;
        public readonly double Min;
        public readonly double Max;
        public readonly bool Integer;
        public readonly string Description;
        public TunableDef(string key, double def, string description, double min = double.MinValue, double max = double.MaxValue, bool integer = true)
        {
            // Range and Integer are stored only; nothing here checks that Default lies within
            // Min..Max.
            if (string.IsNullOrEmpty(key)) throw new ArgumentException("tunable key missing");
            Key = key;
            Default = def;
            Description = description ?? "";
            Min = min; Max = max; Integer = integer;
        }
    }
}
