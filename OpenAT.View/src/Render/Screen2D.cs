using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.UI;

namespace OpenAT.View.Render
{
    /// <summary>
    /// The game's display: a fixed-size rasteriser.
    /// The whole game is drawn into one 640x480 render texture by immediate-mode Draw calls - the
    /// original's own idiom, so the room code ports over almost verbatim (Memo.gfx: SaveBitmap,
    /// LoadBitmap, CopyPart, DrawBitmap, OutPrint are all just clipped blits into the framebuffer).
    /// The framebuffer is then shown through a RawImage that the presenter scales to the window.
    ///
    /// With <see cref="Widescreen"/> off the frame stays 640x480. Widescreen keeps the design
    /// 640 px wide and widens the frame to the window's shape: nothing is stretched, the extra
    /// width is side space.
    /// </summary>
    public sealed class Screen2D : MonoBehaviour
    {
        /// <summary>The frame's design area: what the original game's own 640x480 drawing code assumed.
        /// Drawing is always in these units, so room layout, button positions and hit areas never change size.</summary>
        public const int BaseWidth = 640, BaseHeight = 480;
        public int Height => BaseHeight;

        /// <summary>The widest frame that is drawn; a wider window shows it fitted inside.
        /// Kept even: half of the extra width is the horizontal centring offset.</summary>
        public const int MaxWidth = 1708;
        /// <summary>X of the design area inside the current frame: (Width - 640)/2 - the horizontal
        /// centring amount. 0 for a 640-wide frame.</summary>
        public int CenterX => (Width - BaseWidth) / 2;

        /// <summary>Width of the framebuffer in the current presentation. <b>Sim-side code
        /// always uses <see cref="BaseWidth"/></b>: this is the View's rasterisation width, not game
        /// coordinates.</summary>
        public int Width { get; private set; } = BaseWidth;

        /// <summary>The framebuffer's current texel scale per unit
        /// (RT resolution ÷ logical size), computed from the RT when it is resized.</summary>
        public float DensityX { get; private set; } = 1f;
        public float DensityY { get; private set; } = 1f;

        public RenderTexture Target => _rt;

        /// <summary>A 1x1 white texture, used for filled rectangles.</summary>
        public Texture2D White => _white;

        /// <summary>Renders this frame smoothed: whole, point-filtered textures are replaced by their
        /// smoothed version (PixelArtScaler) when drawn. Reset at the start of every frame.</summary>
        public bool SmoothArt;

        /// <summary>The presentation option: <b>on</b> widens the frame to the window's shape with the
        /// design area centred; <b>off</b> keeps the fixed 4:3 frame.</summary>
        public bool Widescreen = true;

        // ---------------------------------------------------------------- setup

        private void Awake()
        {
            _linear = QualitySettings.activeColorSpace == ColorSpace.Linear;
            _material = new Material(Resources.Load<Shader>("OpenATSprite")) { hideFlags = HideFlags.HideAndDontSave };
            _cmd = new CommandBuffer { name = "OpenAT Screen2D" };
            _mesh = new Mesh { hideFlags = HideFlags.HideAndDontSave };
            _mesh.MarkDynamic();
            _props = new MaterialPropertyBlock();

            _white = new Texture2D(1, 1, TextureFormat.RGBA32, false) { filterMode = FilterMode.Point };
            _white.SetPixel(0, 0, Color.white);
            _white.Apply();

            CreatePresenter();
            Resize();
        }

        /// <summary>An overlay Canvas that shows the framebuffer over a black background, fitted to the
        /// window at the frame's aspect ratio.</summary>
        private void CreatePresenter()
        {
            var canvas = new GameObject("OpenAT Screen", typeof(Canvas), typeof(CanvasScaler)).GetComponent<Canvas>();
            canvas.transform.SetParent(transform, false);
            canvas.renderMode = RenderMode.ScreenSpaceOverlay;
            canvas.sortingOrder = -100;

            var bg = new GameObject("Background", typeof(RawImage)).GetComponent<RawImage>();
            bg.transform.SetParent(canvas.transform, false);
            bg.color = Color.black;
            Stretch((RectTransform)bg.transform);

            _image = new GameObject("Framebuffer", typeof(RawImage), typeof(AspectRatioFitter)).GetComponent<RawImage>();
            _image.transform.SetParent(canvas.transform, false);
            _image.raycastTarget = false;
            Stretch((RectTransform)_image.transform);
            _fitter = _image.GetComponent<AspectRatioFitter>();
            _fitter.aspectMode = AspectRatioFitter.AspectMode.FitInParent;
        }

        private static void Stretch(RectTransform rt)
        {
            rt.anchorMin = Vector2.zero; rt.anchorMax = Vector2.one;
            rt.offsetMin = rt.offsetMax = Vector2.zero;
        }

        private RenderTexture _rt;
        private RawImage _image;
        private AspectRatioFitter _fitter;
        private Material _material;
        private CommandBuffer _cmd;
        private Mesh _mesh;
        private MaterialPropertyBlock _props;
        private Texture2D _white;
        private RectInt _clip;
        private static bool _linear;
        private float _tX, _tY, _tScale = 1f;             // logical transform (sub-pixel placement)
        private readonly List<Vector3> _verts = new List<Vector3>(4096);
        private readonly List<Vector2> _uvs = new List<Vector2>(4096);
        private readonly List<Color> _colors = new List<Color>(4096);
        private readonly List<Batch> _batches = new List<Batch>(64);
        private readonly Stack<RectInt> _clipStack = new Stack<RectInt>();
        private Color _clear = Color.black;

        // ---------------------------------------------------------------- framebuffer

        /// <summary>The intended frame width for the current window: BaseWidth with <see cref="Widescreen"/>
        /// off; otherwise the window's width at a height of BaseHeight, kept even and clamped between
        /// BaseWidth and MaxWidth.</summary>
        private int DesiredWidth()
        {
            if (!Widescreen || Screen.height <= 0) return BaseWidth;
            // Window height scaled to 480 logical rows gives the frame width; "& ~1" clears the
            // low bit so the width stays even and CenterX is a whole number. Example: a 1920x1080
            // window gives 1920*480/1080 = 853.3, rounded to 853, made even as 852.
            int wide = Mathf.RoundToInt(Screen.width * (float)BaseHeight / Screen.height) & ~1;
            return Mathf.Clamp(wide, BaseWidth, MaxWidth);
        }

        /// <summary>Rebuilds the framebuffer at the window's resolution when the window changes,
        /// and sets the texel density.</summary>
        private void Resize()
        {
            int w = DesiredWidth();
            // Pixels per logical unit, never below 1: the smaller of the two fits to the window.
            // Example: 852 wide in a 1920x1080 window gives min(2.25, 2.25) = 2.25, so the
            // framebuffer is 1917x1080.
            float presScale = Screen.height > 0 && Screen.width > 0
                ? Mathf.Max(1f, Mathf.Min((float)Screen.width / w, Screen.height / (float)BaseHeight)) : 1f;
            // Safety clamp: keep the RT within GPU texture size limits.
            int rw = Mathf.Min(Mathf.RoundToInt(w * presScale), 1 << 14);
            int rh = Mathf.Min(Mathf.RoundToInt(BaseHeight * presScale), 1 << 14);
            // Recreating the texture every frame would be costly, so nothing happens until the
            // width or the pixel size changes.
            if (_rt != null && Width == w && _rt.width == rw && _rt.height == rh) return;
            if (_rt != null) { _rt.Release(); Destroy(_rt); }
            Width = w;
            // The densities can differ slightly from each other because of rounding and the clamp
            // to the texture size limit; each axis keeps its own value so ToDevice lands on the
            // framebuffer's exact edges.
            DensityX = rw / (float)w;
            DensityY = rh / (float)BaseHeight;
            _rt = new RenderTexture(rw, rh, 0, RenderTextureFormat.ARGB32)
            {
                filterMode = FilterMode.Point,
                wrapMode = TextureWrapMode.Clamp,
                name = "OpenAT framebuffer",
            };
            _rt.Create();
            _image.texture = _rt;
            // The fitter takes the logical shape, not the framebuffer shape, so the window shows
            // the frame without distortion.
            _fitter.aspectRatio = (float)w / BaseHeight;
        }

        /// <summary>Starts a frame and clears the clip stack. Also resets the logical transform to identity
        /// to prevent stale state from prior frames or callers from corrupting coordinates.</summary>
        public void BeginFrame(Color clear)
        {
            // This runs before Resize and the clip reset. FullClip reads _rt, so the clip is only
            // set once Resize has finished.
            ResetTransform();
            Resize();
            _clear = clear;
            _verts.Clear(); _uvs.Clear(); _colors.Clear(); _batches.Clear();
            _clipStack.Clear();
            // The clip is held in framebuffer pixels, not logical units.
            _clip = FullClip;
            SmoothArt = false;
        }

        private RectInt FullClip => new RectInt(0, 0, _rt.width, _rt.height);

        /// <summary>Uploads the frame geometry and draws it into the framebuffer.</summary>
        public void EndFrame()
        {
            _cmd.Clear();
            _cmd.SetRenderTarget(_rt);
            _cmd.ClearRenderTarget(true, true, _clear);
            // Top and bottom are swapped so that y grows downwards, matching the drawing code's
            // top-left origin.
            Matrix4x4 proj = Matrix4x4.Ortho(0, _rt.width, _rt.height, 0, -1, 1);
            _cmd.SetViewProjectionMatrices(Matrix4x4.identity, proj);
            if (_verts.Count > 0)
            {
                _mesh.Clear();
                // 16-bit indices can only reach 65535 vertices, so a larger frame needs 32-bit
                // indices.
                _mesh.indexFormat = _verts.Count > 65000 ? IndexFormat.UInt32 : IndexFormat.UInt16;
                _mesh.SetVertices(_verts);
                _mesh.SetUVs(0, _uvs);
                _mesh.SetColors(_colors);
                // Each run of quads that share a texture becomes its own submesh and draw call,
                // and the runs keep their draw order.
                _mesh.subMeshCount = _batches.Count;
                // SetTriangles copies the indices, so one scratch list serves every batch.
                var tris = new List<int>();
                for (int i = 0; i < _batches.Count; i++)
                {
                    tris.Clear();
                    Batch b = _batches[i];
                    for (int q = 0; q < b.Count; q++)
                    {
                        int a = b.Start + q * 4;
                        // Each quad becomes two triangles, TL-TR-BR and TL-BR-BL, which matches
                        // the vertex order AddQuad writes.
                        tris.Add(a); tris.Add(a + 1); tris.Add(a + 2);
                        tris.Add(a); tris.Add(a + 2); tris.Add(a + 3);
                    }
                    _mesh.SetTriangles(tris, i, false);
                }
                _mesh.RecalculateBounds();
                for (int i = 0; i < _batches.Count; i++)
                {
                    _props.SetTexture("_MainTex", _batches[i].Tex);
                    // Alpha8 textures carry only coverage, so the shader is told to use the tint's
                    // colour together with the texture's alpha.
                    _props.SetFloat("_AlphaOnly", _batches[i].Tex is Texture2D t8
                                                  && t8.format == TextureFormat.Alpha8 ? 1f : 0f);
                    _cmd.DrawMesh(_mesh, Matrix4x4.identity, _material, i, 0, _props);
                }
            }
            Graphics.ExecuteCommandBuffer(_cmd);
        }

        /// <summary>Intersects the clip region with a rectangle. The rects arrive in logical
        /// pixels; the clip itself lives in framebuffer pixels, so it is scaled once, here.</summary>
        public void PushClip(RectInt r)
        {
            _clipStack.Push(_clip);
            // The clip goes through the current transform and density, so a clip pushed while a
            // transform is set follows it.
            Rect d = ToDevice(new Rect(r.x, r.y, r.width, r.height));
            int sx = Mathf.RoundToInt(d.xMin), sy = Mathf.RoundToInt(d.yMin);
            r = new RectInt(sx, sy, Mathf.RoundToInt(d.xMax) - sx, Mathf.RoundToInt(d.yMax) - sy);
            int x0 = Mathf.Max(_clip.xMin, r.xMin), y0 = Mathf.Max(_clip.yMin, r.yMin);
            int x1 = Mathf.Min(_clip.xMax, r.xMax), y1 = Mathf.Min(_clip.yMax, r.yMax);
            // The new clip is the intersection of the new rect and the current one. When they
            // don't overlap, the width or height becomes 0 and every later draw is skipped until
            // PopClip.
            _clip = new RectInt(x0, y0, Mathf.Max(0, x1 - x0), Mathf.Max(0, y1 - y0));
        }

        /// <summary>
        /// When a PopClip has no matching push, the clip falls back to the full framebuffer and no
        /// exception is thrown.
        /// </summary>
        public void PopClip() => _clip = _clipStack.Count > 0 ? _clipStack.Pop() : FullClip;

        // ---------------------------------------------------------------- drawing

        /// Draws a whole texture at (x,y).
        public void Draw(Texture tex, int x, int y)
            => Draw(tex, x, y, new RectInt(0, 0, tex.width, tex.height), Color.white);

        public void Draw(Texture tex, int x, int y, Color32 tint)
            => Draw(tex, x, y, new RectInt(0, 0, tex.width, tex.height), tint);

        /// Picture Copy: src region of tex to (x,y). flipX mirrors the source horizontally.
        public void Draw(Texture tex, int x, int y, RectInt src, Color32 tint, bool flipX = false)
            => DrawScaled(tex, new Rect(x, y, src.width, src.height), new Rect(src.x, src.y, src.width, src.height), tint, flipX);

        /// Picture Copy with stretch: src region of tex scaled into dst.
        public void DrawScaled(Texture tex, Rect dst, Rect src, Color32 tint, bool flipX = false)
        {
            dst = ToDevice(dst);
            if (tex == null || dst.width <= 0f || dst.height <= 0f) return;
            // Only whole textures that are point-filtered are swapped for the smoothed version. A
            // sub-rect's coordinates would no longer match the smoothed image's size.
            if (SmoothArt && !ReferenceEquals(tex, _white) && tex.filterMode == FilterMode.Point &&
                tex is Texture2D low && src.x == 0 && src.y == 0 &&
                src.width == tex.width && src.height == tex.height)
            {
                var hq = PixelArtScaler.Smoothed(low);
                if (hq != null) { tex = hq; src = new Rect(0, 0, hq.width, hq.height); }
            }
            // Source texels per destination pixel. It is used to move the source edges by the same
            // amount the destination is clipped.
            float kx = src.width / dst.width, ky = src.height / dst.height;
            float x0 = dst.xMin, y0 = dst.yMin, x1 = dst.xMax, y1 = dst.yMax;
            float sx0 = src.xMin, sy0 = src.yMin, sx1 = src.xMax, sy1 = src.yMax;
            // For a flip, the source edges are swapped and the step is negated. Clipping the left
            // destination edge then moves inward from the source's right edge.
            if (flipX) { (sx0, sx1) = (sx1, sx0); kx = -kx; }

            // Same result as the original's CopyPart/DrawBitmap: clip, then adjust both rects
            if (x0 < _clip.xMin) { sx0 += (_clip.xMin - x0) * kx; x0 = _clip.xMin; }
            if (y0 < _clip.yMin) { sy0 += (_clip.yMin - y0) * ky; y0 = _clip.yMin; }
            if (x1 > _clip.xMax) { sx1 -= (x1 - _clip.xMax) * kx; x1 = _clip.xMax; }
            if (y1 > _clip.yMax) { sy1 -= (y1 - _clip.yMax) * ky; y1 = _clip.yMax; }
            if (x1 <= x0 || y1 <= y0) return;
            // Texel positions are turned into 0..1 texture coordinates.
            float ix = 1f / tex.width, iy = 1f / tex.height;
            sx0 *= ix; sx1 *= ix; sy0 *= iy; sy1 *= iy;
            AddQuad(tex, x0, y0, x1, y1,
                new Vector2(sx0, sy0), new Vector2(sx1, sy0), new Vector2(sx1, sy1), new Vector2(sx0, sy1),
                tint);
        }

        /// <summary>Maps a logical rect to framebuffer pixels through the current logical
        /// transform and the density. With an identity transform it's the plain density scale.</summary>
        public Rect ToDevice(Rect r)
        {
            float lx = _tX + r.x * _tScale, ly = _tY + r.y * _tScale;
            return new Rect(lx * DensityX, ly * DensityY, r.width * _tScale * DensityX, r.height * _tScale * DensityY);
        }

        /// <summary>A quad in framebuffer pixels with its own texture coordinate per corner (TL, TR, BR, BL).</summary>
        public void DrawDeviceQuad(Texture tex, Rect dst, Vector2 uvTL, Vector2 uvTR, Vector2 uvBR, Vector2 uvBL, Color32 tint)
        {
            if (tex == null || dst.width <= 0f || dst.height <= 0f) return;
            // Texture coordinates for a clipped portion: interpolate by fraction.
            Vector2 At(float fx, float fy)
                => Vector2.Lerp(Vector2.Lerp(uvTL, uvTR, fx), Vector2.Lerp(uvBL, uvBR, fx), fy);
            // Clipping is done in fractions of the quad, so the four corner coordinates can be
            // interpolated bilinearly for the visible part.
            float fx0 = Mathf.Clamp01((_clip.xMin - dst.xMin) / dst.width);
            float fx1 = Mathf.Clamp01((_clip.xMax - dst.xMin) / dst.width);
            float fy0 = Mathf.Clamp01((_clip.yMin - dst.yMin) / dst.height);
            float fy1 = Mathf.Clamp01((_clip.yMax - dst.yMin) / dst.height);
            if (fx1 <= fx0 || fy1 <= fy0) return;
            float x0 = dst.xMin + fx0 * dst.width, x1 = dst.xMin + fx1 * dst.width;
            float y0 = dst.yMin + fy0 * dst.height, y1 = dst.yMin + fy1 * dst.height;
            AddQuad(tex, x0, y0, x1, y1, At(fx0, fy0), At(fx1, fy0), At(fx1, fy1), At(fx0, fy1), tint);
        }

        public void SetTransform(float x, float y, float scale) { _tX = x; _tY = y; _tScale = scale; }
        public void ResetTransform() { _tX = 0f; _tY = 0f; _tScale = 1f; }

        public void FillRect(Rect r, Color32 c)
            => DrawScaled(_white, r, new Rect(0, 0, 1, 1), c);

        public void FillRect(RectInt r, Color32 c)
            => DrawScaled(_white, new Rect(r.x, r.y, r.width, r.height), new Rect(0, 0, 1, 1), c);

        public void FrameRect(RectInt r, Color32 c)
        {
            FillRect(new RectInt(r.x, r.y, r.width, 1), c);
            FillRect(new RectInt(r.x, r.yMax - 1, r.width, 1), c);
            FillRect(new RectInt(r.x, r.y, 1, r.height), c);
            FillRect(new RectInt(r.xMax - 1, r.y, 1, r.height), c);
        }

        // ---------------------------------------------------------------- batching

        private struct Batch { public Texture Tex; public int Start; public int Count; }

        private void AddQuad(Texture tex, float x0, float y0, float x1, float y1,
            Vector2 uv0, Vector2 uv1, Vector2 uv2, Vector2 uv3, Color32 c)
        {
            // A new batch starts only when the texture changes. Drawing with alternating textures
            // therefore makes one draw call per quad.
            if (_batches.Count == 0 || !ReferenceEquals(_batches[_batches.Count - 1].Tex, tex))
                _batches.Add(new Batch { Tex = tex, Start = _verts.Count, Count = 0 });
            var last = _batches[_batches.Count - 1]; last.Count++; _batches[_batches.Count - 1] = last;
            _verts.Add(new Vector3(x0, y0)); _uvs.Add(uv0);
            _verts.Add(new Vector3(x1, y0)); _uvs.Add(uv1);
            _verts.Add(new Vector3(x1, y1)); _uvs.Add(uv2);
            _verts.Add(new Vector3(x0, y1)); _uvs.Add(uv3);
            Color tint = c;
            // In a linear colour space the vertex tints would otherwise be treated as linear and
            // look too light. The table converts the sRGB bytes, and alpha stays as it is.
            if (_linear)
                tint = new Color(_toLinear[c.r], _toLinear[c.g], _toLinear[c.b], tint.a);
            _colors.Add(tint); _colors.Add(tint); _colors.Add(tint); _colors.Add(tint);
        }

        // sRGB->linear lookup for vertex tints.
        private static readonly float[] _toLinear = BuildToLinear();
        private static float[] BuildToLinear()
        {
            var t = new float[256];
            for (int i = 0; i < 256; i++)
            {
                double c = i / 255.0;
                // This is the standard sRGB decoding curve: a linear section below 0.04045 and a
                // power of 2.4 above it.
                t[i] = (float)(c <= 0.04045 ? c / 12.92 : Math.Pow((c + 0.055) / 1.055, 2.4));
            }
            return t;
        }

        // ---------------------------------------------------------------- cursor helpers

        /// <summary>The mouse position in frame coordinates (-1,-1 when there is no mouse) -
        /// the 2-D side's Event.mousePosition.</summary>
        public Vector2Int MousePosition
        {
            get
            {
                var mouse = UnityEngine.InputSystem.Mouse.current;
                if (mouse == null) return new Vector2Int(-1, -1);
                Vector2 m = mouse.position.ReadValue();
                // This is the same letterbox fit as AspectRatioFitter FitInParent. Without it the
                // mouse position would be wrong on a window that doesn't match the frame's shape.
                float scale = Mathf.Min(Screen.width / (float)Width, Screen.height / (float)BaseHeight);
                float ox = (Screen.width - Width * scale) / 2f;
                float oy = (Screen.height - BaseHeight * scale) / 2f;
                int frameX = Mathf.FloorToInt((m.x - ox) / scale);
                // Input System positions start at the bottom left, so y is flipped. Positions in
                // the black bars give coordinates below 0 or beyond the frame size.
                int frameY = Mathf.FloorToInt((Screen.height - m.y - oy) / scale);
                return new Vector2Int(frameX, frameY);   // origin at top left of the frame
            }
        }

        private void OnDestroy()
        {
            // Only the GPU memory is released here. The material, mesh and white texture are left
            // as they are.
            if (_rt != null) _rt.Release();
            _cmd?.Release();
        }
    }
}
