/*
 * Keeps the layout data for each conversation partner and a static registry of them keyed by id.
 * The static constructor fills the registry once, before first use, and Register can later add or
 * replace entries. Get returns null for any id without an entry. Partners that set no style, room
 * or phone position keep the defaults declared on TalkerInfo.
 */
using System.Collections.Generic;
using UnityEngine;

namespace OpenAT.View.UI.Dialog
{
    /// <summary>Conversation partner data: room, speech bubble position and style, group and voice directory.</summary>
    public sealed class TalkerInfo
    {
        public int Id;
        /// <summary>
        /// -1 means no room. Competitor and Passenger keep this value because their entries set no
        /// room.
        /// </summary>
        public int Room = -1;
        public string Name;
        public string Group;
        public string VoiceDir;
        public Vector2Int BubblePos;
        /// <summary>
        /// This is used by every entry that sets no Style, such as the bankers, Kiosk and Rick.
        /// </summary>
        public BubbleStyle Style = BubbleStyle.Above;
        /// <summary>
        /// The value stays null where no phone position is given, as for World, Competitor, Kiosk
        /// and Passenger, so readers must check it.
        /// </summary>
        public Vector2Int? PhoneBubblePos;
        public BubbleStyle PhoneStyle = BubbleStyle.Above;
        /// <summary>
        /// The default 160 is overridden by most entries. Kiosk, Rick, Competitor and the others
        /// that set nothing keep it.
        /// </summary>
        public int HandyOffset = 160;
    }

    /// <summary>The conversation partners by id: room, bubble positions for talks in person and by phone,
    /// group and voice directory.</summary>
    public static class Talkers
    {
        /// <summary>
        /// The dictionary is keyed by Id. Adding an id that is already present overwrites the
        /// earlier entry, so the last write wins.
        /// </summary>
        private static readonly Dictionary<int, TalkerInfo> _all;

        /// <summary>
        /// The id constants are compile-time consts, so they can be used here even though they are
        /// declared further down.
        /// </summary>
        static Talkers()
        {
            _all = new Dictionary<int, TalkerInfo>();
            // Four pairs get ids 2i and 2i+1, which gives ids 0 to 7. These sit below Banker1 (8),
            // so they never collide. The room is 11 + 10i, so the pairs go to rooms 11, 21, 31 and
            // 41.
            for (int i = 0; i < 4; i++)
            {
                Add(new TalkerInfo { Id = 2 * i, Name = "personnel-a", Group = "Jobs", VoiceDir = "PE",
                                     Room = Arab + Museum * i, BubblePos = V(443, 208), Style = BubbleStyle.Left,
                                     PhoneBubblePos = V(535, 207), PhoneStyle = BubbleStyle.Left, HandyOffset = 280 });
                Add(new TalkerInfo { Id = 2 * i + 1, Name = "personnel-b", Group = "Jobs", VoiceDir = "PE",
                                     Room = Arab + Museum * i, BubblePos = V(280, 144), Style = BubbleStyle.Right,
                                     PhoneBubblePos = V(435, 124), PhoneStyle = BubbleStyle.Left, HandyOffset = 120 });
            }
            // Both bankers share room 100 and are told apart only by id, voice directory and
            // positions. Banker1 keeps the Above style by default.
            Add(new TalkerInfo { Id = Banker1, Name = "banker-1", Group = "Bank", VoiceDir = "BA",
                                 Room = 100, BubblePos = V(477, 157), PhoneBubblePos = V(479, 157), HandyOffset = 367 });
            Add(new TalkerInfo { Id = Banker2, Name = "banker-2", Group = "Bank", VoiceDir = "B2",
                                 Room = 100, BubblePos = V(240, 147), Style = BubbleStyle.Above,
                                 PhoneBubblePos = V(467, 202), PhoneStyle = BubbleStyle.Left, HandyOffset = 153 });
            // The museum uses the same position for talks in person and by phone.
            Add(new TalkerInfo { Id = Museum, Name = "museum", Group = "Muse", VoiceDir = "MU",
                                 Room = 102, BubblePos = V(440, 234), PhoneBubblePos = V(440, 234), HandyOffset = 367 });
            Add(new TalkerInfo { Id = Arab, Name = "arab", Group = "Arab", VoiceDir = "AA",
                                 Room = 104, BubblePos = V(486, 183), Style = BubbleStyle.Left,
                                 PhoneBubblePos = V(526, 183), PhoneStyle = BubbleStyle.Left, HandyOffset = 160 });
            Add(new TalkerInfo { Id = Boss, Name = "boss", Group = "Boss", VoiceDir = "BO",
                                 Room = 107, BubblePos = V(400, 102), PhoneBubblePos = V(470, 158),
                                 PhoneStyle = BubbleStyle.Left, HandyOffset = 160 });
            Add(new TalkerInfo { Id = Makler, Name = "makler", Group = "Makl", VoiceDir = "MA",
                                 Room = 105, BubblePos = V(540, 200), PhoneBubblePos = V(540, 200), HandyOffset = 378 });
            Add(new TalkerInfo { Id = Mechaniker, Name = "mechanic", Group = "Mech", VoiceDir = "ME",
                                 Room = 110, BubblePos = V(200, 203), PhoneBubblePos = V(445, 199), HandyOffset = 131 });
            Add(new TalkerInfo { Id = Werbung, Name = "advertising", Group = "Werb", VoiceDir = "WE",
                                 Room = 109, BubblePos = V(400, 250), PhoneBubblePos = V(526, 300),
                                 PhoneStyle = BubbleStyle.Left, HandyOffset = 160 });
            Add(new TalkerInfo { Id = DutyFree, Name = "dutyfree", Group = "Duty", VoiceDir = "DU",
                                 Room = 80, BubblePos = V(396, 128), Style = BubbleStyle.Left,
                                 PhoneBubblePos = V(396, 198), PhoneStyle = BubbleStyle.Left, HandyOffset = 160 });
            Add(new TalkerInfo { Id = Sabotage, Name = "saboteur", Group = "Sabo", VoiceDir = "SA",
                                 Room = 112, BubblePos = V(396, 198), Style = BubbleStyle.Left,
                                 PhoneBubblePos = V(400, 188), PhoneStyle = BubbleStyle.Left, HandyOffset = 367 });
            Add(new TalkerInfo { Id = Nasa, Name = "nasa", Group = "Nasa", VoiceDir = "NA",
                                 Room = 115, BubblePos = V(394, 114), PhoneBubblePos = V(350, 292),
                                 PhoneStyle = BubbleStyle.Left, HandyOffset = 160 });
            // BubblePos keeps the zero vector here, and PhoneBubblePos stays null.
            Add(new TalkerInfo { Id = World, Name = "world", Group = "Welt", VoiceDir = "WO",
                                 Room = 117, HandyOffset = 170 });                    // world has no bubble.
            // The competitor has a bubble position but no room, so Room stays -1.
            Add(new TalkerInfo { Id = Competitor, Name = "competitor", Group = "Play", VoiceDir = "PL",
                                 BubblePos = V(560, 380), Style = BubbleStyle.Left });
            Add(new TalkerInfo { Id = Kiosk, Name = "kiosk", Group = "Kios", VoiceDir = "KI",
                                 Room = 101, BubblePos = V(288, 192) });
            Add(new TalkerInfo { Id = Rick, Name = "rick", Group = "Rick", VoiceDir = "RI",
                                 Room = 84, BubblePos = V(220, 105) });
            Add(new TalkerInfo { Id = Trinker, Name = "drinker", Group = "Rick", VoiceDir = "TR",
                                 Room = 84, BubblePos = V(480, 113) });
            Add(new TalkerInfo { Id = Fracht, Name = "freight", Group = "Frac", VoiceDir = "FR",
                                 Room = 121, BubblePos = V(556, 126), Style = BubbleStyle.Left });
            Add(new TalkerInfo { Id = Security, Name = "security", Group = "Secu", VoiceDir = "SE",
                                 Room = 123, BubblePos = V(328, 100) });
            Add(new TalkerInfo { Id = Designer, Name = "designer", Group = "Desi", VoiceDir = "DE",
                                 Room = 125, BubblePos = V(268, 126), Style = BubbleStyle.Below });
            // Passenger has an empty voice directory, no room and a zero bubble position.
            Add(new TalkerInfo { Id = Passenger, Name = "passenger", Group = "Pass", VoiceDir = "" });
        }

        /// <summary>
        /// Named constants cover ids 0, 1 and 8 to 26, plus 998 and 999. Personnel ids 2 to 7 exist
        /// only through the loop. Player (999) has no entry, so Get(Player) returns null.
        /// </summary>
        public const int Personal1a = 0, Personal1b = 1, Banker1 = 8, Banker2 = 9, Museum = 10, Arab = 11,
                        Boss = 12, Makler = 13, Mechaniker = 14, Werbung = 15, DutyFree = 16, Sabotage = 17,
                        Nasa = 18, World = 19, Competitor = 20, Kiosk = 21, Rick = 22, Trinker = 23,
                        Fracht = 24, Security = 25, Designer = 26, Passenger = 998, Player = 999;

        private static Vector2Int V(int x, int y) { return new Vector2Int(x, y); }

        /// <summary>
        /// This is used only by the static constructor. It does the same overwrite as Register.
        /// </summary>
        private static void Add(TalkerInfo t) { _all[t.Id] = t; }

        /// <summary>
        /// A registered entry replaces any built-in partner that has the same Id.
        /// </summary>
        public static void Register(TalkerInfo t) { _all[t.Id] = t; }

        public static TalkerInfo Get(int id)
        {
            // TryGetValue turns a missing id into null instead of throwing.
            return _all.TryGetValue(id, out TalkerInfo t) ? t : null;
        }
    }
}
