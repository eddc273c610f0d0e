/*
 * Hooks the staff systems into the world. It adds the walk-speed and advisor-chatter systems and
 * subscribes handlers to command, plane-trade, route-licence and rival-move events. Those handlers
 * publish informer AdvisorMessages to the local player. They do so only when that player has the
 * informer and the acting player is a computer. Plane purchases and sales instead refresh the
 * personnel advisor of the player who gave the command. Each call to Register adds the systems and
 * subscriptions again.
 */
using OpenAT.Sim.Core;
using OpenAT.Sim.Fleet;
using OpenAT.Sim.Finance;
using OpenAT.Sim.Routes;

namespace OpenAT.Sim.Staff
{
    /// <summary>
    /// Registers the staff systems: walk speed, advisor chatter and the
    /// informer's reports on rivals.
    /// </summary>
    public static class StaffModule
    {
        public static void Register(World w)
        {
            w.Systems.Add(new WalkSpeedSystem());
            w.Systems.Add(new AdvisorChatterSystem());
            // Every lambda captures this world.
            w.Events.Subscribe<CommandExecuted>(e => AfterCommand(w, e.Command));
            w.Events.Subscribe<PlaneTraded>(e => OnPlaneTraded(w, e));
            w.Events.Subscribe<RouteLicenceChanged>(e => OnRouteChanged(w, e));
            w.Events.Subscribe<RivalMove>(e => OnRivalMove(w, e));
        }

        /// <summary>
        /// After a plane is bought or sold, the personnel advisor is brought
        /// up to date.
        /// </summary>
        private static void AfterCommand(World w, object cmd)
        {
            if (cmd is BuyPlaneCommand || cmd is BuyDesignedPlaneCommand
                || cmd is BuyUsedPlaneCommand || cmd is SellPlaneCommand)
            {
                // The index is checked against Player.Count before Players is indexed.
                int pi = ((PlayerCommand)cmd).PlayerIndex;
                if (pi >= 0 && pi < Player.Count) w.Players[pi].UpdatePersonnelAdvisor(1);
            }
        }

        /// <summary>
        /// The informer, when the player has him — the only one of the
        /// advisors that surfaces bidding that is not the player's own.
        /// </summary>
        private static Player Informed(World w)
        {
            Player me = w.Local;
            // Returns null when there is no local player or no informer, and every handler stops
            // there.
            return me != null && me.HasAdvisor(AdvisorType.Informer) ? me : null;
        }

        private static void Tell(World w, Player me, int textId, params object[] args)
        {
            w.Events.Publish(new AdvisorMessage(me, (int)AdvisorType.Informer, textId, args));
        }

        private static void OnPlaneTraded(World w, PlaneTraded e)
        {
            // Only a computer player's purchase from the "museum" source is reported. Sales and
            // other sources are ignored.
            if (e.Player == null || !e.Player.IsComputer || e.Sold || e.Source != "museum") return;
            Player me = Informed(w);
            if (me != null) Tell(w, me, 9000, e.Player.Name, e.Player.Airline, e.Price);
        }

        private static void OnRouteChanged(World w, RouteLicenceChanged e)
        {
            // Only a robot giving up a route is reported, and only with a valid route index. The
            // route's two cities give the names.
            if (e.Player != null && e.Change == "robot-gave-up"
                && e.RouteIndex >= 0 && e.RouteIndex < w.RouteTable.Count)
            {
                if (Informed(w) is Player me)
                {
                    Route r = w.RouteTable[e.RouteIndex];
                    Tell(w, me, 9006, e.Player.Name, e.Player.Airline,
                        w.City(r.From).Name, w.City(r.To).Name);
                }
            }
        }

        private static void OnRivalMove(World w, RivalMove e)
        {
            Player rival = e.Rival;
            if (rival == null || !rival.IsComputer) return;
            Player me = Informed(w);
            if (me == null) return;

            switch (e.Kind)
            {
                case RivalMoveKind.OutbidGate:
                    // A lost gate is reported only when the local player was the one outbid.
                    if (e.Previous == me)
                        Tell(w, me, 9001, rival.Name, rival.Airline);
                    break;
                case RivalMoveKind.OutbidBranch:
                    // The city index is range-checked before the branch city's name is looked up.
                    if (e.Previous == me && e.ObjectId >= 0 && e.ObjectId < w.Data.Cities.Count)
                        Tell(w, me, 9002, rival.Name, rival.Airline,
                            w.Data.Cities.All[e.ObjectId].Name);
                    break;
                case RivalMoveKind.IssuedShares:
                    // A share issue is reported whoever Previous is.
                    Tell(w, me, 9004, rival.Name, rival.Airline, e.Count);
                    break;
                case RivalMoveKind.BoughtShares:
                    // A share purchase is reported only when Previous is the local player.
                    if (e.Previous == me)
                        Tell(w, me, 9005, rival.Name, rival.Airline, e.Count);
                    break;
            }
        }
    }
}
