/*
 * Maps each PadAction to a PadButton and keeps the map in PlayerPrefs, one integer per action
 * under the prefix plus the action's name. The first call that reads a binding loads every action
 * into a cache, falling back to Default when no value is stored. Set and ResetAll write both the
 * cache and PlayerPrefs and then save. Pressed, Held, Released and Value turn the bound button
 * into an Input System control through Control, and read false or 0 when nothing is bound or the
 * pad lacks that control.
 */
using System;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.Controls;
using UnityEngine.InputSystem.DualShock;

namespace OpenAT.View.UI
{
    /// <summary>
    /// Controller bindings. The original game has none; these are this port's
    /// own assignment. Every reading goes through here so the remap screen
    /// only has to write the map.
    /// </summary>
    public static class PadBindings
    {
        /// <summary>
        /// Keys come out as the prefix plus the enum name, such as "OpenAT.Pad.Click", so renaming
        /// an action drops its stored binding.
        /// </summary>
        const string Prefix = "OpenAT.Pad.";
        /// <summary>All actions, in the order of the Options list.</summary>
        public static readonly PadAction[] Actions =
            (PadAction[])Enum.GetValues(typeof(PadAction));
        /// <summary>
        /// Indexed by the action's integer value, so the PadAction values must run from 0 to
        /// Actions.Length - 1.
        /// </summary>
        static readonly PadButton[] _cache = new PadButton[Actions.Length];
        static bool _loaded;

        /// <summary>Default assignment. WalkOffice has no default
        /// button.</summary>
        public static PadButton Default(PadAction a)
        {
            switch (a)
            {
                case PadAction.Click: return PadButton.South;
                case PadAction.Back: return PadButton.East;
                case PadAction.Options: return PadButton.Start;
                case PadAction.FastTravel: return PadButton.North;
                case PadAction.EndDay: return PadButton.Select;
                case PadAction.Tooltip: return PadButton.R3;
                case PadAction.WalkPlanner: return PadButton.West;
                case PadAction.WalkOffice: return PadButton.None;
                case PadAction.PrevTarget: return PadButton.L1;
                case PadAction.NextTarget: return PadButton.R1;
                case PadAction.ScrollUp: return PadButton.L2;
                case PadAction.ScrollDown: return PadButton.R2;
                case PadAction.Home: return PadButton.Touchpad;
                default: return PadButton.None;
            }
        }

        public static PadButton Get(PadAction a)
        {
            // This is the one-time load; every later call returns straight from the cache without
            // touching PlayerPrefs.
            if (!_loaded)
            {
                foreach (var act in Actions)
                    _cache[(int)act] = (PadButton)PlayerPrefs.GetInt(Prefix + act, (int)Default(act));
                _loaded = true;
            }
            return _cache[(int)a];
        }

        /// <summary>Assign a button; whatever action had it falls to the one
        /// just given up. None is free for many.</summary>
        public static void Set(PadAction a, PadButton b)
        {
            // Swap example: Click on South and Back on East; Set(Back, South) finds Click holding
            // South, so Click gets East and Back gets South. If Back had no button, Click ends up
            // with None.
            PadButton old = Get(a);
            // Assigning None never takes a button away from another action, so several actions may
            // be unbound at once.
            if (b != PadButton.None)
                foreach (var other in Actions)
                    if (other != a && Get(other) == b)
                        Store(other, old);
            Store(a, b);
            // Saving here makes each remap persist even if the game is not closed cleanly.
            PlayerPrefs.Save();
        }

        public static void ResetAll()
        {
            // Writes an explicit value for every action rather than deleting keys, so stored
            // values match the defaults afterwards.
            foreach (var act in Actions) Store(act, Default(act));
            PlayerPrefs.Save();
        }

        static void Store(PadAction a, PadButton b)
        {
            // Forces the one-time load before this entry is overwritten, so the cache is filled
            // from PlayerPrefs first.
            Get(a);
            _cache[(int)a] = b;
            PlayerPrefs.SetInt(Prefix + a, (int)b);
        }

        /// <summary>
        /// Returns null for None, for any value not listed, and for Touchpad on a pad that is not a
        /// DualShock; callers must allow for null.
        /// </summary>
        public static ButtonControl Control(Gamepad g, PadButton b)
        {
            switch (b)
            {
                case PadButton.South: return g.buttonSouth;
                case PadButton.East: return g.buttonEast;
                case PadButton.West: return g.buttonWest;
                case PadButton.North: return g.buttonNorth;
                case PadButton.L1: return g.leftShoulder;
                case PadButton.R1: return g.rightShoulder;
                // The triggers are analog, which is why Value reads 0..1 from them while Pressed
                // still treats them as buttons.
                case PadButton.L2: return g.leftTrigger;
                case PadButton.R2: return g.rightTrigger;
                case PadButton.Start: return g.startButton;
                case PadButton.Select: return g.selectButton;
                case PadButton.L3: return g.leftStickButton;
                case PadButton.R3: return g.rightStickButton;
                case PadButton.Touchpad:
                    return (g as DualShockGamepad)?.touchpadButton;
                default: return null;
            }
        }

        /// <summary>
        /// The null-conditional plus ?? makes an unbound action, or a button the pad lacks, read as
        /// not pressed rather than throwing.
        /// </summary>
        public static bool Pressed(Gamepad g, PadAction a) => Control(g, Get(a))?.wasPressedThisFrame ?? false;
        public static bool Held(Gamepad g, PadAction a) => Control(g, Get(a))?.isPressed ?? false;
        public static bool Released(Gamepad g, PadAction a) => Control(g, Get(a))?.wasReleasedThisFrame ?? false;
        /// <summary>0..1 for an analog action (ScrollUp/Down on a trigger).</summary>
        public static float Value(Gamepad g, PadAction a) => Control(g, Get(a))?.ReadValue() ?? 0f;

        /// <summary>The first pressed button, sticks not counted:
        /// what the remap screen listens for.</summary>
        public static PadButton FirstPressed(Gamepad g)
        {
            // Walks the PadButton values from South to Touchpad in enum order; if several go down
            // in the same frame, the earliest in that order wins.
            for (PadButton b = PadButton.South; b <= PadButton.Touchpad; b++)
                if (Control(g, b)?.wasPressedThisFrame ?? false) return b;
            return PadButton.None;
        }

        /// <summary>Label of a button for the bar and the remap screen, in
        /// both the Xbox and the PlayStation naming.</summary>
        public static string Name(PadButton b)
        {
            // Each label joins the Xbox and the PlayStation name of the same physical position.
            switch (b)
            {
                case PadButton.South: return "A-CROSS";
                case PadButton.East: return "B-CIRCLE";
                case PadButton.West: return "X-SQUARE";
                case PadButton.North: return "Y-TRIANGLE";
                case PadButton.L1: return "LB-L1";
                case PadButton.R1: return "RB-R1";
                case PadButton.L2: return "LT-L2";
                case PadButton.R2: return "RT-R2";
                case PadButton.Start: return "MENU-OPT";
                case PadButton.Select: return "VIEW-SHARE";
                case PadButton.L3: return "LS-L3";
                case PadButton.R3: return "RS-R3";
                case PadButton.Touchpad: return "TOUCHPAD";
                default: return "-";
            }
        }

        /// <summary>Action label, in English or German.</summary>
        public static string Label(PadAction a, bool german)
        {
            switch (a)
            {
                case PadAction.Click: return german ? "KLICK" : "CLICK";
                case PadAction.Back: return german ? "ZURUECK" : "BACK";
                case PadAction.Options: return german ? "OPTIONEN" : "OPTIONS";
                case PadAction.FastTravel: return german ? "SCHNELLREISE" : "FAST TRAVEL";
                case PadAction.EndDay: return german ? "FEIERABEND" : "END THE DAY";
                case PadAction.Tooltip: return german ? "HINWEIS" : "TOOLTIP";
                case PadAction.WalkPlanner: return german ? "ZUM PLANER" : "TO PLANNER";
                case PadAction.WalkOffice: return german ? "ZUM BUERO" : "TO OFFICE";
                case PadAction.PrevTarget: return german ? "ZURUECK-ZIEL" : "PREV TARGET";
                case PadAction.NextTarget: return german ? "NAECHST-ZIEL" : "NEXT TARGET";
                case PadAction.ScrollUp: return german ? "HOCH ROLLEN" : "SCROLL UP";
                case PadAction.ScrollDown: return german ? "RUNTER ROLL." : "SCROLL DOWN";
                case PadAction.Home: return german ? "CURSOR START" : "CURSOR HOME";
                // Any action without its own label shows its enum name in capitals in both
                // languages.
                default: return a.ToString().ToUpperInvariant();
            }
        }
    }
}
