using OpenAT.Formats;
using OpenAT.Sim;
using OpenAT.Sim.Data;
using UnityEngine;

namespace OpenAT.View.Boot
{
    public sealed class GameSession
    {
        public readonly World World;
        public readonly SimDriver Driver;
        int _ticks;
        readonly FramePacer _pacer = new FramePacer();
        int _tickFrame = -1;
        public bool HoldTime;
        static readonly bool NoPacing = System.Array.IndexOf(System.Environment.GetCommandLineArgs(), "-openat-nopacing") >= 0;

        public GameSession(World world)
        {
            World = world;
            Extras.ApplyTo(world.Options);
            ApplyCommandLine(world.Options);
            Driver = new SimDriver(world);
        }

        public Player Local => World.Local;

        /// <summary>Новая игра. Без заданных опций они берутся из модов игры,
        /// поверх них ставятся -openat-option из командной строки.</summary>
        public static GameSession NewGame(GameAssets assets, NewGameSettings settings, GameOptions options = null)
        {
            GameData d = assets.GameData;
            // Given options are kept as they are, and command-line switches still go on top of
            // them.
            options = options ?? d?.Mods?.CreateOptions(); // по умолчанию - опции модов: CLI ниже ставит -openat-option поверх
            return new GameSession(World.NewGame(d, settings, ApplyCommandLine(options ?? new GameOptions())));
        }

        // Переключатели из командной строки: -openat-option Имя[=false] включает или
        // выключает булево поле GameOptions с этим именем.
        static GameOptions ApplyCommandLine(GameOptions o)
        {
            var args = System.Environment.GetCommandLineArgs();
            // i + 1 < length so the switch always has a value after it; a trailing -openat-option
            // is ignored.
            for (int i = 0; i + 1 < args.Length; i++)
                if (args[i] == "-openat-option")
                {
                    var kv = args[i + 1].Split('=');
                    var f = typeof(GameOptions).GetField(kv[0]);
                    if (f == null || f.FieldType != typeof(bool)) Debug.LogWarning("OpenAT: unknown option " + kv[0]);
                    else
                    {
                        // Any value other than exactly false turns the option on, and so does a
                        // bare name.
                        bool on = kv.Length < 2 || kv[1] != "false";
                        f.SetValue(o, on);
                        Debug.Log("OpenAT: option " + kv[0] + " = " + on);
                    }
                }
            return o;
        }

        /// <summary>
        /// Zero on frames where Update did not run, so a reading does not show the last frame's
        /// ticks again.
        /// </summary>
        public int TicksThisFrame => _tickFrame == Time.frameCount ? _ticks : 0;
        public void Update(float realSeconds)
        {
            // HoldTime freezes the simulation; frame time is dropped, not saved up.
            if (HoldTime) return;
            double ms = realSeconds * 1000;
            if (!NoPacing) // время кадра выравнивается по частоте экрана и targetFrameRate
                ms = _pacer.Pace(ms, DisplayPeriodMs(), TargetPeriodMs());
            _ticks = Driver.Advance(ms);
            _tickFrame = Time.frameCount;
        }

        /// <summary>Период кадра при vSync в мс; без vSync или без частоты экрана 0.</summary>
        static double DisplayPeriodMs()
        {
            int vs = QualitySettings.vSyncCount;
            double hz = Screen.currentResolution.refreshRateRatio.value;
            // vSyncCount 2 at 60 Hz gives 33.3 ms; a rate of 1 or lower counts as unknown.
            return vs > 0 && hz > 1 ? 1000.0 * vs / hz : 0;
        }

        static double TargetPeriodMs()
        {
            int t = Application.targetFrameRate;
            return t > 0 ? 1000.0 / t : 0;
        }
    }
}
