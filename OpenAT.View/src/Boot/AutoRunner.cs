/*
 * Replays a script from the -openat-auto argument as input to GameApp, one frame at a time.
 * FromCommandLine builds a runner only when the argument has text. The constructor queues the
 * trimmed commands and installs the runner's own InputState as the app's injected input. Each Tick
 * counts as one frame: it first counts down any pending wait, then runs queued commands back to
 * back until one sets a wait or the queue is empty. A "shot" command only records a file name, and
 * AfterFrame writes the framebuffer and clears the request.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using UnityEngine;
using OpenAT.Sim;
using OpenAT.Sim.Core;
using OpenAT.Sim.Fleet;
using OpenAT.Sim.Routes;
using OpenAT.View.UI;

namespace OpenAT.View.Boot
{
    /// <summary>
    /// Drives input from a command line so screenshots never need a human. Everything goes
    /// through the normal GameApp chain — the injected InputState is ordinary input that
    /// happens to come from a script. Sim-only commands (money, planename) act on
    /// state directly, like looking inside a save. pad pushes a virtual gamepad event.
    /// Semicolons separate commands, spaces separate a command's parts.
    /// </summary>
    public sealed class AutoRunner
    {
        readonly GameApp _app;
        readonly InputState _input = new InputState();
        readonly Queue<string> _commands;
        /// <summary>
        /// Ticks still to skip before the next command runs; set by wait and by each input command
        /// that must stay visible to the app for a while.
        /// </summary>
        int _waitFrames;
        /// <summary>
        /// True between a "down" and the next "up", so the left button stays held across waits and
        /// other commands.
        /// </summary>
        bool _holding;
        /// <summary>
        /// File name from the last "shot" command; null means no screenshot is pending.
        /// </summary>
        string _pendingShot;
        /// <summary>
        /// Virtual gamepad, added on the first "pad" command and reused by every later one.
        /// </summary>
        UnityEngine.InputSystem.Gamepad _pad;

        AutoRunner(GameApp app, string script)
        {
            _app = app;
            _commands = new Queue<string>();
            // Blank pieces are dropped, so "move 10 20; ;wait 5;" yields exactly two commands.
            foreach (string c in script.Split(';'))
                if (c.Trim().Length > 0) _commands.Enqueue(c.Trim());
            // From here on the app is given this InputState instead of device input, until a
            // "live" command sets the injection back to null.
            _app.InjectedInput = _input;
        }

        /// <summary>
        /// Extends the script-command vocabulary for unknown commands. Returns frames to
        /// wait; zero or less continues with the next command.
        /// </summary>
        public static Func<GameApp, string[], int> Extra;

        public static AutoRunner FromCommandLine(GameApp app)
        {
            // A null or empty value means no script, so the caller gets null and no runner exists.
            string script = CommandLine.Value("-openat-auto");
            return string.IsNullOrEmpty(script) ? null : new AutoRunner(app, script);
        }

        /// <summary>
        /// A leading "c" makes x an offset from the screen's CenterX: with CenterX 320, "c-40"
        /// gives 280. Y coordinates are always plain integers.
        /// </summary>
        int X(string s)
        {
            if (s.StartsWith("c"))                         // center-relative board x
                return _app.Screen.CenterX + int.Parse(s.Substring(1), CultureInfo.InvariantCulture);
            return int.Parse(s, CultureInfo.InvariantCulture);
        }

        public void Tick(float dt)
        {
            // During a drag every Tick re-asserts the held button and clears any release, even on
            // ticks that only count down a wait.
            if (_holding) { _input.LeftHeld = true; _input.LeftUp = false; }
            // Waiting ticks run no commands: "wait 3" makes the next three Ticks return here, and
            // commands resume on the fourth.
            if (_waitFrames > 0) { _waitFrames--; return; }

            // Commands that only set state (move, mod, money, planename, live, "wait 0", an Extra
            // returning zero or less) fall through to the next command in the same tick.
            while (_commands.Count > 0 && _waitFrames == 0)
            {
                // Commands are trimmed and non-empty, so p[0] always exists; a missing argument
                // throws IndexOutOfRangeException, which the catch below logs before the loop
                // moves on.
                string[] p = _commands.Dequeue().Split(' ', StringSplitOptions.RemoveEmptyEntries);
                try
                {
                    switch (p[0])
                    {
                        case "wait":
                            _waitFrames = int.Parse(p[1]);      // give the screen time to repaint
                            break;
                        case "move":
                            _input.Mouse = new Vector2Int(X(p[1]), int.Parse(p[2]));
                            break;
                        case "click":
                            _input.Mouse = new Vector2Int(X(p[1]), int.Parse(p[2]));
                            _input.LeftDown = _input.LeftHeld = true;
                            _waitFrames = 2;                    // one frame down, one up
                            return;
                        case "down":                            // mouse-down without release:
                            _input.Mouse = new Vector2Int(X(p[1]), int.Parse(p[2]));  // drags use it
                            _input.LeftDown = _input.LeftHeld = true;
                            // Unlike click, the press persists: Tick keeps LeftHeld set until an
                            // "up" command clears _holding.
                            _holding = true;
                            _waitFrames = 2;
                            return;
                        case "up":                              // release at a new position
                            _input.Mouse = new Vector2Int(X(p[1]), int.Parse(p[2]));
                            _input.LeftDown = false;
                            _input.LeftHeld = false;
                            _input.LeftUp = true;
                            _holding = false;
                            _waitFrames = 2;
                            return;
                        case "rclick":
                            _input.Mouse = new Vector2Int(X(p[1]), int.Parse(p[2]));
                            _input.RightDown = _input.RightHeld = true;
                            _waitFrames = 2;
                            return;
                        case "key":
                            if (p[1] == "esc") _input.Escape = true;   // one frame
                            if (p[1] == "enter") _input.Enter = true;
                            if (p[1] == "space") _input.Space = true;
                            if (p[1] == "f2") _input.F2 = true;
                            if (p[1] == "f3") _input.F3 = true;
                            if (p[1] == "f4") _input.F4 = true;
                            if (p[1] == "tab") _input.Tab = true;
                            if (p[1] == "backspace") _input.Backspace = true;
                            _waitFrames = 1;
                            return;
                        case "mod":                             // held modifiers for later drags
                            // Both modifiers are rewritten every time: "mod shift" clears Ctrl,
                            // and a word containing neither, such as "mod none", clears both.
                            _input.Ctrl = p[1].Contains("ctrl");
                            _input.Shift = p[1].Contains("shift");
                            break;
                        case "type":                            // typed text
                        {
                            // The text is rebuilt from the split parts, so runs of spaces
                            // collapse: "type A  B" types "A B". "type" alone types nothing but
                            // still waits a frame.
                            string str = string.Join(" ", p, 1, p.Length - 1);
                            for (int k = 0; k < str.Length; k++) _input.Typed.Add(str[k]);
                            _waitFrames = 1;
                            return;
                        }
                        case "money":
                            if (_app.EnsureSession() is GameSession s)
                                s.Local.Money = long.Parse(p[1], CultureInfo.InvariantCulture);
                            break;
                        case "planename":                       // plane index + rest of line
                        {
                            GameSession session = _app.EnsureSession();
                            int i = int.Parse(p[1], CultureInfo.InvariantCulture);
                            // An index outside the local plane list is silently ignored;
                            // "planename 0 SKY ONE" renames plane 0 to "SKY ONE".
                            if (session != null && i >= 0 && i < session.Local.Planes.Count)
                                session.Local.Planes[i].Name = string.Join(" ", p, 2, p.Length - 2);
                            break;
                        }
                        case "room":
                            _app.Rooms.Enter(int.Parse(p[1], CultureInfo.InvariantCulture));
                            _waitFrames = 2;
                            return;
                        case "shot":
                            _pendingShot = p[1];                // saved next frame, so the click repaints
                            _waitFrames = 1;
                            return;
                        case "pad":                             // pad lx ly rx ry buttons...
                        {
                            Pad(p);
                            string t = "OpenAT auto: pad, " + _app.Ui.Targets.Rects.Count
                                     + " targets, cursor " + _app.InputNow.Mouse
                                     + (_app.Ui.Pad.Active ? " (pad)" : "");
                            UnityEngine.Debug.Log(t);
                            _waitFrames = 1;
                            return;
                        }
                        case "live":
                            // Hands input back to the devices; later commands still run, but they
                            // write to an InputState the app is no longer given.
                            _app.InjectedInput = null;
                            break;
                        case "quit":
                            Application.Quit();
                            return;
                        default:
                            if (Extra != null)                      // project vocabulary, last
                            {
                                int extra = Extra(_app, p);
                                // A positive count waits that many frames. Otherwise the loop
                                // moves on, and an unknown command with no Extra handler is simply
                                // ignored.
                                if (extra > 0) { _waitFrames = extra; return; }
                            }
                            break;
                    }
                }
                catch (Exception e)
                {
                    Debug.LogError("OpenAT auto: bad command '" + string.Join(" ", p) + "': " + e.Message);
                }
            }
        }

        /// <summary>
        /// Missing axes read as 0, so "pad 0 1" pushes the left stick fully up with nothing
        /// pressed. Button names count only from the sixth part on, so all four axes must come
        /// first.
        /// </summary>
        void Pad(string[] parts)
        {
            float F(int i) => parts.Length > i ? float.Parse(parts[i], CultureInfo.InvariantCulture) : 0f;
            if (_pad == null) _pad = UnityEngine.InputSystem.InputSystem.AddDevice<UnityEngine.InputSystem.Gamepad>();
            _pad.MakeCurrent();     // the most recent pad drives the app (most recently used wins)
            var state = new UnityEngine.InputSystem.LowLevel.GamepadState
            {
                leftStick = new Vector2(F(1), F(2)),
                rightStick = new Vector2(F(3), F(4)),
            };
            // Each call starts from a fresh state, so any button not named is released. Here "up"
            // and "down" mean the d-pad, not the mouse commands.
            for (int i = 5; i < parts.Length; i++)
                switch (parts[i])
                {
                    case "a": state = state.WithButton(UnityEngine.InputSystem.LowLevel.GamepadButton.South, true); break;
                    case "b": state = state.WithButton(UnityEngine.InputSystem.LowLevel.GamepadButton.East, true); break;
                    case "x": state = state.WithButton(UnityEngine.InputSystem.LowLevel.GamepadButton.West, true); break;
                    case "y": state = state.WithButton(UnityEngine.InputSystem.LowLevel.GamepadButton.North, true); break;
                    case "lb": state = state.WithButton(UnityEngine.InputSystem.LowLevel.GamepadButton.LeftShoulder, true); break;
                    case "rb": state = state.WithButton(UnityEngine.InputSystem.LowLevel.GamepadButton.RightShoulder, true); break;
                    case "start": state = state.WithButton(UnityEngine.InputSystem.LowLevel.GamepadButton.Start, true); break;
                    case "select": state = state.WithButton(UnityEngine.InputSystem.LowLevel.GamepadButton.Select, true); break;
                    case "up": state = state.WithButton(UnityEngine.InputSystem.LowLevel.GamepadButton.DpadUp, true); break;
                    case "down": state = state.WithButton(UnityEngine.InputSystem.LowLevel.GamepadButton.DpadDown, true); break;
                    case "left": state = state.WithButton(UnityEngine.InputSystem.LowLevel.GamepadButton.DpadLeft, true); break;
                    case "right": state = state.WithButton(UnityEngine.InputSystem.LowLevel.GamepadButton.DpadRight, true); break;
                    case "lt": state.leftTrigger = 1f; break;
                    case "rt": state.rightTrigger = 1f; break;
                }
            // The input system applies the queued state on its next update, not at once.
            UnityEngine.InputSystem.InputSystem.QueueStateEvent(_pad, state);
        }

        public void AfterFrame()
        {
            if (_pendingShot == null) return;
            _app.SaveFramebuffer(_pendingShot);
            Debug.Log("OpenAT auto: saved " + _pendingShot);
            // Cleared so each request is saved only once.
            _pendingShot = null;
        }
    }
}
