using System.Collections.Generic;
using OpenAT.View.Boot;
using UnityEngine;

namespace OpenAT.View
{
    /// <summary>
    /// Effect sounds (click/denied buzz) and the speech channel. Drop into a
    /// scene with an AudioListener; assets load lazily so missing sound files
    /// simply stay silent.
    /// </summary>
    public sealed class GameAudio : MonoBehaviour
    {
        public float EffectsVolume = 1f;
        public float VoiceVolume = 1f;
        /// <summary>Gain of the ambient sounds.</summary>
        public float AmbienceVolume = 1f;

        public const string PrefEffects = "OpenAT.EffectsVolume";
        public const string PrefVoice = "OpenAT.VoiceVolume";
        public const string PrefAmbience = "OpenAT.AmbienceVolume";

        public GameAssets Assets;

        AudioSource _fx, _voice;
        readonly List<AudioSource> _loops = new List<AudioSource>();

        void Awake()
        {
            _fx = gameObject.AddComponent<AudioSource>();
            _voice = gameObject.AddComponent<AudioSource>();
            _fx.playOnAwake = _voice.playOnAwake = false;
            // Stored volumes come back from PlayerPrefs, defaulting to full gain when nothing has
            // been saved yet.
            EffectsVolume = PlayerPrefs.GetFloat(PrefEffects, 1f);
            VoiceVolume = PlayerPrefs.GetFloat(PrefVoice, 1f);
            AmbienceVolume = PlayerPrefs.GetFloat(PrefAmbience, 1f);
        }

        /// <summary>Options -> OK persistence, read back by the next GameAudio.</summary>
        public void SaveVolumes()
        {
            PlayerPrefs.SetFloat(PrefEffects, EffectsVolume);
            PlayerPrefs.SetFloat(PrefVoice, VoiceVolume);
            PlayerPrefs.SetFloat(PrefAmbience, AmbienceVolume);
            // Save flushes to disk now rather than waiting for a normal quit.
            PlayerPrefs.Save();
        }

        public void Play(string path, float volume = 1f)
        {
            var clip = Assets?.Sound(path);
            if (clip != null) _fx.PlayOneShot(clip, volume * EffectsVolume);
        }

        public void PlayAmbient(string path, float volume = 1f)
        {
            var clip = Assets?.Sound(path);
            // Ambient one-shots share the effects source but are scaled by the ambience gain, not
            // the effects gain.
            if (clip != null) _fx.PlayOneShot(clip, volume * AmbienceVolume);
        }

        public void PlayVoice(string path)
        {
            var clip = Assets?.Sound(path);
            if (clip != null) PlayVoice(clip);
        }

        public void PlayVoice(AudioClip clip)
        {
            // Only one voice line plays at a time: a new clip cuts off the one still running.
            _voice.Stop();
            _voice.clip = clip;
            _voice.volume = VoiceVolume;
            _voice.Play();
        }

        /// <summary>Is a voice clip still playing?</summary>
        public bool VoicePlaying => _voice.isPlaying;

        /// <summary>The clip being voiced and how far into it we are, so the
        /// dialog window can find its lip-sync data.</summary>
        public int VoiceSample => _voice.isPlaying ? _voice.timeSamples : 0;
        public AudioClip VoiceClip => _voice.clip;

        public void StopVoice() => _voice.Stop();

        public void Click() => Play("SOUND/CLICK.RAW");

        /// <summary>A looping ambient source (engine of a moving village
        /// helicopter); the caller stops it when the object leaves.</summary>
        public AudioSource PlayLoop(string path, float volume)
        {
            var clip = Assets?.Sound(path);
            if (clip == null) return null;
            // Each loop gets its own source so it can be stopped and destroyed without touching
            // the other sounds.
            var src = gameObject.AddComponent<AudioSource>();
            src.clip = clip;
            src.loop = true;
            src.volume = volume;
            src.Play();
            _loops.Add(src);
            return src;
        }

        public void StopLoop(AudioSource src)
        {
            // A null source, as returned when the clip is missing, is ignored.
            if (src == null) return;
            _loops.Remove(src);
            // Destroying the component frees the source; the caller's reference must not be used
            // afterwards.
            Destroy(src);
        }

        /// <summary>Global ambient volume in percent (0..100); scales the three
        /// ambient channels and the fly-by planes.</summary>
        public int GlobalAmbientVolume { get; private set; } = 100;
        public float GlobalAmbient => GlobalAmbientVolume / 100f;

        public void SetGlobalAmbientVolume(int percent)
        {
            // Out-of-range input is clamped, e.g. 150 becomes 100 and -5 becomes 0.
            int v = Mathf.Clamp(percent, 0, 100);
            if (v != GlobalAmbientVolume) Debug.Log($"OpenAT audio: global ambient volume {v}");
            GlobalAmbientVolume = v;
            // Both jet channels drop to silence on every call, so callers must set their levels
            // again afterwards.
            _ambientLevel[1] = _ambientLevel[2] = 0;
            for (int c = 0; c < _ambient.Length; c++) ApplyAmbient(c);
            if (_flyBy != null) _flyBy.volume = PlaneVolume * GlobalAmbient;
        }

        /// <summary>Level (0..100) of one ambient channel; out-of-range
        /// channels are ignored.</summary>
        public void SetAmbientLevel(int channel, int level)
        {
            // Levels for channel numbers outside 0..2 are dropped without effect.
            if (channel < 0 || channel >= _ambient.Length) return;
            _ambientLevel[channel] = Mathf.Clamp(level, 0, 100);
            ApplyAmbient(channel);
        }

        // channels: 0 people, 1 jet outside, 2 jet on the field; one looping
        // source per channel.
        public const int AmbientPeople = 0, AmbientJetOutside = 1, AmbientJetField = 2;
        /// <summary>
        /// Array order is the channel index: element 1 plays for channel 1 and element 2 for
        /// channel 2.
        /// </summary>
        static readonly string[] AmbientFiles = { "SOUND/Raunen.raw", "SOUND/jetout.raw", "SOUND/jetfield.raw" };
        readonly AudioSource[] _ambient = new AudioSource[3];
        readonly int[] _ambientLevel = new int[3];
        static readonly string[] FlyBySounds = { "prop", "flyby", "flyby2", "flyby3", "flyby4", "flyby5" };
        AudioSource _flyBy;
        float _nextFlyBy = -1;
        readonly System.Random _flyByRng = new System.Random();

        /// <summary>
        /// The plane volume is read from PlayerPrefs on each use, so changes take effect without a
        /// restart.
        /// </summary>
        static float PlaneVolume => PlayerPrefs.GetFloat("OpenAT.Opt.Planes", 1f);

        void ApplyAmbient(int c)
        {
            // channel level scaled by the global ambient volume, then the
            // ambience gain at 7/8
            float vol = Mathf.Clamp(_ambientLevel[c] * GlobalAmbientVolume / 100, 0, 100) / 100f * AmbienceVolume * 7f / 8f;
            var s = _ambient[c];
            // At zero volume the source is stopped but kept, so a later level reuses it.
            if (vol <= 0)
            {
                if (s != null && s.isPlaying) s.Stop();
                return;
            }
            if (s == null)
            {
                var clip = Assets?.Sound(AmbientFiles[c]);
                // A missing clip leaves the channel without a source, and the clip is requested
                // again on the next call.
                if (clip == null) return;                        // optional asset
                // loop each channel on its own source instead of retriggering
                // one-shots on the shared one
                s = _ambient[c] = gameObject.AddComponent<AudioSource>();
                s.playOnAwake = false;
                s.loop = true;
                s.clip = clip;
                Debug.Log($"OpenAT audio: ambient loop {AmbientFiles[c]}");
            }
            s.volume = vol;
            if (!s.isPlaying) s.Play();
        }

        public void StopAmbience()
        {
            for (int c = 0; c < _ambient.Length; c++)
            {
                _ambientLevel[c] = 0;
                if (_ambient[c] != null) _ambient[c].Stop();
            }
            if (_flyBy != null) _flyBy.Stop();
            _nextFlyBy = -1;
            // The global volume returns to 100 only here; SetGlobalAmbientVolume is not called, so
            // nothing is reapplied.
            GlobalAmbientVolume = 100;
        }

        void Update()
        {
            var session = OpenAT.View.Boot.GameApp.Instance?.Session;
            // Without a session the timer resets, so the first tick after a session starts plays a
            // fly-by at once.
            if (session == null || Assets == null) { _nextFlyBy = -1; return; }
            // Planes pause with the game; effects volume at zero turns them off even though
            // playback uses the ambient gain.
            if (session.HoldTime || session.World.Paused || EffectsVolume <= 0) return;
            float now = Time.unscaledTime;
            // A timer of -1 means no fly-by is scheduled, so the next one plays straight away.
            if (_nextFlyBy >= 0 && now < _nextFlyBy) return;
            // The next fly-by is 15..54 seconds away, and it is scheduled before the clip lookup
            // so a missing clip does not retry each frame.
            _nextFlyBy = now + 15f + _flyByRng.Next(40);
            var clip = Assets.Sound("SOUND/" + FlyBySounds[_flyByRng.Next(FlyBySounds.Length)] + ".raw");
            if (clip == null) return;
            if (_flyBy == null)
            {
                _flyBy = gameObject.AddComponent<AudioSource>();
                _flyBy.playOnAwake = false;
            }
            // One shared fly-by source: a new plane cuts off the previous one.
            _flyBy.Stop();
            _flyBy.clip = clip;
            _flyBy.volume = PlaneVolume * GlobalAmbient;
            _flyBy.Play();
        }
    }
}
