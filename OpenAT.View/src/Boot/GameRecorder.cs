using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.Threading;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.LowLevel;
using UnityEngine.Rendering;
using Debug = UnityEngine.Debug;

namespace OpenAT.View.Boot
{
    /// <summary>Записывает видео из игры в mp4 прямо из видеопамяти, асинхронно.
    /// Кадр уходит в ffmpeg. Заодно снимается звук: то, что идёт в колонки,
    /// пишется в WAV, и .mp4 получается сразу со звуком.
    /// Хотя бы такой способ проверить, что сыграло в игре.</summary>
    public sealed class GameRecorder
    {
        public bool Recording { get; private set; }
        public string Status { get; private set; } = "idle";

        string _out, _tmpVideo, _wav;
        int _fps, _w, _h;
        float _start;
        long _written;            // сколько кадров уже отдано ffmpeg
        Process _ffmpeg;
        Stream _pipe;             // stdin ffmpeg; ему пишет только свой поток
        Thread _writer;
        // Кадр и сколько раз подряд его записать.
        BlockingCollection<ValueTuple<byte[], int>> _frames;
        int _owed; // кадры, не влезшие в полную очередь: засчитать их со следующим, а не терять
        AudioTap _tap;

        /// <summary>
        /// OPENAT_FFMPEG, if set and not empty, gives the ffmpeg path; otherwise ffmpeg is looked
        /// up on PATH.
        /// </summary>
        static string Ffmpeg => Environment.GetEnvironmentVariable("OPENAT_FFMPEG") is { Length: > 0 } ff ? ff : "ffmpeg";

        /// <summary>
        /// Only double quotes are escaped, enough for a path inside quotes on the command line.
        /// </summary>
        static string Arg(string s) => s.Replace("\"", "\\\"");

        /// <summary>Начать запись кадров из rt. Нечётные размеры обрезаются
        /// фильтром crop: кодеку нужны чётные.</summary>
        public string Start(RenderTexture rt, string path, int fps)
        {
            if (Recording) return "error already recording to " + _out;
            if (rt == null) return "error no frame";
            _fps = Mathf.Clamp(fps, 10, 60);
            // Clearing the low bit rounds each size down to even, e.g. 1281x721 becomes 1280x720;
            // ffmpeg still gets the full rt size as input and crops.
            _w = rt.width & ~1; _h = rt.height & ~1;
            _out = Path.GetFullPath(path);
            Directory.CreateDirectory(Path.GetDirectoryName(_out));
            _tmpVideo = _out + ".video.mp4";
            _wav = Path.ChangeExtension(_out, ".wav");
            try
            {
                // Кадр из RenderTexture читается перевёрнутым, vflip ставит его как
                // на экране; crop — до чётных размеров.
                var si = new ProcessStartInfo(Ffmpeg,
                    $"-y -loglevel error -f rawvideo -pix_fmt rgba -s {rt.width}x{rt.height} -r {_fps} -i - "
                    + $"-vf \"vflip,crop={_w}:{_h}:0:0{Pad()}\" -c:v libx264 -preset veryfast -crf 16 -pix_fmt yuv420p \"{Arg(_tmpVideo)}\"")
                {
                    UseShellExecute = false, RedirectStandardInput = true, CreateNoWindow = true
                };
                _ffmpeg = Process.Start(si);
                _pipe = _ffmpeg.StandardInput.BaseStream;
            }
            catch (Exception e) { return "error cannot start ffmpeg (" + Ffmpeg + "): " + e.Message; }

            // Sound needs an AudioListener in the scene; a second Start reuses the AudioTap
            // already on it.
            _tap = AudioTap.Attach();
            if (_tap == null) Debug.LogWarning("OpenAT recorder: no audio listener, recording without sound");
            else _tap.Begin(_wav);

            _written = 0; _owed = 0;
            // Bounded to 24 frames so a slow encoder costs dropped duplicates, not unbounded
            // memory.
            _frames = new BlockingCollection<ValueTuple<byte[], int>>(24);
            _start = Time.realtimeSinceStartup;
            Recording = true;
            _writer = new Thread(WriteLoop) { IsBackground = true, Name = "OpenAT recorder" };
            _writer.Start();
            Status = "recording " + _out + " " + _w + "x" + _h + " @" + _fps;
            Debug.Log("OpenAT recorder: " + Status);
            return "ok " + Status;
        }

        string Pad()
        {
            // Если экран чуть больше кадра, кадр дополняется до размера экрана по центру.
            int sw = Screen.width & ~1, sh = Screen.height & ~1;
            // Padding is added only when the screen is larger by 16 pixels or less in each axis
            // and differs in at least one; otherwise the cropped size stays.
            return sw >= _w && sh >= _h && sw - _w <= 16 && sh - _h <= 16 && (sw != _w || sh != _h)
                ? $",pad={sw}:{sh}:(ow-iw)/2:(oh-ih)/2" : "";
        }

        void WriteLoop()
        {
            try
            {
                foreach (var (buf, n) in _frames.GetConsumingEnumerable())
                    for (int i = 0; i < n; i++) _pipe.Write(buf, 0, buf.Length);
            }
            catch (Exception e) { Debug.LogError("OpenAT recorder: writing frames failed: " + e.Message); }
        }

        /// <summary>Вызвать из LateUpdate, когда кадр уже в RenderTexture. Сколько кадров
        /// должно быть к этому моменту, считается по реальному времени, так что в файле
        /// запись идёт равномерно при любой фактической частоте LateUpdate.</summary>
        public void Capture(RenderTexture rt)
        {
            if (!Recording || rt == null) return;
            // Frames due so far by wall clock, counting the first at time zero: 2.5 s at 30 fps
            // gives 76, so a slow LateUpdate makes the gap up by repeating one frame.
            long want = (long)((Time.realtimeSinceStartup - _start) * _fps) + 1;
            if (want <= _written) return;
            // count is how many times this one readback is written, so the file keeps real-time
            // length when the game drops frames.
            int count = (int)(want - _written);
            // _written moves forward at request time, not on completion, so the next call does not
            // ask again for the same slots.
            _written = want;
            AsyncGPUReadback.Request(rt, 0, TextureFormat.RGBA32, req =>
            {
                if (req.hasError || !Recording) return;
                var buf = req.GetData<byte>(0).ToArray();
                // The callback runs on the main thread, so _owed is only touched there; a full
                // queue of 24 frames moves the count onto the next frame instead of blocking the
                // game.
                if (!_frames.TryAdd((buf, count + _owed))) { _owed += count; return; } // полно: запишем со следующим
                _owed = 0;
            });
        }

        /// <summary>Остановить запись и собрать файл. ffmpeg и склейка идут в фоновом
        /// потоке; когда файл готов, Status начинается с 'done'.</summary>
        public string Stop()
        {
            if (!Recording) return "error not recording";
            Recording = false;
            // Readbacks still in flight finish here, and with Recording already false their
            // callbacks add nothing after CompleteAdding.
            AsyncGPUReadback.WaitAllRequests();
            float seconds = Time.realtimeSinceStartup - _start;
            _tap?.End();
            // Ends GetConsumingEnumerable in the writer once the queue drains, so the Join below
            // returns.
            _frames.CompleteAdding();
            Status = "finishing " + _out;
            string outPath = _out, tmp = _tmpVideo, wav = _wav;
            // Fields are copied into locals because a new Start may overwrite them while this
            // thread is still finishing.
            var ff = _ffmpeg; var pipe = _pipe; var writer = _writer;
            bool sound = _tap != null;
            new Thread(() =>
            {
                try
                {
                    writer.Join();
                    // Closing stdin gives ffmpeg end of input; only then does it finish the mp4
                    // and exit.
                    pipe.Close(); ff.WaitForExit();
                    if (sound)
                    {
                        // Звук (AAC) и видео в один файл, видео копируется без перекодирования.
                        var mx = Process.Start(new ProcessStartInfo(Ffmpeg,
                            $"-y -loglevel error -i \"{Arg(tmp)}\" -i \"{Arg(wav)}\" -c:v copy -c:a aac -b:a 192k -shortest \"{Arg(outPath)}\"")
                        { UseShellExecute = false, CreateNoWindow = true });
                        mx.WaitForExit();
                        if (mx.ExitCode == 0) File.Delete(tmp); // при неудаче временный файл остаётся на месте
                    }
                    else
                    {
                        // File.Move does not overwrite, so an old file at the target is removed
                        // first.
                        if (File.Exists(outPath)) File.Delete(outPath);
                        File.Move(tmp, outPath);
                    }
                    Status = "done " + outPath + " (" + seconds.ToString("0.0") + " s" + (sound ? ", sound in " + Path.GetFileName(wav) + " too" : ", no sound") + ")";
                }
                catch (Exception e) { Status = "error finishing: " + e.Message; }
                Debug.Log("OpenAT recorder: " + Status);
            }) { IsBackground = true }.Start();
            return "ok stopping, " + seconds.ToString("0.0") + " s; ask 'record status' until it says done";
        }

        /// <summary>Перехватывает то, что игра играет: компонент на AudioListener
        /// получает звук в OnAudioFilterRead и пишет его в WAV, 16 бит.</summary>
        sealed class AudioTap : MonoBehaviour
        {
            readonly object _lock = new object();
            FileStream _file;
            int _channels = 2, _rate;
            long _samples;
            byte[] _buf = new byte[0];

            public static AudioTap Attach()
            {
                var l = FindAnyObjectByType<AudioListener>();
                return l == null ? null : l.GetComponent<AudioTap>() ?? l.gameObject.AddComponent<AudioTap>();
            }

            public void Begin(string path)
            {
                lock (_lock)
                {
                    _rate = AudioSettings.outputSampleRate;
                    _channels = AudioSettings.speakerMode == AudioSpeakerMode.Mono ? 1 : 2;
                    // The WAV path sits next to the mp4 and is kept after mixing.
                    _file = new FileStream(path, FileMode.Create, FileAccess.Write);
                    // 44 zero bytes hold the place of the RIFF header, which needs the final size
                    // and is filled in by End.
                    _file.Write(new byte[44], 0, 44); // заголовок записывается в конце
                    _samples = 0;
                }
            }

            void OnAudioFilterRead(float[] data, int channels) // поток аудио
            {
                lock (_lock)
                {
                    if (_file == null) return; // записи нет, звук идёт в колонки как есть
                    // The channel count comes from the real buffer, because speakerMode does not
                    // always match what the filter receives.
                    _channels = channels;
                    if (_buf.Length < data.Length * 2) _buf = new byte[data.Length * 2];
                    for (int i = 0; i < data.Length; i++)
                    {
                        // Samples beyond -1..1 are clamped so they saturate instead of wrapping
                        // around in short.
                        short v = (short)Mathf.Clamp(Mathf.RoundToInt(data[i] * 32767f), -32768, 32767);
                        _buf[2 * i] = (byte)v;
                        _buf[2 * i + 1] = (byte)(v >> 8);
                    }
                    _file.Write(_buf, 0, data.Length * 2);
                    _samples += data.Length;
                }
            }

            public void End()
            {
                lock (_lock)
                {
                    if (_file == null) return;
                    // Each sample is 2 bytes across all channels; the size fields are int, so the
                    // header is right only below 2 GB of data.
                    long bytes = _samples * 2;
                    _file.Seek(0, SeekOrigin.Begin);
                    var w = new BinaryWriter(_file);
                    w.Write(new byte[] { (byte)'R', (byte)'I', (byte)'F', (byte)'F' }); w.Write((int)(36 + bytes));
                    w.Write(new byte[] { (byte)'W', (byte)'A', (byte)'V', (byte)'E', (byte)'f', (byte)'m', (byte)'t', (byte)' ' });
                    w.Write(16); w.Write((short)1); w.Write((short)_channels); w.Write(_rate);
                    // Byte rate and block align for 16-bit PCM: 48000 Hz stereo gives 192000 and
                    // 4.
                    w.Write(_rate * _channels * 2); w.Write((short)(_channels * 2)); w.Write((short)16);
                    w.Write(new byte[] { (byte)'d', (byte)'a', (byte)'t', (byte)'a' }); w.Write((int)bytes);
                    w.Flush(); _file.Close();
                    _file = null;
                }
            }
        }
    }
}
