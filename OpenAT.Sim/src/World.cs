/*
 * Holds and drives the whole airline simulation. The constructor creates one Player per slot and
 * calls InitSubsystems, which adds the static system and setup-step factories, registers each
 * module's rules and systems into the shared RuleSet and SimPipeline, and applies mods last.
 * NewGame then runs CoreSetup and every registered setup step, sorted by Order. After setup, Tick
 * advances the GameClock and runs the pipeline per tick, minute, hour and new day, while Execute
 * validates and applies commands and announces them on the EventBus. Other methods compute
 * statistics, the kerosene price, takeovers and route or city lookups, all from the player array
 * and rules held here.
 */
using System;
using System.Collections.Generic;
using System.Text;
using OpenAT.Formats;
using OpenAT.Sim.Airport;
using OpenAT.Sim.AI;
using OpenAT.Sim.Contracts;
using OpenAT.Sim.Core;
using OpenAT.Sim.Data;
using OpenAT.Sim.Fleet;
using OpenAT.Sim.Finance;
using OpenAT.Sim.Hall;
using OpenAT.Sim.Items;
using OpenAT.Sim.Mail;
using OpenAT.Sim.Missions;
using OpenAT.Sim.Modding;
using OpenAT.Sim.Rivals;
using OpenAT.Sim.Routes;
using OpenAT.Sim.Save;
using OpenAT.Sim.Staff;
using OpenAT.Sim.Stats;
using OpenAT.Sim.Systems;
using OpenAT.Sim.Tutorial;

namespace OpenAT.Sim
{
    // The game world. One object holds the four players, the route table, the calendar,
    // the random generators and the rules.
    //
    // Every tunable value is read through `Tunables`, which is cloned from the loaded data
    // when the world is built.
    public sealed class World : ISaveHooks
    {
        // Statistic slots.
        private const int StatMoney = 0;
        private const int StatDebt = 1;
        private const int StatPlanes = 2;
        private const int StatShareValue = 5;
        private const int StatCompanyValue = 10;
        private const int StatAttitude = 13;
        private const int StatStaff = 17;
        private const int StatMissionProgress = 18;
        private const int StatBranches = 20;
        private const int StatRoutes = 21;
        private const int StatDailyCost = 22;
        private const int StatPublicImage = 23;
        private const int StatSharesIssued = 25;
        /// <summary>
        /// Base of one slot per player: player k's holding is written to slot 26 + k, so these
        /// slots run up to 26 + Players.Length - 1.
        /// </summary>
        private const int StatSharesOwnedBase = 26;

        // Worker types and the employer value of an unemployed worker.
        private const int PilotType = 10;
        private const int AttendantType = 11;
        /// <summary>
        /// Employer value that ExecuteTakeover gives to liquidated workers, and the value it looks
        /// for when hiring staff for an absorbed computer airline.
        /// </summary>
        private const int NoEmployer = 100;

        // Booking kinds of a takeover.
        private const int TakeoverBooking = 3180;
        private const int LiquidationPayoutBooking = 3181;

        /// <summary>
        /// Static and shared by every World. InitSubsystems reads these lists when a world is
        /// constructed, so an entry affects only worlds built after it is added.
        /// </summary>
        public static readonly List<Func<ISetupStep>> SetupStepFactories = new List<Func<ISetupStep>>();
        /// <summary>
        /// Created first in InitSubsystems, before any module adds its own systems, in the order
        /// listed here.
        /// </summary>
        public static readonly List<Func<ISimSystem>> SystemFactories = new List<Func<ISimSystem>>
        {
            () => new DaySystem(),
            () => new AdvanceDateSystem(),
            () => new PlayerNewDaySystem(),
            () => new EndOfNightSystem()
        };
        /// <summary>
        /// Run by RegisterDefaultRules after the built-in modules have registered and before
        /// InitModding, so these callbacks see the module defaults already in place.
        /// </summary>
        public static readonly List<Action<World>> RuleFactories = new List<Action<World>>();

        public int LastAirportExpansion = -100;

        // The rules, one per concern, replaceable.
        public readonly RuleSet Rules = new RuleSet();
        public readonly GameClock Clock = new GameClock();
        public readonly SimPipeline Systems = new SimPipeline();
        public readonly EventBus Events = new EventBus();
        /// <summary>
        /// The constructor fills every slot and links each Player back to this world.
        /// </summary>
        public readonly Player[] Players = new Player[Player.Count];
        public int Difficulty = -1;
        /// <summary>
        /// Both generators are reseeded in Tick with the same value whenever the minute changes.
        /// </summary>
        public readonly TeakRand PersonRandCreate = new TeakRand();
        public readonly TeakRand PersonRandMisc = new TeakRand();
        public readonly Dictionary<string, object> Extensions = new Dictionary<string, object>();

        // The iAI foundation: computer personality parameters + per-AI runtime state.
        public AiState AI = new AiState();

        // Player-visible airport services.
        public readonly ContractBoard LastMinute = new ContractBoard();
        public readonly ContractBoard TravelAgency = new ContractBoard();
        public readonly FreightBoard FreightOffice = new FreightBoard();
        // Per-city contract and freight boards, indexed by city index.
        // Empty until EnsureOperationsArrays sizes them.
        public ContractBoard[] ForeignContracts = new ContractBoard[0];
        public FreightBoard[] ForeignFreight = new FreightBoard[0];

        public readonly List<ISetupStep> SetupSteps = new List<ISetupStep>();

        public readonly WorkerPool Workers = new WorkerPool();

        public readonly Newspapers Newspapers = new Newspapers();

        public bool MoneyInBankBin;
        /// <summary>
        /// A takeover is pending while this is not None and both indices below are set;
        /// ExecuteTakeover consumes it and resets all three.
        /// </summary>
        public TakeoverMode PendingTakeover;
        public int TakeoverAcquirer = -1;
        public int TakeoverTarget = -1;
        public bool GameEnded;

        // Kept separate from the shared generators.
        public readonly TeakRand FlavourRandom = new TeakRand();

        public readonly WorldItems Items = new WorldItems();

        public HallState Hall;

        // The kerosene price: a ten-number window, position 9 is today. The start price is tunable.
        public int Kerosene = 500;
        /// <summary>
        /// Index 0 is the oldest price and index 9 is today; UpdateKerosenePrice shifts the window
        /// left by one each day.
        /// </summary>
        public readonly int[] KerosenePast = new int[10];

        // Plane designs; a loaded catalog replaces the default.
        public PlaneDesignCatalog DesignCatalog = PlaneDesignCatalog.CreateDefault();

        // Mission city cards.
        public readonly int[] MissionCityIds = new int[6];

        // The three used planes.
        public readonly Plane[] UsedPlanes = new Plane[3];

        // "Museum - Refill" every X times.
        public int MuseumRefillTicks = 6;

        public readonly AuctionBoard Auctions = new AuctionBoard();

        // Cached bounds over the human players' planes: the largest and the smallest
        // seat count and range.
        public int PlayerMaxPassengers = 90;
        /// <summary>
        /// Lengths are stored multiplied by 1000 by CalcPlayerMaximums, so 2000000 matches its
        /// starting range of 2000.
        /// </summary>
        public int PlayerMaxLength = 2000000;
        public int PlayerMinPassengers = 90;
        public int PlayerMinLength = 2000000;
        /// <summary>
        /// Clock hour of the last CalcPlayerMaximums run; -1 matches no hour, so the first call
        /// always computes.
        /// </summary>
        private int _maximumsHour = -1;

        public readonly List<Route> RouteTable = new List<Route>();

        public readonly TutorialState Tutorial = new TutorialState();

        /// <summary>
        /// Zero means no id yet; OfferHighscore assigns one on first use, and NewSessionId never
        /// returns zero.
        /// </summary>
        public uint SessionId;
        public bool CheatedSession;
        public CityDistanceCache Distances;
        public int CrisisCityId;

        // Number of times a save was loaded into this world.
        public int RestoreCount;
        /// <summary>
        /// Fallback used by OperationsBridge when no bridge rule is registered. InitFinance also
        /// registers it, so the bridge resolves before any other is set.
        /// </summary>
        private static readonly IOperationsBridge NullBridge = new NullOperationsBridge();

        public readonly GameData Data;

        public bool ExpandAirportPending;
        [NotSaved] public Tunables Tunables;
        public readonly GameOptions Options;

        public int HomeCity;
        public int LocalPlayer;
        public bool Paused;
        public bool CallItADay;

        public static World NewGame(GameData data, NewGameSettings s, GameOptions options = null)
        {
            // Mods supply the options only when the caller passes none.
            if (options == null && data?.Mods != null) options = data.Mods.CreateOptions();
            World world = new World(data, options);
            world.Difficulty = s.Difficulty;
            world.LocalPlayer = s.LocalPlayer;

            // CoreSetup is placed first in the list and has Order 0, so it runs before any step
            // with a higher order.
            var steps = new List<ISetupStep> { new CoreSetup() };
            steps.AddRange(world.SetupSteps);
            // Stable sort by Order: steps with the same order keep their registration order.
            var ordered = new List<(ISetupStep Step, int Position)>();
            // List.Sort is not stable, so each step's registration position serves as tie-break.
            // Example: A (order 5), B (order 0), C (order 5) sort to B, A, C.
            for (int i = 0; i < steps.Count; i++) ordered.Add((steps[i], i));
            ordered.Sort((x, y) => x.Step.Order == y.Step.Order
                ? x.Position.CompareTo(y.Position)
                : x.Step.Order.CompareTo(y.Step.Order));
            steps = ordered.ConvertAll(x => x.Step);

            // Steps run one after another on the same world, so each step sees the changes made by
            // the steps before it.
            foreach (ISetupStep step in steps) step.Apply(world, s);
            return world;
        }

        // Upper case at the start of every word (after a space or a hyphen), lower case elsewhere.
        public static string Recapitalize(string s)
        {
            // Null and empty input are returned unchanged.
            if (string.IsNullOrEmpty(s)) return s;
            var sb = new StringBuilder(s.Length);
            for (int i = 0; i < s.Length; i++)
            {
                // Example: "new york-city" becomes "New York-City" and "ROMA" becomes "Roma".
                bool wordStart = i == 0 || s[i - 1] == ' ' || s[i - 1] == '-';
                sb.Append(wordStart ? char.ToUpperInvariant(s[i]) : char.ToLowerInvariant(s[i]));
            }
            return sb.ToString();
        }

        public IOperationsBridge OperationsBridge
            => Rules.Has<IOperationsBridge>() ? Rules.Get<IOperationsBridge>() : NullBridge;

        public void SharePriceShock(Player p, double factor)
        {
            p.ShockSharePrice(factor);
        }

        /// <summary>
        /// Shares issued minus the holdings of players still in the game. Example: 1000 issued,
        /// with 200 and 150 held by active players, gives 650.
        /// </summary>
        public long FreeFloat(Player target)
        {
            long sold = target.SharesIssued;
            foreach (Player other in Players)
            {
                if (!other.IsOut) sold -= other.SharesOwned[target.Index];
            }
            return sold;
        }

        public void UpdateStatistics()
        {
            foreach (Player p in Players) UpdateStatistics(p);
        }

        public void UpdateStatistics(Player p)
        {
            PlayerStatistics s = p.Statistics;
            IOperationsBridge ops = OperationsBridge;
            IReadOnlyList<PlaneSnapshot> planes = ops.Planes(this, p);
            s.Set(StatMoney, p.Money);
            // With positive money the debt is the credit; otherwise the overdraft is added.
            // Example: credit 1000 and money -300 give 1300.
            s.Set(StatDebt, p.Money > 0 ? p.Credit : p.Credit - p.Money);
            s.Set(StatPlanes, planes.Count);
            s.Set(StatShareValue, (long)p.SharePrice);
            s.Set(StatCompanyValue,
                Rules.Get<ICompanyValueRule>().CompanyValue(this, p));
            // Must follow the company-value slot being set, because the highscore score is read
            // from that slot's value for today.
            OfferHighscore(p);

            if (p.IsHuman)
            {
                // Human players are measured from their real workers in the pool.
                int staff = 0, workerMoral = 0;
                long salaries = 0;
                foreach (Worker w in Workers.Workers)
                {
                    if (w.Employer != p.Index) continue;
                    staff++;
                    // Each worker adds (Happiness + 100) / 2, and the sum is divided by 100 below.
                    // Example: three workers at happiness 60 add 80 each, 240 in total, so the
                    // attitude is 2.
                    workerMoral += (w.Happiness + 100) / 2;
                    salaries += w.Salary;
                }
                s.Set(StatStaff, staff);
                s.Set(StatAttitude, staff > 0 ? workerMoral / 100 : 0);
                s.Set(StatDailyCost, -salaries);
            }
            else
            {
                // Computer players are measured from the crew their planes require rather than
                // from hired workers.
                long pilots = 0, attendants = 0;
                foreach (PlaneSnapshot j in planes)
                {
                    pilots += j.RequiredPilots;
                    attendants += j.RequiredAttendants;
                }
                long staff = pilots + attendants;
                s.Set(StatStaff, staff);
                // Staff scaled by capped image. Example: 30 staff at image 500 give 30 * 3000 /
                // 3000 = 30; at image 0 they give 30 * 2500 / 3000 = 25.
                s.Set(StatAttitude, (int)staff * (Math.Min(500, p.Image) + 2500) / 3000);
                // Stored as a negative number, like the human salary total above.
                s.Set(StatDailyCost, -VirtualSalaries(p, pilots, attendants));
            }

            SetMissionProgress(p);
            s.Set(StatBranches, ops.BranchCount(this, p));
            s.Set(StatRoutes, ops.RouteCount(this, p));
            s.Set(StatPublicImage, p.Image / 10);
            s.Set(StatSharesIssued, p.SharesIssued);
            // One holding slot per player, including the player's own index.
            for (int k = 0; k < Players.Length; k++)
            {
                s.Set(StatSharesOwnedBase + k, p.SharesOwned[k]);
            }
        }

        /// <summary>
        /// Prices crew for a computer airline from the worker pool. For each role it skips the
        /// first Index * 2 workers of that type, whatever their employer, and adds the
        /// OriginalSalary of the next workers up to the required count. Example: player 2 needing 3
        /// pilots skips the first 4 pilots and sums the next 3. A quarter of the total is then
        /// added on top.
        /// </summary>
        private long VirtualSalaries(Player p, long pilots, long attendants)
        {
            long total = 0;
            for (int role = 0; role < 2; role++)
            {
                int type = role == 0 ? PilotType : AttendantType;
                long required = role == 0 ? pilots : attendants;
                int budgeted = p.Index * 2;
                foreach (Worker w in Workers.Workers)
                {
                    if (w.Type != type) continue;
                    // Uses up the per-player skip count before any worker is summed.
                    if (--budgeted >= 0) continue;
                    // The pre-decrement sums exactly `required` workers. When 0 are required, the
                    // first eligible worker already breaks the loop.
                    if (--required < 0) break;
                    total += w.OriginalSalary;
                }
            }
            return total + total / 4;
        }

        private void SetMissionProgress(Player p)
        {
            PlayerStatistics s = p.Statistics;
            MissionCounters c = p.Counters;
            IMissionRule rules = Rules.Get<IMissionRule>();
            // Difficulty selects the mission metric. Cases 0 to 4 give a percentage of a fixed
            // target, and cases 11 to 15 store the raw counter. Difficulties without a case,
            // including the initial -1, leave the slot unchanged.
            switch (Difficulty)
            {
                case 0: s.Set(StatMissionProgress, c.Orders * 100L / 5L); break;
                case 1: s.Set(StatMissionProgress, c.Passengers * 100L / 2500L); break;
                case 2:
                    // With the option on, profit is measured against 5,000,000; otherwise
                    // passengers are divided by that same figure.
                    s.Set(StatMissionProgress,
                        Options.FixProfitMissionProgress ? p.Profit * 100L / 5000000L : c.Passengers * 100L / 5000000L);
                    break;
                // Example: a ConnectFlags value of 4 gives 40.
                case 3: s.Set(StatMissionProgress, c.ConnectFlags * 100 / 10); break;
                case 4: s.Set(StatMissionProgress, p.Image * 100 / 750); break;
                case 16:
                case 17:
                case 18:
                    s.Set(StatMissionProgress, rules.Rating(this, p, false));
                    break;
                // Every set rocket flag is worth 10.
                case 5: s.Set(StatMissionProgress, CountBits(c.RocketFlags) * 10); break;
                case 11: s.Set(StatMissionProgress, p.Credit); break;
                case 12: s.Set(StatMissionProgress, c.Freight); break;
                case 13: s.Set(StatMissionProgress, c.ReliefFreight); break;
                case 14: s.Set(StatMissionProgress, c.Miles); break;
                case 15: s.Set(StatMissionProgress, c.ServicePoints); break;
            }
        }

        // Counts the set bits in the flags.
        private static int CountBits(int f)
        {
            int n = 0;
            // Checks all 32 positions, including the sign bit.
            for (int i = 0; i < 32; i++) if ((f & (1 << i)) != 0) n++;
            return n;
        }

        /// <summary>
        /// Marks the player out and clears shareholdings in both directions with every player, then
        /// announces it. When the local player drops out, the game ends and a GameOver event
        /// follows.
        /// </summary>
        public void RemovePlayer(Player p, OutReason reason)
        {
            p.IsOut = true;
            foreach (Player other in Players)
            {
                other.SharesOwned[p.Index] = 0L;
                p.SharesOwned[other.Index] = 0L;
            }
            Events.Publish(new PlayerOut(p, reason));
            if (p.Index == LocalPlayer)
            {
                GameEnded = true;
                Events.Publish(new GameOver(p, reason));
            }
        }

        public void ExecuteTakeover()
        {
            // Does nothing unless a takeover is pending with both indices set.
            if (PendingTakeover == TakeoverMode.None || TakeoverAcquirer < 0 || TakeoverTarget < 0) return;
            Player acquirer = Players[TakeoverAcquirer];
            Player target = Players[TakeoverTarget];
            TakeoverMode mode = PendingTakeover;
            IOperationsBridge ops = OperationsBridge;

            Events.Publish(new TakeoverExecuted(acquirer, target, mode));
            if (mode == TakeoverMode.Absorb)
            {
                // Absorb: the target's workers move to the acquirer and are taken off their
                // planes.
                foreach (Worker w in Workers.Workers)
                {
                    if (w.Employer != target.Index) continue;
                    w.Employer = acquirer.Index;
                    w.PlaneId = -1;
                }
                // Crew requirements of the target's planes are counted before the bridge absorbs
                // the operations.
                long requiredPilots = 0, requiredAttendants = 0;
                foreach (PlaneSnapshot plane in ops.Planes(this, target))
                {
                    requiredPilots += plane.RequiredPilots;
                    requiredAttendants += plane.RequiredAttendants;
                }
                ops.AbsorbOperations(this, acquirer, target);
                // A computer target has no real staff of its own, so unemployed pool workers are
                // hired for the acquirer up to the counted need. Example: planes needing 4 pilots
                // and 6 attendants take the first 4 unemployed pilots and the first 6 unemployed
                // attendants.
                if (target.Owner != Owner.Human)
                {
                    foreach (Worker w in Workers.Workers)
                    {
                        if (w.Employer != NoEmployer) continue;
                        if (w.Type == PilotType && requiredPilots > 0)
                        { w.Employer = acquirer.Index; w.PlaneId = -1; requiredPilots--; continue; }
                        if (w.Type == AttendantType && requiredAttendants > 0)
                        { w.Employer = acquirer.Index; w.PlaneId = -1; requiredAttendants--; }
                    }
                }
                // Rebuilds the acquirer's worker mapping after its staff list has changed.
                acquirer.MapWorkers(false);
                // The target's cash is booked to the acquirer, and its credit and issued shares
                // are added to the acquirer's.
                acquirer.Book(target.Money, TakeoverBooking, null);
                acquirer.Credit += target.Credit;
                acquirer.SharesIssued += target.SharesIssued;
                // The acquirer inherits every holding of the target, together with its cost basis.
                for (int i = 0; i < Players.Length; i++)
                {
                    acquirer.SharesOwned[i] += target.SharesOwned[i];
                    acquirer.ShareCostBasis[i] += target.ShareCostBasis[i];
                }
                // Holdings of third players in the target turn one for one into holdings in the
                // acquirer. The acquirer's own holding in the target is cleared without being
                // converted.
                foreach (Player other in Players)
                {
                    if (other.IsOut) continue;
                    if (other != target && other != acquirer)
                    {
                        other.SharesOwned[acquirer.Index] += other.SharesOwned[target.Index];
                        other.ShareCostBasis[acquirer.Index] += other.ShareCostBasis[target.Index];
                    }
                    other.SharesOwned[target.Index] = 0L;
                    other.ShareCostBasis[target.Index] = 0L;
                }
                // Zero every holding in the target, also those of players already out.
                foreach (Player other in Players) other.SharesOwned[target.Index] = 0L;
            }
            else
            {
                // Liquidate: the target's workers become unemployed.
                foreach (Worker w in Workers.Workers)
                {
                    if (w.Employer == target.Index) w.Employer = NoEmployer;
                }
                // Proceeds from selling the operations are added to the target's money without a
                // booking.
                target.ChangeMoneySilently(ops.LiquidateOperations(this, target));
                // The target's holdings in other airlines are sold at their current share price.
                // Example: 1000 shares at 12.5 add 12500.
                for (int i = 0; i < Players.Length; i++)
                {
                    if (target.SharesOwned[i] == 0L) continue;
                    target.ChangeMoneySilently((long)(target.SharesOwned[i] * Players[i].SharePrice));
                    target.SharesOwned[i] = 0L;
                }
                // Total of the target's shares held by active players, used as the divisor for the
                // payout.
                long soldShares = 0;
                foreach (Player other in Players)
                    if (!other.IsOut && other.SharesOwned[target.Index] != 0L) soldShares += other.SharesOwned[target.Index];
                if (soldShares > 0L)
                {
                    foreach (Player other in Players)
                    {
                        if (other.IsOut || other.SharesOwned[target.Index] == 0L) continue;
                        // Net worth (money minus credit) is split pro rata. Example: money 500000,
                        // credit 100000 and a holding of 300 out of 1000 give 400000 * 300 / 1000
                        // = 120000. A negative net worth books negative amounts.
                        other.Book((target.Money - target.Credit) * other.SharesOwned[target.Index] / soldShares,
                                   LiquidationPayoutBooking, target.Airline);
                    }
                }
                foreach (Player other in Players) other.SharesOwned[target.Index] = 0L;
            }

            // Statistics are refreshed and the pending takeover is cleared before the target is
            // removed.
            UpdateStatistics(acquirer);
            UpdateStatistics(target);
            PendingTakeover = TakeoverMode.None;
            TakeoverTarget = TakeoverAcquirer = -1;
            RemovePlayer(target, mode == TakeoverMode.Absorb ? OutReason.Absorbed : OutReason.Liquidated);
        }

        private void OfferHighscore(Player p)
        {
            // Offered only for human players in a session not marked as cheated.
            if (!p.IsHuman || CheatedSession) return;
            if (SessionId == 0) SessionId = NewSessionId();
            Events.Publish(new HighscoreOffered
            {
                Player = p,
                Session = SessionId,
                Score = p.Statistics.Today(StatCompanyValue)
            });
        }

        // One id per game, hashed from the seed, the start time and the local airline's name.
        private uint NewSessionId()
        {
            // FNV-1a 32-bit hashing: each byte is XORed in and then multiplied by the FNV prime.
            uint h = 2166136261u;
            void Mix(long v)
            {
                // Mixes all eight bytes of the value, lowest byte first.
                for (int i = 0; i < 8; i++)
                {
                    h ^= (byte)(v >> (8 * i));
                    h *= 16777619u;
                }
            }
            Mix(AI.Seed);
            Mix(Clock.StartTime);
            // A missing airline name hashes as empty. Each character is widened to a long, so its
            // upper bytes mix in as zeros.
            string name = Local.Airline ?? "";
            for (int i = 0; i < name.Length; i++) Mix(name[i]);
            // Kept to 31 bits, and zero is mapped to 1 so the result never reads as "no id yet".
            h &= 0x7FFFFFFFu;
            return h == 0 ? 1u : h;
        }


        // Fills the window of past prices, ending today.
        public void InitKerosene()
        {
            // The start price comes from the tunables, with 500 when the key or the tunables are
            // missing.
            Kerosene = Tunables?.Int("kerosene.start", 500) ?? 500;
            // Today's slot is set to the start price plus 8.
            KerosenePast[9] = Kerosene + 8;
            int today = Clock.Date;
            // Seeded by the date, so the same start date always produces the same history.
            var r = new TeakRand(today);
            // Fills backwards from index 8 to 0: each price is the next day's price plus a random
            // step around zero, minus two sine waves of the day number.
            for (int i = KerosenePast.Length - 2; i >= 0; i--)
            {
                int a = r.Rand(20);
                int b = r.Rand(6);
                KerosenePast[i] = KerosenePast[i + 1] + a - 10
                    - (int)(Math.Sin((today - i + b) / 3d) * 20d)
                    - (int)(Math.Sin((today - i) * 1.7) * 20d);
            }
        }

        // Shift the window by one day and append the next price.
        public void UpdateKerosenePrice()
        {
            // Drops the oldest price at index 0 to make room for today's.
            for (int i = 0; i < KerosenePast.Length - 1; i++) KerosenePast[i] = KerosenePast[i + 1];
            Kerosene = Rules.Get<IKerosenePriceRule>().NextPrice(this, Kerosene);
            KerosenePast[9] = Kerosene;
        }

        private void InitModding()
        {
            // Cloned so that changes made by this world leave the loaded data untouched; defaults
            // are used when no data or tunables are present.
            Tunables = Data?.Tunables?.Clone() ?? Tunables.CreateDefault();
            // Runs last in InitSubsystems, so mods see, and can replace, every rule and system
            // registered before them.
            Data?.Mods?.ApplyWorld(this);
        }

        private void InitFinance()
        {
            // Registered before any module, so OperationsBridge always resolves.
            Rules.Set<IOperationsBridge>(NullBridge);
            Rules.Set<ICreditLimitRule>(new CreditLimitRule());
            Rules.Set<IInterestRule>(new InterestRule());
            Rules.Set<ISharePriceRule>(new SharePriceRule());
            Rules.Set<IKerosenePriceRule>(new KerosenePriceRule());
            Rules.Set<ICompanyValueRule>(new CompanyValueRule());
            Rules.Set<IMissionRule>(new MissionRuleOriginal());
            foreach (ISimSystem system in FinanceSystems.Create()) Systems.Add(system);
            StaffModule.Register(this);
            // Sorted in NewGame by Order, with this registration order as the tie-break.
            SetupSteps.Add(new FinanceSetup());
            SetupSteps.Add(new StartingCrewSetup());
        }

        private void InitOperations()
        {
            // Operations need loaded data: Data.Cities is read here without a null check.
            Distances = new CityDistanceCache(Data.Cities);
            if (Data.DesignCatalog != null) DesignCatalog = Data.DesignCatalog;
            // The route table must exist before EnsureOperationsArrays, which sizes per-route
            // arrays from its count.
            BuildRouteTable();
            EnsureOperationsArrays();
            // Each SetDefault keeps a rule that is already registered for that interface.
            SetDefault<IFuelAccount>(new NoTankFuelAccount());
            SetDefault<IFlightFuelCost>(new OriginalFlightFuelCost());
            SetDefault<IMechanicLevel>(new DefaultMechanicLevel());
            SetDefault<IStrikeStatus>(new NoStrikes());
            SetDefault<ICrewMapping>(new CountCrewMapping());
            SetDefault<IFlightSabotageState>(new NoFlightSabotage());
            SetDefault<IPurchaseRebate>(new NoPurchaseRebate());
            SetDefault<IAirportGateCount>(new FixedGateCount());
            SetDefault<IRoutePassengerRule>(new OriginalRoutePassengers());
            SetDefault<IPlaneWearRule>(new OriginalPlaneWear());
            SetDefault<IMaintenanceRule>(new OriginalMaintenance());
            SetDefault<IRouteDemandRule>(new OriginalRouteDemand());
            SetDefault<IMaintenanceBooking>(new DirectMaintenanceBooking());
            SetDefault<IIncidentEconomics>(new BasicIncidentEconomics());
            OperationsSystems.Register(this);
            OperationsSetup.Register(this);
            FinanceIntegration.Register(this);
        }

        private void InitAI()
        {
            // Same keep-if-present pattern as SetDefault.
            if (!Rules.Has<IRobotFeatures>()) Rules.Set<IRobotFeatures>(RobotFeatureTable.CreateOriginal());
            if (!Rules.Has<IRobotBrain>()) Rules.Set<IRobotBrain>(new OriginalRobotBrain());
            if (!Rules.Has<IRivalActions>()) Rules.Set<IRivalActions>(new NoRivalActions());
            if (!Rules.Has<IRivalSympathy>()) Rules.Set<IRivalSympathy>(new LedgerSympathy());
            AiSystems.Register(this);
        }

        private void InitItems() => ItemsModule.Register(this);

        private void RegisterDefaultRules()
        {
            foreach (Action<World> register in RuleFactories) register(this);
        }

        private void InitMail() => MailModule.Register(this);

        private void SetDefault<T>(T rule) where T : class, IRule
        {
            if (!Rules.Has<T>()) Rules.Set(rule);
        }

        // Builds the route table from the loaded route definitions.
        private void BuildRouteTable()
        {
            RouteTable.Clear();
            foreach (RouteDef d in Data.Routes) RouteTable.Add(Route.FromDef(d));
            // Each route's Index equals its position in the table.
            for (int i = 0; i < RouteTable.Count; i++) RouteTable[i].Index = i;
        }

        /// <summary>
        /// Resizes each player's per-city and per-route arrays to the current data. Array.Resize
        /// keeps the existing entries that fit, and new route slots get a fresh RentRoute. Called
        /// while the world is built and after every load.
        /// </summary>
        public void EnsureOperationsArrays()
        {
            int cities = Data.Cities.Count;
            int routes = RouteTable.Count;
            foreach (Player p in Players)
            {
                // Resized arrays keep the existing entries that fit, and new slots hold default
                // values.
                if (p.RentCities.Length != cities) Array.Resize(ref p.RentCities, cities);
                if (p.CalledCities.Length != cities) Array.Resize(ref p.CalledCities, cities);
                if (p.RentRoutes.Length != routes)
                {
                    int old = p.RentRoutes.Length;
                    Array.Resize(ref p.RentRoutes, routes);
                    for (int i = old; i < routes; i++) p.RentRoutes[i] = new RentRoute();
                }
            }
            EnsureForeignBoards();
        }

        private void EnsureForeignBoards()
        {
            int cities = Data.Cities.Count;
            // Only the contract array's length is checked. On a mismatch both arrays are rebuilt
            // and every existing board is discarded.
            if (ForeignContracts.Length != cities)
            {
                ForeignContracts = new ContractBoard[cities];
                ForeignFreight = new FreightBoard[cities];
                for (int i = 0; i < cities; i++)
                { ForeignContracts[i] = new ContractBoard(); ForeignFreight[i] = new FreightBoard(); }
            }
        }

        // Cached distance and flight time.
        public int Distance(int cityA, int cityB) => Distances.Get(cityA, cityB);
        public int FlightHours(int cityA, int cityB, int speedKmh)
            => CityGeo.FlightHours(Distance(cityA, cityB), speedKmh);

        public int CityIndex(int cityId) => Data.Cities.IndexOf(cityId);
        /// <summary>
        /// An out-of-range index gives 0.
        /// </summary>
        public int CityIdAt(int index) => index >= 0 && index < Data.Cities.Count ? Data.Cities.All[index].Id : 0;

        // Find a route by id; null when gone.
        public Route RouteById(int id)
        {
            // Linear scan; the first route with the id wins.
            foreach (Route r in RouteTable) if (r.Id == id) return r;
            return null;
        }

        // Index of the route with this id, or -1.
        public int RouteIndexOf(int id)
        {
            for (int i = 0; i < RouteTable.Count; i++) if (RouteTable[i].Id == id) return i;
            return -1;
        }

        // Index of the route from one city to another, or -1.
        public int RouteIndex(int from, int to)
        {
            for (int i = 0; i < RouteTable.Count; i++)
                if (RouteTable[i].From == from && RouteTable[i].To == to) return i;
            return -1;
        }

        // Index of the route from b to a, or -1.
        public int ReverseRouteIndex(int routeIndex)
        {
            // An invalid index gives -1. Otherwise the route's endpoints are swapped, so route A→B
            // gives the index of B→A, or -1 when no such route exists.
            if (routeIndex < 0 || routeIndex >= RouteTable.Count) return -1;
            Route r = RouteTable[routeIndex];
            return RouteIndex(r.To, r.From);
        }

        public IFlightFuelCost FuelCost => Rules.Get<IFlightFuelCost>();

        // The reference fare for a line, derived from the estimated fuel cost.
        public int ReferencePrice(int from, int to)
            => FuelCost.Estimate(this, null, from, to, 800, 800) * 3 / 180 * 2;

        public int ContractBasePrice(int from, int to, int factor)
            => (FuelCost.Estimate(this, null, from, to, 8000, 700) + 99) / 100 * factor;

        public void CalcPlayerMaximums(bool force = false)
        {
            // Recomputes at most once per clock hour unless forced.
            if (_maximumsHour == Clock.Hour && !force) return;
            _maximumsHour = Clock.Hour;
            // Maximums start at 90 seats and a range of 2000, so they never report less than that.
            int maxPassengers = 90, maxLength = 2000;
            int minPassengers = int.MaxValue, minLength = int.MaxValue;
            foreach (Player p in Players)
            {
                // Only human players who are still in count.
                if (p.IsOut || p.IsComputer) continue;
                foreach (Plane plane in p.Planes.Items)
                {
                    int seats = plane.MaxPassengers + plane.MaxPassengersFC;
                    if (seats > maxPassengers) maxPassengers = plane.Seats;
                    if (plane.Range > maxLength) maxLength = plane.Range;
                    if (seats < minPassengers) minPassengers = plane.Seats;
                    if (plane.Range < minLength) minLength = plane.Range;
                }
            }
            // Without a human plane the minimums keep the initial pair.
            if (minPassengers == int.MaxValue) minPassengers = 90;
            if (minLength == int.MaxValue) minLength = 2000;
            PlayerMaxPassengers = maxPassengers;
            PlayerMinPassengers = minPassengers;
            // Ranges are stored multiplied by 1000.
            PlayerMaxLength = maxLength * 1000;
            PlayerMinLength = minLength * 1000;
        }

        public void Advise(Player p, int textId, params object[] args)
        {
            Events.Publish(new AdvisorMessage(p, AdvisorMessage.Secretary, textId, args));
        }

        /// <summary>
        /// False only on difficulty 16.
        /// </summary>
        public bool TravelHolding => Difficulty != 16;
        /// <summary>
        /// Minutes since date 0, at 1440 per day.
        /// </summary>
        public long AbsoluteMinute => Clock.Date * 1440L + Clock.MinuteOfDay;

        // First plane with this id, or null.
        public Plane FindPlane(Player p, int planeId) => p.Planes.Find(planeId);

        private void InitRivals() => Systems.Add(new RivalsNewDaySystem());

        private void InitSave()
        {
            // Autosave first, then edge-trigger on a successful Call it a day.
            Systems.Add(new AutosaveSystem());
            // Fires only when the executed command is CallItADay, the flag is set, autosave is
            // enabled and the game has not ended.
            Events.Subscribe<CommandExecuted>(e =>
            {
                if (!(e.Command is CallItADayCommand) || !CallItADay || !Options.Autosave || GameEnded) return;
                Events.Publish(new AutosaveRequested(AutosaveReason.CallItADay));
            });
        }

        // OnAfterLoad: rebuild anything derived from saved data.
        void ISaveHooks.OnBeforeSave(World w) { }
        /// <summary>
        /// Counts each load. A game saved before the day's end resumes play with every
        /// call-it-a-day flag cleared. The arrays are then resized to the current data, whose city
        /// or route count may differ from the save's.
        /// </summary>
        void ISaveHooks.OnAfterLoad(World w)
        {
            RestoreCount++;
            if (Clock.Time < GameClock.DayEnd)
            {
                CallItADay = false;
                foreach (Player p in Players) p.CalledItADay = false;
            }
            EnsureOperationsArrays();
        }

        private void InitTutorial() => TutorialModule.Register(this);

        public World(GameData data, GameOptions options = null)
        {
            // Data and Options are assigned before InitSubsystems because the init steps read
            // them.
            Data = data;
            Options = options ?? new GameOptions();
            // Players must exist before the modules register, since some setup touches them.
            for (int i = 0; i < Players.Length; i++) Players[i] = new Player(i) { World = this };
            InitSubsystems();
        }

        private void InitSubsystems()
        {
            foreach (Func<ISimSystem> create in SystemFactories) Systems.Add(create());
            foreach (Func<ISetupStep> create in SetupStepFactories) SetupSteps.Add(create());
            // Order matters: rule factories run after the modules they may replace, and mods come
            // last.
            InitFinance(); InitOperations(); InitAI(); InitItems(); InitSave(); InitMail(); InitTutorial(); InitRivals(); RegisterDefaultRules(); InitModding();
        }

        public Player Local => Players[LocalPlayer];

        public IEnumerable<Player> ActivePlayers
        { get { foreach (Player p in Players) if (!p.IsOut) yield return p; } }

        public City City(int id) => Data.Cities[id];

        public CommandResult Execute<T>(T command) where T : ICommand<World>
        {
            // Apply runs only when validation succeeds, and the verdict is returned either way.
            CommandResult verdict = command.Validate(this);
            if (verdict.Ok)
            {
                command.Apply(this);
                // Published after Apply, so subscribers such as the autosave trigger see the new
                // state.
                Events.Publish(new CommandExecuted(command));
            }
            return verdict;
        }

        // Advance the simulation by one tick.
        public void Tick()
        {
            // A paused world does nothing. A frozen clock still runs the per-tick systems but does
            // not advance time.
            if (Paused) return;

            Systems.RunTick(this);
            if (Clock.Frozen) return;

            int lastMinute = Clock.Minute;
            Clock.Time += GameClock.UnitsPerTick;
            Clock.TicksPlayed++;

            // The new-day systems run as soon as the time reaches a full day.
            if (Clock.Time >= GameClock.UnitsPerDay) RunNewDay();

            int minute = Clock.Minute;
            // The minute is compared after any new-day step. A minute smaller than the last one is
            // taken as the start of a new hour.
            if (minute != lastMinute)
            {
                // Per-minute seeds, derived from the time of day.
                PersonRandCreate.SetSeed(minute * 333 + Clock.Hour * 7);
                PersonRandMisc.SetSeed(minute * 333 + Clock.Hour * 7);
                Systems.RunMinute(this);
                if (minute < lastMinute) Systems.RunHour(this);
            }

            // TimeSlice restarts when the time equals the day start exactly, and counts ticks
            // otherwise.
            if (Clock.Time == GameClock.DayStart) Clock.TimeSlice = 0;
            else Clock.TimeSlice++;
        }

        private void RunNewDay()
        {
            Systems.RunNewDay(this);
            Events.Publish(new DayChanged(Clock.Date));
        }

        // What a tick does once the clock passes the end of the day.
        public void AdvanceDate()
        {
            // The weekday comes from the start time plus the current date in seconds, taken before
            // Date is incremented.
            Clock.Weekday = GameClock.SundayBasedWeekday(Clock.StartTime + Clock.Date * 86400L);
            Clock.Date++;
            Clock.Time = 0;
            Clock.TimeSlice = 0;
        }

        // Once per active player per new day.
        public void RunPlayerNewDays()
        {
            // Players who are out are skipped.
            foreach (Player p in Players) if (!p.IsOut) Systems.RunPlayerNewDay(this, p);
        }

        public void StartWorkingDay()
        {
            // CoreSetup leaves the clock frozen in the morning state, and this call starts play.
            Clock.Frozen = false;
            Clock.State = DayState.Playing;
        }

        // A per-purpose generator, separate from the shared ones.
        public static TeakRand LocalRandom(int seed) => new TeakRand(seed);

        // Names the players, sets the calendar and picks the home city.
        private sealed class CoreSetup : ISetupStep
        {
            public string Name => "core";
            public int Order => 0;

            public void Apply(World w, NewGameSettings s)
            {
                TextResource text = w.Data.StdText;
                for (int i = 0; i < Player.Count; i++)
                {
                    Player p = w.Players[i];
                    // Uses the owners from the settings when given; otherwise the local player is
                    // human and all others are computers.
                    p.Owner = s.Owners != null ? s.Owners[i] : (i == s.LocalPlayer ? Owner.Human : Owner.Computer);
                    // Each name falls back from the settings to a text entry and then to a
                    // generated name. Player i uses entries 1000 + 10i, 1001 + 10i and 1002 + 10i;
                    // for i = 2 that is 1020, 1021 and 1022. The abbreviation is not
                    // recapitalized.
                    p.Name = Recapitalize(s.PlayerNames[i] ?? text?.Get("NewG", 1000 + 10 * i) ?? "Player " + (i + 1));
                    p.Airline = Recapitalize(s.AirlineNames[i] ?? text?.Get("NewG", 1001 + 10 * i) ?? "Airline " + (i + 1));
                    p.Abbreviation = s.Abbreviations[i] ?? text?.Get("NewG", 1002 + 10 * i) ?? "A" + (i + 1);
                    // Computers get speed 3 and humans 0.
                    p.GameSpeed = p.IsComputer ? 3 : 0;
                }

                // Uses an explicit start time first. Otherwise, with RandomStartDay set, a day of
                // the year seeded by s.Seed is picked and given in seconds; without it the start
                // is 0.
                long start = s.StartTime
                    ?? (w.Options.RandomStartDay ? new TeakRand(s.Seed).Rand(365) * 86400L : 0L);
                w.Clock.InitCalendar(start);
                w.Clock.Date = 0;
                w.Clock.Time = GameClock.DayStart;
                w.Clock.Frozen = true;
                w.Clock.State = DayState.Morning;
                // A home city of 0 means that a default is chosen.
                w.HomeCity = s.HomeCity != 0 ? s.HomeCity : DefaultHome(w);
            }

            // The home city follows the text language; Berlin otherwise.
            private static int DefaultHome(World w)
            {
                TextResource.Language language = w.Data.StdText?.Lang ?? TextResource.Language.English;
                string name;
                switch (language)
                {
                    case TextResource.Language.English: name = "London"; break;
                    case TextResource.Language.French: name = "Paris"; break;
                    case TextResource.Language.Italian: name = "Roma"; break;
                    case TextResource.Language.Spanish:
                    case TextResource.Language.Portuguese: name = "Madrid"; break;
                    case TextResource.Language.Dutch: name = "Berlijn"; break;
                    default: name = "Berlin"; break;
                }
                // Falls back to Berlin, and then to the first city when neither name is found.
                City city = w.Data.CityByName(name) ?? w.Data.CityByName("Berlin");
                return city != null ? city.Id : w.Data.Cities.All[0].Id;
            }
        }
    }
}
