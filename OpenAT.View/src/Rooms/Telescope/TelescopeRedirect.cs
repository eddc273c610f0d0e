using Object = UnityEngine.Object;
using OpenAT.View.Boot;
using OpenAT.View.Rooms.Framework;
using UnityEngine;

namespace OpenAT.View.Rooms.Telescope
{
    /// <summary>
    /// Rooms 116, 118 and 122 are one telescope room whose class depends on
    /// the difficulty: 5 maps to 116, 20 to 122 and everything else to 118.
    /// Each registered room builds the right class at entry.
    /// </summary>
    public static class TelescopeRedirect
    {
        /// <summary>
        /// Difficulty 5 shows room 116, 20 shows room 122 and every other value room 118.
        /// </summary>
        public static int For(int difficulty)
        {
            switch (difficulty)
            {
                case 20: return RoomIds.WeltAll;
                case 5: return RoomIds.Insel;
                default: return RoomIds.Rushmore;
            }
        }

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
        private static void Register()
        {
            // The registered factories pick the right class for the
            // current difficulty, falling back to the requested room
            // when no game is running.
            foreach (int room in new[] { RoomIds.Insel, RoomIds.Rushmore, RoomIds.WeltAll })
            {
                // Copied per iteration so each factory keeps its own room id.
                int requested = room;
                RoomRegistry.Register(room, () =>
                {
                    var w = GameApp.Instance?.Session?.World;
                    // With a running game the difficulty decides the class no matter which of the
                    // three ids was entered.
                    int actual = w != null ? For(w.Difficulty) : requested;
                    if (actual == RoomIds.Insel) return new InselRoom();
                    if (actual == RoomIds.WeltAll) return new WeltAllRoom();
                    return new RushmoreRoom();
                });
            }
        }
    }
}
