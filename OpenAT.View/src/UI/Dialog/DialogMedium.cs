namespace OpenAT.View.UI.Dialog;

/// <summary>
/// Which talking-head clip to draw.
/// </summary>
public enum DialogMedium
{
    /// <summary>The image in the speak bubble.</summary>
    Air,
    /// <summary>The head on the phone screen.</summary>
    Phone,
    Person = Air,
    Telephone = Phone,
}
