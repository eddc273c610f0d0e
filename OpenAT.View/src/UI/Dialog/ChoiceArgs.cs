namespace OpenAT.View.UI.Dialog;

/// <summary>
/// How much of a choice board's text is read from the current line or the
/// lines after it.
/// </summary>
public enum ChoiceArgs
{
    /// <summary>Every option's text comes off the current line.</summary>
    Same,
    /// <summary>One line per option.</summary>
    OnePerOption,
    /// <summary>Two lines per option.</summary>
    TwoPerOption,
}
