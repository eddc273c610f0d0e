using System.Collections.Generic;

namespace OpenAT.View
{
    /// <summary>
    /// The ambience lookup table: a static map from room file number to a
    /// volume percentage. Rooms not listed get no entry.
    /// </summary>
    public static class RoomAmbience
    {
        /// <summary>Upper bound of a room volume (100 %).</summary>
        public const int Hall = 100;
        public const int Options = 0;

        /// <summary>Volume percentage for a room file number, <c>null</c> if the
        /// table does not know it.</summary>
        public static int? For(int room) =>
            Volumes.TryGetValue(room, out int v) ? v : null;

        // replaces an entry, clamped to 0..Hall
        public static void Set(int room, int volume)
        {
            // Values are clamped, e.g. 120 becomes 100 and -3 becomes 0.
            Volumes[room] = volume < 0 ? 0 : volume > Hall ? Hall : volume;
        }

        public static void Remove(int room) => Volumes.Remove(room);

        /// <summary>
        /// Keys are room file numbers, values are percentages from 0 to Hall.
        /// </summary>
        static readonly Dictionary<int, int> Volumes = new Dictionary<int, int>
        {
            [8] = 0,
            [6] = 40, [10] = 40,
            [20] = 40, [30] = 40, [40] = 40,
            [11] = 40, [21] = 40, [31] = 40, [41] = 40,
            [80] = 40, [84] = 50, [85] = 60,
            [100] = 40, [101] = 60, [102] = 40, [103] = 60, [104] = 60, [105] = 40,
            [107] = 30,
            [109] = 40, [110] = 40, [111] = 60, [112] = 40, [115] = 40, [116] = 60,
            [118] = 60, [122] = 60,
            [120] = 40, [121] = 60, [123] = 60, [124] = 60, [125] = 60,
        };
    }
}
