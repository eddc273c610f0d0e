namespace OpenAT.View.UI;

/// <summary>
/// Enum values follow declaration order, so adding a member in the middle shifts the numbers of
/// every member after it.
/// </summary>
public enum PadAction
{
    /// <summary>Confirm / act.</summary>
    Click,
    /// <summary>Dismiss / go back.</summary>
    Back,
    Options,
    FastTravel,
    /// <summary>End the day.</summary>
    EndDay,
    Tooltip,
    WalkPlanner,
    /// <summary>Go to the office.</summary>
    WalkOffice,

    PrevTarget,
    NextTarget,
    ScrollUp,
    ScrollDown,
    Home,
}
