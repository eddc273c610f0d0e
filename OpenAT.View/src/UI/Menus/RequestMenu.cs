/*
 * A yes/no question window: the text is Misc/3010+Sub formatted with Args. Plain chooses between a
 * single middle button that answers yes and the left-yes/right-no pair. Mouse, typed J/Y/N, Enter,
 * Escape and right click all go through Answer, which closes the window and then runs Yes or No.
 * Create fills the fields in one call.
 */
using System;
using UnityEngine;
using OpenAT.View.Boot;
using OpenAT.View.Render;
using OpenAT.View.UI.Dialog;

namespace OpenAT.View.UI.Menus;

/// <summary>The yes/no question window on request.gli REQUEST (290x200): the question text
/// Misc/3010+sub formatted with Args, the answers Misc/3000 (left, yes) and Misc/3001 (right, no).
/// Plain subs only show Misc/3002 in the middle, which answers yes.</summary>
public sealed class RequestMenu : PopupMenu
{
    /// <summary>
    /// Sub also picks the text: KillRoute (4) reads Misc/3014.
    /// </summary>
    public int Sub;
    public object[] Args = Array.Empty<object>();
    public Action? Yes;
    public Action? No;

    // Requester subs.
    public const int CallItADay = 1, ThrownOut = 2, KillCity = 3, KillRoute = 4, WrongRoom = 5,
        KillItem = 6, KillAuftrag = 7, KillAuftrag0 = 8, KillPlan = 9, WrongRoom2 = 10, ThrownOut2 = 11,
        RentRoute = 12, NoRentRoute1 = 13, NoRentRoute4 = 16, Forbidden = 17, Destroyed = 18, Items = 19,
        NoGlue = 30, NoStench = 31, KillFAuftrag = 27, KillFAuftrag0 = 28, KillPlane = 38;

    public static RequestMenu Create(int sub, object[]? args = null, Action? yes = null, Action? no = null) =>
        new() { Sub = sub, Args = args ?? Array.Empty<object>(), Yes = yes, No = no };

    /// <summary>
    /// Plain covers 13–26, 30–37 and nothing else. RentRoute (12), KillFAuftrag (27) and KillPlane
    /// (38) get the yes/no pair.
    /// </summary>
    public bool Plain => Sub is >= NoRentRoute1 and <= NoRentRoute4 or Forbidden or Destroyed
        or Items or NoGlue or NoStench or >= 20 and <= 26 or >= 32 and <= 37;
    public override int Type => MenuIds.Request;
    public override Vector2Int Size => new(290, 200);
    public override Texture? Background => Assets.Texture("gli/request.gli", "REQUEST");

    private void Answer(bool yes)
    {
        // The window is closed before the callback runs.
        Close();
        if (yes)
            Yes?.Invoke();
        else
            No?.Invoke();
    }

    public override void Update(InputState input, Vector2Int l)
    {
        if (Plain)
        {
            if (Hot(l, 100, 160, 190, 200) && input.LeftDown) Answer(true);
            return;
        }
        // Yes is x 0–100 and No is x 190–290, so a click in the middle does nothing here.
        bool yes = Hot(l, 0, 160, 100, 200), no = Hot(l, 190, 160, 290, 200);
        if (input.LeftDown && (yes || no))
            Answer(yes);
    }

    public override bool OnKey(InputState input)
    {
        // The first J, Y or N typed this frame decides. Escape, N and right click answer no even
        // on plain windows, so No can run there too.
        foreach (var c in input.Typed)
        {
            char u = char.ToUpperInvariant(c);
            if (u == 'J' || u == 'Y') { Answer(true); return true; }
            if (u == 'N') { Answer(false); return true; }
        }
        if (input.Enter) { Answer(true); return true; }
        if (input.Escape) { Answer(false); return true; }
        return false;
    }

    public override void OnRightClick() => Answer(false);

    public override void Draw(Screen2D s, int x, int y, Vector2Int l)
    {
        s.Draw(Background!, x, y);
        BitmapFont body = Kit.BigGrey;
        body.DrawBlock(s, new RectInt(x + 10, y + 10, 270, 150),
            DialogText.Format(Std("Misc", 3010 + Sub), Args), Color.white, TextAlign.Left);
        if (Plain)
            body.Draw(s, x + 145, y + 165, Std("Misc", 3002), TextAlign.Center);
        else
        {
            body.Draw(s, x + 16, y + 165, Std("Misc", 3000), TextAlign.Left);
            body.Draw(s, x + 274, y + 165, Std("Misc", 3001), TextAlign.Right);
        }
    }
}
