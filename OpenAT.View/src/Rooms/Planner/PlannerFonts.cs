/*
 * Holds five public IFont fields with no logic; each starts null until assigned.
 */
using OpenAT.View.Boot;
using OpenAT.View.Render;
using OpenAT.View.UI;

namespace OpenAT.View.Rooms.Planner {
    public sealed class PlannerFonts {

        public IFont Black, Red, Grey, Dark, Title;

    }
}
