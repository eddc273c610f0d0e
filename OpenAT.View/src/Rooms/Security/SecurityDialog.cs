using OpenAT.View.UI.Dialog;
using UnityEngine;

namespace OpenAT.View.Rooms.Security
{
	/// <summary>
	/// The security officer's dialog (dialog 25).
	/// </summary>
	[DialogScript(Talkers.Security)]
	public sealed class SecurityDialog : DialogTree
	{
		public SecurityDialog() : base("Secu")
		{
			// A Par1 of 10000 or more is used directly as the first text id. Anything smaller
			// falls back to the normal greeting 1000.
			Open(d => d.Say(d.Par1 >= 10000 ? d.Par1 : 1000));

			On(1000, d => d.Choices(2000, 2002, ChoiceArgs.Same));

			On(2000, d => d.Say(3000));

			// After the answer 3000, the player gets the same two choices again, this time with
			// the menu option 2001.
			On(3000, d => d.Choices(2001, 2002, ChoiceArgs.Same));

			// The security menu.
			On(2001, d => d.OpenMenu(new SecurityMenu(), -1, new Vector2Int(320, 220), 0.17f));

			On(2002, d => d.Say(4000));
		}
	}
}
