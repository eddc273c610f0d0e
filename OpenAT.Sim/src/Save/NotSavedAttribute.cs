namespace OpenAT.Sim.Save;

/// <summary>
/// Leaves a field, or every field of a type, out of saves (rebuild it in ISaveHooks.OnAfterLoad
/// where it is needed).
/// </summary>
[AttributeUsage(AttributeTargets.Field | AttributeTargets.Class | AttributeTargets.Struct | AttributeTargets.Interface, Inherited = false)]
public sealed class NotSavedAttribute : Attribute
{
}
