/*
 * Runs decorative planes, up to ten at once, that start crossing the screen once input has been
 * idle long enough. Update resets the idle count on any input, then steps the simulation in fixed
 * 0.05-second ticks. Tick moves the planes, nudges them away from a given Y and launches new ones.
 * Draw assembles each plane from nose, repeated body, tail and engine bitmaps. All state is
 * static, so every screen calling these methods shares the same planes, idle count and texture
 * cache.
 */
using System;
using UnityEngine;
using OpenAT.Sim;
using OpenAT.View.Boot;
using OpenAT.View.Render;
using OpenAT.View.UI;

namespace OpenAT.View.Screens
{
    public static class KlackerPlanes
    {
        /// <summary>
        /// Indexed by the part constants below and by the logo arithmetic in Draw, so the order of
        /// the names matters.
        /// </summary>
        static readonly string[] Names = { "999SB", "999SV", "999SR", "999SG", "FLUG07", "FLUG08", "FLUG09", "FLUG10", "FLUG11", "FLUGB01", "FLUGB02", "FLUGB03", "FLUGB06", "FLUGB07", "FLUGV01", "FLUGV02", "FLUGV03", "FLUGV06", "FLUGV07", "FLUGR01", "FLUGR02", "FLUGR03", "FLUGR06", "FLUGR07", "FLUGG01", "FLUGG02", "FLUGG03", "FLUGG06", "FLUGG07", "FLUGB08", "FLUGB99", "FLUGB98", "FLUG12" };
        const string Lib = "gli/glplanes.gli";

        const int EngLeft1 = 4, EngRight2 = 5, EngLeft2 = 6, BaseTailLeft = 29, BaseNoseLeft = 30, BaseBody = 31, EngRight1 = 32;

        /// <summary>
        /// Agrees with the 0.05-second step that Update hardcodes.
        /// </summary>
        public const float TicksPerSecond = 20f;

        /// <summary>
        /// A Size of -1 marks a free slot; otherwise Size is the number of body segments drawn. Dir
        /// is the X step per tick, either -10 or +10.
        /// </summary>
        sealed class Plane { public int Dir, Logo; public int X, Y, Size = -1; }
        static readonly Plane[] Planes = NewPlanes();
        static Plane[] NewPlanes() { var a = new Plane[10]; for (int i=0;i<a.Length;i++) a[i] = new Plane(); return a; }

        static readonly System.Random Rng = new System.Random();
        public static int IdleTicks;
        /// <summary>
        /// Lets Update run only once per rendered frame, even if several callers pump it.
        /// </summary>
        static int _frame = -1;
        static float _acc;
        /// <summary>
        /// Starts at an impossible mouse position so the first Update counts as input.
        /// </summary>
        static Vector2Int _lastMouse = new Vector2Int(int.MinValue, 0);

        public static void Reset() { foreach (var p in Planes) p.Size = -1; IdleTicks = 0; }

        public static int Flying { get { int n = 0; foreach (var p in Planes) if (p.Size != -1) n++; return n; } }

        public static void Update(InputState input, float dt, int screenWidth, int avoidY)
        {
            if (_frame == Time.frameCount) return;
            _frame = Time.frameCount;

            if (input.Mouse != _lastMouse || input.AnyKeyOrClick || input.Backspace || input.Tab
                || input.F1 || input.F2 || input.F3 || input.F4
                || input.LeftPressed || input.RightPressed || input.UpPressed || input.DownPressed)
                IdleTicks = 0;
            _lastMouse = input.Mouse;

            _acc += dt;
            int n = 0;
            // Runs at most eight ticks per call. For example, a dt of 0.12 runs two ticks and
            // carries 0.02 forward. A backlog still over one second after the cap is dropped
            // rather than replayed.
            while (_acc >= 0.05f && n++ < 8) { _acc -= 0.05f; Tick(screenWidth, avoidY); }
            if (_acc > 1f) _acc = 0;
        }

        public static void Tick(int screenWidth, int avoidY)
        {
            IdleTicks++;
            foreach (var p in Planes) if (p.Size != -1)
            {
                p.X += p.Dir;
                // Right-movers are freed past the right edge. Left-movers are freed once X falls
                // below -190 minus 35 per body segment, the X that right-movers spawn at.
                if (p.Dir > 0 && p.X > screenWidth) p.Size = -1;
                if (p.Dir < 0 && p.X < -190 - p.Size * 35) p.Size = -1;
                // Within a band from 100 above to 20 below the plane's Y, Y drops by 4 when avoidY
                // is above Y - 50 and rises by 4 when it is below. The second test reads the
                // already changed Y.
                if (avoidY > p.Y - 100 && avoidY < p.Y + 20)
                {
                    if (avoidY > p.Y - 50) p.Y -= 4;
                    if (avoidY < p.Y - 50) p.Y += 4;
                }
            }

            int c = IdleTicks;
            // Launch chances come every 50 ticks once the idle count passes 600, with extra ones
            // every 44 past 800 and every 47 past 1100. At most one plane is launched per tick.
            if (c > 600 && c % 50 == 0 || c > 800 && c % 44 == 0 || c > 1100 && c % 47 == 0)
            {
                foreach (var p in Planes) if (p.Size == -1)
                {
                    p.Dir = Rng.Next(2) * 20 - 10;
                    p.Logo = Rng.Next(4);
                    // Longer idle allows longer planes. At c = 700 the bound is 120 / 30 + 1 = 5,
                    // so Size is 0 to 4, and it is capped at 7.
                    p.Size = Mathf.Min(7, Rng.Next((c - 580) / 30 + 1));
                    p.Y = Rng.Next(400) + 80;
                    p.X = p.Dir < 0 ? screenWidth : -190 - p.Size * 35;
                    break;
                }
            }
        }

        static readonly System.Collections.Generic.Dictionary<int, Texture2D> Tex = new();
        static GameAssets _assets;
        static Texture2D Bm(GameAssets assets, int index)
        {
            // Switching to another GameAssets instance drops every cached texture. A missing
            // bitmap is cached as null, so it is looked up only once per instance.
            if (!ReferenceEquals(_assets, assets)) { Tex.Clear(); _assets = assets; }
            if (Tex.TryGetValue(index, out var t)) return t;
            var bm = assets.Bitmap(Lib, Names[index]);
            t = bm == null ? null : GameAssets.ToTexture(bm, "klacker plane " + Names[index], true);
            Tex[index] = t;
            return t;
        }
        static int W(GameAssets a, int i) => Bm(a, i)?.width ?? 0;
        static int H(GameAssets a, int i) => Bm(a, i)?.height ?? 0;
        static void Blit(Screen2D s, GameAssets a, int index, int x, int y) { var t = Bm(a, index); if (t != null) s.Draw(t, x, y); }

        public static void Draw(Screen2D s, GameAssets a)
        {
            if (a == null) return;
            foreach (var p in Planes)
            {
                if (p.Size == -1) continue;
                int x = p.X, y = p.Y;
                // Each logo owns five consecutive names starting at index 9: +0 to +2 are the
                // left-facing nose, body and tail, and +3 and +4 are the right-facing ends.
                int logo = 9 + p.Logo * 5;
                // Engines are positioned from the midpoint of the body run, using the width of
                // bitmap 10 times Size.
                int halfLen = W(a, 10) * p.Size / 2;
                // Left-facing planes are built rightwards from X: nose, then Size body segments,
                // then the tail. Logo overlays are drawn only when Logo is above 0.
                if (p.Dir < 0)
                {
                    Blit(s, a, BaseNoseLeft, x, y - H(a, 9));
                    if (p.Logo > 0) Blit(s, a, logo, x, y - H(a, 9));
                    x += W(a, logo);
                    for (int i = 0; i < p.Size; i++)
                    {
                        Blit(s, a, BaseBody, x, y - H(a, 10));
                        if (p.Logo > 0) Blit(s, a, logo + 1, x, y - H(a, 10));
                        x += W(a, logo + 1);
                    }
                    Blit(s, a, EngLeft1, x - halfLen - W(a, EngLeft1) / 2 + 60, y - 118);
                    Blit(s, a, BaseTailLeft, x, y - H(a, 11) + 19);
                    if (p.Logo > 0) Blit(s, a, logo + 2, x, y - H(a, 11) + 19);
                    Blit(s, a, EngLeft2, x - halfLen - W(a, EngLeft1) / 2 + 40, y - 48);
                }
                else
                {
                    // Right-facing planes start at X with their front end. x0 keeps that start for
                    // the second engine, and the end overlays are drawn for every logo.
                    int x0 = x;
                    int halfBody = W(a, logo + 1) * p.Size / 2;
                    Blit(s, a, EngRight1, x - 47 + halfBody, y - 119);
                    Blit(s, a, 13, x, y - H(a, 13) - BaseBody);
                    Blit(s, a, logo + 4, x, y - H(a, 13) - BaseBody);
                    x += W(a, logo + 4);
                    for (int i = 0; i < p.Size; i++)
                    {
                        Blit(s, a, BaseBody, x, y - H(a, 10));
                        if (p.Logo > 0) Blit(s, a, logo + 1, x, y - H(a, 10));
                        x += W(a, logo + 1);
                    }
                    Blit(s, a, 12, x, y - H(a, 12));
                    Blit(s, a, logo + 3, x, y - H(a, 12));
                    Blit(s, a, EngRight2, x0 + halfBody - 20, y - 46);
                }
            }
        }
    }
}
