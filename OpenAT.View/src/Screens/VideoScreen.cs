/*
 * Plays a video file frame by frame into a texture and hands over to the screen built by the next
 * factory when the video ends, fails or is skipped. OnEnter opens the file, stops the music and,
 * when there is sound, starts a streamed AudioClip. Each decoded frame pushes its samples into a
 * shared queue, which the audio thread drains in OnRead under a lock. Update advances frames at
 * the video's rate. OnExit removes the audio source and texture and restarts title music when the
 * MIDI option is on.
 */
using System;
using OpenAT.Formats;
using OpenAT.View.Render;
using OpenAT.View.UI;
using UnityEngine;

namespace OpenAT.View.Screens
{
    /// <summary>
    /// Plays a Smacker video (the intro by default) centred on black, frame by frame,
    /// with its sound streamed into an AudioSource. A click or Escape skips it.
    /// </summary>
    [ScreenName("intro")]
    public sealed class VideoScreen : GameScreen
    {
        readonly string _file;
        readonly Func<GameScreen> _next;
        SmackerVideo _video;
        Texture2D _tex;
        byte[] _rgba;
        float _frameTimer;
        AudioSource _src;
        /// <summary>
        /// Guards Done, so the next screen is created and set only once, even when a skip and the
        /// end of the video come together.
        /// </summary>
        bool _done;

        public VideoScreen() : this("intro/intro.smk", () => new MainMenuScreen()) { }

        public VideoScreen(string file, Func<GameScreen> next)
        {
            _file = file;
            _next = next;
        }

        public override void OnEnter()
        {
            // A missing or unreadable file goes straight to the next screen and leaves _video
            // null, so Update does nothing.
            string path = Assets.Install.Find(_file);
            if (path == null)
            {
                Done();
                return;
            }
            try
            {
                _video = SmackerVideo.Open(path);
            }
            catch (Exception ex)
            {
                Debug.LogWarning("OpenAT: " + _file + ": " + ex.Message);
                Done();
                return;
            }
            App.Music?.Stop();
            _tex = new Texture2D(_video.Width, _video.DisplayHeight, TextureFormat.RGBA32, false);
            _tex.filterMode = FilterMode.Point;
            _rgba = new byte[_video.Width * _video.DisplayHeight * 4];
            if (_video.HasAudio && _video.SampleRate > 0)
            {
                _channels = Mathf.Max(1, _video.Channels);
                // The streamed clip is an hour long, and that length only bounds playback: OnRead
                // supplies the samples and pads with silence when the queue is empty.
                AudioClip clip = AudioClip.Create("smk-audio", _video.SampleRate * 3600, _channels,
                    _video.SampleRate, true, OnRead);
                _src = App.gameObject.AddComponent<AudioSource>();
                _src.clip = clip;
                _src.loop = false;
                _src.volume = App.Audio.EffectsVolume;
                _src.Play();
            }
            NextFrame();
        }

        /// <summary>
        /// Interleaved samples waiting for the audio thread; NextFrame fills it and OnRead drains
        /// it, both under _lock.
        /// </summary>
        readonly System.Collections.Generic.Queue<float> _audio = new System.Collections.Generic.Queue<float>();
        readonly object _lock = new object();
        int _channels = 1;

        void OnRead(float[] data)
        {
            lock (_lock)
            {
                for (int i = 0; i < data.Length; i++)
                {
                    data[i] = _audio.Count > 0 ? _audio.Dequeue() : 0f;
                }
            }
        }

        void NextFrame()
        {
            if (!_video.DecodeNextFrame())
            {
                Done();
                return;
            }
            short[] pcm = _video.LastAudio;
            if (_src != null && pcm != null && pcm.Length > 0)
            {
                lock (_lock)
                {
                    foreach (short v in pcm)
                    {
                        // Scales 16-bit samples into the -1..1 range, so 16384 becomes 0.5.
                        _audio.Enqueue(v / 32768f);
                    }
                }
            }
            byte[] idx = _video.Indices;
            uint[] pal = _video.Palette;
            int w = _video.Width;
            int h = _video.DisplayHeight;
            // When the display height differs from the stored height, each source row is doubled.
            // Display row 5 reads source row 2, and in a Y-interlaced video it is an odd line, so
            // it stays black.
            bool deinterlace = h != _video.Height;
            for (int y = 0; y < h; y++)
            {
                int src = deinterlace ? y >> 1 : y;
                bool odd = deinterlace && _video.IsYInterlaced && (y & 1) == 1;
                for (int x = 0; x < w; x++)
                {
                    // Odd lines of a Y-interlaced frame stay black.
                    uint c = odd ? 0xff000000u : pal[idx[src * w + x]];
                    int o = (y * w + x) * 4;
                    // The palette entry is unpacked low byte first into R, G and B, with alpha
                    // forced opaque.
                    _rgba[o] = (byte)c;
                    _rgba[o + 1] = (byte)(c >> 8);
                    _rgba[o + 2] = (byte)(c >> 16);
                    _rgba[o + 3] = 255;
                }
            }
            _tex.LoadRawTextureData(_rgba);
            _tex.Apply(false, false);
        }

        void Done()
        {
            if (_done)
            {
                return;
            }
            _done = true;
            App.Screens.Set(_next());
        }

        public override void Update(InputState input, float dt)
        {
            if (_video == null || _done)
            {
                return;
            }
            if (input.LeftDown || input.RightDown || input.Escape)
            {
                Done();
                return;
            }
            _frameTimer += dt;
            // FrameRate is clamped to at least 1, so a 15 fps video gives a frame time of about
            // 0.067 s.
            float frame = (float)(1.0 / Math.Max(1d, _video.FrameRate));
            int guard = 0;
            // At most three frames are decoded per Update; after a longer stall the timer is reset
            // instead of catching up in a burst.
            while (_frameTimer >= frame && guard++ < 3 && !_done)
            {
                _frameTimer -= frame;
                NextFrame();
            }
            if (guard >= 3)
            {
                _frameTimer = 0f;
            }
        }

        public override void Draw(Screen2D s)
        {
            if (_tex == null)
            {
                return;
            }
            s.Draw(_tex, (s.Width - _tex.width) / 2, (s.Height - _tex.height) / 2);
        }

        public override void OnExit()
        {
            if (_src != null)
            {
                _src.Stop();
                UnityEngine.Object.Destroy(_src);
            }
            if (_tex != null)
            {
                UnityEngine.Object.Destroy(_tex);
            }
            if (PlayerPrefs.GetInt("OpenAT.Opt.Midi", 1) != 0)
            {
                App.Music?.Play("SOUND/title.mid", true);
            }
        }
    }
}
