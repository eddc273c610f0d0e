/*
 * Lets the player buy or sell shares of one airline. The amount is stored as a share count. Update
 * opens the calculator for the clicked cell, and FromCalculator converts the result from shares,
 * percent or money. Every use clamps the amount to Limit. On close, ReEntry goes back to the
 * clerk: cancel steps it by one, and a debt-limit refusal replaces it with 6000.
 */
namespace OpenAT.View.Rooms.Bank;
using System;
using System.Globalization;
using OpenAT.View;
using OpenAT.View.Render;
using OpenAT.View.UI;
using OpenAT.View.UI.Menus;
using OpenAT.View.Boot;
using OpenAT.Sim;
using OpenAT.Sim.Core;
using OpenAT.Sim.Finance;
using UnityEngine;

// Share trade form, 330x160. Three input cells: count, percent of outstanding shares, and money.
// A buy refused for the debt limit sends the clerk to the overdraft label.
public sealed class ShareMenu : PopupMenu
{
	private const string Lib = "gli/form.gli";
	private readonly int _target;
	private readonly bool _buy;
	private long _amount;
	private int _cell = -1;                  // cell with an open calculator, for highlighting, -1 none
	private static readonly int[,] Cells =   // left/right edges of the three input cells
	{ { 140, 198 }, { 200, 238 }, { 240, 316 } };

	public ShareMenu(int target, bool buy) { _target = target; _buy = buy; }

	public override int Type => MenuIds.Aktie;
	public override Vector2Int Size => new(330, 160);
	public override Texture Background => Assets.Texture(Lib, "FORM");
	private World W => App.Session.World;
	private Player P => App.Session.Local;
	private Player T => W.Players[_target];
	/// <summary>
	/// SharePrice is truncated after Finite, so 37.9 gives 37.
	/// </summary>
	private long Price => (long)Finite(T.SharePrice);
	// Free float of the target for a buy; the player's own holdings for a sale.
	private long Limit => _buy ? W.FreeFloat(T) : P.SharesOwned[_target];
	private long Clamp(long v) => Math.Max(0, Math.Min(v, Limit));

	public override void OnOpen()
	{
		// Starts at half the limit, rounded down, so a free float of 25,001 gives 12,500.
		_amount = Limit / 2;
	}

	public override void Update(InputState input, Vector2Int l)
	{
		int cell = -1;
		for (int i = 0; i < 3; i++)
			if (Hot(l, Cells[i, 0], 71, Cells[i, 1], 85, 4220 + i))
				cell = i;
		bool ok = Hot(l, 237, 125, 304, 156, _buy ? 4200 : 4210);
		bool esc = Hot(l, 153, 133, 208, 159, _buy ? 4201 : 4211);
		if (!input.LeftDown) return;
		if (cell >= 0)
		{
			_cell = cell;
			Host.Calculator.Open(ScreenPos + new Vector2Int(318, 51),
				v => { _amount = Clamp(FromCalculator(cell, v)); _cell = -1; },
				onCancel: () => _cell = -1);
			return;
		}
		if (ok) Confirm();
		else if (esc) { App.Audio.Play("SOUND/pap2.raw"); OnRightClick(); }
	}

	/// <summary>
	/// Percent is capped at 100, so 20 on 80,000 issued shares gives 16,000. Money is divided by
	/// the truncated price, so 10,000 at 37 gives 270 shares, and a price of 0 gives none.
	/// </summary>
	private long FromCalculator(int cell, long v) => cell switch
	{
		0 => v,                                                     // count: the calculator gave shares
		1 => Math.Min(100, v) * T.SharesIssued / 100,              // percent of outstanding shares
		_ => Price > 0 ? v / Price : 0,                            // money: shares this sum buys
	};

	// Same path as cancel: steps the re-entry label on from the trade list.
	public override void OnRightClick()
	{
		// Cancel turns 2030 into 2031 and 2130 into 2131. Confirm closes without this step, and a
		// re-entry of 6000 is left alone.
		if (ReEntry is 2030 or 2130) ReEntry++;
		Close();
	}

	private void Confirm()
	{
		var w = W;
		var p = P;
		long a = Clamp(_amount);
		if (_buy)
		{
			// The printer sound plays for every confirmed buy, even one of zero shares, unless the
			// stored ambience volume is 0 or less.
			if (PlayerPrefs.GetFloat("OpenAT.AmbienceVolume", 1f) > 0f) App.Audio.Play("SOUND/printer.raw");
			if (a > 0)
			{
				var r = w.Execute(new BuySharesCommand(p.Index, _target, a));
				// Only the debt-limit reason changes the clerk's next line, and any other refusal
				// returns to the list as usual.
				if (!r.Ok && r.Reason == "debt-limit")
					ReEntry = 6000;
			}
		}
		else if (a > 0) w.Execute(new SellSharesCommand(p.Index, _target, a));
		Close();
	}

	public override void Draw(Screen2D s, int x, int y, Vector2Int l)
	{
		s.Draw(Background, x, y);
		var f = Kit.BankBlack;
		var t = T;
		var p = P;
		long price = Price;
		long issued = t.SharesIssued;
		string Text(int id) => Std("Akti", id);
		// Columns: count, percent of outstanding, money value.
		void DrawShareRow(BitmapFont font, int ry, long count)
		{
			font.Draw(s, x + 140, y + ry, count.ToString(CultureInfo.InvariantCulture));
			// Percent of issued shares, truncated, and 0 when no shares are issued.
			font.Draw(s, x + 200, y + ry, UiKit.Unit(UiKit.UnitPercent, issued > 0 ? count * 100 / issued : 0));
			font.Draw(s, x + 240, y + ry, UiKit.Money(count * price));
		}
		long current = p.SharesOwned[_target];
		long a = Clamp(_amount);
		long after = _buy ? current + a : current - a;
		Kit.BankRed.Draw(s, x + 60, y + 10, Text(_buy ? 3000 : 3001));
		f.Draw(s, x + 90, y + 27, Text(1001));
		f.Draw(s, x + 140, y + 27, Text(3010));
		f.Draw(s, x + 200, y + 27, Text(3011));
		f.Draw(s, x + 240, y + 27, Text(3012));
		f.Draw(s, x + 30, y + 40, Text(1000));
		f.Draw(s, x + 90, y + 40, UiKit.Money(price));
		DrawShareRow(f, 40, W.FreeFloat(t));
		f.Draw(s, x + 30, y + 60, Text(3020));
		DrawShareRow(f, 60, current);
		for (int i = 0; i < 3; i++)
			if (_cell == i || (!Host.Calculator.IsOpen && l.x >= Cells[i, 0] && l.x <= Cells[i, 1] && l.y >= 71 && l.y <= 85))
				HoverBand(s, new RectInt(x + Cells[i, 0], y + 71, Cells[i, 1] - Cells[i, 0], 14));
		f.Draw(s, x + 30, y + 73, Text(_buy ? 3021 : 3022));
		DrawShareRow(Kit.SmallBlack, 73, a);
		f.Draw(s, x + 30, y + 86, Text(3023));
		DrawShareRow(f, 86, after);
		f.Draw(s, x + 30, y + 111, Text(3030));
		// Balance after the trade at the unrounded price: buying 1,000 at 12.5 takes 12,500, and a
		// sale adds money because after minus current is negative.
		f.Draw(s, x + 220, y + 111, UiKit.Money(p.Money - (long)((after - current) * Finite(t.SharePrice))));
		DrawButtons(s, x, y, l, Assets);
	}

	/// <summary>
	/// NaN and negative prices become 0, and anything above 1e15, infinity included, becomes 1e15,
	/// so the casts to long stay in range.
	/// </summary>
	private static double Finite(double v) => !double.IsNaN(v) && v >= 0 ? v > 1e15 ? 1e15 : v : 0;

	/// <summary>
	/// These hit boxes match the ok and cancel regions tested in Update. The method is static, so
	/// callers pass in the assets.
	/// </summary>
	internal static void DrawButtons(Screen2D s, int x, int y, Vector2Int l, GameAssets assets)
	{
		bool ok = l.x >= 237 && l.x <= 304 && l.y >= 125 && l.y <= 156;
		bool esc = l.x >= 153 && l.x <= 208 && l.y >= 133 && l.y <= 159;
		if (ok) s.Draw(assets.Texture(Lib, "OK"), x + 248, y + 125);
		if (esc) s.Draw(assets.Texture(Lib, "CANCEL"), x + 168, y + 137);
	}

}
