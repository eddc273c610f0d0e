using OpenAT.View.Boot;
using OpenAT.View.UI.Menus;

namespace OpenAT.View.UI
{
    /// <summary>A screen that shows the <see cref="StatusBar"/>: the hall, a room or the lobby.</summary>
    public interface IStatusBarHost
    {
        GameApp App { get; }
        MenuHost Menus { get; }
        bool IsDialogOpen { get; }
        /// <summary>Uses the item in the given status-bar slot.</summary>
        void UseItem(int slot, int item);
    }
}
