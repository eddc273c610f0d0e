/*
 * Runs the security office: OnCreate registers clip sets for the officer, the spy, the door, the
 * safe, the gas mask and four camera monitors. All yields them in a fixed order, which Animate,
 * DrawRoom and OnLeaveRoom each walk, so later actors are drawn over earlier ones and the officer
 * is drawn on top. The officer and the spy share _spyNext: the officer's clip 14 sets it to 1 when
 * it starts, the spy's idle clip returns it from Decide, and the spy's clip 1 resets it to 0. Only
 * the officer is clickable, and clicking him opens his dialog at 1000.
 */
using System.Collections.Generic;
using OpenAT.View.Render;
using OpenAT.View.Rooms.Framework;
using OpenAT.View.Screens;
using OpenAT.View.UI;
using OpenAT.View.UI.Dialog;
using UnityEngine;

namespace OpenAT.View.Rooms.Security
{
	/// <summary>
	/// The security office (room 123): the officer, the watcher at the door,
	/// the safe, the gas mask and four camera monitors.
	/// </summary>
	[Room(RoomIds.Security), ScreenName("security")]
	public sealed class SecurityRoom : RoomScreen
	{
		protected override string Library => "room/security.gli";
		protected override string Background => "SECURITY";
		// Dialog room: the partner is the security officer.
		protected override int DefaultDialogPartner => Talkers.Security;
		/// <summary>
		/// Filled by OnCreate with one actor per monitor, each built by Monitor.
		/// </summary>
		private readonly SmackerPerson[] _monitors = new SmackerPerson[4];
		private const int ClickOfficer = 10; // Hot spot id for the officer
		private SmackerPerson _officer;
		private SmackerPerson _spy;
		private SmackerPerson _door;
		private SmackerPerson _safe;
		private SmackerPerson _mask;
		private AudioSource _loop;
		/// <summary>
		/// Stays -1 until the officer first starts clip 14, and until then that is the value the
		/// spy's idle clip returns from Decide.
		/// </summary>
		private int _spyNext = -1;

		protected override void OnCreate()
		{
			_officer = new SmackerPerson(Assets, App.Audio);
			const int x = 240, y = 79;
			const Mood listening = Mood.Listening, talking = Mood.Talking;
			_officer.Clip(0, "SO_normal.smk", x, y, Mood.Idle, "A1:0 A9:14 A1:7 A1:10 E1:1", 2, 3, 0, 0, true, null);
			_officer.Clip(1, "SO_zum_reden.smk", x, y, Mood.Idle, "E1:2 E1:4 E1:6", 1, 1, 0, 0, false, null);
			_officer.Clip(2, "SO_reden_mund_zu.smk", x, y, listening, "A9:2 E5:4 E5:5", 1, 1, 50, 50, true, null);
			_officer.Clip(3, "ArabP.smk", x, y, talking, "A9:4", 1, 1, 20, 20, true, null);
			_officer.Clip(4, "SO_reden.smk", x, y, talking, "A9:4 E1:2 E1:5", 1, 1, 0, 0, true, null);
			_officer.Clip(5, "SO_reden_zurueck.smk", x, y, Mood.Idle, "A9:0", 1, 1, 0, 0, false, null);
			_officer.Clip(6, "SO_erschrecken.smk", x, y, Mood.Idle, "A9:0", 1, 1, 0, 0, false, null);
			_officer.Clip(7, "SO_hindrehen.smk", x, y, Mood.Idle, "A2:8 A1:9 E1:9", 1, 1, 0, 0, false, null);
			_officer.Clip(8, "SO_druecken.smk", 256, 63, Mood.Idle, "A9:8 A9:9 E1:9", 1, 1, 0, 0, false, null);
			_officer.Clip(9, "SO_herdrehen.smk", x, y, Mood.Idle, "A1:0", 1, 1, 0, 0, false, null);
			_officer.Clip(ClickOfficer, "SO_tasse_nehmen.smk", x, y, Mood.Idle, "A1:11 A1:12 E1:13", 1, 1, 0, 0, false, null);
			_officer.Clip(11, "SO_tasse_trinken.smk", x, y, Mood.Idle, "A1:12 A1:13 E1:13", 1, 1, 0, 0, false, null);
			_officer.Clip(12, "SO_tasse_zittern.smk", x, y, Mood.Idle, "A1:11 A1:12 A1:13 E1:13", 1, 1, 0, 0, false, null);
			_officer.Clip(13, "SO_tasse_hinsetzen.smk", x, y, Mood.Idle, "A1:0", 1, 1, 0, 0, false, null);
			// Starting this officer clip is what lets the spy at the door play next, through
			// _spyNext.
			_officer.Clip(14, "SO_normal.smk", x, y, Mood.Idle, "A1:6 E1:1", 1, 1, 120, 120, true, null).OnStart = () => _spyNext = 1;

			_spy = new SmackerPerson(Assets, App.Audio);
			const int sx = 85, sy = 327;
			// Decide returns _spyNext, so the spy stays idle until the officer reaches clip 14.
			_spy.Clip(0, "SO_spion_pause.smk", sx, sy, Mood.Idle, "A9:0 A0:1", 1, 1, 0, 0, true, null)
				.Decide = () => _spyNext;
			_spy.Clip(1, "SO_spion.smk", sx, sy, Mood.Idle, "A9:0", 1, 1, 0, 0, true, null)
				.OnStart = () => _spyNext = 0;

			_door = new SmackerPerson(Assets, App.Audio);
			_door.Clip(0, "SO_tuer.smk", 38, 145, Mood.Idle, "A9:0", 1, 1, 0, 0, true, null);

			_safe = new SmackerPerson(Assets, App.Audio);
			_safe.Clip(0, "SO_tresor_pause.smk", 528, 198, Mood.Idle, "A9:0 A2:1", 1, 1, 20, 20, true, null);
			_safe.Clip(1, "SO_tresor.smk", 528, 198, Mood.Idle, "A9:1 A3:0", 1, 3, 0, 0, true, null);

			_mask = new SmackerPerson(Assets, App.Audio);
			_mask.Clip(0, "SO_gasmask_pause.smk", 468, 89, Mood.Idle, "A9:0 A4:1", 1, 1, 80, 80, true, null);
			_mask.Clip(1, "SO_gasmask.smk", 468, 89, Mood.Idle, "A9:0", 1, 1, 0, 0, true, null);

			// The four camera monitors.
			_monitors[0] = Monitor('A', 7, 125, 85);
			_monitors[1] = Monitor('C', 3, 362, 83);
			_monitors[2] = Monitor('D', 3, 348, 277);
			_monitors[3] = Monitor('E', 3, 509, 47);
		}

		/// <summary>
		/// Builds 2 × views clips: for view v, the even clip 2(v − 1) is its broadcast and the odd
		/// clip after it is the roll to the next view.
		/// </summary>
		private SmackerPerson Monitor(char m, int views, int x, int y)
		{
			var monitor = new SmackerPerson(Assets, App.Audio);
			int off = 2 * views;
			for (int v = 1; v <= views; v++)
			{
				// Wraps around: with 3 views, v = 1, 2, 3 gives 2, 3, 1.
				int prev = (v % views) + 1; // the view the roll leads to
				int onAir = 2 * (v - 1);    // the broadcast clip; onAir + 1 its roll to the next
				// For monitor 'C' with v = 3 and next view 1, the clips are "KamC31.smk" and the
				// roll "KamC1.smk".
				monitor.Clip(onAir, $"Kam{m}{v}{prev}.smk", x, y, Mood.Idle, $"A9:{onAir + 1}",
					1, 1, 0, 20, true, null);
				monitor.Clip(onAir + 1, $"Kam{m}{prev}.smk", x, y, Mood.Idle,
					$"A9:{onAir + 1} A9:{(onAir + 2) % off}", 1, 1, 0, 20, true, null);
			}
			return monitor;
		}

		protected override void OnRoomEnter() => _loop = App.Audio.PlayLoop("SOUND/secure.raw", 0.5f);

		protected override void OnLeaveRoom()
		{
			if (_loop != null) App.Audio.StopLoop(_loop);
			_loop = null;
			// Every actor that All yields is disposed, including each monitor.
			foreach (var actor in All()) actor.Dispose();
		}

		/// <summary>
		/// The order here is the drawing order, so the door is drawn first and the officer last.
		/// </summary>
		private IEnumerable<SmackerPerson> All()
		{
			yield return _door;
			yield return _mask;
			foreach (var monitor in _monitors) yield return monitor;
			yield return _spy;
			yield return _safe;
			yield return _officer;
		}

		public override SmackerPerson PartnerAnimation(int talker, DialogMedium medium) =>
			talker == Talkers.Security ? _officer : null;

		public override void Animate(float dt)
		{
			foreach (var actor in All()) actor.Update(dt);
		}

		protected override void Hotspots(InputState input)
		{
			// The officer, and the exit.
			Hot(288, 144, 401, 267, ClickOfficer, 0, CursorLook.Hot);
			// The exit band runs down the room's left edge.
			Exit(4, 70, 112, 412);
		}

		protected override void OnClick(int id)
		{
			if (id == ClickOfficer)
				StartDialog(Talkers.Security, DialogMedium.Air, 1000, -1, -1);
		}
		protected override void DrawRoom(Screen2D s)
		{
			// Each actor is drawn at the room's horizontal offset RX, with no vertical offset.
			foreach (var actor in All()) actor.Draw(s, RX, 0);
		}
	}
}
