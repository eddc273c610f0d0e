using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.Net;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.DualShock;
using UnityEngine.InputSystem.LowLevel;
using UnityEngine.InputSystem.Utilities;

namespace OpenAT.View.Boot
{
    /// <summary>Виртуальный геймпад для smoke-тестов: в Input System добавляется устройство
    /// DualShock 4, и игра читает его так же, как настоящий пульт. Команды приходят по UDP.
    ///
    /// Протокол UDP 127.0.0.1:47800 (<c>-openat-virtualpad[=port]</c> или OPENAT_VIRTUALPAD),
    /// одна строка = одна команда, несколько через <c>;</c>:
    /// <c>ls x y</c>, <c>rs x y</c> оси в долю (-1..1, <b>вверх = +y</b>);
    /// <c>l2 v</c>, <c>r2 v</c> 0..1; <c>down b</c>, <c>up b</c>, <c>tap b ms</c>
    /// (нажать и отпустить через ms, по умолчанию 120); <c>reset</c>;
    /// <c>state</c> (состояние устройства); <c>ping</c>; <c>targets</c>; <c>record ...</c>;
    /// <c>music ...</c>; <c>shot path.png</c>; <c>overlay on|off|scale v|br|tr|tl|bl</c>.
    /// Имена кнопок: cross, circle, square, triangle, l1, r1, l3, r3, share, options,
    /// ps, touchpad, dup, ddown, dleft, dright.
    /// Ответы:
    /// <c>state</c> device=... current=yes enabled=yes focus=game ls=x,y rs=x,y l2=v r2=v dpad=x,y pressed=cross,...</summary>
    public sealed class VirtualPad : IDisposable
    {
        public const int DefaultPort = 47800;
        public const string EditorPref = "OpenAT.VirtualPad";

        public DualShock4GamepadHID Device { get; private set; }
        public readonly int Port;

        // Порт из командной строки (-openat-virtualpad[=port]) или из OPENAT_VIRTUALPAD;
        // 0 — пад не нужен.
        public static int RequestedPort()
        {
            foreach (string a in CommandLine.Args)
            {
                if (a == "-openat-virtualpad") return DefaultPort;
                if (a.StartsWith("-openat-virtualpad=", StringComparison.Ordinal)
                    && int.TryParse(a.Substring(19), out int p)) return p;
            }
            string env = Environment.GetEnvironmentVariable("OPENAT_VIRTUALPAD");
            if (!string.IsNullOrEmpty(env))
                // не число или порт 0/1 — порт по умолчанию
                return int.TryParse(env, out int p) && p > 1 ? p : DefaultPort;
            return 0;
        }
        static readonly string[] Buttons = {
            "cross", "circle", "square", "triangle", "l1", "r1", "l3", "r3",
            "share", "options", "ps", "touchpad", "dup", "ddown", "dleft", "dright" };

        readonly Dictionary<string, bool> _held = new Dictionary<string, bool>();
        readonly Dictionary<string, float> _tapUntil = new Dictionary<string, float>();
        bool _dirty = true;

        // Сетевой поток только складывает команды в очередь; выполняются они и
        // меняют состояние устройства в Pump, на главном потоке.
        readonly ConcurrentQueue<ValueTuple<string, IPEndPoint>> _inbox =
            new ConcurrentQueue<ValueTuple<string, IPEndPoint>>();

        Vector2 _ls, _rs;
        float _l2, _r2;
        float _lastSent;
        UdpClient _udp;
        Thread _thread;
        volatile bool _running;

        public VirtualPad(int port)
        {
            Port = port;
            foreach (string b in Buttons) _held[b] = false;
            // Background running and IgnoreFocus keep input flowing while the test script's window
            // has focus.
            Application.runInBackground = true;
            InputSystem.settings.backgroundBehavior = InputSettings.BackgroundBehavior.IgnoreFocus;

            Device = InputSystem.AddDevice<DualShock4GamepadHID>("Virtual DualShock 4");
            // MakeCurrent makes Gamepad.current this device even when a real pad is connected.
            Device.MakeCurrent();

            try
            {
                // Bound to loopback only, so commands are accepted from this machine alone; a busy
                // port leaves the device working without commands.
                _udp = new UdpClient(new IPEndPoint(IPAddress.Loopback, port));
                _running = true;
                _thread = new Thread(Receive) { IsBackground = true, Name = "OpenAT virtual pad" };
                _thread.Start();
                Debug.Log("OpenAT virtual pad: DualShock 4 device '" + Device.name + "' added, listening on 127.0.0.1:" + port);
            }
            catch (SocketException e)
            {
                Debug.LogError("OpenAT virtual pad: cannot listen on 127.0.0.1:" + port + ": " + e.Message);
            }
        }

        void Receive()
        {
            var any = new IPEndPoint(IPAddress.Any, 0);
            while (_running)
            {
                try
                {
                    byte[] p = _udp.Receive(ref any);
                    _inbox.Enqueue((Encoding.UTF8.GetString(p), any));
                }
                catch (SocketException) { if (!_running) break; }
                catch (ObjectDisposedException) { break; }
            }
        }

        /// <summary>Вызывать из главного потока каждый кадр: выполняет пришедшие команды,
        /// сразу отвечает клиенту и шлёт состояние устройства.</summary>
        public void Pump()
        {
            while (_inbox.TryDequeue(out var m))
            {
                // One packet may hold several commands split by ; or line breaks, and each one can
                // reply on its own.
                foreach (string raw in m.Item1.Split(';', '\n', '\r'))
                {
                    string a = Run(raw.Trim());
                    if (a != null) Reply(a, m.Item2);
                }
            }
            // Выключенное устройство включается снова, и состояние отправляется заново.
            if (Device != null && Device.added && !Device.enabled)
            {
                InputSystem.EnableDevice(Device);
                _dirty = true;
            }
            // Кнопки от tap отпускаются, когда вышло их время.
            float now = Time.unscaledTime;
            foreach (string b in Buttons)
                if (_tapUntil.TryGetValue(b, out float u) && u > 0f && now >= u)
                { _held[b] = false; _tapUntil[b] = 0f; _dirty = true; }
            // Состояние повторяется раз в полсекунды, даже если ничего не менялось.
            if (_dirty || now - _lastSent > 0.5f) Send();
        }

        // Sends a reply back to whoever wrote the command, e.g. state.
        void Reply(string text, IPEndPoint to)
        {
            try { byte[] d = Encoding.UTF8.GetBytes(text); _udp?.Send(d, d.Length, to); }
            catch (SocketException) { }
        }

        static float F(string s) => float.Parse(s, CultureInfo.InvariantCulture);

        /// <summary>Выполняет одну команду; возвращает ответ клиенту или null.</summary>
        string Run(string line)
        {
            if (line.Length == 0) return null;
            string[] a = line.Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
            try
            {
                switch (a[0].ToLowerInvariant())
                {
                    case "ls": _ls = Clamp(new Vector2(F(a[1]), F(a[2]))); break;
                    case "rs": _rs = Clamp(new Vector2(F(a[1]), F(a[2]))); break;
                    case "l2": _l2 = Mathf.Clamp01(F(a[1])); break;
                    case "r2": _r2 = Mathf.Clamp01(F(a[1])); break;
                    case "down": SetButton(a[1], true); break;
                    case "up": SetButton(a[1], false); break;
                    case "tap":
                        SetButton(a[1], true);
                        // A tap ends by time from Pump, unscaled so pause or timeScale does not
                        // stretch it; the default is 120 ms.
                        _tapUntil[a[1].ToLowerInvariant()] = Time.unscaledTime + (a.Length > 2 ? F(a[2]) : 120f) / 1000f;
                        break;
                    case "reset":
                        _ls = _rs = Vector2.zero; _l2 = _r2 = 0;
                        foreach (string b in Buttons) { _held[b] = false; _tapUntil[b] = 0f; }
                        break;
                    case "state": return StateText();
                    case "ping": return "pong";
                    case "targets": return Targets?.Invoke() ?? "";
                    // The remainder after the first space goes on untouched; with no space IndexOf
                    // gives -1 and the whole line is passed.
                    case "record": return Record?.Invoke(line.Substring(line.IndexOf(' ') + 1).Trim()) ?? "error no recorder";
                    case "music": return Music?.Invoke(a.Length > 1 ? a[1].ToLowerInvariant() : "") ?? "error";
                    case "shot":
                        Shot?.Invoke(line.Substring(line.IndexOf(' ') + 1).Trim());
                        return "shot";
                    case "overlay":
                        switch (a[1].ToLowerInvariant())
                        {
                            case "on": OverlayOn = true; break;
                            case "off": OverlayOn = false; break;
                            case "scale": OverlayScale = Mathf.Clamp(F(a[2]), 0.5f, 3f); break;
                            default: OverlayCorner = a[1].ToLowerInvariant(); break; // br tr tl bl
                        }
                        // Overlay fields are read when drawing, not sent to the device, so _dirty
                        // stays as it is.
                        return null;
                    default: return "error unknown command: " + a[0];
                }
                _dirty = true;
                return null;
            }
            catch (Exception e) when (e is IndexOutOfRangeException || e is FormatException || e is ArgumentException)
            { return "error " + line + ": " + e.Message; }
        }

        /// <summary>
        /// Stick values are limited to the unit circle: (1,1) becomes about (0.71,0.71), direction
        /// kept.
        /// </summary>
        static Vector2 Clamp(Vector2 v) => v.sqrMagnitude > 1 ? v.normalized : v;

        void SetButton(string name, bool on)
        {
            name = name.ToLowerInvariant();
            if (!_held.ContainsKey(name)) throw new ArgumentException("unknown button " + name);
            _held[name] = on;
            if (!on) _tapUntil[name] = 0f;
        }

        /// <summary>
        /// -1..1 maps to 0..255 with 0 at 128, e.g. 0.5 gives 191.
        /// </summary>
        static byte Axis(float v) => (byte)Mathf.Clamp(Mathf.RoundToInt((v + 1f) * 0.5f * 255f), 0, 255);
        static byte Unit(float v) => (byte)Mathf.Clamp(Mathf.RoundToInt(v * 255f), 0, 255);

        void Send()
        {
            if (Device == null || !Device.added) return;
            bool up = _held["dup"], down = _held["ddown"], left = _held["dleft"], right = _held["dright"];
            // Hat values run clockwise from up 0 to up-left 7; opposite buttons pressed together
            // give their single direction, e.g. up with down is 0.
            int dpad = (up && right) ? 1 : (down && right) ? 3 : (down && left) ? 5 : (up && left) ? 7
                     : up ? 0 : right ? 2 : down ? 4 : left ? 6 : 8; // 8 = центр
            var s = new D4State
            {
                lx = Axis(_ls.x), ly = Axis(-_ls.y), // у устройства ось Y направлена вниз
                rx = Axis(_rs.x), ry = Axis(-_rs.y),
                buttons1 = (byte)(dpad
                    | (_held["square"] ? 1 << 4 : 0) | (_held["cross"] ? 1 << 5 : 0)
                    | (_held["circle"] ? 1 << 6 : 0) | (_held["triangle"] ? 1 << 7 : 0)),
                buttons2 = (byte)((_held["l1"] ? 1 : 0) | (_held["r1"] ? 2 : 0)
                    | (_l2 > 0.5f ? 4 : 0) | (_r2 > 0.5f ? 8 : 0) // кнопки L2/R2 нажаты с середины хода
                    | (_held["share"] ? 1 << 4 : 0) | (_held["options"] ? 1 << 5 : 0)
                    | (_held["l3"] ? 1 << 6 : 0) | (_held["r3"] ? 1 << 7 : 0)),
                buttons3 = (byte)((_held["ps"] ? 1 : 0) | (_held["touchpad"] ? 2 : 0)),
                l2 = Unit(_l2), r2 = Unit(_r2),
            };
            // -1 means no explicit time, so the event is stamped at the current input time.
            InputSystem.QueueStateEvent(Device, s, -1); // -1: текущее время
            _dirty = false;
            _lastSent = Time.unscaledTime;
        }

        string StateText()
        {
            DualShock4GamepadHID d = Device;
            if (d == null) return "error no device";
            var sb = new StringBuilder();
            void B(string n, UnityEngine.InputSystem.Controls.ButtonControl c) { if (c.isPressed) sb.Append(n).Append(','); }
            string V(Vector2 v) => v.x.ToString("0.00", CultureInfo.InvariantCulture) + "," + v.y.ToString("0.00", CultureInfo.InvariantCulture);
            sb.Append("device=").Append(d.name)
              .Append(" current=").Append(Gamepad.current == d ? "yes" : "no")
              .Append(" enabled=").Append(d.enabled ? "yes" : "no")
              .Append(" focus=").Append(Application.isFocused ? "game" : "other");
            sb.Append(" ls=").Append(V(d.leftStick.ReadValue())).Append(" rs=").Append(V(d.rightStick.ReadValue()));
            sb.Append(" l2=").Append(d.leftTrigger.ReadValue().ToString("0.00", CultureInfo.InvariantCulture));
            sb.Append(" r2=").Append(d.rightTrigger.ReadValue().ToString("0.00", CultureInfo.InvariantCulture));
            sb.Append(" dpad=").Append(V(d.dpad.ReadValue()));
            sb.Append(" pressed=");
            B("cross", d.buttonSouth); B("circle", d.buttonEast); B("square", d.buttonWest); B("triangle", d.buttonNorth);
            B("l1", d.leftShoulder); B("r1", d.rightShoulder); B("l3", d.leftStickButton); B("r3", d.rightStickButton);
            B("share", d.selectButton); B("options", d.startButton); B("ps", d.playStationButton); B("touchpad", d.touchpadButton);
            string t = GameState?.Invoke();
            return sb.ToString().TrimEnd(',') + (string.IsNullOrEmpty(t) ? "" : " " + t);
        }

        public void Dispose()
        {
            _running = false;
            try { _udp?.Close(); } catch (SocketException) { }
            _udp = null;
            if (Device != null && Device.added) InputSystem.RemoveDevice(Device);
            Device = null;
        }

        // Состояние, которое ждёт DualShock4GamepadHID: формат 'D4VS', 9 байт.
        [StructLayout(LayoutKind.Explicit, Size = 9)]
        struct D4State : IInputStateTypeInfo
        {
            [FieldOffset(0)] public byte lx;
            [FieldOffset(1)] public byte ly;
            [FieldOffset(2)] public byte rx;
            [FieldOffset(3)] public byte ry;
            [FieldOffset(4)] public byte buttons1;
            [FieldOffset(5)] public byte buttons2;
            [FieldOffset(6)] public byte buttons3;
            [FieldOffset(7)] public byte l2;
            [FieldOffset(8)] public byte r2;
            public FourCC format => new FourCC('D', '4', 'V', 'S');
        }

        // Overlay with the pad state on the frame, set by the 'overlay' command.
        // br/tr/tl/bl: bottom right / top right / top left / bottom left.
        public static bool OverlayOn = true;
        public static string OverlayCorner = "br";
        public static float OverlayScale = 1f;

        // Test framework callbacks for query and shot
        public Func<string> GameState; // extra words on state, e.g. current selector
        public Func<string> Targets;   // list of clickable targets from last frame (for click by name)
        public Func<string, string> Record; // record start <file>/record stop/record status
        public Func<string, string> Music;  // on/off/status
        public Action<string> Shot;    // save a screenshot to the given path
    }
}
