// Stand-in for Unity's rendering types (Shader, Material, Texture, Texture2D, RenderTexture, Camera, Light, Renderer,
// MeshRenderer, MeshFilter, Mesh, LayerMask, ImageConversion): a plain stand-in written from the mod's calls.
// No renderer is rebuilt: a camera leaves its target the background colour, so every shot is a blank placeholder of
// the right size, and ImageConversion.EncodeToPNG writes a texture's pixels as a real PNG.
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using Il2CppInterop.Runtime.InteropTypes.Arrays;

namespace UnityEngine
{
    public enum TextureFormat { RGBA32, RGB24, ARGB32 }

    public enum TextureWrapMode { Repeat, Clamp }

    public enum FilterMode { Point, Bilinear, Trilinear }

    public enum CameraClearFlags { Skybox, SolidColor }

    public enum StereoTargetEyeMask { None = 0, Left = 1, Right = 2, Both = 3 }

    public enum LightType { Spot, Directional, Point }

    public sealed class Shader : Object
    {
        // the properties the shader declares, in its order
        internal readonly string[] PropertyNames;

        // The stand-in game makes the shaders its scene has. A declared property is a texture property when its name
        // follows Unity's naming of texture slots: it ends in "Map", "Tex" or "Texture" (_BaseMap, _MainTex, ...).
        public Shader(string name, params string[] propertyNames)
        {
            this.name = name;
            PropertyNames = propertyNames ?? new string[0];
        }

        internal bool Declares(string property) => Array.IndexOf(PropertyNames, property) >= 0;
        internal static bool IsTextureName(string property) =>
            property.EndsWith("Map") || property.EndsWith("Tex") || property.EndsWith("Texture");

        // Only a live shader of that name: Find creates none.
        public static Shader Find(string name) => AllLive<Shader>().FirstOrDefault(s => s.name == name);
    }

    public class Material : Object
    {
        private readonly Dictionary<string, Texture> _textures = new Dictionary<string, Texture>();
        private readonly Dictionary<string, float> _floats = new Dictionary<string, float>();
        // colours and vectors share one store, as in Unity; a texture's scale and offset are its "<name>_ST" vector
        private readonly Dictionary<string, Vector4> _vectors = new Dictionary<string, Vector4>();
        private readonly List<string> _keywords = new List<string>();

        public Material(Shader shader) { this.shader = shader; }

        // A copy: the shader, the name, every property value and keyword.
        public Material(Material source)
        {
            shader = source.shader;
            name = source.name;
            foreach (var kv in source._textures) _textures[kv.Key] = kv.Value;
            foreach (var kv in source._floats) _floats[kv.Key] = kv.Value;
            foreach (var kv in source._vectors) _vectors[kv.Key] = kv.Value;
            _keywords.AddRange(source._keywords);
        }

        public Shader shader { get; set; }

        public bool HasProperty(string name) => shader != null && shader.Declares(name);

        // Unity ignores a property the shader lacks; here it is stored all the same.
        public void SetTexture(string name, Texture value) => _textures[name] = value;
        public Texture GetTexture(string name) => _textures.TryGetValue(name, out var t) ? t : null;
        public void SetFloat(string name, float value) => _floats[name] = value;
        public float GetFloat(string name) => _floats.TryGetValue(name, out var f) ? f : 0f;
        public void SetColor(string name, Color value) => _vectors[name] = new Vector4(value.r, value.g, value.b, value.a);
        public void SetVector(string name, Vector4 value) => _vectors[name] = value;

        public void SetTextureScale(string name, Vector2 value)
        {
            var st = ScaleOffset(name);
            _vectors[name + "_ST"] = new Vector4(value.x, value.y, st.z, st.w);
        }

        public void SetTextureOffset(string name, Vector2 value)
        {
            var st = ScaleOffset(name);
            _vectors[name + "_ST"] = new Vector4(st.x, st.y, value.x, value.y);
        }

        private Vector4 ScaleOffset(string name) => _vectors.TryGetValue(name + "_ST", out var st) ? st : new Vector4(1f, 1f, 0f, 0f);

        public void EnableKeyword(string keyword) { if (!_keywords.Contains(keyword)) _keywords.Add(keyword); }
        public void DisableKeyword(string keyword) => _keywords.Remove(keyword);
        public bool IsKeywordEnabled(string keyword) => _keywords.Contains(keyword);
        public string[] shaderKeywords => _keywords.ToArray();

        // The shader's declared texture properties, then those set on the material that it does not declare.
        public string[] GetTexturePropertyNames()
        {
            var names = shader != null ? shader.PropertyNames.Where(Shader.IsTextureName).ToList() : new List<string>();
            foreach (var n in _textures.Keys) if (!names.Contains(n)) names.Add(n);
            return names.ToArray();
        }
    }

    public class Texture : Object
    {
        internal Texture(int width, int height)
        {
            if (width <= 0 || height <= 0) throw new ArgumentException($"Failed to create texture because of invalid parameters ({width}x{height})");
            this.width = width; this.height = height;
        }

        public int width { get; }
        public int height { get; }
        public TextureWrapMode wrapMode { get; set; } = TextureWrapMode.Repeat;
        public FilterMode filterMode { get; set; } = FilterMode.Bilinear;
        public int anisoLevel { get; set; } = 1;
    }

    public sealed class Texture2D : Texture
    {
        private static Texture2D _white;
        // row 0 is the bottom row; made on first use, dropped when the texture is made no longer readable
        private Color32[] _pixels;
        private bool _readable = true;
        internal readonly TextureFormat Format;

        // The mip chain and colour space are not kept: nothing is sampled.
        public Texture2D(int width, int height) : this(width, height, TextureFormat.RGBA32, true) { }
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain) : base(width, height) { Format = textureFormat; }
        public Texture2D(int width, int height, TextureFormat textureFormat, int mipCount, bool linear) : base(width, height) { Format = textureFormat; }

        // Unity's built-in 4x4 white texture.
        public static Texture2D whiteTexture
        {
            get
            {
                if (_white != null) return _white;
                _white = new Texture2D(4, 4) { name = "UnityWhite" };
                Array.Fill(_white.Pixels, new Color32(255, 255, 255, 255));
                return _white;
            }
        }

        internal bool HasAlpha => Format != TextureFormat.RGB24;

        internal Color32[] Pixels
        {
            get
            {
                if (!_readable) throw new InvalidOperationException($"Texture '{name}' is not readable: its pixels were dropped by Apply(..., makeNoLongerReadable: true)");
                return _pixels ??= new Color32[width * height];
            }
        }

        public void SetPixels32(Color32[] colors)
        {
            var px = Pixels;
            if (colors == null || colors.Length < px.Length) throw new ArgumentException($"SetPixels32: array size must be at least width*height ({px.Length})");
            Array.Copy(colors, px, px.Length);
            if (!HasAlpha) OpaqueAlpha(px);
        }

        // The upload to the GPU; makeNoLongerReadable drops the CPU copy, as Unity does.
        public void Apply() => Apply(true, false);
        public void Apply(bool updateMipmaps, bool makeNoLongerReadable)
        {
            if (!_readable) throw new InvalidOperationException($"Texture '{name}' is no longer readable and cannot be changed");
            if (makeNoLongerReadable) { _readable = false; _pixels = null; }
        }

        // Copies the rectangle of RenderTexture.active (pixel coordinates, bottom left origin) to (destX, destY);
        // what falls outside either texture is left out.
        public void ReadPixels(Rect source, int destX, int destY)
        {
            var rt = RenderTexture.active;
            if (rt == null) throw new InvalidOperationException("ReadPixels: no RenderTexture.active (there is no screen to read)");
            var from = rt.Pixels; var to = Pixels;
            int sx = (int)source.x, sy = (int)source.y, w = (int)source.width, h = (int)source.height;
            for (int row = 0; row < h; row++)
            {
                int fy = sy + row, ty = destY + row;
                if (fy < 0 || fy >= rt.height || ty < 0 || ty >= height) continue;
                int x0 = Math.Max(0, Math.Max(-sx, -destX)), x1 = Math.Min(w, Math.Min(rt.width - sx, width - destX));
                if (x1 > x0) Array.Copy(from, fy * rt.width + sx + x0, to, ty * width + destX + x0, x1 - x0);
            }
            if (!HasAlpha) OpaqueAlpha(to);
        }

        private static void OpaqueAlpha(Color32[] px) { for (int i = 0; i < px.Length; i++) px[i].a = 255; }
    }

    public class RenderTexture : Texture
    {
        private Color32[] _pixels;

        public RenderTexture(int width, int height, int depth) : base(width, height) { }

        public int antiAliasing { get; set; } = 1;
        public static RenderTexture active { get; set; }

        // what Camera.Render fills, row 0 the bottom row; made on first use
        internal Color32[] Pixels => _pixels ??= new Color32[width * height];
    }

    public sealed class Camera : Behaviour
    {
        public StereoTargetEyeMask stereoTargetEye { get; set; } = StereoTargetEyeMask.Both;
        public float nearClipPlane { get; set; } = 0.3f;
        public float fieldOfView { get; set; } = 60f;
        public int cullingMask { get; set; } = -1;
        public CameraClearFlags clearFlags { get; set; } = CameraClearFlags.Skybox;
        // Unity's default background; the skybox is never drawn here, so a skybox camera shows this colour too
        public Color backgroundColor { get; set; } = new Color(0.19f, 0.3f, 0.47f, 1f);
        public RenderTexture targetTexture { get; set; }

        // The first enabled camera on an active GameObject tagged "MainCamera".
        public static Camera main =>
            AllLive<Camera>().FirstOrDefault(c => c.enabled && c.gameObject.activeInHierarchy && c.gameObject.tag == "MainCamera");

        // No scene is drawn: the target is cleared to the background colour (with no target, nothing is shown).
        public void Render()
        {
            if (targetTexture == null) return;
            var c = backgroundColor;
            Array.Fill(targetTexture.Pixels, new Color32(Byte(c.r), Byte(c.g), Byte(c.b), Byte(c.a)));
        }

        private static byte Byte(float f) => (byte)MathF.Round(Mathf.Clamp01(f) * 255f);
    }

    public sealed class Light : Behaviour
    {
        public LightType type { get; set; } = LightType.Point;
        public float range { get; set; } = 10f;
        public float intensity { get; set; } = 1f;
        public int cullingMask { get; set; } = -1;
    }

    public class Renderer : Component
    {
        private Material[] _materials = new Material[0];

        public bool enabled { get; set; } = true;

        public Material sharedMaterial
        {
            get => _materials.Length > 0 ? _materials[0] : null;
            set { if (_materials.Length == 0) _materials = new[] { value }; else _materials[0] = value; }
        }

        // a copy each way, as Unity gives and takes
        public Material[] sharedMaterials
        {
            get => (Material[])_materials.Clone();
            set => _materials = value == null ? new Material[0] : (Material[])value.Clone();
        }
    }

    public class MeshRenderer : Renderer
    {
    }

    public sealed class MeshFilter : Component
    {
        public Mesh sharedMesh { get; set; }
    }

    public sealed class Mesh : Object
    {
        private Vector3[] _vertices = new Vector3[0];
        private Vector2[] _uv = new Vector2[0], _uv2 = new Vector2[0];
        private int[] _triangles = new int[0];

        // Arrays are copied in and out, as Unity does.
        public Vector3[] vertices { get => Copy(_vertices); set => _vertices = Copy(value); }
        public Vector2[] uv { get => Copy(_uv); set => _uv = Copy(value); }
        public Vector2[] uv2 { get => Copy(_uv2); set => _uv2 = Copy(value); }
        public int vertexCount => _vertices.Length;

        public int[] triangles
        {
            get => Copy(_triangles);
            set => _triangles = Copy(value);
        }

        private static T[] Copy<T>(T[] a) => a == null ? new T[0] : (T[])a.Clone();

        // No-ops: nothing here is shaded or reads the mesh's bounds, so no normals, tangents or bounds are kept.
        public void RecalculateNormals() { }
        public void RecalculateTangents() { }
        public void RecalculateBounds() { }
    }

    public struct LayerMask
    {
        // Unity's built-in layer names; the stand-in game names the others, "" when unnamed.
        public static readonly string[] Names = Enumerable.Range(0, 32).Select(i =>
            i == 0 ? "Default" : i == 1 ? "TransparentFX" : i == 2 ? "Ignore Raycast" : i == 4 ? "Water" : i == 5 ? "UI" : "").ToArray();

        public static string LayerToName(int layer) => layer >= 0 && layer < Names.Length ? Names[layer] ?? "" : "";
    }

    public static class ImageConversion
    {
        private static uint[] _crcTable;

        // A real PNG of the texture's pixels: 8-bit RGB for RGB24, else RGBA; unfiltered scanlines, top row first
        // (Unity's row 0 is the bottom one), in one zlib-compressed IDAT chunk.
        public static Il2CppStructArray<byte> EncodeToPNG(Texture2D tex)
        {
            var px = tex.Pixels;
            int w = tex.width, h = tex.height, channels = tex.HasAlpha ? 4 : 3;
            var png = new MemoryStream();
            png.Write(new byte[] { 0x89, (byte)'P', (byte)'N', (byte)'G', 0x0D, 0x0A, 0x1A, 0x0A });

            var header = new byte[13];
            BigEndian(header, 0, (uint)w); BigEndian(header, 4, (uint)h);
            header[8] = 8; header[9] = (byte)(channels == 4 ? 6 : 2); // bit depth 8; colour type RGBA or RGB
            Chunk(png, "IHDR", header);

            var data = new MemoryStream();
            using (var z = new ZLibStream(data, CompressionLevel.Optimal, true))
            {
                var line = new byte[1 + w * channels]; // filter byte 0 (none), then the row
                for (int y = h - 1; y >= 0; y--)
                {
                    for (int x = 0, o = 1; x < w; x++)
                    {
                        var c = px[y * w + x];
                        line[o++] = c.r; line[o++] = c.g; line[o++] = c.b;
                        if (channels == 4) line[o++] = c.a;
                    }
                    z.Write(line, 0, line.Length);
                }
            }
            Chunk(png, "IDAT", data.ToArray());
            Chunk(png, "IEND", new byte[0]);
            return new Il2CppStructArray<byte>(png.ToArray());
        }

        // length, type, data, then the CRC-32 of type and data
        private static void Chunk(Stream s, string type, byte[] data)
        {
            var b = new byte[12 + data.Length];
            BigEndian(b, 0, (uint)data.Length);
            for (int i = 0; i < 4; i++) b[4 + i] = (byte)type[i];
            Array.Copy(data, 0, b, 8, data.Length);
            BigEndian(b, 8 + data.Length, Crc32(b, 4, 4 + data.Length));
            s.Write(b, 0, b.Length);
        }

        private static void BigEndian(byte[] b, int at, uint v)
        {
            b[at] = (byte)(v >> 24); b[at + 1] = (byte)(v >> 16); b[at + 2] = (byte)(v >> 8); b[at + 3] = (byte)v;
        }

        // CRC-32 as PNG defines it: reflected polynomial 0xEDB88320, start and final xor 0xFFFFFFFF.
        private static uint Crc32(byte[] b, int start, int count)
        {
            if (_crcTable == null)
            {
                var table = new uint[256];
                for (uint n = 0; n < 256; n++)
                {
                    uint c = n;
                    for (int k = 0; k < 8; k++) c = (c & 1) != 0 ? 0xEDB88320u ^ (c >> 1) : c >> 1;
                    table[n] = c;
                }
                _crcTable = table;
            }
            uint crc = 0xFFFFFFFFu;
            for (int i = start; i < start + count; i++) crc = _crcTable[(crc ^ b[i]) & 0xFF] ^ (crc >> 8);
            return crc ^ 0xFFFFFFFFu;
        }
    }
}
