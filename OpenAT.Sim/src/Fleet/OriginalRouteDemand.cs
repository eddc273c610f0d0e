using System;
using OpenAT.Sim.Core;
using OpenAT.Sim.Routes;
using OpenAT.Sim.Data;

namespace OpenAT.Sim.Fleet
{
    /// <summary>
    /// Streckenbedarf. Potenzial = Wurzel(Einwohner Von * Einwohner Nach) mal Streckenfaktor / Tagesnenner
    /// (1000, 900, 750, 650 je nach Spieltag) / 2 * 3/4. Der Bedarf naehert sich pro Tag zu 1/7 dem neuen Wert.
    /// </summary>
    public sealed class OriginalRouteDemand : IRouteDemandRule, IRule
    {
        /// <summary>
        /// Integer arithmetic after the cast truncates; populations of 1,000,000 and 4,000,000 with
        /// factor 1.0 on day 10 give 2,000,000 / 750 / 2 * 3 / 4 = 1000.
        /// </summary>
        public int Potential(World w, Route r)
        {
            int day = w.Clock.Date;
            int daysInverse = day < 3 ? 1000 : day < 9 ? 900 : day < 29 ? 750 : 650;
            City? from = w.Data.Cities.Find(r.From), to = w.Data.Cities.Find(r.To);
            if (from == null || to == null) return 0;
            int p = (int)(Math.Sqrt((double)from.Population * to.Population) * r.Factor / daysInverse / 2 * 3 / 4);
            int pct = w.Tunables?.Int("route.potentialPercent", 100) ?? 100;
            // The product is widened to long so large potentials scaled by percent cannot overflow
            // int.
            return pct == 100 ? p : (int)((long)p * pct / 100L);
        }

        public int NextDemand(World w, Route r)
        {
            int target = (int)(Potential(w, r) * (w.Tunables?.Get("route.demandFactor", 4.27) ?? 4.27));
            // On day zero there is no previous demand to smooth, so the target is taken directly.
            if (w.Clock.Date == 0) return target;
            // Exponential smoothing: old demand 700 and target 1400 give (4200 + 1400) / 7 = 800,
            // so a gap closes by a seventh per day.
            return (r.Demand * 6 + target) / 7;
        }
    }
}
