/*
 * Holds the in-memory sound bank model and the code that finds and loads banks. SoundBank.Load
 * reads a file, checks the RIFF form and hands DLS files to DlsLoader and sfbk files to Sf2Loader.
 * LoadBest tries a user path, then the environment variable and fixed system paths, and returns
 * BuiltinBank.Create() when none yields instruments. SoundBank.Add indexes each Instrument by drum
 * flag, bank and program, keeping the first one added for each key. Find falls back step by step
 * to a nearby or generic instrument. Riff supplies little-endian reads and chunk splitting for the
 * loaders.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace OpenAT.Formats.Midi
{
    /// <summary>
    /// Sf2Loader maps SF2 sample modes 1 and 3 to Continuous and UntilRelease, and other modes to
    /// None.
    /// </summary>
    public enum LoopMode : byte { None, Continuous, UntilRelease }

    /// <summary>A decoded sample region: address range, tuning, looping and a volume envelope.</summary>
    public sealed class Region
    {
        /// <summary>
        /// Defaults cover every key and velocity. Matches tests both bounds inclusively.
        /// </summary>
        public byte LoKey, HiKey = 127, LoVel, HiVel = 127;

        /// <summary>Sample data (16-bit mono, little endian in the original file).</summary>
        public short[] Data;
        /// <summary>Valid playback range within <see cref="Data"/>.</summary>
        public int Start, End;
        /// <summary>
        /// Loop points use the same index space as Start and End. Validate turns looping off when
        /// they fall outside that range.
        /// </summary>
        public int LoopStart, LoopEnd;
        public LoopMode Loop;
        public int SampleRate = 44100;

        /// <summary>Pitch of the sample with zero pitch shift (MIDI key number).</summary>
        public int RootKey = 60;
        public float TuneCents;
        public float ScaleTuning = 100f;
        /// <summary>
        /// Sf2Loader stores this as a non-negative value in dB.
        /// </summary>
        public float AttenuationDb;
        public float Pan;

        /// <summary>Volume envelope timings in seconds.</summary>
        public float DelaySec;
        public float AttackSec = 0.001f;
        public float HoldSec;
        public float DecaySec = 0.001f;
        public float SustainDb;
        public float ReleaseSec = 0.05f;
        /// <summary>
        /// Sf2Loader fills these with negated key-number generator sums.
        /// </summary>
        public float DecayKeyTc, HoldKeyTc;

        public float LfoDelaySec;
        public float LfoHz = 5f;
        public float LfoToPitchCents;
        public float ModToPitchCents = 50f;

        public int ExclusiveClass;

        public bool Matches(int key, int vel)
            => key >= LoKey && key <= HiKey && vel >= LoVel && vel <= HiVel;

        /// <summary>
        /// A shallow copy, so the clone shares the same Data array.
        /// </summary>
        public Region Clone() => (Region)MemberwiseClone();

        /// <summary>Clamp addresses to the sample data and demote bogus loop points.</summary>
        public void Validate()
        {
            // Null Data counts as length 0, which collapses the range to 0..0.
            int n = Data?.Length ?? 0;
            // For example, with n = 100, Start = -5 and End = 150, the range becomes 0..100. End
            // is never left below Start.
            Start = Math.Max(0, Math.Min(Start, n));
            End = Math.Max(Start, Math.Min(End, n));
            // A loop must lie within Start..End and span at least 2 samples.
            if (Loop != LoopMode.None && (LoopStart < Start || LoopEnd > End || LoopEnd - LoopStart < 2))
                Loop = LoopMode.None;
        }

        /// <summary>Timecent value to seconds (2^(tc/1200)); &lt;= -32768 maps to 0.</summary>
        public static float TimecentsToSeconds(double tc)
            => tc <= -32768 ? 0f : (float)Math.Pow(2.0, tc / 1200.0);
    }

    /// <summary>One program/bank location with its key and velocity split regions.</summary>
    public sealed class Instrument
    {
        public string Name;
        public int Bank;
        public int Program;
        public bool IsDrumKit;
        public Region[] Regions = Array.Empty<Region>();

        public override string ToString()
            => $"{(IsDrumKit ? "drum " : "")}{Bank}:{Program} {Name} ({Regions.Length} regions)";
    }

    /// <summary>
    /// A sound bank: instruments keyed by drum flag, bank and program. Lookup falls
    /// back from the exact location to the bank MSB alone, then to bank 0, and finally
    /// to any drum kit or melodic instrument.
    /// </summary>
    public sealed class SoundBank
    {
        /// <summary>
        /// Also yielded by SystemCandidates after the WINDIR-based path.
        /// </summary>
        public const string WindowsGmDls = @"C:\Windows\System32\drivers\gm.dls";
        public const string EnvVar = "OPENAT_SOUNDBANK";

        public string Name;
        public string Kind;
        public string SourcePath;
        public readonly List<Instrument> Instruments = new List<Instrument>();
        /// <summary>
        /// Keyed by Key(). The first instrument added for a key wins, and later duplicates stay
        /// only in Instruments.
        /// </summary>
        readonly Dictionary<int, Instrument> _map = new Dictionary<int, Instrument>();
        Instrument _anyMelodic, _anyDrum;

        /// <summary>
        /// The drum flag sits at bit 24, the 14-bit bank above 7 bits and the 7-bit program at the
        /// bottom. For example, melodic bank 128 program 5 gives (128 &lt;&lt; 7) | 5 = 16389.
        /// </summary>
        static int Key(bool drum, int bank, int program)
            => (drum ? 1 << 24 : 0) | ((bank & 0x3FFF) << 7) | (program & 0x7F);

        public void Add(Instrument inst)
        {
            Instruments.Add(inst);
            int k = Key(inst.IsDrumKit, inst.Bank, inst.Program);
            if (!_map.ContainsKey(k)) _map[k] = inst;
            if (inst.IsDrumKit)
            {
                // Holds the first drum kit added, replaced by a later kit at bank 0, program 0.
                if (_anyDrum == null || (inst.Program == 0 && inst.Bank == 0)) _anyDrum = inst;
            }
            else if (_anyMelodic == null)
            {
                _anyMelodic = inst;
            }
        }

        public Instrument Find(int bank, int program, bool drum)
        {
            if (_map.TryGetValue(Key(drum, bank, program), out var inst)) return inst;
            // Clears the low 7 bits of the bank. For example, bank 130 falls back to 128.
            if (_map.TryGetValue(Key(drum, (bank >> 7) << 7, program), out inst)) return inst;
            if (_map.TryGetValue(Key(drum, 0, program), out inst)) return inst;
            if (drum)
            {
                // Drum requests then try kit 0:0 and finally any drum kit, which may be null.
                if (_map.TryGetValue(Key(true, 0, 0), out inst)) return inst;
                return _anyDrum;
            }
            // Returns the first melodic instrument added, or null if the bank has none.
            return _anyMelodic;
        }

        /// <summary>
        /// Throws InvalidDataException for data that is not RIFF and for unknown forms. Exceptions
        /// from File.ReadAllBytes pass through.
        /// </summary>
        public static SoundBank Load(string path)
        {
            byte[] d = File.ReadAllBytes(path);
            if (d.Length < 12 || Riff.Tag(d, 0) != "RIFF")
                throw new InvalidDataException("Not a RIFF sound bank: " + path);
            string form = Riff.Tag(d, 8);
            SoundBank bank;
            if (form == "DLS ") bank = DlsLoader.Load(d);
            else if (form == "sfbk") bank = Sf2Loader.Load(d);
            else throw new InvalidDataException($"Unknown sound bank form '{form}': {path}");
            bank.SourcePath = path;
            // Falls back to the file name when the bank carries no name.
            if (string.IsNullOrEmpty(bank.Name)) bank.Name = Path.GetFileNameWithoutExtension(path);
            return bank;
        }

        /// <summary>
        /// Yields paths lazily without checking that they exist. The order is the environment
        /// variable, then the WINDIR-based gm.dls, then the fixed Windows path, then the fixed
        /// macOS and Linux paths.
        /// </summary>
        public static IEnumerable<string> SystemCandidates()
        {
            var env = Environment.GetEnvironmentVariable(EnvVar);
            if (!string.IsNullOrEmpty(env)) yield return env;
            var win = Environment.GetEnvironmentVariable("WINDIR");
            if (!string.IsNullOrEmpty(win)) yield return Path.Combine(win, "System32", "drivers", "gm.dls");
            yield return WindowsGmDls;
            yield return "/System/Library/Components/CoreAudio.component/Contents/Resources/gs_instruments.dls";
            yield return "/usr/share/sounds/sf2/default-GM.sf2";
            yield return "/usr/share/sounds/sf2/FluidR3_GM.sf2";
            yield return "/usr/share/soundfonts/default.sf2";
            yield return "/usr/share/soundfonts/FluidR3_GM.sf2";
            yield return "/usr/share/sounds/sf2/TimGM6mb.sf2";
            yield return "/usr/share/sounds/sf2/MuseScore_General.sf2";
        }

        /// <summary>
        /// Prefer the user-configured bank, then the environment variable and the
        /// conventional system locations, before falling back to the built-in
        /// instrument set.
        /// </summary>
        public static SoundBank LoadBest(string userBankPath = null, Action<string> log = null)
        {
            // Only failures of the user path are logged. System candidates are tried silently by
            // passing a null log.
            if (!string.IsNullOrEmpty(userBankPath))
            {
                var bank = TryLoad(userBankPath, log);
                if (bank != null) return bank;
            }
            foreach (var path in SystemCandidates())
            {
                var bank = TryLoad(path, null);
                if (bank != null) return bank;
            }
            log?.Invoke("No DLS/SF2 sound bank found, using built-in oscillator instruments.");
            return BuiltinBank.Create();
        }

        /// <summary>
        /// Returns null for a missing file, any load exception, or a bank with no instruments, so
        /// the caller moves on to the next candidate.
        /// </summary>
        static SoundBank TryLoad(string path, Action<string> log)
        {
            try
            {
                if (!File.Exists(path)) { log?.Invoke("Sound bank not found: " + path); return null; }
                var bank = Load(path);
                return bank.Instruments.Count > 0 ? bank : null;
            }
            catch (Exception e)
            {
                log?.Invoke($"Sound bank {path} failed to load: {e.Message}");
                return null;
            }
        }
    }

    /// <summary>Minimal RIFF chunk walker shared by the DLS and SF2 loaders.</summary>
    internal static class Riff
    {
        /// <summary>
        /// Offset and Size describe the chunk payload. For LIST and RIFF chunks they skip the
        /// 4-byte list type, which is held in ListType. HeaderOffset points at the chunk id.
        /// </summary>
        public struct Chunk
        {
            public string Id, ListType;
            public int Offset, HeaderOffset, Size;
            public int End => Offset + Size;
        }

        /// <summary>
        /// Returns an empty string when fewer than 4 bytes remain, so tag comparisons fail instead
        /// of throwing.
        /// </summary>
        public static string Tag(byte[] d, int p) => p + 4 > d.Length ? "" : System.Text.Encoding.ASCII.GetString(d, p, 4);
        /// <summary>
        /// These readers index d directly, so reading past its end throws IndexOutOfRangeException.
        /// </summary>
        public static ushort U16(byte[] d, int p) => (ushort)(d[p] | d[p + 1] << 8);
        public static short S16(byte[] d, int p) => (short)(d[p] | d[p + 1] << 8);
        public static int S32(byte[] d, int p) => d[p] | d[p + 1] << 8 | d[p + 2] << 16 | d[p + 3] << 24;
        public static uint U32(byte[] d, int p) => (uint)S32(d, p);

        /// <summary>
        /// Lists the chunks laid end to end between start and end, which is clamped to the array
        /// length.
        /// </summary>
        public static List<Chunk> Children(byte[] d, int start, int end)
        {
            var list = new List<Chunk>();
            end = Math.Min(end, d.Length);
            int p = start;
            while (p + 8 <= end)
            {
                var c = new Chunk { Id = Tag(d, p), HeaderOffset = p };
                int size = S32(d, p + 4);
                // A negative size, or one running past end, is cut to the remaining bytes, so a
                // truncated final chunk is still returned.
                if (size < 0 || p + 8 + size > end) size = end - p - 8;
                c.Offset = p + 8;
                c.Size = size;
                if ((c.Id == "LIST" || c.Id == "RIFF") && size >= 4)
                {
                    c.ListType = Tag(d, p + 8);
                    c.Offset = p + 12;
                    c.Size = size - 4;
                }
                list.Add(c);
                // Odd-sized chunks are followed by a pad byte. For example, size 5 advances p by 8
                // + 5 + 1 = 14.
                p += 8 + size + (size & 1);
            }
            return list;
        }

        /// <summary>
        /// Stops at a NUL, at max bytes or at the end of the array, and trims whitespace from the
        /// ASCII result.
        /// </summary>
        public static string ZString(byte[] d, int p, int max)
        {
            int i = 0;
            while (i < max && p + i < d.Length && d[p + i] != 0) i++;
            return System.Text.Encoding.ASCII.GetString(d, p, i).Trim();
        }
    }
}
