using UnityEngine;

namespace OpenAT.View.Airport
{
    /// <summary>A picture of the hall with its size: a brick, a person frame, a plane part.</summary>
    public sealed class HallSprite
    {
        public Texture2D Tex;
        public int W, H;
    }
}
