/*
 * Removes one letter from a mailbox by its position. Validate checks that the player is in 0–3 and
 * that Index is within the mailbox's current count; Apply then deletes at that position.
 * Mailbox.Add inserts at the front, so index 0 is the newest letter.
 */
namespace OpenAT.Sim.Mail;

using OpenAT.Sim.Core;

/// <summary>Removes one letter from a player's mailbox.</summary>
public sealed class DeleteLetterCommand : ICommand<World>
{
    public readonly int PlayerIndex;

    public readonly int Index;

    public DeleteLetterCommand(int player, int index)
    {
        PlayerIndex = player;
        Index = index;
    }

    public CommandResult Validate(World w)
    {
        if (PlayerIndex < 0 || PlayerIndex >= 4)
        {
            return CommandResult.Fail("bad-player");
        }

        Mailbox mail = w.Players[PlayerIndex].Mail;
        if (Index < 0 || Index >= mail.Count)
        {
            return CommandResult.Fail("no-letter");
        }

        return CommandResult.Success;
    }

    /// <summary>
    /// Removal shifts every older letter up one place, so stored indexes go stale after this runs.
    /// </summary>
    public void Apply(World w) =>
        w.Players[PlayerIndex].Mail.Letters.RemoveAt(Index);
}
