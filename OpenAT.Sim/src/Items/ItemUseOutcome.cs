namespace OpenAT.Sim.Items;

/// <summary>
/// What using a gift item actually did. The screen layer keys its messages
/// off this outcome.
/// </summary>
public enum ItemUseOutcome
{
    /// <summary>
    /// Nothing is the default value of this enum, so an unset outcome reads as Nothing.
    /// </summary>
    Nothing,
    /// <summary>
    /// Gift sits before Applied; the screen layer keys messages off these names, so renaming
    /// changes the messages.
    /// </summary>
    Gift,
    /// <summary>The item took effect.</summary>
    Applied,
    /// <summary>A precondition refused before any change was made.</summary>
    Refused,
    /// <summary>Opened another screen instead.</summary>
    OpenScreen,
    Dialog = Gift,
    Processing = Applied,
    Menu = Refused,
    Screen = OpenScreen,
}

/// <summary>
/// The three prank prompt families.
/// </summary>
public enum PrankFamily
{
    /// <summary>
    /// Numbering starts at 1, so a default of 0 matches no family.
    /// </summary>
    Plane = 1,
    Person = 2,
    Special = 3,
    PlaneHit = Plane,
    Reports = Person,
    Promotion = Special,
}
