/*
 * Wires the share clerk's lines and choices to handlers that check the player's state and then
 * speak a reply or open a form. Buying and selling pick an airline from a list of (airline,
 * amount) pairs and hand off to ShareMenu, whose re-entry label brings the list back when it
 * closes. The takeover and share-issue paths span several lines, so the chosen target, percent and
 * discount are carried between handlers in Par1 and Par3.
 */
namespace OpenAT.View.Rooms.Bank;
using System;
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

// Share clerk: buys and sells shares between airlines, issues own shares, takes takeover
// bids and opens the dividend form.
[DialogScript(Talkers.Banker1)]
public sealed class ShareClerkDialog : DialogTree
{
	/// <summary>
	/// Lines after which the constructor offers the main choices 1000 to 1005 again.
	/// </summary>
	private static readonly int[] MainMenu = { 900, 901, 3000, 3001, 3015, 3033, 3051, 2014, 2024, 2114, 2124, 2514, 2532 };
	private static readonly int[] IssuePercent = { 10, 25, 50, 75, 100 };
	private static readonly int[] Discounts = { 5, 3, 1 };

	private static object[] AirlineAndFree(World w)
	{
		// Two slots per airline for the first four players, as ChoiceArgs.TwoPerOption expects.
		// Free shares are issued shares minus those held by players still in the game: 100,000
		// issued with 40,000 and 20,000 held leaves 40,000.
		var rows = new object[8];
		for (int k = 0; k < 4; k++)
		{
			var p = w.Players[k];
			long held = 0;
			foreach (var q in w.Players)
				if (!q.IsOut)
					held += q.SharesOwned[k];
			rows[2 * k] = p.Airline;
			rows[2 * k + 1] = UiKit.Thousands(p.IsOut ? 0 : p.SharesIssued - held);
		}
		return rows;
	}

	private static object[] AirlineAndOwn(World w, Player me)
	{
		var rows = new object[8];
		for (int k = 0; k < 4; k++)
		{
			rows[2 * k] = w.Players[k].Airline;
			rows[2 * k + 1] = UiKit.Thousands(w.Players[k].IsOut ? 0 : me.SharesOwned[k]);
		}
		return rows;
	}

	// 0% for bankrupt or zero-issued-share airlines, so nothing divides by zero.
	private static object[] AirlinePercent(World w, Player me)
	{
		var rows = new object[8];
		for (int k = 0; k < 4; k++)
		{
			var p = w.Players[k];
			rows[2 * k] = p.Airline;
			rows[2 * k + 1] = p.IsOut || p.SharesIssued == 0 ? 0 : me.SharesOwned[k] * 100 / p.SharesIssued;
		}
		return rows;
	}

	public ShareClerkDialog() : base("Bank")
	{
		Open(d =>
		{
			var w = d.World;
			// Par1 of 10000 or more is spoken as a line id, and 20 greets the player by name. A
			// pending takeover is announced in place of the normal greeting.
			if (d.Par1 >= 10000) d.Say(d.Par1);
			else if (d.Par1 == 20)
			{
				d.Say(920, d.Player.Name, d.Player.Airline);
			}
			else if (w.PendingTakeover != TakeoverMode.None)
			{
				d.Say(d.Medium == DialogMedium.Phone ? 906 : 905, w.Players[w.TakeoverTarget].Airline, w.Players[w.TakeoverAcquirer].Airline);
			}
			else d.Say(d.Medium == DialogMedium.Phone ? 901 : 900);
		});
		Choices(MainMenu, 1000, 1005);
		On(920, d => d.Choices(921, 921));

		On(1000, d =>
		{
			if (d.Medium == DialogMedium.Phone) d.Say(1200);
			else d.Say(2000);
		});
		// 2000 and 2016 open the first buy list. After ShareMenu closes, 2030 or 2031 open the
		// second list, whose entries 2020 to 2023 trade the same way.
		On(new[] { 2000, 2016 }, d => d.Choices(2010, 2014, ChoiceArgs.TwoPerOption, AirlineAndFree(d.World)));
		On(new[] { 2030, 2031 }, d => d.Choices(2020, 2024, ChoiceArgs.TwoPerOption, AirlineAndFree(d.World)));
		// Subtracting the range start from id gives the airline index 0 to 3.
		On(2010, 2013, (d, id) => Trade(d, id - 2010, buy: true));
		On(2020, 2023, (d, id) => Trade(d, id - 2020, buy: true));

		On(1001, d =>
		{
			if (d.Medium == DialogMedium.Phone) d.Say(1200);
			else d.Say(2100);
		});
		On(new[] { 2100, 2116 }, d => d.Choices(2110, 2114, ChoiceArgs.TwoPerOption, AirlineAndOwn(d.World, d.Player)));
		On(new[] { 2130, 2131 }, d => d.Choices(2120, 2124, ChoiceArgs.TwoPerOption, AirlineAndOwn(d.World, d.Player)));
		On(2110, 2113, (d, id) => Trade(d, id - 2110, buy: false));
		On(2120, 2123, (d, id) => Trade(d, id - 2120, buy: false));

		On(1002, d => d.Say(2500));
		// The refusals 2520 to 2523 lead back to this list, so another airline can be picked.
		On(new[] { 2500, 2520, 2521, 2522, 2523 }, d => d.Choices(2510, 2514, ChoiceArgs.TwoPerOption, AirlinePercent(d.World, d.Player)));
		On(2510, 2513, (d, id) =>
		{
			int target = id - 2510;
			// Par1 keeps the target for the friendly or hostile bid made under 2530 and 2531.
			d.Par1 = target;
			var w = d.World;
			var p = d.Player;
			var t = w.Players[target];
			if (target == p.Index) d.Say(2520);
			else if (t.IsOut) d.Say(2521);
			else if (p.SharesOwned[target] == 0) d.Say(2525);
			// Gate: must own at least 50% of the target's outstanding shares
			// to make a bid.
			else if (p.SharesOwned[target] < t.SharesIssued / 2)
			{
				d.Say(2522);
				// Shows the held share as a truncated whole percent, and Math.Max keeps a zero
				// issue from dividing by zero.
				d.ShowNumbers(9992522, (p.SharesOwned[target] * 100 / Math.Max(1, t.SharesIssued)).ToString());
			}
			// You can't bid if the target owns 30%+ of YOUR shares.
			else if (t.SharesOwned[p.Index] >= p.SharesIssued * 3 / 10)
			{
				// For example, with 200,000 of the player's shares issued, a target holding 60,000
				// or more blocks the bid.
				d.Say(2523, t.Airline);
				d.ShowNumbers(9992523, (t.SharesOwned[p.Index] * 100 / Math.Max(1, p.SharesIssued)).ToString());
			}
			else d.Say(2524, t.Airline);
		});
		On(2524, d => d.Choices(2530, 2532));
		On(2530, 2531, (d, id) =>
		{
			var mode = id == 2530 ? TakeoverMode.Friendly : TakeoverMode.Hostile;
			d.World.Execute(new RequestTakeoverCommand(d.Player.Index, d.Par1, mode));
			d.Say(2540);
		});

		// Issue own shares.
		On(1003, d =>
		{
			var p = d.Player;
			if (p.IssuableShares < 10_000) { d.Say(3000); return; }
			if (p.SharePrice < 10.0) { d.Say(3001); return; }
			d.Say(3002);
			d.ShowNumbers(9993002, UiKit.Thousands(p.SharesIssued), UiKit.Thousands(p.IssuableShares));
		});
		On(3002, d =>
		{
			var p = d.Player;
			var vals = new object[IssuePercent.Length];
			// Each option shows the share count its percent would issue.
			for (int i = 0; i < vals.Length; i++) vals[i] = p.SharesForPercent(IssuePercent[i]);
			d.Choices(3010, 3015, ChoiceArgs.OnePerOption, vals);
		});
		On(3010, 3014, (d, id) =>
		{
			// Par1 now holds the percent, which is read again when the summary is shown and when
			// the issue runs.
			d.Par1 = IssuePercent[id - 3010];
			d.Say(3020);
		});
		On(3020, d => d.Say(3021));
		On(3021, d =>
		{
			d.Say(3022);
			d.ShowNumbers(9993022, (long)d.Player.SharePrice);
		});
		On(3022, d =>
		{
			double price = d.Player.SharePrice;
			// The offered prices follow the order of Discounts, so at a price of 42.7 the options
			// 3030 to 3032 read 37, 39 and 41.
			d.Choices(3030, 3033, ChoiceArgs.OnePerOption, (long)price - 5, (long)price - 3, (long)price - 1);
		});
		On(3030, 3032, (d, id) =>
		{
			var p = d.Player;
			int discount = Discounts[id - 3030];
			// Par3 keeps the discount for IssueSharesCommand under 3050.
			d.Par3 = discount;
			long shares = p.SharesForPercent(d.Par1);
			long asked = (long)p.SharePrice - discount;
			d.Say(3040);
			d.ShowNumbers(9993040, UiKit.Thousands(shares), asked, (long)p.SharePrice,
				UiKit.Thousands(Player.IssueFee(shares, asked)));
		});
		On(3040, d => d.Choices(3050, 3051));
		On(3050, d =>
		{
			var p = d.Player;
			// The count is taken before Execute, so the message reports it from the player's state
			// before the issue.
			long shares = p.SharesForPercent(d.Par1);
			d.World.Execute(new IssueSharesCommand(p.Index, d.Par1, d.Par3));
			d.Say(3060, UiKit.Thousands(shares));
		});

		// Dividend form; not available over the phone.
		On(1004, d =>
		{
			if (d.Medium == DialogMedium.Phone) d.Say(1200);
			else d.OpenMenu(new DividendMenu(), zoomFrom: null);
		});
	}

	private static void Trade(DialogSession d, int k, bool buy)
	{
		var w = d.World;
		// A bankrupt airline gets 2016 or 2116, and both bring the same list back.
		if (w.Players[k].IsOut) { d.Say(buy ? 2016 : 2116); return; }
		// Re-entry 2030 or 2130 reopens the list when the form closes. ShareMenu may step or
		// replace that label.
		d.OpenMenu(new ShareMenu(k, buy), reEntry: buy ? 2030 : 2130);
	}
}
