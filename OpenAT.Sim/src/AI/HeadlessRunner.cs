using OpenAT.Sim.Core;
using OpenAT.Sim.Data;
using OpenAT.Sim.Finance;
using OpenAT.Sim.Missions;

namespace OpenAT.Sim.AI;

/// <summary>One line of the daily table: one player's figures for one morning.</summary>
public struct AirlineDayRow
{
    public int Player;
    public long Money, Credit;
    public int Planes, Flights, Contracts, Freights, RouteLegs, Branches, Image, Actions;
    public double SharePrice;
    public bool RouteMode, WantsRoutes, Out;
    public string Mode => Out ? "out" : RouteMode ? "routes" : WantsRoutes ? "wants" : "orders";
}

/// <summary>
/// Runs a whole game on the AI with nobody sitting behind the keyboard, so the
/// four computer airlines can be balanced, regression-tested and watched day by
/// day. Winners and Outs record who won or dropped out, and on which date.
/// </summary>
public sealed class HeadlessRunner
{
    public readonly World World;
    public readonly List<AirlineDayRow[]> Days = new();
    /// <summary>
    /// Morning marks of the running totals; a row's flights and actions are the difference from
    /// these.
    /// </summary>
    private readonly int[] _flightsAtMorning = new int[Player.Count];
    private readonly int[] _actionsAtMorning = new int[Player.Count];

    public readonly List<(int Day, int Player)> Winners = new();
    public readonly List<(int Day, int Player, OutReason Reason)> Outs = new();

    public HeadlessRunner(World w)
    {
        World = w;
        w.Events.Subscribe<MissionWon>(e => Winners.Add((w.Clock.Date, e.Player.Index)));
        w.Events.Subscribe<PlayerOut>(e => Outs.Add((w.Clock.Date, e.Player.Index, e.Reason)));
        // Marks the starting totals, so the first row counts only that first day.
        Mark();
    }

    /// <summary>A fresh game with every seat on the computer, unless the caller gives the owners.</summary>
    public static HeadlessRunner NewGame(GameData data, int difficulty, int seed, Owner[]? owners = null,
        GameOptions? options = null) => new(World.NewGame(data,
        new NewGameSettings
        {
            Difficulty = difficulty,
            Seed = seed,
            Owners = owners ?? new[] { Owner.Computer, Owner.Computer, Owner.Computer, Owner.Computer },
            LocalPlayer = 0,
        }, options));

    private void Mark()
    {
        for (int i = 0; i < Player.Count; i++)
        {
            _flightsAtMorning[i] = World.AI.FlightsTotal[i];
            _actionsAtMorning[i] = World.Players[i].Robot.ActionsExecuted;
        }
    }

    /// <summary>Runs to the next morning and returns that morning's row.</summary>
    public AirlineDayRow[] RunDay()
    {
        var w = World;
        int d = w.Clock.Date;
        // Capped, so a day that never ends still returns.
        long guard = 0;
        // Loops until the date has moved past the starting one and the clock is back in the
        // morning state, at most 200,000 ticks.
        while ((w.Clock.Date <= d || w.Clock.State != DayState.Morning) && guard++ < 200_000)
        {
            // A frozen morning waits for someone to start the day; with nobody at the keyboard the
            // runner starts it itself.
            if (w.Clock.State == DayState.Morning && w.Clock.Frozen)
                w.Execute(new StartWorkingDayCommand());
            w.Tick();
        }
        var row = Snapshot();
        Days.Add(row);
        // Marked after the snapshot, so the next row counts from this morning.
        Mark();
        return row;
    }

    /// <summary>Runs <paramref name="n"/> mornings, handing each row to an optional logger.</summary>
    public void RunDays(int n, Action<int, AirlineDayRow[]>? onDay = null)
    {
        for (int i = 0; i < n; i++)
        {
            var row = RunDay();
            // The row is reported under the day just played, one less than the date the clock now
            // shows.
            onDay?.Invoke(World.Clock.Date - 1, row);
        }
    }

    public AirlineDayRow[] Snapshot()
    {
        var w = World;
        var row = new AirlineDayRow[Player.Count];
        for (int i = 0; i < Player.Count; i++)
        {
            var p = w.Players[i];
            int branches = 0;
            // Only rented cities with a nonzero rank count as branches.
            foreach (var c in p.RentCities) if (c.Rank != 0) branches++;
            row[i] = new AirlineDayRow
            {
                Player = i,
                Money = p.Money,
                Credit = p.Credit,
                Planes = p.Planes.Count,
                Flights = w.AI.FlightsTotal[i] - _flightsAtMorning[i],
                Contracts = p.Contracts.Count,
                Freights = p.Freights.Count,
                RouteLegs = p.LicensedRouteCount,
                Branches = branches,
                Image = p.Image,
                SharePrice = p.SharePrice,
                Actions = p.Robot.ActionsExecuted - _actionsAtMorning[i],
                RouteMode = p.Robot.RouteMode,
                WantsRoutes = p.Robot.WantsRoutes,
                Out = p.IsOut,
            };
        }
        return row;
    }

    public static string Header() =>
        "day | P | money      | credit    | pl | flt | ctr | frt | legs | img  | share  | act | mode";

    public static string Format(int day, AirlineDayRow r) =>
        $"{day,3} | {r.Player} | {r.Money,10} | {r.Credit,9} | {r.Planes,2} | {r.Flights,3} | {r.Contracts,3} | "
        + $"{r.Freights,3} | {r.RouteLegs,4} | {r.Image,4} | {r.SharePrice,6:0.0} | {r.Actions,3} | {r.Mode}";

    public string Table()
    {
        var sb = new System.Text.StringBuilder();
        sb.AppendLine(Header());
        // The table's day column is the row's index in Days, counting from 0, not the clock date.
        for (int day = 0; day < Days.Count; day++)
            foreach (var r in Days[day])
                sb.AppendLine(Format(day, r));
        return sb.ToString();
    }
}
