namespace OpenAT.Sim.Save;

/// <summary>Optional participation by a system in the save root.</summary>
public interface ISaveHooks
{
    /// <summary>
    /// Runs before the save root is written, so state prepared here is part of the save.
    /// </summary>
    void OnBeforeSave(World w);
    /// <summary>
    /// Runs after the whole root is read.
    /// </summary>
    void OnAfterLoad(World w);
}
