namespace OpenAT.View.UI.Dialog;

/// <summary>
/// One dialog script's callbacks.
/// </summary>
public interface IDialogScript
{
    /// <summary>
    /// Both callbacks receive the session they act on, so one script instance can serve any
    /// session.
    /// </summary>
    void Open(DialogSession d);
    /// <summary>
    /// id identifies which choice was clicked.
    /// </summary>
    void Click(DialogSession d, int id);
}
