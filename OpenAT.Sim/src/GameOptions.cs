namespace OpenAT.Sim
{
    /// <summary>
    /// Game settings as shown on the settings tab: display and control options plus
    /// individually switchable fixes to the original game's arithmetic and data
    /// handling. Clone returns an independent copy.
    /// </summary>
    public sealed class GameOptions
    {
        /// <summary>
        /// Fields are plain values, so the shallow copy made by Clone fully separates two
        /// instances.
        /// </summary>
        public bool RandomStartDay = true;
        public bool ShortBriefing = true;        // ☑ SHORT BRIEFING
        public bool Autosave = true;             // ☑ BACKUP CURRENT GAME
        public bool FixLoanInterest = true;        // lower credit line

        // ── Arithmetic/data fixes of the original game's behaviour. ──
        public bool FixFirstClassDemand = true;    // AND CL,0FE => CL,0FA -> 97F97/97FC1
        /// <summary>
        /// Every flag in this block starts on; turning one off returns that single rule to the
        /// original game's behaviour without affecting the others.
        /// </summary>
        public bool FixComputerBonusAbs = true;    // unique abs trigger -> 6096/609C/6366/636C
        public bool FixCreditLimit = true;         // higher DOS predicate -> 3F783
        public bool FixOverdraftInterest = true;   // overdue 2% -> 3F992
        public bool FixLoanRepayCash = true;       // cash concept inversion -> 3F032
        public bool FixShareSaleFee = true;        // effective gross fee -> 72D08
        public bool FixDividendStatistics = true;  // dividends in revenue, not profit -> CAE9/CAD5
        public bool FixDilutionFreeFloat = true;   // stale cap base -> 280E0
        public bool FixShareIssueRounding = true;  // straight per-share rounding -> 281C7
        public bool FixProfitMissionProgress = true; // high numeric id -> 79336/79357
        public bool FixFinanceAdvisorPerk = true;  // finance text/runtime dispatch -> 21D9A
        public bool FixCrewMapping = true;         // unused train commands -> select cabin crew
        public bool FixFreightTonnageCount = true; // count tonnage in freight mission counter
        public bool FixOutOfGatesCounter = true;   // omit cargo-delay marker -> 54C1D
        public bool FixPasteCabinEquipment = true; // MXY fields -> IX fields
        /// <summary>
        /// Repair costs are clamped at 65535, the largest unsigned 16-bit value, so a large cost
        /// stops at that ceiling instead of wrapping to a small number.
        /// </summary>
        public bool FixRepairCostOverflow = true;  // clamp cost at 65535 -> 5AAE0
        public bool FixHiddenBonusDeduction = true; // subtract cents before split -> 7310A
        /// <summary>
        /// Minutes carry into a full hour at 60, so flight time past 59 minutes adds an hour rather
        /// than wrapping.
        /// </summary>
        public bool FixFlightHourWrap = true;      // 60-minute carry -> 6098E/6B5EA
        public bool FixMissionBranchTries = true;  // use current mission tries -> 761B5
        public bool FixRouteAvgFlown = true;       // success count as successful hours -> 7160F
        public bool FixStatisticsDayShift = true;  // 520/530/540/550 day base -> CBBC
        public bool FixHallWestboundLane = true;   // hall aircraft flipHorizontal..westbound -> 58ADB
        /// <summary>
        /// Applies to the same routine as FixHallWestboundLane; the two flags are separate so each
        /// hall change can be switched alone.
        /// </summary>
        public bool FixHallWaitPatience = true;    // initializeWaitingTimer called twice -> 58ADB
        public bool FixHallMonitorSpot = true;     // Zurich shadow at 500 not 167 -> 587FD
        public bool FixSabotageDelayStatistic = true; // count final valid delay second -> 584A6
        public bool FixSabotageRetrigger = true;   // rolled second-time trigger check -> 547E1/54060
        public bool FixImpoundComputerPlanes = true; // aggregate report input -> 54A25
        public bool FixRouteTheftTransfer = true;  // count transferred excess aircraft -> 64C15
        public bool FixSabotageSpecialAffordability = true; // count bribe-only second option -> 656E4
        public bool FixSpecialPrankTrust = true;   // Special prank twice failure -> 6D8AB
        public bool FixSpecialPrankNeeded = true;  // count material needed by Special -> 6D8AB
        public bool FixRobotRocketPrices = true;   // charge copy -> base robot cost -> 6A5F2
        public bool FixLaptopFullInventory = true; // capacity parameter sign -> 7308F

        public bool Widescreen = true;           // ☑ WIDESCREEN
        public bool PlannerEnhancements = true;  // ☑ PLANNER ENHANCEMENTS
        public bool PlannerHiResFilofax = true;  // ☑ Filofax PDA face in high resolution
        public bool PlannerHiResLaptop = true;   // ☑ Laptop face in high resolution
        public bool GamepadSupport = true;       // ☑ GAMEPAD SUPPORT
        public bool SkipStartWalk = true;        // ☑ TRAVELLING TABLET / SKIP THE START WALK
        public bool PadFollowCamera = true;      // padCamera during a movie walk, no joystick scroll

        // Compatibility/experimental behaviour changes; off by default.
        public bool RealCityCodes;               // A90 sets DestinationName, not Destination
        /// <summary>
        /// The fields in this block are left at false, so these changes apply only when chosen on
        /// the settings tab.
        /// </summary>
        public bool RouteTheftReachable;         // fill moving nXTRoutes slots before A1EE
        public bool FairRouteCompetition;        // conscious one-route-per-province change
        public bool ComputerPhonePose;           // display known PC/Filofax in phone/pocket pose

        /// <summary>
        /// Returns an independent copy; changing the copy leaves the settings it came from
        /// untouched.
        /// </summary>
        public GameOptions Clone() => (GameOptions)MemberwiseClone();
    }
}
