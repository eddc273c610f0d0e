using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.InputSystem;

namespace OpenAT.View.UI
{
    // One frame's worth of everything the view reads about the player:
    // mouse position, buttons, wheel, keys and typed text. GamepadInput.Apply
    // sets these same fields from the gamepad's virtual cursor, so screens
    // can't tell which device is driving them.
    public sealed class InputState
    {
        public Vector2Int Mouse;
        public bool LeftDown, LeftUp, LeftHeld;
        public bool RightDown, RightUp, RightHeld;
        public float Wheel;
        public bool Escape;
        public bool Enter;
        public bool Backspace;
        public bool Space;
        // Arrow keys: held, and edge-triggered.
        public bool Left, Right, Up, Down;
        public bool LeftPressed, RightPressed, UpPressed, DownPressed;
        // F1 is also the gamepad's tooltip toggle.
        public bool F1, F2, F3, F4;
        public bool Tab;
        public bool Delete;
        public bool PauseKey;
        public bool Ctrl, Shift;
        public readonly List<char> Typed = new List<char>();

        // Statics outlive a play session in the editor; reset them once per
        // launch, before the scene loads.
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.BeforeSceneLoad)]
        private static void ResetStatics()
        {
            // Unhooks a keyboard left from an earlier play session, so a reload doesn't deliver
            // each character twice.
            if (_hooked != null) _hooked.onTextInput -= OnText;
            _hooked = null;
            _textEventsSeen = false;
            // Far enough in the past that OnText's two-frame match can't fire before any fallback
            // has run.
            _fallbackFrame = -100;
            _textBuffer.Clear();
        }

        private static readonly List<char> _textBuffer = new List<char>();
        private static Keyboard _hooked;
        private static bool _textEventsSeen;
        // OnText suppresses one fallback char when it matches.
        private static int _fallbackFrame = -100;
        private static char _fallbackChar;

        private static void HookText(Keyboard k)
        {
            // Capture calls this every frame, so re-subscribing to the same keyboard would add a
            // second handler.
            if (k == _hooked) return;
            if (_hooked != null) _hooked.onTextInput -= OnText;
            _hooked = k;
            if (k != null) k.onTextInput += OnText;
        }

        private static void OnText(char c)
        {
            // The first text event may repeat the character the fallback
            // already guessed from the key press a frame or two ago; once
            // the keyboard supplies text, the fallback never fires again.
            var first = !_textEventsSeen;
            _textEventsSeen = true;
            // Only the very first text event is compared, and only within two frames of the guess.
            // Case is ignored because the guess may have cased the letter differently from the
            // real text.
            if (first && Time.frameCount - _fallbackFrame <= 2 &&
                char.ToUpperInvariant(c) == char.ToUpperInvariant(_fallbackChar))
                return;
            // Control characters aren't text input; the screens never
            // inspect them.
            if (c >= ' ' && c != (char)127)  _textBuffer.Add(c);
        }

        // Until the keyboard delivers text events, guess the typed
        // characters from this frame's key presses.
        private static void FallbackText(Keyboard k)
        {
            // A non-empty buffer means text events already supplied this frame's characters, so
            // guessing would add them twice.
            if (k == null || _textEventsSeen || _textBuffer.Count > 0 ||
                !k.anyKey.wasPressedThisFrame) return;

            var shift = k.leftShiftKey.isPressed || k.rightShiftKey.isPressed;

            // Consecutive keycodes, so ranges not tables.
            for (var key = Key.A; key <= Key.Z; key++)
            {
                if (!k[key].wasPressedThisFrame) continue;
                var name = k[key].displayName;
                // The display name follows the active layout, so a letter key reports the letter
                // it shows. When the name isn't a single letter, the key's position from A is
                // used, e.g. Key.C gives 'a' + 2 = 'c'.
                var c = (char)(name != null && name.Length == 1 && char.IsLetter(name[0])
                    ? name[0] : 'a' + (key - Key.A));
                _textBuffer.Add(shift ? char.ToUpperInvariant(c) : char.ToLowerInvariant(c));
            }
            // Digit0 comes after Digit9 in the enum, so it ends the range and is mapped to '0'
            // separately.
            for (var key = Key.Digit1; key <= Key.Digit0; key++)
                if (k[key].wasPressedThisFrame)
                    _textBuffer.Add(key == Key.Digit0 ? '0' : (char)('1' + (key - Key.Digit1)));
            if (k.spaceKey.wasPressedThisFrame)      _textBuffer.Add(' ');
            if (k.minusKey.wasPressedThisFrame || k.numpadMinusKey.wasPressedThisFrame)
                _textBuffer.Add('-');
            if (k.periodKey.wasPressedThisFrame)     _textBuffer.Add('.');
            if (k.numpadPlusKey.wasPressedThisFrame) _textBuffer.Add('+');

            if (_textBuffer.Count > 0)
            {
                // Only the last guessed character is remembered, so OnText can drop a single
                // repeat.
                _fallbackChar = _textBuffer[_textBuffer.Count - 1];
                _fallbackFrame = Time.frameCount;
            }
        }

        public void Capture(Vector2Int mouse)
        {
            Mouse = mouse;
            // Fully qualified because the Mouse field above hides the Input System type.
            var m = UnityEngine.InputSystem.Mouse.current;
            LeftDown = m != null && m.leftButton.wasPressedThisFrame;
            LeftUp = m != null && m.leftButton.wasReleasedThisFrame;
            LeftHeld = m != null && m.leftButton.isPressed;
            RightDown = m != null && m.rightButton.wasPressedThisFrame;
            RightUp = m != null && m.rightButton.wasReleasedThisFrame;
            RightHeld = m != null && m.rightButton.isPressed;
            Wheel = m != null ? m.scroll.ReadValue().y : 0f;

            var kb = Keyboard.current;
            // Hooked before the buffer is drained below, so a keyboard that appears mid-session
            // starts sending text events.
            HookText(kb);
            Escape = kb != null && kb.escapeKey.wasPressedThisFrame;
            Enter = kb != null && (kb.enterKey.wasPressedThisFrame ||
                                   kb.numpadEnterKey.wasPressedThisFrame);
            Backspace = kb != null && kb.backspaceKey.wasPressedThisFrame;
            Space = kb != null && kb.spaceKey.wasPressedThisFrame;
            Left = kb != null && kb.leftArrowKey.isPressed;
            Right = kb != null && kb.rightArrowKey.isPressed;
            Up = kb != null && kb.upArrowKey.isPressed;
            Down = kb != null && kb.downArrowKey.isPressed;
            LeftPressed = kb != null && kb.leftArrowKey.wasPressedThisFrame;
            RightPressed = kb != null && kb.rightArrowKey.wasPressedThisFrame;
            UpPressed = kb != null && kb.upArrowKey.wasPressedThisFrame;
            DownPressed = kb != null && kb.downArrowKey.wasPressedThisFrame;
            F1 = kb != null && kb.f1Key.wasPressedThisFrame;
            F2 = kb != null && kb.f2Key.wasPressedThisFrame;
            F3 = kb != null && kb.f3Key.wasPressedThisFrame;
            F4 = kb != null && kb.f4Key.wasPressedThisFrame;
            Tab = kb != null && kb.tabKey.wasPressedThisFrame;
            Delete = kb != null && kb.deleteKey.wasPressedThisFrame;
            PauseKey = kb != null && kb.pauseKey.wasPressedThisFrame;
            Ctrl = kb != null && (kb.leftCtrlKey.isPressed || kb.rightCtrlKey.isPressed);
            Shift = kb != null && (kb.leftShiftKey.isPressed || kb.rightShiftKey.isPressed);
            // Runs after the text events queued since the last frame, and adds nothing once any of
            // them have arrived.
            FallbackText(kb);
            Typed.Clear();
            Typed.AddRange(_textBuffer);
            // Typed keeps its own copy, so events arriving later in the frame wait for the next
            // Capture.
            _textBuffer.Clear();
            // GamepadInput.Apply sets the pad fields later in the frame.
            Consumed = false;
            PadActive = false;
            PadShoulder = 0;
            PadFastTravel = false;
        }

        // Strips this frame's edges so later screens don't act on them
        // again; a fresh press turns into a release.
        public void ResetEdges()
        {
            // A press still pending becomes a release with nothing held. A screen that later polls
            // LeftUp sees the click as finished, not as starting again.
            if (LeftDown)  { LeftDown = false; LeftUp = true; LeftHeld = false; }  else LeftUp = false;
            if (RightDown) { RightDown = false; RightUp = true; RightHeld = false; } else RightUp = false;
            Escape = Enter = Backspace = Space = false;
            LeftPressed = RightPressed = UpPressed = DownPressed = false;
            F1 = F2 = F3 = F4 = Tab = Delete = PauseKey = false;
            Typed.Clear();
            Wheel = 0f;
            Consumed = false;
            PadShoulder = 0;
            PadFastTravel = false;
        }

        /// <summary>
        /// Only a fresh press counts, and one a screen has consumed counts for no other.
        /// </summary>
        public bool Clicked(RectInt r) => LeftDown && !Consumed && r.Contains(Mouse);
        public bool Hover(RectInt r) => r.Contains(Mouse);
        /// <summary>
        /// Both edges are inclusive and relative to the origin (ox, oy). For example, ox = 10 with
        /// x1 = 0 and x2 = 5 accepts x from 10 to 15.
        /// </summary>
        public bool In(int ox, int oy, int x1, int y1, int x2, int y2) =>
            Mouse.x >= ox + x1 && Mouse.x <= ox + x2 &&
            Mouse.y >= oy + y1 && Mouse.y <= oy + y2;

        /// <summary>
        /// Wheel and held keys don't count, and neither does F1 or Tab.
        /// </summary>
        public bool AnyKeyOrClick =>
            LeftDown || RightDown || Escape || Enter || Space || Typed.Count > 0;

        // Screens mark clicks they've already spent, so a later screen
        // doesn't see a click an earlier one owned.
        public void Consume() => Consumed = true;

        /// <summary>
        /// Cleared by both Capture and ResetEdges, so it holds for one pass at most.
        /// </summary>
        public bool Consumed;
        public bool PadActive;
        /// <summary>
        /// +1 next, -1 previous, 0 none. GamepadInput.EndFrame keeps a step no screen consumed.
        /// </summary>
        public int PadShoulder;
        public bool PadFastTravel;
    }
}
