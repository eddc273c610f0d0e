/*
 * Player commands for the hall. Each is a value object: Validate checks the world and returns
 * Success or a failure key, and Apply changes the world through the hall state. Apply does not
 * repeat the checks, so it relies on Validate having passed first. The walk commands differ in how
 * much they check. The phone command keeps links symmetric and stores each partner as index plus
 * one, so zero means no partner.
 */
using OpenAT.Sim.Core;

namespace OpenAT.Sim.Hall
{
    /// <summary>The player walks to the clicked position.</summary>
    public sealed class WalkToClickCommand : ICommand<World>
    {
        public readonly int Player;
        public readonly Pt Click;
        // walk at run speed
        public readonly bool Run;
        public WalkToClickCommand(int player, Pt click, bool run = false) { Player = player; Click = click; Run = run; }

        public CommandResult Validate(World w)
        {
            if (w.Hall == null) return CommandResult.Fail("hall.none");
            // The range test comes first, so the lookups in w.Players and w.Hall.Players only ever
            // see indices 0..3; short-circuiting skips IsOut for a bad index.
            if (Player < 0 || Player >= 4 || w.Players[Player].IsOut) return CommandResult.Fail("hall.player");
            if (w.Clock.Time < GameClock.DayStart) return CommandResult.Fail("hall.before-nine");
            if (w.Clock.Frozen) return CommandResult.Fail("hall.no-time");
            if (Tutorial.TutorialEngine.HallClicksBlocked(w))
                return CommandResult.Fail("hall.tutorial");
            var p = w.Hall.Players[Player];
            if (!p.InHall) return CommandResult.Fail("hall.in-room");
            if (p.IsStuck > 0 || p.RunningToToilet) return CommandResult.Fail("hall.busy");
            var c = w.Hall.PlayerPerson(Player);
            if (c == null) return CommandResult.Fail("hall.no-figure");
            if (RoomIds.IsStairs(c.StatePar)) return CommandResult.Fail("hall.on-stairs");
            // This runs after the stairs test, so a stairs state gets its own key; any other
            // nonzero StatePar rejects the click.
            if (c.StatePar != 0) return CommandResult.Fail("hall.auto-walking");
            return CommandResult.Success;
        }

        public void Apply(World w)
        {
            var h = w.Hall;
            // c is used without a null test, because Validate rejects a player with no figure.
            var c = h.PlayerPerson(Player);
            // a running talk ends before walking off
            if (h.Players[Player].TalkPartner != 0)
                new EndTalkCommand(Player).Apply(w);
            c.Running = Run;
            // a sitting figure stands up first
            if (c.LookDir == 9) { c.Dir = 8; c.LookDir = h.Clan(c.ClanId)?.GimmickArt2 ?? 2; c.Phase = 0; }
            h.WalkToClick(Player, Click);
        }
    }

    /// <summary>The player walks to a room by its number.</summary>
    public sealed class WalkToRoomCommand : ICommand<World>
    {
        public readonly int Player;
        public readonly int Room;
        public readonly bool Run;
        public WalkToRoomCommand(int player, int room, bool run = false) { Player = player; Room = room; Run = run; }

        public CommandResult Validate(World w)
        {
            if (w.Hall == null) return CommandResult.Fail("hall.none");
            if (Player < 0 || Player >= 4 || w.Players[Player].IsOut) return CommandResult.Fail("hall.player");
            // The room counts as existing only if the layout has a ToShop rune whose parameter
            // equals Room.
            if (!w.Hall.Layout.HasRune(RuneId.ToShop, Room)) return CommandResult.Fail("hall.no-such-room");
            if (w.Hall.ClosedMenu(Room) >= 0) return CommandResult.Fail("hall.closed");
            return CommandResult.Success;
        }

        public void Apply(World w)
        {
            var c = w.Hall.PlayerPerson(Player);
            // The figure may be missing here, since Validate does not test for it. Running is only
            // switched on and is not reset when Run is false.
            if (c != null && Run) c.Running = true;
            w.Hall.WalkToRoom(Player, Room);
        }
    }

    /// <summary>The player walks to a tile.</summary>
    public sealed class WalkToTileCommand : ICommand<World>
    {
        public readonly int Player;
        public readonly Pt Tile;
        public WalkToTileCommand(int player, Pt tile) { Player = player; Tile = tile; }

        public CommandResult Validate(World w)
        {
            if (w.Hall == null) return CommandResult.Fail("hall.none");
            if (Player < 0 || Player >= 4 || w.Players[Player].IsOut) return CommandResult.Fail("hall.player");
            // Only the row is bounded, to the 16 rows 0..15 of the plate grid; the column is not
            // checked.
            if (Tile.Y < 0 || Tile.Y > 15) return CommandResult.Fail("hall.tile");
            return CommandResult.Success;
        }

        public void Apply(World w) => w.Hall.WalkToTile(Player, Tile);
    }

    /// <summary>Returns the player to the hall.</summary>
    public sealed class ReturnToHallCommand : ICommand<World>
    {
        public readonly int Player;
        public ReturnToHallCommand(int player) { Player = player; }

        /// <summary>
        /// Only the presence of a hall is checked; the player index is passed on as given.
        /// </summary>
        public CommandResult Validate(World w)
            => w.Hall != null ? CommandResult.Success : CommandResult.Fail("hall.none");

        public void Apply(World w) => w.Hall.ReturnToHall(Player);
    }

    /// <summary>Connects a player's phone to another player's, or hangs up.</summary>
    public sealed class PhoneCallCommand : ICommand<World>
    {
        public readonly int Player;
        /// <summary>The called player index, -1 to hang up.</summary>
        public readonly int Partner;
        public PhoneCallCommand(int player, int partner) { Player = player; Partner = partner; }

        public CommandResult Validate(World w)
        {
            if (w.Hall == null) return CommandResult.Fail("hall.none");
            if (Player < 0 || Player >= 4) return CommandResult.Fail("hall.player");
            // Any negative Partner passes and means hang-up in Apply.
            if (Partner >= 4 || Partner == Player) return CommandResult.Fail("hall.player");
            return CommandResult.Success;
        }

        public void Apply(World w)
        {
            var players = w.Hall.Players;
            // Links are stored as index plus one: player 2 linked to player 0 holds 1, so p1 is
            // the old partner's index, or -1 for none.
            int p1 = players[Player].PhonePartner - 1;
            // The old partner is unlinked only when its link still points back to this player.
            if (p1 >= 0 && players[p1].PhonePartner == Player + 1) players[p1].PhonePartner = 0;
            players[Player].PhonePartner = 0;
            if (Partner < 0) return;
            players[Player].PhonePartner = Partner + 1;
            // Both sides are linked: player 1 calling player 3 stores 4 at player 1 and 2 at
            // player 3.
            players[Partner].PhonePartner = Player + 1;
        }
    }
}
