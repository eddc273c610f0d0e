using System;
using System.Collections.Generic;
using System.Linq;

namespace OpenAT.Sim.Items {
public static class ItemSystems {
    /// <summary>The difficulty whose new days bring foreign sabotage.</summary>
    public const int CrisisMission = 46;

    public static IEnumerable<OpenAT.Sim.Core.ISimSystem> Create() {
        yield return new Step("items.daily-restore", order: 200,
            newDay: static w => w.Items.RestoreDailyItems());
        yield return new Step("items.security-outage", order: 300,
            newDay: static w => { if (w.Items.SecurityOutageDays > 0) w.Items.SecurityOutageDays--; });
        yield return new Step("items.slime-reset", order: 600,
            newDay: static w => { if (w.Clock.Date % 6 == 0) w.Items.Slimed = -1; });
        yield return new Step("items.laptop-lock", order: 1000,
            newDay: static w => w.Items.LaptopSoldTo = -1);
        yield return new Step("items.office-reload", order: 1200,
            newDay: static w => w.Items.OfficePowerCutToday = false);
        yield return new Step("items.foreign-sabotage", order: 2900,
            newDay: static w => { if (w.Difficulty == CrisisMission) SabotageEngine.ForeignSabotage(w); });

        yield return new Step("items.daily-reset", order: 310, player: DailyReset);
        yield return new Step("items.laptop-virus", order: 600,
            player: static (w, p) => { if (p.LaptopVirus == 2) p.LaptopVirus = 3;
                                       // This runs after the step above, so a robot always ends
                                       // the day with no virus.
                                       if (p.IsComputer) p.LaptopVirus = 0; });   // robots repair instantly
        yield return new Step("items.sabotage-night", order: 700, player: SabotageEngine.NightlyReset);
        yield return new Step("items.laptop-battery", order: 1000,
            player: static (w, p) => p.LaptopBattery = ItemCatalog.LaptopBattery[Math.Max(0, Math.Min(4, p.LaptopQuality))]);

        yield return new Step("items.office-blocks", order: 900, minute: OfficeBlocks);
        yield return new Step("items.plane-pranks", order: 1000,
            minute: static w => { if (w.Clock.Minute == 0) SabotageEngine.HourlyPlanePranks(w); });
        yield return new Step("items.laptop-drain", order: 1100, minute: LaptopDrain);
        yield return new Step("items.impound-computers", order: 250, hour: ImpoundComputers);
        yield return new Step("items.tick", order: 400, tick: Tick);
        yield return new Step("items.sabotage-report", order: 250, morning: SabotageEngine.MorningReport);
    }

    static void DailyReset(World w, Player p) {
        p.OfficeState = 0;
        p.Stench = 0;
        p.Caffeine = 0;
        p.MechAngry = 0;
        // Every item 21 becomes item 22.
        while (p.Items.Replace(21, 22)) { }
    }

    /// <summary>On the full hour, blocks each destroyed office in the hall.</summary>
    static void OfficeBlocks(World w) {
        var c = w.Clock;
        if (w.Hall is null || c.Minute != 0 || w.CallItADay) return;
        // Work hours only, plus 9 o'clock on day 0.
        if (c.Hour < 8 || c.Hour > 18) {
            // Outside 8:00 to 18:59 the blocks are left unchanged, except for 9 o'clock on day 0.
            if (!(c.Date == 0 && c.Hour == 9)) return;
        }
        for (int i = 0; i < Player.Count; i++)
            w.Hall.SetConditionBlock(20 + i, w.Players[i].OfficeState == 2);
    }

    /// <summary>An open laptop drains one charge a minute.</summary>
    static void LaptopDrain(World w) {
        if (w.Clock.State != OpenAT.Sim.Core.DayState.Playing) return;
        foreach (var p in w.Players) if (!p.IsOut && p.LaptopOpen && p.LaptopBattery > 0) {
            p.LaptopBattery--;
            // The event fires at exactly 2 and 0, once each while the charge runs down.
            if (p.LaptopBattery == 2 || p.LaptopBattery == 0)
                w.Events.Publish(new LaptopBatteryLow(p, p.LaptopBattery));
        }
    }

    /// <summary>When the fix is enabled, every flight of a robot's plane with a
    /// pseudo problem that would start in the coming hour slips by one hour.</summary>
    static void ImpoundComputers(World w) {
        if (!w.Options.FixImpoundComputerPlanes) return;
        int now = w.Clock.Date, hour = w.Clock.Hour;
        foreach (var p in w.Players) if (!p.IsOut && p.IsComputer)
            foreach (var pl in p.Planes.ToList()) if (pl.PseudoProblem > 0) {
                var es = pl.Plan.Entries;
                // Walks the fixed 60 plan slots from the top down; every match is shifted and
                // handled on its own, and an entry that slips by one hour no longer matches this
                // hour.
                for (int i = OpenAT.Sim.Fleet.FlightPlan.Size - 1; i >= 0; i--)
                    if (es[i].Kind != OpenAT.Sim.Fleet.FlightKinds.Empty && es[i].StartDate * 24 + es[i].StartHour - 1 == now * 24 + hour) {
                        es[i].StartHour++;
                        // Hour 23 plus one wraps to hour 0 of the next day, so StartDate * 24 +
                        // StartHour stays one hour later.
                        if (es[i].StartHour >= 24) { es[i].StartHour -= 24; es[i].StartDate++; }
                        w.Events.Publish(new OpenAT.Sim.Fleet.FlightDelayed
                            { Player = p, Plane = pl, EntryIndex = i, ReasonTextId = 2358 });
                        // Pointers and checks are refreshed after each moved entry, so the plan is
                        // consistent before the next slot is looked at.
                        OpenAT.Sim.Fleet.FlightPlanner.Check(w, p, pl, sort: true, planGates: true);
                        pl.Plan.UpdatePointers(now, hour);
                        OpenAT.Sim.Contracts.ContractUsage.UpdateContracts(w, p);
                    }
            }
    }

    /// <summary>Per tick: runs the morning pranks once a day, counts down
    /// drunkenness, stench and caffeine, and handles primed offices and sickness.</summary>
    static void Tick(World w) {
        var c = w.Clock;
        // MorningExecutedDate guards against running the morning pranks twice on one date, however
        // many ticks pass.
        if (c.State == OpenAT.Sim.Core.DayState.Playing && !c.Frozen && w.Items.MorningExecutedDate != c.Date)
            SabotageEngine.ExecuteMorningPranks(w);
        // Time runs in thousandths of an hour here: 540_000 is 9:00 and 1_080_000 is 18:00, so
        // caffeine only wears off in that window.
        bool work = c.Time >= Core.GameClock.DayStart && c.Time < Core.GameClock.DayEnd;
        foreach (var p in w.Players) {
            if (p.IsOut) continue;
            if (p.Drunk > 0) p.Drunk--;
            if (p.Stench > 0) p.Stench--;
            if (p.Caffeine > 0 && work && !c.Frozen) p.Caffeine--;
            // Mirror the caffeine into the hall and blow up a primed office
            // once its owner is inside.
            var hall = w.Hall;
            if (hall is not null) {
                var hp = hall.Players[p.Index];
                hp.Koffein = p.Caffeine;
                // A primed office (state 1) explodes only when its owner is standing in their own
                // office room.
                if (p.OfficeState == 1 && hp.Room == ItemRooms.Office(p.Index))
                    Explode(w, p);
            }
            if (p.Sick) SickStep(w, p);
        }
    }

    /// <summary>During work hours a sick player may run to their own toilet;
    /// a robot is stunned briefly when it sets off.</summary>
    static void SickStep(World w, Player p) {
        var c = w.Clock;
        // Runs roughly one slice in 127, never on the full hour and only from 9:00 to 17:59.
        if (c.Frozen || w.CallItADay || c.TimeSlice % 127 != 0
            || c.Minute == 0 || c.Hour < 9 || c.Hour >= 18) return;
        var hall = w.Hall;
        if (hall is not null) {
            var hp = hall.Players[p.Index];
            if (hp.RunningToToilet || hp.IsStuck > 0) return;
        }
        // Seeding with the time slice makes the draw depend only on the slice, so replays take the
        // same toilet runs.
        p.ExtraRandom.SetSeed(c.TimeSlice);
        // One chance in four per eligible slice.
        if (p.ExtraRandom.Rand(4) != 0) return;
        // Player 0 uses room 113 and every other player room 114; both rooms count as occupied
        // below.
        int room = p.Index == 0 ? ItemRooms.WcF : ItemRooms.WcM;
        if (hall is not null) {
            var hp = hall.Players[p.Index];
            if (hp.Room == ItemRooms.WcF || hp.Room == ItemRooms.WcM) return;   // already using it
            // A human outside the hall is left alone; a robot is first pulled out of its room.
            if (!hp.InHall) {
                if (!p.IsComputer) return;
                AI.OriginalRobotBrain.LeaveRoom(w, p);
            }
            hall.WalkToRoom(p.Index, room);
            var person = hall.PlayerPerson(p.Index);
            // The run starts only when the walker is in state 0; a robot then loses 20 units of
            // action to the stun.
            if (person?.StatePar == 0) {
                if (p.IsComputer) p.Robot.Stun(20);
                person.Running = true;
                hp.RunningToToilet = true;
                person.Mood = 23;
                // The mood lasts at least 44 and a longer running countdown is kept.
                person.MoodCountdown = Math.Max(44, person.MoodCountdown);
            }
        }
        w.Events.Publish(new ToiletRun(p, room));
    }

    /// <summary>Turns a primed office into a destroyed one.</summary>
    public static void Explode(World w, Player p) {
        // Only state 1 moves to 2, so an office blows up at most once until the daily reset sets
        // it back to 0.
        if (p.OfficeState != 1) return;
        p.OfficeState = 2;
        w.Events.Publish(new OfficeExploded(p));
    }

    /// <summary>Sets the part's rocket bit, books its price and announces the purchase.</summary>
    public static void AddSpacePart(World w, Player p, int bit, long price) {
        // bit is a shift count; bits 31 and up do not fit the int flag word.
        p.Counters.RocketFlags |= 1 << bit;
        p.Book(-price, 3400, null);
        w.Events.Publish(new SpacePartBought(p, bit, price));
    }

    /// <summary>Buys the lowest missing part if affordable; returns its bit or -1.</summary>
    public static int RobotBuySpacePart(World w, Player p)
    {
        int bit = SpaceParts.LowestMissing(p.Counters.RocketFlags);
        if (bit < 0) return -1;
        // The last argument is true when the rocket price fix is off.
        long price = SpaceParts.RobotPrice(w.Difficulty, bit, !w.Options.FixRobotRocketPrices);
        // Money must strictly exceed the price; a robot with exactly the price does not buy.
        if (price >= p.Money) return -1;
        AddSpacePart(w, p, bit, price);
        return bit;
    }

    /// <summary>Security visit, drawn twice: a rich robot gains a random needed
    /// flag, a poor one loses a random flag.</summary>
    public static void RobotVisitSecurity(World w, Player p, OpenAT.Sim.Core.TeakRand rand)
    {
        for (int i = 0; i < 2; i++) {
            // Above one million a draw can add only a flag listed in SecurityNeeded; otherwise a
            // draw clears a random one of bits 0..8, which may already be clear.
            if (p.Money > 1_000_000) {
                int bit = 1 << rand.Rand(9);
                if ((p.SecurityNeeded & bit) != 0) p.SecurityFlags |= bit;
            } else {
                p.SecurityFlags &= ~(1 << rand.Rand(9));
            }
        }
        w.Events.Publish(new SecurityChanged(p, p.SecurityFlags));
    }

    sealed class Step : OpenAT.Sim.Core.SimSystem {
        readonly string _name;
        readonly int _order;
        readonly Action<World> _tick, _minute, _hour, _newDay, _morning;
        readonly Action<World, Player> _playerNewDay;
        public Step(string name, int order, Action<World> tick = null, Action<World> minute = null,
            Action<World> hour = null, Action<World> newDay = null, Action<World, Player> player = null,
            Action<World> morning = null) {
            _name = name; _order = order; _tick = tick; _minute = minute; _hour = hour;
            _newDay = newDay; _playerNewDay = player; _morning = morning;
        }
        public override string Name => _name;
        public override int Order => _order;
        public override void OnTick(World w) => _tick?.Invoke(w);
        public override void OnMinute(World w) => _minute?.Invoke(w);
        public override void OnHour(World w) => _hour?.Invoke(w);
        public override void OnNewDay(World w) => _newDay?.Invoke(w);
        public override void OnPlayerNewDay(World w, Player p) => _playerNewDay?.Invoke(w, p);
        public override void OnMorning(World w) => _morning?.Invoke(w);
    }
}

/// <summary>Exposes sabotage, security, bolt cutter, laptop, phone and office
/// state to the rival AI.</summary>
public sealed class ItemsRivalActions : OpenAT.Sim.AI.IRivalActions, OpenAT.Sim.Core.IRule {
    public int SuspicionLevel(World w, Player p) => p.Sabotage.Hints;
    public bool HasPendingSabotage(World w, Player p) => p.Sabotage.AnyPending;
    public int SaboteurTrust(World w, Player p) => p.Sabotage.Trust;
    /// <summary>
    /// Negative trust is stored as 0.
    /// </summary>
    public void SetSaboteurTrust(World w, Player p, int trust) => p.Sabotage.Trust = trust < 0 ? 0 : trust;

    /// <summary>Maps the AI's family to a prank family and orders it; plane
    /// pranks need the target plane to exist.</summary>
    public bool PlaceSabotage(World w, Player attacker, Player target,
                              OpenAT.Sim.AI.SabotageFamily family, int severity, int planeId)
    {
        if (attacker is null || target is null) return false;
        PrankFamily f;
        switch (family) {
        case OpenAT.Sim.AI.SabotageFamily.Plane: f = PrankFamily.Plane; break;
        case OpenAT.Sim.AI.SabotageFamily.Office: f = PrankFamily.Person; break;
        default: f = PrankFamily.Special; break;
        }
        // Special mode 5 also aims at a plane, so it needs the plane to exist like plane pranks
        // do.
        bool plane = f == PrankFamily.Plane || (f == PrankFamily.Special && severity == 5);
        if (plane && target.Planes.Find(planeId) is null) return false;
        return SabotageEngine.RobotOrder(w, attacker, target.Index, f, severity, plane ? planeId : -1);
    }

    public bool SecurityOfficeOpen(World w) => w.Items.SecurityOutageDays == 0;
    public bool BoltCutterAvailable(World w) => w.Items.Pliers;

    public bool TakeBoltCutter(World w, Player p)
    {
        // Give runs before the pliers are marked gone, so a failed give leaves them available.
        if (!w.Items.Pliers || !ItemEngine.Give(w, p, 23, "found")) return false;
        w.Items.Pliers = false;
        return true;
    }

    public void CutSecurityPower(World w, Player p)
    {
        if (!ItemEngine.Take(w, p, 23, "use")) return;
        ItemEngine.PowerOutage(w, p);
    }

    public int LaptopQuality(World w, Player p) => p.LaptopQuality;
    public bool LaptopWorking(World w, Player p) => p.HasItem(0) && p.LaptopVirus == 0;
    /// <summary>A laptop has already been sold today.</summary>
    public bool LaptopSoldToday(World w) => w.Items.LaptopSoldTo != -1;

    /// <summary>Gives a free laptop unless the best one is already owned.</summary>
    public void GiveLaptop(World w, Player p)
    {
        // Only the best laptop (quality 4) that is also actually owned skips the gift.
        if (p.LaptopQuality >= 4 && p.HasItem(0)) return;
        ItemEngine.BuyLaptop(w, p, free: true);
    }

    public bool HasMobilePhone(World w, Player p) => p.HasItem(1);

    /// <summary>Gives a phone to a player who has none.</summary>
    public void GiveMobilePhone(World w, Player p)
    {
        if (!p.HasItem(1)) ItemEngine.Give(w, p, 1, "shop");
    }

    public bool OfficeDestroyed(World w, Player p) => p.OfficeState == 2;

    /// <summary>A human can be phoned in work hours when they own a phone, phones
    /// are up and they are neither stuck nor running to the toilet.</summary>
    public bool CanPhone(World w, Player human)
    {
        if (human.IsOut || !human.HasItem(1) || human.PhonesDown) return false;
        int time = w.Clock.Time;
        if (time < Core.GameClock.DayStart || time >= Core.GameClock.DayEnd) return false;
        var hall = w.Hall; if (hall is not null) { var hp = hall.Players[human.Index];
            if (hp.IsStuck > 0 || hp.RunningToToilet) return false; }
        return true;
    }
}

/// <summary>Lets a trusted drinker hurry the end of a running strike: the
/// countdown restarts at four.</summary>
public sealed class DrinkerHurriesStrikeEndCommand : ItemPlayerCommand {
    public DrinkerHurriesStrikeEndCommand(int player) : base(player) { }
    protected override OpenAT.Sim.Core.CommandResult Check(World w, Player p) =>
        !p.TrinkerTrust ? OpenAT.Sim.Core.CommandResult.Fail("no-trust") :
        !p.StrikeRunning || p.StrikeEndType != 3 || p.StrikeEndCountdown <= 0
            ? OpenAT.Sim.Core.CommandResult.Fail("no-strike") : OpenAT.Sim.Core.CommandResult.Success;
    protected override void Run(World w, Player p) {
        p.StrikeEndCountdown = 4;
        p.StrikeEndType = 3;
    }
}
}
