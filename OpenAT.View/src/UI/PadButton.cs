namespace OpenAT.View.UI;

/// <summary>A bindable control: the wire names kept across layouts, so
/// a stick or the dpad never fits a trigger's slot.</summary>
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
