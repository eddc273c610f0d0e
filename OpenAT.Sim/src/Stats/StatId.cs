namespace OpenAT.Sim.Stats
{
    /// <summary>
    /// Indices of the accumulators <c>PlayerStatistics</c> keeps: 31 day
    /// slots (0 today, 1-30 previous days) and 12 month slots each.
    /// </summary>
    public static class StatId
    {
        /// <summary>
        /// Count is one past the highest index, so ids 24 and 27-29 still get series that nobody
        /// writes.
        /// </summary>
        public const int Count = 40;

        public const int Money = 0;
        public const int Debt = 1;
        public const int Planes = 2;
        public const int Passengers = 3;
        public const int HomePassengers = 4;
        public const int SharePrice = 5;
        public const int Flights = 6;
        public const int Orders = 7;
        public const int LastMinuteOrders = 8;
        public const int Penalties = 9;
        public const int CompanyValue = 10;
        public const int SatisfiedPassengers = 11;
        public const int UnsatisfiedPassengers = 12;
        public const int StaffSatisfaction = 13;
        public const int Delays = 14;
        public const int Accidents = 15;
        public const int SabotageCommitted = 16;
        public const int Employees = 17;
        public const int MissionProgress = 18;
        public const int Maintenance = 19;
        public const int Branches = 20;
        public const int Routes = 21;
        public const int Salaries = 22;
        public const int Awareness = 23;

        // 24 left empty
        public const int SharesIssued = 25;
        /// <summary>
        /// Judging by the name, the base of a range, but only this id is declared here.
        /// </summary>
        public const int SharesHeldBase = 26;
        // 27-29 left empty
        public const int IncomeRoutes = 30;
        public const int IncomeOrders = 31;
        public const int IncomeSales = 32;
        public const int IncomeOther = 33;
        public const int ExpenseRents = 34;
        public const int ExpenseKerosene = 35;
        public const int ExpensePenalties= 36;
        public const int ExpensePurchases = 37;
        public const int ExpenseOther = 38;
        public const int FreightOrders = 39;

        /// <summary>
        /// Subjects whose daily slot counts the day's events or money flows,
        /// as opposed to a level carried from day to day.
        /// </summary>
        public static bool IsAdditive(int id) => id switch
        {
            Passengers or HomePassengers or Flights or Orders
            or LastMinuteOrders or Penalties or SatisfiedPassengers
            or UnsatisfiedPassengers or Delays or Accidents
            or SabotageCommitted or Maintenance => true,
            _ => id >= IncomeRoutes && id <= ExpenseOther || id == FreightOrders,
        };

        /// <summary>
        /// What a month's slot holds: the sum of its days for those, end of
        /// month for the rest.
        /// </summary>
        public static bool MonthIsSumOfDays(int id) => id switch
        {
            Passengers or HomePassengers or Flights or Orders or LastMinuteOrders or Penalties
            or SatisfiedPassengers or UnsatisfiedPassengers or StaffSatisfaction or Delays
            or Accidents or Maintenance or Salaries => true,
            _ => id >= IncomeRoutes && id <= ExpenseOther || id == FreightOrders,
        };
    }
}
