using System;
using OpenAT.Sim.Hall;
using OpenAT.View.Boot;

namespace OpenAT.View.Airport
{
    /// <summary>
    /// The hall's pictures for one hall data set and season: the bricks, the person frames and
    /// their shadows, and the standard hall sprites (logos, moods, plane parts). Declared here for
    /// the hall screens; loading the pictures is still to come, so every lookup finds nothing and
    /// the hall is drawn without them.
    /// </summary>
    public sealed class HallGraphics : IDisposable
    {
        readonly GameAssets _assets;
        readonly HallData _data;
        readonly int _season;

        public HallGraphics(GameAssets assets, HallData data, int season)
        {
            _assets = assets;
            _data = data;
            _season = season;
        }

        /// <summary>Loads the pictures the layout shows, ahead of the first frame.</summary>
        public void Preload(HallLayout layout, int todayInGame) { }

        /// <summary>A brick frame by name, opaque or with clear pixels transparent; null when absent.</summary>
        public HallSprite Brick(string frame, bool opaque) => null;

        /// <summary>A standard hall sprite by name, or null.</summary>
        public HallSprite Std(string name) => null;

        /// <summary>Frame <paramref name="frame"/> of the clan's animation slot, or null.</summary>
        public HallSprite PersonFrame(ClanDef clan, int slot, int frame) => null;

        /// <summary>A person's shadow frame by name, or null.</summary>
        public HallSprite Shadow(string frame) => null;

        public void Dispose() { }
    }
}
