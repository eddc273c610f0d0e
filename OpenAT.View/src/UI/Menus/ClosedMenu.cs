/*
 * Shows a notice window whose Misc text 3200+Kind is split on 'µ' into lines spaced 21 pixels
 * apart, with one centred close button. A left click on the button area, Enter or Escape closes
 * it.
 */
using System;
using UnityEngine;
using OpenAT.View.Boot;
using OpenAT.View.Render;

namespace OpenAT.View.UI.Menus;

/// <summary>The "airport closed" window on request.gli REQUEST (290x200): the lines of
/// Misc/3200+kind, 21 pixels apart, and Misc/3002 in the middle as the close button.</summary>
public sealed class ClosedMenu : PopupMenu
{
    public int Kind;

    public ClosedMenu(int kind) => Kind = kind;
    public override int Type => MenuIds.Closed;
    public override Vector2Int Size => new(290, 200);
    public override Texture? Background => Assets.Texture("gli/request.gli", "REQUEST");

    public override void Update(InputState input, Vector2Int l)
    {
        // The hit area, x 100–190 and y 160–200, surrounds the label centred at x+145.
        if (Hot(l, 100, 160, 190, 200) && input.LeftDown)
            Close();
    }

    public override bool OnKey(InputState input)
    {
        if (input.Enter || input.Escape) { Close(); return true; }
        return false;
    }

    public override void Draw(Screen2D s, int x, int y, Vector2Int l)
    {
        s.Draw(Background!, x, y);
        BitmapFont body = Kit.BigGrey;
        var lines = Std("Misc", 3200 + Kind).Split('µ');
        for (int i = 0; i < lines.Length; i++)
        {
            // "label: value" rows: the label left, the value right-aligned
            int y0 = y + 20 + 21 * i;
            string line = lines[i];
            int colon = line.IndexOf(':');
            // The colon must be neither first nor last, so both parts exist. "Price: 500" draws
            // "Price:" at the left and "500" right-aligned at x+270.
            if (colon > 0 && colon < line.Length - 1)
            {
                body.Draw(s, x + 20, y0, line.Substring(0, colon + 1), TextAlign.Left);
                body.Draw(s, x + 270, y0, line.Substring(colon + 1).Trim(), TextAlign.Right);
            }
            else
                body.Draw(s, x + 20, y0, line, TextAlign.Left);
        }
        body.Draw(s, x + 145, y + 165, Std("Misc", 3002), TextAlign.Center);
    }
}
