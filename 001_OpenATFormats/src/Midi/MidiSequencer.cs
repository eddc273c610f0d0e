using System;

namespace OpenAT.Formats.Midi
{
    /// <summary>
    /// Plays a <see cref="MidiFile"/> through a <see cref="MidiSynth"/>: the music player loads a
    /// file, starts it and pulls the sound from the audio thread with <see cref="Render"/>.
    /// Declared here for the music player; stepping through the file's events is still to come,
    /// so a loaded file plays as silence.
    /// </summary>
    public sealed class MidiSequencer
    {
        readonly MidiSynth _synth;
        MidiFile _file;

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
        public double PositionSeconds { get; private set; }
        public double DurationSeconds { get; private set; }

        public void Load(MidiFile file)
        {
            _file = file;
            IsPlaying = false;
            PositionSeconds = 0;
            DurationSeconds = 0;
        }

        public void Play(bool loop)
        {
            Loop = loop;
            IsPlaying = _file != null;
        }

        /// <summary>Stops playing; with <paramref name="release"/> the sounding notes fade out, else they are cut.</summary>
        public void Stop(bool release)
        {
            IsPlaying = false;
            if (release) _synth.AllNotesOff();
            else _synth.AllSoundOff();
        }

        /// <summary>Mixes <paramref name="frames"/> frames into the buffer, interleaved at <paramref name="channels"/> samples per frame.</summary>
        public void Render(float[] buffer, int offset, int frames, int channels)
        {
            _synth.Render(buffer, offset, frames, channels);
        }
    }
}
