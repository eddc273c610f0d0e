// Stand-in for the Unity engine (the UI presenter's components: holders only), written from the callers in OpenAT.View.
namespace UnityEngine
{
    public enum RenderMode { ScreenSpaceOverlay }

    public sealed class Canvas : Component
    {
        public RenderMode renderMode { get; set; }
        public int sortingOrder { get; set; }
        internal override bool NeedsRectTransform => true;
    }

    public sealed class RectTransform : Transform
    {
        /// <summary>
        /// Anchors start at zero in this stub; a new Unity RectTransform starts them at (0.5, 0.5).
        /// </summary>
        public Vector2 anchorMin { get; set; }
        public Vector2 anchorMax { get; set; }
        public Vector2 offsetMin { get; set; }
        public Vector2 offsetMax { get; set; }
    }
}

namespace UnityEngine.UI
{
    public class Graphic : Component
    {
        public Color color { get; set; } = Color.white;
        public bool raycastTarget { get; set; } = true;
        internal override bool NeedsRectTransform => true;
    }

    public sealed class RawImage : Graphic
    {
        public Texture texture { get; set; }
    }

    public sealed class CanvasScaler : Component
    {
        internal override bool NeedsRectTransform => true;
    }

    public sealed class AspectRatioFitter : Component
    {
        public enum AspectMode { None, FitInParent }
        public AspectMode aspectMode { get; set; }
        public float aspectRatio { get; set; } = 1f;
        internal override bool NeedsRectTransform => true;
    }
}
