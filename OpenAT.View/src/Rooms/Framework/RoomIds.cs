namespace OpenAT.View.Rooms.Framework;

/// <summary>Room ids. A room's <see cref="RoomAttribute"/> tells the registry
/// which id each class answers to, so changing an id means changing one
/// place.</summary>
public static class RoomIds
{
    public const int Airport = 1;
    public const int Options = 2;
    public const int Globe = 6;
    public const int Laptop = 7;
    public const int Abend = 8;
    public const int OfficeA = 10, OfficeB = 20, OfficeC = 30, OfficeD = 40;
    public const int PersonalA = 11, PersonalB = 21, PersonalC = 31, PersonalD = 41;
    public const int DutyFree = 80;
    public const int Ricks = 84;
    public const int RouteBox = 85;
    public const int Bank = 100;
    public const int Kiosk = 101;
    public const int Museum = 102;
    public const int LastMinute = 103;
    public const int ArabAir = 104;
    public const int Makler = 105;
    public const int Aufsicht = 107;
    public const int Tafel = 108, Werbung = 109, Werkstatt = 110;
    public const int Reisebuero = 111, Sabotage = 112, WcF = 113, WcM = 114, Nasa = 115;
    public const int Insel = 116, World = 117, Rushmore = 118, Statistics = 119;
    public const int PlaneProps = 120, Fracht = 121, WeltAll = 122, Security = 123;
    public const int Editor = 124, Designer = 125;
    public const int AirportExit = 250;
    /// <summary>The building's wall: the backdrop drawn behind everything in
    /// the global area, outside any boarding gate.</summary>
    public const int Wall = 254;
    /// <summary>First mod-defined id. Ids below come from the original game and
    /// from documented new content; a mod picks anything at or above this.</summary>
    public const int FirstCustom = 1000;
    /// <summary>
    /// Offices step by ten per player: player 0 gives 10, player 3 gives 40. Player is expected to
    /// be 0..3; other values land outside the four office ids.
    /// </summary>
    public static int OfficeOf(int player) => OfficeA + OfficeA * player;
    /// <summary>
    /// The personal room sits one above its office: player 2 gives 11 + 20 = 31.
    /// </summary>
    public static int PersonalOf(int player) => PersonalA + OfficeA * player;
    public static bool IsOffice(int id) => id is OfficeA or OfficeB or OfficeC or OfficeD;

    /// <summary>The .tmt block holding this room's first-visit help text.
    /// Own offices share one, so do the four personal rooms. 0 for rooms that
    /// have none.</summary>
    public static int DescriptionIndex(int room)
    {
        // All four offices share help block 1, so they are tested before the switch rather than
        // listed in it.
        if (IsOffice(room)) return 1;
        // Block numbers are not in id order (Security is 26, Designer 27), so adding a room means
        // looking up its block rather than counting.
        return room switch
        {
            PersonalA or PersonalB or PersonalC or PersonalD => 2,
            DutyFree => 3,
            Bank => 4,
            Kiosk => 5,
            Museum => 6,
            LastMinute => 7,
            ArabAir => 8,
            Makler => 9,
            Aufsicht => 10,
            Tafel => 11,
            Werbung => 12,
            Werkstatt => 13,
            Reisebuero => 14,
            Sabotage => 15,
            Nasa => 16,
            Insel => 17,
            Rushmore => 18,
            Statistics => 19,
            PlaneProps => 20,
            Ricks => 21,
            RouteBox => 22,
            Security => 26,
            Fracht => 23,
            WeltAll => 24,
            Editor => 25,
            Designer => 27,
            _ => 0,
        };
    }
}
