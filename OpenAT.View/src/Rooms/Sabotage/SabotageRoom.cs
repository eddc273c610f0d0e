/*
 * Runs the sabotage room: OnCreate builds the steam, smoke, eye and optional fuse frame animations
 * and the supervisor's numbered clip set, and OnRoomEnter starts the room sounds and may open a
 * call at once. Each tick, Animate advances everything, Hotspots and OnClick turn the mouse into
 * dialogs, a fuse click or a pliers pick-up, and DrawRoom layers the picture. The supervisor's
 * active clip drives Turned, which both enlarges his click area and adds a base strip when
 * drawing. Clip 6 sets _eyeRequested when it starts, and Animate clears it and starts the eye.
 * OnLeaveRoom stops the loop and disposes the supervisor.
 */
using OpenAT.Sim;
using OpenAT.Sim.Items;
using OpenAT.View.Render;
using OpenAT.View.Rooms.Framework;
using OpenAT.View.Rooms.Items;
using OpenAT.View.Screens;
using OpenAT.View.UI;
using OpenAT.View.UI.Dialog;
using OpenAT.View.UI.Menus;
using UnityEngine;

namespace OpenAT.View.Rooms.Sabotage
{
	/// <summary>
	/// The sabotage room (room 112): the supervisor, the dart behind him, the
	/// pliers that can be picked up, and the steam, smoke, eye and fuse
	/// animations.
	/// </summary>
	[Room(RoomIds.Sabotage), ScreenName("sabotage")]
	public sealed class SabotageRoom : RoomScreen
	{
		internal const string Lib = "room/sabotage.gli";
		protected override string Library => Lib;
		protected override string Background => "SABOTAGE";
		protected override int DefaultDialogPartner => Talkers.Sabotage;
		private const int ClickMan = 10;    // Hot spot id for the supervisor
		/// <summary>
		/// Hot spot id for the dart; OnClick tells the two hot spots apart by this value.
		/// </summary>
		private const int ClickDart = 800;

		private SmackerPerson _man;
		private FrameAnimation _steam, _fuse, _eye, _smoke;
		/// <summary>
		/// Set from clip 6's OnStart callback and cleared in Animate, which then starts the eye
		/// animation on the next tick.
		/// </summary>
		private bool _eyeRequested;
		private AudioSource _loop;
		private Player P => App.Session?.Local;
		private Sim.World W => App.Session?.World;

		protected override void OnCreate()
		{
			_steam = new FrameAnimation(Lib, "DAMPF", 8, AnimMode.Repeat, 300, 3, 300, "zisch.raw", false, 0, 2);
			_smoke = new FrameAnimation(Lib, "RAUCH", 11, AnimMode.Repeat, 0, 5, 0, null, true, 0, 2);
			_eye = new FrameAnimation(Lib, "AUGE", 7, AnimMode.Never, 0, 7,
				300, null, false, 0, 2);
			// Range with int bounds excludes 10, so this is one chance in ten that this room
			// instance has a burning fuse; otherwise _fuse stays null and its update, draw and
			// click test are skipped.
			if (UnityEngine.Random.Range(0, 10) == 0)
				_fuse = new FrameAnimation(Lib, "FEUER", 3, AnimMode.Repeat, 0, 2, 0, "lunte.raw", true, 0, 2);

			_man = new SmackerPerson(Assets, App.Audio);
			const int x = 413, y = 255;
			const Mood talking = Mood.Talking, listening = Mood.Listening;
			const int headX = 155, headY = 102;
			// Clips 0 and ClickMan sit at the body position (413, 255), while most of the others
			// use the head position (155, 102).
			_man.Clip(0, "S_clic.smk", x, y, Mood.Idle, "A9:0 A4:10 E1:1", 1, 1, 0, 0, true, null);
			_man.Clip(1, "s_turn.smk", 275, 101, Mood.Idle, "E1:2 E1:3", 1, 1, 0, 0, false, "S_Turn.raw");
			_man.Clip(2, "s_rede.smk", headX, headY, talking, "A9:2 E1:3 E1:6", 8, 8, 0, 0, true, null);
			_man.Clip(3, "s_wait.smk", headX, headY, listening, "A9:3 A1:4 A1:5 E1:2 E1:6", 2, 2, 20, 20, true, null);
			_man.Clip(4, "s_left.smk", headX, headY, listening, "A9:3 E1:2 E1:6", 1, 1, 0, 0, false, null);
			_man.Clip(5, "s_rigt.smk", headX, headY, listening, "A9:3 E1:2 E1:6", 1, 1, 0, 0, false, null);
			_man.Clip(6, "s_raus.smk", headX, headY, Mood.Idle, "A9:7 E1:2 E1:3", 1, 1, 0, 0, false, null)
				.OnStart = () => _eyeRequested = true;
			_man.Clip(7, "s_wait.smk", headX, headY, Mood.Idle, "A9:7 A1:11 A1:6 A1:8 A1:9 E1:2 E1:3", 1,
				1, 20, 20, true, null);
			_man.Clip(8, "s_left.smk", headX, headY, Mood.Idle, "A9:7 E1:2 E1:3", 1, 1, 0, 0, false, null);
			_man.Clip(9, "s_rigt.smk", headX, headY, Mood.Idle, "A9:7 E1:2 E1:3", 1, 1, 0, 0, false, null);
			_man.Clip(ClickMan, "S_clicB.smk", x, y, Mood.Idle, "A9:0 E1:1", 1, 1, 0, 0, true, null);
			_man.Clip(11, "S_WaitK.smk", headX, headY, Mood.Idle, "A9:7", 1, 1, 1, 1, true, null);
			// On the phone pane the supervisor's Decision is set to 7, the number of the idle
			// s_wait loop.
			if (IsPhonePane)
				_man.Decision = 7;
		}

		protected override void OnRoomEnter()
		{
			App.Audio.Play("SOUND/morse.raw", 1f);
			_loop = App.Audio.PlayLoop("SOUND/SaboBack.raw", 0.4f);
			// Checked on every entry; when it returns true the supervisor's dialog opens at 2000
			// without a click.
			if (SabotageNotifications.TakeCallFor(App))
				StartDialog(Talkers.Sabotage, DialogMedium.Air, 2000, -1, -1);
		}

		protected override void OnLeaveRoom()
		{
			// Clearing the field after stopping means a second leave does not stop the same loop
			// again.
			if (_loop != null) App.Audio.StopLoop(_loop);
			_loop = null;
			_man.Dispose();
		}

		public override SmackerPerson PartnerAnimation(int talker, DialogMedium medium) =>
			talker == Talkers.Sabotage ? _man : null;

		/// <summary>
		/// True for any clip number of 0 or above except 0, 1 and 10; for example, talking clip 2
		/// or idle loop 7 count as turned, and a negative ActiveClip does not.
		/// </summary>
		private bool Turned => _man.ActiveClip is >= 0 and not 0 and not 1 and not ClickMan;
		/// <summary>
		/// False when there is no local player; otherwise holding the dart or the diskette, or
		/// WerbungTrust being set, counts as taken.
		/// </summary>
		private bool DartTaken => P != null && (P.HasItem(ItemId.Dart) || P.HasItem(ItemId.Diskette) || P.WerbungTrust);

		public override void Animate(float dt)
		{
			_man.Update(dt);
			_steam.Update(dt, App.Audio);
			_smoke.Update(dt, App.Audio);
			_fuse?.Update(dt, App.Audio);
			if (_eyeRequested)
			{
				_eyeRequested = false;
				_eye.Start(App.Audio);
			}
			_eye.Update(dt, App.Audio);
		}

		protected override void Hotspots(InputState input)
		{
			// The supervisor, with a larger area while he is turned.
			if (Turned)
			{
				// While he is turned, two overlapping rectangles both report ClickMan, and the
				// first one reaches the bottom of the canvas.
				Hot(376, 106, 546, CanvasHeight, ClickMan, 0, CursorLook.Hot);
				Hot(288, 227, 631, 323, ClickMan, 0, CursorLook.Hot);
			}
			else
				Hot(422, 265, 548, 439, ClickMan, 0, CursorLook.Hot);
			if (!DartTaken)
				Hot(138, 9, 211, 120, ClickDart, 0, CursorLook.Hot); // the dart behind him
			Exit(86, 98, 209, 439);
			// The hot spots above are registered on every call; only the fuse and pliers tests
			// below need a left press.
			if (!input.LeftDown) return;
			// Clicking the fuse puts it out.
			int screenX = input.Mouse.x - RX, y = input.Mouse.y;
			// Dropping the reference stops the fuse's updates and drawing for the rest of this
			// room instance.
			if (_fuse != null && screenX is >= 298 and <= 337 && y is >= 395 and <= 423)
				_fuse = null;
			// Picking up the pliers; a full case shows a request.
			if (W != null && W.Items.Pliers && screenX is >= 384 and <= 426 && y is >= 204 && y <= 263)
			{
				// The pick-up goes through the world as a command; only the "inventory-full"
				// failure reason opens the request menu, placed at the click point.
				var taken = W.Execute(new PickUpItemCommand(P.Index, ItemId.Pliers));
				if (!taken.Ok && taken.Reason == "inventory-full")
					Menus.Open(RequestMenu.Create(RequestMenu.Items, null, null, null), new Vector2Int(screenX, y), 0.17f, false);
				// The click is consumed whether or not the pick-up succeeded.
				input.Consume();
			}
		}

		protected override void OnClick(int id)
		{
			// Both hot spots open the same partner's dialog, at 0 for the supervisor and at 800
			// for the dart.
			if (id == ClickMan)
				StartDialog(Talkers.Sabotage, DialogMedium.Air, 0, -1, -1);
			else if (id == ClickDart)
				StartDialog(Talkers.Sabotage, DialogMedium.Air, 800, -1, -1);
		}

		protected override void DrawRoom(Screen2D s)
		{
			int rx = RX;
			if (DartTaken)
				s.Draw(Assets.Texture(Lib, "OHNEDART"), rx + 148, 42);
			// The pliers are left undrawn on the phone pane even while they are still in the
			// world.
			if (W != null && W.Items.Pliers && !IsPhonePane)
				s.Draw(Assets.Texture(Lib, "PINCERS"), rx + 369, 188);
			_steam.Draw(s, Assets, rx + 423, 0);
			_smoke.Draw(s, Assets, rx + 344, 299);
			_fuse?.Draw(s, Assets, rx + 287, 386);
			_eye.Draw(s, Assets, rx + 20, 37);
			// The base strip under the supervisor while he is turned.
			if (Turned)
				s.Draw(Assets.Texture(Lib, "S_BASE16"), rx + 377, 194);
			// The supervisor is drawn last, so he covers the overlays and animations drawn before
			// him.
			_man.Draw(s, rx, 0);
		}
	}
}
