/*
 * Adds autopilot test commands by chaining a handler in front of whatever AutoRunner.Extra already
 * held. Each call dispatches on the first token, runs the matching action against the current
 * GameApp and its World, and returns 1 or 2 once the command is handled. An unknown word returns
 * null, so the previous handler gets the same arguments, or 0 comes back if there is none. Most
 * commands need a running world, and those that move people or the camera also need its hall, so
 * without them they skip their action but still report the command as handled.
 */
using System.Globalization;
using OpenAT.Sim;
using OpenAT.Sim.Core;
using OpenAT.Sim.Finance;
using OpenAT.Sim.Hall;
using OpenAT.Sim.Rivals;
using OpenAT.View.Airport;
using OpenAT.View.Boot;
using OpenAT.View.Rooms.WorldPhone;
using OpenAT.View.Session;
using OpenAT.View.UI;
using UnityEngine;

namespace OpenAT.View.Tutorial
{
    internal static class TutorialTestHooks
    {
        /// <summary>Registers extra autopilot test commands: saving, tutorial state, walking, calls, camera
        /// and a few state shortcuts. Unknown commands go on to the previously registered handler.</summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
        private static void Install()
        {
            // The old delegate has to be captured here, because a lambda that read
            // AutoRunner.Extra itself would find this new handler and call itself without end.
            System.Func<GameApp, string[], int> previous = AutoRunner.Extra;
            // The ?? passes on only a null result, so a command that is recognised but does
            // nothing still stops the chain. With no earlier handler the result is 0.
            AutoRunner.Extra = (app, parts) => Command(app, parts) ?? (previous != null ? previous(app, parts) : 0);
        }

        /// <summary>
        /// parts[0] must exist. A missing or non-numeric argument throws from the array index or
        /// from int.Parse, and nothing here catches it.
        /// </summary>
        private static int? Command(GameApp app, string[] parts)
        {
            // The null-conditional makes world null both when there is no session and when the
            // session has no world yet.
            World world = app.Session?.World;
            switch (parts[0])
            {
                // For example, "save 3" writes slot 3 with the title "test 3". Without a world the
                // command returns 1 instead of 2.
                case "save":             // save <slot>
                    if (world == null) { return 1; }
                    var logged = SaveSlots.Save(app, int.Parse(parts[1], CultureInfo.InvariantCulture), "test " + parts[1]);
                    Debug.Log("OpenAT test: save slot " + parts[1] + ": " + logged);
                    return 2;
                case "tutorial":         // log the tutorial state
                    if (world != null)
                    {
                        Debug.Log("OpenAT test: tutorial active " + world.Tutorial.Active + " step " + world.Tutorial.Step
                            + " monolog " + world.Tutorial.Monolog + " silent " + app.Advisors.Silent + " "
                            + world.Clock.ClockText + " rooms " + string.Join(",", app.Rooms.Locations));
                    }
                    // This returns 1 whether or not a world existed to log.
                    return 1;
                case "walk":             // walk <room>
                    if (world?.Hall != null)
                    {
                        CommandResult r = world.Execute(new WalkToRoomCommand(world.LocalPlayer,
                            int.Parse(parts[1], CultureInfo.InvariantCulture), false));
                        Debug.Log("OpenAT test: walk " + parts[1] + ": " + r);
                    }
                    return 2;
                case "skipmsg":          // skip the current advisor message
                    app.Advisors.SkipCurrent();
                    return 1;
                case "talkto":           // talkto <player>: walk to another player
                    if (world?.Hall != null)
                    {
                        CommandResult r = world.Execute(new WalkToPlayerCommand(world.LocalPlayer,
                            int.Parse(parts[1], CultureInfo.InvariantCulture)));
                        Debug.Log("OpenAT test: talk to " + parts[1] + ": " + r);
                    }
                    return 2;
                // Any third token switches the last argument to true, whatever its text. This
                // command does not check for a world.
                case "phone":            // phone <player> [any]: call a competitor
                    PlayerListMenu.CallCompetitor(app, int.Parse(parts[1], CultureInfo.InvariantCulture), parts.Length > 2);
                    return 2;
                case "call":             // call <number>
                    var ok = app.Rooms.PhoneCall(int.Parse(parts[1], CultureInfo.InvariantCulture));
                    Debug.Log("OpenAT test: call " + parts[1] + ": " + ok);
                    return 2;
                case "bored":            // bored <rival>
                    // With no world, the null-conditional skips the whole call, including the
                    // parse of the argument.
                    world?.Execute(new RivalBoredCommand(int.Parse(parts[1], CultureInfo.InvariantCulture)));
                    return 1;
                case "strikeend":        // end the strike
                    // These fields are written directly rather than through world.Execute.
                    if (world != null) { world.Local.StrikeHours = 0; world.Local.StrikeNotified = false; world.Local.StrikeEndType = 3; }
                    return 1;
                case "fluege":           // open the flights menu on the airport screen
                    // Only airport screens whose menus are closed get the menu, so a menu that is
                    // already open is never replaced.
                    foreach (GameScreen s in app.Screens.All)
                    {
                        if (s is AirportScreen ap && !ap.Menus.IsOpen)
                        {
                            ap.Menus.Open(new FluegeMenu(), new Vector2Int(320, 220), 0.175f, false);
                        }
                    }
                    return 2;
                case "camto":            // camto <player>: centre the camera on a player
                    if (world?.Hall != null)
                    {
                        foreach (GameScreen s in app.Screens.All)
                        {
                            if (s is AirportScreen ap)
                            {
                                // The argument is parsed once per airport screen. Subtracting half
                                // the view width centres the player: with ScreenPos.X 900 and
                                // ViewWidth 640 the camera goes to 580.
                                Person p = world.Hall.PlayerPerson(int.Parse(parts[1], CultureInfo.InvariantCulture));
                                if (p != null) { ap.RestoreCamera(p.ScreenPos.X - ap.ViewWidth / 2, 0); }
                            }
                        }
                    }
                    return 1;
                case "stop":             // stop walking: route to the current tile
                    if (world?.Hall != null)
                    {
                        Person p = world.Hall.PlayerPerson(world.LocalPlayer);
                        // Routing to the tile under the current position replaces any running walk
                        // with one that ends where the person already stands.
                        if (p != null) { world.Execute(new WalkToTileCommand(world.LocalPlayer, HallState.TileOfPosition(p.Position))); }
                    }
                    return 1;
                case "hallcam":          // hallcam <x>: set the hall camera
                    foreach (GameScreen s in app.Screens.All)
                    {
                        if (s is AirportScreen ap)
                        {
                            ap.RestoreCamera(int.Parse(parts[1], CultureInfo.InvariantCulture), 0);
                        }
                    }
                    return 1;
                case "worstad":          // worstad <player>: start an ad campaign
                    world?.Execute(new AdCampaignCommand(int.Parse(parts[1], CultureInfo.InvariantCulture), AdType.Best, 0, 0));
                    return 2;
                case "expand":           // rent all gates, then log the expansion decision
                    if (world?.Hall != null)
                    {
                        // Only gates 0 to 7 that are not already held are rented, so running the
                        // command twice rents nothing new.
                        for (int i = 0; i < 8; i++)
                        {
                            if (!world.Local.Gates.HasGate(i)) { world.Local.Gates.Rent(i, 1000); }
                        }
                        Debug.Log("OpenAT test: expansion decision " + AirportExpansion.Decide(world));
                    }
                    return 1;
            }
            // Null is the only signal that hands the command on to the previous handler.
            return null;
        }
    }
}
