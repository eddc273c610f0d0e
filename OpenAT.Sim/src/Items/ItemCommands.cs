/*
 * Validates and applies item-related commands against the World. ItemPlayerCommand.Validate checks
 * the player index and that the player is still in, then defers to each subclass's Check; Apply
 * calls the subclass's Run, which mostly hands off to ItemEngine or ItemSystems and sometimes
 * publishes an event. Run repeats none of the checks, so it relies on a prior successful Validate.
 * Each Check returns the first failing reason, so the order of its tests decides which code a
 * caller sees.
 */
namespace OpenAT.Sim.Items;

using OpenAT.Sim.Core;

/// <summary>
/// A command of one player that is still in the game; subclasses add
/// their own checks and effect.
/// </summary>
public abstract class ItemPlayerCommand : ICommand<World>
{
    public readonly int PlayerIndex;

    protected ItemPlayerCommand(int player) => PlayerIndex = player;

    protected abstract CommandResult Check(World w, Player p);

    protected abstract void Run(World w, Player p);

    public CommandResult Validate(World w)
    {
        // The range is checked before w.Players is indexed, so a bad index yields a failure result
        // instead of an index error.
        if (PlayerIndex < 0 || PlayerIndex >= 4)
        {
            return CommandResult.Fail("bad-player");
        }

        Player p = w.Players[PlayerIndex];
        // Players who are out are rejected here, so no subclass Check needs to test IsOut for the
        // acting player.
        if (p.IsOut)
        {
            return CommandResult.Fail("player-out");
        }

        return Check(w, p);
    }

    /// <summary>
    /// Looks the player up again at apply time and runs the effect with no further checks.
    /// </summary>
    public void Apply(World w) => Run(w, w.Players[PlayerIndex]);
}

public sealed class UseItemCommand : ItemPlayerCommand
{
    public readonly int Slot;

    public readonly ItemUseContext Context;

    /// <summary>
    /// Set only by Run; it keeps its default value until Apply has run.
    /// </summary>
    public ItemUsed Result { get; private set; }

    public UseItemCommand(int player, int slot, ItemUseContext context)
        : base(player)
    {
        Slot = slot;
        Context = context;
    }

    protected override CommandResult Check(World w, Player p)
    {
        // Bounds are tested before p.Items is indexed, and the || short-circuits, so an
        // out-of-range Slot never reaches the indexer; 255 is the Inventory empty marker.
        if (Slot < 0 || Slot >= Inventory.Slots || p.Items[Slot] == 255)
        {
            return CommandResult.Fail("empty-slot");
        }

        if (w.Clock.Frozen)
        {
            return CommandResult.Fail("no-time");
        }

        return CommandResult.Success;
    }

    protected override void Run(World w, Player p)
    {
        // Reads the item from Slot when the command applies, not when it was created.
        Result = ItemEngine.Use(w, p, p.Items[Slot], Context);
        w.Events.Publish(Result);
    }
}

public sealed class DropItemCommand : ItemPlayerCommand
{
    public readonly int Slot;

    public DropItemCommand(int player, int slot)
        : base(player) => Slot = slot;

    /// <summary>
    /// Same slot test as UseItemCommand, but with no clock check.
    /// </summary>
    protected override CommandResult Check(World w, Player p) =>
        Slot >= 0 && Slot < Inventory.Slots && p.Items[Slot] != 255
            ? CommandResult.Success
            : CommandResult.Fail("empty-slot");

    protected override void Run(World w, Player p)
    {
        // RemoveAt returns the id that was held; the remaining items are then re-sorted, so later
        // slot numbers can shift.
        int item = p.Items.RemoveAt(Slot);
        w.Events.Publish(new InventoryChanged(p, item, false, "drop"));
    }
}

/// <summary>Picks up an item lying somewhere in the airport.</summary>
public sealed class PickUpItemCommand : ItemPlayerCommand
{
    public readonly int Item;

    public PickUpItemCommand(int player, int item)
        : base(player) => Item = item;

    private static CommandResult There(bool present) =>
        present ? CommandResult.Success : CommandResult.Fail("not-there");

    protected override CommandResult Check(World w, Player p)
    {
        // Space is tested first, so a full inventory reports inventory-full even when the item is
        // not there.
        if (!p.Items.HasSpace)
        {
            return CommandResult.Fail("inventory-full");
        }

        WorldItems items = w.Items;
        // Only the ids listed below can be picked up; any other id fails with not-a-found-item.
        switch (Item)
        {
            case 18:
                return There(items.Glove && !p.HasItem(Item));

            case 16:
                return There(items.PaperClip && !p.HasItem(Item));

            case 17:
                // GlueState 0 gets its own failure code; only state 1 counts as lying there.
                if (items.GlueState == 0)
                {
                    return CommandResult.Fail("fracht-1010");
                }
                return There(items.GlueState == 1 && !p.HasItem(Item));

            // This case and the next have no holding check, unlike the other world items.
            case 24:
                return There(items.Perfume);

            case 23:
                return There(items.Pliers);

            case 7:
                return There(items.Postcard && !p.SeligTrust && w.Difficulty != 0);

            case 21:
            {
                // Present only if at least one firm still in has OfficeState 2; firms that are out
                // are ignored even if their state is 2.
                bool anyExploded = false;
                foreach (Player firm in w.Players)
                {
                    if (!firm.IsOut && firm.OfficeState == 2)
                    {
                        anyExploded = true;
                    }
                }
                return There(anyExploded && items.GlowingCoal && p.Owner == 0);
            }

            case 12:
                // Refused if the player already holds either 12 or 13.
                return There(!p.HasItem(12) && !p.HasItem(13)
                    && !p.TrinkerTrust && w.Difficulty != 0);

            case 9:
                return There(!p.HasItem(Item));

            case 6:
                // MechTrust 0 gets its own code before the holding test.
                if (p.MechTrust == 0)
                {
                    return CommandResult.Fail("mech-20");
                }
                return There(!p.HasItem(Item));

            default:
                return CommandResult.Fail("not-a-found-item");
        }
    }

    /// <summary>
    /// Run does no checks of its own and leaves the pickup to ItemEngine.TryPickUp.
    /// </summary>
    protected override void Run(World w, Player p) => ItemEngine.TryPickUp(w, p, Item);
}

/// <summary>An item handed over by a character that trusts the player.</summary>
public sealed class ReceiveRewardCommand : ItemPlayerCommand
{
    public readonly int Item;

    public ReceiveRewardCommand(int player, int item)
        : base(player) => Item = item;

    private static CommandResult Trusted(bool ok) =>
        ok ? CommandResult.Success : CommandResult.Fail("no-trust");

    protected override CommandResult Check(World w, Player p)
    {
        // Handled before the space test, so this item needs only item 18 in hand, even when the
        // inventory is full.
        if (Item == 19)
        {
            return p.HasItem(18) ? CommandResult.Success : CommandResult.Fail("no-glove");
        }

        if (!p.Items.HasSpace)
        {
            return CommandResult.Fail("inventory-full");
        }

        switch (Item)
        {
            case 13:
                return Trusted(p.DutyTrust && !p.HasItem(Item) && !p.TrinkerTrust);

            case 10:
                // Needs two trust conditions and the absence of both 10 and 11, and is refused
                // once WerbungTrust is set, which is the condition for case 11.
                return Trusted(p.SpiderTrust && p.Sabotage.Trust > 0
                    && !p.HasItem(10) && !p.HasItem(11) && !p.WerbungTrust);

            case 11:
                return Trusted(p.WerbungTrust && !p.HasItem(Item));

            case 8:
                return Trusted(p.SeligTrust && !p.HasItem(Item));

            case 20:
                return Trusted(p.KioskTrust && !p.HasItem(Item));

            default:
                return CommandResult.Fail("not-a-reward");
        }
    }

    protected override void Run(World w, Player p) => ItemEngine.TryReward(w, p, Item);
}

public sealed class UseVendingMachineCommand : ItemPlayerCommand
{
    public bool GotRedBull { get; private set; }

    public UseVendingMachineCommand(int player)
        : base(player)
    {
    }

    /// <summary>
    /// Always valid; the outcome is decided in Run.
    /// </summary>
    protected override CommandResult Check(World w, Player p) => CommandResult.Success;

    protected override void Run(World w, Player p)
    {
        // This command uses none of ReceiveRewardCommand's checks and goes by TryReward's return
        // value; when it returns false, p.Drunk is reset to 0 and GotRedBull stays false.
        GotRedBull = ItemEngine.TryReward(w, p, 19);
        if (!GotRedBull)
        {
            p.Drunk = 0;
        }
    }
}

public sealed class OfferChocolatesCommand : ItemPlayerCommand
{
    public readonly int Rival;

    public OfferChocolatesCommand(int player, int rival)
        : base(player) => Rival = rival;

    protected override CommandResult Check(World w, Player p)
    {
        // The rival must be another firm in 0–3; an index equal to the acting player is refused.
        if (Rival < 0 || Rival >= 4 || Rival == p.Index)
        {
            return CommandResult.Fail("bad-rival");
        }

        // Holding either 14 or 15 is enough.
        if (!p.HasItem(14) && !p.HasItem(15))
        {
            return CommandResult.Fail("no-chocolates");
        }

        return CommandResult.Success;
    }

    protected override void Run(World w, Player p) =>
        ItemEngine.OfferChocolates(w, p, w.Players[Rival]);
}

public sealed class SetLaptopOpenCommand : ItemPlayerCommand
{
    public readonly bool Open;

    public SetLaptopOpenCommand(int player, bool open)
        : base(player) => Open = open;

    protected override CommandResult Check(World w, Player p) =>
        Open && !p.HasItem(0) ? CommandResult.Fail("no-laptop") : CommandResult.Success;

    protected override void Run(World w, Player p) => p.LaptopOpen = Open;
}

public sealed class BuyDutyFreeCommand : ItemPlayerCommand
{
    public readonly int Item;

    public BuyDutyFreeCommand(int player, int item)
        : base(player) => Item = item;

    protected override CommandResult Check(World w, Player p)
    {
        // A negative direct price means the catalog does not sell the item; this is tested before
        // the offer and space checks.
        if (w.Items.Catalog.DirectPrice(Item) < 0L)
        {
            return CommandResult.Fail("not-sold");
        }

        if (!ItemEngine.Offered(w, p, Item))
        {
            return CommandResult.Fail("not-offered");
        }

        if (!p.Items.HasSpace)
        {
            return CommandResult.Fail("inventory-full");
        }

        return CommandResult.Success;
    }

    protected override void Run(World w, Player p) => ItemEngine.BuyDirect(w, p, Item);
}

public sealed class BuyLaptopCommand : ItemPlayerCommand
{
    public BuyLaptopCommand(int player)
        : base(player)
    {
    }

    protected override CommandResult Check(World w, Player p)
    {
        // The four listed states each fail with their own code; any other state falls through to
        // the inventory test.
        switch (ItemEngine.LaptopState(w, p))
        {
            case ItemEngine.LaptopOffer.VirusDialog:
                return CommandResult.Fail("virus");
            case ItemEngine.LaptopOffer.MaxModel:
                return CommandResult.Fail("max-model");
            case ItemEngine.LaptopOffer.Locked:
                return CommandResult.Fail("duty-3");
            case ItemEngine.LaptopOffer.SoldToday:
                return CommandResult.Fail("duty-1");
        }

        // Only enforced when the option is on, and a player already holding item 0 passes even
        // with a full inventory.
        if (w.Options.FixLaptopFullInventory && !p.HasItem(0) && !p.Items.HasSpace)
        {
            return CommandResult.Fail("inventory-full");
        }

        return CommandResult.Success;
    }

    protected override void Run(World w, Player p) => ItemEngine.BuyLaptop(w, p, false);
}

public sealed class LaptopRepairCommand : ItemPlayerCommand
{
    public LaptopRepairCommand(int player)
        : base(player)
    {
    }

    protected override CommandResult Check(World w, Player p)
    {
        // Virus state 1 needs item 0 in hand; state 3 needs a free slot; any other state has
        // nothing to repair.
        if (p.LaptopVirus == 1 && p.HasItem(0))
        {
            return CommandResult.Success;
        }

        if (p.LaptopVirus == 3)
        {
            return p.Items.HasSpace ? CommandResult.Success : CommandResult.Fail("inventory-full");
        }

        return CommandResult.Fail("nothing-to-repair");
    }

    protected override void Run(World w, Player p) => ItemEngine.LaptopRepair(w, p);
}

public sealed class CutOfficePowerCommand : ItemPlayerCommand
{
    public readonly int Victim;

    public CutOfficePowerCommand(int player, int victim)
        : base(player) => Victim = victim;

    protected override CommandResult Check(World w, Player p)
    {
        // The victim must be another firm in 0–3.
        if (Victim < 0 || Victim >= 4 || Victim == p.Index)
        {
            return CommandResult.Fail("bad-victim");
        }

        if (!p.HasItem(23))
        {
            return CommandResult.Fail("no-pliers");
        }

        // Only an office in state 0 can have its power cut.
        if (w.Players[Victim].OfficeState != 0)
        {
            return CommandResult.Fail("office-not-intact");
        }

        return CommandResult.Success;
    }

    protected override void Run(World w, Player p) =>
        ItemEngine.CutOfficePower(w, p, w.Players[Victim]);
}

public sealed class ExplodeOfficeCommand : ItemPlayerCommand
{
    public ExplodeOfficeCommand(int player)
        : base(player)
    {
    }

    /// <summary>
    /// Only OfficeState 1 lets the player trigger the explosion.
    /// </summary>
    protected override CommandResult Check(World w, Player p) =>
        p.OfficeState == 1 ? CommandResult.Success : CommandResult.Fail("no-bomb");

    protected override void Run(World w, Player p) => ItemSystems.Explode(w, p);
}

/// <summary>
/// Not tied to a player: always valid, and it sets w.Items.Slimed to 2.
/// </summary>
public sealed class SetWorkshopSlimedCommand : ICommand<World>
{
    public CommandResult Validate(World w) => CommandResult.Success;

    public void Apply(World w) => w.Items.Slimed = 2;
}

public sealed class DrinkerEndsStrikeCommand : ItemPlayerCommand
{
    public DrinkerEndsStrikeCommand(int player)
        : base(player)
    {
    }

    protected override CommandResult Check(World w, Player p)
    {
        if (!p.TrinkerTrust)
        {
            return CommandResult.Fail("no-trust");
        }

        // Trust is tested before the strike state, so an untrusted player gets no-trust whatever
        // the strike state is.
        if (!OpenAT.Sim.Staff.EndStrikeCommand.DrinkerCanEnd(p))
        {
            return CommandResult.Fail("no-strike");
        }

        return CommandResult.Success;
    }

    protected override void Run(World w, Player p) =>
        OpenAT.Sim.Staff.EndStrikeCommand.DrinkerStarts(p);
}

public sealed class NasaFarewellCommand : ItemPlayerCommand
{
    public NasaFarewellCommand(int player)
        : base(player)
    {
    }

    /// <summary>
    /// One-time command: once TalkedToNasa is set, later runs fail with already.
    /// </summary>
    protected override CommandResult Check(World w, Player p) =>
        p.TalkedToNasa ? CommandResult.Fail("already") : CommandResult.Success;

    protected override void Run(World w, Player p) => p.TalkedToNasa = true;
}

public sealed class ToggleSecurityCommand : ItemPlayerCommand
{
    public readonly int Row;

    public ToggleSecurityCommand(int player, int row)
        : base(player) => Row = row;

    protected override CommandResult Check(World w, Player p)
    {
        // An outage closes every row before the row number is looked at.
        if (w.Items.SecurityOutageDays > 0)
        {
            return CommandResult.Fail("security-closed");
        }

        if (Row < 0 || Row >= 9)
        {
            return CommandResult.Fail("bad-row");
        }

        if (Row == 1 && !p.HasItem(0))
        {
            return CommandResult.Fail("no-laptop");
        }

        return CommandResult.Success;
    }

    protected override void Run(World w, Player p)
    {
        // Toggle is told whether the player holds item 0, and the resulting flags are published.
        p.SecurityFlags = SecurityBits.Toggle(p.SecurityFlags, Row, p.HasItem(0));
        w.Events.Publish(new SecurityChanged(p, p.SecurityFlags));
    }
}

/// <summary>Buys one rocket or space-station part.</summary>
public sealed class BuySpacePartCommand : ItemPlayerCommand
{
    /// <summary>
    /// Bit position 0–9 in the player's RocketFlags mask.
    /// </summary>
    public readonly int Bit;

    public BuySpacePartCommand(int player, int bit)
        : base(player) => Bit = bit;

    protected override CommandResult Check(World w, Player p)
    {
        if (!SpaceParts.HasNasa(w.Difficulty))
        {
            return CommandResult.Fail("no-nasa");
        }

        if (Bit < 0 || Bit >= 10)
        {
            return CommandResult.Fail("bad-part");
        }

        int owned = p.Counters.RocketFlags;
        long price = SpaceParts.Price(w.Difficulty, Bit);
        // For example, Bit 3 tests mask 8, so owned 0b1010 already has the part.
        bool hasPart = (owned & (1 << Bit)) != 0;

        // In rocket missions an owned part, missing prerequisites and lack of money each fail with
        // their own code, in that order.
        if (SpaceParts.IsRocketMission(w.Difficulty))
        {
            if (hasPart)
            {
                return CommandResult.Fail("nasa-5098");
            }

            int needed = SpaceParts.RocketPrerequisites(Bit);
            // Every prerequisite bit must be owned, e.g. needed 0b0011 with owned 0b0001 gives
            // 0b0001 ≠ 0b0011 and fails; a text id of 0 falls back to not-offered.
            if ((owned & needed) != needed)
            {
                int text = SpaceParts.RocketPrerequisiteText(Bit, owned);
                return CommandResult.Fail(text != 0 ? $"nasa-{text}" : "not-offered");
            }

            if (p.Money < price)
            {
                return CommandResult.Fail("nasa-7000");
            }
        }
        else
        {
            if (!SpaceParts.StationOffered(Bit, owned))
            {
                // A part that is not offered but already owned reports nasa-8301, the same code as
                // the owned check below.
                return CommandResult.Fail(hasPart ? "nasa-8301" : "not-offered");
            }

            if (hasPart)
            {
                return CommandResult.Fail("nasa-8301");
            }

            if (p.Money < price)
            {
                return CommandResult.Fail("nasa-8300");
            }
        }

        return CommandResult.Success;
    }

    /// <summary>
    /// The price is worked out again at apply time from difficulty and bit, rather than taken from
    /// Check.
    /// </summary>
    protected override void Run(World w, Player p) =>
        ItemSystems.AddSpacePart(w, p, Bit, SpaceParts.Price(w.Difficulty, Bit));
}

public sealed class UseTelescopeCommand : ItemPlayerCommand
{
    public UseTelescopeCommand(int player)
        : base(player)
    {
    }

    protected override CommandResult Check(World w, Player p) => CommandResult.Success;

    /// <summary>
    /// Always valid; Run books -1 through Player.Book with 3300 and no third argument.
    /// </summary>
    protected override void Run(World w, Player p) => p.Book(-1L, 3300, null);
}
