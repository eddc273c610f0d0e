// Stand-in for the Unity engine (rendering plumbing: holders with no renderer behind them), written from the callers in OpenAT.View.
using System;
using System.Collections.Generic;
using UnityEngine.Rendering;

namespace UnityEngine
{
    public sealed class Shader : Object { }

    public sealed class Material : Object
    {
        public Material(Shader shader) => this.shader = shader;
        internal Shader shader { get; }
    }

    public sealed class MaterialPropertyBlock
    {
        internal readonly Dictionary<string, object> Values = new Dictionary<string, object>();
        public void SetTexture(string name, Texture value) => Values[name] = value;
        public void SetFloat(string name, float value) => Values[name] = value;
    }

    public sealed class Mesh : Object
    {
        public IndexFormat indexFormat { get; set; }
        public int subMeshCount { get; set; }
        public void MarkDynamic() { }
        public void Clear() { }
        public void SetVertices(List<Vector3> inVertices) { }
        public void SetUVs(int channel, List<Vector2> uvs) { }
        public void SetColors(List<Color> inColors) { }
        public void SetTriangles(List<int> triangles, int submesh, bool calculateBounds) { }
        public void RecalculateBounds() { }
    }

    public static class Graphics
    {
        public static void ExecuteCommandBuffer(CommandBuffer buffer) { }
        public static void CopyTexture(Texture src, Texture dst) { }
    }

    public enum ColorSpace { Gamma, Linear }

    public static class QualitySettings
    {
        public static int vSyncCount { get; set; }
        public static ColorSpace activeColorSpace => ColorSpace.Gamma;
    }

    public static class Cursor
    {
        public static bool visible { get; set; } = true;
    }

    public sealed class GUILayoutOption
    {
        internal GUILayoutOption(float width) => Width = width;
        internal readonly float Width;
    }

    public static class GUI
    {
        public static Matrix4x4 matrix { get; set; } = Matrix4x4.identity;
    }

    /// <summary>
    /// Nothing is shown. The controls stand one below the other in the area, each one line high and
    /// as wide as the area (or its Width option), in GUI space: window pixels from the top left,
    /// through <see cref="GUI.matrix"/>. They answer the current mouse and keyboard: a button is
    /// clicked when the left button is released over it; a text field pressed on takes the keyboard
    /// with its text selected, so that typing replaces it, and keeps it until a press elsewhere.
    /// </summary>
    public static class GUILayout
    {
        const float LineHeight = 20f;
        static Rect _area;
        static float _y;
        static int _frame, _field, _focus;
        static bool _selected;

        public static void BeginArea(Rect screenRect)
        {
            _area = screenRect;
            _y = screenRect.y;
            if (_frame != Time.frameCount) { _frame = Time.frameCount; _field = 0; }
        }

        public static void EndArea() { }
        public static void Label(string text, params GUILayoutOption[] options) => Next(options);

        public static string TextField(string text, params GUILayoutOption[] options)
        {
            Rect r = Next(options);
            int id = ++_field;
            var mouse = InputSystem.Mouse.current;
            if (mouse != null && mouse.leftButton.wasPressedThisFrame)
            {
                if (Over(r)) { _focus = id; _selected = true; }
                else if (_focus == id) _focus = 0;
            }
            var keyboard = InputSystem.Keyboard.current;
            if (_focus != id || keyboard == null) return text;
            bool back = keyboard.backspaceKey.wasPressedThisFrame;
            if (_selected && (back || keyboard.Text.Count > 0)) { text = ""; _selected = false; }
            else if (back && text.Length > 0) text = text.Substring(0, text.Length - 1);
            foreach (char c in keyboard.Text) text += c;
            return text;
        }

        public static bool Button(string text, params GUILayoutOption[] options)
        {
            Rect r = Next(options);
            var mouse = InputSystem.Mouse.current;
            return mouse != null && mouse.leftButton.wasReleasedThisFrame && Over(r);
        }

        public static GUILayoutOption Width(float width) => new GUILayoutOption(width);

        static Rect Next(GUILayoutOption[] options)
        {
            float w = _area.width;
            foreach (GUILayoutOption o in options) w = o.Width;
            var r = new Rect(_area.x, _y, w, LineHeight);
            _y += LineHeight;
            return r;
        }

        /// <summary>Whether the mouse, taken into GUI space, is inside the rectangle.</summary>
        static bool Over(Rect r)
        {
            Vector2 p = InputSystem.Mouse.current.position.ReadValue();
            Matrix4x4 m = GUI.matrix;
            float x = (p.x - m._m03) / m._m00, y = (Screen.height - p.y - m._m13) / m._m11;
            return x >= r.x && y >= r.y && x < r.x + r.width && y < r.y + r.height;
        }
    }
}

namespace UnityEngine.Rendering
{
    public enum IndexFormat { UInt16, UInt32 }

    public struct RenderTargetIdentifier
    {
        readonly Texture _texture;
        RenderTargetIdentifier(Texture texture) => _texture = texture;
        public static implicit operator RenderTargetIdentifier(RenderTexture tex) => new RenderTargetIdentifier(tex);
    }

    public sealed class CommandBuffer
    {
        public string name { get; set; }
        public void Clear() { }
        public void SetRenderTarget(RenderTargetIdentifier rt) { }
        public void ClearRenderTarget(bool clearDepth, bool clearColor, Color backgroundColor) { }
        public void SetViewProjectionMatrices(Matrix4x4 view, Matrix4x4 proj) { }
        public void DrawMesh(Mesh mesh, Matrix4x4 matrix, Material material, int submeshIndex, int shaderPass, MaterialPropertyBlock properties) { }
        public void Release() { }
    }

    public struct AsyncGPUReadbackRequest
    {
        readonly byte[] _data;
        internal AsyncGPUReadbackRequest(byte[] data) => _data = data;
        public bool hasError => _data == null;
        public Unity.Collections.NativeArray<T> GetData<T>(int layer = 0) where T : struct =>
            new Unity.Collections.NativeArray<T>(System.Runtime.InteropServices.MemoryMarshal.Cast<byte, T>(_data).ToArray());
    }

    /// <summary>Answers at once with the texture's size in blank pixels: nothing is drawn on a GPU.</summary>
    public static class AsyncGPUReadback
    {
        public static void Request(Texture src, int mipIndex, TextureFormat dstFormat, Action<AsyncGPUReadbackRequest> callback) =>
            callback(new AsyncGPUReadbackRequest(new byte[src.width * src.height * 4]));

        public static void WaitAllRequests() { }
    }
}

namespace Unity.Collections
{
    public struct NativeArray<T> where T : struct
    {
        readonly T[] _items;
        internal NativeArray(T[] items) => _items = items;
        public T[] ToArray() => (T[])_items.Clone();
    }
}
