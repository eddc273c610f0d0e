using OpenAT.Formats;
using OpenAT.Sim;
using OpenAT.Sim.Data;
using OpenAT.Sim.Fleet;
using OpenAT.Sim.Save;
using OpenAT.Sim.Stats;
using Xunit;

namespace OpenAT.Tests.View;

public sealed class PlannerTests : IDisposable
{
    private readonly string _data = Directory.CreateTempSubdirectory("openat-data-").FullName;

    public void Dispose() => Directory.Delete(_data, true);

    private World Save(int slot) => Repo.ReadSlot(_data, slot);

    private static Plane Plane(World w, string name) => w.Local.Planes.Items.Single(p => p.Name == name);

    private static IEnumerable<FlightEntry> Flights(Plane p, int kind) => p.Plan.Entries.Where(e => e.Kind == kind);

    /// <summary>The laptop with the made-up start: six routes rented from London, the plane
    /// window (desk icon) open, and in its right pane the routes, of which row 5 is London - New York;
    /// <paramref name="more"/> adds fields to the scenario.</summary>
    private string Laptop(string planeRow, string then, string more = "")
    {
        string scenario = Path.Combine(_data, "s.json");
        File.WriteAllText(scenario, """{ "routes": 6, "skipBriefing": true, "room": "laptop" """ + more + "}");
        var (exit, output) = Repo.Play(_data, "-openat-install", Repo.Install, "-openat-scenario", scenario, "-openat-auto",
            "wait 30; click 100 70; wait 90; " + planeRow + "; wait 5; click 409 41; wait 5; " + then + "; save 1; quit");
        Assert.Equal(0, exit);
        Assert.DoesNotContain("Exception", output);
        return output;
    }

    [Fact]
    public void V14_AnOrderFromTheCounterIsDraggedOntoAPlanesWeekAndFlown()
    {
        // The counter's fifth card is Paris - London; on the globe's Filofax it is the third
        // order, dragged onto this afternoon of the first plane.
        var (exit, output) = Repo.Play(_data, "-openat-install", Repo.Install, "-openat-newgame", "-openat-timewarp", "20", "-openat-auto",
            "wait 30; rclick 320 200; wait 10; save 1; room 111; wait 10; click 488 321; wait 30; " +
            "room 6; wait 10; click 168 182; wait 5; down 400 234; wait 3; move 300 200; wait 3; move 239 198; wait 3; up 239 198; wait 5; " +
            "save 2; planes; rclick 600 420; wait 5; speed 3; wait 300; save 3; quit");
        Assert.Equal(0, exit);
        Assert.Contains("screen GlobeRoom", output);
        Assert.Contains("OpenAT test: p0 plane", output);

        var before = Save(1).Local.Contracts.Items.Select(c => c.Id).ToList();
        var planned = Save(2);
        var order = planned.Local.Contracts.Items.Single(c => !before.Contains(c.Id));
        Assert.Equal(1, order.InPlan);
        var leg = Flights(Plane(planned, "Isarblick"), 2).Single(e => e.ObjectId == order.Id);
        Assert.Equal(0, leg.StartDate);

        // By the afternoon the ferry to Paris and the order's flight back have been flown.
        var flown = Plane(Save(3), "Isarblick");
        Assert.Contains(Flights(flown, 2), e => e.ObjectId == order.Id);
        Assert.True(flown.Kilometers >= 2 * (planned.Distance(leg.From, leg.To) / 1000), "km " + flown.Kilometers);
        Assert.Equal(leg.To, flown.Location);
    }

    [Fact]
    public void ACardThePlaneCannotFlyStaysInTheHandForAnotherPlane()
    {
        // New York lies beyond the small plane's range: the drop is refused. The card stays in
        // the hand; stepped on to the next plane (its title's jump button), a click on its week
        // puts the flight there.
        Laptop("click 204 60", "down 391 190; wait 3; move 275 76; wait 3; up 275 76; wait 5; click 327 39; wait 5; click 275 76; wait 5");
        var w = Save(1);
        Assert.Empty(Flights(Plane(w, "Isarblick"), 1));
        var leg = Assert.Single(Flights(Plane(w, "Kassiopeia"), 1));
        Assert.True(w.Distance(leg.From, leg.To) > Plane(w, "Isarblick").Range * 1000);
    }

    [Fact]
    public void AFullWeekTakesNoFlightBeyondItsSeventhDay()
    {
        // Twelve New York cards dropped at the start of the week, each pushing the ones before on.
        string drops = string.Concat(Enumerable.Repeat("click 391 190; click 227 76; ", 12));
        Laptop("click 204 86", drops + "wait 5");
        var legs = Flights(Plane(Save(1), "Kassiopeia"), 1).ToList();
        Assert.InRange(legs.Count, 2, 11);
        Assert.Equal(6, legs.Max(e => e.StartDate));
    }

    [Fact]
    public void AnOrderAFreightJobAndABranchAreGivenBack()
    {
        // With the plane list on the left the orders (then the freight) on the right open their
        // page; its action row asks, Enter answers yes. The branch in Paris (city 2) is given up
        // on its page in the city window (desk icon).
        Laptop("wait 1", "save 3; click 370 41; wait 5; click 391 60; wait 5; click 391 173; wait 5; key enter; wait 5; " +
            "click 390 41; wait 5; click 391 60; wait 5; click 391 173; wait 5; key enter; wait 5; save 2; " +
            "branch 2; click 80 140; wait 90; click 180 141; wait 5; click 180 232; wait 5; key enter; wait 5",
            """, "orders": 1, "freight": 1""");
        var before = Save(3).Local;
        var order = before.Contracts.Items.First();
        var freight = Assert.Single(before.Freights.Items);
        var after = Save(2).Local;
        Assert.Equal(before.Contracts.Count - 1, after.Contracts.Count);
        Assert.Null(after.Contracts.Find(order.Id));
        Assert.Empty(after.Freights.Items);
        Assert.Equal(-(order.Penalty + freight.Penalty), after.Statistics.Today(StatId.Penalties) - before.Statistics.Today(StatId.Penalties));
        Assert.Equal(0, Save(1).Local.RentCities[2].Rank);
    }

    [Fact]
    public void APlaneIsRenamedAndItsPlanRepeatedThenCleared()
    {
        // A New York flight goes onto the second plane's week; on the plane's second page the
        // action rows rename it (an emptied line is not taken), repeat its plan and clear it: the
        // first question is answered no (Esc), the second yes.
        string erase = string.Concat(Enumerable.Repeat("key backspace; ", 12));
        Laptop("click 204 86", "click 391 190; click 300 76; wait 5; click 150 200; wait 5; click 220 173; wait 5; " + erase +
            "key enter; wait 5; type Nordlicht; key enter; wait 5; click 220 186; wait 5; save 2; " +
            "click 220 199; wait 5; key esc; wait 5; save 3; click 220 199; wait 5; key enter; wait 5");
        var repeated = Plane(Save(2), "Nordlicht");
        int legs = Flights(repeated, 1).Count();
        Assert.True(legs > 1, "legs " + legs);
        Assert.Equal(legs, Flights(Plane(Save(3), "Nordlicht"), 1).Count());
        Assert.Empty(Flights(Plane(Save(1), "Nordlicht"), 1));
    }

    [Fact]
    public void TheFleetListBesideTheLaptopNarrowsOpensAPlaneAndArrangeSpreadsTheWindows()
    {
        // At 848 px the fleet list stands in the dock column beside the canvas: its client from
        // (664, 26), 13 px rows: type 45, state 58, planes from 71, Reset 188; "arrange" at 804 15.
        // The two bought NW 48 Prop lack crew; the plane list of the desk icon stays at (144, 16).
        string scenario = Path.Combine(_data, "s.json");
        File.WriteAllText(scenario, """{ "money": 100000000, "routes": 6, "skipBriefing": true, "room": "laptop", "planes": [{ "type": "101", "count": 2 }] }""");
        var (exit, output) = Repo.Play(_data, "-openat-install", Repo.Install, "-openat-scenario", scenario, "-screen-width", "848", "-openat-auto",
            // The type AV 500 leaves Kassiopeia alone (row 1 is empty): row 0 opens it in a second window at (156, 28).
            "wait 30; click 100 70; wait 90; click 750 45; click 750 84; click 750 71; wait 90; " +
            // Arranged, that window is the front one at (62, 49): routes on its right, the first onto its week.
            "click 804 15; wait 5; click 327 61; wait 5; click 309 83; click 145 109; wait 5; " +
            // Reset, then the state "nothing planned": Isarblick, Tante Ju, Windrose; row 2 is Windrose.
            "click 700 188; click 750 58; click 750 58; click 750 97; wait 5; click 309 83; click 145 109; wait 5; save 1; quit");
        Assert.Equal(0, exit);
        Assert.DoesNotContain("Exception", output);
        var w = Save(1);
        Assert.Single(Flights(Plane(w, "Kassiopeia"), 1));
        Assert.Single(Flights(Plane(w, "Windrose"), 1));
        Assert.Empty(Flights(Plane(w, "Isarblick"), 1));
        Assert.Empty(Flights(Plane(w, "Tante Ju"), 1));
    }
}
