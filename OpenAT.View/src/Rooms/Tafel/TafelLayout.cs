using UnityEngine;

namespace OpenAT.View.Rooms.Tafel
{
    /// <summary>
    /// Map geometry of the board: the point where each spoke meets the rim of the
    /// line graphs. Indexes 0-6 are the routes, 7-13 the cities and 14-20 the gate objectives.
    /// </summary>
    public static class TafelLayout
    {
        private static Vector2Int V(int x, int y) => new(x, y);

        /// <summary>Spoke rim points — indexes 0-6 (routes), 7-13 (cities) and 14-20 (gate).</summary>
        private static readonly Vector2Int[] Pos =
        {
            V(41, 15), V(245, 278), V(180, 32), V(375, 281), V(322, 12), V(0, 0), V(0, 0),
            V(318, 138), V(470, 61), V(18, 156), V(155, 170), V(0, 0), V(0, 0), V(0, 0),
            V(10, 289), V(132, 258), V(466, 182),
            V(18, 156), V(375, 281), V(318, 138), V(245, 278)
        };

        public static Vector2Int RouteSlot(int i) => Pos[i];
        public static Vector2Int CitySlot(int i) => Pos[7 + i];
        /// <summary>
        /// Gate i maps to Pos[14 + i]; the table covers gate indexes 0 to 6.
        /// </summary>
        public static Vector2Int GateSlot(int i) => Pos[14 + i];
    }
}
