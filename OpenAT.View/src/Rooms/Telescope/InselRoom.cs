using OpenAT.Formats;
using OpenAT.Sim;
using OpenAT.View.Boot;
using OpenAT.View.Rooms.Framework;
using OpenAT.View.Screens;
using UnityEngine;

namespace OpenAT.View.Rooms.Telescope
{
    /// <summary>
    /// The island panorama. Each player's rocket parts stand on the island and are
    /// mirrored in the rippling water. A boat crosses the water, and a bird flies over.
    /// </summary>
    [Room(RoomIds.Insel)]
    [ScreenName("insel")]
    public sealed class InselRoom : TelescopeRoom
    {
        private const string L = "room/insel.gli";
        private const int WaterY = 232, WaterH = 208;

        /// <summary>Where each player's rocket parts are drawn.</summary>
        private static readonly Vector2Int[] Anchor =
        {
            new(115, 82), new(406, 83), new(738, 87), new(1048, 86)
        };

        /// <summary>Bottom-left of each player's mirrored rocket parts in the reflection layer.</summary>
        private static readonly Vector2Int[] RefAnchor =
        {
            new(115, 164), new(406, 155), new(738, 163), new(1048, 172)
        };

        // order in which the rocket parts are layered
        private static readonly int[] DrawOrder = { 0, 1, 2, 3, 9, 4, 6, 5, 8, 7 };

        /// <summary>Sprite digit per rocket-part bit.</summary>
        private static readonly int[] PartDigit = { 0, 1, 2, 3, 5, 7, 6, 9, 8, 4 };
        /// <summary>
        /// Shared parts use player number 0 in their sprite name.
        /// </summary>
        private static readonly bool[] Shared = { true, true, false, true, false, false, false, true, false, false };

        /// <summary>Part sprite name: ROCK, then the player number (0 for shared parts) and the part digit; R in front for the reflection.</summary>
        private static string PartName(int player, int bit, bool reflection)
        {
            string part = Shared[bit] ? "ROCK0" + PartDigit[bit] : "ROCK" + player + PartDigit[bit];
            // The reflection of bit 6 for players 2 and 3 uses player 1's sprite.
            if (reflection && bit == 6 && player >= 2) part = "ROCK16";
            return reflection ? "R" + part : part;
        }

        protected override string Lib => L;
        protected override string Library => L;
        protected override string? Background => null;
        protected override bool Panorama => true;

        private Texture2D? _reflex;
        /// <summary>
        /// int.MinValue ensures the first draw builds the reflection.
        /// </summary>
        private int _reflexSig = int.MinValue;
        private readonly System.Random _rng = new();
        private float _boatStart, _birdStart, _birdY = 22;
        private bool _gliding;

        protected override void OnCreate()
        {
            float now = Time.unscaledTime;
            _boatStart = now;
            // The bird first appears 2 to 7 seconds after creation.
            _birdStart = now + 2 + (float)_rng.NextDouble() * 5;
        }

        protected override void OnRoomEnter()
        {
            base.OnRoomEnter();
            // Background sound effect for this room; the arguments are passed to the framework as
            // given.
            SetBackgroundFx(0, "moeve.raw", 50000, 0, 100);
            // The wave loop starts only when the ambience volume preference is above zero.
            if (PlayerPrefs.GetFloat("OpenAT.AmbienceVolume", 1f) > 0f)
                _waves = App.Audio.PlayLoop("SOUND/wellen.raw", 0.5f);
        }


        protected override void OnLeaveRoom()
        {
            App.Audio.StopLoop(_waves);
            _waves = null;
            // The reflection texture is built per visit and released on leaving.
            if (_reflex != null) Object.Destroy(_reflex);
            _reflex = null;
        }

        private int Signature()
        {
            if (W is not { } w) return 0;
            int h = 17;
            foreach (var p in w.Players)
                h = h * 31 + (p.IsOut ? -1 : p.Counters.RocketFlags);
            return h;
        }

        /// <summary>
        /// Composes the water reflection layer. It holds the mirrored scene, each player's
        /// mirrored parts standing on their anchors, and then the mirrored island.
        /// </summary>
        private void BuildReflection()
        {
            // The 1280-wide layer matches the scene strip; the height is the water area below
            // WaterY.
            var layer = new Bitmap16(1280, WaterH);
            void Blit(string name, int x, int y)
            {
                var b = Assets.Bitmap(L, name);
                if (b == null) return;
                for (int row = 0; row < b.Height; row++)
                {
                    int dy = y + row;
                    if (dy < 0 || dy >= layer.Height) continue;
                    for (int col = 0; col < b.Width; col++)
                    {
                        int dx = x + col;
                        if (dx < 0 || dx >= layer.Width) continue;
                        ushort px = b.Pixels[row * b.Width + col];
                        // Pixel value 0 is transparent, so later blits layer over earlier ones.
                        if (px != 0) layer.Pixels[dy * layer.Width + dx] = px;
                    }
                }
            }
            Blit("REFLEX", 0, 0);
            if (W is { } w)
                for (int p = 0; p < System.Math.Min(4, w.Players.Length); p++)
                {
                    var pl = w.Players[p];
                    if (pl.IsOut) continue;
                    int fl = pl.Counters.RocketFlags;
                    foreach (int i in DrawOrder)
                    {
                        if ((fl & (1 << i)) == 0) continue;
                        string name = PartName(p, i, true);
                        var b = Assets.Bitmap(L, name);
                        // Parts are bottom-aligned on the reflection anchor, so taller parts reach
                        // higher up the layer.
                        if (b != null) Blit(name, RefAnchor[p].x, RefAnchor[p].y - b.Height);
                    }
                }
            // The mirrored island goes last and covers the parts' reflections where they overlap.
            Blit("REFINSEL", 10, 4);
            if (_reflex != null) Object.Destroy(_reflex);
            // Destroying the old texture first stops a leak on every signature change.
            _reflex = GameAssets.ToTexture(layer, "insel-reflex", repeat: true);
        }

        /// <summary>Horizontal shift of a row of rippled water at the given time in milliseconds.</summary>
        private static int Ripple(float ms, int row)
            => (int)(System.Math.Sin((ms + System.Math.Sin(row / 10.0) * 2400) / 500) * 7);

        private void DrawRippled(Render.Screen2D s, Texture2D tex, int x, int y, float ms, int phase)
        {
            for (int row = 0; row < tex.height; row++)
                s.Draw(tex, x + Ripple(ms, row + phase), y + row,
                    new RectInt(0, row, tex.width, 1), Color.white);
        }

        public override void Animate(float dt)
        {
            base.Animate(dt);
            float now = Time.unscaledTime;
            // Each boat pass is 140 s; the next starts 2 to 7 s after the reset.
            if (now - _boatStart > 140) _boatStart = now + 2 + (float)_rng.NextDouble() * 5;
            if (now - _birdStart > 140)
            {
                _birdStart = now + 2 + (float)_rng.NextDouble() * 5;
                _birdY = 22;
                _gliding = false;
            }
            // the bird's flight roll: in the fifth frame of a flap it has a 1-in-10
            // chance to glide on wide wings; a gliding bird returns to flapping at random
            if (now > _birdStart)
            {
                _glideRoll += dt;
                // The glide roll runs at a fixed 20 Hz, so the chances per step do not depend on
                // frame rate.
                while (_glideRoll >= 0.05f)
                {
                    _glideRoll -= 0.05f;
                    int frame = (int)((now - _birdStart) * 10) % 8;
                    if (!_gliding && frame == 4 && _rng.Next(10) == 0) _gliding = true;
                    else if (_gliding && _rng.Next(7) == 0) _gliding = false;
                }
                // _birdY is reset to 22 only when a new flight starts.
                if (_gliding) _birdY += 4 * dt; // sinks 4 px/s while the wings are spread
            }
        }

        private float _glideRoll;
        private AudioSource? _waves;

        protected override void DrawScene(Render.Screen2D s, int ox)
        {
            var w = W;
            int sig = Signature();
            // The reflection is rebuilt only when the players' rocket flags or out states change.
            if (_reflex == null || sig != _reflexSig)
            {
                _reflexSig = sig;
                BuildReflection();
            }
            float now = Time.unscaledTime;
            float ms = now * 1000;

            DrawTex(s, "INSEL", ox, 0);
            DrawRippled(s, _reflex!, ox, WaterY, ms, 0);

            // the boat: once its start time has passed it sails leftwards across the water
            int boatMs = (int)((now - _boatStart) * 1000);
            bool onWater = boatMs >= 0;
            // The boat starts at x 1300, just past the strip's 1280 right edge, and moves 1 px per
            // 80 ms, 12.5 px/s.
            int bx = 1300 - boatMs / 80;
            // Drifts up 1 px per 60 px travelled left, e.g. bx 680 gives by 254.
            int by = 232 + 32 + (bx - 1280) / 60;
            var ref0 = Tex("BOATM");
            if (onWater && ref0 != null)
                DrawRippled(s, ref0, ox + bx - 14, by + 61, ms, by + 61 - WaterY);

            if (w != null)
                for (int p = 0; p < System.Math.Min(4, w.Players.Length); p++)
                {
                    var pl = w.Players[p];
                    if (pl.IsOut) continue;
                    int fl = pl.Counters.RocketFlags;
                    foreach (int i in DrawOrder)
                        if ((fl & (1 << i)) != 0)
                            DrawTex(s, PartName(p, i, false), ox + Anchor[p].x, Anchor[p].y);
                }

            if (onWater)
            {
                DrawTex(s, "BOAT", ox + bx, by);
                string w0 = "BOATW0";
                // The wake cycles frames BOATW01..03, changing every 100 ms.
                int frame = (boatMs / 100) % 3 + 1;
                var wake = Tex(w0 + frame);
                // The wake is drawn at half opacity.
                if (wake != null) s.Draw(wake, ox + bx, by + 57, new Color32(255, 255, 255, 128));
            }

            var front = Tex("FRONT");
            if (front != null) s.Draw(front, ox, CanvasHeight - front.height);

            // the bird flies across from x 0 at 40 px/s
            if (now > _birdStart)
            {
                float age = now - _birdStart;
                int frame = _gliding ? 4 : (int)(age * 10) % 8;
                // 1000/25 gives 40 px/s; frames VOGEL01..08 at 10 fps, and VOGEL05 is held while
                // gliding.
                DrawTex(s, "VOGEL0" + (frame + 1), ox + (int)(age * 1000 / 25), (int)_birdY);
            }
        }
    }
}
