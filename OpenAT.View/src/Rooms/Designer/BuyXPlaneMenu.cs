using System.Collections.Generic;
using OpenAT.Sim.Data;
using OpenAT.View.Boot;
using OpenAT.View.Render;
using OpenAT.View.UI;
using OpenAT.View.UI.Menus;


namespace OpenAT.View.Rooms.Designer
{
    /// <summary>
    /// The list of buildable designs (menu 44). Row i is the plane
    /// <see cref="Designs"/>[i], and the tip card shows the selected design.
    /// </summary>
    public sealed class BuyXPlaneMenu : NotepadListMenu
    {
        /// <summary>Each plane's file name and design, in list order.</summary>
        public readonly List<(string File, PlaneDesign Design)> Designs;

        public BuyXPlaneMenu(GameApp app) : base(MenuIds.BuyXPlane, "gli/list.gli")
        {
            PlaneDesignLibrary lib = DesignFiles.Library(app);
            // Only buildable designs are listed, and row i always matches Designs[i], which the
            // tip lookup relies on.
            Designs = lib.Buildable();
            Title0 = app.Assets.StdText.Get("Schd", 1601);
            // A space is set rather than an empty string, for the second title and for each row's
            // value.
            Title1 = " ";

            foreach (var d in Designs)
                Rows.Add(new Row { Name = d.Design.Name, Value = " ", Tag = d.File });

            DrawTip = (s, x, y, i) => DesignTips.Draw(
                s, App.Assets, Kit, x, y, Designs[i].Design, lib.Catalog);
        }
    }
}
