namespace OpenAT.View.UI;

/// <summary>The software cursor's look, set by the screens each frame (see
/// <see cref="GameUi.Cursor"/>). Normal is the plain arrow and the default.</summary>
public enum CursorLook
{
    Normal,
    /// <summary>Over something that reacts to a click.</summary>
    Hot,
    /// <summary>Scroll arrows.</summary>
    Left,
    Right,
    /// <summary>The animated exit sign.</summary>
    Exit,
    Wait,
    /// <summary>The animated walking signs at the ends of the hall.</summary>
    WalkLeft,
    WalkRight,
    /// <summary>Drawn as the plain arrow.</summary>
    Blink,
    /// <summary>No cursor at all.</summary>
    None,
    MoveH,
    MoveV,
}
