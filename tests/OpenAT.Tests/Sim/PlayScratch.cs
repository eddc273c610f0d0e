using System.Runtime.CompilerServices;
using OpenAT.Formats;
using OpenAT.Sim;
using OpenAT.Sim.AI;
using OpenAT.Sim.Contracts;
using OpenAT.Sim.Core;
using OpenAT.Sim.Data;
using OpenAT.Sim.Fleet;
using OpenAT.Sim.Missions;
using Xunit;
using Xunit.Abstractions;

namespace OpenAT.Tests.Sim;

public sealed class PlayScratch(ITestOutputHelper o)
{
    static GameData MadeUp([CallerFilePath] string source = "")
    {
        var dir = new DirectoryInfo(Path.GetDirectoryName(source)!);
        while (dir != null && !File.Exists(Path.Combine(dir.FullName, "OpenAT.sln"))) dir = dir.Parent;
        return GameData.Load(new GameInstall(Path.Combine(dir!.FullName, "stubs", "install")));
    }

    [Fact]
    public void Fleet()
    {
        var run = HeadlessRunner.NewGame(MadeUp(), 0, 7, new[] { Owner.Human, Owner.Computer, Owner.Computer, Owner.Computer });
        var w = run.World; var p = w.Local;
        o.WriteLine($"money {p.Money} planes {p.Planes.Count} home {w.HomeCity} state {w.Clock.State} date {w.Clock.Date} hour {w.Clock.Hour}");
        foreach (var pl in p.Planes.Items) o.WriteLine($"plane {pl.Id} {pl.Name} range {pl.Range}");
        var r = w.Execute(new StartWorkingDayCommand());
        o.WriteLine("start " + r.Ok + " " + r);
        foreach (var t in PlaneMarket.BrokerList(w)) o.WriteLine($"type {t.Id} {t.Name} {t.Price}");
        r = w.Execute(new BuyPlaneCommand(0, PlaneMarket.BrokerList(w)[0].Id));
        o.WriteLine("buy " + r.Ok + " " + r + " planes " + p.Planes.Count + " money " + p.Money);
        r = w.Execute(new EnterMuseumCommand(0));
        o.WriteLine("museum " + r.Ok + " " + string.Join(",", w.UsedPlanes.Select(u => u?.Name + ":" + u?.MarketValue)));
        r = w.Execute(new VisitOfferBoardCommand(0, OfferBoard.TravelAgency, -1, 0));
        o.WriteLine("visit " + r.Ok);
        for (int i = 0; i < ContractBoard.Slots; i++) { var c = w.TravelAgency.Offers[i]; o.WriteLine($"ta {i} {c}"); }
        r = w.Execute(new VisitOfferBoardCommand(0, OfferBoard.FreightOffice, -1, 0));
        for (int i = 0; i < FreightBoard.Slots; i++) { var c = w.FreightOffice.Offers[i]; o.WriteLine($"fr {i} {c}"); }
    }
}
