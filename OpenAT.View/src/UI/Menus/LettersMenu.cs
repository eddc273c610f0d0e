/*
 * Pages through the local player's letters, one letter per page, taken from the replaceable Source
 * delegate. Update checks the hover areas and, on a left click, goes back, goes forward, closes,
 * or deletes the shown letter. Draw chooses the FAX or LETTER layout for the current letter and
 * adds the paging arrows and the OK and delete hover pictures. The list is fetched again on every
 * call, so both methods bound _page by its current count.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using OpenAT.Sim;
using OpenAT.Sim.Core;
using OpenAT.View.Boot;
using OpenAT.View.Render;

namespace OpenAT.View.UI.Menus;

/// <summary>The letter box at a fixed place on the desk (letter.gli: LETTER the 300x390 page,
/// FAX the fax page, RETURN/NEXT paging, OK and LOECHEN on hover). A letter shows the player's
/// name and airline, subject, body and sender; a fax shows subject, body and an optional
/// picture. OK closes the box; the delete button removes the current letter.</summary>
public sealed class LettersMenu : PopupMenu
{
    private const string Lib = "gli/letter.gli";
    /// <summary>
    /// Index of the shown letter, not a group of letters.
    /// </summary>
    private int _page;

    public override int Type => MenuIds.Letters;
    public override Vector2Int Size => new(300, 390);
    public override Vector2Int? FixedPos => new(170, 25);
    public override Texture? Background => Assets.Texture(Lib, "LETTER");
    private IList<LetterData> Letters => Source(App!.Session?.Local);

    /// <summary>
    /// By default the list is the "letters" entry of Player.Extensions when it holds an
    /// IList&lt;LetterData&gt;. Otherwise, including with no player, it is an empty array, which
    /// reports IsReadOnly.
    /// </summary>
    public static Func<Player?, IList<LetterData>> Source = p =>
        p?.Extensions.TryGetValue("letters", out var v) == true && v is IList<LetterData> l
            ? l : Array.Empty<LetterData>();

    public override void OnOpen() => App!.Audio.Play("SOUND/pap3.raw");

    public override void Update(InputState input, Vector2Int l)
    {
        var letters = Letters;
        bool back = _page > 0 && Hot(l, 6, 332, 56, 389, 4000, CursorLook.Left);
        bool next = _page < letters.Count - 1 && Hot(l, 244, 335, 298, 389, 4002, CursorLook.Right);
        bool ok = Hot(l, 131, 358, 150, 376, 4004);
        // Delete only responds when a letter is shown.
        bool yes = letters.Count > 0 && Hot(l, 162, 359, 182, 376, 4001);
        if (!input.LeftDown)
            return;
        if (back)
        {
            _page--;
            Paper();
        }
        else if (next)
        {
            _page++;
            Paper();
        }
        else if (ok)
            Close();
        else if (yes && !letters.IsReadOnly)
        {
            App!.Audio.Play("SOUND/pap2.raw");
            // Clamps before RemoveAt in case the list shrank since the page was chosen. With _page
            // 3 and 2 letters, index 1 is removed.
            _page = Mathf.Min(_page, letters.Count - 1);
            letters.RemoveAt(_page);
            if (letters.Count == 0)
                Close();
            else
                _page = Mathf.Min(_page, letters.Count - 1);
        }
    }

    /// <summary>Right-click plays the paper sound and closes the box.</summary>
    public override void OnRightClick()
    {
        App!.Audio.Play("SOUND/pap3.raw");
        Close();
    }

    public override void Draw(Screen2D s, int x, int y, Vector2Int l)
    {
        var letters = Letters;
        // The clamp keeps the index valid when the list shrank between Update and Draw.
        var letter = letters.Count > 0 ? letters[Mathf.Clamp(_page, 0, letters.Count - 1)] : null;
        BitmapFont serif = Kit.SmallBlack;
        if (letter != null && letter.IsFax)
        {
            s.Draw(Assets.Texture(Lib, "FAX")!, x, y);
            serif.DrawBlock(s, new RectInt(x + 30, y + 70, 220, 220),
                letter.Subject + "\n" + letter.Body, Color.white, TextAlign.Left);
            if (letter.Picture != null)
                s.Draw(Assets.Texture(Lib, letter.Picture)!, x + 30, y + 180);
            if (_page > 0)
                s.Draw(Assets.Texture(Lib, "RETURN_F")!, x + 16, y + 331);
            if (_page < letters.Count - 1)
                s.Draw(Assets.Texture(Lib, "NEXT_F")!, x + 236, y + 328);
        }
        else
        {
            s.Draw(Background!, x, y);
            if (letter != null)
            {
                var player = App!.Session?.Local;
                serif.Draw(s, x + 19, y + 55, Std("Misc", 3120), TextAlign.Left);
                if (player != null)
                {
                    serif.Draw(s, x + 57, y + 55, player.Name, TextAlign.Left);
                    serif.Draw(s, x + 57, y + 67, player.Airline, TextAlign.Left);
                }
                serif.DrawBlock(s, new RectInt(x + 19, y + 110, 265, 41), letter.Subject ?? "", Color.white, TextAlign.Left);
                serif.DrawBlock(s, new RectInt(x + 19, y + 151, 265, 140), letter.Body ?? "", Color.white, TextAlign.Left);
                serif.Draw(s, x + 19, y + 292, Std("Misc", 3121), TextAlign.Left);
                serif.Draw(s, x + 19, y + 322, letter.Sender ?? "", TextAlign.Left);
            }
            if (_page > 0)
                s.Draw(Assets.Texture(Lib, "RETURN")!, x, y + 332);
            if (_page < letters.Count - 1)
                s.Draw(Assets.Texture(Lib, "NEXT")!, x + 245, y + 335);
        }
        // l is the mouse relative to the page, and these bounds repeat the OK hit area given to
        // Hot above.
        if (l.x >= 131 && l.x <= 150 && l.y >= 358 && l.y <= 376)
            s.Draw(Assets.Texture(Lib, "OK")!, x + 131, y + 358);
        if (l.x >= 162 && l.x <= 182 && l.y >= 359 && l.y <= 376)
            s.Draw(Assets.Texture(Lib, "LOECHEN")!, x + 162, y + 358);
    }
}

/// <summary>One letter (Player.Extensions["letters"]): a subject, a body, a sender and whether
/// it is a fax letter drawn on the FAX page.</summary>
public sealed class LetterData
{
    public string? Subject;
    public string? Body;
    public string? Sender;
    public bool IsFax;
    /// <summary>
    /// Name of a letter.gli sprite, drawn only on fax pages.
    /// </summary>
    public string? Picture;
}
