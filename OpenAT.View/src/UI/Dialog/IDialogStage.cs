using OpenAT.View.Rooms.Framework;

namespace OpenAT.View.UI.Dialog;

/// <summary>
/// The scene the dialog plays into.
/// </summary>
public interface IDialogStage
{
    /// <summary>
    /// The talker argument below uses the same talker number that OnDialogStopped receives.
    /// </summary>
    int CanvasX { get; }
    OpenAT.View.Boot.GameApp App { get; }
    OpenAT.View.UI.Menus.MenuHost Menus { get; }
    /// <summary>
    /// The talker's head clip for the given medium.
    /// </summary>
    SmackerPerson PartnerAnimation(int talker, DialogMedium medium);
    bool IsOwnOffice { get; }
    void OnDialogStopped(int talker);
}
