/*
 * Shows the night scene for the current season: a NACHT backdrop with the AIRPORT layer drawn over
 * it at an alpha set by the clock. On entry, and whenever the in-game hour changes, it may start
 * one ambient sound. PlayOne refuses a new sound until the previous clip's length has passed.
 * There are no hotspots; the cursor stays on the wait look.
 */
using System;
using OpenAT.View.Render;
using OpenAT.View.Rooms.Framework;
using OpenAT.View.Screens;
using OpenAT.View.UI;

namespace OpenAT.View.Rooms.Abend
{
    // Night screen: the AIRPORT day layer fades over the NACHT backdrop by
    // the hour, and a random ambient sound may play on each new hour.
    [Room(RoomIds.Abend), ScreenName("abend")]
    public sealed class AbendRoom : RoomScreen
    {
        private readonly Random _rng = new Random();
        private int _lastHour = -1;
        /// <summary>
        /// Season captured on entry; the NACHT layer keeps using that season's library even if the
        /// clock moves into a new season.
        /// </summary>
        private int _nightSeason = -1;
        /// <summary>
        /// unscaledTime until which the last started clip is still playing.
        /// </summary>
        private float _busyUntil;
        private static readonly string[] PlaneSounds =
            { "PROP.RAW", "FLYBY.RAW", "FLYBY2.RAW", "FLYBY3.RAW", "flyby4.raw", "flyby5.raw" };
        private int Season => App?.Session?.World.Clock.Season ?? 0;
        private string Lib(int season) => $"room/abend{season}.gli";
        protected override string Library => Lib(Season);
        protected override string Background => "NACHT";

        protected override void OnRoomEnter()
        {
            var clock = Clock;
            if (clock == null) return;
            _lastHour = clock.Hour;
            _nightSeason = Season;
            // One entry in three plays a sound: the birds clip up to and including 17:00,
            // otherwise the Hupe clip.
            if (_rng.Next(3) == 0)
                PlayOne(clock.Time <= OpenAT.Sim.Core.GameClock.At(17, 0)
                    ? "SOUND/BIRDS.RAW" : "SOUND/Hupe.raw");
        }

        private void PlayOne(string path)
        {
            if (UnityEngine.Time.unscaledTime < _busyUntil) return;
            var clip = Assets.Sound(path);
            if (clip == null) return;
            App.Audio.Play(path, 1f);
            _busyUntil = UnityEngine.Time.unscaledTime + clip.length;
        }

        protected override void Hotspots(InputState input) => App.Ui.Cursor = CursorLook.Wait;
        protected override void Leave() { }

        public override void Animate(float dt)
        {
            var clock = Clock;
            if (clock == null || clock.Hour == _lastHour) return;
            int h = clock.Hour;
            _lastHour = h;
            // Four hours in five play nothing, except at 06 where one in three of those plays
            // hahn. Of the remaining hours, two in three play a random plane sound and the other
            // third an ambient set chosen by hour.
            if (_rng.Next(5) != 0) { if (h == 6 && _rng.Next(3) == 0) PlayOne("SOUND/hahn.raw"); return; }
            if (_rng.Next(3) < 2) { PlayOne("SOUND/" + PlaneSounds[_rng.Next(PlaneSounds.Length)]); return; }
            // Hours 03 to 05 and 07 to 09 match no set, so nothing plays then.
            string[] s = h >= 10 && h <= 21 ? new[] { "chilp.raw", "Chilp2.raw", "Bark.raw" }
                : h >= 22 || h <= 2 ? new[] { "Eule.raw", "loon.raw", "zirpen.raw" }
                : h == 6 ? new[] { "hahn.raw" } : null;
            if (s != null) PlayOne("SOUND/" + s[_rng.Next(s.Length)]);
        }

        // Day layer weight 0..8: full from 08 to 19, dark from 23 to 04,
        // ramping over three hours at dawn and at dusk.
        public static int DayWeight(int hour, int minute)
        {
            if (hour >= 8 && hour <= 19) return 8;
            if (hour <= 4 || hour >= 23) return 0;
            // Dawn ramp across 05:00 to 07:59 in whole steps: 06:30 gives (60+30)*8/180 = 4.
            if (hour >= 5 && hour <= 7) return ((hour - 5) * 60 + minute) * 8 / (3 * 60);
            // Dusk ramp down from 8 at 20:00: 21:00 gives 8 - 480/180 = 6, and 22:59 gives 1.
            return 8 - ((hour - 20) * 60 + minute) * 8 / (3 * 60);
        }

        protected override void DrawRoom(Screen2D s)
        {
            var clock = Clock;
            if (clock == null) return;
            string lib = Lib(Season);
            int w = DayWeight(clock.Hour, clock.Minute);
            int x = RX;
            s.Draw(Assets.Texture(Lib(_nightSeason >= 0 ? _nightSeason : Season), "NACHT"), x, 0);
            // Alpha is w*255/8, so weight 4 draws the day layer at 127 of 255.
            if (w > 0) s.Draw(Assets.Texture(lib, "AIRPORT"), x, 0,
                new UnityEngine.Color32(255, 255, 255, (byte)(w * 255 / 8)));
        }
    }
}
