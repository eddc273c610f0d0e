using OpenAT.Formats;
using OpenAT.Sim;
using OpenAT.Sim.AI;
using OpenAT.Sim.Airport;
using OpenAT.Sim.Contracts;
using OpenAT.Sim.Core;
using OpenAT.Sim.Data;
using OpenAT.Sim.Finance;
using OpenAT.Sim.Fleet;
using OpenAT.Sim.Items;
using OpenAT.Sim.Mail;
using OpenAT.Sim.Missions;
using OpenAT.Sim.Routes;
using OpenAT.Sim.Staff;
using OpenAT.Sim.Testing;
using Xunit;

namespace OpenAT.Tests.Sim;

/// <summary>The game played through the commands the rooms send and the clock's ticks, on a new
/// game from the made-up install: one human airline (seat 0) against three computer airlines.</summary>
public sealed class PlayTests
{
    // English texts: the home city is London.
    private static readonly Lazy<GameData> Data = new(() => GameData.Load(new GameInstall(Repo.Install), TextResource.Language.English));

    /// <summary>A new game in the given mission, the morning briefing left: the working day runs.</summary>
    private static HeadlessRunner Start(int mission = 0)
    {
        var run = HeadlessRunner.NewGame(Data.Value, mission, 7, [Owner.Human, Owner.Computer, Owner.Computer, Owner.Computer]);
        Do(run.World, new StartWorkingDayCommand());
        return run;
    }

    private static void Do(World w, ICommand<World> command) => Assert.Equal("ok", w.Execute(command).ToString());

    private static void Refused(World w, ICommand<World> command, string reason)
        => Assert.Equal("fail: " + reason, w.Execute(command).ToString());

    private static List<T> Record<T>(World w) where T : ISimEvent
    {
        var list = new List<T>();
        w.Events.Subscribe<T>(list.Add);
        return list;
    }

    /// <summary>Ticks the clock, starting each working day, until <paramref name="done"/> holds.</summary>
    private static void RunUntil(World w, Func<bool> done, int days = 6)
    {
        for (long i = 0; i < days * 48_000L && !done(); i++)
        {
            if (w.Clock.State == DayState.Morning && w.Clock.Frozen) w.Execute(new StartWorkingDayCommand());
            w.Tick();
        }
        Assert.True(done());
    }

    private static Plane PlaneOfType(Player p, int csvId) => p.Planes.Items.First(x => x.TypeId == Data.Value.PlaneTypeByCsvId(csvId).Id);

    /// <summary>The first offer on a board that a plane can fly from today on.</summary>
    private static int Slot<T>(T[] offers, Func<T, bool> fits) where T : class
    {
        int slot = Array.FindIndex(offers, o => fits(o));
        Assert.True(slot >= 0, "no fitting offer");
        return slot;
    }

    // S5: a plane bought at the broker and sold at the museum; an order and a freight job planned
    // onto the two start planes are flown in the day and paid at takeoff.
    [Fact]
    public void FleetIsBoughtSoldPlannedAndFlown()
    {
        var run = Start();
        World w = run.World;
        Player p = w.Local;
        PlaneType prop = w.Data.PlaneTypeByCsvId(101);
        long money = p.Money;
        Do(w, new BuyPlaneCommand(0, prop.Id));
        Plane bought = p.Planes.Items.Last();
        Assert.Equal((3, money - prop.Price, "NW 48 Prop"), (p.Planes.Count, p.Money, bought.Model));
        Do(w, new EnterMuseumCommand(0));
        int price = PlaneMarket.SalePrice(bought);
        Do(w, new SellPlaneCommand(0, bought.Id));
        Assert.Equal((2, money - prop.Price + price), (p.Planes.Count, p.Money));

        Plane big = PlaneOfType(p, 105);
        Do(w, new VisitOfferBoardCommand(0, OfferBoard.TravelAgency));
        Do(w, new VisitOfferBoardCommand(0, OfferBoard.FreightOffice));
        bool Reach(int from, int to) => w.Distance(from, to) <= big.Range * 1000;
        var order = new AcceptContractCommand(0, OfferBoard.TravelAgency,
            Slot(w.TravelAgency.Offers, c => c.Premium > 0 && c.Persons <= big.Seats && c.Date <= 1 && Reach(c.From, c.To)));
        Do(w, order);
        var freight = new AcceptFreightCommand(0, OfferBoard.FreightOffice,
            Slot(w.FreightOffice.Offers, f => f.Premium > 0 && f.Tons <= big.Seats / 10 && f.Date <= 1 && Reach(f.From, f.To)));
        Do(w, freight);
        Contract c = p.Contracts.Find(order.ContractId);
        FreightContract f = p.Freights.Find(freight.FreightId);
        // The order in the morning, the freight in the evening of its day (or the order's next day).
        Do(w, new PlaceFlightCommand(0, big.Id, FlightKinds.Order, c.Id, c.Date, 8));
        Do(w, new PlaceFlightCommand(0, big.Id, FlightKinds.Freight, f.Id, Math.Max(f.Date, c.Date), f.Date <= c.Date ? 20 : 8));
        Assert.Equal((1, 1), (c.InPlan, f.InPlan));

        var booked = Record<FlightBooked>(w);
        run.RunDay();
        run.RunDay();
        var mine = booked.Where(b => b.Player == p && b.Kind is FlightKinds.Order or FlightKinds.Freight).ToList();
        Assert.Equal(new[] { (FlightKinds.Order, (long)c.Premium), (FlightKinds.Freight, (long)f.Premium) },
            mine.Select(b => (b.Kind, b.Income)).OrderBy(x => x.Kind));
        Assert.Equal((-1, 0), (c.InPlan, f.TonsLeft));
        Assert.Contains(p.Statement, l => l.Reason == 2099 + FlightKinds.Order);
        Assert.True(p.Counters.Orders >= 1 && p.Counters.Freight == f.Tons);
    }

    // S6: an order from the last-minute counter and a freight job are taken, the order planned;
    // cancelling both bills their penalties, takes the order's flight off the plan and the jobs
    // off the player's books.
    [Fact]
    public void OrdersAreTakenAndCancelled()
    {
        World w = Start().World;
        Player p = w.Local;
        Do(w, new VisitOfferBoardCommand(0, OfferBoard.LastMinute));
        Do(w, new VisitOfferBoardCommand(0, OfferBoard.FreightOffice));
        Plane big = PlaneOfType(p, 105);
        var order = new AcceptContractCommand(0, OfferBoard.LastMinute, Slot(w.LastMinute.Offers,
            c => c.Premium > 0 && c.Persons <= big.Seats && w.Distance(c.From, c.To) <= big.Range * 1000));
        Do(w, order);
        Assert.True(w.LastMinute.IsEmpty(order.Slot));
        var freight = new AcceptFreightCommand(0, OfferBoard.FreightOffice, Slot(w.FreightOffice.Offers, f => f.Premium > 0));
        Do(w, freight);
        Contract c = p.Contracts.Find(order.ContractId);
        FreightContract f = p.Freights.Find(freight.FreightId);
        Do(w, new PlaceFlightCommand(0, big.Id, FlightKinds.Order, c.Id, c.Date, 16));
        Assert.Contains(big.Plan.Entries, e => e.Kind == FlightKinds.Order && e.ObjectId == c.Id);

        long money = p.Money;
        Do(w, new CancelContractCommand(0, c.Id));
        Do(w, new CancelContractCommand(0, f.Id, freight: true));
        Assert.Equal(money - c.Penalty - f.Penalty, p.Money);
        Assert.DoesNotContain(big.Plan.Entries, e => e.Kind == FlightKinds.Order && e.ObjectId == c.Id);
        Assert.Null(p.Contracts.Find(c.Id));
        Assert.Null(p.Freights.Find(f.Id));
        Assert.Equal(2, p.Statement.Count(l => l.Reason == Accounting.ContractPenalty && l.Amount < 0));
        // Gone is gone: a second cancel finds nothing, and a freight id is no passenger order.
        Refused(w, new CancelContractCommand(0, c.Id), "no-contract");
        // An order whose last date is more than two days gone is still taken off the books.
        Contract old = p.Contracts.Items.First();
        old.LastDate = w.Clock.Date - 3;
        ContractUsage.DailyUpdate(w, p);
        Assert.Null(p.Contracts.Find(old.Id));
    }

    // Money: spending may take the account down to -1,000,000 and no further; the broker, the
    // museum and the shares all keep to that line, and a refused purchase changes nothing.
    [Fact]
    public void PurchasesStopAtTheDebtLimit()
    {
        World w = Start().World;
        Player p = w.Local;
        PlaneType prop = w.Data.PlaneTypeByCsvId(101);
        p.Money = prop.Price - 1_000_001;
        Refused(w, new BuyPlaneCommand(0, prop.Id), "too-expensive");
        Assert.Equal((2, prop.Price - 1_000_001L), (p.Planes.Count, p.Money));
        p.Money = prop.Price - 1_000_000;
        Do(w, new BuyPlaneCommand(0, prop.Id));
        Assert.Equal(-1_000_000, p.Money);
        Refused(w, new BuyPlaneCommand(0, prop.Id, 4), "bad-quantity");   // the dialog sells 1, 2, 3, 5 or 10
        Refused(w, new BuySharesCommand(0, 1, 1000), "debt-limit");
        Refused(w, new BuyTankCommand(0, 0, 1), "debt-limit");
        Do(w, new EnterMuseumCommand(0));
        int used = Array.FindIndex(w.UsedPlanes, u => u != null);
        Refused(w, new BuyUsedPlaneCommand(0, used), "too-expensive");
        // a plane type that the broker does not list yet
        Refused(w, new BuyPlaneCommand(0, w.Data.PlaneTypeByCsvId(120).Id), "not-available");
    }

    // Planning: a plane cannot take a leg beyond its range or a route it has not rented; a flight
    // dropped on an hour another flight holds picks that one up; the plan covers one week.
    [Fact]
    public void FlightsKeepToRangeLicenceAndWeek()
    {
        World w = Start().World;
        Player p = w.Local;
        Plane small = PlaneOfType(p, 100), big = PlaneOfType(p, 105);
        int home = w.HomeCity, ny = w.Data.CityByName("New York").Id, berlin = w.Data.CityByName("Berlin").Id;
        int far = w.RouteIndex(home, ny), near = w.RouteIndex(home, berlin);
        Refused(w, new PlaceFlightCommand(0, small.Id, FlightKinds.Route, w.RouteTable[near].Id, 0, 14), "route-not-rented");
        Do(w, new RentRouteCommand(0, far));
        Refused(w, new PlaceFlightCommand(0, small.Id, FlightKinds.Route, w.RouteTable[far].Id, 0, 14), "too-far");
        Do(w, new PlaceFlightCommand(0, big.Id, FlightKinds.Route, w.RouteTable[far].Id, 1, 10));
        // The plan's next flight and next start point at the flight just placed.
        Assert.Equal((ny, ny), (big.Plan.Entries[big.Plan.NextFlight].To, big.Plan.Entries[big.Plan.NextStart].To));
        Refused(w, new PlaceFlightCommand(0, big.Id, FlightKinds.Route, w.RouteTable[far].Id, 7, 10), "outside-week");
        Refused(w, new PlaceFlightCommand(0, big.Id, FlightKinds.Order, 12345, 1, 10), "no-object");

        Do(w, new RentRouteCommand(0, near));
        var drop = new PlaceFlightCommand(0, big.Id, FlightKinds.Route, w.RouteTable[near].Id, 1, 10) { ClickDate = 1, ClickHour = 12 };
        Do(w, drop);
        Assert.Equal((FlightKinds.Route, w.RouteTable[far].Id), (drop.PickedUpKind, drop.PickedUpId));
        Assert.DoesNotContain(big.Plan.Entries, e => e.Kind == FlightKinds.Route && e.To == ny);
    }

    // Orders: a leg outside the order's dates and a plane too small for the party earn nothing;
    // the first is held back hour by hour, and the order is fined when its last day has gone.
    [Fact]
    public void OrdersOffTheirDatesOrTooBigEarnNothing()
    {
        var run = Start();
        World w = run.World;
        Player p = w.Local;
        Plane small = PlaneOfType(p, 100);
        Do(w, new VisitOfferBoardCommand(0, OfferBoard.TravelAgency));
        bool Near(Contract c) => w.Distance(c.From, c.To) <= small.Range * 1000;
        var late = new AcceptContractCommand(0, OfferBoard.TravelAgency,
            Slot(w.TravelAgency.Offers, c => c.Premium > 0 && c.LastDate <= 3 && c.Persons <= small.Seats && Near(c)));
        Do(w, late);
        var large = new AcceptContractCommand(0, OfferBoard.TravelAgency,
            Slot(w.TravelAgency.Offers, c => c.Premium > 0 && c.Persons > small.Seats && Near(c)));
        Do(w, large);
        Contract off = p.Contracts.Find(late.ContractId), big = p.Contracts.Find(large.ContractId);
        Do(w, new PlaceFlightCommand(0, small.Id, FlightKinds.Order, off.Id, off.LastDate + 1, 8));
        Do(w, new PlaceFlightCommand(0, small.Id, FlightKinds.Order, big.Id, Math.Max(big.Date, 0), 20));
        Assert.Equal((0, 0), (off.Okay, big.Okay));
        Assert.Contains(small.Plan.Entries, e => e.ObjectId == big.Id && e.Okay == 3);

        var booked = Record<FlightBooked>(w);
        var delayed = Record<FlightDelayed>(w);
        var expired = Record<ContractExpired>(w);
        for (int d = 0; d < off.LastDate + 2; d++) run.RunDay();
        Assert.All(booked.Where(b => b.Player == p && b.Kind == FlightKinds.Order), b => Assert.Equal(0, b.Income));
        Assert.Contains(booked, b => b.Player == p && b.Entry.ObjectId == big.Id);
        Assert.Contains(delayed, e => e.Player == p && e.ReasonTextId == 2352);
        Assert.Contains(expired, e => e.Contract == off && e.Penalty == off.Penalty);
    }

    // S7: a route from home is rented both ways, advertised and flown for tickets; in use it
    // cannot be dropped, with its plan cleared it can. A bid on the auction board's branch wins the
    // city at the next day change: three times the price is paid and a letter tells of it.
    [Fact]
    public void RoutesAreRentedAdvertisedFlownAndDropped()
    {
        var run = Start();
        World w = run.World;
        Player p = w.Local;
        Plane small = PlaneOfType(p, 100);
        int ri = w.RouteIndex(w.HomeCity, w.Data.CityByName("Berlin").Id), back = w.ReverseRouteIndex(ri);
        Route route = w.RouteTable[ri];
        Do(w, new RentRouteCommand(0, ri));
        Assert.True(p.RentRoutes[ri].Licensed && p.RentRoutes[back].Licensed);
        Refused(w, new RentRouteCommand(0, ri), "already-rented");

        long money = p.Money;
        Do(w, new AdCampaignCommand(0, AdType.Route, 4, route.Id));
        Assert.Equal((money - Advertising.PriceOf(AdType.Route, 4), 4, 4),
            (p.Money, w.OperationsBridge.GetRouteImage(w, p, route.Id), p.RentRoutes[back].Image));
        Refused(w, new AdCampaignCommand(0, AdType.Route, 4, w.RouteTable[w.RouteIndex(w.HomeCity, w.Data.CityByName("Paris").Id)].Id), "route-not-rented");

        Do(w, new PlaceFlightCommand(0, small.Id, FlightKinds.Route, route.Id, 0, 13));
        Refused(w, new DropRouteCommand(0, back), "in-use");
        int city = w.Auctions.Cities[0].ObjectId, asked = w.Auctions.Cities[0].Price;
        Do(w, new BidCommand(0, AuctionKind.City, 0));
        int rent = w.Auctions.Cities[0].Price;
        Assert.Equal(asked + asked / 10, rent);
        Refused(w, new BidCommand(0, AuctionKind.City, 0), "leading");

        var booked = Record<FlightBooked>(w);
        run.RunDay();
        FlightBooked flight = booked.Single(b => b.Player == p && b.Kind == FlightKinds.Route);
        Assert.Equal((long)p.RentRoutes[ri].TicketPrice * flight.Passengers, flight.Income);
        Assert.True(flight.Passengers > 0 && p.RentRoutes[ri].Load > 0);
        Assert.Equal(rent * 3, -p.Statement.Single(l => l.Reason == 2040).Amount);
        Assert.True(p.RentCities[city].Rank > 0);
        Assert.Contains(p.Mail.Letters, l => l.Group == "Misc" && l.TextId == 2600);

        Do(w, new ClearPlanCommand(0, small.Id));
        Do(w, new DropRouteCommand(0, ri));
        Assert.False(p.RentRoutes[ri].Licensed || p.RentRoutes[back].Licensed);
    }

    // S8: a loan taken and partly repaid, a rival's shares bought and partly sold, a bigger tank
    // filled with cheap kerosene that the next flight draws from; the statement lists each booking
    // and the statistics screen shows the day's money and the fuel bill.
    [Fact]
    public void LoansSharesKeroseneAndTheBooks()
    {
        var run = Start();
        World w = run.World;
        Player p = w.Local, rival = w.Players[1];
        long money = p.Money;
        Do(w, new TakeLoanCommand(0, 500_000));
        Refused(w, new TakeLoanCommand(0, p.CreditLimit() + 1), "over-limit");
        Do(w, new RepayLoanCommand(0, 200_000));
        Assert.Equal((money + 300_000, 300_000L), (p.Money, p.Credit));

        double price = rival.SharePrice;
        Do(w, new BuySharesCommand(0, 1, 2000));
        Assert.True(rival.SharePrice > price);
        Do(w, new SellSharesCommand(0, 1, 500));
        Refused(w, new SellSharesCommand(0, 1, 2000), "bad-amount");
        Assert.Equal(1500, p.SharesOwned[1]);
        // A rival's issue at a price with cents compensates our holding, never charges it.
        rival.SharePrice = 100.9;
        long held = p.Money;
        Do(w, new IssueSharesCommand(1, 10, 1));
        Assert.True(p.Money >= held);

        int tank = p.Tank;
        Do(w, new BuyTankCommand(0, 1, 1));
        Assert.True(p.Tank > tank);
        Do(w, new BuyKeroseneCommand(0, KeroseneKind.Cheap, p.Tank));
        Refused(w, new BuyKeroseneCommand(0, KeroseneKind.Cheap, 1), "bad-amount");
        Assert.Equal((p.Tank, w.Kerosene / 2.0), (p.TankContents, p.TankPrice));
        Do(w, new SetTankOpenCommand(0, true));
        int ri = w.RouteIndex(w.HomeCity, w.Data.CityByName("Berlin").Id);
        Do(w, new RentRouteCommand(0, ri));
        Do(w, new PlaceFlightCommand(0, PlaneOfType(p, 100).Id, FlightKinds.Route, w.RouteTable[ri].Id, 0, 13));

        var booked = Record<FlightBooked>(w);
        run.RunDay();
        FlightBooked flight = booked.Single(b => b.Player == p);
        Assert.Equal(p.Tank - flight.TankUnitsUsed, p.TankContents);
        Assert.True(flight.TankUnitsUsed > 0);
        Assert.Subset(p.Statement.Select(l => l.Reason).ToHashSet(), new HashSet<int> { 2003, 2004, 3150, 3151, 2090, 2091, 2100 });
        StatRow[] rows = StatisticsScreen.Groups[1];
        Assert.Equal(p.Money, StatisticsScreen.Sample(p, rows, Array.FindIndex(rows, r => r.Stat == 0), 0, false));
        rows = StatisticsScreen.Groups[0];
        Assert.Equal(-(flight.FuelCost + flight.FoodCost + flight.TankCost), StatisticsScreen.Sample(p, rows, Array.FindIndex(rows, r => r.Stat == 35), 1, false));
    }

    // S9: an applicant hired, his pay cut, fired back onto the job market; pay cuts for everyone
    // sour the staff until they strike, and a threat ends the strike a few minutes later.
    [Fact]
    public void StaffIsHiredPaidFiredAndStrikes()
    {
        World w = Start().World;
        Player p = w.Local;
        List<Worker> pool = w.Workers.Workers;
        int applicant = pool.FindIndex(x => x.Employer == WorkerType.Jobless && x.Type == WorkerType.Attendant);
        int staff = p.EmployeeCount;
        Do(w, new HireWorkerCommand(0, applicant));
        Assert.Equal((staff + 1, 0), (p.EmployeeCount, pool[applicant].Employer));
        int salary = pool[applicant].Salary;
        Do(w, new ChangeSalaryCommand(0, applicant, false));
        Assert.Equal(salary - salary / 100 * 10, pool[applicant].Salary);
        Do(w, new FireWorkerCommand(0, applicant));
        Assert.Equal((staff, WorkerType.Jobless), (p.EmployeeCount, pool[applicant].Employer));
        Refused(w, new FireWorkerCommand(0, applicant), "not-employee");
        Refused(w, new HireWorkerCommand(0, pool.FindIndex(x => x.Employer == 0)), "not-applicant");
        Refused(w, new EndStrikeCommand(0, StrikeEndOption.Threaten), "no-strike");

        var started = Record<StrikeStarted>(w);
        var ended = Record<StrikeEnded>(w);
        Do(w, new ChangeAllSalariesCommand(0, false));
        RunUntil(w, () => started.Count > 0);
        Assert.True(p.StrikeHours > 0 && w.Rules.Get<IStrikeStatus>().IsStriking(w, p));
        Do(w, new EndStrikeCommand(0, StrikeEndOption.Threaten));
        RunUntil(w, () => ended.Count > 0, 1);
        Assert.Equal((0, 1), (p.StrikeHours, ended[0].EndType));
    }

    // S10: a machine gun from the duty-free shop, handed over at Arab Air, wins the saboteur's
    // trust; a plane prank on a rival's plane goes off in flight, an illness prank the next
    // morning. With the office secured, a rival's illness prank on us is turned away.
    [Fact]
    public void ItemsPranksAndSecurity()
    {
        var run = Start();
        World w = run.World;
        Player p = w.Local, rival = w.Players[1];
        Refused(w, new BuyDutyFreeCommand(0, ItemId.MachineGun), "not-offered");      // not on the first day
        run.RunDay();
        Do(w, new StartWorkingDayCommand());
        long money = p.Money;
        Do(w, new BuyDutyFreeCommand(0, ItemId.MachineGun));
        Assert.True(p.HasItem(ItemId.MachineGun));
        Refused(w, new OrderPrankCommand(0, 1, PrankFamily.Plane, 1, rival.Planes.Items.First().Id), "sabo-1021");
        var use = new UseItemCommand(0, p.Items.IndexOf(ItemId.MachineGun), new ItemUseContext { Room = ItemRooms.ArabAir });
        Do(w, use);
        Assert.Equal((ItemUseOutcome.Applied, 1, false), (use.Result.Outcome, p.Sabotage.Trust, p.HasItem(ItemId.MachineGun)));

        var pranks = Record<PrankExecuted>(w);
        Plane target = rival.Planes.Items.First();
        Do(w, new OrderPrankCommand(0, 1, PrankFamily.Plane, 1, target.Id));
        Refused(w, new OrderPrankCommand(0, 1, PrankFamily.Person, 1), "sabo-1100");   // one order at a time
        Assert.Equal(money - w.Items.Catalog.MachineGunPrice - SabotageTables.Price(PrankFamily.Plane, 1), p.Money);
        RunUntil(w, () => pranks.Count > 0, 3);
        Assert.Equal((p, rival, target.Name), (pranks[0].Saboteur, pranks[0].Victim, pranks[0].PlaneName));

        Do(w, new OrderPrankCommand(0, 1, PrankFamily.Person, 1));
        RunUntil(w, () => pranks.Count > 1, 2);
        Assert.Equal((PrankFamily.Person, rival), (pranks[1].Act.Family, pranks[1].Victim));
        Assert.True(rival.Sick);

        Do(w, new ToggleSecurityCommand(0, 0));
        Assert.True(SecurityBits.Has(p.SecurityFlags, 0));
        Assert.False(SabotageEngine.RobotOrder(w, rival, 0, PrankFamily.Person, 1));
        Assert.Equal(1, rival.Sabotage.Annoyances);
    }

    // S17: the welcome letter waits at the start; the informer reports a rival's share issue at
    // once; over the next days letters arrive (the fines of the start orders left unflown, personal
    // letters), the three papers fill and advisers speak. A letter read can be thrown away.
    [Fact]
    public void LettersPapersAdvisersAndRivalsNews()
    {
        World w = Start(Mission.FreeGame).World;
        Player p = w.Local;
        Assert.Equal(1500, p.Mail.Letters.Single().TextId);
        // The first papers start each paper's story chain at its first row, once.
        Assert.Equal(new[] { 1, 1, 1 }, w.Newspapers.CurrentChain);
        int Informer() => w.Workers.Workers.FindIndex(x => x.Employer == WorkerType.Jobless && x.Type == (int)AdvisorType.Informer);
        RunUntil(w, () => Informer() >= 0 && w.Clock.State == DayState.Playing, 9);   // he applies on day 6
        Do(w, new HireWorkerCommand(0, Informer()));
        var advice = Record<AdvisorMessage>(w);
        var flavour = Record<FlavourLetter>(w);
        var papers = Record<NewspapersUpdated>(w);
        Do(w, new IssueSharesCommand(1, 10, 5));
        Assert.Contains(advice, a => a.Player == p && a.Advisor == (int)AdvisorType.Informer && a.TextId == 9004);
        Do(w, new BuySharesCommand(1, 0, 1000));
        Assert.Contains(advice, a => a.Player == p && a.TextId == 9005 && (long)a.Args[2] == 1000);

        RunUntil(w, () => flavour.Count > 0, 10);
        Assert.Contains(p.Mail.Letters, l => l.Group == "Lett" && l.TextId == 1000);   // fine for an order left unflown
        Assert.Contains(p.Mail.Letters, l => l.TextId == flavour[0].TextBase && l.SenderTextId == flavour[0].TextBase + 2);
        Assert.NotEmpty(papers);
        for (int paper = 0; paper < Newspapers.Papers; paper++) Assert.False(w.Newspapers.Get(paper, 0).IsEmpty);

        int letters = p.Mail.Count;
        Do(w, new DeleteLetterCommand(0, 0));
        Assert.Equal(letters - 1, p.Mail.Count);
        Refused(w, new DeleteLetterCommand(0, letters), "no-letter");
    }

    // S12: each morning every airline is rated against the mission's target and reviewed; the
    // tutorial mission ends on the morning after the tenth order is flown, won by the human. In the
    // debt mission, the whole loan paid back at once leaves the account below -5,000,000: the next
    // review puts the airline out and ends the game.
    [Fact]
    public void MissionsAreCheckedWonAndLost()
    {
        var run = Start(Mission.Tutorial);
        World w = run.World;
        Player p = w.Local;
        var reports = Record<MissionReport>(w);
        var reviews = Record<AirlineReviewed>(w);
        var won = Record<MissionWon>(w);
        var over = Record<GameOver>(w);
        p.Counters.Orders = MissionTargets.TutorialOrders - 1;              // nine orders flown so far
        Plane big = PlaneOfType(p, 105);
        Do(w, new VisitOfferBoardCommand(0, OfferBoard.TravelAgency));
        var order = new AcceptContractCommand(0, OfferBoard.TravelAgency, Slot(w.TravelAgency.Offers,
            c => c.Premium > 0 && c.Persons <= big.Seats && c.Date <= 1 && c.LastDate >= 1 && w.Distance(c.From, c.To) <= big.Range * 1000));
        Do(w, order);
        Do(w, new PlaceFlightCommand(0, big.Id, FlightKinds.Order, order.ContractId, 1, 10));

        run.RunDay();
        Assert.Equal((9L, false), (reports.Single().Ratings[0], reports.Single().Ended));
        Assert.Equal(4, reviews.Count);
        Assert.Equal((100, 2), (reviews[0].AverageCondition, reviews[0].Planes));
        run.RunDay();
        Assert.Equal((10L, true), (reports[1].Ratings[0], reports[1].Ended));
        Assert.Equal(p, won.Single().Player);
        Assert.True(w.GameEnded);
        Assert.Empty(over);
        Assert.Equal(4, reviews.Count);                                     // no reviews once it is over

        run = Start(Mission.AddOnFirst);
        w = run.World;
        p = w.Local;
        over = Record<GameOver>(w);
        Assert.Equal(10_000_000, p.Credit);
        // Less debt rates better here: a rival owing less than we do is ahead and gets no bonus.
        Player rival = w.Players[1];
        (rival.Credit, rival.Bonus) = (6_000_000, 0);
        new AiBonusSystem().OnPlayerNewDay(w, rival);
        Assert.Equal(0, rival.Bonus);
        Refused(w, new RepayLoanCommand(0, p.Credit), "bad-amount");           // only from cash down to the debt limit,
        Do(w, new SetOptionCommand(nameof(GameOptions.FixLoanRepayCash), false));   // unless the original rule is chosen
        Do(w, new RepayLoanCommand(0, p.Credit));
        run.RunDay();
        Assert.Equal((0, OutReason.Bankrupt), (run.Outs.Single().Player, run.Outs.Single().Reason));
        Assert.Equal((p, OutReason.Bankrupt), (over.Single().Player, over.Single().Reason));
        Assert.True(p.IsOut && w.GameEnded);
        Refused(w, new BuyPlaneCommand(0, w.Data.PlaneTypeByCsvId(101).Id), "player-out");
    }

    // S16: a scenario file starts the game where it says: a day in, at the given time, with its
    // home, money, items, security, advisers, planes, routes and orders; what it cannot do it
    // lists as warnings and goes on.
    [Fact]
    public void ScenarioSetsUpTheGame()
    {
        var scenario = Scenario.Parse("""
            {"mission": -1, "homeCity": "Berlin", "advanceDays": 1, "money": 3000000, "time": "10:30",
             "items": ["machinegun", "Beer", "crown"], "security": ["office", "gate"], "advisors": {"informer": 90},
             "planes": [{"type": "NW 48 Prop", "count": 2}, {"type": "Zeppelin"}], "routes": 2, "orders": 2, "freight": 1,
             "planFlights": true, "room": "bank"}
            """);
        Assert.Equal(GameClock.At(10, 30), scenario.TimeOfDay);
        World w = World.NewGame(Data.Value, scenario.Settings(Data.Value));
        scenario.Apply(w);
        Player p = w.Local;
        PlaneType prop = w.Data.PlaneTypeByCsvId(101);
        Assert.Equal(("Berlin", 1, 10, 30, DayState.Playing), (w.City(w.HomeCity).Name, w.Clock.Date, w.Clock.Hour, w.Clock.Minute, w.Clock.State));
        Assert.True(p.HasItem(ItemId.MachineGun) && p.HasItem(ItemId.Beer));
        Assert.True(SecurityBits.Has(p.SecurityFlags, 0) && SecurityBits.Has(p.SecurityFlags, 8));
        Assert.Equal(90, w.Workers.Workers.Single(x => x.Employer == 0 && x.Type == (int)AdvisorType.Informer).Talent);
        Assert.Equal(2, p.Planes.Items.Count(x => x.TypeId == prop.Id));
        Assert.Equal(4, p.RentRoutes.Count(r => r.Licensed));                // two routes, both ways
        Assert.Equal(2, p.Contracts.Items.Count(c => p.Planes.Items.Any(x => x.Plan.Entries.Any(e => e.Kind == FlightKinds.Order && e.ObjectId == c.Id))));
        Assert.Single(p.Freights.Items);
        Assert.Equal(("bank", 3_000_000 - 2 * prop.Price), (scenario.Room, p.Money));
        // The two orders the game starts with ended yesterday and can no longer be planned.
        Assert.Equal(new[] { "unknown item crown", "unknown plane type Zeppelin", "could not plan an order", "could not plan an order" },
            scenario.Warnings);
    }
}
