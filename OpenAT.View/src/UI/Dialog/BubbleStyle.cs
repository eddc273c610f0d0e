namespace OpenAT.View.UI.Dialog;

/// <summary>
/// The speak-bubble's anchor style.
/// </summary>
public enum BubbleStyle
{
    /// <summary>
    /// The four anchors are declared in the order below, left, above, right; inserting one here
    /// renumbers the rest.
    /// </summary>
    Below,
    Left,
    Above,
    Right,
}
