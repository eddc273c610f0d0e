using System;

namespace OpenAT.Formats.Midi
{
    /// <summary>
    /// The fallback bank when no DLS/SF2 bank loads: simple oscillator instruments.
    /// Each of the 128 melodic programs plays one looped single-cycle wave chosen by
    /// its family (programs in groups of eight) with an envelope for that family; the
    /// drum kit on bank 0 program 0 plays short synthesised hits (kick, snare, toms,
    /// hi-hats, cymbals).
    /// </summary>
    public static class BuiltinBank
    {
        // One cycle of 100 samples at 44000 Hz is 440 Hz, the pitch of key 69.
        const int CycleLength = 100;
        const int CycleRate = 44000;
        const int CycleRootKey = 69;
        const int DrumRate = 22050;
        const short Amplitude = 12000;

        enum Wave { Sine, Triangle, Saw, Square, Organ }

        // Per family of eight programs: wave, attack, decay, sustain (dB below full), release.
        static readonly (Wave Wave, float Attack, float Decay, float SustainDb, float Release)[] Families =
        {
            (Wave.Triangle, 0.002f, 2.5f, 96f, 0.2f),   // piano
            (Wave.Sine, 0.001f, 1.2f, 96f, 0.2f),       // chromatic percussion
            (Wave.Organ, 0.01f, 0.01f, 0f, 0.08f),      // organ
            (Wave.Saw, 0.002f, 1.8f, 96f, 0.15f),       // guitar
            (Wave.Triangle, 0.005f, 1.0f, 12f, 0.1f),   // bass
            (Wave.Saw, 0.08f, 0.3f, 3f, 0.3f),          // strings
            (Wave.Saw, 0.1f, 0.3f, 3f, 0.4f),           // ensemble
            (Wave.Saw, 0.03f, 0.2f, 4f, 0.15f),         // brass
            (Wave.Square, 0.02f, 0.2f, 3f, 0.1f),       // reed
            (Wave.Sine, 0.03f, 0.1f, 0f, 0.15f),        // pipe
            (Wave.Square, 0.005f, 0.1f, 0f, 0.1f),      // synth lead
            (Wave.Saw, 0.3f, 0.5f, 4f, 1.0f),           // synth pad
            (Wave.Triangle, 0.2f, 1.0f, 6f, 0.8f),      // synth effects
            (Wave.Saw, 0.005f, 1.5f, 96f, 0.2f),        // ethnic
            (Wave.Sine, 0.001f, 0.5f, 96f, 0.1f),       // percussive
            (Wave.Square, 0.01f, 0.8f, 96f, 0.3f),      // sound effects
        };

        public static SoundBank Create()
        {
            var bank = new SoundBank { Name = "Built-in", Kind = "Builtin" };
            var waves = new short[5][];
            for (int w = 0; w < waves.Length; w++)
                waves[w] = Cycle((Wave)w);
            for (int program = 0; program < 128; program++)
            {
                var f = Families[program / 8];
                var r = new Region
                {
                    Data = waves[(int)f.Wave],
                    Start = 0, End = CycleLength,
                    LoopStart = 0, LoopEnd = CycleLength,
                    Loop = LoopMode.Continuous,
                    SampleRate = CycleRate,
                    RootKey = CycleRootKey,
                    AttackSec = f.Attack, DecaySec = f.Decay, SustainDb = f.SustainDb, ReleaseSec = f.Release,
                };
                bank.Add(new Instrument { Name = "Builtin " + program, Program = program, Regions = new[] { r } });
            }
            bank.Add(new Instrument { Name = "Builtin drums", Program = 0, IsDrumKit = true, Regions = DrumRegions() });
            return bank;
        }

        static short[] Cycle(Wave w)
        {
            var d = new short[CycleLength];
            for (int i = 0; i < CycleLength; i++)
            {
                double t = (double)i / CycleLength;   // phase 0..1
                double v = w switch
                {
                    Wave.Sine => Math.Sin(2 * Math.PI * t),
                    Wave.Triangle => t < 0.25 ? 4 * t : t < 0.75 ? 2 - 4 * t : 4 * t - 4,
                    Wave.Saw => 2 * t - 1,
                    Wave.Square => t < 0.5 ? 0.7 : -0.7,
                    _ => (Math.Sin(2 * Math.PI * t) + 0.5 * Math.Sin(4 * Math.PI * t) + 0.25 * Math.Sin(6 * Math.PI * t)) / 1.4,
                };
                d[i] = (short)Math.Round(v * Amplitude);
            }
            return d;
        }

        // Kick 35-36, snare 37-40, toms 41-50 (less the hi-hats), hi-hats 42/44/46, cymbals 49-59.
        static Region[] DrumRegions()
        {
            var kick = Hit(0.35, 0.08, 0, 0.0, 1.0, startHz: 120, endHz: 45);
            var snare = Hit(0.2, 0.05, 1, 0.6, 0.5, startHz: 200, endHz: 160);
            var tom = Hit(0.4, 0.12, 2, 0.0, 1.0, startHz: 140, endHz: 90);
            var hat = Hit(0.08, 0.02, 3, 1.0, 0.0, 0, 0);
            var openHat = Hit(0.4, 0.12, 4, 1.0, 0.0, 0, 0);
            var cymbal = Hit(1.2, 0.4, 5, 1.0, 0.0, 0, 0);
            return new[]
            {
                Drum(kick, 35, 36, 36, 100),
                Drum(snare, 37, 40, 38, 0),
                Drum(hat, 42, 42, 42, 0),
                Drum(hat, 44, 44, 44, 0),
                Drum(openHat, 46, 46, 46, 0),
                Drum(tom, 41, 41, 45, 100),
                Drum(tom, 43, 43, 45, 100),
                Drum(tom, 45, 45, 45, 100),
                Drum(tom, 47, 48, 45, 100),
                Drum(tom, 50, 50, 45, 100),
                Drum(cymbal, 49, 49, 49, 0),
                Drum(cymbal, 51, 59, 49, 0),
            };
        }

        static Region Drum(short[] data, int lo, int hi, int root, float scaleTuning) => new Region
        {
            Data = data, Start = 0, End = data.Length,
            LoKey = (byte)lo, HiKey = (byte)hi,
            SampleRate = DrumRate, RootKey = root, ScaleTuning = scaleTuning,
            AttackSec = 0.001f, DecaySec = 0.001f, SustainDb = 0f, ReleaseSec = 0.3f,
        };

        /// <summary>
        /// A hit that dies away exponentially (time constant <paramref name="tau"/>): a
        /// sine gliding from startHz to endHz mixed with noise by <paramref name="noise"/>.
        /// </summary>
        static short[] Hit(double seconds, double tau, int seed, double noise, double tone, double startHz, double endHz)
        {
            var d = new short[(int)(seconds * DrumRate)];
            uint rnd = 0x9E3779B9u * (uint)(seed + 1);
            double phase = 0;
            for (int i = 0; i < d.Length; i++)
            {
                double t = (double)i / DrumRate;
                double hz = endHz + (startHz - endHz) * Math.Exp(-t / 0.03);
                phase += hz / DrumRate;
                rnd = rnd * 1664525u + 1013904223u;
                double n = (rnd >> 8) / (double)(1 << 24) * 2 - 1;
                double v = (tone * Math.Sin(2 * Math.PI * phase) + noise * n) * Math.Exp(-t / tau);
                d[i] = (short)Math.Round(Math.Clamp(v, -1, 1) * Amplitude * 2);
            }
            return d;
        }
    }
}
