/*
 * Keeps a case-insensitive map from screen names to constructors so screens can be created by
 * name. On first use it scans every assembly loaded at that moment for concrete GameScreen types
 * with a public parameterless constructor and a ScreenName attribute. Register adds or replaces
 * entries by hand, and Create returns null for an unknown or null name.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using OpenAT.View.UI;

namespace OpenAT.View.Screens
{
    /// <summary>
    /// One screen may carry several names.
    /// </summary>
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public sealed class ScreenNameAttribute : Attribute
    {
        public ScreenNameAttribute(string name) => Name = name;
        public readonly string Name;
    }

    /// <summary>
    /// Reflection-based screen catalog: every non-abstract GameScreen with a
    /// public parameterless constructor and a [ScreenName] attribute is
    /// reachable by name; further factories can be registered by hand.
    /// </summary>
    public static class ScreenFactory
    {
        private static Dictionary<string, Func<GameScreen>> _factories;

        private static Dictionary<string, Func<GameScreen>> Factories
        {
            get
            {
                // The scan runs once, so assemblies loaded later are not seen.
                if (_factories != null) return _factories;
                _factories = new Dictionary<string, Func<GameScreen>>(StringComparer.OrdinalIgnoreCase);
                foreach (var asm in AppDomain.CurrentDomain.GetAssemblies())
                {
                    Type[] types;
                    try { types = asm.GetTypes(); }
                    catch (ReflectionTypeLoadException ex) { types = Array.FindAll(ex.Types, t => t != null); }
                    foreach (var t in types)
                    {
                        if (t.IsAbstract || !typeof(GameScreen).IsAssignableFrom(t) ||
                            t.GetConstructor(Type.EmptyTypes) == null) continue;
                        foreach (ScreenNameAttribute a in t.GetCustomAttributes(typeof(ScreenNameAttribute), false))
                        {
                            // Copied per attribute so each lambda creates its own type. A name
                            // used twice keeps the last type scanned.
                            var type = t;
                            _factories[a.Name] = () => (GameScreen)Activator.CreateInstance(type);
                        }
                    }
                }
                return _factories;
            }
        }

        /// <summary>
        /// Forces the scan first, then overwrites any scanned entry with the same name.
        /// </summary>
        public static void Register(string name, Func<GameScreen> create) => Factories[name] = create;

        public static IEnumerable<string> Names => Factories.Keys;

        public static GameScreen Create(string name) =>
            name != null && Factories.TryGetValue(name, out var f) ? f() : null;
    }
}
