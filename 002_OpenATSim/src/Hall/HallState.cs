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
}
