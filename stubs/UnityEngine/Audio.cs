// Stand-in for the Unity engine (audio: clips, sources, settings), written from the callers in OpenAT.View.
using System;

namespace UnityEngine
{
    public enum AudioSpeakerMode { Mono, Stereo }

    /// <summary>The output is fixed: 48000 Hz stereo. Nothing is sent to a sound card.</summary>
    public static class AudioSettings
    {
        public delegate void AudioConfigurationChangeHandler(bool deviceWasChanged);
#pragma warning disable CS0067 // the output never changes
        public static event AudioConfigurationChangeHandler OnAudioConfigurationChanged;
#pragma warning restore CS0067
        public static int outputSampleRate => 48000;
        public static AudioSpeakerMode speakerMode => AudioSpeakerMode.Stereo;
    }

    public sealed class AudioClip : Object
    {
        public delegate void PCMReaderCallback(float[] data);

        internal int Samples, Channels, Frequency;
        internal bool Stream;
        internal PCMReaderCallback Reader;
        internal float[] Data;

        /// <summary>Seconds: samples / frequency.</summary>
        public float length => Frequency > 0 ? (float)Samples / Frequency : 0f;

        public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream) =>
            Create(name, lengthSamples, channels, frequency, stream, null);

        /// <summary>A streamed clip asks the callback for its samples while it plays.</summary>
        public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream, PCMReaderCallback pcmreadercallback) =>
            new AudioClip { name = name, Samples = lengthSamples, Channels = channels, Frequency = frequency, Stream = stream, Reader = pcmreadercallback };

        public bool SetData(float[] data, int offsetSamples)
        {
            Data ??= new float[Samples * Channels];
            int at = offsetSamples * Channels;
            Array.Copy(data, 0, Data, at, Math.Min(data.Length, Data.Length - at));
            return true;
        }
    }

    /// <summary>Plays by the clock: the position moves on with each frame's time, and a clip that is
    /// not looped stops at its end.</summary>
    public sealed class AudioSource : Component
    {
        double _position;

        public AudioClip clip { get; set; }
        public float volume { get; set; } = 1f;
        public bool loop { get; set; }
        public bool playOnAwake { get; set; } = true;
        public float spatialBlend { get; set; }
        public int priority { get; set; } = 128;
        public bool isPlaying { get; private set; }
        public int timeSamples => (int)_position;

        public void Play()
        {
            _position = 0;
            isPlaying = clip != null;
        }

        public void Stop()
        {
            _position = 0;
            isPlaying = false;
        }

        /// <summary>Fire and forget: it leaves the source's own clip and position alone.</summary>
        public void PlayOneShot(AudioClip clip, float volumeScale) { }

        internal void Advance(float seconds)
        {
            if (!isPlaying || clip == null) return;
            double before = _position;
            _position += seconds * clip.Frequency;
            int frames = (int)_position - (int)before;
            if (clip.Stream && clip.Reader != null && frames > 0) clip.Reader(new float[frames * clip.Channels]);
            if (_position < clip.Samples) return;
            if (loop && clip.Samples > 0) _position %= clip.Samples;
            else Stop();
        }

        internal static void AdvanceAll(float seconds)
        {
            foreach (Component c in Live.ToArray())
                if (c is AudioSource s) s.Advance(seconds);
        }
    }

    public sealed class AudioListener : Component
    {
        public static float volume { get; set; } = 1f;
    }
}
