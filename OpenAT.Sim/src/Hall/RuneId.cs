/*
 * Integer ids for runes, the events a walker triggers by stepping on a marked cell. IsQueryRune
 * splits these ids into query runes and all others, using two contiguous ranges plus a list of
 * single ids.
 */
namespace OpenAT.Sim.Hall;

/// <summary>RuneEvent::Id — what a rune does when a walker steps on it.</summary>
public static class RuneId
{
    /// <summary>
    /// Creation through PCreation2 are consecutive, 2000..2003, so IsQueryRune covers them with one
    /// range check.
    /// </summary>
    public const int Creation = 2000;
    public const int PCreation = 2001;
    public const int Destruction = 2002;
    public const int PCreation2 = 2003;
    public const int Up = 2010;
    public const int Right = 2011;
    public const int South = 2012;
    public const int Left = 2013;
    public const int BeltRight = 2020;
    public const int BeltLeft = 2021;
    public const int WestEast = 2022;
    public const int NorthSouth = 2023;
    public const int NoPlayer = 2025;
    public const int NoClient = 2026;
    /// <summary>
    /// CheckIn 2030 through ToWait 2035 form the second query range. UpRight..LeftUp at 2036..2039
    /// follow directly after it but fall outside.
    /// </summary>
    public const int CheckIn = 2030;
    public const int ToCheckIn = 2031;
    public const int Shop = 2032;
    public const int ToShop = 2033;
    public const int Wait = 2034;
    public const int ToWait = 2035;
    public const int UpRight = 2036;
    public const int RightSouth = 2037;
    public const int SouthLeft = 2038;
    public const int LeftUp = 2039;
    public const int WaitPlane = 2040;
    public const int DropSuitcase = 2041;
    public const int ExitSuitcase = 2042;
    public const int CreateSuitcase = 2043;
    public const int ToCheckInExit = 2044;
    public const int Scanner = 2045;
    public const int LeftEnd = 2050;
    public const int RightEnd = 2051;
    public const int WaypointStart = 2054;
    public const int Waypoint = 2055;
    public const int WaypointGimmick = 2056;
    public const int WaypointWait = 2057;
    public const int NoLeft = 2060;
    public const int NoDown = 2061;
    public const int NoWay = 2062;
    /// <summary>
    /// AreaTopLeft and AreaBottomRight are query runes, while the ClipFull..ClipNone ids right
    /// after them are not.
    /// </summary>
    public const int AreaTopLeft = 2063;
    public const int AreaBottomRight = 2064;
    public const int ClipFull = 2065;
    public const int ClipMiddle = 2066;
    public const int ClipNone = 2067;
    /// <summary>
    /// CondBlock and Scanner are also query runes, while the direction, belt, No-prefixed and Clip
    /// ids are not. For example, Waypoint 2055 gives true and NoWay 2062 gives false.
    /// </summary>
    public const int CondBlock = 2070;

    /// <summary>Is it one of the query-rune ids?</summary>
    public static bool IsQueryRune(int id) =>
        id is >= Creation and <= PCreation2 // 2000–2003
           or >= CheckIn and <= ToWait // 2030–2035
           or AreaTopLeft or AreaBottomRight or WaitPlane or DropSuitcase or
              ExitSuitcase or CreateSuitcase or ToCheckInExit
           or WaypointStart or Waypoint or WaypointGimmick or WaypointWait
           or CondBlock or Scanner;
}
