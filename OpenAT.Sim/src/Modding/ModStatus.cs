namespace OpenAT.Sim.Modding;

/// <summary>
/// Result of trying to load one mod.
/// </summary>
public enum ModStatus
{
    /// <summary>
    /// Loaded is the default value, 0.
    /// </summary>
    Loaded,
    /// <summary>Present but turned off.</summary>
    Disabled,
    /// <summary>The mod could not be loaded.</summary>
    Failed,
    /// <summary>Another enabled mod already claimed this id.</summary>
    Duplicate,
}
