/*
 * Installs two hooks once the first scene has loaded. It sets the filofax list opener only if none
 * is set yet. It also chains a test command handler in front of any existing AutoRunner.Extra.
 * Command reads a split command line and acts on the local player or the world of the session,
 * returning a result code. A null result passes the line on to the previous handler, or yields 0
 * when there is none.
 */
using System;
using System.Globalization;
using OpenAT.Sim.Fleet;
using OpenAT.Sim.Hall;
using OpenAT.Sim.Items;
using OpenAT.View.Boot;
using OpenAT.View.Rooms.Framework;
using OpenAT.View.Rooms.WorldPhone;
using OpenAT.View.UI.Menus;
using UnityEngine;

namespace OpenAT.View.Rooms.Items
{
    /// <summary>
    /// Wires the filofax to the phone book lists and adds the test commands
    /// of the special rooms to the auto runner.
    /// </summary>
    internal static class SpecialRoomsHooks
    {
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
        private static void Install()
        {
            if (FilofaxMenu.OpenList == null)
            {
                FilofaxMenu.OpenList = (app, host, room) => PhoneBookLists.Open(app, host, room);
            }

            System.Func<GameApp, string[], int> previous = AutoRunner.Extra;
            // The previous handler is captured before reassignment, so earlier handlers stay in
            // the chain. A command this class knows never reaches them.
            AutoRunner.Extra = (app, parts) => Command(app, parts) ?? (previous != null ? previous(app, parts) : 0);
        }

        private static int? Command(GameApp app, string[] parts)
        {
            // Arguments are parsed with the invariant culture. A missing or non-numeric argument
            // throws.
            int Arg(int i) => int.Parse(parts[i], CultureInfo.InvariantCulture);
            GameSession session = app.EnsureSession();
            if (session == null)
            {
                // Without a session, no command is handled here, so the line falls through to the
                // previous handler.
                return null;
            }

            OpenAT.Sim.World w = session.World;
            OpenAT.Sim.Player local = session.Local;

            switch (parts[0])
            {
                case "item":
                    ItemEngine.Give(w, local, Arg(1), "test");
                    // Plain state changes and logs return 1; commands that end the day or publish
                    // events return 2.
                    return 1;
                case "trust":
                    local.Sabotage.Trust = Arg(1);
                    return 1;
                case "parts":
                    local.Counters.RocketFlags = Arg(1);
                    return 1;
                case "speed":
                    local.GameSpeed = Arg(1);
                    return 1;
                case "callday":
                    GameFlow.CallItADay(app);
                    return 2;
                case "fax":
                    // Publishes letter 500 + n with the name of the first local plane as its
                    // argument, or "?" if there are no planes. SabotageNotifications queues it
                    // only when n is 1 to 8.
                    w.Events.Publish(new LetterSent(local, "Lett", 500 + Arg(1), new object[] { local.Planes.Count > 0 ? local.Planes.ToList()[0].Name : "?" }));
                    return 2;
                case "wc":
                    // Puts the local player on the given toilet and requests the toilet popup.
                    if (w.Hall != null)
                    {
                        w.Hall.Players[local.Index].OnToilet = Arg(1);
                        w.Hall.Players[local.Index].OnToiletTicks = 0;
                    }

                    // Kind 11 is the request that SabotageNotifications turns into the toilet menu
                    // for that room.
                    w.Events.Publish(new HallRequest(local.Index, 11, Arg(1), 0));
                    return 2;
                case "branch":
                    // Sets the rank of a rented city.
                    if (Arg(1) < local.RentCities.Length)
                    {
                        local.RentCities[Arg(1)].Rank = 1;
                    }

                    return 1;
                case "planes":
                    // Indexes players 0 to 3 directly and logs every plane each of them owns.
                    for (int p = 0; p < 4; p++)
                    {
                        foreach (Plane plane in w.Players[p].Planes.ToList())
                        {
                            UnityEngine.Debug.Log($"OpenAT test: p{p} plane {plane.Id} {plane.Name} at {plane.Location}");
                        }
                    }

                    return 1;
                case "log":
                    UnityEngine.Debug.Log(
                        $"OpenAT test: day {w.Clock.Date} {w.Clock.ClockText} money {local.Money} trust {local.Sabotage.Trust} pending {local.Sabotage.PlaneMode}/{local.Sabotage.PersonMode}/{local.Sabotage.SpecialMode} hints {local.Sabotage.Hints} security {local.SecurityFlags:X} parts {local.Counters.RocketFlags:X} acts {w.Items.Acts.Count} report {w.Items.Report.Lines.Count} rooms {string.Join(",", app.Rooms.Locations)}");
                    // Adds one line per player, again for indexes 0 to 3, after the summary of the
                    // local player.
                    for (int p = 0; p < 4; p++)
                    {
                        UnityEngine.Debug.Log($"OpenAT test: p{p} {w.Players[p].Airline} money {w.Players[p].Money} sick {w.Players[p].Sick} phones {w.Players[p].PhonesDown} office {w.Players[p].OfficeState}");
                    }

                    return 1;
                default:
                    // Unknown commands return null, so the chained handler receives them.
                    return null;
            }
        }
    }
}
