namespace OpenAT.Sim.Modding;

/// <summary>
/// Optional managed modding entry point for a mod that wants an
/// <see cref="OnLoad"/> callback.
/// </summary>
public interface IOpenATMod
{
    /// <summary>
    /// Receives the mod's context once the mod is loaded.
    /// </summary>
    void OnLoad(ModContext ctx);
}
