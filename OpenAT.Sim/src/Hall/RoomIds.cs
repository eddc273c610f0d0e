/*
 * Numeric ids for the rooms and marker cells of the airport map, with range tests for stairs,
 * passenger markers and office or personnel rooms. The tests rely on consecutive numbering, so
 * they also accept ids between the named bounds that have no constant of their own.
 */
namespace OpenAT.Sim.Hall;

/// <summary>The room ids of the airport.</summary>
public static class RoomIds
{
    public const int Airport = 1;
    public const int OfficeA = 10;
    public const int PersonnelA = 11;
    public const int OfficeD = 40;
    public const int PersonnelD = 41;
    public const int Stairs1Up = 50;
    public const int Stairs1Down = 51;
    /// <summary>
    /// StairsFirst repeats Stairs1Up's value 50, so IsStairs covers the six ids 50..55, though only
    /// two of them have names.
    /// </summary>
    public const int StairsFirst = 50;
    public const int StairsLast = 55;
    public const int Shop1 = 80;
    public const int Shop4 = 83;
    public const int Ricks = 84;
    public const int RouteBox = 85;
    public const int Bank = 100;
    public const int Kiosk = 101;
    public const int Museum = 102;
    public const int LastMinute = 103;
    public const int ArabAir = 104;
    public const int Makler = 105;
    public const int Aufsicht = 107;
    public const int Werbung = 109;
    public const int Werkstatt = 110;
    public const int Reisebuero = 111;
    public const int Sabotage = 112;
    public const int WcF = 113;
    public const int WcM = 114;
    public const int Nasa = 115;
    public const int Insel = 116;
    public const int Rushmore = 118;
    public const int Fracht = 121;
    public const int Weltall = 122;
    public const int Security = 123;
    public const int Designer = 125;
    public const int FlightDisplay = 140;
    /// <summary>
    /// IsPassengerMarker spans ReiseX1 200 to Monitor6 235. That includes LastMinX1 and the
    /// BeltX1..BeltX10 block but excludes Monitor7 236 and Monitor9 238.
    /// </summary>
    public const int ReiseX1 = 200;
    public const int LastMinX1 = 210;
    public const int BeltX1 = 220;
    public const int BeltX10 = 229;
    public const int Monitor1 = 230;
    public const int Monitor6 = 235;
    public const int Monitor7 = 236;
    public const int Monitor9 = 238;
    public const int Phone1 = 240;
    public const int Phone4 = 243;
    public const int Electro = 244;
    public const int AirportExit = 250;
    public const int Wall = 254;
    public const int AntiMarker = 255;

    public static bool IsStairs(int r) => r is >= StairsFirst and <= StairsLast;

    /// <summary>ReiseX1..Monitor6 — the passenger marker rooms.</summary>
    public static bool IsPassengerMarker(int r) => r is >= ReiseX1 and <= Monitor6;

    /// <summary>
    /// Since this is a plain range 10..41, any id in between, such as 20 or 30, also counts as an
    /// office or personnel room.
    /// </summary>
    public static bool IsOfficeOrPersonnel(int r) => r is >= OfficeA and <= PersonnelD;
}
