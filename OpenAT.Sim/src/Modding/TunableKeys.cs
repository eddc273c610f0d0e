/*
 * Gathers tunable key strings in one place so that code reading a setting and a mod overriding it
 * use one identical string; keys are grouped by a dotted prefix per area.
 */
namespace OpenAT.Sim.Modding;

/// <summary>
/// Canonical tunable key names, so the engine-configuration consumers and any
/// mod that overrides them agree on spelling.
/// </summary>
public static class TunableKeys
{
    public const string KeroseneStart = "kerosene.start";
    public const string KeroseneMin = "kerosene.min";
    public const string KeroseneMax = "kerosene.max";

    public const string RouteDemandFactor = "route.demandFactor";
    public const string RoutePotentialPercent = "route.potentialPercent";

    public const string StartMoneyPercent = "finance.startMoneyPercent";
    public const string LoanRateDelta = "finance.loanRateDelta";
    public const string SavingsRateDelta = "finance.savingsRateDelta";

    public const string ShareStartPrice = "shares.startPrice";

    /// <summary>
    /// Constant names and key prefixes can differ: PlaneWearPercent maps to fleet.wearPercent and
    /// TankStartCapacity maps to fuel.tankStartCapacity, so trace a key by its string.
    /// </summary>
    public const string PlaneWearPercent = "fleet.wearPercent";

    public const string SeasonalIncidentCost = "incident.seasonalCost";
    public const string QualityIncidentImageLoss = "incident.qualityImageLoss";

    public const string TankStartCapacity = "fuel.tankStartCapacity";
}
