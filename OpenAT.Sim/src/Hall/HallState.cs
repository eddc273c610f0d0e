using System;
using System.Collections.Generic;
using OpenAT.Sim.Core;
using OpenAT.Sim.Fleet;
using OpenAT.Sim.Save;
using OpenAT.Sim.Tutorial;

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
    /// <remarks>Positions are tile centres in hall units: 44 per column, 22 per row; the lower
    /// floor (rows 5..15) starts at Y 0, the upper floor (rows 0..4) at Y 5000. The floors meet
    /// only where the plates leave the row 4/5 edge open: that step is the stairs.</remarks>
    public sealed class HallState : ISaveHooks
    {
        // Times in ticks: a step over the stairs, a check-in, a door held open, a player held
        // by glue, the flush and the end of a toilet visit; the largest crowd; the runway's
        // height on screen and a runway plane's pixels per tick.
        private const int StairsTicks = 16, CheckInTicks = 60, DoorHoldTicks = 20, StuckTicks = 200,
            FlushTicks = 60, ToiletTicks = 100, MaxCrowd = 40, RunwayY = 150, RunwaySpeed = 8;
        // Steps of the four directions N, E, S, W, in the order of Plate.Bit.
        private static readonly int[] DX = { 0, 1, 0, -1 }, DY = { -1, 0, 1, 0 };

        private readonly World _w;
        private readonly List<Person> _persons = new List<Person>();
        private readonly List<HallPlane> _planes = new List<HallPlane>();
        private readonly Person[] _playerPersons = new Person[4];
        private int _nextUid;
        private int _lastSpawnMinute = -1;
        private bool _spawnPending;
        /// <summary>The condition blocks that are on, by index.</summary>
        private readonly bool[] _blocks = new bool[256];
        /// <summary>Distance fields to a goal tile, by goal index * 2 + (player ? 1 : 0).</summary>
        [NotSaved] private Dictionary<int, int[]> _fields;
        /// <summary>The tile of each trigger brick.</summary>
        [NotSaved] private Pt[] _triggerTiles;
        /// <summary>What the layout was built from; the layout itself is not saved.</summary>
        private int _difficulty;
        private int[] _levels;

        public HallLayout Layout { get; private set; }
        public HallData Data => Layout.Data;
        public IHallFlightLink Flights;
        public readonly HallPlayer[] Players = { new HallPlayer(0), new HallPlayer(1), new HallPlayer(2), new HallPlayer(3) };
        public readonly PersonQueue Queue = new PersonQueue();
        /// <summary>The figures in the hall, sorted for drawing (<see cref="Person.Compare"/>).
        /// A player's figure is left out while the player is in a room.</summary>
        public IReadOnlyList<Person> Persons => _persons;
        public IReadOnlyList<HallPlane> Planes => _planes;

        /// <summary>The floor plates, laid out as <see cref="HallLayout.InitialPlates"/>.</summary>
        public byte[] Plates;
        /// <summary>Direction per plate; 255 for none.</summary>
        public byte[] PlateDir;
        /// <summary>The seat bitmap, laid out as <see cref="HallLayout.InitialSeats"/>; a taken
        /// seat has the lower bit of its pair set.</summary>
        public ushort[] Seats;
        /// <summary>Busy count per room id: players who went in and have not come out.</summary>
        public readonly int[] RoomBusy = new int[256];
        /// <summary>One state per door of the layout.</summary>
        public DoorState[] Doors;
        /// <summary>Per trigger of the layout, a serial that changes each time it fires.</summary>
        public int[] TriggerSerial;
        public bool AnyPersonsInAirport;
        /// <summary>Bit mask of the clans in game today: bit k is the k-th customer clan in slot
        /// order (<see cref="ClanType.IsCustomer"/>, suitcases left out).</summary>
        public int TodayInGame;

        /// <summary>The hall point under the mouse, if any.</summary>
        [NotSaved] public Pt? Hover;
        /// <summary>Set by the screens: whether a player's interface is busy.</summary>
        [NotSaved] public Func<int, bool> UiBusy;
        /// <summary>Set by the screens: whether a room is busy, for everyone but the given player.</summary>
        [NotSaved] public Func<int, int, bool> IsRoomBusy;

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
            _difficulty = layout.Difficulty;
            _levels = layout.Levels;
            Plates = (byte[])(layout.InitialPlates ?? Array.Empty<byte>()).Clone();
            PlateDir = new byte[Plates.Length];
            Array.Fill(PlateDir, (byte)255);
            Seats = (ushort[])(layout.InitialSeats ?? Array.Empty<ushort>()).Clone();
            Doors = new DoorState[layout.Doors.Count];
            for (int i = 0; i < Doors.Length; i++) Doors[i] = new DoorState();
            TriggerSerial = new int[layout.Triggers.Count];
            _fields = null;
            _triggerTiles = null;
            // condition blocks that are on stay on in the new layout
            for (int i = 0; i < _blocks.Length; i++)
                if (_blocks[i]) { _blocks[i] = false; SetConditionBlock(i, true); }
        }

        void ISaveHooks.OnBeforeSave(World w) { }

        /// <summary>Builds the layout again from the hall data, at the saved difficulty and
        /// levels; plates, seats and doors come from the save.</summary>
        void ISaveHooks.OnAfterLoad(World w)
        {
            HallData data = HallContent.For(w.Data);
            if (data != null && _levels != null) Layout = new HallLayout(data, _difficulty, _levels);
            Flights ??= HallFlights.Factory?.Invoke(w);
        }

        // ================= geometry =================

        private static int FloorDiv(int a, int b) => a >= 0 ? a / b : -((-a + b - 1) / b);
        private static int CeilDiv(int a, int b) => -FloorDiv(-a, b);

        /// <summary>The tile of a position: Y from 4000 up is the upper floor (offset by 5000,
        /// rows 0..4), below it the lower floor (rows from 5).</summary>
        public static Pt TileOfPosition(Pt pos) => pos.Y >= 4000
            ? new Pt(FloorDiv(pos.X, Plate.TileW), FloorDiv(pos.Y - 5000, Plate.TileH))
            : new Pt(FloorDiv(pos.X, Plate.TileW), FloorDiv(pos.Y, Plate.TileH) + 5);

        /// <summary>The centre position of a tile.</summary>
        public static Pt CentreOf(Pt tile) => new Pt(tile.X * Plate.TileW + Plate.TileW / 2,
            tile.Y < 5 ? tile.Y * Plate.TileH + Plate.TileH / 2 + 5000 : (tile.Y - 5) * Plate.TileH + Plate.TileH / 2);

        /// <summary>The screen foot point of a position, the inverse of the layout's tile
        /// mapping: the base row is 93 px above, 220 px below, and each row down shifts the
        /// columns half a row to the left (75 = 44 + 42 - 11).</summary>
        public static Pt ScreenOf(Pt pos)
        {
            bool up = pos.Y >= 4000;
            int yr = up ? pos.Y - 5000 : pos.Y;
            return new Pt(pos.X + 75 - FloorDiv(yr, 2), yr + (up ? 93 : 220));
        }

        /// <summary>The tile under a screen point of the hall; null outside the floors.</summary>
        private Pt? TileOfPixel(Pt px)
        {
            bool up = px.Y < 210;
            int yr = px.Y - (up ? 93 : 220);
            int row = FloorDiv(yr, Plate.TileH) + (up ? 0 : 5);
            int col = FloorDiv(px.X - 31 + yr / 2, Plate.TileW) - 1;
            if (row < (up ? 0 : 5) || row > (up ? 4 : Plate.Rows - 1) || col < 0 || col >= Layout.Columns) return null;
            return new Pt(col, row);
        }

        private int Index(Pt t) =>
            t.Y >= 0 && t.Y < Plate.Rows && t.X >= -Plate.SpareColumns && t.X < Layout.Columns
                ? t.Y + ((t.X + Plate.SpareColumns) << 4) : -1;

        private static Pt Step(Pt t, int dir) => new Pt(t.X + DX[dir], t.Y + DY[dir]);

        /// <summary>The plate code of a tile; 0 outside the grid.</summary>
        public int PlateAt(int x, int y)
        {
            int i = y + ((x + Plate.SpareColumns) << 4);
            return y >= 0 && y < Plate.Rows && i >= 0 && i < Plates.Length ? Plates[i] : 0;
        }

        /// <summary>Whether a walker of the kind (<see cref="Plate.Players"/> or
        /// <see cref="Plate.Customers"/>) may go from the tile in the direction.</summary>
        private bool CanStep(Pt from, int dir, int who)
        {
            int a = Index(from), b = Index(Step(from, dir));
            return a >= 0 && b >= 0 && (Plates[a] & Plate.Bit(dir)) != 0 && (Plates[b] & who) != 0;
        }

        /// <summary>Steps from every tile to the goal, -1 where it can't be reached; null for a
        /// goal outside the grid.</summary>
        private int[] Field(Pt goal, bool player)
        {
            int g = Index(goal);
            if (g < 0) return null;
            _fields ??= new Dictionary<int, int[]>();
            int key = g * 2 + (player ? 1 : 0);
            if (_fields.TryGetValue(key, out int[] f)) return f;
            if (_fields.Count >= 256) _fields.Clear();
            f = new int[Plates.Length];
            Array.Fill(f, -1);
            int who = player ? Plate.Players : Plate.Customers;
            var queue = new int[Plates.Length];
            int head = 0, tail = 0;
            if ((Plates[g] & who) != 0) { f[g] = 0; queue[tail++] = g; }
            while (head < tail)
            {
                int b = queue[head++];
                var bt = new Pt((b >> 4) - Plate.SpareColumns, b & 15);
                for (int d = 0; d < 4; d++)
                {
                    // a is the tile from which a step in direction d reaches b
                    var at = new Pt(bt.X - DX[d], bt.Y - DY[d]);
                    int a = Index(at);
                    if (a < 0 || f[a] >= 0 || (Plates[a] & who) == 0 || !CanStep(at, d, who)) continue;
                    f[a] = f[b] + 1;
                    queue[tail++] = a;
                }
            }
            _fields[key] = f;
            return f;
        }

        /// <summary>The direction of the next step to the goal; -1 on the goal, -2 when there
        /// is no way.</summary>
        private int NextDir(Pt from, Pt goal, bool player)
        {
            if (from == goal) return -1;
            int[] f = Field(goal, player);
            int who = player ? Plate.Players : Plate.Customers, best = -2, bestSteps = int.MaxValue;
            for (int d = 0; f != null && d < 4; d++)
            {
                if (!CanStep(from, d, who)) continue;
                int steps = f[Index(Step(from, d))];
                if (steps >= 0 && steps < bestSteps) { bestSteps = steps; best = d; }
            }
            return best;
        }

        // ================= runes, areas, rooms =================

        private Pt RuneTile(in RuneInfo r)
        {
            // Rune 2070 keeps its raw pixel position; the others stand on their tile centre.
            if (r.Id != RuneId.CondBlock) return TileOfPosition(r.Pos);
            if (r.Brick == null) return TileOfPixel(r.Raw) ?? new Pt(-1, -1);
            var b = new Build { Brick = r.Brick, X = r.Raw.X, Y = r.Raw.Y };
            return new Pt(Layout.TileX(b, 0, 0), Layout.TileY(b, 0));
        }

        private Pt? RuneTile(int id, int par)
        {
            foreach (RuneInfo r in Layout.Runes)
                if (r.Id == id && r.Par == par) return RuneTile(r);
            return null;
        }

        private Pt? Pick(Func<RuneInfo, bool> match, TeakRand rand)
        {
            int n = 0;
            foreach (RuneInfo r in Layout.Runes) if (match(r)) n++;
            if (n == 0) return null;
            int k = rand?.Rand(n) ?? 0;
            foreach (RuneInfo r in Layout.Runes)
                if (match(r) && k-- == 0) return r.Pos;
            return null;
        }

        /// <summary>A random position of a rune with this id and parameter (the first one
        /// without a generator); null when there is none.</summary>
        public Pt? RandomRune(int id, int type, TeakRand rand) => Pick(r => r.Id == id && r.Par == type, rand);

        /// <summary>The parameter of a rune with this id within range of the position; -1 when there is none.</summary>
        public int RuneParNear(Pt pos, Pt range, int id)
        {
            foreach (RuneInfo r in Layout.Runes)
                if (r.Id == id && Math.Abs(r.Pos.X - pos.X) <= range.X && Math.Abs(r.Pos.Y - pos.Y) <= range.Y)
                    return r.Par;
            return -1;
        }

        /// <summary>The room whose area holds the point; 0 for none.</summary>
        public int MarkedArea(Pt pos)
        {
            foreach (AreaMarker a in Layout.Areas)
                if (pos.X >= a.P1.X && pos.X <= a.P2.X && pos.Y >= a.P1.Y && pos.Y <= a.P2.Y) return a.Par;
            return 0;
        }

        /// <summary>The menu that tells a room is closed, or -1 while it is open. The menu is
        /// the shop's opening-hours index, the one its shutter brick carries.</summary>
        public int ClosedMenu(int room)
        {
            int t = _w.Clock.Time, wd = _w.Clock.Weekday;
            bool weekend = wd == 5 || wd == 6;
            switch (room)
            {
                case RoomIds.Shop1: return t < OpeningHours.DutyOpen || weekend && t > OpeningHours.DutyClose ? 0 : -1;
                case RoomIds.ArabAir: return t < OpeningHours.ArabOpen || wd == 6 ? 1 : -1;
                case RoomIds.LastMinute: return t > OpeningHours.LastClose || wd == 5 ? 2 : -1;
                case RoomIds.Museum: return t < OpeningHours.MuseOpen || weekend ? 3 : -1;
                case RoomIds.Reisebuero: return t > OpeningHours.ReisClose ? 4 : -1;
                case RoomIds.Makler: return t > OpeningHours.MaklClose ? 5 : -1;
                case RoomIds.Werbung:
                    return (_w.Difficulty >= 2 || _w.Difficulty == -1) && (t < OpeningHours.WerbOpen || weekend) ? 6 : -1;
                default: return -1;
            }
        }

        /// <summary>Turns a condition block on or off: the tiles of its runes (2070, parameter =
        /// index) lose or get back the walkers' bits, and a room beside one that is on can't be
        /// entered.</summary>
        public void SetConditionBlock(int index, bool on)
        {
            if (index < 0 || index >= _blocks.Length || _blocks[index] == on) return;
            _blocks[index] = on;
            const int walkers = Plate.Players | Plate.Customers;
            foreach (RuneInfo r in Layout.Runes)
            {
                if (r.Id != RuneId.CondBlock || r.Par != index) continue;
                int i = Index(RuneTile(r));
                if (i >= 0)
                    Plates[i] = (byte)(on ? Plates[i] & ~walkers : Plates[i] | (Layout.InitialPlates[i] & walkers));
            }
            _fields = null;
        }

        /// <summary>Whether a condition block that is on stands beside the room's door.</summary>
        private bool Blocked(int room)
        {
            Pt? door = RuneTile(RuneId.ToShop, room);
            if (door == null) return false;
            foreach (RuneInfo r in Layout.Runes)
            {
                if (r.Id != RuneId.CondBlock || !_blocks[r.Par & 255]) continue;
                Pt t = RuneTile(r);
                if (Math.Abs(t.X - door.Value.X) <= 1 && Math.Abs(t.Y - door.Value.Y) <= 1) return true;
            }
            return false;
        }

        private bool Busy(int room, int player)
        {
            if (room <= RoomIds.Airport) return false;
            if (IsRoomBusy != null) return IsRoomBusy(room, player);
            for (int j = 0; j < 4; j++)
                if (j != player && !_w.Players[j].IsOut && Players[j].Room == room) return true;
            return false;
        }

        // ================= clans and persons =================

        public ClanDef Clan(int id) => id >= 0 && id < Data.Clans.Length ? Data.Clans[id] : null;

        private int ClanOfType(int type)
        {
            for (int i = 0; i < Data.Clans.Length; i++)
                if (Data.Clans[i]?.Type == type) return i;
            return -1;
        }

        /// <summary>The bit of a clan in <see cref="TodayInGame"/>; -1 for no customer clan.</summary>
        private int CustomerBit(int clan)
        {
            for (int i = 0, k = 0; i < Data.Clans.Length && k < 32; i++)
            {
                ClanDef c = Data.Clans[i];
                if (c == null || !ClanType.IsCustomer(c.Type) || c.Type == ClanType.Suitcase) continue;
                if (i == clan) return k;
                k++;
            }
            return -1;
        }

        /// <summary>A customer clan in game today of the given sex (0 any, else
        /// <see cref="ClanType.Female"/> or <see cref="ClanType.Male"/>, each with its brown
        /// kin) and kind (0 with suitcase, 1 without), drawn by the clans' chances; any clan in
        /// game when none fits; -1 when there is none.</summary>
        public int CustomerId(int sex, int kind, TeakRand rand)
        {
            for (int pass = 0; pass < 2; pass++)
            {
                int total = 0;
                for (int i = 0; i < Data.Clans.Length; i++)
                    if (Fits(i, pass == 0, sex, kind)) total += Math.Max(1, Data.Clans[i].Wkeit);
                if (total == 0) continue;
                int r = rand?.Rand(total) ?? 0;
                for (int i = 0; i < Data.Clans.Length; i++)
                    if (Fits(i, pass == 0, sex, kind) && (r -= Math.Max(1, Data.Clans[i].Wkeit)) < 0) return i;
            }
            return -1;
        }

        private bool Fits(int clan, bool exact, int sex, int kind)
        {
            int bit = CustomerBit(clan);
            if (bit < 0 || (TodayInGame & (1 << bit)) == 0) return false;
            ClanDef c = Data.Clans[clan];
            return !exact || (sex == 0 || c.Type == sex || c.Type == sex + (ClanType.BrownFemale - ClanType.Female))
                && (kind == 0) == (c.HasSuitcase != 0);
        }

        /// <summary>Draws the customer clans in game today, each by its chance in percent (at
        /// least the likeliest one); with <paramref name="runOutAfterChecks"/> the customers of
        /// the other clans leave the hall.</summary>
        public void UpdateClansInGame(bool runOutAfterChecks)
        {
            TeakRand r = _w.PersonRandCreate;
            TodayInGame = 0;
            int best = -1, bestChance = -1;
            for (int i = 0; i < Data.Clans.Length; i++)
            {
                int bit = CustomerBit(i);
                if (bit < 0) continue;
                int chance = Data.Clans[i].Wkeit;
                if (chance > 0 && r.Rand(100) < chance) TodayInGame |= 1 << bit;
                if (chance > bestChance) { bestChance = chance; best = bit; }
            }
            if (TodayInGame == 0 && best >= 0) TodayInGame = 1 << best;
            if (!runOutAfterChecks) return;
            foreach (Person p in _persons)
            {
                int bit = CustomerBit(p.ClanId);
                if (bit >= 0 && (TodayInGame & (1 << bit)) == 0 && p.State != PState.ToExit)
                {
                    Unseat(p);
                    Go(p, PState.ToExit, null);
                }
            }
        }

        /// <summary>The figure of a player; null while the player has none.</summary>
        public Person PlayerPerson(int player) => player >= 0 && player < _playerPersons.Length ? _playerPersons[player] : null;

        /// <summary>A figure standing at the position, facing south; animation clans play their
        /// gimmick.</summary>
        public Person CreatePerson(int clan, Pt pos, int reason, int fa, int fp, int fi, int mood, bool firstClass)
        {
            ClanDef k = Clan(clan);
            return new Person
            {
                ClanId = clan, Position = pos, Target = pos, ScreenPos = ScreenOf(pos), Reason = reason,
                FlightAirline = fa, FlightPlaneId = fp, FlightPlaneIndex = fi,
                Mood = mood, MoodCountdown = mood == Mood.None ? 0 : 60, FirstClass = firstClass, Uid = ++_nextUid,
                Dir = 8, LookDir = k?.Type == ClanType.Animation ? ClanDef.Gimmick : 8, Phase = 2,
                FloorOffset = k?.FloorOffset ?? 0,
            };
        }

        public void AddPerson(Person p) => _persons.Add(p);

        public void AddPersonToQueue(int clan, Pt pos, int reason, int airline, int planeId, int flightIndex,
            int mood, bool first) =>
            Queue.Add(clan, pos, reason, airline, planeId, flightIndex, mood, first,
                reason == Reason.SuitcaseExit, _w.Clock.TimeSlice);

        /// <summary>Runs the spawn phase recorded in the last tick, then lets in the queued
        /// persons that are due.</summary>
        public void RunPendingSpawnPhase()
        {
            if (_spawnPending)
            {
                _spawnPending = false;
                SpawnPhase();
            }
            while (Queue.TakeDue(_w.Clock.TimeSlice, out PersonQueue.Entry e)) Spawn(e);
        }

        /// <summary>Records a spawn phase once a minute; it runs in the next tick.</summary>
        public void RecordSpawnPhase()
        {
            int minute = _w.Clock.MinuteOfDay;
            if (minute == _lastSpawnMinute) return;
            _lastSpawnMinute = minute;
            _spawnPending = true;
        }

        /// <summary>In the working day: the passengers of the next departures, and now and then
        /// a shopper at an entrance while the crowd is small.</summary>
        private void SpawnPhase()
        {
            GameClock c = _w.Clock;
            if (c.Frozen || c.State != DayState.Playing || c.Time < GameClock.DayStart || c.Time >= GameClock.DayEnd) return;
            (Flights as HallFlightLink)?.AddNewPassengers(_w, this);
            TeakRand r = _w.PersonRandCreate;
            if (Crowd() >= MaxCrowd || r.Rand(2) != 0) return;
            Pt? at = RandomRune(RuneId.Creation, 0, r);
            int clan = CustomerId(0, r.Rand(2), r);
            if (at != null && clan >= 0) AddPersonToQueue(clan, at.Value, Reason.Shopping, -1, -1, -1, Mood.None, false);
        }

        /// <summary>The persons in the hall that are no player's figure.</summary>
        private int Crowd() => _persons.Count(p => Array.IndexOf(_playerPersons, p) < 0);

        private void Spawn(in PersonQueue.Entry e)
        {
            Person p = CreatePerson(e.ClanId, e.Position, e.Reason, e.FlightAirline, e.FlightPlaneId, e.FlightPlaneIndex, e.Mood, e.FirstClass);
            AddPerson(p);
            TeakRand r = _w.PersonRandMisc;
            switch (e.Reason)
            {
                case Reason.Flying: Go(p, PState.ToCheckIn, RandomRune(RuneId.CheckIn, GateOf(p), r)); break;
                case Reason.SuitcaseExit: Go(p, PState.ToExit, RandomRune(RuneId.ExitSuitcase, 0, r)); break;
                case Reason.Shopping: Go(p, PState.Waypointing, Waypoint(r)); break;
                default: Go(p, PState.ToExit, null); break;
            }
        }

        private Pt? Waypoint(TeakRand r) =>
            Pick(x => x.Id is RuneId.Waypoint or RuneId.WaypointGimmick or RuneId.WaypointWait, r);

        /// <summary>Sends a person on its next leg; with no target to an exit, and out of the hall
        /// when there is none.</summary>
        private void Go(Person p, int state, Pt? target)
        {
            if (target == null)
            {
                state = PState.ToExit;
                target = RandomRune(RuneId.Destruction, 0, _w.PersonRandMisc);
            }
            if (target == null) { p.Alive = false; return; }
            p.State = state;
            p.Target = target.Value;
        }

        private int GateOf(Person p) =>
            Flights is HallFlightLink l && l.TryGetFlight(p.FlightAirline, p.FlightPlaneId, p.FlightPlaneIndex, out int g, out _) ? g : -1;

        private bool SeatAt(Pt t, out int i, out int bit)
        {
            i = t.X + Plate.SpareColumns;
            bit = t.Y >= 5 && t.Y < 13 ? 1 << 2 * (t.Y - 5) : 0;
            return bit != 0 && i >= 0 && i < Seats.Length;
        }

        private bool SeatFree(Pt t) => SeatAt(t, out int i, out int bit) && (Seats[i] & (bit | bit << 1)) == 0;

        private void Sit(Person p)
        {
            if (!SeatAt(TileOfPosition(p.Position), out int i, out int bit) || (Seats[i] & (bit | bit << 1)) != 0) return;
            Seats[i] |= (ushort)bit;
            p.LookDir = ClanDef.SitS;
            p.Phase = 0;
        }

        private void Unseat(Person p)
        {
            if (p.LookDir != ClanDef.SitS) return;
            if (SeatAt(TileOfPosition(p.Position), out int i, out int bit)) Seats[i] &= (ushort)~bit;
            p.LookDir = 8;
        }

        /// <summary>A free seat of the gate's waiting zone, else any spot of it.</summary>
        private Pt? WaitSpot(int gate, TeakRand r) =>
            Pick(x => x.Id == RuneId.Wait && x.Par == gate && SeatFree(TileOfPosition(x.Pos)), r)
            ?? RandomRune(RuneId.Wait, gate, r) ?? RandomRune(RuneId.ToWait, gate, r);

        /// <summary>Moves the persons that are not players, lets go the ones that left, then
        /// sorts the figures for drawing and turns the doors.</summary>
        public void StepPersons()
        {
            for (int i = 0; i < _persons.Count; i++)
            {
                Person p = _persons[i];
                if (p.MoodCountdown > 0) p.MoodCountdown--;
                if (p.Alive && Array.IndexOf(_playerPersons, p) < 0) StepCustomer(p);
            }
            _persons.RemoveAll(p => !p.Alive);
            foreach (Person p in _persons) UpdateScreen(p);
            // insertion sort: stable, and the list is nearly sorted from the last tick
            for (int i = 1; i < _persons.Count; i++)
            {
                Person v = _persons[i];
                int j = i - 1;
                while (j >= 0 && Person.Compare(_persons[j], v) > 0) { _persons[j + 1] = _persons[j]; j--; }
                _persons[j + 1] = v;
            }
            if (Crowd() > 0) AnyPersonsInAirport = true;
            StepDoors();
        }

        private void StepCustomer(Person p)
        {
            ClanDef k = Clan(p.ClanId);
            if (k == null) { p.Alive = false; return; }
            if (k.Type == ClanType.Animation)
            {
                // glue lies until the night; a stink bomb goes off when its count runs out
                p.Phase = Cycle(p.Phase, k, ClanDef.Gimmick);
                if (p.WaitCount > 0 && --p.WaitCount == 0) p.Alive = false;
                return;
            }
            if (!Advance(p, Math.Max(1, k.WalkSpeed), k)) return;
            Pt at = TileOfPosition(p.Position), goal = TileOfPosition(p.Target);
            if (at != goal)
            {
                int d = NextDir(at, goal, false);
                if (d >= 0) Head(p, d);
                else p.Alive = false;   // no way there: the person leaves the hall
                return;
            }
            Stand(p);
            if (p.WaitCount > 0)
            {
                if (p.LookDir == ClanDef.Gimmick) p.Phase = Cycle(p.Phase, k, ClanDef.Gimmick);
                if (--p.WaitCount == 0 && p.LookDir == ClanDef.Gimmick) { p.LookDir = 8; p.Phase = 2; }
                return;
            }
            Arrive(p, k);
        }

        /// <summary>What a customer does on reaching its target, by its state.</summary>
        private void Arrive(Person p, ClanDef k)
        {
            TeakRand r = _w.PersonRandMisc;
            switch (p.State)
            {
                case PState.ToCheckIn:
                    p.State = PState.CheckingIn;
                    p.WaitCount = CheckInTicks;
                    p.Phase = 0;
                    break;
                case PState.CheckingIn:
                    TutorialEngine.PassengerAtCheckIn(_w, p.FlightAirline);
                    int suitcase = ClanOfType(ClanType.Suitcase);
                    Pt? belt = RandomRune(RuneId.CreateSuitcase, 0, r);
                    if (k.HasSuitcase != 0 && suitcase >= 0 && belt != null)
                        AddPersonToQueue(suitcase, belt.Value, Reason.SuitcaseExit, p.FlightAirline, p.FlightPlaneId, p.FlightPlaneIndex, Mood.None, false);
                    Go(p, PState.ToCheckInExit, RandomRune(RuneId.ToCheckInExit, GateOf(p), r));
                    break;
                case PState.ToCheckInExit:
                    Go(p, PState.ToWaitRoom, WaitSpot(GateOf(p), r));
                    break;
                case PState.ToWaitRoom:
                    p.State = PState.Waiting;
                    Sit(p);
                    TutorialEngine.PassengerInWaitingZone(_w, p.FlightAirline);
                    break;
                case PState.Waiting:
                    // board once the plane stands at the gate; past the hour of departure the
                    // flight is missed
                    if (!(Flights is HallFlightLink l) || !l.TryGetFlight(p.FlightAirline, p.FlightPlaneId, p.FlightPlaneIndex, out int gate, out int hour))
                    { Unseat(p); Go(p, PState.ToExit, null); }
                    else if (PlaneAtGate(p.FlightAirline, p.FlightPlaneId))
                    { Unseat(p); Go(p, PState.Boarding, RandomRune(RuneId.WaitPlane, gate, r)); }
                    else if (_w.Clock.Hour > hour)
                    {
                        Unseat(p);
                        p.Mood = p.FirstClass ? Mood.MissedFC : Mood.Missed;
                        p.MoodCountdown = 60;
                        Go(p, PState.ToExit, null);
                    }
                    break;
                case PState.Waypointing:
                    p.State = PState.Browsing;
                    // a while at a waypoint, longer where one waits, playing the gimmick where
                    // the waypoint says so
                    bool gimmick = RuneParNear(p.Position, default, RuneId.WaypointGimmick) >= 0;
                    p.WaitCount = RuneParNear(p.Position, default, RuneId.WaypointWait) >= 0 ? 120 : gimmick ? 60 : 20;
                    if (gimmick && k.FrameCount(ClanDef.Gimmick) > 0) { p.LookDir = ClanDef.Gimmick; p.Phase = 0; }
                    break;
                case PState.Browsing:
                    if (r.Rand(3) == 0) Go(p, PState.ToExit, null);
                    else Go(p, PState.Waypointing, Waypoint(r));
                    break;
                default:
                    // at an exit, in the plane or off the belt
                    p.Alive = false;
                    break;
            }
        }

        // ================= walking =================

        private static int Cycle(int phase, ClanDef k, int slot)
        {
            int n = k.FrameCount(slot) * Math.Max(1, k.Faktor);
            return n > 0 ? (phase + 1) % n : 0;
        }

        /// <summary>Starts a step from a tile centre; a step over the row 4/5 edge is the
        /// stairs, which take a while and set <see cref="Person.StatePar"/> to the stairs.</summary>
        private static void Head(Person p, int dir)
        {
            Pt t = TileOfPosition(p.Position);
            if (dir == 0 && t.Y == 5 || dir == 2 && t.Y == 4)
            {
                p.StatePar = dir == 0 ? RoomIds.Stairs1Up : RoomIds.Stairs1Down;
                p.WaitCount = StairsTicks;
            }
            if (p.Dir != dir) p.Phase = 0;
            p.Dir = dir;
            p.LookDir = dir;
        }

        /// <summary>Stops a walking figure, facing the way it went.</summary>
        private static void Stand(Person p)
        {
            if (p.Dir > 3) return;
            p.Phase = p.Dir;
            p.Dir = 8;
            p.LookDir = 8;
        }

        /// <summary>The next tile centre ahead of a walking figure.</summary>
        private static Pt NextCentre(Pt pos, int dir)
        {
            int yb = pos.Y >= 4000 ? 5000 : 0;
            switch (dir)
            {
                case 0: return new Pt(pos.X, (CeilDiv(pos.Y - yb - 11, 22) - 1) * 22 + 11 + yb);
                case 1: return new Pt((FloorDiv(pos.X - 22, 44) + 1) * 44 + 22, pos.Y);
                case 2: return new Pt(pos.X, (FloorDiv(pos.Y - yb - 11, 22) + 1) * 22 + 11 + yb);
                default: return new Pt((CeilDiv(pos.X - 22, 44) - 1) * 44 + 22, pos.Y);
            }
        }

        /// <summary>Moves a figure one tick along its direction at speed v (2v across, v up and
        /// down); true when it stands on a tile centre.</summary>
        private bool Advance(Person p, int v, ClanDef k)
        {
            if (p.Dir > 3) return true;
            p.Phase = Cycle(p.Phase, k, p.Dir + (p.Running ? ClanDef.Run : ClanDef.Walk));
            if (p.StatePar != 0)
            {
                if (--p.WaitCount > 0) return false;
                p.Position = CentreOf(Step(TileOfPosition(p.Position), p.Dir));
                p.StatePar = 0;
            }
            else
            {
                Pt next = NextCentre(p.Position, p.Dir), pos = p.Position;
                pos.X = next.X > pos.X ? Math.Min(pos.X + 2 * v, next.X) : Math.Max(pos.X - 2 * v, next.X);
                pos.Y = next.Y > pos.Y ? Math.Min(pos.Y + v, next.Y) : Math.Max(pos.Y - v, next.Y);
                p.Position = pos;
                if (pos != next) return false;
            }
            OnTile(p);
            return true;
        }

        /// <summary>A figure reached a tile: triggers there fire, and glue holds a player.</summary>
        private void OnTile(Person p)
        {
            Pt t = TileOfPosition(p.Position);
            if (_triggerTiles == null)
            {
                _triggerTiles = new Pt[TriggerSerial.Length];
                foreach (Build b in Layout.Builds)
                    if ((b.BrickId == 471 || b.BrickId == 303) && b.Par < _triggerTiles.Length)
                        _triggerTiles[b.Par] = new Pt(Layout.TileX(b, 0, 0), Layout.TileY(b, 0));
            }
            for (int i = 0; i < _triggerTiles.Length; i++)
                if (_triggerTiles[i] == t) TriggerSerial[i]++;
            int player = Array.IndexOf(_playerPersons, p);
            if (player < 0) return;
            foreach (Person g in _persons)
            {
                ClanDef k = Clan(g.ClanId);
                if (!g.Alive || k == null || k.Type != ClanType.Animation || k.Group != 10 || TileOfPosition(g.Position) != t) continue;
                g.Alive = false;
                Players[player].IsStuck = StuckTicks;
                Stand(p);
                _w.Events.Publish(new HallPlayerStuck(player));
                return;
            }
        }

        private static void UpdateScreen(Person p)
        {
            Pt a = ScreenOf(p.Position);
            if (p.StatePar != 0 && p.Dir < 4)
            {
                // on the stairs: between the two floors' foot points
                Pt b = ScreenOf(CentreOf(Step(TileOfPosition(p.Position), p.Dir)));
                int done = StairsTicks - p.WaitCount;
                a = new Pt(a.X + (b.X - a.X) * done / StairsTicks, a.Y + (b.Y - a.Y) * done / StairsTicks);
            }
            p.ScreenPos = a;
        }

        /// <summary>Puts every player still in the game in front of the boss's office, where the
        /// briefing was; all walks and talks end.</summary>
        public void PlaceAfterBriefing() => PlaceAt(RoomIds.Aufsicht);

        /// <summary>Puts every player still in the game in front of the room's door, side by side
        /// where the floor lets them; all walks and talks end.</summary>
        public void PlaceAt(int room)
        {
            Pt? door = RuneTile(RuneId.ToShop, room);
            for (int i = 0; i < 4; i++)
            {
                ClearPlayer(i);
                int clan = ClanOfType(ClanType.Player1 + i);
                if (_w.Players[i].IsOut || clan < 0 || door == null) continue;
                // side by side where the floor lets them
                Pt tile = new Pt(door.Value.X - 1 + i, door.Value.Y);
                int at = Index(tile);
                if (at < 0 || (Plates[at] & Plate.Players) == 0) tile = door.Value;
                Person p = CreatePerson(clan, CentreOf(tile), Reason.Player, -1, -1, -1, Mood.None, false);
                _playerPersons[i] = p;
                _persons.Add(p);
                Players[i].PrimaryTarget = Players[i].TertiaryTarget = p.Position;
            }
        }

        private void ClearPlayer(int i)
        {
            if (_playerPersons[i] != null) _persons.Remove(_playerPersons[i]);
            _playerPersons[i] = null;
            HallPlayer hp = Players[i];
            hp.Room = 0;
            hp.WalkActive = false;
            hp.DirectToRoom = 0;
            hp.IsWalkingToPlayer = -1;
            hp.TalkPartner = 0;
            hp.IsStuck = 0;
            hp.StickPace = 0;
            hp.RunningToToilet = false;
            hp.OnToilet = 0;
            hp.DidntMove = 0;
            hp.NewDir = 8;
            hp.LocationTime = -1;
        }

        /// <summary>The night is over: the hall starts empty, without figures or planes.</summary>
        public void NewDay()
        {
            for (int i = 0; i < 4; i++) ClearPlayer(i);
            _persons.Clear();
            _planes.Clear();
            foreach (DoorState d in Doors) { d.State = d.Dir = d.Winkel = 0; }
            _spawnPending = false;
        }

        public bool PlaneAtGate(int airline, int planeId) =>
            _planes.Exists(pl => pl.Airline == airline && pl.PlaneId == planeId && pl.Gate >= 0);

        /// <summary>The player comes out of the room into the hall.</summary>
        public void ReturnToHall(int player)
        {
            HallPlayer hp = Players[player];
            int room = hp.Room;
            hp.Room = 0;
            if (room <= RoomIds.Airport) return;
            hp.ExRoom = room;
            hp.LocationTime = -1;
            if (room < RoomBusy.Length && RoomBusy[room] > 0) RoomBusy[room]--;
            Person p = _playerPersons[player];
            if (p != null && !_persons.Contains(p))
            {
                Stand(p);
                p.Phase = 2;
                _persons.Add(p);
            }
            OpenDoor(room);
        }

        /// <summary>A click in the hall: into the room of a marked area, else to the clicked
        /// tile; a click off the floors does nothing.</summary>
        public void WalkToClick(int player, Pt click)
        {
            int room = MarkedArea(click);
            if (room != 0 && room != RoomIds.Wall && Layout.HasRune(RuneId.ToShop, room))
            {
                WalkToRoom(player, room);
                return;
            }
            Pt? tile = TileOfPixel(click);
            if (tile != null) WalkToTile(player, tile.Value);
        }

        /// <summary>Walks to the tile in front of the room's door; the room is entered there.</summary>
        public void WalkToRoom(int player, int room)
        {
            Pt? door = RuneTile(RuneId.ToShop, room);
            if (door == null || !StartWalk(player, door.Value)) return;
            Players[player].DirectToRoom = room;
        }

        public void WalkToTile(int player, Pt tile)
        {
            if (StartWalk(player, tile)) Players[player].DirectToRoom = 0;
        }

        private bool StartWalk(int player, Pt tile)
        {
            Person p = PlayerPerson(player);
            if (p == null) return false;
            HallPlayer hp = Players[player];
            if (!hp.InHall) ReturnToHall(player);
            hp.StickPace = 0;
            hp.WalkActive = true;
            hp.TertiaryTarget = CentreOf(tile);
            p.Target = hp.TertiaryTarget;
            return true;
        }

        /// <summary>The stick walks the figure tile by tile; tilt 0 lets go.</summary>
        public void StickWalk(int player, int x, int y, int tilt, World w)
        {
            HallPlayer hp = Players[player];
            hp.StickX = x;
            hp.StickY = y;
            hp.StickPace = tilt <= 0 || x == 0 && y == 0 ? 0 : StickWalkCommand.PaceFor(tilt);
            if (hp.StickPace == 0) return;
            hp.WalkActive = false;
            hp.DirectToRoom = 0;
        }

        /// <summary>Moves the player figures: the stick, a walk to a tile or room, the stairs;
        /// a walk that ends at a room enters it.</summary>
        public void WalkPlayers()
        {
            for (int i = 0; i < 4; i++)
            {
                Person p = _playerPersons[i];
                HallPlayer hp = Players[i];
                if (p == null || !hp.InHall) continue;
                ClanDef k = Clan(p.ClanId);
                // caffeine quickens the step, running doubles it, the stick scales it
                int v = Math.Max(1, hp.WalkSpeed + (hp.Koffein > 0 ? 1 : 0)) * (p.Running ? 2 : 1);
                if (hp.StickPace > 0) v = Math.Max(1, v * hp.StickPace / 100);
                if (hp.IsStuck > 0) hp.IsStuck--;
                else if (Advance(p, v, k) && hp.IsStuck == 0) Decide(i, p, hp);
                hp.DidntMove = p.Dir == 8 ? hp.DidntMove + 1 : 0;
                hp.NewDir = p.Dir;
                hp.PrimaryTarget = p.Dir > 3 ? p.Position
                    : p.StatePar != 0 ? CentreOf(Step(TileOfPosition(p.Position), p.Dir)) : NextCentre(p.Position, p.Dir);
                if (!hp.WalkActive && p.Dir > 3) hp.TertiaryTarget = p.Position;
            }
        }

        private void Decide(int i, Person p, HallPlayer hp)
        {
            Pt at = TileOfPosition(p.Position);
            if (hp.StickPace > 0)
            {
                // across first, then up or down (stick up is north)
                int across = hp.StickX > 0 ? 1 : hp.StickX < 0 ? 3 : -1, upDown = hp.StickY > 0 ? 0 : hp.StickY < 0 ? 2 : -1;
                if (across >= 0 && CanStep(at, across, Plate.Players)) Head(p, across);
                else if (upDown >= 0 && CanStep(at, upDown, Plate.Players)) Head(p, upDown);
                else Stand(p);
                return;
            }
            if (!hp.WalkActive) { Stand(p); return; }
            int dir = NextDir(at, TileOfPosition(hp.TertiaryTarget), true);
            if (dir >= 0) { Head(p, dir); return; }
            Stand(p);
            hp.WalkActive = false;
            p.Running = false;
            bool toilet = hp.RunningToToilet;
            hp.RunningToToilet = false;
            int room = hp.DirectToRoom, other = hp.IsWalkingToPlayer;
            hp.DirectToRoom = 0;
            hp.IsWalkingToPlayer = -1;
            if (dir == -2) return;   // no way there
            if (other >= 0)
            {
                // face the partner and talk
                Person op = _playerPersons[other];
                if (op != null)
                {
                    Pt o = TileOfPosition(op.Position);
                    p.Phase = o.X > at.X ? 1 : o.X < at.X ? 3 : o.Y > at.Y ? 2 : 0;
                }
                _w.Events.Publish(new HallRequest(i, HallRequest.TalkToPlayer, other));
            }
            else if (room != 0) ArriveAtRoom(i, room, toilet);
        }

        /// <summary>The figure stands at the room's door: the stairs lead on, hall spots offer
        /// their request, a closed, blocked, foreign or busy room turns the player back, else the
        /// player goes in.</summary>
        private void ArriveAtRoom(int i, int room, bool toilet)
        {
            HallPlayer hp = Players[i];
            if (RoomIds.IsStairs(room)) { WalkToRoom(i, room ^ 1); return; }
            int closed = ClosedMenu(room);
            if (closed >= 0) { Request(i, HallRequest.Closed, room, closed); return; }
            if (room == RoomIds.AirportExit) { Offer(i, HallRequest.CallItADay, room); return; }
            if (room >= RoomIds.Phone1 && room <= RoomIds.Phone4) { Offer(i, HallRequest.Phone, room); return; }
            if (room >= RoomIds.FlightDisplay && room < RoomIds.ReiseX1 || room >= RoomIds.Monitor1 && room <= RoomIds.Monitor9)
            { Offer(i, HallRequest.FlightMonitor, room); return; }
            if (Blocked(room)) { Request(i, HallRequest.Destroyed, room); return; }
            if (RoomIds.IsOfficeOrPersonnel(room) && room / 10 - 1 != i)
            {
                // a rival's room: the way leads to the player's own one
                hp.ThrownOutOfRoom = (i + 1) * 10 + room % 10;
                Request(i, HallRequest.WrongRoom, room);
                return;
            }
            if (Busy(room, i))
            {
                hp.ThrownOutOfRoom = room;
                Request(i, room == RoomIds.Aufsicht ? HallRequest.ThrownOutBoard : HallRequest.ThrownOut, room);
                return;
            }
            hp.Room = room;
            hp.LocationTime = _w.Clock.Time;
            if (room < RoomBusy.Length) RoomBusy[room]++;
            if (toilet && (room == RoomIds.WcF || room == RoomIds.WcM)) { hp.OnToilet = room; hp.OnToiletTicks = 0; }
            _persons.Remove(_playerPersons[i]);
            OpenDoor(room);
            _w.Events.Publish(new RoomRequested(i, room));
        }

        private void Request(int player, int kind, int room, int arg = 0) =>
            _w.Events.Publish(new HallRequest(player, kind, room, arg));

        /// <summary>A request the hall offers, unless the player's interface is busy.</summary>
        private void Offer(int player, int kind, int room)
        {
            if (UiBusy?.Invoke(player) != true) Request(player, kind, room);
        }

        /// <summary>The toilet visit runs out with a flush; a player in a room that closes is
        /// told to leave.</summary>
        public void UpdateStayLimit()
        {
            for (int i = 0; i < 4; i++)
            {
                HallPlayer hp = Players[i];
                if (hp.OnToilet != 0)
                {
                    int room = hp.OnToilet;
                    if (++hp.OnToiletTicks == FlushTicks) _w.Events.Publish(new HallToiletFlush(i, room));
                    else if (hp.OnToiletTicks >= ToiletTicks)
                    {
                        hp.OnToilet = 0;
                        _w.Events.Publish(new HallToiletFlush(i, room, done: true));
                        if (_w.Players[i].IsComputer && hp.Room == room) ReturnToHall(i);
                    }
                }
                if (!hp.InHall && hp.LocationTime >= 0 && ClosedMenu(hp.Room) >= 0)
                {
                    hp.LocationTime = -1;
                    Request(i, HallRequest.StayedTooLong, hp.Room);
                }
            }
        }

        // ================= doors =================

        /// <summary>Opens the door beside the room's entry tile.</summary>
        private void OpenDoor(int room)
        {
            Pt? at = RuneTile(RuneId.ToShop, room);
            if (at == null) return;
            for (int i = 0; i < Doors.Length; i++)
            {
                Pt t = Layout.Doors[i].Tile;
                if (Math.Abs(t.X - at.Value.X) > 1 || Math.Abs(t.Y - at.Value.Y) > 2) continue;
                if (Doors[i].Dir <= 0) _w.Events.Publish(new HallSound(HallSound.DoorOpen, ScreenOf(CentreOf(t)).X));
                Doors[i].Dir = 1;
                Doors[i].State = DoorHoldTicks;
                return;
            }
        }

        /// <summary>An open door swings to its last frame, stays a while and swings back.</summary>
        private void StepDoors()
        {
            for (int i = 0; i < Doors.Length; i++)
            {
                DoorState d = Doors[i];
                int last = Math.Max(0, (Data.Brick(Layout.Doors[i].BrickId)?.Frames.Length ?? 1) - 1);
                if (d.Dir > 0)
                {
                    if (d.Winkel < last) d.Winkel++;
                    else if (--d.State <= 0)
                    {
                        d.Dir = -1;
                        _w.Events.Publish(new HallSound(HallSound.DoorClose, ScreenOf(CentreOf(Layout.Doors[i].Tile)).X));
                    }
                }
                else if (d.Dir < 0)
                {
                    if (d.Winkel > 0) d.Winkel--;
                    else d.Dir = 0;
                }
            }
        }

        // ================= planes =================

        /// <summary>Mirrors the planes of the home airport: rolling on the runway after landing
        /// and before take-off, standing at their gate in between.</summary>
        public void StepPlanes()
        {
            _planes.RemoveAll(h => _w.Players[h.Airline].IsOut || _w.Players[h.Airline].Planes.Find(h.PlaneId) == null);
            for (int ai = 0; ai < 4; ai++)
            {
                if (_w.Players[ai].IsOut) continue;
                foreach (Plane plane in _w.Players[ai].Planes.Items)
                {
                    int loc = plane.Location;
                    HallPlane h = _planes.Find(x => x.Airline == ai && x.PlaneId == plane.Id);
                    if (loc != PlaneLocation.Landing && loc != PlaneLocation.TakingOff && loc != PlaneLocation.AtGate)
                    {
                        if (h == null) continue;
                        if (h.Gate >= 0) TutorialEngine.PlaneLeftGate(_w, ai);
                        _planes.Remove(h);
                        continue;
                    }
                    if (h == null) _planes.Add(h = new HallPlane { Airline = ai, PlaneId = plane.Id });
                    if (h.LastLocation != loc) PlaneMoved(h, plane, loc);
                    int dx = h.TargetX - h.Pos.X;
                    h.Pos.X += Math.Sign(dx) * Math.Min(RunwaySpeed, Math.Abs(dx));
                }
            }
        }

        private void PlaneMoved(HallPlane h, Plane plane, int loc)
        {
            FlightEntry e = plane.Plan.NextFlight >= 0 ? plane.Plan.Entries[plane.Plan.NextFlight] : FlightEntry.Empty;
            if (h.Gate >= 0 && loc != PlaneLocation.AtGate)
            {
                TutorialEngine.PlaneLeftGate(_w, h.Airline);
                h.Gate = -1;
            }
            // runway planes are drawn at half the scroll speed
            int left = LeftEnd / 2, right = RightEnd / 2 + 320;
            switch (loc)
            {
                case PlaneLocation.Landing:
                    _w.Events.Publish(new HallLandingAnnouncement(h.Airline, e.From));
                    h.Pos = new Pt(right, RunwayY);
                    h.TargetX = left;
                    break;
                case PlaneLocation.TakingOff:
                    h.Pos = new Pt(h.LastLocation == PlaneLocation.AtGate ? h.Pos.X / 2 : left, RunwayY);
                    h.TargetX = right;
                    break;
                default:
                    h.Gate = e.Gate;
                    h.StartHour = plane.GateStartHour;
                    h.Pos = GatePos(e.Gate);
                    h.TargetX = h.Pos.X;
                    TutorialEngine.PlaneReachedGate(_w, h.Airline);
                    if (plane.GateStartHour == 255) Disembark(h, plane, e);
                    break;
            }
            h.Ort = loc;
            h.LastLocation = loc;
        }

        /// <summary>The bottom centre of the gate's front brick (520, parameter = gate), else the
        /// foot point of its plane rune.</summary>
        private Pt GatePos(int gate)
        {
            foreach (Build b in Layout.Builds)
                if (b.BrickId == 520 && b.Par == gate) return new Pt(b.X + b.Brick.Width / 2, b.Y + b.Brick.Height);
            Pt? r = RandomRune(RuneId.WaitPlane, gate, null);
            return r != null ? ScreenOf(r.Value) : default;
        }

        /// <summary>The arriving passengers come out at the gate, one person for every
        /// <see cref="HallFlightLink.PassengersPerPerson"/> passengers, at most eight.</summary>
        private void Disembark(HallPlane h, Plane plane, in FlightEntry e)
        {
            Pt? at = RandomRune(RuneId.WaitPlane, e.Gate, null);
            if (at == null) return;
            TeakRand r = _w.PersonRandCreate;
            int n = Math.Min(8, (e.Passengers + e.PassengersFC + HallFlightLink.PassengersPerPerson - 1) / HallFlightLink.PassengersPerPerson);
            for (int k = 0; k < n; k++)
            {
                int clan = CustomerId(0, r.Rand(2), r);
                if (clan >= 0) AddPersonToQueue(clan, at.Value, Reason.Leaving, h.Airline, plane.Id, plane.Plan.NextFlight, Mood.None, false);
            }
        }
    }
}
