namespace OpenAT.Sim.Hall;

/// <summary>The customer process states.</summary>
public static class PState
{
    public const int Browsing = 0;
    public const int ToCheckIn = 1;
    public const int CheckingIn = 2;
    public const int ToWaitRoom = 3;
    public const int Waiting = 4;
    public const int Boarding = 5;
    public const int SitWaiting = 6;
    public const int EnteringPlane = 7;
    public const int LeavingPlane = 8;
    public const int ToShop = 10;
    public const int Shopping = 11;
    public const int ExShop = 12;
    public const int DroppingSuitcase = 13;
    public const int ToCheckInExit = 14;
    public const int Waypointing = 15;
    public const int ToScanner = 16;
    /// <summary>
    /// Base states stay under 64 so the two flags below never overlap with them.
    /// </summary>
    public const int ToExit = 30;
    public const int Leaving = 31;
    public const int Talking = 32;

    // Flag bits set on top of the base state.
    public const int BrowseFlag = 64;
    public const int WaitFlag = 128;

    /// <summary>The state with the browse/wait flags masked off.</summary>
    public static int Base(int s) => s & ~(BrowseFlag | WaitFlag);
}
