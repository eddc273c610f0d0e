/*
 * Plain integer constants, one per menu, with no behaviour or shared state; callers pass and
 * compare them as ordinary ints.
 */
namespace OpenAT.View.UI.Menus;

/// <summary>
/// The menu id constants a dialog script sends as data.
/// </summary>
public static class MenuIds
{
    /// <summary>
    /// Zero is also default(int), so an int field that was never set reads as None.
    /// </summary>
    public const int None = 0;
    public const int Bank = 1;
    public const int Filofax = 2;
    public const int Personal = 3;
    public const int SellPlane = 4;
    public const int Request = 5;
    public const int BuyPlane = 6;
    public const int Letters = 7;
    /// <summary>
    /// The numbering skips 8 here, and later 12, 24 and 27; no two constants share a value.
    /// </summary>
    public const int AdRoute = 9;
    public const int SetRendite = 10;
    public const int Aktie = 11;
    public const int Fluege = 13;
    public const int WcF = 14;
    public const int WcM = 15;
    public const int RenamePlane = 16;
    public const int GameOver = 17;
    public const int BranchList = 18;
    public const int PlayerList = 19;
    public const int Auslandsauftrag = 20;
    public const int PlaneCosts = 21;
    public const int PlaneRepairs = 22;
    public const int PlaneJob = 23;
    public const int Kerosin = 25;
    public const int BuyKerosin = 26;
    public const int Kontoauszug = 28;
    public const int SabotagePlane = 29;
    public const int SabotageFax = 30;
    public const int Pannen = 31;
    public const int Closed = 32;
    public const int Extrablatt = 33;
    public const int QuitMessage = 34;
    public const int Chat = 35;
    public const int Briefing = 36;
    public const int Broadcast = 37;
    public const int CallItADay = 38;
    public const int EnterTcpIp = 39;
    public const int EnterProtect = 40;
    public const int Security = 41;
    public const int RenameEditPlane = 42;
    public const int SabotageRoute = 43;
    /// <summary>
    /// As const fields, these values are copied into calling code at compile time, so renumbering
    /// one means rebuilding every project that reads it.
    /// </summary>
    public const int BuyXPlane = 44;
}
