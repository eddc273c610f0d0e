using System.Collections.Generic;
using OpenAT.Sim.Core;

namespace OpenAT.Sim.Hall
{
    /// <summary>Door animation state.</summary>
    public sealed class DoorState
    {
        public int State;
        public int Dir;
        public int Winkel;
    }

    /// <summary>The hall person queue. Order is insertion-ordered and part of
    /// the visible outcome, so it stays a List; taken entries are marked idle
    /// with a time slice of -1 and their slots are reused.</summary>
    public sealed class PersonQueue
    {
        private readonly List<Entry> _entries = new List<Entry>();
        private readonly List<Spot> _spots = new List<Spot>();

        public IReadOnlyList<Entry> Entries => _entries;

        public void Clear() { _entries.Clear(); _spots.Clear(); }

        /// <summary>Queues a person at a spot; a busy spot spaces its arrivals
        /// 20 slices apart.</summary>
        internal void Add(int clan, Pt pos, int reason, int fa, int fp, int fi, int mood, bool fc, bool suitcase, int timeSlice)
        {
            int spot = -1;
            for (int i = 0; i < _spots.Count; i++)
                if (_spots[i].Position == pos) { spot = i; break; }
            if (spot < 0)
            {
                _spots.Add(new Spot { Position = pos, TimeSlice = -1 });
                spot = _spots.Count - 1;
            }
            var sp = _spots[spot];
            int when;
            // A spot that is idle (-1) or already behind the current slice starts fresh: a
            // suitcase arrival is due now, others 10 slices later.
            if (sp.TimeSlice == -1 || sp.TimeSlice < timeSlice)
                when = sp.TimeSlice = suitcase ? timeSlice : timeSlice + 10;
            else
            {
                // A spot still ahead of the current slice pushes each further arrival 20 slices
                // after the previous one, e.g. 110, 130, 150.
                sp.TimeSlice += 20;
                when = sp.TimeSlice;
            }
            _spots[spot] = sp;

            var e = new Entry
            {
                TimeSlice = when, ClanId = clan, Position = pos, Reason = reason,
                FlightAirline = fa, FlightPlaneId = fp, FlightPlaneIndex = fi,
                Mood = mood, FirstClass = fc,
            };
            // Reuse a -1 (idle) slot, else append.
            int idle = _entries.FindIndex(x => x.TimeSlice == -1);
            // Reusing an idle slot keeps the list from growing and keeps earlier entries at their
            // positions, which fixes the visible order.
            if (idle >= 0) _entries[idle] = e;
            else _entries.Add(e);
        }

        /// <summary>Sets a spot's time slice, adding the spot if it is new.</summary>
        public void SetSpotTime(Pt pos, int timeSlice)
        {
            for (int i = 0; i < _spots.Count; i++)
                if (_spots[i].Position == pos)
                {
                    var s = _spots[i];
                    s.TimeSlice = timeSlice;
                    _spots[i] = s;
                    return;
                }
            _spots.Add(new Spot { Position = pos, TimeSlice = timeSlice });
        }

        /// <summary>Sets every spot back to -1.</summary>
        public void ResetSpotTimes()
        {
            for (int i = 0; i < _spots.Count; i++)
            {
                var s = _spots[i];
                s.TimeSlice = -1;
                _spots[i] = s;
            }
        }

        /// <summary>Takes the last due entry and marks its slot idle.</summary>
        internal bool TakeDue(int timeSlice, out Entry e)
        {
            // Scans from the end, so of several due entries the last inserted is taken first.
            for (int i = _entries.Count - 1; i >= 0; i--)
                if (_entries[i].TimeSlice != -1 && _entries[i].TimeSlice <= timeSlice)
                {
                    e = _entries[i];
                    var dead = _entries[i];
                    // Marking -1 frees the slot for reuse by Add instead of removing it, so
                    // indices of other entries never shift.
                    dead.TimeSlice = -1;
                    _entries[i] = dead;
                    return true;
                }
            e = default;
            return false;
        }

        /// <summary>
        /// TimeSlice -1 means the slot is idle; any other value is the slice at which the person is
        /// due.
        /// </summary>
        public struct Entry
        {
            public int TimeSlice;
            public int ClanId;
            public int Reason;
            public int FlightAirline, FlightPlaneId, FlightPlaneIndex;
            public int Mood;
            public bool FirstClass;
            public Pt Position;
        }

        private struct Spot
        {
            public Pt Position;
            public int TimeSlice;
        }
    }

    public sealed class HallSound : ISimEvent
    {
        public const string DoorOpen = "Tuerauf.raw", DoorClose = "Tuerzu.raw", SabotageDoor = "sabotage.raw";
        public readonly string File;
        /// <summary>Source x of the sound.</summary>
        public readonly int X;
        public HallSound(string file, int x) { File = file; X = x; }
    }
}
