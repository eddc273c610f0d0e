using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.DualShock;

namespace OpenAT.View.UI
{
    // Drives the virtual cursor from a gamepad and presses its buttons.
    /// <summary>
    /// While a gamepad is the input method, <see cref="Apply"/> writes the
    /// virtual cursor into the frame's <see cref="InputState"/> as its mouse
    /// position and buttons, so the keyboard and mouse handling already in
    /// the screens serves a controller too.
    /// <para>The right stick moves the cursor with eased, magnitude-scaled
    /// motion that slows over hotspots and snaps onto a nearby target when
    /// released; the d-pad steps between targets in a direction, and the
    /// shoulder buttons cycle through them in reading order.</para></summary>
    public sealed class GamepadInput
    {
        private const float StickDeadZone = 0.18f;
        private const float WalkDeadZone = 0.2f;
        /// <summary>
        /// Multiplied by the square of the tilt, so half tilt moves at 130 px/s.
        /// </summary>
        private const float CursorSpeed = 520f;        // px/s at full tilt.
        private const float HotspotSlowdown = 0.45f;

        // Farthest a released stick snaps onto a target, in pixels.
        private const int SnapRange = 14;
        // Added to a target outside the current target's beam.
        private const float OffBeamPenalty = 40f;
        // Added to a bar target when not moving from another bar.
        private const float BarPenalty = 260f;
        // The d-pad's cadence, edge then repeat.
        private const float RepeatDelay = 0.38f;
        /// <summary>
        /// After a direction is first pressed, holding it repeats every RepeatRate seconds once
        /// RepeatDelay has passed.
        /// </summary>
        private const float RepeatRate = 0.085f;
        // Seconds per wheel detent at full throw.
        private const float WheelRate = 0.12f;

        public Func<char> PlannerKey;
        public Func<char> OfficeKey;

        private Vector2 _cursor;
        private bool _aiming;
        private bool _mouseSeen;
        private bool _mute;
        private Action<PadButton> _listen;
        private object _modal;
        private object _screen;
        private Vector2Int _repeatDir;
        private float _repeatAt;
        private float _wheelAt;
        private int _pendingShoulder;

        public bool Active { get; private set; }
        public Vector2 Walk { get; private set; }

        // Configure: the done callback's button stays reserved until it's
        // physically released, so the press that captures it can't also act.
        public void ListenForButton(Action<PadButton> done) => _listen = done;
        public bool Listening => _listen != null;
        public void CancelListen() => _listen = null;

        public void Apply(InputState input, PadTargets targets,
            int screenW, int screenH, bool hot, bool enabled, float dt)
        {
            // Taken and cleared before the early return, so a pad that is disabled or unplugged
            // drops the step.
            var shoulder = _pendingShoulder;
            _pendingShoulder = 0;
            var pad = Gamepad.current;
            if (!enabled || pad == null)
            {
                Active = false;
                Walk = Vector2.zero;
                return;
            }

            // The mouse reporting itself is how usage switches back. Mouse
            // may hold what this wrote last frame, so that doesn't count as
            // a move.
            var moved = input.Mouse != _lastMouse && input.Mouse != _written &&
                        _lastMouse.x != int.MinValue;
            // The MinValue start keeps the first frame from counting as a mouse move.
            _lastMouse = input.Mouse;
            if (moved || input.LeftDown || input.RightDown || input.Wheel != 0f ||
                input.Typed.Count > 0 || input.Escape || input.Enter)
            {
                Active = false;
                _cursor = input.Mouse;
                // Keys and the wheel give the keyboard back but don't make the mouse position a
                // place to open from.
                if (moved || input.LeftDown || input.RightDown) _mouseSeen = true;
            }

            var look = DeadZone(pad.rightStick.ReadValue(), StickDeadZone);
            var walk = DeadZone(pad.leftStick.ReadValue(), WalkDeadZone);
            var nav = pad.dpad.ReadValue();
            var s = look != Vector2.zero || walk != Vector2.zero || nav != Vector2.zero ||
                    AnyButton(pad) || pad.leftTrigger.ReadValue() > 0.3f || pad.rightTrigger.ReadValue() > 0.3f;

            // Where to open: at the mouse if it has been used, else at the
            // screen's home target, else at the screen's middle.
            var begin = !Active && s;
            if (begin)
            {
                Active = true;
                // A negative x means the mouse isn't over the view, so it can't be used as the
                // start.
                _cursor = _mouseSeen && input.Mouse.x >= 0 ? input.Mouse
                        : targets.Home.HasValue ? targets.Home.Value
                        : new Vector2(screenW / 2, screenH / 2);
            }

            // A new screen puts the cursor on its home target.
            if (targets.ScreenKey != null && targets.ScreenKey != _screen)
            {
                // The first screen seen keeps the opening position.
                if (_screen != null && targets.Home.HasValue)
                    _cursor = targets.Home.Value;
                _screen = targets.ScreenKey;
            }
            if (!_mute && PadBindings.Pressed(pad, PadAction.Home))
                _cursor = targets.Home.HasValue ? targets.Home.Value
                        : new Vector2(screenW / 2, screenH / 2);

            if (!Active)
            {
                Walk = Vector2.zero;
                return;
            }

            Walk = new Vector2(walk.x, -walk.y);

            if (look != Vector2.zero)
            {
                // Quadratic: a slow glide at small tilt, full speed at full
                // tilt; partial tilt over a hotspot slows down further.
                var mag = look.magnitude;
                // Above 0.85 tilt the hotspot slowdown doesn't apply, so a full push still leaves
                // a hotspot at once.
                var speed = CursorSpeed * mag * mag * (hot && mag < 0.85f ? HotspotSlowdown : 1f);
                _cursor += new Vector2(look.x, -look.y) / mag *
                           speed * Mathf.Min(dt, 0.1f);
                _aiming = true;
            }
            else if (_aiming)
            {
                _aiming = false;
                // Snapping happens only on the frame the stick returns to centre, not while it is
                // still.
                Snap(targets);
            }

            var dir = new Vector2Int(
                nav.x > 0.5f ? 1 : nav.x < -0.5f ? -1 : 0,
                nav.y > 0.5f ? -1 : nav.y < -0.5f ? 1 : 0);

            if (dir != Vector2Int.zero)
            {
                // Screens without registered targets get the d-pad as arrow
                // keys instead.
                var firstEdge = dir != _repeatDir ||
                                Time.unscaledTime >= _repeatAt;
                // The press that wakes the pad doesn't move. The cursor stays at its opening
                // position and the press starts the repeat delay.
                if (firstEdge && begin && targets.Home.HasValue)
                {
                    // Take the keys, and start from the screen's default.
                    firstEdge = false;
                    _repeatDir = dir;
                    _repeatAt = Time.unscaledTime + RepeatDelay;
                }
                if (firstEdge)
                {
                    _repeatAt = Time.unscaledTime +
                        (dir != _repeatDir ? RepeatDelay : RepeatRate);
                    _repeatDir = dir;
                    if (targets.Rects.Count > 0) Navigate(targets, dir);
                    else
                    {
                        input.LeftPressed |= dir.x < 0;
                        input.RightPressed |= dir.x > 0;
                        input.UpPressed |= dir.y < 0;
                        input.DownPressed |= dir.y > 0;
                    }
                }

                // Held arrow keys follow the d-pad every frame, not only on its edges.
                if (targets.Rects.Count == 0)
                {
                    input.Left |= dir.x < 0;
                    input.Right |= dir.x > 0;
                    input.Up |= dir.y < 0;
                    input.Down |= dir.y > 0;
                }
            }
            else _repeatDir = Vector2Int.zero;

            // Shoulder steps that no screen took last frame (see EndFrame)
            // cycle through the targets.
            if (shoulder != 0 && targets.Rects.Count > 0)
                Cycle(targets, shoulder);

            // Written every active frame for screens to consume. When nothing is consumed,
            // EndFrame keeps the step and the next Apply cycles with it.
            input.PadShoulder = _mute ? 0 :
                (PadBindings.Pressed(pad, PadAction.NextTarget) ? 1 : 0) -
                (PadBindings.Pressed(pad, PadAction.PrevTarget) ? 1 : 0);

            // A newly opened dialog puts the cursor on its first choice in
            // reading order.
            if (targets.ModalKey != null && targets.ModalKey != _modal)
            {
                var first = FirstInReadingOrder(targets);
                if (first >= 0) _cursor = Center(targets.Rects[first]);
            }
            // Updated every frame, so a dialog that closes and reopens is treated as new again.
            _modal = targets.ModalKey;

            _cursor.x = Mathf.Clamp(_cursor.x, 0f, screenW - 1);
            _cursor.y = Mathf.Clamp(_cursor.y, 0f, screenH - 1);
            // Recorded so the next Apply doesn't take this written position for a mouse move.
            input.Mouse = _written = Vector2Int.RoundToInt(_cursor);
            input.PadActive = true;

            if (_listen != null)
            {
                var pressed = PadBindings.FirstPressed(pad);
                if (pressed != PadButton.None)
                {
                    var done = _listen;
                    _listen = null;
                    _mute = true;
                    // Muted before the callback, so the button that was captured also reaches no
                    // screen this frame.
                    done(pressed);
                }
                return;
            }

            // A press that captured a binding reads as unpressed until
            // every button has been let go.
            if (_mute)
            {
                // Returns before the bindings, so a held captured button presses nothing.
                if (AnyButton(pad)) return;
                _mute = false;
            }

            // Bindings press the virtual mouse and the keys the screens
            // already poll.
            input.LeftDown |= PadBindings.Pressed(pad, PadAction.Click);
            input.LeftHeld |= PadBindings.Held(pad, PadAction.Click);
            input.LeftUp |= PadBindings.Released(pad, PadAction.Click);
            input.RightDown |= PadBindings.Pressed(pad, PadAction.Back);
            input.RightHeld |= PadBindings.Held(pad, PadAction.Back);
            input.RightUp |= PadBindings.Released(pad, PadAction.Back);
            input.Escape |= PadBindings.Pressed(pad, PadAction.Options);
            input.PadFastTravel |= PadBindings.Pressed(pad, PadAction.FastTravel);
            input.Tab |= PadBindings.Pressed(pad, PadAction.EndDay);
            input.F1 |= PadBindings.Pressed(pad, PadAction.Tooltip);
            if (PadBindings.Pressed(pad, PadAction.WalkPlanner)) Hotkey(input, PlannerKey);
            if (PadBindings.Pressed(pad, PadAction.WalkOffice)) Hotkey(input, OfficeKey);

            var scroll = PadBindings.Value(pad, PadAction.ScrollDown) -
                         PadBindings.Value(pad, PadAction.ScrollUp);
            if (Mathf.Abs(scroll) > 0.3f)
            {
                // Every WheelRate seconds at full throw, slower in
                // proportion at part throw.
                if (Time.unscaledTime >= _wheelAt)
                {
                    // A positive scroll reads as a wheel step down, which is a negative value.
                    input.Wheel += scroll > 0f ? -1 : 1;
                    // The interval grows as the throw shrinks. At 0.5 throw the wheel steps every
                    // 0.24 s.
                    _wheelAt = Time.unscaledTime + WheelRate / Mathf.Abs(scroll);
                }
            }
            else _wheelAt = 0f;
        }

        // Moves the cursor to a point a screen chooses, while the pad is in use.
        public void Warp(Vector2Int p)
        {
            if (Active) _cursor = p;
        }

        // Keeps a shoulder step no screen consumed for the next Apply.
        public void EndFrame(InputState input)
        {
            // A step is replaced only by a new one, never by zero.
            if (input.PadShoulder != 0) _pendingShoulder = input.PadShoulder;
        }

        // One character through the Typed list Capture fills, so screens
        // can't tell which device pressed it.
        private static void Hotkey(InputState input, Func<char> key)
        {
            var c = key != null ? key() : '\0';
            if (c != '\0') input.Typed.Add(c);
        }

        private static bool AnyButton(Gamepad g)
        {
            if (g.buttonSouth.isPressed || g.buttonEast.isPressed ||
                g.buttonNorth.isPressed || g.buttonWest.isPressed ||
                g.leftShoulder.isPressed || g.rightShoulder.isPressed ||
                g.startButton.isPressed || g.selectButton.isPressed ||
                g.leftStickButton.isPressed || g.rightStickButton.isPressed)
                return true;
            var ds = g as DualShockGamepad;
            // The touchpad button is checked only on a DualShock, since other gamepads don't have
            // one.
            return ds != null && ds.touchpadButton.isPressed;
        }

        // Radial dead zone, rescaled so output starts from zero at its edge.
        private static Vector2 DeadZone(Vector2 v, float dz)
        {
            var mag = v.magnitude;
            if (mag < dz) return Vector2.zero;
            // For example, with a 0.18 dead zone a 0.59 tilt gives 0.5, and full tilt still gives
            // 1.
            return v / mag * Mathf.Min(1f, (mag - dz) / (1f - dz));
        }

        private static Vector2 Center(RectInt r) =>
            new Vector2(r.x + (r.width - 1) / 2f, r.y + (r.height - 1) / 2f);

        // A released stick off every target snaps onto the nearest one
        // within SnapRange, just inside its edge.
        private void Snap(PadTargets t)
        {
            if (t.At(Vector2Int.RoundToInt(_cursor)) >= 0) return;
            // The limit is one past SnapRange squared, so a target exactly 14 px away still snaps.
            float best = SnapRange * SnapRange + 1;
            var target = _cursor;
            foreach (var r in t.Rects)
            {
                var nearest = new Vector2(
                    Mathf.Clamp(_cursor.x, r.xMin, r.xMax - 1),
                    Mathf.Clamp(_cursor.y, r.yMin, r.yMax - 1));
                var dist = (nearest - _cursor).sqrMagnitude;
                if (dist < best)
                {
                    best = dist;
                    target = Inside(r, nearest);
                }
            }
            _cursor = target;
        }

        // Pulls a point up to three pixels inside the rectangle's edges.
        private static Vector2 Inside(RectInt r, Vector2 q)
        {
            // Narrow targets limit the inset to half their size, so the clamp range never turns
            // over.
            var mx = Mathf.Min(3f, (r.width - 1) / 2f);
            var my = Mathf.Min(3f, (r.height - 1) / 2f);
            return new Vector2(
                Mathf.Clamp(q.x, r.xMin + mx, r.xMax - 1 - mx),
                Mathf.Clamp(q.y, r.yMin + my, r.yMax - 1 - my));
        }

        // Steps to the best target in a direction: distance ahead plus
        // three times the sideways offset, with penalties for targets off
        // the current one's beam and for bar targets.
        private void Navigate(PadTargets t, Vector2Int dir)
        {
            var at = t.At(Vector2Int.RoundToInt(_cursor));
            var from = at >= 0 ? Center(t.Rects[at]) : _cursor;
            var d = (Vector2)dir;
            var best = -1;
            var bestScore = float.MaxValue;

            // The beam: the current target's extent across the direction.
            float beamMin, beamMax;
            if (at >= 0)
            {
                var cur = t.Rects[at];
                beamMin = dir.x != 0 ? cur.yMin : cur.xMin;
                beamMax = dir.x != 0 ? cur.yMax : cur.xMax;
            }
            else
            {
                // Off any target, the beam is a single pixel strip running through the cursor.
                beamMin = dir.x != 0 ? _cursor.y : _cursor.x;
                beamMax = beamMin + 1f;
            }

            for (var i = 0; i < t.Rects.Count; i++)
            {
                if (i == at || !t.Usable(i)) continue;
                // Bar targets are reached moving down, or from another bar.
                if (t.IsBar(i) && dir.y <= 0 && !(at >= 0 && t.IsBar(at))) continue;
                var r = t.Rects[i];
                // Skip a target that encloses the current one.
                if (at >= 0 && t.Rects[at].Overlaps(r) && Contains(r, t.Rects[at])) continue;

                var delta = new Vector2(
                    Mathf.Clamp(from.x, r.xMin, r.xMax - 1),
                    Mathf.Clamp(from.y, r.yMin, r.yMax - 1)) - from;
                var ahead = Vector2.Dot(delta, d);
                // If the target's nearest edge isn't at least a pixel ahead, its centre is used,
                // so targets that overlap along the direction can still be reached.
                if (ahead < 1f)
                {
                    delta = Center(r) - from;
                    ahead = Vector2.Dot(delta, d);
                    if (ahead < 1f) continue;
                }

                // The perpendicular distance, weighted three times against distance ahead. A
                // target 10 ahead and 5 aside scores 25.
                var lateral = Mathf.Abs(delta.x * d.y - delta.y * d.x);
                var score = ahead + lateral * 3f;
                float min = dir.x != 0 ? r.yMin : r.xMin;
                float max = dir.x != 0 ? r.yMax : r.xMax;
                // Written as !(a < b) so that it tests for no overlap of open intervals. Targets
                // that only touch the beam count as off it.
                if (!(min < beamMax) || !(max > beamMin)) score += OffBeamPenalty;
                if (t.IsBar(i) && (at < 0 || !t.IsBar(at))) score += BarPenalty;

                if (score < bestScore)
                {
                    bestScore = score;
                    best = i;
                }
            }

            if (best >= 0) _cursor = Settle(t, Center(t.Rects[best]));
        }

        // A point that lands on a target moves to that target's centre.
        private static Vector2 Settle(PadTargets t, Vector2 p)
        {
            var at = t.At(Vector2Int.RoundToInt(p));
            return at < 0 ? p : Center(t.Rects[at]);
        }

        private static bool Contains(RectInt outer, RectInt inner) =>
            inner.xMin >= outer.xMin && inner.yMin >= outer.yMin &&
            inner.xMax <= outer.xMax && inner.yMax <= outer.yMax;

        // Topmost usable non-bar target, leftmost among those within 4px.
        private static int FirstInReadingOrder(PadTargets t)
        {
            var best = -1;
            for (var i = 0; i < t.Rects.Count; i++)
            {
                if (!t.Usable(i) || t.IsBar(i)) continue;
                if (best < 0)
                {
                    best = i;
                    continue;
                }
                var r = t.Rects[i];
                var b = t.Rects[best];
                // A row is 4px of tolerance on the top edge, and the leftmost target in the
                // topmost row wins.
                if (r.y < b.y - 4 || Math.Abs(r.y - b.y) <= 4 && r.x < b.x)
                    best = i;
            }
            return best;
        }

        // Steps through usable targets in reading order: rows by vertical
        // centre (within 4px), then left to right.
        private void Cycle(PadTargets t, int step)
        {
            var order = new List<int>();
            for (var i = 0; i < t.Rects.Count; i++)
                if (t.Usable(i)) order.Add(i);
            if (order.Count == 0) return;

            order.Sort((x, y) =>
            {
                var rx = t.Rects[x];
                var ry = t.Rects[y];
                var cx = rx.y + rx.height / 2;
                var cy = ry.y + ry.height / 2;
                // Integer centres. Rows within 4px compare by x, so the ordering may not be
                // transitive across a tall stack.
                if (Math.Abs(cx - cy) > 4) return cx.CompareTo(cy);
                return rx.x.CompareTo(ry.x);
            });

            var at = t.At(Vector2Int.RoundToInt(_cursor));
            // Starting from off any target, next lands on the first target in order and previous
            // lands on the last.
            var pos = at >= 0 ? order.IndexOf(at) : step > 0 ? -1 : 0;
            // Adding the count before the second modulo keeps the index non-negative when stepping
            // back from 0.
            pos = ((pos + step) % order.Count + order.Count) % order.Count;
            _cursor = Settle(t, Center(t.Rects[order[pos]]));
        }

        private UnityEngine.Vector2Int _lastMouse = new UnityEngine.Vector2Int(int.MinValue, 0);
        private UnityEngine.Vector2Int _written = new UnityEngine.Vector2Int(int.MinValue, 0);
    }
}
