namespace OpenAT.Sim.Save;

/// <summary>Autosave because something happened. The sim (not the GUI) decides when.</summary>
public sealed class AutosaveRequested : Core.ISimEvent
{
    public readonly AutosaveReason Reason;
    /// <summary>
    /// Fixed slot, so each autosave overwrites the previous one.
    /// </summary>
    public readonly int Slot = 11;
    public AutosaveRequested(AutosaveReason reason) => Reason = reason;
}

/// <summary>
/// Requests an autosave at 5pm while a day is being played and autosaving is enabled.
/// </summary>
public sealed class AutosaveSystem : Core.SimSystem
{
    public const string SystemName = "save.autosave";

    public override string Name => SystemName;
    /// <summary>
    /// A high order runs this after other systems have finished the minute, so the save sees the
    /// minute's results.
    /// </summary>
    public override int Order => 9900;

    public override void OnMinute(World w)
    {
        var clk = w.Clock;
        // OnMinute runs every minute; only 17:00 exactly passes, so at most one request per played
        // day.
        if (clk.Hour != 17 || clk.Minute != 0) return;
        if (!w.Options.Autosave || w.CallItADay || w.GameEnded || clk.Frozen || clk.State != Core.DayState.Playing) return;
        w.Events.Publish(new AutosaveRequested(AutosaveReason.FiveOClock));
    }
}
