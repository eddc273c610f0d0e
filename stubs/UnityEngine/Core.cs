// Stand-in for the Unity engine (object model, app, time, prefs, resources), written from the callers in OpenAT.View.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Text;
using System.Text.Json;

namespace UnityEngine
{
    public enum HideFlags { None = 0, HideAndDontSave = 61 }

    public class Object
    {
        /// <summary>Components of the scene, in the order they were added; the player walks these.</summary>
        internal static readonly List<Component> Live = new List<Component>();
        internal static readonly List<GameObject> Scene = new List<GameObject>();
        static readonly List<Object> _doomed = new List<Object>();
        internal bool Destroyed;

        public virtual string name { get; set; } = "";
        public HideFlags hideFlags { get; set; }

        /// <summary>Destroys the object at the end of the frame; from then on it compares equal to null.</summary>
        public static void Destroy(Object obj)
        {
            if (obj is not null && !obj.Destroyed && !_doomed.Contains(obj)) _doomed.Add(obj);
        }

        /// <summary>There is one scene and it is never unloaded, so every object already stays.</summary>
        public static void DontDestroyOnLoad(Object target) { }

        public static T FindAnyObjectByType<T>() where T : Object
        {
            // Only components are searched, so a GameObject type never matches here as it can in
            // Unity; the match added first is returned.
            foreach (Component c in Live)
                if (c is T t) return t;
            return null;
        }

        public static bool operator ==(Object a, Object b)
        {
            bool an = a is null || a.Destroyed, bn = b is null || b.Destroyed;
            return an || bn ? an && bn : ReferenceEquals(a, b);
        }
        public static bool operator !=(Object a, Object b) => !(a == b);
        /// <summary>
        /// Reference equality only, so a destroyed object is not Equals to null here, while in
        /// Unity Equals follows the same null rule as ==.
        /// </summary>
        public override bool Equals(object other) => ReferenceEquals(this, other);
        public override int GetHashCode() => base.GetHashCode();

        /// <summary>End of frame: destroys what Destroy marked (objects destroyed meanwhile included).</summary>
        internal static void DestroyPending()
        {
            while (_doomed.Count > 0)
            {
                Object[] batch = _doomed.ToArray();
                _doomed.Clear();
                foreach (Object o in batch) o.DestroyNow();
            }
        }

        /// <summary>Quit: every object of the scene goes, so each OnDestroy runs.</summary>
        internal static void DestroyAll()
        {
            DestroyPending();
            foreach (GameObject go in Scene.ToArray()) go.DestroyNow();
        }

        internal virtual void DestroyNow() => Destroyed = true;
    }

    public sealed class GameObject : Object
    {
        internal readonly List<Component> Components = new List<Component>();

        public GameObject(string name)
        {
            this.name = name;
            Scene.Add(this);
            transform = Attach(new Transform());
        }

        public GameObject(string name, params Type[] components) : this(name)
        {
            foreach (Type t in components) AddComponent(t);
        }

        public Transform transform { get; private set; }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        /// <summary>Awake runs inside AddComponent, before it returns.</summary>
        Component AddComponent(Type type)
        {
            var c = (Component)Activator.CreateInstance(type, nonPublic: true);
            // UI components live on a RectTransform.
            if (c.NeedsRectTransform && transform is not RectTransform)
            {
                var rt = new RectTransform();
                Transform old = transform;
                rt.Parent = old.Parent;
                rt.Children.AddRange(old.Children);
                foreach (Transform child in rt.Children) child.Parent = rt;
                if (old.Parent != null) old.Parent.Children[old.Parent.Children.IndexOf(old)] = rt;
                Components.Remove(old);
                Live.Remove(old);
                transform = Attach(rt);
            }
            Attach(c);
            // Only Awake is sent; Unity also sends OnEnable right after Awake when the object is
            // active.
            if (c is MonoBehaviour) Messages.Send(c, "Awake");
            return c;
        }

        T Attach<T>(T c) where T : Component
        {
            c.gameObject = this;
            Components.Add(c);
            Live.Add(c);
            return c;
        }

        public T GetComponent<T>()
        {
            foreach (Component c in Components)
                if (c is T t && !c.Destroyed) return t;
            return default;
        }

        internal override void DestroyNow()
        {
            if (Destroyed) return;
            foreach (Transform child in transform.Children.ToArray()) child.gameObject.DestroyNow();
            foreach (Component c in Components.ToArray()) c.DestroyNow();
            transform.Parent?.Children.Remove(transform);
            Scene.Remove(this);
            Destroyed = true;
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject.transform;
        public T GetComponent<T>() => gameObject.GetComponent<T>();
        public override string name { get => gameObject.name; set => gameObject.name = value; }
        internal virtual bool NeedsRectTransform => false;

        internal override void DestroyNow()
        {
            if (Destroyed) return;
            // Only OnDestroy is sent; Unity sends OnDisable first to an enabled behaviour.
            if (this is MonoBehaviour) Messages.Send(this, "OnDestroy");
            gameObject.Components.Remove(this);
            Live.Remove(this);
            Destroyed = true;
        }
    }

    public class MonoBehaviour : Component
    {
        internal bool Started;
    }

    public class Transform : Component
    {
        internal Transform Parent;
        internal readonly List<Transform> Children = new List<Transform>();

        public void SetParent(Transform parent, bool worldPositionStays)
        {
            // worldPositionStays is ignored, as transforms here carry no position; Unity keeps or
            // resets the world position by it.
            Parent?.Children.Remove(this);
            Parent = parent;
            parent?.Children.Add(this);
        }
    }

    /// <summary>The messages Unity sends to behaviours, found by name whether public or private.</summary>
    internal static class Messages
    {
        static readonly Dictionary<(Type, string), MethodInfo> _found = new Dictionary<(Type, string), MethodInfo>();

        internal static MethodInfo Find(Type type, string message, params Type[] args)
        {
            if (_found.TryGetValue((type, message), out MethodInfo m)) return m;
            for (Type t = type; m == null && t != null && t != typeof(MonoBehaviour); t = t.BaseType)
                m = t.GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly,
                                null, args, null);
            return _found[(type, message)] = m;
        }

        internal static void Send(Component c, string message) => Invoke(c, Find(c.GetType(), message), null);

        /// <summary>An exception in a message is logged and the frame goes on, as in a player.</summary>
        internal static void Invoke(Component c, MethodInfo m, object[] args)
        {
            if (m == null) return;
            try { m.Invoke(c, args); }
            catch (TargetInvocationException e) { Debug.LogError(e.InnerException); }
        }
    }

    public static class Debug
    {
        public static void Log(object message) => Console.WriteLine(message);
        public static void LogWarning(object message) => Console.WriteLine("Warning: " + message);
        public static void LogError(object message) => Console.Error.WriteLine("Error: " + message);
    }

    public enum RuntimeInitializeLoadType { AfterSceneLoad, BeforeSceneLoad }

    [AttributeUsage(AttributeTargets.Method)]
    public sealed class RuntimeInitializeOnLoadMethodAttribute : Attribute
    {
        public RuntimeInitializeOnLoadMethodAttribute() : this(RuntimeInitializeLoadType.AfterSceneLoad) { }
        public RuntimeInitializeOnLoadMethodAttribute(RuntimeInitializeLoadType loadType) => this.loadType = loadType;
        public RuntimeInitializeLoadType loadType { get; }
    }

    [AttributeUsage(AttributeTargets.Class)]
    public sealed class DefaultExecutionOrderAttribute : Attribute
    {
        public DefaultExecutionOrderAttribute(int order) => this.order = order;
        public int order { get; }
    }

    public enum RuntimePlatform { LinuxPlayer, OSXPlayer, WindowsPlayer, WindowsEditor }

    public static class Application
    {
        internal static bool QuitRequested;

        /// <summary>Ends the player after the current frame.</summary>
        public static void Quit() => QuitRequested = true;

        /// <summary>
        /// Never reports an editor platform, and any system that is neither Windows nor macOS
        /// counts as Linux.
        /// </summary>
        public static RuntimePlatform platform =>
            OperatingSystem.IsWindows() ? RuntimePlatform.WindowsPlayer
            : OperatingSystem.IsMacOS() ? RuntimePlatform.OSXPlayer : RuntimePlatform.LinuxPlayer;

        /// <summary>
        /// Fixed; Unity gives the version set for the built player.
        /// </summary>
        public static string version => "1.0";
        public static int targetFrameRate { get; set; } = -1;
        public static bool runInBackground { get; set; }
        /// <summary>
        /// Always true; Unity reports whether the window has focus.
        /// </summary>
        public static bool isFocused => true;

        /// <summary>The player's data folder, next to the player program.</summary>
        public static string dataPath => Path.Combine(AppContext.BaseDirectory, "OpenAT_Data");

        /// <summary>OPENAT_DATA_DIR, else a folder under the user's home; made if missing.</summary>
        public static string persistentDataPath
        {
            get
            {
                // Unity builds this path from the company and product names and reads no
                // environment variable.
                string dir = Environment.GetEnvironmentVariable("OPENAT_DATA_DIR");
                if (string.IsNullOrEmpty(dir))
                {
                    string home = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
                    dir = string.IsNullOrEmpty(home)
                        ? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".openat")
                        : Path.Combine(home, "OpenAT");
                }
                Directory.CreateDirectory(dir);
                return dir;
            }
        }
    }

    public struct RefreshRate
    {
        public double value { get; internal set; }
    }

    public struct Resolution
    {
        public RefreshRate refreshRateRatio { get; internal set; }
    }

    /// <summary>The window; the player sets its size (-screen-width, -screen-height).</summary>
    public static class Screen
    {
        public static int width { get; internal set; } = 640;
        public static int height { get; internal set; } = 480;
        /// <summary>
        /// Always 60 Hz; Unity reports the display's own rate.
        /// </summary>
        public static Resolution currentResolution => new Resolution { refreshRateRatio = new RefreshRate { value = 60 } };
    }

    /// <summary>The frame clock; the player sets it every frame.</summary>
    public static class Time
    {
        static readonly Stopwatch _real = Stopwatch.StartNew();
        public static float unscaledTime { get; internal set; }
        public static float unscaledDeltaTime { get; internal set; }
        public static int frameCount { get; internal set; }
        /// <summary>
        /// Counts from when this class is first initialised rather than from the application's
        /// start.
        /// </summary>
        public static float realtimeSinceStartup => (float)_real.Elapsed.TotalSeconds;
    }

    public static class Random
    {
        /// <summary>Seeded the same at every start, so scripted runs repeat.</summary>
        internal static System.Random Rng = new System.Random(0);

        /// <summary>The maximum is excluded.</summary>
        public static int Range(int minInclusive, int maxExclusive) =>
            maxExclusive <= minInclusive ? minInclusive : Rng.Next(minInclusive, maxExclusive);

        /// <summary>
        /// Never 1, since NextDouble excludes it, while Unity's value includes both 0 and 1.
        /// </summary>
        public static float value => (float)Rng.NextDouble();
    }

    /// <summary>Kept in PlayerPrefs.json under <see cref="Application.persistentDataPath"/>; a key holds one type.</summary>
    public static class PlayerPrefs
    {
        sealed class Store
        {
            public Dictionary<string, int> Int { get; set; } = new Dictionary<string, int>();
            public Dictionary<string, float> Float { get; set; } = new Dictionary<string, float>();
            public Dictionary<string, string> String { get; set; } = new Dictionary<string, string>();
            public void Remove(string key) { Int.Remove(key); Float.Remove(key); String.Remove(key); }
        }

        static readonly JsonSerializerOptions Json = new JsonSerializerOptions
        {
            WriteIndented = true,
            NumberHandling = System.Text.Json.Serialization.JsonNumberHandling.AllowNamedFloatingPointLiterals,
        };
        static Store _store;
        static string FilePath => Path.Combine(Application.persistentDataPath, "PlayerPrefs.json");

        static Store Prefs
        {
            get
            {
                if (_store != null) return _store;
                try { _store = File.Exists(FilePath) ? JsonSerializer.Deserialize<Store>(File.ReadAllText(FilePath), Json) : null; }
                catch (JsonException) { _store = null; }
                return _store ??= new Store();
            }
        }

        public static int GetInt(string key, int defaultValue) => Prefs.Int.TryGetValue(key, out int v) ? v : defaultValue;
        public static float GetFloat(string key, float defaultValue) => Prefs.Float.TryGetValue(key, out float v) ? v : defaultValue;
        public static string GetString(string key, string defaultValue) => Prefs.String.TryGetValue(key, out string v) ? v : defaultValue;
        public static void SetInt(string key, int value) { Prefs.Remove(key); Prefs.Int[key] = value; }
        public static void SetFloat(string key, float value) { Prefs.Remove(key); Prefs.Float[key] = value; }
        public static void SetString(string key, string value) { Prefs.Remove(key); Prefs.String[key] = value; }

        public static void Save()
        {
            if (_store == null) return;
            File.WriteAllText(FilePath, JsonSerializer.Serialize(_store, Json));
        }

        /// <summary>Forgets what is in memory, as a new start would.</summary>
        internal static void Unload() => _store = null;
    }

    public class TextAsset : Object
    {
        internal TextAsset(byte[] bytes) => this.bytes = bytes;
        public byte[] bytes { get; }
        public string text => Encoding.UTF8.GetString(bytes);
    }

    /// <summary>Assets come from the Resources folder next to the player; a path names a file without its extension.</summary>
    public static class Resources
    {
        internal static string Root = Path.Combine(AppContext.BaseDirectory, "Resources");

        public static T Load<T>(string path) where T : Object
        {
            string dir = Path.Combine(Root, Path.GetDirectoryName(path) ?? ""), stem = Path.GetFileName(path);
            if (!Directory.Exists(dir)) return null;
            string[] files = Directory.GetFiles(dir);
            Array.Sort(files, StringComparer.Ordinal);
            foreach (string f in files)
            {
                if (Path.GetFileNameWithoutExtension(f) != stem && Path.GetFileName(f) != stem) continue;
                // Only TextAsset and Shader are made; any other type gives null even when the file
                // exists, where Unity would load it as that asset type.
                Object o = typeof(T) == typeof(TextAsset) ? new TextAsset(File.ReadAllBytes(f))
                         : typeof(T) == typeof(Shader) ? new Shader() : null;
                if (o != null) o.name = stem;
                return o as T;
            }
            return null;
        }
    }
}
