using System;
using OpenAT.Sim.Core;
using OpenAT.Sim.Fleet;

namespace OpenAT.Sim.Contracts;

/// <summary>
/// Board generation and refill. Each board draws from its own <see cref="TeakRand"/>,
/// seeded from the current <c>Date</c> by <see cref="FillAll"/>. Refills are limited by a
/// per-board budget that <see cref="Tick"/> accrues and a refill spends.
/// </summary>
public static class ContractBoards
{
    /// <summary>
    /// During the first days, low slots get area type 4; otherwise each pair of slots shares a type
    /// (0,0,1,1,2,2).
    /// </summary>
    public static int EarlyAreaType(World w, int c)
    {
        int d = w.Clock.Date;
        // Example: on day 3, slots 0–4 get 4 and slot 5 gets 2; on day 7, slots 0–2 get 4.
        if (d < 5 && c < 5) return 4;
        if (d < 10 && c < 3) return 4;
        return c / 2;
    }

    // On difficulty 50 the passenger boards are blanked on days 20–30 and the freight
    // boards on days 25–35.
    private static bool Atfs10Contracts(World w)
        => w.Difficulty == 50 && w.Clock.Date >= 20 && w.Clock.Date <= 30;

    private static bool Atfs10Freight(World w)
        => w.Difficulty == 50 && w.Clock.Date >= 25 && w.Clock.Date <= 35;

    /// <summary>(Re)roll all 6 of the last-minute counter's postings. Refreshes the player
    /// maximums first.</summary>
    public static void FillLastMinute(World w)
    {
        // Caps are refreshed before generating, so the offers use the current player maximums.
        w.CalcPlayerMaximums(false);
        var b = w.LastMinute;
        for (var i = 0; i < ContractBoard.Slots; i++)
            b.Offers[i] = ContractGenerator.LastMinute(w, i / 2, b.Random);
        if (Atfs10Contracts(w))
            foreach (var c in b.Offers) c.Premium = 0;
    }

    /// <summary>
    /// Budget-limited refill of the last-minute counter's empty slots.
    /// </summary>
    public static void RefillLastMinute(World w, int minimum = 0)
    {
        var b = w.LastMinute;
        RefillContracts(w, b, minimum, c => ContractGenerator.LastMinute(w, c / 2, b.Random));
        // Blanking runs after the refill, so any refill in this window still spends the budget and
        // advances the random state.
        if (Atfs10Contracts(w)) foreach (var c in b.Offers) c.Premium = 0;
    }

    public static void FillTravelAgency(World w)
    {
        w.CalcPlayerMaximums(false);
        var b = w.TravelAgency;
        for (var i = 0; i < ContractBoard.Slots; i++)
            b.Offers[i] = ContractGenerator.Abroad(w, EarlyAreaType(w, i), w.HomeCity, b.Random);
        if (Atfs10Contracts(w))
            foreach (var c in b.Offers) c.Premium = 0;
    }

    public static void RefillTravelAgency(World w, int minimum = 0)
    {
        var b = w.TravelAgency;
        RefillContracts(w, b, minimum, c => ContractGenerator.Abroad(w, EarlyAreaType(w, c), w.HomeCity, b.Random));
        if (Atfs10Contracts(w)) foreach (var c in b.Offers) c.Premium = 0;
    }

    public static void FillForeign(World w, int cityIndex)
    {
        w.CalcPlayerMaximums(false);
        var b = w.ForeignContracts[cityIndex];
        var city = w.CityIdAt(cityIndex);
        for (var i = 0; i < ContractBoard.Slots; i++)
            b.Offers[i] = ContractGenerator.Abroad(w, EarlyAreaType(w, i), city, b.Random);
    }

    public static void RefillForeign(World w, int cityIndex, int minimum = 0)
    {
        var b = w.ForeignContracts[cityIndex];
        var city = w.CityIdAt(cityIndex);
        RefillContracts(w, b, minimum, c => ContractGenerator.Abroad(w, EarlyAreaType(w, c), city, b.Random));
    }

    /// <summary>
    /// Regenerates empty slots while the board's refill budget lasts; occupied slots keep
    /// their offers. If budget remains, further empty slots are filled until
    /// <paramref name="minimum"/> postings are occupied. The budget is then spent.
    /// </summary>
    private static void RefillContracts(World w, ContractBoard b, int minimum, Func<int, Contract> gen)
    {
        // At most six slots per refill, however much budget has accrued.
        var refills = Math.Min(ContractBoard.Slots, b.RefillTicks);
        w.CalcPlayerMaximums(false);
        for (var i = 0; i < ContractBoard.Slots && refills > 0; i++)
            if (b.Offers[i].Premium == 0) { b.Offers[i] = gen(i); refills--; }
        for (var i = 0; i < ContractBoard.Slots && refills > 0; i++)
            if (b.Offers[i].Premium != 0) minimum--;
        for (var i = 0; i < ContractBoard.Slots && refills > 0; i++)
            if (b.Offers[i].Premium == 0 && minimum > 0) { b.Offers[i] = gen(i); minimum--; }
        // The whole budget is spent, even when fewer slots were filled.
        b.RefillTicks = 0;
    }

    /// <summary>Freight office: all 6 slots. Caps refreshed first, like the counters.</summary>
    public static void FillFreightOffice(World w)
    {
        w.CalcPlayerMaximums(false);
        var b = w.FreightOffice;
        for (var i = 0; i < FreightBoard.Slots; i++)
            b.Offers[i] = ContractGenerator.FreightOffice(w, i / 2, b.Random);
        if (Atfs10Freight(w))
            foreach (var c in b.Offers) c.Premium = -1;
    }

    public static void RefillFreightOffice(World w, int minimum = 0)
    {
        var b = w.FreightOffice;
        var refills = Math.Min(FreightBoard.Slots, b.RefillTicks);
        w.CalcPlayerMaximums(false);
        for (var i = 0; i < FreightBoard.Slots && refills > 0; i++)
            if (b.Offers[i].Premium < 0) { b.Offers[i] = ContractGenerator.FreightOffice(w, EarlyAreaType(w, i), b.Random); refills--; }
        for (var i = 0; i < FreightBoard.Slots && refills > 0; i++)
            if (b.Offers[i].Premium != -1) minimum--;
        for (var i = 0; i < FreightBoard.Slots && refills > 0; i++)
            if (b.Offers[i].Premium < 0 && minimum > 0) { b.Offers[i] = ContractGenerator.FreightOffice(w, EarlyAreaType(w, i), b.Random); minimum--; }
        b.RefillTicks = 0;
        // The blanking marker is -1, which is the empty marker the freight office uses.
        if (Atfs10Freight(w)) foreach (var c in b.Offers) c.Premium = -1;
    }

    public static void FillForeignFreight(World w, int cityIndex)
    {
        w.CalcPlayerMaximums(false);
        var b = w.ForeignFreight[cityIndex];
        var city = w.CityIdAt(cityIndex);
        for (var i = 0; i < FreightBoard.Slots; i++)
            b.Offers[i] = ContractGenerator.FreightAbroad(w, EarlyAreaType(w, i), city, b.Random);
    }

    public static void RefillForeignFreight(World w, int cityIndex, int minimum = 0)
    {
        var b = w.ForeignFreight[cityIndex];
        var city = w.CityIdAt(cityIndex);
        var refills = Math.Min(FreightBoard.Slots, b.RefillTicks);
        w.CalcPlayerMaximums(false);
        for (var i = 0; i < FreightBoard.Slots && refills > 0; i++)
            if (b.Offers[i].Premium <= 0) { b.Offers[i] = ContractGenerator.FreightAbroad(w, EarlyAreaType(w, i), city, b.Random); refills--; }
        for (var i = 0; i < FreightBoard.Slots && refills > 0; i++)
            if (b.Offers[i].Premium != 0) minimum--;
        for (var i = 0; i < FreightBoard.Slots && refills > 0; i++)
            if (b.Offers[i].Premium <= 0 && minimum > 0) { b.Offers[i] = ContractGenerator.FreightAbroad(w, EarlyAreaType(w, i), city, b.Random); minimum--; }
        b.RefillTicks = 0;
    }

    /// <summary>
    /// Initial roll for all boards, seeded with <c>Date</c> (the three home boards may use
    /// <paramref name="mainSeedOverride"/> instead). With <paramref name="setupOrder"/> the
    /// freight office is filled before the counters.
    /// </summary>
    public static void FillAll(World w, int? mainSeedOverride = null, bool setupOrder = false)
    {
        var date = w.Clock.Date;
        // Each home board gets its own seed (date, +1, +2) so their streams differ; an override
        // gives all three the same seed.
        w.FreightOffice.Random.SetSeed(mainSeedOverride ?? date);
        w.LastMinute.Random.SetSeed(mainSeedOverride ?? date + 1);
        w.TravelAgency.Random.SetSeed(mainSeedOverride ?? date + 2);
        // Fill order matters only through CalcPlayerMaximums side effects; each board has its own
        // generator.
        if (setupOrder) { FillFreightOffice(w); FillLastMinute(w); FillTravelAgency(w); }
        else { FillLastMinute(w); FillTravelAgency(w); FillFreightOffice(w); }
        w.TravelAgency.RefillTicks = w.LastMinute.RefillTicks = w.FreightOffice.RefillTicks = ContractBoard.Slots; // initial roll leaves the refill budget full
        w.MuseumRefillTicks = ContractBoard.Slots;
        for (var i = 0; i < w.ForeignContracts.Length; i++)
        {
            // Both boards of city i share seed date+i+3, which coincides with the next cities'
            // seeds on other days.
            w.ForeignContracts[i].Random.SetSeed(date + i + 3);
            FillForeign(w, i);
            w.ForeignContracts[i].RefillTicks = ContractBoard.Slots;  // initial roll leaves the refill budget full, like the counters
            w.ForeignFreight[i].Random.SetSeed(date + i + 3);
            FillForeignFreight(w, i);
            w.ForeignFreight[i].RefillTicks = ContractBoard.Slots;
        }
    }

    /// <summary>Accrues one unit of refill budget on every board.</summary>
    public static void Tick(World w)
    {
        // One unit per call; a refill clamps the budget to six.
        w.TravelAgency.RefillTicks++;
        w.LastMinute.RefillTicks++;
        w.FreightOffice.RefillTicks++;
        w.MuseumRefillTicks++;
        foreach (var b in w.ForeignContracts) b.RefillTicks++;
        foreach (var b in w.ForeignFreight) b.RefillTicks++;
    }
}
