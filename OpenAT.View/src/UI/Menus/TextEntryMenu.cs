using System;
using UnityEngine;
using OpenAT.View.Boot;
using OpenAT.View.Render;
using OpenAT.View.UI.Dialog;

namespace OpenAT.View.UI.Menus;

/// <summary>The in-window text prompt (rename.gli MENU, broad.gli MENU for type 37; 290x200):
/// the prompt Misc/id formatted with the arguments, an input line of letters, digits, umlauts
/// and a few marks up to maxLen characters with a blinking "_", and OK left / abort right
/// (or only OK in the middle with plainOk). An empty line can't be confirmed unless plainOk.</summary>
public sealed class TextEntryMenu : PopupMenu
{
    private readonly int _type;
    private readonly int _prompt;
    private readonly int _maxLen;
    private readonly object[] _args;
    public string Text;
    private readonly bool _plainOk;
    private readonly Action<string> _ok;

    public TextEntryMenu(int type, int promptId, string initial, Action<string> ok, object[]? args = null, int maxLen = 20, bool plainOk = false)
    {
        _type = type;
        _prompt = promptId;
        Text = initial ?? "";
        _ok = ok;
        _args = args ?? Array.Empty<object>();
        _maxLen = maxLen;
        _plainOk = plainOk;
    }

    public override int Type => _type;
    public override Vector2Int Size => new(290, 200);
    public override Texture? Background => Assets.Texture(_type == 37 ? "gli/broad.gli" : "gli/rename.gli", "MENU");

    private static bool Allowed(char c) => char.IsLetterOrDigit(c) || " :,;!?'-+().".IndexOf(c) >= 0
                                           || "ÄÖÜäöüß".IndexOf(c) >= 0;

    private void Commit()
    {
        // An empty entry is refused unless plainOk is set; the prompt then stays open.
        if (Text.Length == 0 && !_plainOk)
            return;     // an empty line stays open unless the prompt has a plain OK
        Close();
        _ok?.Invoke(Text);
    }

    public override bool OnKey(InputState input)
    {
        bool typed = false;
        foreach (char c in input.Typed)
        {
            // Characters that are not allowed, or that would go past maxLen, are dropped without a
            // message.
            if (Allowed(c) && Text.Length < _maxLen)
            {
                Text += c;
                typed = true;
            }
        }
        // Backspace removes one character per frame.
        if (input.Backspace && Text.Length > 0)
        {
            Text = Text[..^1];
            typed = true;
        }
        if (input.Enter)
        {
            Commit();
            return true;
        }
        if (input.Escape)
        {
            Close();
            return true;
        }
        // Returns true only when the text changed or the prompt closed, so other key handling
        // still runs otherwise.
        return typed;
    }

    public override void Update(InputState input, Vector2Int l)
    {
        if (_plainOk)
        {
            if (Hot(l, 100, 160, 190, 200) && input.LeftDown) Commit();
            return;
        }
        // OK is ignored when the line is empty; the button is drawn dimmed with alpha 110 at the
        // same time.
        bool ok = Text.Length > 0 && Hot(l, 0, 160, 100, 200);   // OK is dead on an empty line
        bool abort = Hot(l, 190, 160, 290, 200);
        if (!input.LeftDown)
            return;
        if (ok) Commit();
        else if (abort) Close();
    }

    public override void Draw(Screen2D s, int x, int y, Vector2Int l)
    {
        s.Draw(Background!, x, y);
        BitmapFont serif = Kit.BigGrey;
        serif.DrawBlock(s, new RectInt(x + 10, y + 10, 270, 120), DialogText.Format(Std("Misc", _prompt), _args), Color.white, TextAlign.Left);
        // The cursor blinks twice a second: visible for 0.5 s, then hidden for 0.5 s.
        bool cursor = (int)(Time.unscaledTime * 2) % 2 == 0;
        Kit.SmallBlack.Draw(s, x + 26, y + 141, Text + (cursor ? "_" : ""), TextAlign.Left);
        if (_plainOk)
            serif.Draw(s, x + 145, y + 165, Std("Misc", 3002), TextAlign.Center);
        else
        {
            serif.Draw(s, x + 16, y + 165, Std("Misc", 3002), Text.Length > 0 ? new Color32(255, 255, 255, 255) : new Color32(255, 255, 255, 110), TextAlign.Left);
            serif.Draw(s, x + 274, y + 165, Std("Misc", 3003), TextAlign.Right);
        }
    }
}
