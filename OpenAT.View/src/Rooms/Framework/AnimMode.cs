namespace OpenAT.View.Rooms.Framework;

/// <summary>How a <see cref="FrameAnimation"/> runs once it has started.</summary>
public enum AnimMode
{
    /// <summary>Runs again after the cyclic wait.</summary>
    Repeat,
    /// <summary>Runs only when started from outside.</summary>
    Never,
    /// <summary>Shows a random frame every step.</summary>
    Random,
    /// <summary>Runs one time and holds the last frame.</summary>
    Once,
}
