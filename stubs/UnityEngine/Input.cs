// Stand-in for the Unity engine (Input System devices), written from the callers in OpenAT.View.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using UnityEngine.InputSystem.Controls;
using UnityEngine.InputSystem.LowLevel;
using UnityEngine.InputSystem.Utilities;

namespace UnityEngine.InputSystem
{
    public static class InputSystem
    {
        internal static readonly List<InputDevice> Devices = new List<InputDevice>();

        public static InputSettings settings { get; } = new InputSettings();

        /// <summary>The new device becomes the current one of its kind.</summary>
        public static TDevice AddDevice<TDevice>(string name = null) where TDevice : InputDevice, new()
        {
            var d = new TDevice { name = name ?? typeof(TDevice).Name, added = true };
            Devices.Add(d);
            d.MakeCurrent();
            return d;
        }

        public static void RemoveDevice(InputDevice device)
        {
            if (!Devices.Remove(device)) return;
            device.added = false;
            device.Removed();
        }

        public static void EnableDevice(InputDevice device) => device.enabled = true;

        /// <summary>The character reaches the keyboard at the next input update (the next frame).</summary>
        public static void QueueTextEvent(InputDevice device, char character, double time = -1) =>
            (device as Keyboard)?.QueueText(character);

        /// <summary>The state reaches the device at the next input update (the next frame).</summary>
        public static void QueueStateEvent<TState>(InputDevice device, TState state, double time = -1)
            where TState : struct, IInputStateTypeInfo
        {
            // The time argument is ignored; events apply in queue order at the next update.
            var raw = new byte[Unsafe.SizeOf<TState>()];
            Unsafe.WriteUnaligned(ref raw[0], state);
            FourCC format = state.format;
            device.Queue(() => { if (device.enabled && device.ApplyState(format, raw)) device.MakeCurrent(); });
        }

        /// <summary>Start of a frame: last frame's edges end, queued events apply.</summary>
        internal static void Update()
        {
            foreach (InputDevice d in Devices.ToArray()) d.Update();
        }
    }

    public sealed class InputSettings
    {
        public enum BackgroundBehavior { ResetAndDisableNonBackgroundDevices, IgnoreFocus }
        public BackgroundBehavior backgroundBehavior { get; set; }
    }

    public class InputDevice : InputControl
    {
        internal readonly List<InputControl> Controls = new List<InputControl>();
        readonly Queue<Action> _events = new Queue<Action>();

        public bool added { get; internal set; }
        public bool enabled { get; internal set; } = true;

        public virtual void MakeCurrent() { }
        internal virtual void Removed() { }

        internal T Add<T>(T control, string name, string displayName = null) where T : InputControl
        {
            control.name = name;
            control.displayName = displayName ?? name;
            Controls.Add(control);
            return control;
        }

        internal void Queue(Action apply) => _events.Enqueue(apply);

        internal virtual void Update()
        {
            foreach (InputControl c in Controls) c.BeginFrame();
            while (_events.Count > 0) _events.Dequeue()();
        }

        /// <summary>Takes a state block in a format the device knows; false for others.</summary>
        internal virtual bool ApplyState(FourCC format, byte[] raw) => false;

        internal static T Last<T>() where T : InputDevice
        {
            for (int i = InputSystem.Devices.Count - 1; i >= 0; i--)
                if (InputSystem.Devices[i] is T t) return t;
            return null;
        }
    }

    public class Pointer : InputDevice
    {
        /// <summary>In window pixels, origin at the bottom left.</summary>
        public Vector2Control position { get; }
        public Pointer() => position = Add(new Vector2Control(), "position");
    }

    public class Mouse : Pointer
    {
        public static Mouse current { get; private set; }
        public ButtonControl leftButton { get; }
        public ButtonControl rightButton { get; }
        /// <summary>This frame's wheel movement; back to zero every frame.</summary>
        public Vector2Control scroll { get; }

        public Mouse()
        {
            // Only the left and right buttons exist; Unity's Mouse also has middle, forward and
            // back buttons and a delta control.
            leftButton = Add(new ButtonControl(), "leftButton", "Left Button");
            rightButton = Add(new ButtonControl(), "rightButton", "Right Button");
            scroll = Add(new Vector2Control(), "scroll");
        }

        public override void MakeCurrent() => current = this;
        internal override void Removed() { if (current == this) current = Last<Mouse>(); }

        internal override bool ApplyState(FourCC format, byte[] raw)
        {
            // Middle, forward and back button bits are dropped, and no state sets scroll, so it
            // stays zero here; Unity's mouse state carries scroll and all five buttons.
            if (!format.Equals(MouseState.Format)) return false;
            MouseState s = MemoryMarshal.Read<MouseState>(raw);
            position.Set(s.position);
            leftButton.Set(s.Has(MouseButton.Left));
            rightButton.Set(s.Has(MouseButton.Right));
            return true;
        }

        internal override void Update()
        {
            scroll.Set(Vector2.zero);
            base.Update();
        }
    }

    /// <summary>A..Z, then Digit1..Digit9, then Digit0, are consecutive.</summary>
    public enum Key
    {
        /// <summary>
        /// A much smaller set than Unity's Key enum and numbered differently, so a Key cast to int
        /// does not match Unity's values.
        /// </summary>
        None, Space, Enter, Tab, Minus, Period,
        A, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z,
        Digit1, Digit2, Digit3, Digit4, Digit5, Digit6, Digit7, Digit8, Digit9, Digit0,
        LeftShift, RightShift, LeftCtrl, RightCtrl, Escape,
        LeftArrow, RightArrow, UpArrow, DownArrow, Backspace, Delete, Pause,
        NumpadEnter, NumpadPlus, NumpadMinus, F1, F2, F3, F4,
    }

    public class Keyboard : InputDevice
    {
        public static Keyboard current { get; private set; }
        readonly Dictionary<Key, ButtonControl> _keys = new Dictionary<Key, ButtonControl>();

        /// <summary>Typed characters, delivered at the input update.</summary>
        public event Action<char> onTextInput;

        public Keyboard()
        {
            foreach (Key k in Enum.GetValues<Key>())
                if (k != Key.None)
                    _keys[k] = Add(new ButtonControl(), k.ToString(),
                                   k >= Key.A && k <= Key.Z ? k.ToString() : k >= Key.Digit1 && k <= Key.Digit0 ? k.ToString().Substring(5) : null);
            anyKey = Add(new ButtonControl(), "anyKey", "Any Key");
        }

        public ButtonControl this[Key key] => _keys[key];
        /// <summary>Pressed while any key is held.</summary>
        public ButtonControl anyKey { get; }
        public ButtonControl spaceKey => this[Key.Space];
        public ButtonControl enterKey => this[Key.Enter];
        public ButtonControl numpadEnterKey => this[Key.NumpadEnter];
        public ButtonControl escapeKey => this[Key.Escape];
        public ButtonControl backspaceKey => this[Key.Backspace];
        public ButtonControl tabKey => this[Key.Tab];
        public ButtonControl deleteKey => this[Key.Delete];
        public ButtonControl pauseKey => this[Key.Pause];
        public ButtonControl leftArrowKey => this[Key.LeftArrow];
        public ButtonControl rightArrowKey => this[Key.RightArrow];
        public ButtonControl upArrowKey => this[Key.UpArrow];
        public ButtonControl downArrowKey => this[Key.DownArrow];
        public ButtonControl f1Key => this[Key.F1];
        public ButtonControl f2Key => this[Key.F2];
        public ButtonControl f3Key => this[Key.F3];
        public ButtonControl f4Key => this[Key.F4];
        public ButtonControl leftShiftKey => this[Key.LeftShift];
        public ButtonControl rightShiftKey => this[Key.RightShift];
        public ButtonControl leftCtrlKey => this[Key.LeftCtrl];
        public ButtonControl rightCtrlKey => this[Key.RightCtrl];
        public ButtonControl minusKey => this[Key.Minus];
        public ButtonControl numpadMinusKey => this[Key.NumpadMinus];
        public ButtonControl periodKey => this[Key.Period];
        public ButtonControl numpadPlusKey => this[Key.NumpadPlus];

        /// <summary>The characters typed this frame (IMGUI's text fields read them).</summary>
        internal readonly List<char> Text = new List<char>();

        internal void QueueText(char c) => Queue(() => { Text.Add(c); onTextInput?.Invoke(c); });

        public override void MakeCurrent() => current = this;
        internal override void Removed() { if (current == this) current = Last<Keyboard>(); }

        internal override void Update()
        {
            Text.Clear();
            base.Update();
            bool any = false;
            foreach (ButtonControl k in _keys.Values) any |= k.isPressed;
            anyKey.Set(any ? 1f : 0f);
        }
    }

    public class Gamepad : InputDevice
    {
        public static Gamepad current { get; private set; }

        public Vector2Control leftStick { get; }
        public Vector2Control rightStick { get; }
        public ButtonControl leftTrigger { get; }
        public ButtonControl rightTrigger { get; }
        public DpadControl dpad { get; }
        public ButtonControl buttonSouth { get; }
        public ButtonControl buttonEast { get; }
        public ButtonControl buttonWest { get; }
        public ButtonControl buttonNorth { get; }
        public ButtonControl leftShoulder { get; }
        public ButtonControl rightShoulder { get; }
        public ButtonControl leftStickButton { get; }
        public ButtonControl rightStickButton { get; }
        public ButtonControl startButton { get; }
        public ButtonControl selectButton { get; }

        public Gamepad()
        {
            leftStick = Add(new Vector2Control(), "leftStick");
            rightStick = Add(new Vector2Control(), "rightStick");
            leftTrigger = Add(new ButtonControl(), "leftTrigger");
            rightTrigger = Add(new ButtonControl(), "rightTrigger");
            dpad = Add(new DpadControl(), "dpad");
            foreach (ButtonControl b in new[] { dpad.up, dpad.down, dpad.left, dpad.right }) Controls.Add(b);
            buttonSouth = Add(new ButtonControl(), "buttonSouth");
            buttonEast = Add(new ButtonControl(), "buttonEast");
            buttonWest = Add(new ButtonControl(), "buttonWest");
            buttonNorth = Add(new ButtonControl(), "buttonNorth");
            leftShoulder = Add(new ButtonControl(), "leftShoulder");
            rightShoulder = Add(new ButtonControl(), "rightShoulder");
            leftStickButton = Add(new ButtonControl(), "leftStickButton");
            rightStickButton = Add(new ButtonControl(), "rightStickButton");
            startButton = Add(new ButtonControl(), "start");
            selectButton = Add(new ButtonControl(), "select");
        }

        public override void MakeCurrent() => current = this;
        internal override void Removed() { if (current == this) current = Last<Gamepad>(); }

        internal override bool ApplyState(FourCC format, byte[] raw)
        {
            if (!format.Equals(GamepadState.Format)) return false;
            GamepadState s = MemoryMarshal.Read<GamepadState>(raw);
            leftStick.Set(s.leftStick);
            rightStick.Set(s.rightStick);
            leftTrigger.Set(s.leftTrigger);
            rightTrigger.Set(s.rightTrigger);
            dpad.Set(s.Has(GamepadButton.DpadUp), s.Has(GamepadButton.DpadDown), s.Has(GamepadButton.DpadLeft), s.Has(GamepadButton.DpadRight));
            buttonSouth.Set(s.Has(GamepadButton.South));
            buttonEast.Set(s.Has(GamepadButton.East));
            buttonWest.Set(s.Has(GamepadButton.West));
            buttonNorth.Set(s.Has(GamepadButton.North));
            leftShoulder.Set(s.Has(GamepadButton.LeftShoulder));
            rightShoulder.Set(s.Has(GamepadButton.RightShoulder));
            leftStickButton.Set(s.Has(GamepadButton.LeftStick));
            rightStickButton.Set(s.Has(GamepadButton.RightStick));
            startButton.Set(s.Has(GamepadButton.Start));
            selectButton.Set(s.Has(GamepadButton.Select));
            return true;
        }
    }
}

namespace UnityEngine.InputSystem.DualShock
{
    public class DualShockGamepad : Gamepad
    {
        public ButtonControl touchpadButton { get; }
        public DualShockGamepad() => touchpadButton = Add(new ButtonControl(), "touchpadButton");
    }

    public class DualShock4GamepadHID : DualShockGamepad
    {
        public ButtonControl playStationButton { get; }
        public DualShock4GamepadHID() => playStationButton = Add(new ButtonControl(), "systemButton");

        static readonly FourCC D4 = new FourCC('D', '4', 'V', 'S');

        /// <summary>'D4VS', 9 bytes: sticks lx ly rx ry (0..255, 128 centre, y down); buttons1 = hat (0 up,
        /// clockwise to 7, 8 centre) | square 16 | cross 32 | circle 64 | triangle 128; buttons2 = L1 1 | R1 2 |
        /// L2 4 | R2 8 | share 16 | options 32 | L3 64 | R3 128; buttons3 = PS 1 | touchpad 2; then L2, R2 (0..255).</summary>
        internal override bool ApplyState(FourCC format, byte[] raw)
        {
            if (!format.Equals(D4)) return base.ApplyState(format, raw);
            static float Axis(byte b) => b / 255f * 2f - 1f;
            leftStick.Set(new Vector2(Axis(raw[0]), -Axis(raw[1])));
            rightStick.Set(new Vector2(Axis(raw[2]), -Axis(raw[3])));
            int hat = raw[4] & 15;
            dpad.Set(hat == 7 || hat <= 1, hat >= 3 && hat <= 5, hat >= 5 && hat <= 7, hat >= 1 && hat <= 3);
            buttonWest.Set((raw[4] & 16) != 0);
            buttonSouth.Set((raw[4] & 32) != 0);
            buttonEast.Set((raw[4] & 64) != 0);
            buttonNorth.Set((raw[4] & 128) != 0);
            leftShoulder.Set((raw[5] & 1) != 0);
            rightShoulder.Set((raw[5] & 2) != 0);
            selectButton.Set((raw[5] & 16) != 0);
            startButton.Set((raw[5] & 32) != 0);
            leftStickButton.Set((raw[5] & 64) != 0);
            rightStickButton.Set((raw[5] & 128) != 0);
            playStationButton.Set((raw[6] & 1) != 0);
            touchpadButton.Set((raw[6] & 2) != 0);
            leftTrigger.Set(raw[7] / 255f);
            rightTrigger.Set(raw[8] / 255f);
            return true;
        }
    }
}

namespace UnityEngine.InputSystem.Controls
{
    public abstract class InputControl
    {
        public string name { get; internal set; }
        public string displayName { get; internal set; }
        internal virtual void BeginFrame() { }
    }

    public abstract class InputControl<TValue> : InputControl where TValue : struct
    {
        internal TValue Value;
        public TValue ReadValue() => Value;
    }

    /// <summary>Pressed from 0.5 up; the edges hold for the frame in which they happened.</summary>
    public class ButtonControl : InputControl<float>
    {
        bool _down, _up;
        public bool isPressed => Value >= 0.5f;
        public bool wasPressedThisFrame => _down;
        public bool wasReleasedThisFrame => _up;

        internal void Set(bool pressed) => Set(pressed ? 1f : 0f);
        internal void Set(float value)
        {
            bool was = isPressed;
            Value = value;
            if (!was && isPressed) _down = true;
            // Release uses the same 0.5 mark as press; Unity releases a button only once the value
            // drops below its release threshold, by default 75% of the press point.
            if (was && !isPressed) _up = true;
        }

        internal override void BeginFrame() => _down = _up = false;
    }

    public class Vector2Control : InputControl<Vector2>
    {
        internal void Set(Vector2 value) => Value = value;
    }

    /// <summary>Reads (right - left, up - down).</summary>
    public class DpadControl : Vector2Control
    {
        public ButtonControl up { get; } = new ButtonControl { name = "up", displayName = "up" };
        public ButtonControl down { get; } = new ButtonControl { name = "down", displayName = "down" };
        public ButtonControl left { get; } = new ButtonControl { name = "left", displayName = "left" };
        public ButtonControl right { get; } = new ButtonControl { name = "right", displayName = "right" };

        internal void Set(bool u, bool d, bool l, bool r)
        {
            up.Set(u); down.Set(d); left.Set(l); right.Set(r);
            Set(new Vector2((r ? 1f : 0f) - (l ? 1f : 0f), (u ? 1f : 0f) - (d ? 1f : 0f)));
        }
    }
}

namespace UnityEngine.InputSystem.LowLevel
{
    public interface IInputStateTypeInfo
    {
        FourCC format { get; }
    }

    public enum GamepadButton
    {
        DpadUp, DpadDown, DpadLeft, DpadRight, North, East, South, West,
        LeftStick, RightStick, LeftShoulder, RightShoulder, Start, Select,
    }

    public enum MouseButton { Left, Right, Middle, Forward, Back }

    [StructLayout(LayoutKind.Sequential)]
    public struct MouseState : IInputStateTypeInfo
    {
        internal static readonly FourCC Format = new FourCC('M', 'O', 'U', 'S');

        /// <summary>In window pixels, origin at the bottom left.</summary>
        public Vector2 position;
        internal ushort buttons;

        public FourCC format => Format;

        public MouseState WithButton(MouseButton button, bool state = true)
        {
            if (state) buttons |= (ushort)(1 << (int)button); else buttons &= (ushort)~(1 << (int)button);
            return this;
        }

        internal bool Has(MouseButton button) => (buttons & (1 << (int)button)) != 0;
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct GamepadState : IInputStateTypeInfo
    {
        internal static readonly FourCC Format = new FourCC('G', 'P', 'A', 'D');

        internal uint buttons;
        public Vector2 leftStick;
        public Vector2 rightStick;
        public float leftTrigger;
        public float rightTrigger;

        public FourCC format => Format;

        public GamepadState WithButton(GamepadButton button, bool value = true)
        {
            if (value) buttons |= 1u << (int)button; else buttons &= ~(1u << (int)button);
            return this;
        }

        internal bool Has(GamepadButton button) => (buttons & (1u << (int)button)) != 0;
    }
}

namespace UnityEngine.InputSystem.Utilities
{
    public struct FourCC
    {
        readonly int _code;
        public FourCC(char a, char b, char c, char d) => _code = (a << 24) | (b << 16) | (c << 8) | d;
    }
}
