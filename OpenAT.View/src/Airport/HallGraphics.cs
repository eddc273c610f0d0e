using System;
using System.Collections.Generic;
using OpenAT.Formats;
using OpenAT.Sim.Hall;
using OpenAT.View.Boot;
using UnityEngine;

namespace OpenAT.View.Airport
{
    /// <summary>
    /// The hall's pictures for one hall data set and season: the bricks, the person frames and
    /// their shadows, and the standard hall sprites (logos, moods, plane parts), read from the
    /// install's GLI libraries through <see cref="GameAssets"/>. Bricks come from the season's
    /// brick library (brick.csv's "glbrick" + season, season 0's when the season has none, as
    /// <see cref="HallData.Load"/> reads their sizes), persons and shadows from the clan library,
    /// the standard sprites from the standard library and, for plane parts, the plane library.
    /// A picture the install lacks is the blank <see cref="GameAssets.Missing"/> placeholder.
    /// Every sprite is made once and kept until <see cref="Dispose"/>.
    /// </summary>
    public sealed class HallGraphics : IDisposable
    {
        const string ClanLib = "gli/glclan.gli";
        const string StdLib = "gli/glstd.gli";
        const string PlaneLib = "gli/glplanes.gli";

        readonly GameAssets _assets;
        readonly HallData _data;
        readonly string _brickLib;
        readonly Dictionary<string, HallSprite> _sprites = new Dictionary<string, HallSprite>();
        HallSprite _missing;

        public HallGraphics(GameAssets assets, HallData data, int season)
        {
            _assets = assets;
            _data = data;
            string own = "gli/glbrick" + season + ".gli";
            _brickLib = assets.Install.Find(own) != null ? own : "gli/glbrick0.gli";
        }

        /// <summary>Loads the pictures the layout shows, ahead of the first frame: the bricks it
        /// places, the horizon, and the persons of the clans in game today (the players and the
        /// other kinds always, customers by their bit in <paramref name="todayInGame"/>).</summary>
        public void Preload(HallLayout layout, int todayInGame)
        {
            foreach (Build b in layout.Builds)
                PreloadBrick(b.Brick);
            for (int id = 5000; id <= 5006; id++)
                PreloadBrick(_data.Brick(id));
            int bit = 0;
            foreach (ClanDef c in _data.Clans)
            {
                if (c == null) continue;
                // Customer k (in slot order, suitcases left out) is in game with bit k.
                if (ClanType.IsCustomer(c.Type) && c.Type != ClanType.Suitcase
                    && (bit >= 32 || (todayInGame >> bit++ & 1) == 0))
                    continue;
                for (int slot = 0; slot < ClanDef.Slots; slot++)
                {
                    for (int f = 0; f < c.FrameCount(slot); f++)
                        PersonFrame(c, slot, f);
                    foreach (string s in c.Shadows[slot] ?? Array.Empty<string>())
                        Shadow(s);
                }
            }
        }

        void PreloadBrick(BrickDef b)
        {
            if (b == null || b.IsRune) return;
            foreach (string f in b.Frames)
                Brick(f, b.NonTrans == 1);
        }

        /// <summary>A brick frame by name, opaque or with clear pixels transparent.</summary>
        public HallSprite Brick(string frame, bool opaque) => Get(_brickLib, frame, opaque);

        /// <summary>A standard hall sprite by name; plane parts (P2D_) the standard library
        /// lacks come from the plane library.</summary>
        public HallSprite Std(string name)
        {
            string lib = name != null && name.StartsWith("P2D_", StringComparison.Ordinal)
                && !_assets.Has(StdLib, name) ? PlaneLib : StdLib;
            return Get(lib, name, false);
        }

        /// <summary>Frame <paramref name="frame"/> of the clan's animation slot; null where the
        /// clan has no such frame.</summary>
        public HallSprite PersonFrame(ClanDef clan, int slot, int frame)
        {
            string[] frames = clan != null && (uint)slot < ClanDef.Slots ? clan.Phases[slot] : null;
            if (frames == null || (uint)frame >= (uint)frames.Length) return null;
            return Get(ClanLib, frames[frame], false);
        }

        /// <summary>A person's shadow frame by name.</summary>
        public HallSprite Shadow(string frame) => Get(ClanLib, frame, false);

        HallSprite Get(string lib, string name, bool opaque)
        {
            if (string.IsNullOrEmpty(name)) return null;
            string key = (opaque ? "o|" : "k|") + lib + "|" + name;
            if (_sprites.TryGetValue(key, out HallSprite s)) return s;
            Bitmap16 b = _assets.Bitmap(lib, name);
            s = b == null ? Missing
                : new HallSprite { Tex = GameAssets.ToTexture(b, lib + "|" + name, !opaque), W = b.Width, H = b.Height };
            return _sprites[key] = s;
        }

        HallSprite Missing => _missing ??= new HallSprite
        {
            Tex = _assets.Missing, W = _assets.Missing.width, H = _assets.Missing.height,
        };

        /// <summary>Destroys the textures made here and drops the brick and clan libraries.</summary>
        public void Dispose()
        {
            foreach (HallSprite s in _sprites.Values)
                if (s != _missing && s.Tex != null) UnityEngine.Object.Destroy(s.Tex);
            _sprites.Clear();
            _assets.Unload(_brickLib);
            _assets.Unload(ClanLib);
        }
    }
}
