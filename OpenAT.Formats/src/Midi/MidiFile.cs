using System;
using System.Collections.Generic;
using System.IO;

namespace OpenAT.Formats.Midi
{
    /// <summary>
    /// One event of a MIDI track at its absolute time. Channel messages keep their status byte
    /// (0x80..0xEF) and data bytes; the tempo meta event is kept as status 0xFF, Data1 0x51, with
    /// its microseconds per quarter note in <see cref="Tempo"/>.
    /// </summary>
    public struct MidiEvent
    {
        public long Tick;
        /// <summary>Seconds from the start of the piece, after the tempo map.</summary>
        public double Seconds;
        public byte Status, Data1, Data2;
        public int Tempo;
    }

    /// <summary>
    /// A standard MIDI file (format 0 or 1) read into its tracks: running status, the tempo meta
    /// event and end of track are understood, system exclusive and the other meta events are
    /// skipped. <see cref="Events"/> holds the channel events of all tracks in playing order with
    /// their times in seconds.
    /// </summary>
    public sealed class MidiFile
    {
        /// <summary>120 beats per minute, the tempo until the file sets one.</summary>
        public const int DefaultTempo = 500000;

        public string SourcePath { get; private set; }
        public int Format { get; private set; }
        /// <summary>Ticks per quarter note; with SMPTE timing, frames per second times ticks per frame.</summary>
        public int Division { get; private set; }
        public List<List<MidiEvent>> Tracks { get; } = new List<List<MidiEvent>>();
        /// <summary>Microseconds per quarter note at the start.</summary>
        public int Tempo { get; private set; } = DefaultTempo;
        public MidiEvent[] Events { get; private set; } = Array.Empty<MidiEvent>();
        /// <summary>Up to the last end of track.</summary>
        public double DurationSeconds { get; private set; }

        public static MidiFile Load(string path)
        {
            var file = new MidiFile { SourcePath = path };
            file.Read(File.ReadAllBytes(path));
            return file;
        }

        void Read(byte[] d)
        {
            if (d.Length < 14 || Tag(d, 0) != "MThd") throw new InvalidDataException("not a MIDI file");
            int headerLen = Be32(d, 4);
            Format = Be16(d, 8);
            int trackCount = Be16(d, 10);
            Division = Be16(d, 12);
            if (Division == 0 || (Division & 0x80FF) == 0x8000) throw new InvalidDataException("MIDI file without a time division");

            long endTick = 0;
            int p = 8 + headerLen;
            while (p + 8 <= d.Length && Tracks.Count < trackCount)
            {
                int len = Be32(d, p + 4);
                int body = p + 8;
                if (len < 0 || body + len > d.Length) len = d.Length - body;     // cut short: read what is there
                // chunks other than MTrk are skipped, as the standard asks
                if (Tag(d, p) == "MTrk") Tracks.Add(ReadTrack(d, body, body + len, ref endTick));
                p = body + len;
            }
            if (Tracks.Count == 0) throw new InvalidDataException("MIDI file without tracks");

            // All tracks on one time line, in tick order; at equal ticks the earlier track and the
            // earlier event in a track come first, so a format-1 tempo track leads.
            var all = new List<(MidiEvent E, int Order)>();
            foreach (var t in Tracks)
                foreach (var e in t) all.Add((e, all.Count));
            all.Sort((a, b) => a.E.Tick != b.E.Tick ? a.E.Tick.CompareTo(b.E.Tick) : a.Order.CompareTo(b.Order));

            var events = new List<MidiEvent>(all.Count);
            var clock = new TempoClock(Division);
            bool first = true;
            foreach (var (e, _) in all)
            {
                var ev = e;
                ev.Seconds = clock.At(ev.Tick);
                if (ev.Status == 0xFF)
                {
                    if (first && ev.Tick == 0) Tempo = ev.Tempo;
                    first = false;
                    clock.SetTempo(ev.Tick, ev.Tempo);
                }
                else events.Add(ev);
            }
            Events = events.ToArray();
            DurationSeconds = clock.At(endTick);
        }

        static List<MidiEvent> ReadTrack(byte[] d, int p, int end, ref long endTick)
        {
            var list = new List<MidiEvent>();
            long tick = 0;
            int running = 0;
            while (p < end)
            {
                tick += ReadVar(d, ref p, end);
                if (p >= end) break;
                int status = d[p];
                if (status < 0x80)
                {
                    // running status: the data byte belongs to the last channel message
                    if (running == 0) throw new InvalidDataException("MIDI data byte without a status");
                    status = running;
                }
                else p++;

                if (status == 0xFF)
                {
                    int type = p < end ? d[p++] : 0;
                    int len = (int)ReadVar(d, ref p, end);
                    if (type == 0x2F) break;                                   // end of track
                    if (type == 0x51 && len >= 3 && p + 3 <= end)
                        list.Add(new MidiEvent { Tick = tick, Status = 0xFF, Data1 = 0x51, Tempo = d[p] << 16 | d[p + 1] << 8 | d[p + 2] });
                    p += len;
                }
                else if (status == 0xF0 || status == 0xF7)
                {
                    // system exclusive: skipped
                    int len = (int)ReadVar(d, ref p, end);
                    p += len;
                }
                else if (status >= 0xF0)
                {
                    // system common/real-time messages do not belong in a file; skip their data
                    p += status == 0xF2 ? 2 : status == 0xF1 || status == 0xF3 ? 1 : 0;
                }
                else
                {
                    running = status;
                    int kind = status & 0xF0;
                    int d1 = p < end ? d[p++] & 0x7F : 0;
                    int d2 = 0;
                    if (kind != 0xC0 && kind != 0xD0) d2 = p < end ? d[p++] & 0x7F : 0;
                    list.Add(new MidiEvent { Tick = tick, Status = (byte)status, Data1 = (byte)d1, Data2 = (byte)d2 });
                }
            }
            if (tick > endTick) endTick = tick;
            return list;
        }

        /// <summary>Ticks to seconds through the tempo changes met so far.</summary>
        struct TempoClock
        {
            readonly int _division;
            long _tick;
            double _seconds, _perTick;

            public TempoClock(int division)
            {
                _division = division;
                _tick = 0;
                _seconds = 0;
                // SMPTE timing: the high byte is minus the frames per second, the low byte the
                // ticks per frame; the tempo does not apply
                _perTick = (division & 0x8000) != 0
                    ? 1.0 / (-(sbyte)(division >> 8) * (division & 0xFF))
                    : DefaultTempo / 1e6 / division;
            }

            public double At(long tick) => _seconds + (tick - _tick) * _perTick;

            public void SetTempo(long tick, int microsPerQuarter)
            {
                if ((_division & 0x8000) != 0 || microsPerQuarter <= 0) return;
                _seconds = At(tick);
                _tick = tick;
                _perTick = microsPerQuarter / 1e6 / _division;
            }
        }

        static long ReadVar(byte[] d, ref int p, int end)
        {
            long v = 0;
            for (int i = 0; i < 4 && p < end; i++)
            {
                int b = d[p++];
                v = v << 7 | (uint)(b & 0x7F);
                if ((b & 0x80) == 0) break;
            }
            return v;
        }

        static string Tag(byte[] d, int p) => p + 4 > d.Length ? "" : System.Text.Encoding.ASCII.GetString(d, p, 4);
        static int Be16(byte[] d, int p) => d[p] << 8 | d[p + 1];
        static int Be32(byte[] d, int p) => d[p] << 24 | d[p + 1] << 16 | d[p + 2] << 8 | d[p + 3];
    }
}
