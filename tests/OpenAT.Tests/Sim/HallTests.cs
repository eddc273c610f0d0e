using OpenAT.Formats;
using OpenAT.Sim;
using OpenAT.Sim.Core;
using OpenAT.Sim.Data;
using OpenAT.Sim.Fleet;
using OpenAT.Sim.Hall;
using OpenAT.Sim.Missions;
using OpenAT.Sim.Routes;
using Xunit;

namespace OpenAT.Tests.Sim;

// Registering the hall module changes the world factories for the whole process, so these run
// on their own.
[CollectionDefinition("Hall", DisableParallelization = true)]
public sealed class HallCollection { }

[Collection("Hall")]
public sealed class HallTests
{
    private static readonly Lazy<GameData> Data = new(() =>
    {
        var install = Install();
        var data = GameData.Load(install);
        HallContent.Attach(data, HallData.Load(install));
        return data;
    });

    private static GameInstall Install() => new GameInstall(Repo.Install);

    /// <summary>A new game the way the program starts one: hall module registered, the hall
    /// data on the game data, then World.NewGame and its setup steps.</summary>
    private static World NewGame(int local, params Owner[] owners)
    {
        HallModule.Register();
        return World.NewGame(Data.Value, new NewGameSettings
        {
            Difficulty = 1, LocalPlayer = local, Owners = owners,
            PlayerNames = new[] { "Ada", "Bo", "Cy", "Di" }, AirlineNames = new[] { "Alpha Air", "Bravo", "Cargo", "Delta" },
        });
    }

    private static World Humans() => NewGame(0, Owner.Human, Owner.Human, Owner.Human, Owner.Human);

    private static void TickUntil(World w, Func<bool> done, int max = 20_000)
    {
        for (int i = 0; i < max && !done(); i++) w.Tick();
        Assert.True(done());
    }

    private static Pt Centre(AreaMarker a) => new((a.P1.X + a.P2.X) / 2, (a.P1.Y + a.P2.Y) / 2);

    // S2: a new game takes its seats from the settings, builds the hall, waits in the morning
    // with the figures at the entrance; the working day puts every figure at the boss's door and
    // the human walks to the office.
    [Fact]
    public void NewGameStartsTheDayInTheHall()
    {
        var w = NewGame(1, Owner.Computer, Owner.Human, Owner.Computer, Owner.Computer);
        Assert.Equal(new[] { Owner.Computer, Owner.Human, Owner.Computer, Owner.Computer }, w.Players.Select(p => p.Owner));
        Assert.Equal(("Bo", "Bravo"), (w.Local.Name, w.Local.Airline));
        HallState h = w.Hall;
        Assert.NotNull(h);
        Assert.True(w.Clock.Frozen && w.Clock.State == DayState.Morning);
        Pt entrance = h.RandomRune(RuneId.ToShop, RoomIds.AirportExit, null)!.Value;
        Assert.Equal(HallState.TileOfPosition(entrance), HallState.TileOfPosition(h.PlayerPerson(1).Position));
        var rooms = new List<RoomRequested>();
        w.Events.Subscribe<RoomRequested>(rooms.Add);

        Assert.True(w.Execute(new StartWorkingDayCommand()).Ok);
        Assert.Equal(DayState.Playing, w.Clock.State);
        Pt boss = h.RandomRune(RuneId.ToShop, RoomIds.Aufsicht, null)!.Value;
        for (int i = 0; i < 4; i++)
            Assert.InRange(Math.Abs(h.PlayerPerson(i).Position.X - boss.X), 0, 2 * Plate.TileW);
        Assert.True(h.Players[1].WalkActive);
        TickUntil(w, () => rooms.Any(r => r.Player == 1));
        Assert.Equal(20, rooms.First(r => r.Player == 1).Room);
        Assert.Equal(20, h.Players[1].Room);
        Assert.DoesNotContain(h.PlayerPerson(1), h.Persons);
    }

    // S11: out of the office, down the stairs into the bank and back; the crowd comes and goes;
    // a flight's passengers check in, wait, and board the plane at its gate.
    [Fact]
    public void HallWalksTheCrowdAndThePlanes()
    {
        var w = Humans();
        HallState h = w.Hall;
        Player me = w.Local;
        Plane plane = me.Planes.Items.First();
        Route route = w.RouteTable.Where(r => r.From == w.HomeCity).OrderBy(r => w.Distance(r.From, r.To)).First();
        Assert.True(w.Execute(new RentRouteCommand(0, w.RouteIndexOf(route.Id))).Ok);
        Assert.True(w.Execute(new PlaceFlightCommand(0, plane.Id, 1, route.Id, 0, 11)).Ok);
        int gate = plane.Plan.Entries.First(e => e.Kind == 1).Gate;
        Assert.True(gate >= 0);
        w.Execute(new StartWorkingDayCommand());
        TickUntil(w, () => h.Players[0].Room == 10);

        var rooms = new List<RoomRequested>();
        w.Events.Subscribe<RoomRequested>(rooms.Add);
        Assert.True(w.Execute(new ReturnToHallCommand(0)).Ok);
        Assert.Contains(h.PlayerPerson(0), h.Persons);
        Assert.True(w.Execute(new WalkToRoomCommand(0, RoomIds.Bank)).Ok);
        bool stairs = false;
        TickUntil(w, () => { stairs |= RoomIds.IsStairs(h.PlayerPerson(0).StatePar); return rooms.Count > 0; });
        Assert.True(stairs);
        Assert.Equal((0, RoomIds.Bank), (rooms[0].Player, rooms[0].Room));
        Assert.Equal(1, h.RoomBusy[RoomIds.Bank]);
        w.Execute(new ReturnToHallCommand(0));
        Assert.Equal((0, RoomIds.Bank, 0), (h.Players[0].Room, h.Players[0].ExRoom, h.RoomBusy[RoomIds.Bank]));

        var seen = new HashSet<Person>();
        int waiting = 0;
        bool atGate = false;
        TickUntil(w, () =>
        {
            foreach (Person p in h.Persons) seen.Add(p);
            waiting = Math.Max(waiting, h.Persons.Count(p => p.FlightAirline == 0 && p.State == PState.Waiting));
            atGate |= h.PlaneAtGate(0, plane.Id) && h.Planes.Any(p => p.Gate == gate);
            return w.Clock.Hour == 12;
        });
        Assert.True(waiting > 0 && atGate);
        Assert.DoesNotContain(h.Persons, p => p.FlightAirline == 0);
        Assert.True(seen.Count(p => !h.Persons.Contains(p)) > 10 && h.Persons.Count > 10);
        Assert.True(h.AnyPersonsInAirport);
    }

    // Rule: a shut room can't be walked to; clicked on, the figure goes to its door and is told
    // it is closed (the museum opens at eleven).
    [Fact]
    public void ClosedRoomTurnsThePlayerBack()
    {
        var w = Humans();
        HallState h = w.Hall;
        w.Execute(new StartWorkingDayCommand());
        Assert.Equal("hall.closed", w.Execute(new WalkToRoomCommand(0, RoomIds.Museum)).Reason);
        var said = new List<HallRequest>();
        w.Events.Subscribe<HallRequest>(said.Add);
        Assert.True(w.Execute(new WalkToClickCommand(0, Centre(h.Layout.Areas.First(a => a.Par == RoomIds.Museum)))).Ok);
        TickUntil(w, () => said.Count > 0);
        Assert.Equal((HallRequest.Closed, RoomIds.Museum, 3), (said[0].Kind, said[0].Room, said[0].Arg));
        Assert.True(h.Players[0].InHall);
    }

    // Rule: a room another player is in turns the player back, who may wait for it.
    [Fact]
    public void BusyRoomTurnsThePlayerBack()
    {
        var w = Humans();
        HallState h = w.Hall;
        w.Execute(new StartWorkingDayCommand());
        var said = new List<HallRequest>();
        w.Events.Subscribe<HallRequest>(said.Add);
        TickUntil(w, () => h.Players[0].Room == 10 && h.Players[1].Room == 20);
        w.Execute(new ReturnToHallCommand(0));
        Assert.True(w.Execute(new WalkToRoomCommand(0, 20)).Ok);
        TickUntil(w, () => said.Count > 0);
        Assert.Equal((HallRequest.WrongRoom, 20, 10), (said[0].Kind, said[0].Room, h.Players[0].ThrownOutOfRoom));
        w.Execute(new ReturnToHallCommand(1));
        w.Execute(new WalkToRoomCommand(1, RoomIds.Bank));
        TickUntil(w, () => h.Players[1].Room == RoomIds.Bank);
        w.Execute(new WalkToRoomCommand(0, RoomIds.Bank));
        TickUntil(w, () => said.Count > 1);
        Assert.Equal((HallRequest.ThrownOut, RoomIds.Bank), (said[1].Kind, said[1].Room));
        Assert.Equal((0, RoomIds.Bank), (h.Players[0].Room, h.Players[0].ThrownOutOfRoom));
    }

    // Rule: a click off the floors starts no walk.
    [Fact]
    public void ClickOutsideTheHallStaysPut()
    {
        var w = Humans();
        HallState h = w.Hall;
        w.Execute(new StartWorkingDayCommand());
        w.Execute(new WalkToTileCommand(0, HallState.TileOfPosition(h.PlayerPerson(0).Position)));
        w.Tick();
        Pt at = h.PlayerPerson(0).Position;
        Assert.True(w.Execute(new WalkToClickCommand(0, new Pt(h.LeftEnd - 2000, 300))).Ok);
        for (int i = 0; i < 50; i++) w.Tick();
        Assert.False(h.Players[0].WalkActive);
        Assert.Equal(at, h.PlayerPerson(0).Position);
    }
}
