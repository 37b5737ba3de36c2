// Stand-in for Unity's assets (not Unity): meshes keep their data and compute bounds and
// normals; textures keep pixels and write real PNG files; shaders and materials only hold values.
using System;
using System.Collections.Generic;
using UnityEngine.Rendering;

namespace UnityEngine
{
    public sealed class Mesh : Object
    {
        Vector3[] vertexArray = new Vector3[0], normalArray = new Vector3[0];
        int[] triangleArray = new int[0];
        public IndexFormat indexFormat { get; set; }
        public int subMeshCount { get; set; } = 1;
        public Vector3[] vertices { get => (Vector3[])vertexArray.Clone(); set { vertexArray = (Vector3[])value.Clone(); RecalculateBounds(); } }
        public Vector3[] normals { get => (Vector3[])normalArray.Clone(); set => normalArray = (Vector3[])value.Clone(); }
        public int[] triangles { get => (int[])triangleArray.Clone(); set { triangleArray = (int[])value.Clone(); RecalculateBounds(); } }
        public Vector2[] uv { get; set; } = new Vector2[0];
        public Color[] colors { get; set; } = new Color[0];
        public int vertexCount => vertexArray.Length;
        public Bounds bounds { get; set; }
        public void SetVertices(List<Vector3> values) => vertices = values.ToArray();
        public void SetNormals(List<Vector3> values) => normals = values.ToArray();
        public void SetColors(List<Color> values) => colors = values.ToArray();
        /// <summary>
        /// The channel is ignored, and every channel writes the one uv array; Unity keeps a
        /// separate set of UVs per channel.
        /// </summary>
        public void SetUVs(int channel, List<Vector2> values) => uv = values.ToArray();
        /// <summary>
        /// The submesh index is ignored, so each call replaces the whole triangle list; in Unity
        /// each submesh keeps its own triangles.
        /// </summary>
        public void SetTriangles(List<int> values, int submesh) => triangles = values.ToArray();
        public void SetTriangles(int[] values, int submesh) => triangles = values;
        public void Clear() { vertexArray = new Vector3[0]; normalArray = new Vector3[0]; triangleArray = new int[0]; uv = new Vector2[0]; colors = new Color[0]; bounds = default; }
        public void RecalculateBounds()
        {
            if (vertexArray.Length == 0) { bounds = default; return; }
            Bounds b = new Bounds(vertexArray[0], Vector3.zero);
            foreach (Vector3 v in vertexArray) b.Encapsulate(v);
            bounds = b;
        }
        public void RecalculateNormals()
        {
            Vector3[] result = new Vector3[vertexArray.Length];
            for (int i = 0; i + 2 < triangleArray.Length; i += 3)
            {
                int a = triangleArray[i], b = triangleArray[i + 1], c = triangleArray[i + 2];
                Vector3 n = Vector3.Cross(vertexArray[b] - vertexArray[a], vertexArray[c] - vertexArray[a]);
                result[a] += n; result[b] += n; result[c] += n;
            }
            for (int i = 0; i < result.Length; i++) result[i] = result[i].normalized;
            normalArray = result;
        }
        /// <summary>
        /// Does nothing, and this mesh has no tangents at all, unlike Unity, which computes them
        /// from normals and UVs.
        /// </summary>
        public void RecalculateTangents() { }
    }

    public sealed class Shader : Object
    {
        /// <summary>
        /// Find never gives null here, unlike Unity's Shader.Find, which returns null for a shader
        /// it does not have. Each name gets one cached object, so repeated calls give the same
        /// shader.
        /// </summary>
        static readonly Dictionary<string, Shader> shaders = new Dictionary<string, Shader>();
        /// <summary>Any name gives a plain shader object; no shader code runs.</summary>
        public static Shader Find(string name) { if (!shaders.TryGetValue(name, out Shader s)) shaders[name] = s = new Shader { name = name }; return s; }
    }

    public sealed class MaterialPropertyBlock
    {
        internal readonly Dictionary<string, object> Values = new Dictionary<string, object>();
        public void SetColor(string name, Color value) => Values[name] = value;
        public void SetFloat(string name, float value) => Values[name] = value;
        public void SetVector(string name, Vector4 value) => Values[name] = value;
        public void SetTexture(string name, Texture value) => Values[name] = value;
        public void Clear() => Values.Clear();
        internal void CopyFrom(MaterialPropertyBlock other) { Values.Clear(); foreach (var pair in other.Values) Values[pair.Key] = pair.Value; }
    }

    public class Material : Object
    {
        readonly Dictionary<string, object> values = new Dictionary<string, object>();
        public Shader shader { get; set; }
        public bool enableInstancing { get; set; }
        public Material(Shader shader) { this.shader = shader; name = shader?.name ?? ""; }
        public Material(Material source) { shader = source.shader; name = source.name; foreach (var pair in source.values) values[pair.Key] = pair.Value; }
        public Color color { get => GetColor("_Color"); set => SetColor("_Color", value); }
        public void SetColor(string name, Color value) => values[name] = value;
        public Color GetColor(string name) => values.TryGetValue(name, out object v) && v is Color c ? c : Color.white;
        public void SetFloat(string name, float value) => values[name] = value;
        public float GetFloat(string name) => values.TryGetValue(name, out object v) && v is float f ? f : 0;
        public void SetInt(string name, int value) => values[name] = (float)value;
        public void SetVector(string name, Vector4 value) => values[name] = value;
        public void SetTexture(string name, Texture value) => values[name] = value;
    }

    public enum TextureFormat { Alpha8 = 1, RGB24 = 3, RGBA32 = 4, ARGB32 = 5, RGBAHalf = 17, RGBAFloat = 20 }
    public enum FilterMode { Point, Bilinear, Trilinear }
    public enum TextureWrapMode { Repeat, Clamp, Mirror, MirrorOnce }

    public class Texture : Object
    {
        public virtual int width { get; protected set; }
        public virtual int height { get; protected set; }
        public FilterMode filterMode { get; set; } = FilterMode.Bilinear;
        public TextureWrapMode wrapMode { get; set; }
    }

    public class Texture2D : Texture
    {
        Color[] pixels;
        public static Texture2D whiteTexture { get; } = Filled(Color.white);
        public Texture2D(int width, int height) : this(width, height, TextureFormat.RGBA32, true) { }
        public Texture2D(int width, int height, TextureFormat format, bool mipChain) : this(width, height, format, mipChain, false) { }
        public Texture2D(int width, int height, TextureFormat format, bool mipChain, bool linear) { this.width = width; this.height = height; this.format = format; pixels = new Color[width * height]; }
        public TextureFormat format { get; }
        static Texture2D Filled(Color color) { Texture2D t = new Texture2D(4, 4); for (int i = 0; i < t.pixels.Length; i++) t.pixels[i] = color; return t; }
        public void SetPixel(int x, int y, Color color) { if (x >= 0 && y >= 0 && x < width && y < height) pixels[y * width + x] = color; }
        /// <summary>
        /// Out-of-range coordinates are always clamped here, whatever wrapMode is set; Unity clamps
        /// or repeats them depending on the wrap mode.
        /// </summary>
        public Color GetPixel(int x, int y) => pixels[Mathf.Clamp(y, 0, height - 1) * width + Mathf.Clamp(x, 0, width - 1)];
        public void SetPixels(Color[] colors) => Array.Copy(colors, pixels, Math.Min(colors.Length, pixels.Length));
        public void SetPixels32(Color32[] colors) => SetPixels(Array.ConvertAll(colors, c => (Color)c));
        public void Apply() { }
        public void Apply(bool updateMipmaps, bool makeNoLongerReadable = false) { }
        /// <summary>
        /// Leaves the pixels unchanged, unlike Unity, which copies them from the active render
        /// target.
        /// </summary>
        public void ReadPixels(Rect source, int destX, int destY) { }
        public bool LoadImage(byte[] data) => Png.Decode(data, this);
        internal void SetAll(int w, int h, Color[] colors) { width = w; height = h; pixels = colors; }
        public byte[] EncodeToPNG() => Png.Encode(this);
    }

    public enum RenderTextureFormat { ARGB32, Default, ARGBHalf = 2, Depth = 1 }
    public class RenderTexture : Texture
    {
        public static RenderTexture active { get; set; }
        public RenderTexture(int width, int height, int depth) { this.width = width; this.height = height; }
        public RenderTexture(int width, int height, int depth, RenderTextureFormat format) : this(width, height, depth) { }
        public bool Create() => true;
        public static RenderTexture GetTemporary(int width, int height, int depth, RenderTextureFormat format) => new RenderTexture(width, height, depth, format);
        public static void ReleaseTemporary(RenderTexture texture) { }
        public void Release() { }
    }

    public enum CubemapFace { PositiveX, NegativeX, PositiveY, NegativeY, PositiveZ, NegativeZ }
    public class Cubemap : Texture
    {
        public Cubemap(int size, TextureFormat format, bool mipChain) { width = height = size; }
        /// <summary>
        /// The colours are dropped, unlike Unity, which stores them for that face.
        /// </summary>
        public void SetPixels(Color[] colors, CubemapFace face) { }
        public void Apply(bool updateMipmaps = true) { }
    }

    public sealed class AudioClip : Object
    {
        float[] data;
        public int samples { get; private set; }
        public int channels { get; private set; }
        public int frequency { get; private set; }
        public float length => frequency == 0 ? 0 : (float)samples / frequency;
        public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream) =>
            new AudioClip { name = name, samples = lengthSamples, channels = channels, frequency = frequency, data = new float[lengthSamples * channels] };
        public bool SetData(float[] values, int offsetSamples) { Array.Copy(values, 0, data, offsetSamples * channels, Math.Min(values.Length, data.Length - offsetSamples * channels)); return true; }
    }

    public class TextAsset : Object
    {
        public TextAsset(string text) { this.text = text; }
        public string text { get; }
        public byte[] bytes => System.Text.Encoding.UTF8.GetBytes(text);
    }
}
