/*
 * Maps a mission number to its starting values: human and computer money, an opening credit, and
 * loan and savings rates. Numbers -1 through 5 are single missions, while 11–20 and 41–50 are
 * ranges checked by IsAddOn and IsAtfs.
 */
namespace OpenAT.Sim;
///<summary>Missions → starting money.</summary>
public static class Mission
{
    public const int FreeGame = -1;
    public const int Tutorial = 0;
    public const int Passengers = 1;
    public const int Profit = 2;
    public const int ConnectWorld = 3;
    public const int Image = 4;
    public const int Rocket = 5;
    public const int AddOnFirst = 11;
    public const int AddOnLast = 20;
    public const int AtfsFirst = 41;
    public const int AtfsLast = 50;

    public static bool IsBase(int d) => d >= Tutorial && d <= Rocket;
    public static bool IsAddOn(int d) => d >= AddOnFirst && d <= AddOnLast;
    public static bool IsAtfs(int d) => d >= AtfsFirst && d <= AtfsLast;

    /// <summary>
    /// Constant cases are tried before the range guards, so 11 gets a 10,000,000 credit while 12–20
    /// get none; any other number, such as 7, falls through to free-game values.
    /// </summary>
    public static StartValues Start(int d) => d switch
    {
        FreeGame      => new(1_500_000, 2_000_000, 0, 10, 3),
        Tutorial      => new(5_000_000, 200_000, 0, 5, 5),
        Passengers    => new(5_000_000, 500_000, 0, 5, 5),
        Profit        => new(3_000_000, 1_000_000, 0, 5, 5),
        ConnectWorld  => new(2_000_000, 3_000_000, 0, 6, 4),
        Image         => new(1_800_000, 4_000_000, 0, 10, 3),
        Rocket        => new(1_500_000, 6_000_000, 0, 15, 1),
        AddOnFirst    => new(3_000_000, 1_000_000, 10_000_000, 15, 1),
        _ when IsAddOn(d) => new(3_000_000, 1_000_000, 0, 15, 1),
        _ when IsAtfs(d)  => new(3_000_000, 3_000_000, 0, 15, 0),
        _             => Start(FreeGame),
    };

    public readonly struct StartValues
    {
        public readonly long HumanMoney, ComputerMoney, Credit;
        public readonly int LoanRate, SavingsRate;
        /// <summary>
        /// Arguments go in field order: human money, computer money, credit, loan rate, savings
        /// rate.
        /// </summary>
        public StartValues(long mh, long mc, long credit, int loan, int savings)
        { HumanMoney=mh; ComputerMoney=mc; Credit=credit; LoanRate=loan; SavingsRate=savings; }
    }
}
