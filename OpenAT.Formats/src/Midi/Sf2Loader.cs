/*
 * Turns the bytes of a SoundFont 2 file into a SoundBank, with one Instrument for each preset.
 * Load first walks the top-level RIFF lists: it takes the bank name from INFO, copies the smpl
 * chunk from sdta into a shared 16-bit sample pool, and notes where each pdta record chunk sits.
 * It then decodes the header, bag and generator records and builds the zones of every instrument.
 * For each preset, its zones are crossed with the zones of the instrument they name. Each pair
 * whose key and velocity ranges overlap becomes a Region through MakeRegion.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace OpenAT.Formats.Midi
{
    public static class Sf2Loader
    {
        /// <summary>
        /// Generator operator numbers, used directly as indexes into Zone.G and Zone.Set. GenCount
        /// sizes those arrays, and BuildZones drops any operator at or above it. Key and velocity
        /// ranges are also listed, but they are stored in separate Zone fields rather than in G.
        /// </summary>
        const int GenStartAddrs = 0, GenEndAddrs = 1, GenStartLoopAddrs = 2, GenEndLoopAddrs = 3,
            GenStartAddrsCoarse = 4, GenVibLfoToPitch = 6, GenEndAddrsCoarse = 12, GenPan = 17,
            GenDelayVibLfo = 23, GenFreqVibLfo = 24, GenDelayVolEnv = 33, GenAttackVolEnv = 34,
            GenHoldVolEnv = 35, GenDecayVolEnv = 36, GenSustainVolEnv = 37, GenReleaseVolEnv = 38,
            GenKeynumToVolEnvHold = 39, GenKeynumToVolEnvDecay = 40, GenInstrument = 41,
            GenKeyRange = 43, GenVelRange = 44, GenStartLoopAddrsCoarse = 45, GenInitialAttenuation = 48,
            GenEndLoopAddrsCoarse = 50, GenCoarseTune = 51, GenFineTune = 52, GenSampleId = 53,
            GenSampleModes = 54, GenScaleTuning = 56, GenExclusiveClass = 57, GenOverridingRootKey = 58,
            GenCount = 61;

        /// <summary>
        /// Only the generator start index is read from each bag record. A bag's generators run up
        /// to the next bag's GenIndex.
        /// </summary>
        struct Bag { public ushort GenIndex; }
        struct Gen { public ushort Op; public short Amount; }

        /// <summary>
        /// Used for both preset and instrument headers. Preset and Bank are filled only for preset
        /// records.
        /// </summary>
        struct Header
        {
            public string Name;
            public int Preset, Bank, BagIndex;
        }

        /// <summary>Accumulated generators for one zone. Instrument zones start from the
        /// SoundFont generator defaults where not overridden, preset zones from zero.</summary>
        sealed class Zone
        {
            /// <summary>
            /// Ranges start as the full 0..127. A range generator replaces both ends at once.
            /// </summary>
            public int LoKey, LoVel, HiKey = 127, HiVel = 127;
            /// <summary>
            /// Raw generator amounts. InitDefaults writes defaults here without marking Set.
            /// </summary>
            public readonly short[] G = new short[GenCount];
            /// <summary>
            /// True for each generator given explicitly in this zone or copied from the global
            /// zone.
            /// </summary>
            public readonly bool[] Set = new bool[GenCount];
        }

        /// <summary>
        /// Throws InvalidDataException when the form is not RIFF/sfbk or a required chunk is
        /// absent. A later duplicate of a pdta chunk replaces the earlier one.
        /// </summary>
        public static SoundBank Load(byte[] d)
        {
            if (Riff.Tag(d, 0) != "RIFF" || Riff.Tag(d, 8) != "sfbk")
                throw new InvalidDataException("Not a SoundFont 2 file");
            var bank = new SoundBank { Kind = "SF2" };
            short[] pool = null;
            (int, int)? phdr = null, pbag = null, pgen = null, inst = null, ibag = null, igen = null, shdr = null;

            // Starting at 12 skips the RIFF header and form type. The end is the declared RIFF
            // size plus its 8-byte header.
            foreach (var top in Riff.Children(d, 12, 8 + Riff.S32(d, 4)))
            {
                if (top.ListType == "INFO")
                {
                    foreach (var c in Riff.Children(d, top.Offset, top.End))
                        if (c.Id == "INAM") bank.Name = Riff.ZString(d, c.Offset, c.Size);
                }
                else if (top.ListType == "sdta")
                {
                    foreach (var c in Riff.Children(d, top.Offset, top.End))
                        if (c.Id == "smpl")
                        {
                            // An odd trailing byte is dropped by the integer division.
                            pool = new short[c.Size / 2];
                            Buffer.BlockCopy(d, c.Offset, pool, 0, pool.Length * 2);
                            // BlockCopy copies raw bytes in host order, so big-endian hosts swap
                            // each sample back. The & 0xFF removes sign extension from the right
                            // shift.
                            if (!BitConverter.IsLittleEndian)
                                for (int i = 0; i < pool.Length; i++)
                                    pool[i] = (short)((pool[i] << 8) | ((pool[i] >> 8) & 0xFF));
                        }
                }
                else if (top.ListType == "pdta")
                {
                    foreach (var c in Riff.Children(d, top.Offset, top.End))
                        switch (c.Id)
                        {
                            case "phdr": phdr = (c.Offset, c.Size); break;
                            case "pbag": pbag = (c.Offset, c.Size); break;
                            case "pgen": pgen = (c.Offset, c.Size); break;
                            case "inst": inst = (c.Offset, c.Size); break;
                            case "ibag": ibag = (c.Offset, c.Size); break;
                            case "igen": igen = (c.Offset, c.Size); break;
                            case "shdr": shdr = (c.Offset, c.Size); break;
                        }
                }
            }
            if (pool == null || phdr == null || pbag == null || pgen == null
                || inst == null || ibag == null || igen == null || shdr == null)
                throw new InvalidDataException("SoundFont is missing sdta/pdta chunks");

            // Preset header records are 38 bytes and instrument header records are 22 bytes.
            var presets = ReadHeaders(d, phdr.Value, 38, true);
            var insts = ReadHeaders(d, inst.Value, 22, false);
            var pbags = ReadBags(d, pbag.Value);
            var ibags = ReadBags(d, ibag.Value);
            var pgens = ReadGens(d, pgen.Value);
            var igens = ReadGens(d, igen.Value);
            var shs = ReadSamples(d, shdr.Value);

            // The last header only closes the bag range of the one before it, so 3 instrument
            // headers give 2 instruments. Max keeps an empty list from producing a negative
            // length.
            var instZones = new List<Zone>[Math.Max(0, insts.Count - 1)];
            for (int i = 0; i < instZones.Length; i++)
                instZones[i] = BuildZones(insts[i].BagIndex, insts[i + 1].BagIndex, ibags, igens, GenSampleId, instrumentLevel: true);

            // The last preset header is treated the same way: it only supplies the end bag index.
            for (int pi = 0; pi + 1 < presets.Count; pi++)
            {
                var ph = presets[pi];
                var pzones = BuildZones(ph.BagIndex, presets[pi + 1].BagIndex, pbags, pgens, GenInstrument, instrumentLevel: false);
                var regions = new List<Region>();
                foreach (var pz in pzones)
                {
                    if (!pz.Set[GenInstrument]) continue;
                    // The ushort cast reads the amount as 0..65535, so an index out of range is
                    // skipped instead of throwing.
                    int ii = (ushort)pz.G[GenInstrument];
                    if (ii >= instZones.Length) continue;
                    foreach (var iz in instZones[ii])
                    {
                        if (!iz.Set[GenSampleId]) continue;
                        // The result covers only the notes both zones accept. For example, preset
                        // keys 36..60 and instrument keys 48..72 give 48..60. Disjoint ranges are
                        // dropped on the next line.
                        int lo = Math.Max(pz.LoKey, iz.LoKey), hi = Math.Min(pz.HiKey, iz.HiKey);
                        int lv = Math.Max(pz.LoVel, iz.LoVel), hv = Math.Min(pz.HiVel, iz.HiVel);
                        if (lo > hi || lv > hv) continue;
                        int si = (ushort)iz.G[GenSampleId];
                        if (si >= shs.Count) continue;
                        // MakeRegion returns null for ROM samples and for ranges shorter than 2
                        // samples after clamping.
                        var r = MakeRegion(iz, pz, shs[si], pool);
                        if (r == null) continue;
                        r.LoKey = (byte)lo; r.HiKey = (byte)hi;
                        r.LoVel = (byte)lv; r.HiVel = (byte)hv;
                        regions.Add(r);
                    }
                }
                // Bank 128 marks a drum kit, which is stored at bank 0. A melodic bank is
                // multiplied by 128, so bank 1 becomes 128. This fills the upper part of the
                // 14-bit bank used by SoundBank.Find.
                bool drums = ph.Bank == 128;
                bank.Add(new Instrument
                {
                    Name = ph.Name, Program = ph.Preset & 127, Bank = drums ? 0 : ph.Bank * 128,
                    IsDrumKit = drums, Regions = regions.ToArray()
                });
            }
            return bank;
        }

        /// <summary>
        /// Sample addresses, loop mode, root key and exclusive class come from the instrument zone
        /// alone. Tuning, attenuation, pan, envelope and LFO values add the preset amount to the
        /// instrument amount. Preset zones start from zero, so they act as offsets.
        /// </summary>
        static Region MakeRegion(Zone iz, Zone pz, SampleHeader s, short[] pool)
        {
            if ((s.Type & 0x8000) != 0) return null; // ROM sample
            int I(int g) => iz.G[g];
            int P(int g) => pz.G[g];
            // A rate of 0 is raised to 1.
            var r = new Region { Data = pool, SampleRate = (int)Math.Max(1u, s.Rate) };
            // Coarse offsets count in steps of 32768 samples. For example, sample start 1000 with
            // fine 10 and coarse 1 gives 1000 + 10 + 32768 = 33778.
            r.Start = (int)s.Start + I(GenStartAddrs) + I(GenStartAddrsCoarse) * 32768;
            r.End = (int)s.End + I(GenEndAddrs) + I(GenEndAddrsCoarse) * 32768;
            r.LoopStart = (int)s.LoopStart + I(GenStartLoopAddrs) + I(GenStartLoopAddrsCoarse) * 32768;
            r.LoopEnd = (int)s.LoopEnd + I(GenEndLoopAddrs) + I(GenEndLoopAddrsCoarse) * 32768;
            // Only the low two bits count. Mode 1 maps to Continuous, mode 3 to UntilRelease, and
            // 0 or 2 to None.
            int mode = I(GenSampleModes) & 3;
            r.Loop = mode == 1 ? LoopMode.Continuous : mode == 3 ? LoopMode.UntilRelease : LoopMode.None;
            int root = I(GenOverridingRootKey);
            // The instrument default of -1 fails the 0..127 test and falls through to the sample's
            // own pitch. If that pitch is above 127, the root key is 60.
            r.RootKey = root >= 0 && root <= 127 ? root : s.Pitch <= 127 ? s.Pitch : 60;
            // Coarse tuning is in semitones and fine tuning in cents. For example, coarse 2, fine
            // -10 and correction 5 give 200 - 10 + 5 = 195 cents.
            r.TuneCents = (I(GenCoarseTune) + P(GenCoarseTune)) * 100 + I(GenFineTune) + P(GenFineTune) + s.Correction;
            r.ScaleTuning = I(GenScaleTuning) + P(GenScaleTuning);
            // The amount is in centibels. For example, 100 becomes 10 dB, and negative sums are
            // clamped to 0.
            r.AttenuationDb = Math.Max(0, I(GenInitialAttenuation) + P(GenInitialAttenuation)) / 10f;
            // The pan range of -500..500 is scaled to -1..1, so 250 becomes 0.5. Values beyond
            // that range are clamped.
            r.Pan = Math.Max(-1, Math.Min(1, (I(GenPan) + P(GenPan)) / 500f));
            // The instrument default of -12000 timecents gives 2^-10, about 0.001 s.
            r.DelaySec = Region.TimecentsToSeconds(I(GenDelayVolEnv) + P(GenDelayVolEnv));
            r.AttackSec = Region.TimecentsToSeconds(I(GenAttackVolEnv) + P(GenAttackVolEnv));
            r.HoldSec = Region.TimecentsToSeconds(I(GenHoldVolEnv) + P(GenHoldVolEnv));
            r.DecaySec = Region.TimecentsToSeconds(I(GenDecayVolEnv) + P(GenDecayVolEnv));
            r.ReleaseSec = Region.TimecentsToSeconds(I(GenReleaseVolEnv) + P(GenReleaseVolEnv));
            // Sustain is in centibels. It is converted to dB and kept within 0..96.
            r.SustainDb = Math.Max(0, Math.Min(96, (I(GenSustainVolEnv) + P(GenSustainVolEnv)) / 10f));
            // Stored with the sign reversed from the generator sum.
            r.HoldKeyTc = -(I(GenKeynumToVolEnvHold) + P(GenKeynumToVolEnvHold));
            r.DecayKeyTc = -(I(GenKeynumToVolEnvDecay) + P(GenKeynumToVolEnvDecay));
            r.ExclusiveClass = I(GenExclusiveClass);
            // The amount is in cents above 8.176 Hz. An amount of 0 gives 8.176 Hz and 1200 gives
            // 16.352 Hz.
            r.LfoHz = (float)(8.176 * Math.Pow(2.0, (I(GenFreqVibLfo) + P(GenFreqVibLfo)) / 1200.0));
            r.LfoDelaySec = Region.TimecentsToSeconds(I(GenDelayVibLfo) + P(GenDelayVibLfo));
            r.LfoToPitchCents = I(GenVibLfoToPitch) + P(GenVibLfoToPitch);
            // Validate clamps the addresses to the pool and disables loops that fall outside them.
            // This happens before the length test below.
            r.Validate();
            if (r.End - r.Start < 2) return null;
            return r;
        }

        /// <summary>
        /// Walks bags bagStart up to bagEnd. Each bag's generators run from its own GenIndex to the
        /// next bag's, which is why bags[b + 1] must exist. If the first bag lacks the terminal
        /// generator (sample ID or instrument), it becomes the global zone, and its values seed
        /// every later zone. Any other bag without the terminal generator is discarded. The result
        /// holds only zones that had the terminal generator.
        /// </summary>
        static List<Zone> BuildZones(int bagStart, int bagEnd, List<Bag> bags, List<Gen> gens,
                                     int terminal, bool instrumentLevel)
        {
            var zones = new List<Zone>();
            Zone global = null;
            for (int b = bagStart; b < bagEnd && b + 1 < bags.Count; b++)
            {
                var z = new Zone();
                // A global zone copied below overwrites these defaults in full, because whole
                // arrays are copied.
                if (instrumentLevel) InitDefaults(z);
                if (global != null)
                {
                    Array.Copy(global.G, z.G, GenCount);
                    Array.Copy(global.Set, z.Set, GenCount);
                    z.LoKey = global.LoKey; z.HiKey = global.HiKey;
                    z.LoVel = global.LoVel; z.HiVel = global.HiVel;
                    z.Set[terminal] = false; // global zones never inherit the sample/instrument
                }
                bool hasTerminal = false;
                for (int g = bags[b].GenIndex; g < bags[b + 1].GenIndex && g < gens.Count; g++)
                {
                    var gen = gens[g];
                    // The low byte of the amount is the lower bound and the high byte is the upper
                    // bound. For example, 0x3C24 gives keys 36..60.
                    if (gen.Op == GenKeyRange) { z.LoKey = gen.Amount & 0xFF; z.HiKey = gen.Amount >> 8 & 0xFF; continue; }
                    if (gen.Op == GenVelRange) { z.LoVel = gen.Amount & 0xFF; z.HiVel = gen.Amount >> 8 & 0xFF; continue; }
                    if (gen.Op >= GenCount) continue;
                    z.G[gen.Op] = gen.Amount; z.Set[gen.Op] = true;
                    if (gen.Op == terminal) hasTerminal = true;
                }
                if (!hasTerminal)
                {
                    // Only the first bag can become the global zone.
                    if (b == bagStart && global == null) global = z;
                    continue;
                }
                zones.Add(z);
            }
            return zones;
        }

        /// <summary>
        /// Set is left false, so these defaults never count as explicitly given.
        /// </summary>
        static void InitDefaults(Zone z)
        {
            // SoundFont 2 generator defaults that differ from zero.
            z.G[8] = 13500; // initial filter cutoff
            z.G[GenDelayVolEnv] = z.G[GenAttackVolEnv] = z.G[GenHoldVolEnv] = z.G[GenDecayVolEnv] =
                z.G[GenReleaseVolEnv] = -12000;
            // modulation envelope delay, attack, hold, decay and release
            z.G[25] = z.G[26] = z.G[27] = z.G[28] = z.G[30] = -12000;
            // LFO delays
            z.G[21] = z.G[GenDelayVibLfo] = -12000;
            // fixed key and fixed velocity
            z.G[46] = z.G[47] = -1;
            z.G[GenScaleTuning] = 100;
            z.G[GenOverridingRootKey] = -1;
        }

        /// <summary>
        /// Reads fixed-size records until a full record no longer fits, so a trailing partial
        /// record is ignored. Names are 20 bytes. Presets carry their preset, bank and bag index at
        /// offsets 20, 22 and 24, while instruments carry the bag index at 20.
        /// </summary>
        static List<Header> ReadHeaders(byte[] d, (int Offset, int Size) c, int size, bool preset)
        {
            var list = new List<Header>();
            for (int p = c.Offset; p + size <= c.Offset + c.Size; p += size)
            {
                var h = new Header { Name = Riff.ZString(d, p, 20) };
                if (preset)
                {
                    h.Preset = Riff.U16(d, p + 20); h.Bank = Riff.U16(d, p + 22); h.BagIndex = Riff.U16(d, p + 24);
                }
                else
                {
                    h.BagIndex = Riff.U16(d, p + 20);
                }
                list.Add(h);
            }
            return list;
        }

        /// <summary>
        /// Records are 4 bytes, of which only the first 16-bit value is used.
        /// </summary>
        static List<Bag> ReadBags(byte[] d, (int Offset, int Size) c)
        {
            var list = new List<Bag>();
            for (int p = c.Offset; p + 4 <= c.Offset + c.Size; p += 4)
                list.Add(new Bag { GenIndex = Riff.U16(d, p) });
            return list;
        }

        /// <summary>
        /// Each 4-byte record holds an unsigned operator followed by a signed amount.
        /// </summary>
        static List<Gen> ReadGens(byte[] d, (int Offset, int Size) c)
        {
            var list = new List<Gen>();
            for (int p = c.Offset; p + 4 <= c.Offset + c.Size; p += 4)
                list.Add(new Gen { Op = Riff.U16(d, p), Amount = Riff.S16(d, p + 2) });
            return list;
        }

        /// <summary>
        /// Start, End and loop points are absolute indexes into the sample pool.
        /// </summary>
        struct SampleHeader
        {
            public string Name;
            public uint Start, End, LoopStart, LoopEnd, Rate;
            public byte Pitch;
            public sbyte Correction;
            public ushort Type;
        }

        /// <summary>
        /// Records are 46 bytes. Pitch is at 40, signed correction at 41 and type at 44, and bytes
        /// 42..43 are not read.
        /// </summary>
        static List<SampleHeader> ReadSamples(byte[] d, (int Offset, int Size) c)
        {
            var list = new List<SampleHeader>();
            for (int p = c.Offset; p + 46 <= c.Offset + c.Size; p += 46)
            {
                list.Add(new SampleHeader
                {
                    Name = Riff.ZString(d, p, 20), Start = Riff.U32(d, p + 20), End = Riff.U32(d, p + 24),
                    LoopStart = Riff.U32(d, p + 28), LoopEnd = Riff.U32(d, p + 32), Rate = Riff.U32(d, p + 36),
                    Pitch = d[p + 40], Correction = (sbyte)d[p + 41], Type = Riff.U16(d, p + 44)
                });
            }
            return list;
        }
    }
}
