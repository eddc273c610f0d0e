/*
 * Animates and draws the outer-space panorama for up to four players. Each station is built from
 * the bits of its player's rocket flags, and each bit adds a part and its overlay at offsets from
 * that player's anchor. A station with all ten bits also runs its looping flag clip. Animate
 * advances the flag clips, spawns and moves drifting stars, and steps the saucer along random legs
 * with pauses between them. DrawScene then reads that shared state to draw everything at the
 * panorama offset.
 */
using System.Collections.Generic;
using OpenAT.Sim;
using OpenAT.View.Rooms.Framework;
using OpenAT.View.Screens;
using UnityEngine;

namespace OpenAT.View.Rooms.Telescope
{
    /// <summary>
    /// The outer-space panorama. Each player's space station shows the parts built
    /// so far. With both power and solar, the modules get their lit overlays, and a
    /// complete station shows its animated flag. Stars drift across, and a saucer
    /// flies past.
    /// </summary>
    [Room(RoomIds.WeltAll)]
    [ScreenName("weltall")]
    public sealed class WeltAllRoom : TelescopeRoom
    {
        private const string L = "room/weltall.gli";

        /// <summary>Where each player's station is drawn.</summary>
        private static readonly Vector2Int[] Anchor =
        {
            new(70, 60), new(370, 160), new(710, 60), new(1000, 100)
        };

        /// <summary>Station flag position per player.</summary>
        private static readonly Vector2Int[] FlagPos =
        {
            new(142, 63), new(442, 163), new(782, 63), new(1072, 103)
        };

        /// <summary>Flag colour letter per player.</summary>
        private static readonly string[] Colour = { "B", "G", "R", "Y" };

        protected override string Lib => L;
        protected override string Library => L;
        protected override string? Background => null;
        protected override bool Panorama => true;

        /// <summary>Station part bits in the player's rocket flags.</summary>
        private const int RingA = 1, RingB = 2, RingC = 4, Oxygen = 8, Com = 16, Main = 32,
            Living = 64, Office = 128, Power = 256, Solar = 512, All = 1023;

        /// <summary>
        /// Must run before Animate or DrawScene, since those use the flag clips and the saucer
        /// created here without null checks.
        /// </summary>
        protected override void OnCreate()
        {
            for (int p = 0; p < 4; p++)
            {
                _flags[p] = new(Assets, App.Audio, 0);
                _flags[p].Clip(0, "Flag" + Colour[p] + ".smk", 0, 0, Mood.Idle, "A9:0", 1, 1, 0, 0, true, null);
            }
            _ufo = new(Assets, App.Audio, 0);
            _ufo.Clip(0, "Ufo.smk", 0, 0, Mood.Idle, "A9:0", 1, 1, 0, 0, true, null);
            // the saucer's first flight starts three to five seconds into the visit
            _ufoWait = 3f + (float)_rng.NextDouble() * 2f;
        }

        protected override void OnLeaveRoom()
        {
            foreach (var f in _flags)
                f?.Dispose();
            _ufo?.Dispose();
        }

        /// <summary>
        /// Slots beyond the world's player list read as no flags, so their stations are skipped
        /// when drawn.
        /// </summary>
        private int Flags(int player)
            => W is { } w && player < w.Players.Length ? w.Players[player].Counters.RocketFlags : 0;

        public override void Animate(float dt)
        {
            base.Animate(dt);
            for (int p = 0; p < 4; p++)
                if ((Flags(p) & All) == All)
                    _flags[p].Update(dt);

            _ufo.Update(dt);
            _starClock += dt;
            // Once per whole second a star spawns with a one-in-three chance while fewer than 20
            // exist, at a random x from 0 to 1579 on the top edge.
            while (_starClock >= 1f)
            {
                _starClock -= 1f;
                if (_stars.Count < 20 && _rng.Next(3) == 0)
                    _stars.Add(new Star { Pos = new(_rng.Next(1580), 0), Type = _rng.Next(3) });
            }
            for (int i = _stars.Count - 1; i >= 0; i--)
            {
                var s = _stars[i];
                // StarVel is in pixels per second, so the position scales with dt; a star is
                // dropped once it falls to y 500.
                s.Pos += StarVel[s.Type] * dt;
                if (s.Pos.y >= 500) _stars.RemoveAt(i);
                else _stars[i] = s;
            }

            // During a pause only the saucer freezes; the flags and stars above have already
            // advanced this frame.
            if (_ufoWait > 0)
            {
                _ufoWait -= dt;
                return;
            }
            // Capping dt at a quarter second limits a long frame to at most five 50 ms steps, and
            // the loop also ends as soon as a new leg sets a pause.
            _ufoAcc += Mathf.Min(dt, 0.25f);
            while (_ufoAcc >= 0.05f && _ufoWait <= 0)
            {
                _ufoAcc -= 0.05f;
                _ufoPos += _ufoVel;
                // Leaving the box resets the saucer below the scene, rising 4 px per step for 140
                // steps, after a wait of 13 to 15 seconds.
                if (_ufoPos.x < -300 || _ufoPos.y < -300 || _ufoPos.x > 1580 || _ufoPos.y > 810)
                {
                    _ufoPos = new(640, 800);
                    _ufoVel = new(0, -4);
                    _ufoSteps = 140;
                    _ufoWait = 13f + (float)_rng.NextDouble() * 2f;
                    return;
                }
                if (--_ufoSteps <= 0)
                {
                    // a new random leg, one in six straight up and away, after a short pause
                    Vector2 next = _rng.Next(6) == 0
                        ? new Vector2(0, -500)
                        : new Vector2(_rng.Next(-150, 150), _rng.Next(-90, 90));
                    // The step count is the leg length divided by 12, at least 2: a straight-up
                    // leg of 500 gives 41 steps of about 12.2 px each.
                    _ufoSteps = System.Math.Max(2, (int)(next.magnitude / 12f));
                    _ufoVel = next / _ufoSteps;
                    _ufoWait = 1f + (float)_rng.NextDouble();
                }
            }
        }

        protected override void DrawScene(Render.Screen2D s, int ox)
        {
            DrawTex(s, "WELTALL", ox, 0);

            // stars spawn over a strip reaching 150 px past the scene's left edge
            foreach (var star in _stars)
                DrawTex(s, "STAR" + (star.Type + 1), ox + (int)star.Pos.x - 150, (int)star.Pos.y - 20);

            for (int p = 0; p < 4; p++)
            {
                int f = Flags(p);
                if (f == 0)
                    continue;
                int ax = ox + Anchor[p].x, ay = Anchor[p].y;
                string c = Colour[p];
                // the lit overlays need both power and solar
                bool powered = (f & (Solar | Power)) == (Solar | Power);

                // Each part draws only if its bit is set. Base and overlay are placed separately
                // relative to the anchor, and a null name skips that layer.
                void Part(int bit, string? name, int x, int y, string? overlay, int x2, int y2)
                {
                    if ((f & bit) == 0) return;
                    if (name != null) DrawTex(s, name, ax + x, ay + y);
                    if (overlay != null) DrawTex(s, overlay, ax + x2, ay + y2);
                }
                // Call order is layering order, so later parts paint over earlier ones.
                Part(RingC, "RING3", 44, 41, "RING3" + c, 88, 44);
                Part(RingB, "RING2", 49, 65, "RING2" + c, 94, 67);
                Part(RingA, "RING1", 47, 82, "RING1" + c, 89, 84);
                Part(Com, "COMM", 97, 105, powered ? "COMML" : null, 103, 116);
                Part(Oxygen, null, 0, 0, "O2" + c, 50, 31);
                Part(Office, "BUSINES", 90, 13, powered ? "BUSINESL" : null, 90, 13);
                Part(Main, "CENTRAL", 5, 4, powered ? "CENTRALL" : null, 30, 34);
                Part(Living, "LIVING", 10, 114, powered ? "LIVINGL" : null, 10, 114);
                Part(Solar, "SOLAR", 71, 36, null, 0, 0);

                if ((f & All) == All)
                    _flags[p].Draw(s, ox + FlagPos[p].x, FlagPos[p].y);
            }

            _ufo.Draw(s, ox + (int)_ufoPos.x, (int)_ufoPos.y);
        }

        private struct Star
        {
            public Vector2 Pos;
            public int Type;
        }

        private readonly List<Star> _stars = new();
        private readonly System.Random _rng = new();
        private float _starClock;
        private readonly SmackerPerson[] _flags = new SmackerPerson[4];
        private SmackerPerson _ufo = null!;
        private float _ufoWait;
        private float _ufoAcc;
        // the saucer starts offscreen below the scene
        private Vector2 _ufoPos = new(640, 800);
        private Vector2 _ufoVel = new(0, -12);
        /// <summary>
        /// The first flight climbs 50 steps of 12 px, from y 800 to y 200, before its first random
        /// leg.
        /// </summary>
        private int _ufoSteps = 50;


        private static readonly Vector2[] StarVel =
        {
            new Vector2(5, 9) * 15.625f, new Vector2(-11, 13) * 15.625f, new Vector2(18, 12) * 15.625f
        };
    }
}
