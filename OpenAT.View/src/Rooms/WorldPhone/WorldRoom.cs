using OpenAT.Formats;
using OpenAT.Sim;
using OpenAT.View.Render;
using OpenAT.View.Rooms.Framework;
using OpenAT.View.Rooms.Planner;
using OpenAT.View.Screens;
using UnityEngine;

namespace OpenAT.View.Rooms.WorldPhone
{
    /// <summary>
    /// The world network room - "room/world.gli", background "WORLD", room 117,
    /// with a globe view, a rotating sender animation and a blinking light.
    /// </summary>
    [Room(RoomIds.World)]
    [ScreenName("world")]
    public sealed class WorldRoom : RoomScreen
    {
        private static readonly Vector2Int GlobeOrigin = new Vector2Int(100, 20);

        /// <summary>Target city; -1 = fall back to the home city.</summary>
        public static int City = -1;

        /// <summary>Owner index; -1 = unset.</summary>
        public static int Owner = -1;

        private const string Lib = "room/world.gli";
        private GlobeView _globe;
        private FrameAnimation _sender;                 // the rotating sender
        private float _lightTimer;
        private bool _lightOn;

        protected override string Library => Lib;
        protected override string Background => "WORLD";

        /// <summary>The target city as an index into the world's city table:
        /// City when it is in range, otherwise the home city; -1 without a
        /// world.</summary>
        public static int CityIndex(World w)
        {
            if (w == null) return -1;
            // An out-of-range City is ignored rather than failing.
            if (City >= 0 && City < w.Data.Cities.Count) return City;
            return w.CityIndex(w.HomeCity);
        }

        private World W => App.Session?.World;

        protected override void OnCreate()
        {
            // The globe faces the target city, as the planner turns its globe to a city.
            _globe = new GlobeView(Assets, "gli/EarthAll.lbm") { Alpha = GlobeView.TargetFor(W.Data.Cities.All[CityIndex(W)].GlobeX) };
            Debug.Log("OpenAT: world globe turned to " + _globe.Alpha);
            _sender = new FrameAnimation(Lib, "SENDER", 8, AnimMode.Repeat, 0, 2, 0, null, true, 1, 2);
        }

        protected override void OnLeaveRoom()
        {
            _globe?.Dispose();
            App.Advisors.NoComments();
        }

        public override void Animate(float dt)
        {
            _sender?.Update(dt, App.Audio);
            _lightTimer -= dt;
            if (_lightTimer <= 0)
            {
                _lightOn = !_lightOn;
                _lightTimer = _lightOn ? 0.1f : 0.5f;       // 0.1 s on, 0.5 s off
            }
        }

        protected override void DrawRoom(Screen2D s)
        {
            int rx = RX;
            var centre = GlobeOrigin + GlobeView.CentreOffset;
            _globe.Draw(s, new Vector2Int(rx + centre.x, centre.y));
            _sender.Draw(s, Assets, rx + 500, 40);
            if (_lightOn) s.Draw(Assets.Texture(Lib, "LIGHT"), rx + 540, 20);
        }
    }
}
