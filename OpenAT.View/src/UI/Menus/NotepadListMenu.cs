using System;
using System.Collections.Generic;
using UnityEngine;
using OpenAT.View.Boot;
using OpenAT.View.Render;

namespace OpenAT.View.UI.Menus;

/// <summary>
/// A notepad list page (list.gli BLOCK, 388x213): optional titles left and right, 13 rows per
/// page with the name left and the value right-aligned (red rows in the red font), LEFT/RIGHT
/// paging. Clicking a row closes the page and reports the row to Picked; DrawTip draws extra
/// content for the hovered row.
/// </summary>
public class NotepadListMenu : PopupMenu
{
    public sealed class Row
    {
        public string? Name;
        public string? Value;
        public bool Red;
        public object? Tag;
    }

    private readonly int _type;
    private readonly string _lib;
    private int _page;
    public readonly List<Row> Rows = new();
    public string? Title0;
    public string? Title1;
    /// <summary>Called with the index and row of the clicked line after the page closed.</summary>
    public Action<int, Row>? Picked;
    /// <summary>Draws extra content for the hovered row (screen, page x, page y, row index).</summary>
    public Action<Screen2D, int, int, int>? DrawTip;

    /// <summary>
    /// _page is the index of the first row on the page, not a page number; it steps by PerPage.
    /// </summary>
    public NotepadListMenu(int type, string lib = "gli/list.gli") { _type = type; _lib = lib; }

    public override int Type => _type;
    public override Vector2Int Size => new(388, 213);
    public override Texture? Background => Assets.Texture(_lib, "BLOCK");

    private int _hover = -1;
    private const int PerPage = 13;

    public override void Update(InputState input, Vector2Int l)
    {
        _hover = -1;
        // Every visible row is a click target.
        for (int i = 0; i < PerPage && _page + i < Rows.Count; i++)
            PadTarget(216, 25 + 13 * i, 387, 37 + 13 * i);
        bool back = _page > 0 && Hot(l, 196, 192, 212, 208, 0, CursorLook.Left);        // list_left
        bool next = _page + PerPage < Rows.Count && Hot(l, 374, 199, 390, 215, 0, CursorLook.Right); // list_right
        // Arrows take priority over rows; rows are tested only when neither arrow is hovered.
        if (!back && !next && l.x is >= 216 and <= 387 && l.y is >= 25 and <= 212)
        {
            // Each row is 13 pixels high: y 25..37 is row 0, 38..50 is row 1.
            int i = (l.y - 25) / 13;
            if (i < PerPage && _page + i < Rows.Count)
            {
                _hover = _page + i;
                App!.Ui.Cursor = CursorLook.Hot;
            }
        }
        if (!input.LeftDown)
            return;
        if (back)
        {
            _page -= PerPage;
            Paper();
        }
        else if (next)
        {
            _page += PerPage;
            Paper();
        }
        else if (_hover >= 0)
        {
            int i = _hover;
            // The page closes before Picked runs, and the index is kept first so the callback may
            // change Rows.
            Close();
            Picked?.Invoke(i, Rows[i]);
        }
    }

    public override void Draw(Screen2D s, int x, int y, Vector2Int l)
    {
        s.Draw(Background!, x, y);
        BitmapFont serif = Kit.SmallBlack;
        if (Title0 != null)
            serif.Draw(s, x + 216, y + 12, Title0, TextAlign.Left);
        if (Title1 != null)
            serif.Draw(s, x + 386, y + 12, Title1, TextAlign.Right);
        // The hovered row gets a tinted band behind it.
        for (int i = 0; i < PerPage && _page + i < Rows.Count; i++)
        {
            var row = Rows[_page + i];
            int ry = y + 25 + 13 * i;
            if (_page + i == _hover)
                s.FillRect(new RectInt(x + 216, y + 23 + 13 * i, 171, 14), row.Red ? new Color32(255, 80, 80, 70) : new Color32(32, 255, 100, 70));
            BitmapFont font = row.Red ? Kit.SmallRed : serif;
            int vw = row.Value != null ? font.Measure(row.Value) : 0;
            // Room for the name: 170 minus the value width minus a 4-pixel gap.
            int budget = 170 - vw - 4;     // the room left of the value
            string nm = row.Name ?? "";
            if (font.Measure(nm) > budget)
            {
                while (nm.Length > 1 && font.Measure(nm + "...") > budget) nm = nm[..^1];
                nm += "...";
            }
            font.Draw(s, x + 216, ry, nm, TextAlign.Left);
            if (row.Value != null)
                serif.Draw(s, x + 386, ry, row.Value, TextAlign.Right);
        }
        if (_page > 0)
            s.Draw(Assets.Texture(_lib, "LEFT")!, x + 196, y + 191);
        if (_page + 13 < Rows.Count)
            s.Draw(Assets.Texture(_lib, "RIGHT")!, x + 374, y + 199);
        if (_hover >= 0)
            DrawTip?.Invoke(s, x, y, _hover);
    }
}
