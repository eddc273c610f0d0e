using OpenAT.Formats;
using OpenAT.Sim;
using OpenAT.Sim.AI;
using OpenAT.Sim.Core;
using OpenAT.Sim.Data;
using OpenAT.Sim.Fleet;
using OpenAT.Sim.Missions;
using OpenAT.Sim.Systems;
using Xunit;

namespace OpenAT.Tests.Sim;

public sealed class RobotTests
{
    private static readonly Lazy<GameData> Data = new(() => GameData.Load(new GameInstall(Repo.Install)));

    // S3: one whole day through the SimDriver: a frozen morning, the working day at speed 3 (warp
    // 150), evening and night at 600 ticks a step, a stop at 8:00 and the next frozen morning.
    [Fact]
    public void SimDriverRunsAWholeDay()
    {
        var w = HeadlessRunner.NewGame(Data.Value, 1, 7).World;
        var d = new SimDriver(w);
        var seen = new List<string>();
        w.Events.Subscribe<EveningStarted>(e => seen.Add("evening " + e.Date));
        w.Events.Subscribe<MorningStarted>(e => seen.Add("morning " + e.Date));

        Assert.Equal(8, d.Advance(50));
        Assert.Equal((DayState.Morning, true, 540000), (w.Clock.State, w.Clock.Frozen, w.Clock.Time));
        Assert.True(w.Execute(new StartWorkingDayCommand()).Ok);
        Assert.Equal(0, d.Advance(30));                 // less than one 50 ms step
        Assert.Equal(8, d.Advance(20));
        d.Warp = true;
        Assert.Equal(150, d.Advance(50));
        d.Warp = false;
        Assert.Equal(540000 + 158 * 30, w.Clock.Time);
        Assert.Equal(16, d.Advance(100));               // two 50 ms steps at once run both
        while (w.Clock.State == DayState.Playing) d.Advance(50);
        Assert.Equal(DayState.Night, w.Clock.State);
        Assert.Equal(600, d.Advance(50));
        var stops = new List<int>();
        while (w.Clock.State != DayState.Morning)
            if (d.Advance(50) < 600) stops.Add(w.Clock.Time);
        Assert.Equal(new[] { GameClock.At(8), GameClock.At(9), GameClock.At(9) }, stops);
        Assert.Equal((1, true), (w.Clock.Date, w.Clock.Frozen));
        Assert.Equal(new[] { "evening 0", "morning 1" }, seen);
    }

    // S4: four computer airlines play 30 days alone: they take orders, fly, buy planes, earn and
    // spend, the table shows every morning, and the passenger mission ends with its winners.
    [Fact]
    public void FourRobotsPlayThirtyDays()
    {
        var run = HeadlessRunner.NewGame(Data.Value, 1, 1234);
        var start = run.Snapshot();
        run.RunDays(30);

        Assert.Equal(30, run.Days.Count);
        Assert.Equal(30, run.World.Clock.Date);
        for (int i = 0; i < 4; i++)
        {
            Assert.True(run.Days.Sum(day => day[i].Flights) > 30);
            Assert.True(run.Days.Sum(day => day[i].Actions) > 300);
            Assert.Contains(run.Days, day => day[i].Contracts > 0);
            Assert.True(run.Days[^1][i].Planes > start[i].Planes);
            Assert.NotEqual(start[i].Money, run.Days[^1][i].Money);
        }
        string[] lines = run.Table().TrimEnd().Split('\n');
        Assert.Equal(1 + 30 * 4, lines.Length);
        Assert.StartsWith(" 29 | 3 |", lines[^1]);
        Assert.NotEmpty(run.Winners);
        Assert.True(run.World.GameEnded);
        Assert.All(run.Winners, x => Assert.True(run.World.Players[x.Player].Counters.Passengers >= MissionTargets.Passengers));
    }

    // A full plan takes no more flights: nothing is overwritten to make room.
    [Fact]
    public void FlightAppendedToAFullPlanIsRefused()
    {
        var w = HeadlessRunner.NewGame(Data.Value, 1, 7).World;
        var p = w.Players[1];
        var plane = p.Planes.Items.First();
        var route = w.RouteTable[0];
        p.RentRoutes[0].Rank = 1;
        Assert.True(RobotShortcuts.AppendFlight(w, p, plane, 1, route.Id, 0, 11, 50, false));
        for (int i = 0; i < FlightPlan.Size; i++)
            if (plane.Plan.Entries[i].IsEmpty) plane.Plan.Entries[i] = plane.Plan.Entries[0] with { StartDate = 1 + i / 12 };
        var before = (FlightEntry[])plane.Plan.Entries.Clone();

        Assert.False(RobotShortcuts.AppendFlight(w, p, plane, 1, route.Id, 0, 11, 50, false));
        Assert.Equal(before, plane.Plan.Entries);
    }

    // A robot at the travel agency weighs an order from where its plane stands by the price of
    // that order's flight: at half that price it is left, at twice it is taken.
    [Fact]
    public void ARobotWeighsALocalOrderByItsFlightsPrice()
    {
        var w = HeadlessRunner.NewGame(Data.Value, 1, 7).World;
        var p = w.Players[1];
        RobotExecutor.FreePoint(w, p, p.Planes.Items.First(), out int city, out _);
        var board = w.TravelAgency;
        board.RefillTicks = 0;
        var offer = board.Offers.First(o => o.From == city);
        foreach (var o in board.Offers) o.Premium = 0;
        int price = w.ContractBasePrice(offer.From, offer.To, 100);
        int held = p.Contracts.Count;
        void Visit(int premium)
        {
            offer.Premium = premium;
            p.Robot.Current = RobotAction.TravelAgency;
            p.Robot.LastExecTime = -1;
            RobotExecutor.Execute(w, p);
        }

        Visit(price / 2);
        Assert.Equal(price / 2, offer.Premium);          // left on the board
        Visit(price * 2);
        Assert.Equal(0, offer.Premium);                  // taken
        Assert.Equal(held + 1, p.Contracts.Count);
    }
}
