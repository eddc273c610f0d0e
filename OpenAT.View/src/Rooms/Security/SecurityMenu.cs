/*
 * Popup where the local player switches security measures and sees their cost. Update registers a
 * hot band for each of the nine rows, skipping row 1 without a laptop, and on a left press sends
 * ToggleSecurityCommand for the hovered row or closes the menu. Draw reads the player's
 * SecurityFlags on every call to mark active rows and choose labels, then prices them through
 * SecurityCosts. The menu keeps no state of its own.
 */
using OpenAT.Sim;
using OpenAT.Sim.Items;
using OpenAT.View.Render;
using OpenAT.View.UI;
using OpenAT.View.UI.Menus;
using UnityEngine;

namespace OpenAT.View.Rooms.Security
{
	/// <summary>
	/// The security office's menu (popup type 41): nine rows of security
	/// measures that can be switched, a close button, and the daily cost
	/// breakdown.
	/// </summary>
	public sealed class SecurityMenu : PopupMenu
	{
		private const string Lib = "gli/wartung.gli";
		public override int Type => MenuIds.Security;
		public override Vector2Int Size => new Vector2Int(368, 249);
		public override Vector2Int? FixedPos => new Vector2Int(136, 95);
		public override Texture Background => Assets.Texture(Lib, "WARTUNG");
		private Player P => App.Session.Local;

		public override void OnOpen() => Paper();

		public override void Update(InputState input, Vector2Int l)
		{
			var me = P;
			int hover = -1;
			for (int i = 0; i < 9; i++)
			{
				if (i == 1 && !me.HasItem(ItemId.Laptop)) continue; // hidden row
				// Row i covers y from 53 + 12i to 64 + 12i; for example, row 2 spans 77 to 88.
				if (Hot(l, 63, 53 + 12 * i, 346, 66 + 12 * i - 1, 0, CursorLook.Hot))
					hover = i;
			}
			// The close button's hot test runs before the LeftDown check so that it is registered
			// even without a press.
			bool closeHot = Hot(l, 55, 211, 120, 226, 0, CursorLook.Hot);
			if (!input.LeftDown) return;
			if (hover >= 0)
			{
				// The change sound plays only when the world reports the toggle as Ok.
				if (App.Session.World.Execute(new ToggleSecurityCommand(me.Index, hover)).Ok)
					App.Audio.Play("SOUND/change.raw", 1f);
			}
			else if (closeHot)
				Close();
		}

		public override void Draw(Screen2D s, int x, int y, Vector2Int l)
		{
			s.Draw(Background, x, y);
			var me = P;
			var bold = Kit.SmallBlack;
			var strikethrough = Kit.SmallGrey;

			bold.Draw(s, x + 63, y + 40, Std("Misc", 8020), TextAlign.Left);
			int planes = me.Planes.Count;
			int flags = me.SecurityFlags;
			for (int i = 0; i < 9; i++)
			{
				int yi = y + 55 + 12 * i;
				// Row 8 is active when the gate level is above zero, and its label follows the
				// level: 3 gives 8011, 2 gives 8010, and any other level gives 8008; rows 0 to 7
				// use 8000 + i.
				bool active = i == 8 ? SecurityBits.GateLevel(flags) > 0 : SecurityBits.Has(flags, i);
				int label = i == 8
					? (SecurityBits.GateLevel(flags) == 3 ? 8011
						: SecurityBits.GateLevel(flags) == 2 ? 8010
						: 8008)
					: 8000 + i;
				bool hidden = i == 1 && !me.HasItem(ItemId.Laptop);
				// This band test matches the hot rows in Update, since l.y < 65 + 12i is the same
				// as l.y ≤ 64 + 12i.
				if (!hidden && l.x >= 63 && l.x <= 346 && l.y >= 53 + 12 * i && l.y < 65 + 12 * i)
					PopupMenu.HoverBand(s, new RectInt(x + 63, y + 53 + 12 * i, 283, 13));
				var font = hidden ? strikethrough : bold;
				string text = Std("Misc", label);
				// Active rows 0 to 5 get a "1 x " prefix, while rows 6 to 8 get the plane count;
				// with three planes, the prefix is "3 x ".
				if (active) text = (i < 6 ? "1" : planes.ToString()) + " x " + text;
				font.Draw(s, x + 63, yi, text, TextAlign.Left);
			}
			long total = me.SecurityCosts(planes);
			// baseShare is the cost at zero planes and baseTotal is what one plane adds to it; if
			// SecurityCosts(0) is 500 and SecurityCosts(1) is 800, baseTotal is 300.
			long baseShare = me.SecurityCosts(0), baseTotal = me.SecurityCosts(1) - baseShare;
			bold.Draw(s, x + 155, y + 185, Std("Misc", 8021), TextAlign.Left);
			bold.Draw(s, x + 330, y + 185, UiKit.Money(baseShare), TextAlign.Right);
			bold.Draw(s, x + 155, y + 197, Std("Misc", 8022), TextAlign.Left);
			bold.Draw(s, x + 330, y + 197, UiKit.Money(baseTotal), TextAlign.Right);
			bold.Draw(s, x + 155, y + 213, Std("Misc", 8023), TextAlign.Left);
			bold.Draw(s, x + 330, y + 213, UiKit.Money(total), TextAlign.Right);
			if (l.x >= 55 && l.x <= 120 && l.y >= 211 && l.y <= 226)
				PopupMenu.HoverBand(s, new RectInt(x + 55, y + 211, 66, 15));
			bold.Draw(s, x + 63, y + 213, Std("Schd", 500), TextAlign.Left);
		}
	}
}
