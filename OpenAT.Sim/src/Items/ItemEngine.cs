/*
 * Holds the item side of the simulation: the events that screens listen to, the item and room
 * numbers, the price catalogue, and the static ItemEngine that changes inventories, world item
 * flags and player fields. Each inventory change goes through Give or Take, which publish
 * InventoryChanged only when the change really happened. Buying, pickups, dialogue rewards and Use
 * all build on those two calls and the shared WorldItems state, such as GlueState, the
 * one-laptop-a-day marker and the outage days. The catalogue keeps its built-in prices until Load
 * reads the standard text.
 */
using System;
using System.Collections.Generic;
using OpenAT.Formats;
using OpenAT.Sim.Contracts;
using OpenAT.Sim.Core;
using OpenAT.Sim.Fleet;
using OpenAT.Sim.Hall;
using OpenAT.Sim.Missions;
using OpenAT.Sim.Stats;

namespace OpenAT.Sim.Items
{
    // ══════════════════════════════════════════════════════════════════════
    // ItemEngine.cs — inventory, the item catalogue prices, item use and
    // the direct-buy path.
    // ══════════════════════════════════════════════════════════════════════

    // ───── events the screens listen to ─────
    public sealed class InventoryChanged : ISimEvent
    {
        /// <summary>
        /// Give and Take publish this after a real add or remove, and the red-bull trade publishes
        /// it twice. Source is the caller's tag, such as "shop", "found", "dialog", "use", "gift"
        /// or "vending".
        /// </summary>
        public readonly Player Player;
        public readonly int Item;
        public readonly bool Added;     // false: lost
        public readonly string Source;
        public InventoryChanged(Player p, int item, bool added, string source)
        { Player = p; Item = item; Added = added; Source = source; }
    }

    /// <summary>An item was used.</summary>
    public sealed class ItemUsed : ISimEvent
    {
        /// <summary>
        /// Use builds and returns this without publishing it; the caller acts on Outcome and the
        /// optional fields below.
        /// </summary>
        public readonly Player Player;
        public readonly int Item;
        public readonly int Room;
        public readonly ItemUseOutcome Outcome;
        /// <summary>PlayAutoDialog(par) when the screen wants one;
        /// 10000+item is the gift dialogue.</summary>
        public int DialogPar;
        /// <summary>
        /// Set only on Refused outcomes, to RequestNoGlue or RequestNoStench.
        /// </summary>
        public int RequestId;       // RoomRequest for the caller
        /// <summary>
        /// One of "laptop", "office-phone", "phonebook", "filofax" or "leave-laptop", or null when
        /// no screen change is wanted.
        /// </summary>
        public string Screen;
        /// <summary>
        /// A sound file name for drinking, eating or burnt premiums, or null.
        /// </summary>
        public string Sound;
        public ItemUsed(Player p, int item, int room, ItemUseOutcome o)
        { Player = p; Item = item; Room = room; Outcome = o; }
    }

    /// <summary>
    /// BuyDirect and BuyLaptop publish this after the inventory change; a free laptop reports Price
    /// 0.
    /// </summary>
    public sealed class ItemBought : ISimEvent
    {
        public readonly Player Player;
        public readonly int Item;
        public readonly long Price;
        public ItemBought(Player p, int item, long price) { Player = p; Item = item; Price = price; }
    }

    /// <summary>Manual ordering paid and recorded.</summary>
    public sealed class PrankOrdered : ISimEvent
    {
        public readonly Player Saboteur;
        public readonly Player Victim;
        public readonly PrankFamily Family;
        public readonly int Mode;
        public readonly long Price;
        public PrankOrdered(Player s, Player v, PrankFamily f, int mode, long price)
        { Saboteur = s; Victim = v; Family = f; Mode = mode; Price = price; }
    }

    public sealed class PrankExecuted : ISimEvent
    {
        public readonly SabotageAct Act;
        public readonly Player Saboteur;
        public readonly Player Victim;
        public readonly string PlaneName;
        public PrankExecuted(SabotageAct act, Player saboteur, Player victim, string planeName)
        { Act = act; Saboteur = saboteur; Victim = victim; PlaneName = planeName; }
    }

    public sealed class SabotageFined : ISimEvent
    {
        public readonly Player Culprit;
        public readonly Player Victim;
        public readonly long Fine;
        public SabotageFined(Player c, Player v, long fine) { Culprit = c; Victim = v; Fine = fine; }
    }

    public sealed class OfficeBombArmed : ISimEvent
    {
        public readonly Player Victim;
        public OfficeBombArmed(Player v) { Victim = v; }
    }

    public sealed class OfficeExploded : ISimEvent
    {
        public readonly Player Victim;
        public OfficeExploded(Player v) { Victim = v; }
    }

    /// <summary>
    /// CutOfficePower publishes this after the pliers are taken and the victim's OfficeState is
    /// set.
    /// </summary>
    public sealed class OfficePowerCut : ISimEvent
    {
        public readonly Player By;
        public readonly Player Victim;
        public OfficePowerCut(Player by, Player victim) { By = by; Victim = victim; }
    }

    /// <summary>
    /// PowerOutage publishes this once, with Days 3, after clearing every player's flags.
    /// </summary>
    public sealed class SecurityPowerOutage : ISimEvent
    {
        public readonly Player By;
        public readonly int Days;
        public SecurityPowerOutage(Player by, int days) { By = by; Days = days; }
    }

    /// <summary>A player's security flags changed.</summary>
    public sealed class SecurityChanged : ISimEvent
    {
        /// <summary>
        /// PowerOutage publishes this with Flags 0 for each player whose flags it cleared.
        /// </summary>
        public readonly Player Player;
        public readonly int Flags;
        public SecurityChanged(Player p, int flags) { Player = p; Flags = flags; }
    }

    public sealed class ToiletRun : ISimEvent
    {
        public readonly Player Player;
        public readonly int Room; // ItemRooms.WcF/WcM
        public ToiletRun(Player p, int room) { Player = p; Room = room; }
    }

    public sealed class SpacePartBought : ISimEvent
    {
        public readonly Player Player;
        public readonly int Bit;
        public readonly long Price;
        public SpacePartBought(Player p, int bit, long price) { Player = p; Bit = bit; Price = price; }
    }

    public sealed class LaptopBatteryLow : ISimEvent
    {
        public readonly Player Player;
        public readonly int Left;
        public LaptopBatteryLow(Player p, int left) { Player = p; Left = left; }
    }

    /// <summary>Glue or a stink bomb placed on the floor —
    /// <c>TileX</c> = -1 when the thrower wasn't in the hall.</summary>
    public sealed class FloorSabotagePlaced : ISimEvent
    {
        /// <summary>
        /// PlaceGlue and PlaceStinkBomb publish this, with tile -1, -1 when the player has no hall
        /// person.
        /// </summary>
        public readonly Player Player;
        public readonly int Item;
        public readonly int TileX;
        public readonly int TileY;
        public FloorSabotagePlaced(Player p, int item, int x, int y)
        { Player = p; Item = item; TileX = x; TileY = y; }
    }

    // ══════════════════════════════════════════════════════════════════════
    public static class ItemId
    {
        /// <summary>
        /// These ids are stored in the inventory and also feed the gift dialogue number 10000 + id,
        /// so beer gives 10004.
        /// </summary>
        public const int Laptop = 0;
        public const int Phone = 1;
        public const int Filofax = 2;
        public const int MachineGun = 3;
        public const int Beer = 4;
        public const int Cigar = 5;
        public const int Oil = 6;
        public const int Postcard = 7;
        public const int Pills = 8;
        public const int Spider = 9;
        public const int Dart = 10;
        public const int Diskette = 11;
        public const int Bra = 12;
        public const int Horseshoe = 13;
        public const int Chocolates = 14;
        public const int SpikedChocolates = 15;
        public const int PaperClip = 16;
        public const int Glue = 17;
        public const int Glove = 18;
        public const int RedBull = 19;
        public const int StinkBomb = 20;
        public const int GlowingCoal = 21;
        public const int Coal = 22;
        public const int Pliers = 23;
        public const int Perfume = 24;
        public const int StinkPerfume = 25;
        /// <summary>
        /// IsValid accepts exactly 0 to 25; None (255) falls outside that range.
        /// </summary>
        public const int Count = 26;
        public const int None = 255;

        public static bool IsValid(int id) => id >= 0 && id < Count;
    }

    public static class ItemRooms
    {
        public const int Airport = 1;
        public const int Globe = 6;
        public const int Laptop = 7;
        public const int OfficeA = 10;
        public const int PersonnelA = 11;
        public const int DutyFree = 80;
        public const int Ricks = 84;
        public const int RouteBox = 85;
        public const int Bank = 100;
        public const int Kiosk = 101;
        public const int LastMinute = 103;
        public const int ArabAir = 104;
        public const int Makler = 105;
        public const int Aufsicht = 107;
        public const int Werbung = 109;
        public const int Werkstatt = 110;
        public const int Reisebuero = 111;
        public const int Sabotage = 112;
        public const int WcF = 113;
        public const int WcM = 114;
        public const int Nasa = 115;
        public const int Insel = 116;
        public const int Rushmore = 118;
        public const int Fracht = 121;
        public const int Weltall = 122;
        public const int Security = 123;

        /// <summary>
        /// Offices are spaced by 10: player 0 → 10, player 1 → 20, player 3 → 40. Personnel rooms
        /// follow the same spacing from 11, so player 2 → 31.
        /// </summary>
        public static int Office(int player) => OfficeA + OfficeA * player;
        public static int Personnel(int player) => PersonnelA + OfficeA * player;
        /// <summary>
        /// Both room 0 and room 1 count as airport, which decides where glue, stink bombs, pliers
        /// and stink perfume can be used.
        /// </summary>
        public static bool IsAirport(int room) => room == 0 || room == 1;

        /// <summary>
        /// Inverse of Office: 10 → 0 and 40 → 3. Room 25 is not a multiple of 10 and room 50 is
        /// above 40, so both give -1.
        /// </summary>
        public static int OfficeOwner(int room)
        {
            if (room < OfficeA || room > 40 || room % OfficeA != 0) return -1;
            return room / OfficeA - 1;
        }
    }

    // ══════════════════════════════════════════════════════════════════════
    public sealed class ItemCatalog
    {
        /// <summary>
        /// Load reads each price from standard text 2000 + id, so the machine gun price comes from
        /// text 2400.
        /// </summary>
        public const int MachineGunPriceId = 400;
        public const int FilofaxPriceId = 500;
        public const int PhonePriceId = 600;
        public const int BeerPriceId = 700;
        public const int ChocolatesPriceId = 801;

        // Standard text "Item" 2000+n: the laptop models at n = 0..3, the
        // other prices at their price ids.
        public readonly long[] LaptopPrice = { 10000, 30000, 50000, 100000 };
        /// <summary>
        /// Built-in defaults, used until Load finds a parsable number and kept for any entry it
        /// cannot read.
        /// </summary>
        public long MachineGunPrice = 80000;
        public long FilofaxPrice = 5000;
        public long PhonePrice = 300000;
        public long BeerPrice = 5000;
        public long ChocolatesPrice = 10000;

        /// <summary>
        /// Indexed by LaptopQuality. BuyLaptop sets the quality to 1–4, so a first laptop gets 40
        /// and the top model 1440.
        /// </summary>
        public static readonly int[] LaptopBattery = { 0, 40, 80, 200, 1440 };

        /// <summary>
        /// A null resource leaves every default in place, and each entry falls back on its own.
        /// ItemsModule.Register calls this with the world's standard text.
        /// </summary>
        public void Load(TextResource std)
        {
            if (std == null) return;
            for (int i = 0; i < 4; i++) LaptopPrice[i] = Read(std, i, LaptopPrice[i]);
            MachineGunPrice = Read(std, MachineGunPriceId, MachineGunPrice);
            FilofaxPrice = Read(std, FilofaxPriceId, FilofaxPrice);
            PhonePrice = Read(std, PhonePriceId, PhonePrice);
            BeerPrice = Read(std, BeerPriceId, BeerPrice);
            ChocolatesPrice = Read(std, ChocolatesPriceId, ChocolatesPrice);
        }

        /// <summary>
        /// Any exception from the lookup, such as a missing entry, keeps the fallback. Otherwise
        /// the text goes through ParseNumber.
        /// </summary>
        private static long Read(TextResource std, int n, long fallback)
        {
            string s;
            try { s = std.Get("Item", 2000 + n); } catch (Exception) { return fallback; }
            return ParseNumber(s, fallback);
        }

        /// <summary>The first integer in the string. '.' and ',' and ' '
        /// and '\'' are skipped, other text before any digit is ignored.</summary>
        public static long ParseNumber(string s, long fallback)
        {
            // Null or empty text keeps the fallback, as does text with no digit at all.
            if (string.IsNullOrEmpty(s)) return fallback;
            long v = 0; bool any = false;
            foreach (char c in s)
            {
                // Traces: "1.500 $" gives 1500, "Price: 80,000" skips the leading letters and
                // gives 80000, "12 34" gives 1234, and "100x5" stops at x and gives 100. Once the
                // running value passes 10^12, the whole result is the fallback, not the partial
                // number.
                if (c >= '0' && c <= '9') { v = v * 10 + (c - '0'); any = true; if (v > 1000000000000L) return fallback; }
                else if (c == '.' || c == ',' || c == ' ' || c == '\'') continue;
                else if (any) break;
            }
            // "0" yields 0 rather than the fallback, because a digit was seen.
            return any ? v : fallback;
        }

        /// <summary>The direct-buy price for <see cref="ItemId.MachineGun"/>,
        /// the filofax, phone and beer, and the chocolates. <c>-1</c>: not
        /// sold directly.</summary>
        public long DirectPrice(int item)
        {
            // Both chocolate kinds share one price. Laptops report -1 because they are sold
            // through BuyLaptop with their tier prices.
            switch (item)
            {
                case ItemId.Laptop: return -1;          // laptops: LaptopState
                case ItemId.MachineGun: return MachineGunPrice;
                case ItemId.Filofax: return FilofaxPrice;
                case ItemId.Phone: return PhonePrice;
                case ItemId.Beer: return BeerPrice;
                case ItemId.Chocolates:
                case ItemId.SpikedChocolates: return ChocolatesPrice;
                default: return -1;
            }
        }

        /// <summary>
        /// The ledger text for a BuyDirect booking, which is 1000 above the price text id (400 →
        /// 1400). Items without a direct price get 0.
        /// </summary>
        public static int LedgerTextId(int item)
        {
            switch (item)
            {
                case ItemId.MachineGun: return 1400;
                case ItemId.Filofax: return 1500;
                case ItemId.Phone: return 1600;
                case ItemId.Beer: return 1700;
                case ItemId.Chocolates:
                case ItemId.SpikedChocolates: return 1801;
                default: return 0;
            }
        }
    }

    /// <summary>The hall is optional throughout: without HallState the
    /// item-use context answers where the player stands.</summary>
    public static class ItemEngine
    {
        /// <summary>
        /// StinkBombTicks becomes the bomb person's WaitCount. DrunkPerDose is added by beer, by
        /// eating spiked chocolates and by receiving them as a human rival.
        /// </summary>
        public const int StinkBombTicks = 3960;
        public const int DrunkPerDose = 400;
        public const int CaffeinePerDrink = 2400;
        public const int StenchUnits = 2000;
        public const int GlueStuckTicks = 600;

        /// <summary>
        /// Returned in ItemUsed.RequestId when glue or a stink bomb is refused for the player's
        /// floor.
        /// </summary>
        public const int RequestNoGlue = 30;
        public const int RequestNoStench = 31;

        /// <summary>
        /// When Items.Add refuses, no event is published and false is returned. Callers depend on
        /// this to skip their side effects, such as clearing a world flag or booking a price.
        /// </summary>
        public static bool Give(World w, Player p, int item, string source)
        {
            if (!p.Items.Add(item)) return false;
            w.Events.Publish(new InventoryChanged(p, item, true, source));
            return true;
        }

        /// <summary>
        /// Same contract as Give: no event and false when the player did not hold the item.
        /// </summary>
        public static bool Take(World w, Player p, int item, string source)
        {
            if (!p.Items.Remove(item)) return false;
            w.Events.Publish(new InventoryChanged(p, item, false, source));
            return true;
        }

        /// <summary>
        /// The machine gun is offered only after date 0 and while Sabotage.Trust is 0, so handing
        /// one over at ArabAir stops further offers. Holding either chocolate kind blocks both
        /// kinds, and any other item, the laptop included, is never offered here.
        /// </summary>
        public static bool Offered(World w, Player p, int item)
        {
            switch (item)
            {
                case ItemId.MachineGun:
                    return !p.HasItem(ItemId.MachineGun) && w.Clock.Date > 0 && p.Sabotage.Trust == 0;
                case ItemId.Chocolates:
                case ItemId.SpikedChocolates:
                    return !p.HasItem(ItemId.Chocolates) && !p.HasItem(ItemId.SpikedChocolates);
                case ItemId.Phone:
                case ItemId.Filofax:
                case ItemId.Beer:
                    return !p.HasItem(item);
                default: return false;
            }
        }

        /// <summary>
        /// Offered is not consulted here. The booking and the statistic both take -price, so an
        /// 80000 machine gun books -80000, while BodyguardRebate receives the positive price.
        /// </summary>
        public static void BuyDirect(World w, Player p, int item)
        {
            long price = w.Items.Catalog.DirectPrice(item);
            // The item is handed over before money is booked, and nothing is booked if Give
            // refused.
            if (!Give(w, p, item, "shop")) return;
            // The ledger entry is tagged "Item:" plus LedgerTextId, so the filofax books
            // "Item:1500".
            p.Book(-price, 9999, "Item:" + ItemCatalog.LedgerTextId(item));
            p.Statistics.Add(StatId.ExpenseOther, -price);
            p.BodyguardRebate(price, true);
            w.Events.Publish(new ItemBought(p, item, price));
        }

        // ───── Laptop state ─────
        public enum LaptopOffer { Buy, Locked, SoldToday, VirusDialog, MaxModel, DayLimit = VirusDialog, Owned = Locked, TooSoon = SoldToday, Empty = MaxModel }

        /// <summary>
        /// The checks run in a fixed order, so a virus state 1–3 gives VirusDialog even on day 3. A
        /// top model in hand comes next, then Locked up to date 7, then SoldToday once any player
        /// bought a laptop (LaptopSoldTo is not -1).
        /// </summary>
        public static LaptopOffer LaptopState(World w, Player p)
        {
            if (p.LaptopVirus >= 1 && p.LaptopVirus <= 3) return LaptopOffer.VirusDialog;
            if (p.LaptopQuality >= 4 && p.HasItem(ItemId.Laptop)) return LaptopOffer.MaxModel;
            if (w.Clock.Date <= 7) return LaptopOffer.Locked;
            if (w.Items.LaptopSoldTo != -1) return LaptopOffer.SoldToday;
            return LaptopOffer.Buy;
        }

        /// <summary>Sells the next laptop model: one per day, the tier
        /// fields and the battery.</summary>
        public static void BuyLaptop(World w, Player p, bool free = false)
        {
            // A quality-4 player who no longer holds a laptop is dropped to 3, so they rebuy the
            // top model at slot 3's price instead of going past the table.
            if (p.LaptopQuality >= 4 && !p.HasItem(ItemId.Laptop)) p.LaptopQuality = 3;
            // Slot traces: quality 0 → slot 0 costs 10000 and ends at quality 1 with battery 40;
            // quality 3 → slot 3 costs 100000 and ends at quality 4 with battery 1440.
            int slot = Math.Min(p.LaptopQuality, 3);
            long price = w.Items.Catalog.LaptopPrice[slot];
            // The old laptop is removed first so the new one takes its slot. Take on a player
            // without a laptop just returns false. With FixLaptopFullInventory nothing is booked
            // if Give refused.
            Take(w, p, ItemId.Laptop, "upgrade");
            if (!Give(w, p, ItemId.Laptop, "shop") && w.Options.FixLaptopFullInventory) return;
            if (!free)
            {
                // The ledger tag is 1000 + slot, so the first model books "Item:1000".
                p.Book(-price, 9999, "Item:" + (1000 + slot));
                p.Statistics.Add(StatId.ExpenseOther, -price);
                p.BodyguardRebate(price, true);
            }
            p.LaptopQuality = slot + 1;
            p.LaptopBattery = ItemCatalog.LaptopBattery[p.LaptopQuality];
            // Records the buyer in the world, which makes LaptopState answer SoldToday for every
            // player afterwards.
            w.Items.LaptopSoldTo = p.Index;
            w.Events.Publish(new ItemBought(p, ItemId.Laptop, free ? 0 : price));
        }

        /// <summary>The repair steps: virus 1 + laptop → 2 (the laptop is
        /// handed in); virus 3 + empty slot → healthy. Anything else does
        /// nothing.</summary>
        public static bool LaptopRepair(World w, Player p)
        {
            // In virus state 1 the laptop is handed in and state 2 follows. The open laptop flag
            // is cleared because the item is no longer held.
            if (p.LaptopVirus == 1 && p.HasItem(ItemId.Laptop))
            {
                Take(w, p, ItemId.Laptop, "repair");
                p.LaptopVirus = 2;
                p.LaptopOpen = false;
                return true;
            }
            // State 3 returns the laptop only when the inventory has room, which is why Give's
            // result is not checked.
            if (p.LaptopVirus == 3 && p.Items.HasSpace)
            {
                Give(w, p, ItemId.Laptop, "repair");
                p.LaptopVirus = 0;
                return true;
            }
            return false;
        }

        // ───── pickup ─────
        public static bool TryPickUp(World w, Player p, int item)
        {
            // Glove, paper clip, glue, perfume, pliers, postcard and glowing coal exist once in
            // the world. Their WorldItems flag is cleared only after Give succeeds, so a full
            // inventory leaves the item in place.
            WorldItems it = w.Items;
            switch (item)
            {
                case ItemId.Glove:
                    if (!it.Glove || p.HasItem(item) || !Give(w, p, item, "found")) return false;
                    it.Glove = false;
                    return true;
                case ItemId.PaperClip:
                    if (!it.PaperClip || p.HasItem(item) || !Give(w, p, item, "found")) return false;
                    it.PaperClip = false;
                    return true;
                case ItemId.Glue:
                    // Glue can be found only in GlueState 1, which the paper-clip use at Fracht
                    // sets. Picking it up moves the state to 2.
                    if (it.GlueState != 1 || p.HasItem(item) || !Give(w, p, item, "found")) return false;
                    it.GlueState = 2;
                    return true;
                case ItemId.Perfume:
                    // Perfume and pliers skip the already-held check and depend only on the world
                    // flag.
                    if (!it.Perfume || !Give(w, p, item, "found")) return false;
                    it.Perfume = false;
                    return true;
                case ItemId.Pliers:
                    if (!it.Pliers || !Give(w, p, item, "found")) return false;
                    it.Pliers = false;
                    return true;
                case ItemId.Postcard:
                    // The postcard needs a difficulty other than 0 and a player without
                    // SeligTrust; using the postcard sets that trust.
                    if (!it.Postcard || p.SeligTrust || w.Difficulty == 0 || !Give(w, p, item, "found")) return false;
                    it.Postcard = false;
                    return true;
                case ItemId.GlowingCoal:
                    // The glowing coal can be picked up only by a player whose Owner is Berta.
                    if (!it.GlowingCoal || p.Owner != CharacterId.Berta || !Give(w, p, item, "found")) return false;
                    it.GlowingCoal = false;
                    return true;
                // Bra, spider and oil have no world flag, so each player can get one as long as
                // they hold none. The bra is also barred once the horseshoe or TrinkerTrust was
                // earned.
                case ItemId.Bra:
                    if (p.HasItem(ItemId.Bra) || p.HasItem(ItemId.Horseshoe)
                        || p.TrinkerTrust || w.Difficulty == 0) return false;
                    return Give(w, p, item, "found");
                case ItemId.Spider:
                    if (p.HasItem(item)) return false;
                    return Give(w, p, item, "found");
                case ItemId.Oil:
                    // Oil needs MechTrust above 0, which giving beer at Werkstatt raises to at
                    // least 1.
                    if (p.HasItem(item) || p.MechTrust == 0) return false;
                    return Give(w, p, item, "dialog");
                default: return false;
            }
        }

        /// <summary>Items handed out in dialogues; the glove is traded for
        /// a red bull.</summary>
        public static bool TryReward(World w, Player p, int item)
        {
            // The rewards form chains: the bra used at DutyFree sets DutyTrust for the horseshoe,
            // the spider sets SpiderTrust for the dart, the dart sets WerbungTrust for the
            // diskette, and the postcard sets SeligTrust for the pills.
            switch (item)
            {
                case ItemId.Horseshoe:
                    if (!p.DutyTrust || p.HasItem(item) || p.TrinkerTrust) return false;
                    return Give(w, p, item, "dialog");
                case ItemId.Dart:
                    if (!p.SpiderTrust || p.Sabotage.Trust == 0 || p.HasItem(ItemId.Dart)
                        || p.HasItem(ItemId.Diskette) || p.WerbungTrust) return false;
                    return Give(w, p, item, "dialog");
                case ItemId.Diskette:
                    if (!p.WerbungTrust || p.HasItem(item)) return false;
                    return Give(w, p, item, "dialog");
                case ItemId.Pills:
                    if (!p.SeligTrust || p.HasItem(item)) return false;
                    return Give(w, p, item, "dialog");
                case ItemId.StinkBomb:
                    if (!p.KioskTrust || p.HasItem(item)) return false;
                    // KioskTrust, set by the red bull at the kiosk, is spent only when the stink
                    // bomb was actually handed over.
                    if (!Give(w, p, item, "dialog")) return false;
                    p.KioskTrust = false;
                    return true;
                case ItemId.RedBull:
                    if (!p.HasItem(ItemId.Glove)) return false;
                    // Replace swaps the entry in place, so no free slot is needed. Two events
                    // follow so listeners see the glove leave and the red bull arrive.
                    p.Items.Replace(ItemId.Glove, ItemId.RedBull);
                    w.Events.Publish(new InventoryChanged(p, ItemId.Glove, false, "vending"));
                    w.Events.Publish(new InventoryChanged(p, ItemId.RedBull, true, "vending"));
                    return true;
                default: return false;
            }
        }

        // ───── item use ─────
        private static bool KioskBlocks(World w, int room)
            => room == ItemRooms.Kiosk && !w.Newspapers.IsInteresting;

        /// <summary>
        /// Use applies every state change itself and returns what the screen should do. R has no
        /// side effects. Gift returns Gift with DialogPar 10000 + item when there is a partner, and
        /// Nothing otherwise. Dialog consumes the item and returns Applied with the given dialogue
        /// number.
        /// </summary>
        public static ItemUsed Use(World w, Player p, int item, ItemUseContext ctx)
        {
            int room = ctx.Room;
            ItemUsed R(ItemUseOutcome o) => new ItemUsed(p, item, room, o);
            ItemUsed Gift() => ctx.HasPartner ? new ItemUsed(p, item, room, ItemUseOutcome.Gift) { DialogPar = 10000 + item } : R(ItemUseOutcome.Nothing);
            ItemUsed Dialog(int par) { Take(w, p, item, "use"); return new ItemUsed(p, item, room, ItemUseOutcome.Applied) { DialogPar = par }; }

            // inDialog is true exactly when the context reports no dialogue or menu open. Room
            // actions and screens below require it.
            bool inDialog = !ctx.DialogOrMenuOpen;
            bool airport = ItemRooms.IsAirport(room);

            switch (item)
            {
                case ItemId.Laptop: return inDialog ? new ItemUsed(p, item, room, ItemUseOutcome.OpenScreen) { Screen = "laptop" } : R(ItemUseOutcome.Nothing);
                case ItemId.Phone:
                    if (!inDialog || p.PhonesDown) return R(ItemUseOutcome.Nothing);
                    // The phone opens the office phone only in the player's own office, for
                    // example room 20 for player 1, and the phone book elsewhere. It does nothing
                    // at all while PhonesDown is set.
                    return new ItemUsed(p, item, room, ItemUseOutcome.OpenScreen) { Screen = room == ItemRooms.Office(p.Index) ? "office-phone" : "phonebook" };
                case ItemId.Filofax: return inDialog ? new ItemUsed(p, item, room, ItemUseOutcome.OpenScreen) { Screen = "filofax" } : R(ItemUseOutcome.Nothing);

                case ItemId.MachineGun:
                    if (KioskBlocks(w, room)) return R(ItemUseOutcome.Nothing);
                    // Raises Sabotage.Trust to at least 1 without lowering a higher value, then
                    // consumes the gun with dialogue 1.
                    if (inDialog && room == ItemRooms.ArabAir) { p.Sabotage.Trust = Math.Max(1, p.Sabotage.Trust); return Dialog(1); }
                    return Gift();
                case ItemId.Beer:
                    if (KioskBlocks(w, room)) return R(ItemUseOutcome.Nothing);
                    // Sets MechTrust to at least 1 and clears MechAngry, which unlocks the oil
                    // reward.
                    if (inDialog && room == ItemRooms.Werkstatt) { p.MechTrust = Math.Max(1, p.MechTrust); p.MechAngry = 0; return Dialog(2); }
                    if (ctx.HasPartner) return Gift();
                    // Drinking alone consumes the beer and adds 400 to Drunk.
                    Take(w, p, item, "use"); p.Drunk += DrunkPerDose;
                    return new ItemUsed(p, item, room, ItemUseOutcome.Applied) { Sound = "gulps.raw" };
                case ItemId.Oil:
                    if (KioskBlocks(w, room)) return R(ItemUseOutcome.Nothing);
                    // Oiling the globe consumes the oil but sets no dialogue number.
                    if (inDialog && room == ItemRooms.Globe) { Take(w, p, item, "use"); p.GlobeOiled = true; return R(ItemUseOutcome.Applied); }
                    return Gift();
                case ItemId.Pills:
                    if (KioskBlocks(w, room)) return R(ItemUseOutcome.Nothing);
                    // Pills cure sickness in any room the kiosk check lets through, without
                    // needing inDialog.
                    if (p.Sick) { Take(w, p, item, "use"); p.Sick = false; return R(ItemUseOutcome.Applied); }
                    return Gift();
                case ItemId.Postcard:
                    if (KioskBlocks(w, room)) return R(ItemUseOutcome.Nothing);
                    if (inDialog && room == ItemRooms.Personnel(p.Index)) { p.SeligTrust = true; return Dialog(300); }
                    return Gift();
                case ItemId.Spider:
                    if (KioskBlocks(w, room)) return R(ItemUseOutcome.Nothing);
                    if (inDialog && room == ItemRooms.Sabotage)
                    {
                        // Dialogue 3000 is returned either way, but the spider is consumed and
                        // SpiderTrust set only when Sabotage.Trust is not 0.
                        if (p.Sabotage.Trust != 0) { p.SpiderTrust = true; Take(w, p, item, "use"); }
                        return new ItemUsed(p, item, room, ItemUseOutcome.Applied) { DialogPar = 3000 };
                    }
                    return Gift();
                case ItemId.Dart:
                    if (KioskBlocks(w, room)) return R(ItemUseOutcome.Nothing);
                    if (inDialog && room == ItemRooms.Werbung)
                    {
                        // The dart works only at difficulty 2 or above, or -1. At other
                        // difficulties it falls through to Gift.
                        if (w.Difficulty >= 2 || w.Difficulty == -1) { p.WerbungTrust = true; return Dialog(8001); }
                    }
                    return Gift();
                case ItemId.Diskette:
                    if (KioskBlocks(w, room)) return R(ItemUseOutcome.Nothing);
                    // Any non-zero virus state is cleared, but only while the laptop is held.
                    // Using the diskette in the laptop room also asks the screen to leave it.
                    if (p.LaptopVirus != 0 && p.HasItem(ItemId.Laptop))
                    { Take(w, p, item, "use"); p.LaptopVirus = 0; return new ItemUsed(p, item, room, ItemUseOutcome.Applied) { Screen = room == ItemRooms.Laptop ? "leave-laptop" : null }; }
                    return Gift();
                case ItemId.Bra:
                    if (KioskBlocks(w, room)) return R(ItemUseOutcome.Nothing);
                    if (inDialog && room == ItemRooms.DutyFree) { p.DutyTrust = true; return Dialog(801); }
                    return Gift();
                case ItemId.Horseshoe:
                    if (KioskBlocks(w, room)) return R(ItemUseOutcome.Nothing);
                    if (inDialog && room == ItemRooms.Ricks) { p.TrinkerTrust = true; return Dialog(800); }
                    return Gift();
                case ItemId.Chocolates:
                case ItemId.SpikedChocolates:
                    // Chocolates skip the kiosk check: with a partner they are a gift, otherwise
                    // they are eaten, and only the spiked kind adds 400 to Drunk.
                    if (ctx.HasPartner) return Gift();
                    Take(w, p, item, "use"); if (item == ItemId.SpikedChocolates) p.Drunk += DrunkPerDose;
                    return new ItemUsed(p, item, room, ItemUseOutcome.Applied) { Sound = "eating.raw" };
                case ItemId.PaperClip:
                    // At Fracht with GlueState 0 and no glue held, the paper clip is consumed and
                    // GlueState becomes 1, which makes the glue collectable.
                    if (inDialog && room == ItemRooms.Fracht && w.Items.GlueState == 0 && !p.HasItem(ItemId.Glue))
                    { w.Items.GlueState = 1; return Dialog(1020); }
                    return Gift();
                case ItemId.Glue:
                    if (airport)
                    {
                        // Glue needs the upper floor, otherwise the result is Refused with
                        // RequestNoGlue. When PlaceGlue fails, the glue is kept and Nothing is
                        // returned.
                        if (!Upper(w, p, ctx)) return new ItemUsed(p, item, room, ItemUseOutcome.Refused) { RequestId = RequestNoGlue };
                        if (PlaceGlue(w, p)) { Take(w, p, item, "use"); return R(ItemUseOutcome.Applied); }
                        return R(ItemUseOutcome.Nothing);
                    }
                    return Gift();
                case ItemId.RedBull:
                    // At the kiosk the red bull always goes to the dialogue, whether or not
                    // inDialog holds, and sets the KioskTrust that the stink-bomb reward needs.
                    if (room == ItemRooms.Kiosk) { p.KioskTrust = true; return Dialog(1010); }
                    if (ctx.HasPartner) return Gift();
                    Take(w, p, item, "use"); p.Caffeine += CaffeinePerDrink;
                    // Mirrors the new caffeine total into the hall player, when a hall exists.
                    if (w.Hall != null) w.Hall.Players[p.Index].Koffein = p.Caffeine;
                    return new ItemUsed(p, item, room, ItemUseOutcome.Applied) { Sound = "gulps.raw" };
                case ItemId.StinkBomb:
                    if (airport)
                    {
                        // The stink bomb is the reverse of glue: refused on the upper floor with
                        // RequestNoStench, placed and consumed otherwise.
                        if (Upper(w, p, ctx)) return new ItemUsed(p, item, room, ItemUseOutcome.Refused) { RequestId = RequestNoStench };
                        PlaceStinkBomb(w, p); Take(w, p, item, "use");
                        return R(ItemUseOutcome.Applied);
                    }
                    return Gift();
                case ItemId.GlowingCoal:
                    // The coal is not consumed. Each offer with a premium above 0 is set to 0, and
                    // the sound plays only if at least one changed; a board where no offer has a
                    // premium returns Applied without a sound.
                    if (room == ItemRooms.LastMinute || room == ItemRooms.Reisebuero)
                    {
                        // Clears the premium on every offer of the board.
                        ContractBoard b = room == ItemRooms.LastMinute ? w.LastMinute : w.TravelAgency;
                        int hit = 0;
                        for (int i = b.Offers.Length - 1; i >= 0; i--)
                        {
                            if (b.Offers[i] != null && b.Offers[i].Premium > 0) { b.Offers[i].Premium = 0; hit++; }
                        }
                        return new ItemUsed(p, item, room, ItemUseOutcome.Applied) { Sound = hit > 0 ? "fireauft.raw" : null };
                    }
                    return Gift();
                case ItemId.Pliers:
                    if (ctx.HasPartner) return Gift();
                    // With a partner the pliers are a gift. Otherwise they work only at the
                    // airport next to the security door, where they are consumed and trigger
                    // PowerOutage.
                    if (airport && NearSecurity(w, p, ctx))
                    {
                        Take(w, p, item, "use");
                        PowerOutage(w, p);
                        return R(ItemUseOutcome.Applied);
                    }
                    return R(ItemUseOutcome.Nothing);
                case ItemId.Perfume:
                    // Needs Werkstatt and a Slimed value other than -1. Every perfume held is
                    // turned into stink perfume, but only one event, for the stink perfume, is
                    // published.
                    if (room == ItemRooms.Werkstatt && w.Items.Slimed != -1)
                    {
                        while (p.Items.Replace(ItemId.Perfume, ItemId.StinkPerfume)) { }
                        w.Events.Publish(new InventoryChanged(p, ItemId.StinkPerfume, true, "use"));
                        return R(ItemUseOutcome.Applied);
                    }
                    return Gift();
                case ItemId.StinkPerfume:
                    if (airport)
                    {
                        // Stench is set to 2000 rather than added to, so a second use does not
                        // stack.
                        p.Stench = StenchUnits;
                        Take(w, p, item, "use");
                        return R(ItemUseOutcome.Applied);
                    }
                    return R(ItemUseOutcome.Nothing);
                case ItemId.Cigar:
                case ItemId.Glove:
                case ItemId.Coal:
                    // The glove gives dialogue 10018, while the cigar and the coal both give
                    // 10022.
                    return ctx.HasPartner ? new ItemUsed(p, item, room, ItemUseOutcome.Gift) { DialogPar = 10000 + (item == ItemId.Glove ? 18 : 22) } : R(ItemUseOutcome.Nothing);
                default: return R(ItemUseOutcome.Nothing);
            }
        }

        /// <summary>
        /// With a hall person, the upper floor is a Y position of 4000 or more. Without a hall, the
        /// context's UpperFloor decides, and null counts as false.
        /// </summary>
        private static bool Upper(World w, Player p, ItemUseContext ctx)
        {
            Person per = w.Hall?.PlayerPerson(p.Index);
            if (per != null) return per.Position.Y >= 4000;
            return ctx.UpperFloor == true;
        }

        /// <summary>
        /// Searches the rune map within 22 by 22 around the player for a ToShop rune whose
        /// parameter is the Security room. Without a hall, the context's NearSecurityDoor decides,
        /// and null counts as false.
        /// </summary>
        private static bool NearSecurity(World w, Player p, ItemUseContext ctx)
        {
            Person per = w.Hall?.PlayerPerson(p.Index);
            if (per != null) return w.Hall.RuneParNear(per.Position, new Pt(22, 22), RuneId.ToShop) == ItemRooms.Security;
            return ctx.NearSecurityDoor == true;
        }

        // ───── floor sabotage ─────
        private static int AnimationClan(HallState h, int group)
        {
            // Returns the first clan with Type 40 and the given group, or -1. Glue asks for group
            // 10 and the stink bomb for group 20.
            ClanDef[] clans = h.Data.Clans;
            for (int i = 0; i < clans.Length; i++)
                if (clans[i] != null && clans[i].Type == 40 && clans[i].Group == group) return i;
            return -1;
        }

        /// <summary>Places glue on the tile the player faces, if the tile
        /// code allows it.</summary>
        public static bool PlaceGlue(World w, Player p)
        {
            HallState h = w.Hall;
            Person per = h?.PlayerPerson(p.Index);
            if (per == null)
            {
                // No hall: report the placement without a tile.
                w.Events.Publish(new FloorSabotagePlaced(p, ItemId.Glue, -1, -1));
                return true;
            }
            HallPlayer hp = h.Players[p.Index];
            // Glue is placed only while both per.Dir and hp.NewDir equal 8.
            if (per.Dir != 8 || hp.NewDir != 8) return false;
            // Position to tile: X / 44 and (Y − 5000) / 22, so (440, 5220) is tile (10, 10).
            int tileX = per.Position.X / 44;
            int tileY = (per.Position.Y - 5000) / 22;
            int code = h.PlateAt(tileX, tileY);
            // Each phase 0–3 requires one plate bit (7, 6, 5, 4) and moves one tile. For example,
            // phase 1 at (10, 10) with bit 6 set places glue at (11, 10), drawn at (484, 5220).
            switch (per.Phase)
            {
                case 0: if ((code & (1 << 7)) == 0) return false; tileY -= 1; break;
                case 1: if ((code & (1 << 6)) == 0) return false; tileX += 1; break;
                case 2: if ((code & (1 << 5)) == 0) return false; tileY += 1; break;
                case 3: if ((code & (1 << 4)) == 0) return false; tileX -= 1; break;
                default: return false;
            }
            int clan = AnimationClan(h, 10);
            // When no animation clan exists, nothing is drawn, but the event is still published
            // and true returned, so the glue is consumed.
            if (clan >= 0) h.AddPerson(h.CreatePerson(clan, new Pt(tileX * 44, tileY * 22 + 5000), 50, -1, -1, -1, 18, false));
            w.Events.Publish(new FloorSabotagePlaced(p, ItemId.Glue, tileX, tileY));
            return true;
        }

        /// <summary>
        /// Unlike glue, there is no facing or plate check: the bomb appears at the player's own
        /// position and its tile is worked out with its own formula. Without a hall it reports tile
        /// -1, -1.
        /// </summary>
        public static void PlaceStinkBomb(World w, Player p)
        {
            HallState h = w.Hall;
            Person per = h?.PlayerPerson(p.Index);
            if (per == null)
            {
                w.Events.Publish(new FloorSabotagePlaced(p, ItemId.StinkBomb, -1, -1));
                return;
            }
            int clan = AnimationClan(h, 20);
            if (clan >= 0)
            {
                Person bomb = h.CreatePerson(clan, per.Position, 50, -1, -1, -1, 18, false);
                bomb.WaitCount = StinkBombTicks;
                h.AddPerson(bomb);
            }
            w.Events.Publish(new FloorSabotagePlaced(p, ItemId.StinkBomb, per.Position.X / 44, per.Position.Y / 22 + 5));
        }

        // ───── Pliers ─────
        /// <summary>Every player still in the game loses the security
        /// flags; the outage lasts three days.</summary>
        public static void PowerOutage(World w, Player by)
        {
            // Players who are out, or whose flags are already 0, are skipped and get no
            // SecurityChanged. The caller, Use, has already taken the pliers.
            w.Items.SecurityOutageDays = 3;
            foreach (Player q in w.Players)
            {
                if (q.IsOut || q.SecurityFlags == 0) continue;
                q.SecurityFlags = 0;
                w.Events.Publish(new SecurityChanged(q, 0));
            }
            w.Events.Publish(new SecurityPowerOutage(by, 3));
        }

        public static bool CutOfficePower(World w, Player by, Player victim)
        {
            // Refused for cutting one's own power, for a victim whose OfficeState is not 0, or
            // without pliers. On success the pliers are spent, the victim's OfficeState becomes 3,
            // and the world records a cut for today.
            if (victim == by || victim.OfficeState != 0 || !by.HasItem(ItemId.Pliers)) return false;
            Take(w, by, ItemId.Pliers, "use");
            victim.OfficeState = 3;
            w.Items.OfficePowerCutToday = true;
            w.Events.Publish(new OfficePowerCut(by, victim));
            return true;
        }

        // ───── chocolates gift ─────
        /// <summary>Offered to a rival: plain chocolates raise a computer
        /// rival's sympathy by 10, spiked ones lower it by 10 or make a
        /// human rival drunk. Sympathy clamps to [-1000, 1000].</summary>
        public static void OfferChocolates(World w, Player p, Player rival)
        {
            // Plain chocolates are given when both kinds are held. If neither is held, Take fails
            // and nothing happens.
            int item = p.HasItem(ItemId.Chocolates) ? ItemId.Chocolates : ItemId.SpikedChocolates;
            if (!Take(w, p, item, "gift")) return;
            if (rival.IsComputer)
            {
                IRivalSympathy sym = w.Rules.Get<IRivalSympathy>();
                int prev = sym.Get(w, rival.Index, p.Index);
                // The change is clamped before it is applied: prev 995 with plain chocolates ends
                // at 1000, a change of 5, and prev -995 with spiked ones ends at -1000, a change
                // of -5.
                int nv = Math.Max(-1000, Math.Min(1000, prev + (item == ItemId.SpikedChocolates ? -10 : 10)));
                sym.Change(w, rival.Index, p.Index, nv - prev);
            }
            else if (item == ItemId.SpikedChocolates) rival.Drunk += DrunkPerDose;
        }

    }
}
