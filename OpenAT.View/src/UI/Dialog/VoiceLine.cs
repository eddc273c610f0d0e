using System;
using System.Collections.Generic;
using System.IO;
using OpenAT.Formats;
using OpenAT.View.Boot;
using UnityEngine;

namespace OpenAT.View.UI.Dialog
{
    /// <summary>A spoken line built from raw sound files and played as one mono clip.
    /// The samples are kept so the mouth animation can check speech activity at the playback position.</summary>
    public sealed class VoiceLine
    {
        /// <summary>
        /// Mono clip at 22050 Hz; null when no segment could be loaded.
        /// </summary>
        public AudioClip Clip;
        public float[] Samples;
        public bool AnyMissing;

        /// <summary>
        /// Decoded segments by file name, case-insensitive; a failed lookup is cached as null so it
        /// is not searched again.
        /// </summary>
        private static readonly Dictionary<string, float[]> _cache =
            new Dictionary<string, float[]>(StringComparer.OrdinalIgnoreCase);

        /// <summary>Joins several sound segments into one line; missing segments are skipped and flagged.</summary>
        public static VoiceLine Build(GameAssets assets, IList<string> parts)
        {
            if (parts == null || parts.Count == 0) { return null; }
            List<float[]> segments = new List<float[]>();
            bool missing = false;
            int total = 0;
            foreach (string name in parts)
            {
                if (!_cache.TryGetValue(name, out float[] data))
                {
                    string p = assets.Install.Find(name);
                    data = p != null ? RawSound.ToFloat(File.ReadAllBytes(p)) : null;
                    // The whole cache is dropped once it holds more than 400 names, so the next
                    // lines reload from disk.
                    if (_cache.Count > 400) { _cache.Clear(); }
                    _cache[name] = data;
                }
                // Missing or empty segments are left out of the joined clip but set AnyMissing.
                if (data == null || data.Length == 0) { missing = true; continue; }
                segments.Add(data);
                total += data.Length;
            }
            // Nothing playable: the line has no clip or samples and reports every part as missing.
            if (total == 0) { return new VoiceLine { AnyMissing = true }; }
            float[] samples = new float[total];
            int at = 0;
            foreach (float[] s in segments)
            {
                Array.Copy(s, 0, samples, at, s.Length);
                at += s.Length;
            }
            AudioClip clip = AudioClip.Create("voice", total, 1, 22050, false);
            clip.SetData(samples, 0);
            return new VoiceLine { Clip = clip, Samples = samples, AnyMissing = missing };
        }

        /// <summary>True if any of ten samples, 100 apart, after the look-ahead point is above the speech threshold.</summary>
        public bool MouthOpen(int playbackSample, float lookAheadMs)
        {
            if (Samples == null) { return false; }
            // Look-ahead in ms converted to samples at 22050 Hz, e.g. 50 ms gives 1102 samples.
            int from = playbackSample + (int)(lookAheadMs * 22050f / 1000f);
            // Ten probes 100 samples apart cover about 45 ms after the look-ahead point; probes
            // outside the clip are ignored.
            for (int i = 0; i < 10; i++)
            {
                int s = from + i * 100;
                if (s >= 0 && s < Samples.Length && Mathf.Abs(Samples[s]) > 0.015625f)
                {
                    return true;
                }
            }
            return false;
        }
    }
}
