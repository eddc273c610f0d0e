/*
 * Integer codes for the mood bubble shown above a customer. A mood code maps to a bitmap index,
 * and a separate test says whether the bubble shows the airline logo. Codes 5 through 13 and their
 * FC counterparts 0x1D through 0x25 are the logo moods.
 */
namespace OpenAT.Sim.Hall;

/// <summary>The mood status bubble above the customer.</summary>
public static class Mood
{
    /// <summary>
    /// Base2 and Base3 bound the airline range 5..13. BitmapNumber adds 5 to every code from 5 up,
    /// so Repair 5 becomes 10 and Stars3 13 becomes 18, and codes below 5 stay as they are.
    /// </summary>
    public const int Base2 = 5;
    public const int Base3 = 0x0D;
    public const int Repair = 5;
    public const int Sick = 6;
    public const int Smile = 7;
    public const int Flying = 8;
    public const int Missed = 0x09;
    public const int Ticket = 0x0A;
    public const int Expensive = 0x0B;
    public const int Stars2 = 0x0C;
    public const int Stars3 = 0x0D;
    public const int Bank = 0x0E;
    public const int BankRobber = 0x0F;
    public const int Beverage = 0x10;
    public const int Chocolate = 0x11;
    public const int None = 0x12;
    public const int Travel = 0x13;
    public const int Home = 0x14;
    public const int Screen = 0x15;
    public const int Museum = 0x16;
    public const int Toilet = 0x17;
    public const int Bone = 0x18;
    public const int Stench = 0x19;
    public const int Stuck = 0x1A;
    public const int StenchDog = 0x1B;
    public const int Empty = 0x1C;
    /// <summary>
    /// Each FC code is its plain counterpart plus 0x18. Repair 5 becomes 0x1D, and Stars3 0x0D
    /// becomes 0x25, the upper logo bound.
    /// </summary>
    public const int RepairFC = 0x1D;
    public const int SickFC = 0x1E;
    public const int SmileFC = 0x1F;
    public const int FlyingFC = 0x20;
    public const int MissedFC = 0x21;
    public const int TicketFC = 0x22;
    public const int ExpensiveFC = 0x23;
    public const int Stars2FC = 0x24;
    public const int Stars3FC = 0x25;
    public const int CountStart = 0x3C;

    /// <summary>CMood::BitmapNumber — the bitmap offset for a mood value: the
    /// airline moods (5..13) start at 10.</summary>
    public static int BitmapNumber(int mood) => mood >= Base2 ? mood + Base2 : mood;

    /// <summary>Does the mood value show the airline logo?</summary>
    public static bool ShowsAirlineLogo(int mood) =>
        mood is >= Base2 and <= Base3 or >= RepairFC and <= Stars3FC;
}
