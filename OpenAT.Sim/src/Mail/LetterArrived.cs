namespace OpenAT.Sim.Mail;

using OpenAT.Sim.Core;

/// <summary>A letter was added to the player's mailbox.</summary>
public sealed class LetterArrived : ISimEvent
{
    public readonly Player Player;

    /// <summary>
    /// Raised after the letter is in the mailbox, so handlers already see it.
    /// </summary>
    public LetterArrived(Player p) => Player = p;
}
