using System;

namespace OpenAT.Formats.Midi
{
    /// <summary>
    /// Plays a <see cref="MidiFile"/> through a <see cref="MidiSynth"/>: the music player loads a
    /// file, starts it and pulls the sound from the audio thread with <see cref="Render"/>. Each
    /// event is handed to the synth at its own sample frame: a render is split at the events that
    /// fall inside it. Load, Play and Stop may come from another thread than Render.
    /// </summary>
    public sealed class MidiSequencer
    {
        readonly MidiSynth _synth;
        readonly object _lock = new object();
        MidiFile _file;
        MidiEvent[] _events = Array.Empty<MidiEvent>();
        /// <summary>Sample frame of each event, at the synth's rate.</summary>
        long[] _frames = Array.Empty<long>();
        long _endFrame, _pos;
        int _next;

        public MidiSequencer(SoundBank bank, int sampleRate, int maxVoices)
        {
            _synth = new MidiSynth(bank, sampleRate, maxVoices);
        }

        /// <summary>Output gain of the music.</summary>
        public float Volume
        {
            get => _synth.MasterVolume;
            set => _synth.MasterVolume = value;
        }

        /// <summary>Start again from the beginning when the end is reached.</summary>
        public bool Loop;
        public bool IsPlaying { get; private set; }
        public double PositionSeconds => (double)_pos / _synth.SampleRate;
        public double DurationSeconds { get; private set; }

        /// <summary>Takes the file and stands at its start, stopped; what was sounding is cut.</summary>
        public void Load(MidiFile file)
        {
            lock (_lock)
            {
                _file = file;
                IsPlaying = false;
                _events = file?.Events ?? Array.Empty<MidiEvent>();
                int rate = _synth.SampleRate;
                _frames = new long[_events.Length];
                for (int i = 0; i < _events.Length; i++) _frames[i] = (long)Math.Round(_events[i].Seconds * rate);
                DurationSeconds = file?.DurationSeconds ?? 0;
                _endFrame = (long)Math.Round(DurationSeconds * rate);
                Rewind();
            }
        }

        /// <summary>Plays the loaded file from its start.</summary>
        public void Play(bool loop)
        {
            lock (_lock)
            {
                Loop = loop;
                Rewind();
                IsPlaying = _file != null;
            }
        }

        /// <summary>Stops playing; with <paramref name="release"/> the sounding notes fade out, else they are cut.</summary>
        public void Stop(bool release)
        {
            lock (_lock)
            {
                IsPlaying = false;
                if (release) _synth.AllNotesOff();
                else _synth.AllSoundOff();
            }
        }

        /// <summary>Programs and controllers back to power-on, nothing sounding, at the first event.</summary>
        void Rewind()
        {
            _synth.Reset();
            _synth.ResetPeak();
            _pos = 0;
            _next = 0;
        }

        /// <summary>Mixes <paramref name="frames"/> frames into the buffer, interleaved at <paramref name="channels"/> samples per frame.</summary>
        public void Render(float[] buffer, int offset, int frames, int channels)
        {
            if (channels < 1) return;
            lock (_lock)
            {
                while (frames > 0)
                {
                    int run = frames;
                    if (IsPlaying)
                    {
                        // the events due by now go to the synth before the frames that follow them
                        while (_next < _events.Length && _frames[_next] <= _pos)
                        {
                            ref readonly MidiEvent e = ref _events[_next++];
                            _synth.Process(e.Status, e.Data1, e.Data2);
                        }
                        if (_next >= _events.Length && _pos >= _endFrame)
                        {
                            // the end: round again from the first event, or stop; notes still
                            // held ring out either way
                            _synth.AllNotesOff();
                            if (Loop && _endFrame > 0) { _pos = 0; _next = 0; continue; }
                            IsPlaying = false;
                        }
                        else
                        {
                            long until = _next < _events.Length ? Math.Min(_frames[_next], _endFrame) : _endFrame;
                            if (until > _pos) run = (int)Math.Min(run, until - _pos);
                        }
                    }
                    _synth.Render(buffer, offset, run, channels);
                    if (IsPlaying) _pos += run;
                    offset += run * channels;
                    frames -= run;
                }
            }
        }
    }
}
