namespace OpenAT.View.UI;

public enum PadButton
{
    /// <summary>Bound to nothing.</summary>
    None,
    /// <summary>
    /// None stays first so it keeps value 0, the default for an unset button.
    /// </summary>
    South,
    East,
    West,
    North,
    L1,
    R1,
    L2,
    R2,
    Start,
    Select,
    L3,
    R3,
    Touchpad,
}
