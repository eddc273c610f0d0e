/*
 * Runs the loan clerk's conversation. Par1 chooses the opening line, and LoanMenu reopens the
 * clerk with Par1 set to 100, 101 or 102 after a refused loan, a granted loan or a repayment. The
 * choice handlers either refuse, report the account, or open LoanMenu with a preset amount.
 */
namespace OpenAT.View.Rooms.Bank;
using OpenAT.View;
using OpenAT.View.Boot;
using OpenAT.View.Render;
using OpenAT.View.Rooms.Framework;
using OpenAT.View.UI;
using OpenAT.View.UI.Dialog;
using OpenAT.View.UI.Menus;
using OpenAT.Sim;
using OpenAT.Sim.Core;
using OpenAT.Sim.Finance;
using UnityEngine;

// Loan clerk: take a loan, repay it, or show the account overview.
// Taking and repaying open the loan form, which is not available over the phone.
[DialogScript(Talkers.Banker2)]
public sealed class LoanClerkDialog : DialogTree
{
	public LoanClerkDialog() : base("Bank")
	{
		Open(d =>
		{
			if (d.Par1 >= 10000) d.Say(d.Par1);
			else if (d.Par1 == 101) d.Say(161);
			else if (d.Par1 == 100) d.Say(160);
			else if (d.Par1 == 102) d.Say(162);
			else if (d.Medium == DialogMedium.Phone) d.Say(109);
			else d.Choices(100, 103);
		});
		On(109, d => d.Choices(100, 103));

		On(101, Take);
		On(102, Repay);
		On(100, Overview);
	}

	private static void Take(DialogSession d)
	{
		// Integer division truncates, so a limit of 12,345 gives 12,000, and anything under 1,000
		// gives 0 and the refusal line.
		long maxLoan = d.Player.CreditLimit() / 1000 * 1000; // credit limit rounded down to 1000
		if (maxLoan <= 0) { d.Say(120); return; }
		if (d.Medium == DialogMedium.Phone) { d.Say(150); return; }
		d.OpenMenu(new LoanMenu(take: true, preset: maxLoan), -1, new Vector2Int(240, 147), 0.1f);
	}

	private static void Repay(DialogSession d)
	{
		var p = d.Player;
		if (p.Credit <= 0) { d.Say(140); return; }
		if (d.Medium == DialogMedium.Phone) { d.Say(150); return; }
		// The preset is half the debt, so a debt of 30,000 presets 15,000.
		d.OpenMenu(new LoanMenu(take: false, preset: p.Credit / 2), -1, new Vector2Int(240, 147), 0.1f);
	}

	private static void Overview(DialogSession d)
	{
		var p = d.Player;
		if (p.Credit <= 0) { d.Say(111); d.ShowNumbers(9990111, UiKit.Thousands(p.Money)); return; }
		d.Say(110);
		d.ShowNumbers(9990110, UiKit.Thousands(p.Money), UiKit.Thousands(p.Credit), p.LoanRate);
	}
}
