/*
 * Reads a Downloadable Sounds bank into a SoundBank in two passes. Load first walks the top-level
 * RIFF children, collecting the bank name, the lins list, the ptbl cue offsets and every wave of
 * the wvpl pool. It then turns each ins list into an Instrument. ReadRegion resolves each region's
 * wlnk table index through the local WaveAt function, which depends on the cues and poolStart set
 * in the first pass. Instrument-level articulation connections are copied ahead of each region's
 * own, so the region's values are applied later and override them.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace OpenAT.Formats.Midi
{
    /// <summary>
    /// Downloadable Sounds banks (level 1 and 2), the counterpart of <see cref="Sf2Loader"/>.
    ///
    /// ```
    ///   RIFF 'DLS ' := colh  lins(ins*)  ptbl  wvpl(wave*)  INFO
    ///   ins   := insh(regions, bank, program)  lrgn(rgn*)  lart?  INFO
    ///   rgn   := rgnh(keys, velocities, options, keyGroup)  wsmp?  wlnk(tableIndex)  lart?
    ///   wave  := fmt  wsmp?  data
    ///   ptbl  := cbSize cues  u32 offset*   (offsets of the waves from the start of wvpl's body)
    ///   wsmp  := cbSize unityNote fineTune attenuation options loops (cbSize type start length)*
    ///   art1/art2 := cbSize count (source control destination transform scale)*
    /// ```
    /// Only articulation connections without a source (the plain settings) are read,
    /// plus the key-number scaling of the decay time and the LFO's pitch depth.
    /// </summary>
    public static class DlsLoader
    {
        /// <summary>
        /// Source and destination codes of articulation connections, as ReadRegion matches them
        /// against the src and dst fields of each entry.
        /// </summary>
        const ushort SrcNone = 0x0000, SrcLfo = 0x0001, SrcKeyNumber = 0x0003;
        const ushort DstPitch = 0x0003, DstPan = 0x0004, DstLfoFrequency = 0x0104, DstLfoStartDelay = 0x0105,
            DstEg1Attack = 0x0206, DstEg1Decay = 0x0207, DstEg1Release = 0x0209,
            DstEg1Sustain = 0x020A, DstEg1Delay = 0x020B, DstEg1Hold = 0x020C;
        /// <summary>
        /// When this top bit of the insh bank field is set, the instrument is a drum kit and its
        /// Bank is forced to 0.
        /// </summary>
        const uint DrumFlag = 0x80000000u;

        /// <summary>
        /// One wave of the pool, kept with the header position that WaveAt matches cue offsets
        /// against.
        /// </summary>
        sealed class Wave
        {
            public int HeaderOffset;
            public short[] Data;
            /// <summary>
            /// This rate applies when the wave has no fmt chunk of at least 16 bytes.
            /// </summary>
            public int Rate = 22050;
            public Wsmp Sampler;
        }

        /// <summary>
        /// Sampler settings; a fresh instance is the fallback when neither the region nor its wave
        /// has a usable wsmp: unity note 60, no tuning, no attenuation, no loop.
        /// </summary>
        sealed class Wsmp
        {
            public int UnityNote = 60;
            public int FineTune;
            public int Attenuation;
            public bool HasLoop;
            public int LoopType, LoopStart, LoopLength;
        }

        /// <summary>
        /// Throws InvalidDataException when the header is not RIFF 'DLS ', or when no lins list or
        /// no wave was found.
        /// </summary>
        public static SoundBank Load(byte[] d)
        {
            if (Riff.Tag(d, 0) != "RIFF" || Riff.Tag(d, 8) != "DLS ")
                throw new InvalidDataException("Not a DLS file");
            var bank = new SoundBank { Kind = "DLS" };
            var waves = new List<Wave>();
            List<int> cues = null;
            Riff.Chunk? lins = null;
            int poolStart = 0;

            // Children run from offset 12, past the RIFF id, size and form type, to the end given
            // by the RIFF size.
            foreach (var top in Riff.Children(d, 12, 8 + Riff.S32(d, 4)))
            {
                if (top.ListType == "INFO")
                {
                    foreach (var c in Riff.Children(d, top.Offset, top.End))
                        if (c.Id == "INAM") bank.Name = Riff.ZString(d, c.Offset, c.Size);
                }
                else if (top.ListType == "lins") lins = top;
                else if (top.Id == "ptbl" && top.Size >= 8)
                {
                    // cb is the size of the ptbl header; the offsets follow it. With cb 8 and n 3,
                    // offsets are read at body+8, +12 and +16, stopping early at the chunk's end.
                    int cb = Riff.S32(d, top.Offset), n = Riff.S32(d, top.Offset + 4);
                    cues = new List<int>();
                    for (int i = 0, p = top.Offset + cb; i < n && p + 4 <= top.End; i++, p += 4)
                        cues.Add(Riff.S32(d, p));
                }
                else if (top.ListType == "wvpl")
                {
                    // Cue offsets count from the start of the wvpl body, so that position is kept
                    // for WaveAt.
                    poolStart = top.Offset;
                    foreach (var c in Riff.Children(d, top.Offset, top.End))
                        if (c.ListType == "wave") waves.Add(ReadWave(d, c));
                }
            }
            if (lins == null || waves.Count == 0)
                throw new InvalidDataException("DLS file is missing lins/wvpl chunks");

            // A table index goes through the cue table to a wave offset; without a cue
            // table the waves are taken in their stored order.
            Wave WaveAt(int index)
            {
                if (cues == null)
                    return index >= 0 && index < waves.Count ? waves[index] : null;
                if (index < 0 || index >= cues.Count) return null;
                // With poolStart 1000 and a cue of 24, the wave whose list header sits at 1024 is
                // returned; an offset matching no wave gives null.
                int at = poolStart + cues[index];
                foreach (var w in waves)
                    if (w.HeaderOffset == at) return w;
                return null;
            }

            foreach (var ins in Riff.Children(d, lins.Value.Offset, lins.Value.End))
            {
                if (ins.ListType != "ins ") continue;
                var inst = new Instrument();
                var regions = new List<Region>();
                // The instrument's own connections in file order. Each region receives a copy of
                // them.
                var global = new List<(ushort Src, ushort Dst, int Scale)>();
                // Regions are read only after the whole ins list, so an lart that comes after lrgn
                // still reaches every region.
                var rgnLists = new List<Riff.Chunk>();
                foreach (var c in Riff.Children(d, ins.Offset, ins.End))
                {
                    if (c.Id == "insh" && c.Size >= 12)
                    {
                        uint locBank = Riff.U32(d, c.Offset + 4);
                        bool drums = (locBank & DrumFlag) != 0;
                        // The MSB is taken from bits 8 to 14 and the LSB from bits 0 to 6. MSB 1
                        // with LSB 2 gives Bank 130.
                        int msb = (int)(locBank >> 8) & 0x7F, lsb = (int)locBank & 0x7F;
                        inst.IsDrumKit = drums;
                        inst.Bank = drums ? 0 : msb * 128 + lsb;
                        inst.Program = (int)Riff.U32(d, c.Offset + 8) & 127;
                    }
                    else if (c.ListType == "lrgn") rgnLists.Add(c);
                    else if (c.ListType == "lart" || c.ListType == "lar2") ReadArticulation(d, c, global);
                    else if (c.ListType == "INFO")
                        foreach (var i in Riff.Children(d, c.Offset, c.End))
                            if (i.Id == "INAM") inst.Name = Riff.ZString(d, i.Offset, i.Size);
                }
                foreach (var lrgn in rgnLists)
                    foreach (var rg in Riff.Children(d, lrgn.Offset, lrgn.End))
                    {
                        if (rg.ListType != "rgn " && rg.ListType != "rgn2") continue;
                        // Regions for which ReadRegion returns null are left out of the
                        // instrument.
                        var r = ReadRegion(d, rg, global, WaveAt);
                        if (r != null) regions.Add(r);
                    }
                inst.Regions = regions.ToArray();
                bank.Add(inst);
            }
            return bank;
        }

        static Wave ReadWave(byte[] d, Riff.Chunk list)
        {
            var w = new Wave { HeaderOffset = list.HeaderOffset };
            // Defaults of 16-bit mono. The fmt values reach the data only when fmt comes before
            // data, since children are read in order.
            int bits = 16, channels = 1;
            foreach (var c in Riff.Children(d, list.Offset, list.End))
            {
                if (c.Id == "fmt " && c.Size >= 16)
                {
                    channels = Math.Max(1, (int)Riff.U16(d, c.Offset + 2));
                    w.Rate = Math.Max(1, Riff.S32(d, c.Offset + 4));
                    bits = Riff.U16(d, c.Offset + 14);
                }
                else if (c.Id == "wsmp") w.Sampler = ReadWsmp(d, c);
                else if (c.Id == "data")
                {
                    // 16-bit samples are signed, 8-bit ones unsigned; of several channels
                    // only the first is kept.
                    int step = (bits == 8 ? 1 : 2) * channels;
                    // step is the size of one frame. For 16-bit stereo it is 4, so 4000 bytes give
                    // 1000 samples of the left channel. A trailing partial frame is dropped.
                    var data = new short[c.Size / step];
                    for (int i = 0; i < data.Length; i++)
                    {
                        int p = c.Offset + i * step;
                        // An 8-bit byte is centred and widened: 0 becomes -32768, 128 becomes 0
                        // and 255 becomes 32512.
                        data[i] = bits == 8 ? (short)((d[p] - 128) << 8) : Riff.S16(d, p);
                    }
                    w.Data = data;
                }
            }
            return w;
        }

        static Wsmp ReadWsmp(byte[] d, Riff.Chunk c)
        {
            // A chunk under 20 bytes gives null, so the region or wave falls back to the next
            // source of settings.
            if (c.Size < 20) return null;
            int cb = Riff.S32(d, c.Offset);
            var s = new Wsmp
            {
                UnityNote = Riff.U16(d, c.Offset + 4),
                FineTune = Riff.S16(d, c.Offset + 6),
                Attenuation = Riff.S32(d, c.Offset + 8),
            };
            int loops = Riff.S32(d, c.Offset + 16);
            // Loop records follow the cbSize header at 16 bytes each: size, type, start and
            // length. Only the first record is read.
            int p = c.Offset + cb;
            if (loops > 0 && p + 16 <= c.End)
            {
                s.HasLoop = true;
                s.LoopType = Riff.S32(d, p + 4);
                s.LoopStart = Riff.S32(d, p + 8);
                s.LoopLength = Riff.S32(d, p + 12);
            }
            return s;
        }

        static void ReadArticulation(byte[] d, Riff.Chunk list, List<(ushort Src, ushort Dst, int Scale)> into)
        {
            foreach (var c in Riff.Children(d, list.Offset, list.End))
            {
                if ((c.Id != "art1" && c.Id != "art2") || c.Size < 8) continue;
                int cb = Riff.S32(d, c.Offset), n = Riff.S32(d, c.Offset + 4);
                // Each 12-byte connection holds src at +0, control at +2 (skipped), dst at +4,
                // transform at +6 (skipped) and scale at +8.
                for (int i = 0, p = c.Offset + cb; i < n && p + 12 <= c.End; i++, p += 12)
                    into.Add((Riff.U16(d, p), Riff.U16(d, p + 4), Riff.S32(d, p + 8)));
            }
        }

        /// <summary>
        /// Returns null when the wlnk index leads to no wave with data, or when fewer than two
        /// samples remain after Validate.
        /// </summary>
        static Region ReadRegion(byte[] d, Riff.Chunk rg, List<(ushort Src, ushort Dst, int Scale)> global,
                                 Func<int, Wave> waveAt)
        {
            var r = new Region();
            Wsmp own = null;
            int table = -1;
            // A copy, so that one region's connections never leak into its siblings or into the
            // instrument list.
            var art = new List<(ushort Src, ushort Dst, int Scale)>(global);
            foreach (var c in Riff.Children(d, rg.Offset, rg.End))
            {
                if (c.Id == "rgnh" && c.Size >= 12)
                {
                    // Key and velocity bounds above 127 are clamped to 127.
                    r.LoKey = (byte)Math.Min(127, (int)Riff.U16(d, c.Offset));
                    r.HiKey = (byte)Math.Min(127, (int)Riff.U16(d, c.Offset + 2));
                    r.LoVel = (byte)Math.Min(127, (int)Riff.U16(d, c.Offset + 4));
                    r.HiVel = (byte)Math.Min(127, (int)Riff.U16(d, c.Offset + 6));
                    // keyGroup, at offset 10 past the options word, becomes the exclusive class.
                    r.ExclusiveClass = Riff.U16(d, c.Offset + 10);
                }
                else if (c.Id == "wsmp") own = ReadWsmp(d, c);
                else if (c.Id == "wlnk" && c.Size >= 12) table = Riff.S32(d, c.Offset + 8);
                else if (c.ListType == "lart" || c.ListType == "lar2") ReadArticulation(d, c, art);
            }
            // A velocity range of 0..0 is what level 1 files write for "all velocities".
            if (r.LoVel == 0 && r.HiVel == 0) r.HiVel = 127;
            // Without a wlnk, table stays -1 and WaveAt returns null, so the region is dropped.
            var wave = waveAt(table);
            if (wave?.Data == null) return null;
            // The region's own sampler settings win over the wave's.
            var s = own ?? wave.Sampler ?? new Wsmp();
            r.Data = wave.Data;
            r.Start = 0;
            r.End = wave.Data.Length;
            r.SampleRate = wave.Rate;
            // A unity note above 127 falls back to 60.
            r.RootKey = s.UnityNote <= 127 ? s.UnityNote : 60;
            r.TuneCents = s.FineTune;
            // The attenuation is a gain in 1/655360 dB; only a cut is applied.
            r.AttenuationDb = Math.Max(0f, -s.Attenuation / 655360f);
            if (s.HasLoop)
            {
                r.LoopStart = s.LoopStart;
                // Loop start 100 with length 50 gives LoopEnd 150.
                r.LoopEnd = s.LoopStart + s.LoopLength;
                // Loop type 1 plays until release; any other type loops continuously.
                r.Loop = s.LoopType == 1 ? LoopMode.UntilRelease : LoopMode.Continuous;
            }
            // Later connections (the region's own) override the instrument's.
            foreach (var (src, dst, scale) in art)
            {
                // The scale is 16.16 fixed point, so 65536 gives 1.0 and -786432000 gives -12000.
                float v = scale / 65536f;
                // The key-number scaling of the decay is stored per key, as the value divided by
                // 128.
                if (src == SrcKeyNumber && dst == DstEg1Decay) { r.DecayKeyTc = v / 128f; continue; }
                // The LFO's pitch depth is kept in cents as given.
                if (src == SrcLfo && dst == DstPitch) { r.LfoToPitchCents = v; continue; }
                // Any other connection with a source is ignored.
                if (src != SrcNone) continue;
                switch (dst)
                {
                    case DstEg1Delay: r.DelaySec = Region.TimecentsToSeconds(v); break;
                    case DstEg1Attack: r.AttackSec = Region.TimecentsToSeconds(v); break;
                    case DstEg1Hold: r.HoldSec = Region.TimecentsToSeconds(v); break;
                    case DstEg1Decay: r.DecaySec = Region.TimecentsToSeconds(v); break;
                    case DstEg1Release: r.ReleaseSec = Region.TimecentsToSeconds(v); break;
                    // The sustain level is given in tenths of a percent of the full level,
                    // taken here as that share of the envelope's 96 dB range.
                    case DstEg1Sustain: r.SustainDb = Math.Max(0f, Math.Min(96f, 96f * (1f - v / 1000f))); break;
                    // Pan in tenths of a percent, -500..500.
                    case DstPan: r.Pan = Math.Max(-1f, Math.Min(1f, v / 500f)); break;
                    // Absolute cents above 8.176 Hz: 0 gives 8.176 Hz and 1200 gives 16.352 Hz.
                    case DstLfoFrequency: r.LfoHz = (float)(8.176 * Math.Pow(2.0, v / 1200.0)); break;
                    case DstLfoStartDelay: r.LfoDelaySec = Region.TimecentsToSeconds(v); break;
                }
            }
            r.Validate();
            // The sample span is checked after Validate, so a region that ends up shorter than two
            // samples is dropped.
            if (r.End - r.Start < 2) return null;
            return r;
        }
    }
}
