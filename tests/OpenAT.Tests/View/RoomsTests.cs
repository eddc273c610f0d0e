using OpenAT.Formats;
using OpenAT.Sim;
using OpenAT.Sim.Core;
using OpenAT.Sim.Data;
using OpenAT.Sim.Finance;
using OpenAT.Sim.Save;
using Xunit;

namespace OpenAT.Tests.View;

/// <summary>
/// The rooms of the airport, from a new game on the made-up install: each room is entered, its
/// job done with the mouse, and what changed is read from the saves the run writes (slot 2
/// before the job, slot 1 after it).
/// </summary>
public sealed class RoomsTests : IDisposable
{
    private readonly string _data = Directory.CreateTempSubdirectory("openat-rooms-").FullName;

    public void Dispose() => Directory.Delete(_data, true);

    // Escape cuts the walk to the boss short, a right click his briefing; "stop" keeps the
    // player from walking on to his office, so the rooms entered by script are not left for it.
    private const string Begin = "wait 40; key esc; wait 40; rclick 320 200; wait 30; stop; save 2; ";

    // A partner's line or the player's own goes on with a click once it has been shown.
    private const string Next = "click 300 300; wait 70; ";

    /// <summary>
    /// The install has no texts, so a list of n answers stacks empty 5 px lines upwards from the
    /// player's bubble at y 377; this is the middle of answer k.
    /// </summary>
    private static int Choice(int k, int n) => 377 - (5 * n - 4) / 2 + 5 * k + 2;

    /// <summary>A new game (args: its difficulty and other flags) played by the script, which ends
    /// with a save to slot 1.</summary>
    private (World Before, World After, string Output) Play(string script, params string[] args)
    {
        var (exit, output) = Repo.Play(_data, ["-openat-newgame", .. args, "-openat-install", Repo.Install, "-openat-auto", script + "save 1; quit"]);
        Assert.Equal(0, exit);
        Assert.DoesNotContain("Exception", output);
        return (Read(2), Read(1), output);
    }

    private World Read(int slot) => Repo.ReadSlot(_data, slot);

    private static int Hired(World w, Func<OpenAT.Sim.Staff.Worker, bool> kind) => w.Workers.Workers.Count(k => k.Employer == 0 && kind(k));

    // V6: the welcome letter is thrown away, the boss is rung from the phone book, and the tank
    // filled at the oil company is opened at the kerosene gauge.
    [Fact]
    public void OfficeLettersPhoneAndKeroseneGauge()
    {
        var (before, after, output) = Play(Begin
            // oil company: greeting, 'prices', the first kind, the form: 50 barrels, OK
            + $"room 104; wait 10; click 500 200; wait 70; {Next}click 100 {Choice(1, 4)}; wait 70; {Next}click 100 {Choice(0, 4)}; wait 70; {Next}"
            + "click 315 233; wait 5; type 50; key enter; wait 5; click 425 280; wait 30; rclick 320 200; wait 10; rclick 320 200; wait 10; "
            // office: the letters on the desk, delete; the gauge, the valve, close; the phone, the
            // boss, who asks what he can do; 'nothing', goodbye
            + "room 10; wait 10; click 384 400; wait 100; click 342 392; wait 10; "
            + "click 358 113; wait 20; click 300 228; wait 10; click 300 275; wait 10; "
            + $"click 377 335; wait 100; click 318 163; wait 90; {Next}click 100 {Choice(1, 2)}; wait 70; {Next}wait 150; ");

        Assert.Equal(1, before.Local.Mail.Count);
        Assert.Equal(0, after.Local.Mail.Count);
        Assert.Equal(50, after.Local.TankContents);
        Assert.True(after.Local.TankOpen);
        int call = output.IndexOf("screen PhoneCallScreen", StringComparison.Ordinal);
        Assert.True(call > 0, output);
        Assert.Contains("screen OfficeRoom", output[call..]);             // the call is over
    }

    // V7: the woman hires the first advisor on offer, the man's pilot folder fires the first pilot.
    [Fact]
    public void PersonnelHiresAndFires()
    {
        var (before, after, _) = Play(Begin
            + $"room 11; wait 10; click 470 250; wait 70; {Next}{Next}click 100 {Choice(0, 4)}; wait 20; click 434 371; wait 10; click 334 316; wait 10; rclick 300 300; wait 10; "
            + $"click 250 170; wait 70; {Next}{Next}click 100 {Choice(3, 6)}; wait 20; click 434 371; wait 10; click 309 317; wait 10; ");

        Assert.Equal(Hired(before, k => k.IsAdvisor) + 1, Hired(after, k => k.IsAdvisor));
        Assert.Equal(Hired(before, k => k.IsPilot) - 1, Hired(after, k => k.IsPilot));
    }

    // V8: the loan clerk lends the whole credit limit; from the share clerk the player buys
    // half the free shares of the second airline.
    [Fact]
    public void BankLoanAndShares()
    {
        var (before, after, _) = Play(Begin
            + $"room 100; wait 10; click 293 208; wait 30; click 100 {Choice(0, 3)}; wait 30; click 398 291; wait 30; rclick 300 300; wait 10; "
            + $"click 530 280; wait 70; {Next}click 100 {Choice(0, 6)}; wait 70; {Next}click 100 {Choice(1, 5)}; wait 30; click 425 280; wait 30; ");

        long loan = after.Local.Credit;
        Assert.True(loan > 0);
        Assert.Equal(0, before.Local.Credit);
        Assert.True(after.Local.SharesOwned[1] > 0);
        long shares = after.Local.Money - before.Local.Money - loan;
        Assert.True(shares < 0, "the shares are paid for");
    }

    // V9: the broker sells one of the smallest type (sixth in his list), the museum its first used
    // plane; the first plane of the sale list goes back to the museum.
    [Fact]
    public void BrokerAndMuseumBuyAndSell()
    {
        var (before, after, _) = Play(Begin
            + $"room 105; wait 10; click 500 300; wait 70; {Next}click 100 {Choice(0, 4)}; wait 70; {Next}wait 20; click 400 209; wait 70; {Next}click 100 {Choice(1, 3)}; wait 70; rclick 320 200; wait 10; rclick 320 200; wait 10; "
            + $"room 102; wait 10; click 150 280; wait 70; {Next}click 100 {Choice(0, 2)}; wait 70; save 3; "
            + $"click 500 300; wait 70; {Next}click 100 {Choice(1, 3)}; wait 70; {Next}wait 20; click 400 144; wait 70; {Next}click 100 {Choice(0, 2)}; wait 70; ");

        var bought = Read(3).Local;
        Assert.Equal(before.Local.Planes.Count + 2, bought.Planes.Count);
        Assert.Contains(bought.Planes.Items, p => p.Model == "NW 48 Prop");
        Assert.True(bought.Money < before.Local.Money - 900_000);          // and the museum's price
        Assert.Equal(bought.Planes.Count - 1, after.Local.Planes.Count);
        Assert.True(after.Local.Money > bought.Money);
    }

    // V10: an order from the travel agency, last minute and the freight counter, and a foreign
    // one from a branch rung from the office phone book.
    [Fact]
    public void OrderCountersAndForeignOrders()
    {
        var (before, after, output) = Play(Begin
            + "room 111; wait 10; click 520 110; wait 30; rclick 320 200; wait 10; "
            + "room 103; wait 10; click 90 110; wait 30; rclick 320 200; wait 10; "
            + "room 121; wait 10; click 110 265; wait 30; rclick 320 200; wait 10; "
            // branches in the first cities; the phone book's branch list, the first branch
            + "branch 0; branch 1; branch 2; room 10; wait 10; click 377 335; wait 100; click 318 293; wait 10; click 318 125; wait 60; "
            + $"{Next}click 100 {Choice(1, 3)}; wait 30; click 426 139; wait 20; ");

        Assert.Equal(before.Local.Contracts.Count + 3, after.Local.Contracts.Count);
        Assert.Equal(before.Local.Freights.Count + 1, after.Local.Freights.Count);
        Assert.Contains("screen FreightRoom", output);
        // The branch rung is Berlin (longitude 13), whose globe turn is (13 + 170) * 177 - 14700.
        Assert.Contains("world globe turned to 17691", output);
    }

    // V11: a route rented at the route box and the smallest company campaign at the agency on
    // day 0; on day 1 a bid on the first gate on the auction board.
    [Fact]
    public void RouteBoxAdvertisingAndAuction()
    {
        var (before, after, _) = Play(Begin
            + "room 85; wait 10; click 520 345; wait 10; click 540 35; wait 20; click 225 300; wait 20; rclick 320 200; wait 10; "
            + $"room 109; wait 10; click 378 338; wait 70; {Next}click 100 {Choice(1, 5)}; wait 70; {Next}{Next}click 100 {Choice(0, 7)}; wait 70; {Next}rclick 300 300; wait 10; rclick 320 200; wait 10; "
            + "save 3; callday; wait 700; click 412 400; wait 30; stop; room 108; wait 10; click 17 296; wait 10; ");

        Assert.Equal(0, before.Local.RentRoutes.Count(r => r.Rank != 0));
        Assert.Equal(2, after.Local.RentRoutes.Count(r => r.Rank != 0));   // both directions
        Assert.Equal(before.Local.Money - Advertising.PriceOf(AdType.Company, 0), Read(3).Local.Money);
        Assert.Equal(1, after.Clock.Date);
        Assert.Equal(0, after.Auctions.Gates[0].Player);

        // On day 5 the fourth gate's slip lies over the third city's: the click bids on the gate.
        const string Day = "callday; wait 700; click 412 400; wait 30; stop; ";
        (_, after, _) = Play(Begin + Day + Day + Day + Day + Day + "room 108; wait 10; click 20 160; wait 10; ");
        Assert.Equal((5, 0, -1), (after.Clock.Date, after.Auctions.Gates[3].Player, after.Auctions.Cities[2].Player));
    }

    // V12: the mechanic's repair list sets the first plane's target to 80; the first plane gets
    // the best seats; the security officer guards the first thing on his list.
    [Fact]
    public void WorkshopEquipmentAndSecurity()
    {
        var (before, after, _) = Play(Begin
            + $"room 110; wait 10; click 229 325; wait 70; {Next}click 100 {Choice(3, 7)}; wait 30; click 236 151; wait 10; type 80; key enter; wait 10; click 216 313; wait 30; rclick 300 300; wait 10; rclick 300 300; wait 10; "
            + "room 120; wait 10; click 610 25; wait 10; rclick 300 300; wait 10; "
            + $"room 123; wait 10; click 345 200; wait 70; {Next}click 100 {Choice(1, 3)}; wait 30; click 236 154; wait 10; ");

        var plane = after.Local.Planes.Items.First();
        Assert.Equal(100, before.Local.Planes.Items.First().TargetCondition);
        Assert.Equal(80, plane.TargetCondition);
        Assert.Equal(2, plane.EquipmentTarget[OpenAT.Sim.Fleet.Equip.Seats]);
        Assert.Equal(0, before.Local.SecurityFlags);
        Assert.Equal(1, after.Local.SecurityFlags);
    }

    // V13: a beer from duty free, a look at the kiosk's papers, and a prank on the next airline
    // ordered at the sabotage room.
    [Fact]
    public void DutyFreeKioskAndSabotage()
    {
        var (before, after, output) = Play(Begin
            + "room 80; wait 10; click 300 315; wait 10; rclick 320 200; wait 10; "
            + "room 101; wait 10; move 460 300; wait 60; rclick 320 200; wait 10; "
            + $"trust 1; room 112; wait 10; click 480 350; wait 70; {Next}click 100 {Choice(0, 4)}; wait 70; {Next}click 100 {Choice(1, 3)}; wait 70; click 100 {Choice(1, 2)}; wait 70; ");

        Assert.False(before.Local.HasItem(4));
        Assert.True(after.Local.HasItem(4));
        Assert.Contains("screen KioskRoom", output);
        Assert.Equal(1, after.Local.Sabotage.PersonMode);
        Assert.True(after.Local.Money < before.Local.Money);
    }

    // V13, the space mission: the horseshoe wins the drinker's trust; the space agency sells the
    // first rocket part and says goodbye once; a look through the telescope costs a dollar.
    [Fact]
    public void BarSpacePartsAndTelescope()
    {
        var (before, after, output) = Play(Begin
            + $"item 13; room 84; wait 10; click 270 455; wait 70; {Next}rclick 320 200; wait 10; "
            + $"room 115; wait 10; {Next}click 300 250; wait 70; {Next}click 100 {Choice(2, 4)}; wait 70; click 100 {Choice(0, 4)}; wait 70; {Next}"
            + $"rclick 320 200; wait 10; rclick 320 200; wait 70; {Next}"
            + "room 118; wait 30; rclick 320 200; wait 10; ", "5");

        Assert.False(before.Local.TrinkerTrust);
        Assert.True(after.Local.TrinkerTrust);
        Assert.False(after.Local.HasItem(13));
        Assert.Equal(1, after.Local.Counters.RocketFlags);
        Assert.True(after.Local.TalkedToNasa);
        Assert.Equal(before.Local.Money - 200_000 - 1, after.Local.Money);
        Assert.Contains("screen InselRoom", output);
    }

    // The pliers used in the second airline's office cut its power and are used up; tried
    // again in the third airline's office, with no pliers left, they do nothing.
    [Fact]
    public void PliersCutARivalsOfficePower()
    {
        var (before, after, _) = Play(Begin
            + "item 23; room 20; wait 10; click 270 455; wait 10; rclick 320 200; wait 10; "
            + "room 30; wait 10; click 270 455; wait 10; ");

        Assert.Equal(0, before.Players[1].OfficeState);
        Assert.Equal(3, after.Players[1].OfficeState);
        Assert.Equal(0, after.Players[2].OfficeState);
        Assert.False(after.Local.HasItem(23));
    }

    // V15: the boss's first briefing clicked through, the day called off, the evening, and the
    // next morning's briefing with its reviews heard again before the day starts.
    [Fact]
    public void BriefingEveningAndReports()
    {
        string reviews = string.Concat(Enumerable.Repeat(Next, 10));
        var (exit, output) = Repo.Play(_data, "-openat-install", Repo.Install, "-openat-newgame", "-openat-auto",
            $"wait 40; key esc; wait 40; {Next}{Next}{Next}log; stop; callday; wait 700; click 220 400; wait 70; {reviews}wait 30; save 1; quit");

        Assert.Equal(0, exit);
        Assert.Contains("screen AbendRoom", output);
        Assert.Matches(@"test: day 0  9:0\d .* rooms \n", output);       // the day runs, in the hall
        World w = Read(1);
        Assert.Equal(1, w.Clock.Date);
        Assert.Equal(DayState.Playing, w.Clock.State);
    }

    // V16: the graphs, and the sheet pulled down; the room keeps both for the next visit.
    [Fact]
    public void StatisticsKeepsItsView()
    {
        var (before, after, _) = Play(Begin + "room 119; wait 10; click 97 400; wait 10; click 400 25; wait 120; rclick 320 200; wait 10; ");

        Assert.False(before.Local.Extensions.ContainsKey(StatisticsScreenState.Key));
        var st = Assert.IsType<StatisticsScreenState>(after.Local.Extensions[StatisticsScreenState.Key]);
        Assert.Equal(1, st.Group);
        Assert.True(st.GraphDown);
    }

    // V17: the fourth airline rings the office; asked about working together, it agrees.
    [Fact]
    public void ARivalCallsAndAgreesToWorkTogether()
    {
        var (before, after, output) = Play(Begin
            + $"room 10; wait 2400; {Next}{Next}click 100 {Choice(0, 2)}; wait 70; {Next}rclick 300 300; wait 60; ", "-openat-rivalcall", "3");

        Assert.Contains("screen RivalCallScreen", output);
        Assert.False(before.Players[3].Cooperates[0]);
        Assert.True(after.Players[3].Cooperates[0]);
        Assert.Equal(before.Players[3].Sympathy[0] + 30, after.Players[3].Sympathy[0]);
    }

    private const string Met = "openat.metWerbung";

    // The advertising agency is shut in the first missions: its man can't be asked.
    [Fact]
    public void AClosedAgencyTakesNoCampaign()
    {
        var (before, after, _) = Play(Begin + $"room 109; wait 10; click 378 338; wait 70; {Next}click 100 {Choice(1, 5)}; wait 70; {Next}{Next}click 100 {Choice(0, 7)}; wait 70; {Next}", "1");

        Assert.Equal(before.Local.Money, after.Local.Money);
        Assert.False(after.Local.Extensions.ContainsKey(Met));
    }

    // A campaign that would take the money below the debt limit is refused.
    [Fact]
    public void NoCampaignPastTheDebtLimit()
    {
        var (_, after, _) = Play(Begin + $"money -999500; room 109; wait 10; click 378 338; wait 70; {Next}click 100 {Choice(1, 5)}; wait 70; {Next}{Next}click 100 {Choice(0, 7)}; wait 70; {Next}");

        Assert.Equal(-999500, after.Local.Money);
        Assert.True(after.Local.Extensions.ContainsKey(Met));            // he was asked
    }

    // The broker sells no plane that would take the money below the debt limit.
    [Fact]
    public void NoPlaneFromTheBrokerPastTheDebtLimit()
    {
        var (before, after, _) = Play(Begin + $"money -500000; room 105; wait 10; click 500 300; wait 70; {Next}click 100 {Choice(0, 4)}; wait 70; {Next}wait 20; click 400 209; wait 70; {Next}click 100 {Choice(1, 2)}; wait 70; ");

        Assert.Equal(before.Local.Planes.Count, after.Local.Planes.Count);
        Assert.Equal(-500000, after.Local.Money);
    }

    // Five million in debt at night: at the next briefing the boss ends the game, and the game
    // over screen leads back to the main menu.
    [Fact]
    public void DeepDebtEndsTheGameAtTheBriefing()
    {
        var (exit, output) = Repo.Play(_data, "-openat-install", Repo.Install, "-openat-newgame", "-openat-auto",
            $"{Begin}money -6000000; callday; wait 700; click 220 400; wait 70; {Next}{Next}{Next}{Next}wait 200; click 300 300; wait 30; quit");

        Assert.Equal(0, exit);
        int briefing = output.LastIndexOf("screen AufsichtRoom", StringComparison.Ordinal);
        Assert.True(briefing > output.IndexOf("screen AbendRoom", StringComparison.Ordinal));
        Assert.Contains("screen MainMenuScreen", output[briefing..]);
    }
}
