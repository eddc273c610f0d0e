namespace OpenAT.Sim.Core;

/// <summary>Outcome of a rule check. <c>Ok=false</c> means the action is blocked.</summary>
public readonly struct CommandResult
{
    /// <summary>
    /// Shared instance with a null reason; a struct copy carries no identity, so sharing it is
    /// harmless.
    /// </summary>
    public static readonly CommandResult Success = new(true, null);

    public readonly bool Ok;
    public readonly string Reason;

    private CommandResult(bool ok, string reason)
    {
        Ok = ok;
        Reason = reason;
    }

    /// <summary>
    /// Only way to build a failing result, so a failure always carries the given reason.
    /// </summary>
    public static CommandResult Fail(string reason) => new(false, reason);

    public override string ToString() => Ok ? "ok" : "fail: " + Reason;
}
