/*
 * Builds the static walking data of the airport hall from segment records. The constructor runs
 * Assemble, CalcPlates and CalcCoordinates in that order, and each works on the Builds list as the
 * step before left it. Assemble shifts the ten segment rows apart and merges them into one
 * draw-ordered list. CalcPlates turns obstacle types into one byte per tile, whose bits allow
 * crossing each edge, and collects doors, triggers, clip markers and seats. CalcCoordinates gives
 * area corners their numbers, pairs them into areas and places query runes at tile centres.
 */
using System;
using System.Collections.Generic;

namespace OpenAT.Sim.Hall
{
    /// <summary>The airport hall layout. It loads the ten screen segments of
    /// the chosen hall at the chosen difficulty and assembles the building
    /// mosaic row by row, with dilatation between the rows. It then computes
    /// the floor plate grid, the level end doors, the triggers, the clip
    /// markers, the areas and the seat bitmap.</summary>
    public sealed class HallLayout
    {
        public readonly HallData Data;
        public readonly int Difficulty;
        /// <summary>Level chosen per screen segment 0..9.</summary>
        public readonly int[] Levels;

        // the mosaic
        public readonly List<Build> Builds = new List<Build>();
        /// <summary>
        /// Entry k is the cumulative pixel shift added to every X of segment row k.
        /// </summary>
        public readonly int[] Dilatation = new int[10]; // slot 0 stays zero
        public int Columns;                       // _Spalten
        public byte[] InitialPlates;              // floor plate grid, 16 rows per column
        public ushort[] InitialSeats;             // seat bitmap, one word per column
        public int NumBeltSpots;                  // _AnzSlip_oben

        /// <summary>
        /// Sentinels that Assemble replaces with the extreme X of the merged builds, or with 0 and
        /// 0 when there are none.
        /// </summary>
        public int MinX = int.MaxValue, MaxX = int.MinValue;

        // level ends and doors
        public int LeftEnd = -99999, RightEnd = +99999;
        public readonly List<DoorInfo> Doors = new List<DoorInfo>();
        public readonly List<Pt> Triggers = new List<Pt>();       // trigger bricks: pixel position
        public readonly List<ClipMarker> ClipMarkers = new List<ClipMarker>();
        public readonly List<AreaMarker> Areas = new List<AreaMarker>();
        public readonly List<RuneInfo> Runes = new List<RuneInfo>(); // ObstArt 99 Build entries

        public HallLayout(HallData data, int difficulty, int[] levels)
        {
            Data = data;
            Difficulty = difficulty;
            // Cloned so that later changes to the caller's array do not alter the stored levels.
            Levels = (int[])levels.Clone();
            // The order matters: CalcPlates needs the merged, shifted Builds and sets Columns
            // before any tile lookup, and CalcCoordinates runs on the Builds as CalcPlates left
            // them.
            Assemble();
            CalcPlates();
            CalcCoordinates();
        }

        /// <summary>
        /// Level 1 for each of the ten segments.
        /// </summary>
        public static int[] DefaultLevels() => new[] { 1, 1, 1, 1, 1, 1, 1, 1, 1, 1 };

        // ================= 1) assemble the mosaic =================

        private void Assemble()
        {
            // the ten segments, one row list each
            var rows = new List<Build>[10];
            for (int k = 0; k < 10; k++)
            {
                rows[k] = new List<Build>();
                // A missing segment leaves its row empty; records not marked used, or naming an
                // unknown brick, are skipped.
                var seg = Data.Segment(k, Difficulty, Levels[k]);
                if (seg == null) continue;
                foreach (var rec in seg.Records)
                {
                    if (!rec.Used) continue;
                    var brick = Data.Brick(rec.BrickId);
                    if (brick == null) continue;
                    rows[k].Add(new Build { Brick = brick, X = rec.X, Y = rec.Y, Par = rec.Par, Segment = k });
                }
            }
            // dilatation
            for (int k = 1; k < 10; k++)
            {
                // Compares the rightmost brick 100 of the previous row with the leftmost brick 100
                // of this row, both still unshifted.
                int grossB = int.MinValue, grossA = int.MaxValue;
                foreach (var b in rows[k - 1])
                    if (b.BrickId == 100 && b.X > grossB) grossB = b.X;
                foreach (var b in rows[k])
                    if (b.BrickId == 100 && b.X < grossA) grossA = b.X;
                // With no brick 100 in either row, the previous shift is carried over. Example:
                // previous shift 0, previous row's rightmost brick 100 at X 400 and this row's
                // leftmost at X 0 give 0 + 488 - 0 = 488. After shifting, this row's first brick
                // 100 always sits 88 px right of the other.
                Dilatation[k] = (grossB == int.MinValue || grossA == int.MaxValue)
                    ? Dilatation[k - 1]
                    : Dilatation[k - 1] + (grossB + 88) - grossA;
            }
            // shift each row by its dilatation
            var zeiger = new int[10];
            for (int k = 0; k < 10; k++)
                for (int i = 0; i < rows[k].Count; i++)
                {
                    var b = rows[k][i];
                    b.X += Dilatation[k];
                    rows[k][i] = b;
                }
            // merge the rows: always take the lowest head
            while (true)
            {
                // This is a k-way merge: each pass picks the row whose head sorts lowest by Less.
                // On equal heads the lower row index wins, since only a strictly smaller head
                // replaces best. Only heads are compared, so Builds is fully ordered only when
                // each row already is.
                int best = -1;
                for (int k = 0; k < 10; k++)
                    if (zeiger[k] < rows[k].Count)
                    {
                        if (best < 0 || Less(rows[k][zeiger[k]], rows[best][zeiger[best]])) best = k;
                    }
                // best stays -1 once every row is exhausted.
                if (best < 0) break;
                Builds.Add(rows[best][zeiger[best]++]);
            }
            foreach (var b in Builds)
            {
                if (b.X < MinX) MinX = b.X;
                if (b.X > MaxX) MaxX = b.X;
            }
            if (Builds.Count == 0) MinX = MaxX = 0;
        }

        /// <summary>
        /// Draw order: lower layer first, then the bottom edge Y + Height + FloorOffset, then X.
        /// </summary>
        private static bool Less(in Build a, in Build b)
        {
            if (a.Brick.Layer != b.Brick.Layer) return a.Brick.Layer < b.Brick.Layer;   // lower layer first
            int ay = a.Y + a.Brick.Height + a.Brick.FloorOffset;
            int by = b.Y + b.Brick.Height + b.Brick.FloorOffset;
            if (ay != by) return ay < by;
            return a.X < b.X;
        }

        /// <summary>Tile column of a build's anchor point shifted by dx (align: -1 left, 0 centred, 1 right); 0 when outside the grid.</summary>
        public int TileX(in Build b, int dx, int align)
        {
            int breit = b.Brick.Width, hoch = b.Brick.Height;
            int offs = align < 0 ? 0 : (align == 0 ? breit / 2 : breit);
            // Bricks whose bottom row (Y + Height - 2) lies above 210 use baseline 93; the rest
            // use 220.
            int aktY = (hoch - 2 + b.Y < 210) ? 93 : 220;
            // Half the height above the baseline shifts the column, then pixels go into 44-wide
            // columns. Example: width 44, height 22, X 200, Y 100, align 0: bottom 120 < 210 gives
            // baseline 93; 22 + 200 - 42 + 11 + 27 / 2 = 204, 204 / 44 = 4, minus 1 gives column
            // 3.
            int sp = (offs + b.X - 42 + 11 + dx + (hoch + b.Y - 2 - aktY) / 2) / 44 - 1;
            // Columns must be set before this is called; until then every result clamps to 0.
            return (sp < 0 || sp >= Columns) ? 0 : sp;
        }

        public int TileY(in Build b, int dy)
        {
            int hoch = b.Brick.Height;
            // Adding 2200 before dividing and subtracting 100 after makes the division round down
            // for small negatives: an offset of -5 gives 2195 / 22 = 99, so row -1 rather than 0.
            // Example: bottom 120 and dy 0 give (27 + 2200) / 22 - 100 = 1.
            if (hoch - 2 + b.Y < 210) return (hoch - 2 + b.Y - 93 + dy + 2200) / 22 - 100;
            // Lower bricks count from baseline 220 and start at row 5: bottom 250 gives 5 + 2230 /
            // 22 - 100 = 6.
            return 5 + (hoch - 2 + b.Y - 220 + dy + 2200) / 22 - 100;
        }

        private void CalcPlates()
        {
            int groessterX = 0;
            bool any = false;
            foreach (var b in Builds) { if (!any || b.X > groessterX) groessterX = b.X; any = true; }
            // With no builds the grid is one column plus the 20-column margin and stays all zero,
            // seats included.
            if (!any)
            {
                Columns = 1;
                InitialPlates = new byte[(Columns + 20) * 16];
                InitialSeats = new ushort[Columns + 20];
                return;
            }
            // Forty columns lie beyond the rightmost X: a largest X of 1000 gives 1000 / 44 + 40 =
            // 62 columns and a grid of 82 * 16 bytes.
            Columns = groessterX / 44 + 40;
            var grid = new Grid(new byte[(Columns + 20) * 16]);
            // 252 sets bits 4, 8, 16, 32, 64 and 128. The rune names bear out the direction bits:
            // Up keeps only 128, Right only 64, South only 32 and Left only 16. Across an edge, a
            // tile's 64 pairs with its right neighbour's 16, and its 32 pairs with the next row's
            // 128.
            for (int i = 0; i < grid.Data.Length; i++) grid.Data[i] = 252;

            // Seats are computed once Columns is known and before the obstacle pass.
            InitialSeats = CalcSeats();

            for (int k = 0; k < Builds.Count; k++)
            {
                var b = Builds[k];
                int x, y, x2;
                switch (b.Brick.ObstacleType)
                {
                    case 0:     // doors and triggers
                        // A door's Par is replaced by its index in Doors. Brick 729 is placed 30
                        // px lower, and Kind maps 727 to 1, 718 and 719 to 3, 729 to 2 and the
                        // rest to 0.
                        if (b.BrickId >= 718 && b.BrickId <= 729)
                        {
                            x = TileX(b, 0, 0);
                            y = TileY(b, b.Brick.FloorOffset + (b.BrickId == 729 ? 30 : 0));
                            b.Par = Doors.Count;
                            Doors.Add(new DoorInfo
                            {
                                Tile = new Pt(x, y),
                                BrickId = b.BrickId,
                                Kind = b.BrickId == 727 ? 1 : (b.BrickId == 718 || b.BrickId == 719 ? 3 : (b.BrickId == 729 ? 2 : 0)),
                            });
                            Builds[k] = b;
                        }
                        else if (b.BrickId == 471 || b.BrickId == 303)
                        {
                            // A trigger's Par becomes its index in Triggers; the trigger keeps its
                            // pixel position, not a tile.
                            b.Par = Triggers.Count;
                            Triggers.Add(new Pt(b.X, b.Y));
                            Builds[k] = b;
                        }
                        break;

                    case 1:     // single blocked tile
                    case 3:
                        x = TileX(b, 0, 0);
                        // type 3 sits 10 px higher
                        y = TileY(b, b.Brick.ObstacleType == 3 ? -10 : 0);
                        if (y >= 0 && y <= 15 && x >= 0)
                        {
                            // The tile itself loses every bit, and each neighbour loses the bit of
                            // the edge it shares with this tile.
                            grid.Set(x, y, 0);
                            grid.Clear(x, y + 1, 128);
                            grid.Clear(x, y - 1, 32);
                            grid.Clear(x + 1, y, 16);
                            grid.Clear(x - 1, y, 64);
                        }
                        break;

                    case 2:
                        // Type 2 spans from 10 px inside the left edge to 10 px inside the right
                        // edge and only clears bits 4 and 8 along that row.
                        x = TileX(b, 10, -1);
                        x2 = TileX(b, -10, 1);
                        y = TileY(b, 0);
                        if (y >= 0 && y <= 15 && x >= 0)
                            for (int a = x; a <= x2; a++)
                                grid.Clear(a, y, 12);
                        break;

                    case 4:
                    case 10:
                    case 14:
                        x = TileX(b, 10, -1);
                        // Type 4 closes one column, and types 10 and 14 the whole span; type 14 is
                        // one column shorter and one row higher.
                        x2 = (b.Brick.ObstacleType == 4) ? x : TileX(b, -10, 1) - ((b.Brick.ObstacleType == 14) ? 1 : 0);
                        y = TileY(b, -8) - ((b.Brick.ObstacleType == 14) ? 1 : 0);
                        if (y >= 0 && y <= 15 && x >= 0)
                            for (int a = x; a <= x2; a++)
                                grid.Clear(a, y, 32);
                        // The edge below row y is closed from both sides; this test allows y = -1,
                        // so row 0 still loses its 128.
                        if (y >= -1 && y <= 14 && x >= 0)
                            for (int a = x; a <= x2; a++)
                                grid.Clear(a, y + 1, 128);
                        break;

                    case 12:
                        // Type 12 puts a wall right of column x on two rows; type 11 below does so
                        // on one.
                        WallRightOf(grid, TileX(b, -6, -1), TileY(b, -8) - 1);
                        WallRightOf(grid, TileX(b, -6, -1), TileY(b, -8));
                        break;

                    case 11:
                        WallRightOf(grid, TileX(b, -6, -1), TileY(b, -8));
                        break;

                    case 20:
                        x = TileX(b, 10, -1);
                        x2 = TileX(b, -10, 1);
                        y = TileY(b, -8);
                        if (y >= 0 && y <= 15 && x >= 0)
                            for (int a = x; a <= x2; a++)
                                if (a != x2 - 2) grid.Clear(a, y, 32);  // leaves a gap
                        // The second edge is taken 8 px lower and skips the same column, x2 - 2.
                        y = TileY(b, +8);
                        if (y >= 0 && y <= 15 && x >= 0)
                            for (int a = x; a <= x2; a++)
                                if (a != x2 - 2) grid.Clear(a, y, 128);
                        break;

                    case 21:
                    case 26:
                        x = TileX(b, 10, -1);
                        x2 = TileX(b, -10, 1);
                        y = TileY(b, -8);
                        if (y >= 0 && y <= 15 && x >= 0)
                            for (int a = x; a < x2; a++) grid.Clear(a, y, 32);
                        if (y >= -1 && y <= 14 && x >= 0)
                            for (int a = x; a < x2; a++) grid.Clear(a, y + 1, 128);
                        y--;
                        // From the row above, side walls are built upward until row 4 or the grid
                        // edge; only type 21 walls its left side.
                        for (; y >= 0 && y <= 14 && y != 4; y--)
                        {
                            if (b.Brick.ObstacleType == 21 && x >= 0)
                            {
                                grid.Clear(x - 1, y, 64);
                                grid.Clear(x, y, 16);
                            }
                            if (x2 >= 0)
                            {
                                grid.Clear(x2 + 1, y, 16);
                                grid.Clear(x2, y, 64);
                            }
                        }
                        // The row where the loop stopped loses its 128 bits over x..x2, closing
                        // the top. When the loop ran below row 0, the range test skips this.
                        if (y >= 0 && y <= 15 && x >= 0)
                            for (int a = x; a <= x2; a++)
                                grid.Clear(a, y, 128);
                        break;

                    case 22:
                        x = TileX(b, 10, -1);
                        x2 = TileX(b, -10, 1);
                        y = TileY(b, -8);
                        if (y >= 0 && y <= 15 && x >= 0)
                            for (int a = x; a < x2; a++) grid.Clear(a, y, 32);
                        if (y >= -1 && y <= 14 && x >= 0)
                            for (int a = x; a < x2; a++) grid.Clear(a, y + 1, 128);
                        // SideWalls starts on row y itself, so type 22 walls its sides from its
                        // bottom row up to row 4.
                        SideWalls(grid, x, x2, y);
                        break;

                    case 23:
                    case 27:
                        {
                            x = TileX(b, 10, -1);
                            x2 = TileX(b, -10, 1);
                            y = TileY(b, -8);
                            // One column stays open in the bottom edge: x + 1 for type 27, x2 - 1
                            // for type 23.
                            int aus = (b.Brick.ObstacleType == 27) ? x + 1 : x2 - 1;
                            if (y >= 0 && y <= 14 && x >= 0)
                                for (int a = x; a <= x2; a++)
                                    if (a != aus)
                                    {
                                        grid.Clear(a, y, 32);
                                        grid.Clear(a, y + 1, 128);
                                    }
                            SideWalls(grid, x, x2, y);
                            break;
                        }

                    case 24:
                    case 25:
                        x = TileX(b, 10, -1);
                        // Type 25 ends 60 px inside the right edge instead of 10 and needs y <=
                        // 14.
                        x2 = TileX(b, (b.Brick.ObstacleType == 25) ? -60 : -10, 1);
                        y = TileY(b, -8);
                        if (y >= 0 && y <= ((b.Brick.ObstacleType == 25) ? 14 : 15) && x >= 0)
                            for (int a = x; a <= x2; a++)
                            {
                                grid.Clear(a, y, 32);
                                grid.Clear(a, y + 1, 128);
                            }
                        SideWalls(grid, x, x2, y);
                        break;

                    case 40:
                        x = TileX(b, 0, 0);
                        y = TileY(b, 0);
                        // Single-tile types 40 to 43 each keep one direction bit: 40 keeps 128, 41
                        // keeps 64, 42 keeps 32 and 43 keeps 16. They have no row test, so Grid
                        // drops only indices outside the whole array.
                        grid.Clear(x, y, 48 | 64);
                        break;

                    case 41:
                        x = TileX(b, 0, 0);
                        y = TileY(b, 0);
                        grid.Clear(x, y, 32 | 16 | 128);
                        break;

                    case 42:
                        x = TileX(b, 0, 0);
                        y = TileY(b, 0);
                        grid.Clear(x, y, 16 | 64 | 128);
                        break;

                    case 43:
                        x = TileX(b, 0, 0);
                        y = TileY(b, 0);
                        grid.Clear(x, y, 32 | 64 | 128);
                        break;

                    case 99:    // queries, markers, clips
                        x = TileX(b, 0, 0);
                        y = TileY(b, 0);
                        if (y >= 0 && y <= 15 && x >= 0)
                            switch (b.BrickId)
                            {
                                // Direction runes clear the direction bits they do not name and
                                // keep bits 4 and 8.
                                case RuneId.Up: grid.Clear(x, y, 64 | 48); break;
                                case RuneId.Right: grid.Clear(x, y, 128 | 48); break;
                                case RuneId.South: grid.Clear(x, y, 64 | 128 | 16); break;
                                case RuneId.Left: grid.Clear(x, y, 64 | 32 | 128); break;
                                case RuneId.UpRight: grid.Clear(x, y, 16 | 32); break;
                                case RuneId.RightSouth: grid.Clear(x, y, 16 | 128); break;
                                case RuneId.SouthLeft: grid.Clear(x, y, 64 | 128); break;
                                case RuneId.LeftUp: grid.Clear(x, y, 64 | 32); break;
                                // Belt runes set bit 1 and keep one exit: 64 for BeltRight, 16 for
                                // BeltLeft.
                                case RuneId.BeltRight: grid.Set(x, y, (byte)((grid.Get(x, y) & ~(16 | 32 | 128)) | 1)); break;
                                case RuneId.BeltLeft: grid.Set(x, y, (byte)((grid.Get(x, y) & ~(128 | 64 | 32)) | 1)); break;
                                case RuneId.WestEast: grid.Clear(x, y, 128 | 32); break;
                                case RuneId.NorthSouth: grid.Clear(x, y, 64 | 16); break;
                                case RuneId.NoPlayer: grid.Clear(x, y, 4); break;
                                case RuneId.NoClient: grid.Clear(x, y, 8); break;
                                // End runes store a pixel X, the column times 44, rather than a
                                // tile.
                                case RuneId.LeftEnd: LeftEnd = x * 44; break;
                                case RuneId.RightEnd: RightEnd = x * 44; break;
                                case RuneId.NoLeft: grid.Clear(x, y, 16); grid.Clear(x - 1, y, 64); break;
                                case RuneId.NoDown: grid.Clear(x, y, 32); grid.Clear(x, y + 1, 128); break;
                                // NoWay closes all four edges from both sides but, unlike a type 1
                                // block, keeps the tile's own 4 and 8 bits.
                                case RuneId.NoWay:
                                    grid.Clear(x, y, 32);
                                    grid.Clear(x, y + 1, 128);
                                    grid.Clear(x, y - 1, 32);
                                    grid.Clear(x, y, 128);
                                    grid.Clear(x, y, 16);
                                    grid.Clear(x - 1, y, 64);
                                    grid.Clear(x + 1, y, 16);
                                    grid.Clear(x, y, 64);
                                    break;
                                case RuneId.ClipFull:
                                case RuneId.ClipMiddle:
                                case RuneId.ClipNone:
                                    // Clip markers keep the brick's pixel X.
                                    ClipMarkers.Add(new ClipMarker { Type = b.BrickId, X = b.X });
                                    break;
                            }
                        break;
                }
            }
            // Clip markers are sorted by X once all of them are collected.
            StableSortClips();
            InitialPlates = grid.Data;
        }

        // stable insertion sort by X
        private void StableSortClips()
        {
            // Insertion sort: markers with equal X keep the order they had in Builds.
            for (int i = 1; i < ClipMarkers.Count; i++)
            {
                var v = ClipMarkers[i];
                int j = i - 1;
                while (j >= 0 && ClipMarkers[j].X > v.X) { ClipMarkers[j + 1] = ClipMarkers[j]; j--; }
                ClipMarkers[j + 1] = v;
            }
        }

        private static void SideWalls(Grid g, int x, int x2, int y)
        {
            // Walls stand on both sides of the span, from row y upward until row 4 or the grid
            // edge; a negative x or x2 skips that side. Grid is a struct but holds the shared
            // array, so writes through the copy passed in reach the plates.
            for (; y >= 0 && y <= 15 && y != 4; y--)
            {
                if (x >= 0) { g.Clear(x - 1, y, 64); g.Clear(x, y, 16); }
                if (x2 >= 0) { g.Clear(x2 + 1, y, 16); g.Clear(x2, y, 64); }
            }
        }

        private static void WallRightOf(Grid g, int x, int y)
        {
            // Closes the edge between columns x and x + 1 on row y from both sides.
            if (y >= 0 && y <= 15 && x >= 0)
            {
                g.Clear(x, y, 64);
                g.Clear(x + 1, y, 16);
            }
        }

        private ushort[] CalcSeats()
        {
            // One 16-bit word per column, indexed x + 20 like the grid, with two bits for each of
            // the eight rows 5..12. All bits start set, and seat bricks 370..372 clear their pair.
            // Example: TileY(b, -10) = 8 gives y = 3, which clears bits 6 and 7.
            var sitze = new ushort[Columns + 20];
            for (int i = 0; i < sitze.Length; i++) sitze[i] = 0xFFFF;
            for (int k = Builds.Count - 1; k >= 0; k--)
            {
                var b = Builds[k];
                if (b.BrickId < 370 || b.BrickId > 372) continue;   // seat bricks
                int x = TileX(b, 0, 0);
                int y = TileY(b, -10) - 5;
                if (y < 0 || y > 7) continue;
                int sp = x + 20;
                sitze[sp] = (ushort)(sitze[sp] & ~(1 << (y * 2)) & ~(1 << (y * 2 + 1)));
            }
            return sitze;
        }

        // ================= 2) coordinates: areas, belt, queries =================

        private void CalcCoordinates()
        {
            // area corners without a number take the number of a nearby marker
            for (int k = 0; k < Builds.Count; k++)
            {
                var b = Builds[k];
                // Only corners with Par 0 take a number. ToShop markers are tried before Shop, and
                // within one kind the last fitting marker in Builds order wins, because the inner
                // loop does not stop on a match.
                if (b.Par != 0) continue;
                if (b.BrickId == RuneId.AreaTopLeft || b.BrickId == RuneId.AreaBottomRight)
                {
                    bool links = b.BrickId == RuneId.AreaTopLeft;
                    int[] other = { RuneId.ToShop, RuneId.Shop };
                    foreach (var id in other)
                    {
                        if (b.Par != 0) break;
                        foreach (var o in Builds)
                        {
                            if (o.BrickId != id) continue;
                            // A top-left corner looks right and down, up to 176 by 132 px
                            // inclusive; a bottom-right corner looks left and up, below 176 by 88
                            // px.
                            if (links
                                    ? (o.X >= b.X && o.Y >= b.Y && o.X - b.X <= 176 && o.Y - b.Y <= 132)
                                    : (b.X >= o.X && b.Y >= o.Y && b.X - o.X < 176 && b.Y - o.Y < 88))
                                b.Par = o.Par;
                        }
                    }
                    Builds[k] = b;
                }
            }
            // areas: each top-left corner with the nearest bottom-right corner of the same number
            foreach (var a in Builds)
            {
                if (a.BrickId != RuneId.AreaTopLeft) continue;
                int abst = int.MaxValue;
                Pt p2 = default;
                bool found = false;
                foreach (var t in Builds)
                {
                    if (t.BrickId != RuneId.AreaBottomRight || t.Par != a.Par) continue;
                    int d = Math.Abs(t.X - a.X);
                    // Among bottom-right corners with the same Par lying strictly right of and
                    // below the top-left, the one with the smallest horizontal distance wins; on
                    // equal distance the first found stays.
                    if (d < abst && t.X > a.X && t.Y > a.Y) { abst = d; p2 = new Pt(t.X, t.Y); found = true; }
                }
                // Without a partner, the area collapses to the top-left point.
                if (!found) p2 = new Pt(a.X, a.Y);
                Areas.Add(new AreaMarker { Par = a.Par, P1 = new Pt(a.X, a.Y), P2 = p2 });
            }
            // belt spots
            foreach (var b in Builds)
                if (b.BrickId == RuneId.Shop && b.Par >= RoomIds.BeltX1 && b.Par <= RoomIds.BeltX10)
                    NumBeltSpots = Math.Max(NumBeltSpots, b.Par - RoomIds.BeltX1);

            // query runes with their tile-centred position
            foreach (var b in Builds)
            {
                if (b.Brick.ObstacleType != 99 || !RuneId.IsQueryRune(b.BrickId)) continue;
                var info = new RuneInfo { Id = b.BrickId, Par = b.Par, Raw = new Pt(b.X, b.Y), Pos = new Pt(b.X, b.Y), Brick = b.Brick };
                // CondBlock runes keep their raw position as Pos.
                if (b.BrickId != RuneId.CondBlock)
                {
                    int breit = b.Brick.Width, hoch = b.Brick.Height;
                    // Pos is snapped to its tile centre (column * 44 + 22, row * 22 + 11) with the
                    // TileX and TileY formulas. Here the split is at 170 instead of 210, there is
                    // no column clamp, and 5000 is added to Y for the upper band.
                    if (hoch - 2 + b.Y < 170)
                    {
                        int sp = (breit / 2 + b.X - 42 + 11 + (hoch + b.Y - 2 - 93) / 2) / 44 - 1;
                        int by = (hoch - 2 + b.Y - 93 + 2200) / 22 - 100;
                        info.Pos = new Pt(sp * 44 + 22, by * 22 + 11 + 5000);
                    }
                    else
                    {
                        int sp = (breit / 2 + b.X - 42 + 11 + (hoch + b.Y - 2 - 220) / 2) / 44 - 1;
                        int by = (hoch - 2 + b.Y - 220 + 2200) / 22 - 100;
                        info.Pos = new Pt(sp * 44 + 22, by * 22 + 11);
                    }
                }
                Runes.Add(info);
            }
        }

        /// <summary>Number of gate runes in the hall.</summary>
        public int GateCount
        {
            get
            {
                int n = 0;
                // Counted on each call by scanning Runes.
                foreach (var r in Runes) if (r.Id == RuneId.ToWait) n++;
                return n;
            }
        }

        public bool HasRune(int id, int par)
        {
            // A linear scan; Par must match exactly.
            foreach (var b in Runes) if (b.Id == id && b.Par == par) return true;
            return false;
        }

        internal readonly struct Grid
        {
            /// <summary>
            /// The array is shared, not copied, so writes through any copy of the struct land in
            /// the same plates.
            /// </summary>
            public readonly byte[] Data;

            public Grid(byte[] data)
            {
                Data = data;
            }

            /// <summary>
            /// 16 bytes per column, with columns shifted by 20 so x may go down to -20: x 0, y 3
            /// gives index 323. A y outside 0..15 lands in a neighbouring column rather than
            /// failing.
            /// </summary>
            private int Index(int x, int y) => y + ((x + 20) << 4);

            public byte Get(int x, int y)
            {
                int i = Index(x, y);
                // Indices outside the array read as 0, meaning every bit clear.
                if (i < 0 || i >= Data.Length) return 0;
                return Data[i];
            }

            public void Set(int x, int y, byte v)
            {
                int i = Index(x, y);
                // Writes outside the array are dropped silently.
                if (i >= 0 && i < Data.Length) Data[i] = v;
            }

            public void Clear(int x, int y, int bits)
            {
                int i = Index(x, y);
                if (i >= 0 && i < Data.Length) Data[i] = (byte)(Data[i] & ~bits);
            }
        }
    }
}
