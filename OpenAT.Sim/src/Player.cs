/*
 * Holds one airline's state as plain fields and applies money movements through Book. Book updates
 * Money, appends a line to the capped statement, records the amount in the Today balance sheet,
 * publishes a MoneyChanged event and checks the debt-warning thresholds. Loans, kerosene and tank
 * purchases, sabotage damage and incident costs all go through Book, while ChangeMoneySilently
 * skips the statement, the balance sheet and the warnings. Staff queries filter the world's shared
 * worker pool by Employer == Index, so they find nothing while World is null. Kerosene prices fall
 * back to a market price of 500 when there is no world.
 */
using System;
using System.Collections.Generic;
using OpenAT.Sim.Airport;
using OpenAT.Sim.AI;
using OpenAT.Sim.Contracts;
using OpenAT.Sim.Core;
using OpenAT.Sim.Finance;
using OpenAT.Sim.Fleet;
using OpenAT.Sim.Hall;
using OpenAT.Sim.Items;
using OpenAT.Sim.Mail;
using OpenAT.Sim.Missions;
using OpenAT.Sim.Routes;
using OpenAT.Sim.Stats;
using OpenAT.Sim.Staff;

namespace OpenAT.Sim;

/// <summary>
/// One airline in the game: money and statement, loans, kerosene tank, shares,
/// image, staff and the per-player state of the simulation.
/// </summary>
public sealed partial class Player
{
    /// <summary>Barrels in the player's own tank.</summary>
    public int TankContents;
    /// <summary>Whether planes draw their fuel from the tank.</summary>
    public bool TankOpen;
    /// <summary>The average price per barrel of the tank's contents.</summary>
    public double TankPrice;

    /// <summary>Barrels of cheap kerosene in the tank.</summary>
    public int BadKerosene;

    public const long MaxSharesCap = 250_000_000;
    public const int MaxDividend = 25;
    /// <summary>
    /// This mask is tested against 1 &lt;&lt; i in SecurityCosts. Its set bits mark the SecurityFee
    /// entries that are charged per plane instead of once.
    /// </summary>
    public const int SecurityPerPlaneMask = 3520;
    public int MechTrust;
    public int SecurityFlags;
    public bool ImageGotWorse;
    public bool MaintenanceBookedToday;

    /// <summary>
    /// The three warning thresholds are listed in DebtWarnings, and falling below each one
    /// publishes its own message.
    /// </summary>
    public const long DebtWarn1 = -500_000;
    public const long DebtWarn2 = -1_000_000;
    public const long DebtWarn3 = -3_000_000;
    /// <summary>
    /// DebtLimit is the floor that CanAfford, MaxRepayment and MaxKeroseneBarrels keep Money above.
    /// </summary>
    public const long DebtLimit = -1_000_000;
    public const long DebtGameOver = -5_000_000;
    public const int ImageMin = -1000;
    public const int ImageMax = 1000;
    /// <summary>
    /// Once the statement holds this many lines, AddStatementLine folds the oldest line into
    /// HistoricMoney.
    /// </summary>
    public const int StatementLines = 100;

    public long Money;
    public long Credit;      // outstanding loan
    public long Bonus;
    public int LoanRate;     // percent per year
    public int SavingsRate;
    public long HistoricMoney;   // Statement rollover
    public int Image;
    public long Profit;

    // ---------- in-game state ----------
    public bool InPlanePropRoom;
    public bool PlannerDragging;
    public bool HasFlownRoutes;
    public int RouteUsage;
    public int OutOfGates;
    public bool VisitedMuseumToday;
    public int[] EquipmentClipboard;
    public double AttendantRatioClipboard;
    public int LaptopQuality;
    public int LaptopBattery;
    public int LaptopVirus;
    public bool LaptopOpen;
    public bool DutyTrust;
    public bool TrinkerTrust;
    public bool SpiderTrust;
    public bool WerbungTrust;
    public bool SeligTrust;
    public bool KioskTrust;
    public int MechAngry;
    public bool GlobeOiled;
    public bool TalkedToNasa;
    public int Drunk;
    public int Caffeine;
    public int Stench;
    public bool Sick;
    public bool PhonesDown;
    public bool PressStatement;
    public int OfficeState;
    public int SecurityNeeded;
    public int? CameraX;
    public int? CameraY;
    public bool BoredOfPlayer;
    public int PilotSurplus;
    public int AttendantSurplus;
    public int StrikeHours;
    public bool StrikePlanned;
    public int StrikeEndCountdown;
    public int StrikeEndType;
    public bool StrikeNotified;

    /// <summary>
    /// Count sizes the per-player arrays such as Sympathy, Cooperates, SharesOwned and
    /// ShareCostBasis, and bounds ChangeSympathy.
    /// </summary>
    public const int Count = 4;
    public readonly int Index;
    public string Name;
    public string Airline;
    public string Abbreviation;
    public Owner Owner;
    public bool IsOut;
    public int GameSpeed;
    public bool CalledItADay;

    public void ChangeSympathy(int other, int delta)
    {
        // Indexes out of range are ignored instead of throwing.
        if (other >= 0 && other < Count) Sympathy[other] += delta;
    }

    // ---------- loans ----------
    public long CreditLimit()
    {
        // Without a world the limit comes from CreditLimitRule.Original with false; with a world
        // it comes from whichever ICreditLimitRule the world's rules supply.
        if (World == null) return CreditLimitRule.Original(this, false);
        return World.Rules.Get<ICreditLimitRule>().CreditLimit(World, this);
    }

    public void TakeLoan(long amount)
    {
        // Loans under 1000 are ignored without any booking.
        if (amount < 1000) return;
        Credit += amount;
        Book(amount, 2003);
    }

    public void RepayLoan(long amount)
    {
        if (amount <= 0) return;
        // Repayment is clamped to the outstanding loan; cash is not checked here.
        if (amount > Credit) amount = Credit;
        Credit -= amount;
        Book(-amount, 2004);
    }

    public long MaxRepayment()
    {
        // With FixLoanRepayCash on, the repayment is limited by the cash above DebtLimit. For
        // example, Money of 200,000 leaves 1,200,000, so a Credit of 500,000 can be repaid in
        // full; Money already below DebtLimit gives 0.
        if (World != null && World.Options.FixLoanRepayCash)
            return Math.Max(0, Math.Min(Credit, Money - DebtLimit));
        return Credit;
    }

    /// <summary>
    /// A yearly percentage spread over 12 months: 6% on 1,000,000 gives 5,000 a month, with integer
    /// division truncating.
    /// </summary>
    public long LoanInterestMonthly => LoanRate * Credit / 1200;

    public long LoanInterestYearly => LoanRate * Credit / 100;

    /// <summary>A good finance advisor brings the loan rate halfway down to the
    /// savings rate when it is still the mission's starting rate.</summary>
    public bool ApplyFinanceAdvisorPerk()
    {
        if (World == null || AdvisorQuality(AdvisorType.Finance) <= 75) return false;
        int difficulty = World.Difficulty;
        // By default, only these difficulty and loan-rate pairs qualify.
        bool applies = difficulty == 3 && LoanRate == 6
                       || difficulty == 4 && LoanRate == 10
                       || difficulty == 5 && LoanRate == 15;
        // With FixFinanceAdvisorPerk on, any difficulty qualifies when the rate still equals the
        // mission's starting rate and moving halfway toward the savings rate would actually lower
        // it.
        if (!applies && World.Options.FixFinanceAdvisorPerk)
            applies = LoanRate == Mission.Start(difficulty).LoanRate
                      && LoanRate > (LoanRate + SavingsRate) / 2;
        if (!applies) return false;
        // For example, a loan rate of 10 and a savings rate of 3 give 13 / 2 = 6.
        LoanRate = (LoanRate + SavingsRate) / 2;
        World.Events.Publish(new AdvisorMessage(this, (int)AdvisorType.Finance, 5000));
        return true;
    }

    // ---------- incidents ----------
    public void ApplySabotageEconomics(int type)
    {
        // Types 1 to 5 index the sabotage tables; any other type has no economic effect.
        if (type < 1 || type > 5) return;
        if (SabotagePriceFactor[type] != 1) ShockSharePrice(SabotagePriceFactor[type]);
        // Trust drops by the type number and is floored at 0 by ChangeTrust's default.
        ChangeTrust(-type);
        if (SabotageDamage[type] != 0) Book(-SabotageDamage[type], 3500);
        if (SabotageImage[type] != 0) ChangeImage(SabotageImage[type]);
    }

    public void ApplyBreakdownEconomics()
    {
        ChangeImage(-2);
        ImageGotWorse = true;
        ShockSharePrice(0.7);
        // Trust is lowered only while it is above 4, so a breakdown never pushes it below 4.
        if (TrustedDividend > 4) TrustedDividend--;
    }

    public void ApplySeasonIncidentCost()
    {
        Book(-75000, 3501);
    }

    // ---------- kerosene ----------
    public static int PricePerBarrel(int market, KeroseneKind kind)
    {
        switch (kind)
        {
            case KeroseneKind.Cheap:
                // Integer halving: a market price of 501 gives 250. Any kind other than Cheap or
                // Premium pays the market price.
                return market / 2;
            case KeroseneKind.Premium:
                return market * 2;
        }
        return market;
    }

    /// <summary>
    /// Without a world the market price is taken as 500.
    /// </summary>
    public int FuelPricePerBarrel() => PricePerBarrel(World?.Kerosene ?? 500, KeroseneKind);

    public void ChooseKerosene(KeroseneKind kind)
    {
        KeroseneKind = kind;
    }

    /// <summary>The kerosene advisor's remark on entering the tank shop, 0 for none.</summary>
    public int KeroseneEntryRemark()
    {
        if (!HasAdvisor(AdvisorType.Kerosene)) return 0;
        int market = World?.Kerosene ?? 500;
        // Remark 3000 needs a market under 400, cash above 20,000 and the tank check. A market
        // from 400 to 600, or a failed check, gives 0; a market above 600 gives 3001.
        if (market < 400 && TankContents * 2L < Tank * 4L && Money > 20000) return 3000;
        if (market <= 600) return 0;
        return 3001;
    }

    /// <summary>Draws up to <paramref name="barrels"/> from the open tank.</summary>
    public TankDraw DrawTankFuel(int barrels, string planeName = null)
    {
        TankDraw draw = default;
        // A closed tank returns the default draw, with no barrels and no cost.
        if (!TankOpen) return draw;
        int drawn = Math.Min(TankContents, barrels);
        TankContents -= drawn;
        // The cheap-barrel count drops by the whole draw, so cheap kerosene is treated as leaving
        // the tank first.
        BadKerosene -= drawn;
        if (BadKerosene < 0) BadKerosene = 0;
        // The advisor notice is published only when this draw is the one that empties the tank.
        if (TankContents == 0 && drawn > 0 && HasAdvisor(AdvisorType.Kerosene))
            World?.Events.Publish(new AdvisorMessage(this, (int)AdvisorType.Kerosene, 3030, planeName));
        draw.FromTank = drawn;
        // Drawn fuel is costed at the tank's average purchase price, not the market price. The
        // cost goes to Today and the statistics without a Book call, because BuyKerosene already
        // booked the money.
        draw.ImputedCost = (long)(drawn * TankPrice);
        Today.Kerosene += (int)(drawn * TankPrice);
        Statistics.Add(StatId.ExpenseKerosene, -(long)(drawn * TankPrice));
        return draw;
    }

    /// <summary>The price of a tank purchase, with a volume discount.</summary>
    public static long TankPurchaseCost(int pricePerBarrel, long barrels)
    {
        long cost = pricePerBarrel * barrels;
        // For example, 20,000 barrels at 500 cost 10,000,000 less 5% = 9,500,000; 50,000 barrels
        // or more get 10% off.
        long discount = barrels >= 50000 ? cost / 10 : barrels >= 10000 ? cost / 20 : 0;
        return cost - discount;
    }

    public long MaxKeroseneBarrels(KeroseneKind kind)
    {
        int price = PricePerBarrel(World?.Kerosene ?? 500, kind);
        // The barrel count starts from the free tank space, floored at 0.
        long barrels = Math.Max(0, Tank - TankContents);
        // If the discounted cost exceeds the cash above DebtLimit, the count falls to what that
        // cash buys at the undiscounted price. For example, Money 0 and a price of 500 give
        // 1,000,000 / 500 = 2,000 barrels.
        if (price > 0 && TankPurchaseCost(price, barrels) > Money - DebtLimit)
            barrels = Math.Max(0, (Money - DebtLimit) / price);
        return barrels;
    }

    public void BuyKerosene(KeroseneKind kind, int barrels)
    {
        // The chosen kind is recorded even when nothing is bought.
        KeroseneKind = kind;
        if (barrels <= 0) return;
        long cost = TankPurchaseCost(PricePerBarrel(World?.Kerosene ?? 500, kind), barrels);
        int before = TankContents;
        TankContents += barrels;
        if (kind == KeroseneKind.Cheap) BadKerosene += barrels;
        if (kind == KeroseneKind.Premium) BadKerosene = Math.Max(0, BadKerosene - barrels);
        // This is a weighted average. For example, 100 barrels averaging 400 plus 100 barrels
        // bought for 60,000 give (40,000 + 60,000) / 200 = 500. barrels is positive here, so the
        // divisor is never zero.
        TankPrice = (before * TankPrice + cost) / (before + barrels);
        Book(-cost, 2090);
        BodyguardRebate(cost);
    }

    public void BuyTank(int model, int multiplier)
    {
        long price = (long)TankPricePerUnit[model] * multiplier;
        // Capacity is added in tank units, and the statement detail shows that capacity times 1000
        // together with the multiplier.
        Tank += TankCapacity[model] * multiplier;
        Book(-price, 2091, (TankCapacity[model] * 1000).ToString() + " x" + multiplier);
        BodyguardRebate(price);
    }

    public long WealthTax()
    {
        long tax = 0;
        // Each threshold below Money adds a tenth of the excess over it. For example, Money of
        // 150,000,000,000,000 pays 10,000,000,000,000 + 5,000,000,000,000.
        foreach (long threshold in WealthTaxThresholds)
            if (Money > threshold) tax += (Money - threshold) / 10;
        return tax;
    }

    // ---------- money ----------
    public World World { get; internal set; }

    /// <summary>Books an amount on the account with a statement line and a
    /// balance-sheet record; overflowing credits are ignored.</summary>
    public void Book(long amount, int reason, string detail = null)
    {
        // The balance before the booking is kept so the debt-warning check can see which
        // thresholds were crossed.
        long before = Money;
        // A credit that would overflow long is dropped entirely: there is no money change,
        // statement line, balance-sheet record or event.
        if (amount > 0 && Money > long.MaxValue - amount) return;
        Money += amount;
        AddStatementLine(new StatementLine { Amount = amount, Reason = reason, Detail = detail });
        Today.Record(reason, amount);
        World?.Events.Publish(new MoneyChanged(this, amount, reason));
        if (World != null) CheckDebtWarnings(before, Money);
    }

    public void ChangeMoneySilently(long amount)
    {
        // No statement line, balance-sheet entry or debt warning results, and the event carries
        // reason 0.
        Money += amount;
        World?.Events.Publish(new MoneyChanged(this, amount, 0));
    }

    public void AddStatementLine(StatementLine line)
    {
        // Once 100 lines are held, the oldest is removed and its amount is added to HistoricMoney,
        // which keeps the total of the dropped lines.
        if (Statement.Count >= StatementLines)
        {
            HistoricMoney += Statement[0].Amount;
            Statement.RemoveAt(0);
        }
        Statement.Add(line);
    }

    private void CheckDebtWarnings(long old, long now)
    {
        // Only strict downward crossings count. For example, going from 0 to -1,200,000 publishes
        // 2380 and 2381, landing exactly on -500,000 publishes nothing, and rising back publishes
        // nothing.
        for (int i = 0; i < DebtWarnings.Length; i++)
            if (old > DebtWarnings[i] && now < DebtWarnings[i])
                World.Events.Publish(new AdvisorMessage(this, AdvisorMessage.Secretary, 2380 + i));
    }

    /// <summary>Changes the image, clamped to <see cref="ImageMin"/>..<see cref="ImageMax"/>.</summary>
    public void ChangeImage(int delta)
    {
        int before = Image;
        // For example, 995 + 10 is clamped to 1000 and the event carries the applied change of 5.
        // No event is published when clamping leaves the image unchanged.
        Image = Math.Max(ImageMin, Math.Min(ImageMax, Image + delta));
        if (Image != before)
            World?.Events.Publish(new ImageChanged(this, Image - before));
    }

    /// <summary>
    /// For example, Money of 200,000 can afford amounts up to 1,200,000.
    /// </summary>
    public bool CanAfford(long amount) => Money - amount >= DebtLimit;

    // ---------- assets ----------
    public RentCity BranchAt(int cityIndex)
    {
        // An index out of range returns default instead of throwing.
        if (cityIndex < 0 || cityIndex >= RentCities.Length) return default;
        return RentCities[cityIndex];
    }

    public int PlaneCount => Planes.Count;

    public bool HasItem(int item) => Items.Has(item);

    public RentRoute RouteState(int routeIndex)
    {
        if (routeIndex < 0 || routeIndex >= RentRoutes.Length) return null;
        return RentRoutes[routeIndex];
    }

    public int LicensedRouteCount
    {
        get
        {
            int count = 0;
            // Null slots and routes with rank 0 are not counted.
            foreach (RentRoute route in RentRoutes)
                if (route != null && route.Rank != 0) count++;
            return count;
        }
    }

    // ---------- staff ----------
    public int PilotCount => !IsComputer ? CountWorkers(WorkerType.Pilot) : RequiredCrew(true);

    /// <summary>
    /// Human players count their employed workers of the type. Computer players report the crew
    /// their planes require.
    /// </summary>
    public int AttendantCount => !IsComputer ? CountWorkers(WorkerType.Attendant) : RequiredCrew(false);

    public bool StrikeRunning => StrikeHours > 0;

    private IEnumerable<Worker> StaffMembers()
    {
        // The world's pool is filtered lazily by employer; without a world the sequence is empty.
        if (World == null) yield break;
        foreach (Worker wk in World.Workers.Workers)
            if (wk.Employer == Index) yield return wk;
    }

    private int CountWorkers(int type)
    {
        int count = 0;
        foreach (Worker wk in StaffMembers())
            if (wk.Type == type) count++;
        return count;
    }

    /// <summary>
    /// Sums the pilot or attendant requirement over the planes the operations bridge reports.
    /// </summary>
    private int RequiredCrew(bool pilots)
    {
        if (World == null) return 0;
        int count = 0;
        foreach (PlaneSnapshot plane in World.OperationsBridge.Planes(World, this))
            count += pilots ? plane.RequiredPilots : plane.RequiredAttendants;
        return count;
    }

    public int EmployeeCount
    {
        get
        {
            int count = 0;
            foreach (Worker wk in StaffMembers()) count++;
            return count;
        }
    }

    /// <summary>The best talent among this player's advisors of the kind, 0 for none.</summary>
    public int AdvisorQuality(AdvisorType type)
    {
        // HasAdvisor relies on this best talent being above 0, so an advisor with talent 0 counts
        // as absent.
        int best = 0;
        foreach (Worker wk in StaffMembers())
            if (wk.Type == (int)type && wk.Talent > best) best = wk.Talent;
        return best;
    }

    public bool HasAdvisor(AdvisorType type) => AdvisorQuality(type) > 0;

    /// <summary>Walk speed 1..5, raised by fitness trainers.</summary>
    public int FitnessWalkSpeed()
    {
        int speed = 3;
        // For example, talent 90 adds 2, talent 10 adds 0 because -20 / 30 truncates toward zero,
        // and talent 0 subtracts 1. The total is then clamped to 1 through 5.
        foreach (Worker wk in StaffMembers())
            if (wk.Type == (int)AdvisorType.Fitness) speed += (wk.Talent - 30) / 30;
        if (speed < 1) return 1;
        return speed <= 5 ? speed : 5;
    }

    public void UpdateWalkSpeed()
    {
        // The walk speed of remote human players is not set here.
        if (Owner == Owner.RemoteHuman) return;
        HallState hall = World?.Hall;
        if (hall == null) return;
        hall.Players[Index].WalkSpeed = FitnessWalkSpeed();
    }

    public CrewInfo Crew(int planeId)
    {
        // A plane with no entry from the last mapping run gets zero crew and quality 60.
        if (!_crew.TryGetValue(planeId, out CrewInfo crew)) return new CrewInfo { Quality = 60 };
        return crew;
    }

    public int CrewQuality(int planeId) => Crew(planeId).Quality;

    public long CrewSalaryPerDay(int planeId)
    {
        long sum = 0;
        // Each salary is divided by 30 before summing, so each worker's remainder is dropped.
        foreach (Worker wk in StaffMembers())
            if (wk.PlaneId == planeId) sum += wk.Salary / 30;
        return sum;
    }

    /// <summary>
    /// IsHuman is true for any owner other than Computer, remote humans included.
    /// </summary>
    public bool IsHuman => !(Owner == Owner.Computer);

    public bool IsComputer => Owner == Owner.Computer;

    public bool IsActive => !IsOut;

    /// <summary>
    /// Sympathy toward each of the Count players starts at 50.
    /// </summary>
    public readonly int[] Sympathy = { 50, 50, 50, 50 };
    public readonly bool[] Cooperates = new bool[Count];
    public RobotState Robot = new RobotState();
    public readonly Album<Contract> Contracts = new Album<Contract>(40, 10, 3);
    public readonly Album<FreightContract> Freights = new Album<FreightContract>(40, 10, 3);
    public readonly TeakRand ContractRandom = new TeakRand();
    public bool[] CalledCities = new bool[0];
    public KeroseneKind KeroseneKind = KeroseneKind.Normal;
    public int Tank = 100;
    public long SharesIssued = 10000;
    public long MaxShares = 20000;
    public readonly long[] SharesOwned = new long[Count];
    public readonly long[] ShareCostBasis = new long[Count];
    /// <summary>
    /// Slot 0 holds this airline's own price, the one read and written through SharePrice.
    /// </summary>
    public readonly double[] SharePrices = { 100, 100, 100, 100, 100, 100, 100, 100, 100, 100 };
    public int Dividend = 10;
    public int TrustedDividend = 10;
    /// <summary>
    /// MechMode indexes MechanicMonthlyFee, so the starting mode 2 costs 48,000 a month.
    /// </summary>
    public int MechMode = 2;
    public readonly PlayerStatistics Statistics = new PlayerStatistics();
    public readonly MissionCounters Counters = new MissionCounters();
    public readonly long[] MoneyPast = new long[20];
    public BalanceSheet Today = new BalanceSheet();
    public BalanceSheet Yesterday = new BalanceSheet();
    public readonly List<StatementLine> Statement = new List<StatementLine>();
    public readonly Album<Plane> Planes = new Album<Plane>(0, 10, 1);
    public readonly PlayerGates Gates = new PlayerGates();
    public RentCity[] RentCities = new RentCity[0];
    public readonly OperationsCounters FlightCounters = new OperationsCounters();
    public readonly Inventory Items = new Inventory();
    public int BrochureFrom = -1;
    public readonly SabotageState Sabotage = new SabotageState();
    public int[] RoomStack = Array.Empty<int>();
    public readonly Mailbox Mail = new Mailbox();
    public RentRoute[] RentRoutes = new RentRoute[0];
    /// <summary>
    /// Maps a plane id to its crew counts and quality. MapWorkers and MapWorkerOverflow rebuild it,
    /// and Crew reads it.
    /// </summary>
    private readonly Dictionary<int, CrewInfo> _crew = new Dictionary<int, CrewInfo>();
    public int DaysWithoutStrike = 20;
    public readonly TeakRand WalkRandom = new TeakRand();
    public readonly TeakRand ExtraRandom = new TeakRand();
    public readonly Dictionary<string, object> Extensions = new Dictionary<string, object>();

    public Player(int index)
    {
        // Only Index is set here. World is assigned later through its internal setter, and until
        // then the methods fall back to their defaults.
        Index = index;
    }

    public override string ToString() => string.Format("P{0} {1}", Index, Airline);

    /// <summary>
    /// The sabotage tables are indexed by type 0 to 5, and ApplySabotageEconomics reads slots 1 to
    /// 5.
    /// </summary>
    private static readonly double[] SabotagePriceFactor = { 1, 0.95, 0.9, 0.85, 0.75, 1 };
    private static readonly long[] SabotageDamage = { 0, 0, 2000, 8000, 40000, 70000 };
    private static readonly int[] SabotageImage = { 0, 0, -2, -3, -8, 0 };
    public static readonly int[] SabotageRouteImagePercent = { 100, 99, 95, 90, 50, 100 };
    /// <summary>
    /// TankCapacity and TankPricePerUnit are indexed by tank model in BuyTank.
    /// </summary>
    public static readonly int[] TankCapacity = { 10, 30, 50, 100 };
    public static readonly int[] TankPricePerUnit = { 10000, 20000, 40000, 60000 };
    public static readonly long[] MechanicMonthlyFee = { 1200, 18000, 48000, 150000 };
    /// <summary>
    /// Entry i is charged whenever bit i of SecurityFlags is set.
    /// </summary>
    public static readonly long[] SecurityFee =
    {
        25000, 20000, 25000, 30000, 30000, 30000, 30000, 30000, 40000, 0, 50000, 50000,
    };
    /// <summary>
    /// WealthTax checks every threshold on this list, and each one exceeded adds its own tenth.
    /// </summary>
    public static readonly long[] WealthTaxThresholds =
    {
        50_000_000_000_000, 100_000_000_000_000, 200_000_000_000_000, 400_000_000_000_000,
        800_000_000_000_000, 1_200_000_000_000_000, 1_600_000_000_000_000, 1_700_000_000_000_000,
        1_800_000_000_000_000, 1_900_000_000_000_000,
    };
    /// <summary>
    /// The order sets the message offset: the threshold at index i publishes 2380 + i.
    /// </summary>
    public static readonly long[] DebtWarnings = { DebtWarn1, DebtWarn2, DebtWarn3 };
}
