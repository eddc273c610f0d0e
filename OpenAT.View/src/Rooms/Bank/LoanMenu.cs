/*
 * Lets the player enter a loan or repayment amount and confirm it. Update sends clicks on the
 * amount field to the calculator and clicks on the buttons to Confirm or Close. Draw shows the
 * account before and after the entered amount. Each use clamps the amount between 0 and Max
 * instead of relying on the stored value. Confirm closes the form, runs the command and reopens
 * the loan clerk with Par1 set to the outcome line.
 */
namespace OpenAT.View.Rooms.Bank;
using System;
using OpenAT.View;
using OpenAT.View.Render;
using OpenAT.View.UI;
using OpenAT.View.UI.Dialog;
using OpenAT.View.UI.Menus;
using OpenAT.View.Boot;
using OpenAT.View.Rooms.Framework;
using OpenAT.Sim;
using OpenAT.Sim.Core;
using OpenAT.Sim.Finance;
using UnityEngine;

// Loan form, 318x200. Take cap is the preset limit; repay cap is the player's maximum repayment.
// Amounts are clamped to the cap. Confirm runs the loan command and reopens the clerk with the outcome.
public sealed class LoanMenu : PopupMenu
{
	private const string Lib = "gli/kredit.gli";
	private readonly bool _take;
	private readonly long _limit;
	private long _amount;

	public LoanMenu(bool take, long preset)
	{
		_take = take;
		_limit = preset;
		// The preset serves as both the take cap and the starting amount.
		_amount = preset;
	}

	public override int Type => MenuIds.Bank;
	public override Vector2Int Size => new(318, 200);
	public override Texture Background => Assets.Texture(Lib, "KREDIT");
	private Player P => App.Session.Local;
	private long Max => _take ? _limit : P.MaxRepayment();

	public override void Update(InputState input, Vector2Int l)
	{
		bool fieldHot = Hot(l, 56, 81, 318, 96, _take ? 4103 : 4102);
		bool ok = Hot(l, 204, 156, 271, 187, _take ? 4110 : 4100);
		bool cancel = Hot(l, 111, 159, 198, 190, _take ? 4111 : 4101);
		if (!input.LeftDown) return;
		_amount = Math.Max(0, Math.Min(_amount, Max));
		if (fieldHot)
		{
			Host.Calculator.Open(ScreenPos + new Vector2Int(276, 60),
				v => _amount = Math.Max(0, Math.Min(v, Max)), onCancel: null);
			return;
		}
		if (ok) Confirm();
		else if (cancel) { App.Audio.Play("SOUND/pap2.raw"); Close(); }
	}

	private void Confirm()
	{
		var s = App.Session;
		var host = App.Rooms.Current;
		Close();
		int clerkLine;
		if (_take)
		{
			clerkLine = _amount >= 1000 && s.World.Execute(new TakeLoanCommand(P.Index, _amount)).Ok ? 101 : 100;
		}
		else
		{
			long rep = Math.Max(0, Math.Min(_amount, Max));
			// -1 means no clerk reply, so a zero amount or a failed repayment just closes the
			// form.
			clerkLine = rep > 0 && s.World.Execute(new RepayLoanCommand(P.Index, rep)).Ok ? 102 : -1;
		}
		if (clerkLine >= 0)
			host?.StartDialog(Talkers.Banker2, DialogMedium.Air, par1: clerkLine);
	}

	public override void Draw(Screen2D s, int x, int y, Vector2Int l)
	{
		s.Draw(Background, x, y);
		var p = P;
		var f = Kit.BankBlack;
		string Kont(int id) => Std("Kont", id);
		void Row(int ry, string label, string value)
		{
			f.Draw(s, x + 58, y + ry, label);
			f.Draw(s, x + 270, y + ry, value, TextAlign.Right);
		}
		Kit.BankRed.Draw(s, x + 58, y + 17, p.Name);
		Row(35, Kont(1000), UiKit.Money(p.Credit));
		Row(45, Kont(1001), $"{p.LoanRate}%");
		// This is one twelfth of the next row's figure: a rate of 8 on a debt of 120,000 gives 800
		// here and 9,600 below.
		Row(55, Kont(1002), UiKit.Money(p.LoanRate * p.Credit / 1200));
		Row(65, Kont(1003), UiKit.Money(p.LoanRate * p.Credit / 100));
		long amt = Math.Max(0, Math.Min(_amount, Max));
		Row(83, Kont(_take ? 1004 : 1005), UiKit.Money(amt));
		// Debt after the entered amount: a debt of 50,000 with a 20,000 repayment shows 30,000.
		long rest = _take ? p.Credit + amt : p.Credit - amt;
		Row(103, Kont(1006), UiKit.Money(rest));
		Row(113, Kont(1001), $"{p.LoanRate}%");
		Row(123, Kont(1002), UiKit.Money(p.LoanRate * rest / 1200));
		Row(133, Kont(1003), UiKit.Money(p.LoanRate * rest / 100));
		// These hit boxes match the ok and cancel regions tested in Update.
		if (l.x >= 204 && l.x <= 271 && l.y >= 156 && l.y <= 187)
			s.Draw(Assets.Texture(Lib, "OK"), x + 215, y + 156);
		if (l.x >= 111 && l.x <= 198 && l.y >= 159 && l.y <= 190)
			s.Draw(Assets.Texture(Lib, "CANCEL"), x + 136, y + 169);
		if (l.x >= 56 && l.y >= 81 && l.y <= 96)
			HoverBand(s, new RectInt(x + 56, y + 81, 262, 15));
	}
}
