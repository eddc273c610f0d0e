using System;
using System.Collections.Generic;
using OpenAT.Sim.Core;

namespace OpenAT.Sim.Hall
{
    /// <summary>A brick placed in the hall: its definition, position, parameter and the
    /// segment that placed it.</summary>
    public struct Build
    {
        public BrickDef Brick;
        public int X, Y, Par;
        public int Segment;   //Index of the segment that placed it
        public int BrickId => Brick.Id;
        /// <summary>
        /// The layer goes in the high 16 bits so it sorts before the Y position; e.g. layer 1, Y
        /// 100, height 40, offset 0 gives 65676.
        /// </summary>
        public int SortKey => (Brick.Layer << 16) + Y + Brick.Height + Brick.FloorOffset;
    }

    /// <summary>A door in the hall: its tile, kind and brick id.</summary>
    public sealed class DoorInfo
    {
        public Pt Tile;
        public int Kind, BrickId;
    }

    /// <summary>The live airport hall: the player figures, the crowd, the floor plates and
    /// seats, the busy rooms and the planes at the gates.</summary>
    public sealed class HallState
    {
        private readonly World _w;
        private readonly List<Person> _persons = new List<Person>();
        private readonly List<HallPlane> _planes = new List<HallPlane>();
        private readonly Person[] _playerPersons = new Person[4];
        private int _nextUid;

        public HallLayout Layout { get; private set; }
        public HallData Data => Layout.Data;
        public IHallFlightLink Flights;
        public readonly HallPlayer[] Players = { new HallPlayer(0), new HallPlayer(1), new HallPlayer(2), new HallPlayer(3) };
        public readonly PersonQueue Queue = new PersonQueue();
        public IReadOnlyList<Person> Persons => _persons;
        public IReadOnlyList<HallPlane> Planes => _planes;

        /// <summary>The floor plates, laid out as <see cref="HallLayout.InitialPlates"/>.</summary>
        public byte[] Plates;
        /// <summary>Direction per plate; 255 for none.</summary>
        public byte[] PlateDir;
        /// <summary>The seat bitmap, laid out as <see cref="HallLayout.InitialSeats"/>.</summary>
        public ushort[] Seats;
        /// <summary>Busy count per room id.</summary>
        public readonly int[] RoomBusy = new int[256];
        /// <summary>One state per door of the layout.</summary>
        public DoorState[] Doors;
        /// <summary>Per trigger of the layout, a serial that changes each time it fires.</summary>
        public int[] TriggerSerial;
        public bool AnyPersonsInAirport;
        /// <summary>Bit mask of the clans in game today.</summary>
        public int TodayInGame;

        /// <summary>The hall point under the mouse, if any.</summary>
        public Pt? Hover;
        /// <summary>Set by the screens: whether a player's interface is busy.</summary>
        public Func<int, bool> UiBusy;
        /// <summary>Set by the screens: whether a room is busy, for everyone but the given player.</summary>
        public Func<int, int, bool> IsRoomBusy;

        public int LeftEnd => Layout.LeftEnd;
        public int RightEnd => Layout.RightEnd;

        public HallState(World w, HallLayout layout)
        {
            _w = w;
            ResetLayout(layout);
        }

        /// <summary>Takes a new layout and sets plates, seats, doors and triggers from it.</summary>
        public void ResetLayout(HallLayout layout)
        {
            Layout = layout;
            Plates = (byte[])(layout.InitialPlates ?? Array.Empty<byte>()).Clone();
            PlateDir = new byte[Plates.Length];
            Array.Fill(PlateDir, (byte)255);
            Seats = (ushort[])(layout.InitialSeats ?? Array.Empty<ushort>()).Clone();
            Doors = new DoorState[layout.Doors.Count];
            for (int i = 0; i < Doors.Length; i++) Doors[i] = new DoorState();
            TriggerSerial = new int[layout.Triggers.Count];
        }

        /// <summary>The tile of a position on the lower floor: tiles are 44 by 22, Y is offset by 5000.</summary>
        public static Pt TileOfPosition(Pt pos) => new Pt(pos.X / Plate.TileW, (pos.Y - 5000) / Plate.TileH);

        /// <summary>The plate code of a tile; 0 outside the grid.</summary>
        public int P(int x, int y)
        {
            int i = y + ((x + Plate.SpareColumns) << 4);
            return y >= 0 && y < Plate.Rows && i >= 0 && i < Plates.Length ? Plates[i] : 0;
        }

        public ClanDef Clan(int id) => id >= 0 && id < Data.Clans.Length ? Data.Clans[id] : null;

        /// <summary>The figure of a player; null while the player has none.</summary>
        public Person PlayerPerson(int player) => player >= 0 && player < _playerPersons.Length ? _playerPersons[player] : null;

        public Person CreatePerson(int clan, Pt pos, int reason, int fa, int fp, int fi, int mood, bool firstClass) =>
            new Person
            {
                ClanId = clan, Position = pos, Target = pos, Reason = reason,
                FlightAirline = fa, FlightPlaneId = fp, FlightPlaneIndex = fi,
                Mood = mood, FirstClass = firstClass, Uid = ++_nextUid,
            };

        public void AddPerson(Person p) => _persons.Add(p);

        public void AddPersonToQueue(int clan, Pt pos, int reason, int airline, int planeId, int flightIndex,
            int mood, bool first) =>
            Queue.Add(clan, pos, reason, airline, planeId, flightIndex, mood, first,
                reason == Reason.SuitcaseExit, _w.Clock.TimeSlice);

        /// <summary>A customer clan of the given sex and kind; -1 when there is none.</summary>
        public int CustomerId(int sex, int kind, TeakRand rand) => -1;

        /// <summary>A random position of a rune with this id and parameter; null when there is none.</summary>
        public Pt? RandomRune(int id, int type, TeakRand rand) => null;

        /// <summary>The parameter of a rune with this id within range of the position; -1 when there is none.</summary>
        public int RuneParNear(Pt pos, Pt range, int id) => -1;

        /// <summary>The room whose area holds the point; 0 for none.</summary>
        public int MarkedArea(Pt pos) => 0;

        /// <summary>The menu that tells a room is closed, or -1 while it is open.</summary>
        public int ClosedMenu(int room) => -1;

        public void SetConditionBlock(int index, bool on)
        {
        }

        public bool PlaneAtGate(int airline, int planeId) =>
            _planes.Exists(pl => pl.Airline == airline && pl.PlaneId == planeId && pl.Gate >= 0);

        public void ReturnToHall(int player) => Players[player].Room = 0;

        public void WalkToClick(int player, Pt click)
        {
        }

        public void WalkToRoom(int player, int room)
        {
        }

        public void WalkToTile(int player, Pt tile)
        {
        }

        public void StickWalk(int player, int x, int y, int tilt, World w)
        {
        }

        public void PlaceAfterBriefing()
        {
        }

        public void UpdateClansInGame(bool runOutAfterChecks)
        {
        }

        public void NewDay()
        {
        }

        public void RunPendingSpawnPhase()
        {
        }

        public void RecordSpawnPhase()
        {
        }

        public void WalkPlayers()
        {
        }

        public void UpdateStayLimit()
        {
        }

        public void StepPersons()
        {
        }

        public void StepPlanes()
        {
        }
    }
}
