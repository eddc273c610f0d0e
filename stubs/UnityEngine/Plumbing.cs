// Stand-in for the Unity engine (rendering plumbing: holders with no renderer behind them), written from the callers in 003_OpenATView.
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

    /// <summary>Nothing is shown and nothing is clicked: a field keeps its text, a button stays unpressed.</summary>
    public static class GUILayout
    {
        public static void BeginArea(Rect screenRect) { }
        public static void EndArea() { }
        public static void Label(string text, params GUILayoutOption[] options) { }
        public static string TextField(string text, params GUILayoutOption[] options) => text;
        public static bool Button(string text, params GUILayoutOption[] options) => false;
        public static GUILayoutOption Width(float width) => new GUILayoutOption(width);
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
