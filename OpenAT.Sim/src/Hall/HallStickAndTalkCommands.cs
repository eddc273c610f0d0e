/*
 * Commands that move a player's hall figure: walking it with a gamepad stick, walking it up to
 * another player to start a talk, and ending a talk. Each Validate checks the world state and
 * returns a failure code without changing anything; Apply assumes Validate passed and either hands
 * the work to HallState or edits HallPlayer fields. Talk pairs are linked by storing the partner's
 * index plus one in TalkPartner, so 0 means no partner. EndTalkCommand undoes the links that
 * WalkToPlayerCommand sets.
 */
using System;
using System.Linq;
using OpenAT.Sim.Core;

namespace OpenAT.Sim.Hall
{
    /// <summary>Walk intent relayed to the player's stick. Tilt 0 releases it.</summary>
    public sealed class StickWalkCommand : ICommand<World>
    {
        public const int MinPace = 25, MaxPace = 300, WalkTilt = 600;
        public readonly int Player, X, Y, Tilt;

        /// <summary>
        /// The direction is reduced to the signs -1, 0 or 1 and the tilt is clamped to 0..1000, so
        /// callers may pass raw stick values.
        /// </summary>
        public StickWalkCommand(int player, int x, int y, int tilt)
        {
            Player = player;
            X = Math.Sign(x);
            Y = Math.Sign(y);
            Tilt = Math.Max(0, Math.Min(1000, tilt));
        }

        /// <summary>
        /// Up to WalkTilt the pace rises from 25 to 100, and above it from 100 to 300; both
        /// branches give 100 at a tilt of 600. Examples: tilt 300 gives 25 + 75*300/600 = 62, tilt
        /// 800 gives 100 + 200*200/400 = 200, and tilt 1000 gives 300.
        /// </summary>
        public static int PaceFor(int tilt)
        {
            if (tilt <= 0) return 0;
            return tilt <= WalkTilt
                ? MinPace + (MaxPace / 4) * tilt / WalkTilt
                : 100 + (MaxPace - 100) * (Math.Min(tilt, 1000) - WalkTilt) / (1000 - WalkTilt);
        }

        public CommandResult Validate(World w)
        {
            if (!w.Options.GamepadSupport) return CommandResult.Fail("hall.stick-off");
            if (w.Hall == null) return CommandResult.Fail("hall.none");
            // The range check runs first, so an index outside 0..3 fails here before Players is
            // indexed.
            if (Player < 0 || Player >= 4 || w.Players[Player].IsOut) return CommandResult.Fail("hall.player");
            var hp = w.Hall.Players[Player];
            // A release skips the time and state checks below, so a running stick can be stopped
            // whenever it is running. A release fails only when the stick is already idle.
            if (Tilt == 0 || (X == 0 && Y == 0))
                return hp.StickPace == 0 ? CommandResult.Fail("hall.stick-idle") : CommandResult.Success;
            // The clock counts milliseconds of the game day; DayStart is the earliest moment the
            // stick may move a figure.
            if (w.Clock.Time < GameClock.DayStart) return CommandResult.Fail("hall.before-nine");
            if (w.Clock.Frozen) return CommandResult.Fail("hall.no-time");
            if (Tutorial.TutorialEngine.HallClicksBlocked(w)) return CommandResult.Fail("hall.tutorial");
            if (!hp.InHall) return CommandResult.Fail("hall.in-room");
            if (hp.IsStuck > 0 || hp.RunningToToilet) return CommandResult.Fail("hall.busy");
            var p = w.Hall.PlayerPerson(Player);
            if (p == null) return CommandResult.Fail("hall.no-figure");
            // A nonzero StatePar counts as an automatic walk and blocks stick control.
            if (p.StatePar != 0) return CommandResult.Fail("hall.auto-walking");
            return CommandResult.Success;
        }

        public void Apply(World w) => w.Hall.StickWalk(Player, X, Y, Tilt, w);
    }

    /// <summary>Walks player <c>Player</c> up to player <c>Other</c> to
    /// start a talk.</summary>
    public sealed class WalkToPlayerCommand : ICommand<World>
    {
        public readonly int Player, Other;
        public WalkToPlayerCommand(int player, int other) { Player = player; Other = other; }

        public CommandResult Validate(World w)
        {
            var state = w.Hall;
            if (state == null) return CommandResult.Fail("hall.none");
            if (Player < 0 || Player >= 4 || Other < 0 || Other >= 4 || Player == Other)
                return CommandResult.Fail("hall.player");
            if (w.Players[Other].IsOut || w.Players[Player].IsOut) return CommandResult.Fail("hall.player");
            if (w.Clock.Frozen) return CommandResult.Fail("hall.no-time");
            var p = state.Players[Player];
            var o = state.Players[Other];
            var pPerson = state.PlayerPerson(Player);
            var oPerson = state.PlayerPerson(Other);
            if (pPerson == null || oPerson == null) return CommandResult.Fail("hall.no-figure");
            if (!p.InHall || !o.InHall) return CommandResult.Fail("hall.in-room");
            if (p.IsWalkingToPlayer != -1 || pPerson.StatePar != 0 || oPerson.StatePar != 0)
                return CommandResult.Fail("hall.busy");
            if (o.IsStuck > 0 || o.TalkPartner != 0 || w.Players[Other].CalledItADay)
                return CommandResult.Fail("hall.other-busy");
            // The distance must be under 640 position units on each axis.
            if (Math.Abs(oPerson.Position.X - pPerson.Position.X) >= 64 * 10
                || Math.Abs(oPerson.Position.Y - pPerson.Position.Y) >= 64 * 10)
                return CommandResult.Fail("hall.too-far");
            return CommandResult.Success;
        }

        public void Apply(World w)
        {
            var state = w.Hall;
            var person = state.PlayerPerson(Player);
            var other = state.PlayerPerson(Other);
            var otherTile = HallState.TileOfPosition(other.Position);
            Pt? standTile = null;
            int phase = 0;
            // The plate bits of the partner's tile pick where to stand: 128 the tile above, 32 the
            // tile below, and 16 or 64 a tile to the left or right, depending on which side the
            // walker comes from. Later matches overwrite earlier ones, so a side spot wins over
            // one above or below, and 32 wins over 128.
            int plate = state.PlateAt(otherTile.X, otherTile.Y);
            if ((plate & 128) != 0) { standTile = new Pt(otherTile.X, otherTile.Y - 1); phase = 0; }
            if ((plate & 32) != 0) { standTile = new Pt(otherTile.X, otherTile.Y + 1); phase = 2; }
            if (other.Position.X > person.Position.X)
            {
                if ((plate & 16) != 0)
                {
                    // If the neighbouring tile also carries bit 16, the walker stands two tiles
                    // away, otherwise one; the right-hand case below works the same way with bit
                    // 64.
                    standTile = (state.PlateAt(otherTile.X - 1, otherTile.Y) & 16) != 0
                        ? new Pt(otherTile.X - 2, otherTile.Y) : new Pt(otherTile.X - 1, otherTile.Y);
                    phase = 3;
                }
            }
            else if ((plate & 64) != 0)
            {
                standTile = (state.PlateAt(otherTile.X + 1, otherTile.Y) & 64) != 0
                    ? new Pt(otherTile.X + 2, otherTile.Y) : new Pt(otherTile.X + 1, otherTile.Y);
                phase = 1;
            }
            // This is set before the null check, so the partner's look direction changes even when
            // no place to stand is found.
            other.LookDir = 8;
            // With no usable plate bit, the command ends without a walk or a talk link.
            if (standTile == null) return;
            state.WalkToTile(Player, standTile.Value);
            state.Players[Player].IsWalkingToPlayer = Other;
            if (w.Players[Other].IsComputer)
            {
                // A computer player faces the walker and waits.
                other.Phase = phase;
                other.Dir = 8;
                state.Players[Other].IsWalkingToPlayer = Player;
                state.Players[Other].TalkPartner = Player + 1;
                state.Players[Other].WalkActive = false;
            }
            state.Players[Player].TalkPartner = Other + 1;
        }
    }

    /// <summary>Ends the player's talk, releasing the partner too when it
    /// still talks to this player.</summary>
    public sealed class EndTalkCommand : ICommand<World>
    {
        public readonly int Player;
        public EndTalkCommand(int player) { Player = player; }

        public CommandResult Validate(World w)
            => w.Hall != null ? CommandResult.Success : CommandResult.Fail("hall.none");

        public void Apply(World w)
        {
            var state = w.Hall;
            // A TalkPartner of 0 gives -1 here, so the range check skips the partner.
            int partner = state.Players[Player].TalkPartner - 1;
            state.Players[Player].TalkPartner = 0;
            state.Players[Player].IsWalkingToPlayer = -1;
            // The partner is released only while it still points back at this player, so a partner
            // already linked to someone else keeps its link.
            if (partner >= 0 && partner < state.Players.Length && state.Players[partner].TalkPartner == Player + 1)
            {
                state.Players[partner].TalkPartner = 0;
                state.Players[partner].IsWalkingToPlayer = -1;
            }
        }
    }
}
