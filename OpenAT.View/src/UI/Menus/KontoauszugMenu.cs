using System;
using UnityEngine;
using OpenAT.Sim;
using OpenAT.View.Boot;
using OpenAT.Sim.Core;
using OpenAT.View.Render;
using OpenAT.View.UI.Dialog;

namespace OpenAT.View.UI.Menus;

/// <summary>The account-statement window on konto.gli TIPMONEY (400x214): weekday and date,
/// the page number, the credit line, the balance carried into the page, up to ten statement
/// lines (negative amounts in red) and the balance after the page. The RIGHT/LEFT arrows page
/// through the last 100 statement lines; any other click closes the window.</summary>
public sealed class KontoauszugMenu : PopupMenu
{
    private const string Lib = "gli/konto.gli";
    // 9 = the last page; the window opens there.
    private int _page = 9;

    public override int Type => MenuIds.Kontoauszug;
    public override Vector2Int Size => new(400, 214);
    public override Texture? Background => Assets.Texture(Lib, "TIPMONEY");
    private Player? P => App!.Session?.Local;

    /// <summary>100 slots, the newest line last, 10 per page; index = page*10 + i.</summary>
    private StatementLine?[] Slots()
    {
        var all = new StatementLine?[100];
        var list = P?.Statement;
        if (list == null)
            return all;
        // Lines fill the slots from the end: with 35 lines, slots 65..99 are filled. With more
        // than 100 lines, the oldest get a negative index and are left out.
        int first = all.Length - list.Count;
        for (int i = 0; i < list.Count; i++)
            if (first + i >= 0)
                all[first + i] = list[i];
        return all;
    }

    private bool PageHasLines(StatementLine?[] slots, int page)
    {
        for (int i = page * 10; i < page * 10 + 10; i++)
            if (slots[i] is { Separator: false })
                return true;
        return false;
    }

    public override void Update(InputState input, Vector2Int l)
    {
        var slots = Slots();
        // Going back is offered only when the previous page has a line that is not a separator, so
        // empty early pages can't be reached.
        bool hasLeft = _page > 0 && PageHasLines(slots, _page - 1);
        bool next = _page < 9 && Hot(l, 374, 186, 400, 214, 0, CursorLook.Right);   // TIPMONEY RIGHT
        bool back = hasLeft && Hot(l, 0, 189, 30, 214, 0, CursorLook.Left);         // TIPMONEY LEFT
        if (!input.LeftDown)
            return;
        if (next)
        {
            _page++;
            Paper();
        }
        else if (back)
        {
            _page--;
            Paper();
        }
        else
            Close();
    }

    public override void Draw(Screen2D s, int x, int y, Vector2Int l)
    {
        s.Draw(Background!, x, y);
        var player = P;
        if (player == null)
            return;
        BitmapFont black = Kit.BankBlack ?? Kit.SmallBlack, red = Kit.BankRed ?? Kit.SmallRed;
        var clock = App!.Session!.World.Clock;
        var date = clock.CalendarDate;
        // Weekday and date (Mony/1000) at the top left; the page number at the top right
        string weekday = Std("Schd", 3010 + clock.DisplayWeekday);
        black.Draw(s, x + 28, y + 11, DialogText.Format(Std("Mony", 1000), new object[] { weekday, date.Day, date.Month }), TextAlign.Left);
        black.Draw(s, x + 390, y + 11, (_page + 1) + "/10", TextAlign.Right);
        black.Draw(s, x + 36, y + 34, Std("Mony", 1003), TextAlign.Left);
        // The credit is shown negated, so owed money appears as a negative, red amount.
        Amount(s, black, red, x + 378, y + 34, -player.Credit);
        var slots = Slots();
        // Balance carried in: HistoricMoney plus every slot on the earlier pages, separators
        // included.
        long saldo = player.HistoricMoney;
        for (int i = 0; i < _page * 10; i++)
            if (slots[i] != null)
                saldo += slots[i]!.Value.Amount;
        black.Draw(s, x + 36, y + 54, Std("Mony", 1004), TextAlign.Left);
        Amount(s, black, red, x + 378, y + 54, saldo);
        int row = 0;
        long runSum = saldo;
        for (int i = _page * 10; i < _page * 10 + 10; i++)
        {
            if (slots[i] is not { } e)
                continue;
            // Separators still add to the running sum but get no row, so the closing balance
            // counts them.
            runSum += e.Amount;
            if (e.Separator)
                continue;
            string line = Describe(e);
            black.Draw(s, x + 36, y + 72 + 11 * row, Clip(black, line, 270), TextAlign.Left);
            Amount(s, black, red, x + 378, y + 72 + 11 * row, e.Amount);
            row++;
        }
        black.Draw(s, x + 36, y + 193, Std("Mony", 1005), TextAlign.Left);
        Amount(s, black, red, x + 378, y + 193, runSum);
        if (_page < 9)
            s.Draw(Assets.Texture(Lib, "RIGHT")!, x + 374, y + 196);
        if (_page > 0 && PageHasLines(slots, _page - 1))
            s.Draw(Assets.Texture(Lib, "LEFT")!, x, y + 196);
    }

    private string Describe(StatementLine line)
    {
        // The reason's text from Mony, else from Mone; the detail fills a % format or is appended.
        string tpl = Assets.StdText.Get("Mony", line.Reason) ?? Assets.StdText.Get("Mone", line.Reason)
                     ?? "#" + line.Reason;
        if (line.Detail != null)
            tpl = tpl.Contains("%") ? DialogText.Format(tpl, new object[] { line.Detail }) : tpl + " " + line.Detail;
        return tpl;
    }

    private static string Clip(BitmapFont f, string t, int w)
    {
        if (f.Measure(t) <= w)
            return t;
        while (t.Length > 1 && f.Measure(t + "...") > w) t = t[..^1];
        return t + "...";
    }

    private static void Amount(Screen2D s, BitmapFont f, BitmapFont red, int right, int y, long v)
    {
        (v < 0 ? red : f).Draw(s, right, y, UiKit.Money(v), TextAlign.Right);
    }
}
