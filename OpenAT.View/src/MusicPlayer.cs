/*
 * Plays MIDI music by rendering it into the audio buffer of a looping AudioSource. Play resolves
 * the file, parses it and starts a lazily built sequencer. Each audio-thread OnAudioFilterRead
 * call then fills the buffer from that sequencer. The sound bank is loaded once, but the sequencer
 * is tied to the output sample rate, so a device change discards it and replays the remembered
 * file and loop flag on a new one. Stop clears that remembered file, so a later rate change stays
 * silent.
 */
using System;
using OpenAT.Formats.Midi;
using OpenAT.View.Boot;
using UnityEngine;

namespace OpenAT.View
{
    /// <summary>
    /// Drives the original MIDI music as a synthesized PCM stream. The
    /// sequencer renders into audio-thread callbacks; no per-frame allocation.
    /// </summary>
    public sealed class MusicPlayer : MonoBehaviour
    {
        public GameAssets Assets;
        /// <summary>Optional original bank file.</summary>
        public string SoundBankPath;
        /// <summary>Voice budget handed to the sequencer.</summary>
        public int MaxVoices = 64;

        AudioSource _source;
        MidiSequencer _seq;
        SoundBank _bank;
        int _rate;
        float _volume = 1f;

        public string Current { get; private set; }
        public bool IsPlaying => _seq != null && _seq.IsPlaying;
        public double PositionSeconds => _seq?.PositionSeconds ?? 0;
        public double DurationSeconds => _seq?.DurationSeconds ?? 0;
        public SoundBank Bank => _bank;
        public float Volume
        {
            get => _volume;
            set
            {
                // Negative values become 0 and there is no upper limit; with no sequencer yet,
                // EnsureSequencer applies the value when it builds one.
                _volume = Mathf.Max(0f, value);
                if (_seq != null) _seq.Volume = _volume;
            }
        }

        public static MusicPlayer Create(Transform parent, GameAssets assets)
        {
            var go = new GameObject("OpenAT Music");
            go.transform.SetParent(parent, false);
            // The AudioSource is added before MusicPlayer so that Awake finds it, and Assets is
            // assigned only after Awake has already run.
            go.AddComponent<AudioSource>();
            var p = go.AddComponent<MusicPlayer>();
            p.Assets = assets;
            return p;
        }

        void Awake()
        {
            _source = GetComponent<AudioSource>();
            if (_source == null) _source = gameObject.AddComponent<AudioSource>();
            _source.playOnAwake = false;
            _source.loop = true;
            _source.spatialBlend = 0;
            _source.priority = 0;
            _source.volume = 1;
            _rate = AudioSettings.outputSampleRate;
            // content is ignored: OnAudioFilterRead replaces the buffer
            _source.clip = AudioClip.Create("OpenAT music carrier", _rate, 2, _rate, false);
            AudioSettings.OnAudioConfigurationChanged += OnAudioConfigurationChanged;
        }

        void OnDestroy()
        {
            AudioSettings.OnAudioConfigurationChanged -= OnAudioConfigurationChanged;
            _seq = null;
        }

        /// <summary>
        /// Build the sequencer and load the sound bank before the first
        /// track starts.
        /// </summary>
        public void Preload() => EnsureSequencer();

        public void Play(string relativePathInInstall, bool loop)
        {
            if (string.IsNullOrEmpty(relativePathInInstall)) { Stop(); return; }
            // Asking again for the running track (case-insensitive) only updates its loop flag and
            // does not restart it.
            if (IsPlaying && string.Equals(Current, relativePathInInstall, StringComparison.OrdinalIgnoreCase))
            {
                _seq.Loop = loop; return;
            }
            string path = Assets?.Install?.Find(relativePathInInstall);
            // Falls back to treating the argument as a direct file path when the install lookup
            // finds nothing.
            if (path == null && System.IO.File.Exists(relativePathInInstall)) path = relativePathInInstall;
            if (path == null) { Debug.LogWarning("OpenAT: missing music " + relativePathInInstall); return; }
            MidiFile file;
            // A parse failure returns before the sequencer is touched, so any current track keeps
            // playing.
            try { file = MidiFile.Load(path); }
            catch (Exception e) { Debug.LogWarning("OpenAT: cannot read music " + relativePathInInstall + ": " + e.Message); return; }

            EnsureSequencer();
            _seq.Load(file);
            _seq.Volume = _volume;
            _seq.Play(loop);
            _currentFile = file;
            _currentLoop = loop;
            Current = relativePathInInstall;
            if (!_source.isPlaying) _source.Play();
        }

        // remembered for rebuilding at the new output rate after a device switch
        MidiFile _currentFile;
        bool _currentLoop;

        public void Stop()
        {
            // Clearing _currentFile keeps a later device change from restarting music that was
            // stopped.
            _seq?.Stop(false);
            Current = null;
            _currentFile = null;
        }

        void EnsureSequencer()
        {
            if (_seq != null) return;
            // The bank does not depend on the sample rate, so it survives sequencer rebuilds and
            // is loaded at most once.
            if (_bank == null)
            {
                _bank = SoundBank.LoadBest(SoundBankPath,
                    msg => Debug.LogWarning("OpenAT: " + msg));
                Debug.Log($"OpenAT: music sound bank {_bank.Kind} '{_bank.Name}' ({_bank.Instruments.Count} instruments)");
            }
            _seq = new MidiSequencer(_bank, _rate, MaxVoices) { Volume = _volume };
        }

        /// <summary>
        /// Output rate changed (sound card switched/unplugged): rebuild the
        /// synth at the new rate and keep playing, so the music stays in tune.
        /// </summary>
        void OnAudioConfigurationChanged(bool deviceWasChanged)
        {
            int rate = AudioSettings.outputSampleRate;
            // An unchanged or non-positive rate leaves the running synth alone.
            if (rate == _rate || rate <= 0) return;
            _rate = rate;
            _seq = null;                           // the sequencer bakes the rate in
            if (_source != null)
            {
                _source.clip = AudioClip.Create("OpenAT music carrier", _rate, 2, _rate, false);
                if (_currentFile != null) _source.Play();
            }
            if (_currentFile != null)
            {
                // The new sequencer receives only the file and loop flag, not the old playback
                // position.
                EnsureSequencer();
                _seq.Load(_currentFile);
                _seq.Play(_currentLoop);
            }
        }

        void OnAudioFilterRead(float[] data, int channels)
        {
            // The main thread can null _seq at any time in OnAudioConfigurationChanged or
            // OnDestroy, so the callback works on a local copy.
            var seq = _seq;
            if (seq == null || channels <= 0) return;
            // The buffer is interleaved, so its length divided by channels is the frame count:
            // 2048 floats in stereo give 1024 frames.
            seq.Render(data, 0, data.Length / channels, channels);
        }
    }
}
