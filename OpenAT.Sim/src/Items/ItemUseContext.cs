namespace OpenAT.Sim.Items;

/// <summary>
/// View of the rest of the game that gift-item effects run against.
/// <code>
///   Room              index of the human player's map piece.
///   HasPartner        whether the human player has a partner.
///   DialogOrMenuOpen  whether a dialog or menu is open.
///   UpperFloor        whether the player is on the upper floor;
///                     <c>null</c> = unknown.
///   NearSecurityDoor  whether the player is near the security door;
///                     <c>null</c> = unknown.
/// </code>
/// </summary>
public struct ItemUseContext
{
    public int Room;
    public bool HasPartner;
    public bool DialogOrMenuOpen;
    /// <summary>
    /// Nullable so callers can pass "unknown" rather than guessing false.
    /// </summary>
    public bool? UpperFloor;
    /// <summary>
    /// Null means unknown, as with UpperFloor; code reading it must handle all three states.
    /// </summary>
    public bool? NearSecurityDoor;
}
