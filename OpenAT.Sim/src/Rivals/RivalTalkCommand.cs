using OpenAT.Sim.Core;

namespace OpenAT.Sim.Rivals
{
    /// <summary>
    /// Talking to rival Partner: an optional sympathy delta (clamped ±1000)
    /// and an optional change of cooperation. Cooperation is symmetric — a
    /// pact is both sides' Cooperates flag.
    /// </summary>
    public sealed class RivalTalkCommand : ICommand<World>
    {
        public const int SympathyLimit = 1000;

        public readonly int Partner;
        public readonly int Human;
        public readonly int SympathyDelta;
        public readonly bool? Cooperation;

        public RivalTalkCommand(int partner, int human, int sympathyDelta, bool? cooperation = null)
        {
            Partner = partner;
            Human = human;
            SympathyDelta = sympathyDelta;
            Cooperation = cooperation;
        }

        public CommandResult Validate(World w)
        {
            // Player slots are 0..3, and a player cannot talk to themselves.
            if (Partner < 0 || Partner > 3 || Human < 0 || Human > 3 || Partner == Human)
                return CommandResult.Fail("bad-player");
            if (w.Players[Partner].IsOut || w.Players[Human].IsOut)
                return CommandResult.Fail("player-out");
            return CommandResult.Success;
        }

        public void Apply(World w)
        {
            Player rival = w.Players[Partner];
            if (SympathyDelta != 0)
            {
                // The sum is taken in long so that a large delta cannot overflow before clamping
                // to ±1000.
                long s = (long)rival.Sympathy[Human] + SympathyDelta;
                rival.Sympathy[Human] = (int)(s > SympathyLimit ? SympathyLimit
                                            : s < -SympathyLimit ? -SympathyLimit : s);
            }
            if (Cooperation is { } coop)
            {
                // Both sides' flags are always set together so the pact stays symmetric.
                rival.Cooperates[Human] = coop;
                w.Players[Human].Cooperates[Partner] = coop;
            }
        }
    }

    /// <summary>
    /// Marks a rival as bored of the player; the flag is cleared at the next new day.
    /// </summary>
    public sealed class RivalBoredCommand : ICommand<World>
    {
        public readonly int Partner;

        public RivalBoredCommand(int partner) => Partner = partner;

        public CommandResult Validate(World w)
            => Partner is >= 0 and <= 3 ? CommandResult.Success : CommandResult.Fail("bad-player");

        public void Apply(World w) => w.Players[Partner].BoredOfPlayer = true;
    }
}
