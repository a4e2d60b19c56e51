// Stand-in for UnityEngine's rendering and asset types (Mesh, Material, Shader, textures, sprites,
// renderers, lights, render settings, light probes, asset bundles), colliders and raycasts, and for
// UnityEngine.Rendering. Plain stand-in of the engine, not the engine: nothing is drawn. Data the
// code sets is kept and read back; image decoding hands on to StbImageSharp so a real PNG or JPEG
// gives real pixels. A bundle file is, on this stand-in, a plain-text listing of its shaders and
// materials (see AssetBundle); rays are tested against box colliders, with no physics simulated.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using UnityEngine.Rendering;

namespace UnityEngine
{
    public enum TextureFormat { Alpha8 = 1, RGB24 = 3, RGBA32 = 4, ARGB32 = 5, RGBAHalf = 17, RGBAFloat = 20, DXT1 = 10, DXT5 = 12, BC5 = 27, BC7 = 25 }
    public enum FilterMode { Point, Bilinear, Trilinear }
    public enum TextureWrapMode { Repeat, Clamp, Mirror, MirrorOnce }
    public enum CubemapFace { Unknown = -1, PositiveX, NegativeX, PositiveY, NegativeY, PositiveZ, NegativeZ }
    public enum ColorSpace { Uninitialized = -1, Gamma, Linear }
    public enum LightType { Spot, Directional, Point, Area }
    public enum LightmapBakeType { Realtime = 4, Baked = 2, Mixed = 1 }
    public enum SpriteDrawMode { Simple, Sliced, Tiled }
    public enum SpriteMaskInteraction { None, VisibleInsideMask, VisibleOutsideMask }
    public enum SpriteMeshType { FullRect, Tight }
    public enum MotionVectorGenerationMode { Camera, Object, ForceNoMotion }
    public enum MaterialGlobalIlluminationFlags { None = 0, RealtimeEmissive = 1, BakedEmissive = 2, EmissiveIsBlack = 4 }

    public struct BoneWeight
    {
        public int boneIndex0, boneIndex1, boneIndex2, boneIndex3;
        public float weight0, weight1, weight2, weight3;
    }

    public struct LightBakingOutput { public LightmapBakeType lightmapBakeType; public bool isBaked; }

    public static class SystemInfo
    {
        /// <summary>
        /// Support is a fixed list here, so DXT1, DXT5, BC5, BC7 and RGBAFloat are always
        /// unsupported; the engine answers from the graphics device.
        /// </summary>
        public static bool SupportsTextureFormat(TextureFormat format) => format == TextureFormat.RGBA32 || format == TextureFormat.ARGB32 || format == TextureFormat.RGB24 || format == TextureFormat.Alpha8 || format == TextureFormat.RGBAHalf;
    }

    public static class QualitySettings { public static ColorSpace activeColorSpace { get; set; } = ColorSpace.Linear; }

    public static class RenderSettings
    {
        public static AmbientMode ambientMode { get; set; } = AmbientMode.Skybox;
        public static Color ambientLight { get; set; } = new Color(0.2f, 0.2f, 0.2f);
        public static Color ambientSkyColor { get; set; } = new Color(0.21f, 0.23f, 0.26f);
        public static Color ambientEquatorColor { get; set; } = new Color(0.11f, 0.13f, 0.13f);
        public static Color ambientGroundColor { get; set; } = new Color(0.05f, 0.04f, 0.03f);
        public static float ambientIntensity { get; set; } = 1f;
        public static SphericalHarmonicsL2 ambientProbe { get; set; }
        public static float reflectionIntensity { get; set; } = 1f;
        public static Texture customReflectionTexture { get; set; }
        public static Material skybox { get; set; }
    }

    public sealed class LightProbes : Object
    {
        public int count { get; set; }
        /// <summary>
        /// The position and renderer are ignored and the ambient probe is handed back, unlike the
        /// engine, which interpolates between the baked light probes around the position.
        /// </summary>
        public static void GetInterpolatedProbe(Vector3 position, Renderer renderer, out SphericalHarmonicsL2 probe) { probe = RenderSettings.ambientProbe; }
    }

    public static class LightmapSettings { public static LightProbes lightProbes { get; set; } }

    public class Shader : Object
    {
        static readonly Dictionary<string, int> ids = new Dictionary<string, int>();
        static readonly string[] builtIn = { "Standard", "Unlit/Texture", "Unlit/Transparent", "Unlit/Transparent Cutout", "Sprites/Default", "UI/Default" };
        internal readonly HashSet<string> properties = new HashSet<string>();
        /// <summary>
        /// Both values are fixed in this stub, while the engine reports the real shader's support
        /// and the queue that the shader declares.
        /// </summary>
        public bool isSupported => true;
        public int renderQueue => 2000;
        /// <summary>
        /// Only these six names are found, and each call gives a new Shader object. The engine
        /// finds any shader included in the build and returns the loaded asset.
        /// </summary>
        public static Shader Find(string name) => builtIn.Contains(name) ? new Shader { name = name } : null;
        public static int PropertyToID(string name) { if (!ids.TryGetValue(name, out var id)) ids[name] = id = ids.Count + 1; return id; }
        internal static string NameOf(int id) => ids.First(p => p.Value == id).Key;
    }

    public class Material : Object
    {
        readonly Dictionary<string, object> values = new Dictionary<string, object>();
        readonly HashSet<string> keywords = new HashSet<string>();
        readonly Dictionary<string, bool> passes = new Dictionary<string, bool>();
        public Shader shader { get; set; }
        /// <summary>
        /// The stub reads back -1 until a queue is set. The engine's getter gives the shader's
        /// queue when the material does not override it.
        /// </summary>
        public int renderQueue { get; set; } = -1;
        public MaterialGlobalIlluminationFlags globalIlluminationFlags { get; set; }
        public Material(Shader shader) { this.shader = shader; name = shader?.name ?? ""; }
        public Material(Material source) { shader = source.shader; CopyFrom(source); name = source.name; }
        internal override void CopyFrom(Object original)
        {
            var m = (Material)original;
            typeof(Material).GetField("values", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic).SetValue(this, new Dictionary<string, object>(m.values));
            typeof(Material).GetField("keywords", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic).SetValue(this, new HashSet<string>(m.keywords));
            typeof(Material).GetField("passes", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic).SetValue(this, new Dictionary<string, bool>(m.passes));
            renderQueue = m.renderQueue;
        }
        public string[] shaderKeywords { get => keywords.ToArray(); set { keywords.Clear(); foreach (var k in value ?? new string[0]) keywords.Add(k); } }
        public Color color { get => GetColor("_Color"); set => SetColor("_Color", value); }
        public Texture mainTexture { get => GetTexture("_MainTex"); set => SetTexture("_MainTex", value); }
        /// <summary>
        /// With no shader, or a shader listing no properties, every name counts as present. The
        /// engine answers false for properties the shader does not have.
        /// </summary>
        public bool HasProperty(string name) => shader == null || shader.properties.Count == 0 || shader.properties.Contains(name) || values.ContainsKey(name);
        public bool HasProperty(int id) => HasProperty(Shader.NameOf(id));
        public void SetFloat(string name, float v) => values[name] = v;
        public void SetFloat(int id, float v) => SetFloat(Shader.NameOf(id), v);
        public void SetInt(string name, int v) => values[name] = (float)v;
        public float GetFloat(string name) => values.TryGetValue(name, out var v) && v is float f ? f : 0f;
        public float GetFloat(int id) => GetFloat(Shader.NameOf(id));
        public int GetInt(string name) => (int)GetFloat(name);
        public void SetColor(string name, Color v) => values[name] = v;
        public void SetColor(int id, Color v) => SetColor(Shader.NameOf(id), v);
        public Color GetColor(string name) => values.TryGetValue(name, out var v) && v is Color c ? c : Color.white;
        public Color GetColor(int id) => GetColor(Shader.NameOf(id));
        public void SetVector(string name, Vector4 v) => values[name] = v;
        public void SetVector(int id, Vector4 v) => SetVector(Shader.NameOf(id), v);
        public Vector4 GetVector(string name) => values.TryGetValue(name, out var v) && v is Vector4 c ? c : Vector4.zero;
        public void SetTexture(string name, Texture v) => values[name] = v;
        public void SetTexture(int id, Texture v) => SetTexture(Shader.NameOf(id), v);
        public Texture GetTexture(string name) => values.TryGetValue(name, out var v) ? v as Texture : null;
        public Texture GetTexture(int id) => GetTexture(Shader.NameOf(id));
        public void SetTextureScale(string name, Vector2 v) => values[name + "_ST.scale"] = v;
        public void SetTextureOffset(string name, Vector2 v) => values[name + "_ST.offset"] = v;
        public void EnableKeyword(string k) => keywords.Add(k);
        public void DisableKeyword(string k) => keywords.Remove(k);
        public bool IsKeywordEnabled(string k) => keywords.Contains(k);
        public void SetOverrideTag(string tag, string value) => values["tag:" + tag] = value;
        public void SetShaderPassEnabled(string pass, bool enabled) => passes[pass] = enabled;
        public bool GetShaderPassEnabled(string pass) => !passes.TryGetValue(pass, out var e) || e;
    }

    public class MaterialPropertyBlock
    {
        readonly Dictionary<string, object> values = new Dictionary<string, object>();
        public bool isEmpty => values.Count == 0;
        public void Clear() => values.Clear();
        public void SetFloat(string name, float v) => values[name] = v;
        public void SetFloat(int id, float v) => SetFloat(Shader.NameOf(id), v);
        public void SetColor(string name, Color v) => values[name] = v;
        public void SetColor(int id, Color v) => SetColor(Shader.NameOf(id), v);
        public void SetVector(string name, Vector4 v) => values[name] = v;
        public void SetVector(int id, Vector4 v) => SetVector(Shader.NameOf(id), v);
        public void SetVectorArray(string name, Vector4[] v) => values[name] = v.ToArray();
        public void SetVectorArray(int id, Vector4[] v) => SetVectorArray(Shader.NameOf(id), v);
        public void SetTexture(string name, Texture v) => values[name] = v;
        public void SetTexture(int id, Texture v) => SetTexture(Shader.NameOf(id), v);
        public float GetFloat(string name) => values.TryGetValue(name, out var v) && v is float f ? f : 0f;
        public Color GetColor(string name) => values.TryGetValue(name, out var v) && v is Color c ? c : Color.clear;
        public Vector4 GetVector(string name) => values.TryGetValue(name, out var v) && v is Vector4 c ? c : Vector4.zero;
        internal void CopyTo(MaterialPropertyBlock other) { other.values.Clear(); foreach (var p in values) other.values[p.Key] = p.Value; }
    }

    public class Texture : Object
    {
        public virtual int width { get; protected set; }
        public virtual int height { get; protected set; }
        public FilterMode filterMode { get; set; } = FilterMode.Bilinear;
        public TextureWrapMode wrapMode { get => wrapModeU; set => wrapModeU = wrapModeV = value; }
        public TextureWrapMode wrapModeU { get; set; }
        public TextureWrapMode wrapModeV { get; set; }
        public int anisoLevel { get; set; } = 1;
        public float mipMapBias { get; set; }
        public int mipmapCount { get; protected set; } = 1;
        public bool isDataSRGB { get; protected set; } = true;
        public TextureDimension dimension { get; protected set; } = TextureDimension.Tex2D;
        public Vector4 textureHDRDecodeValues => new Vector4(1, 1, 0, 0);
        public Texture() { Engine.assets.Add(this); }
    }

    public class Texture2D : Texture
    {
        Color32[] pixels;
        byte[] raw;
        public TextureFormat format { get; private set; }
        public bool isReadable { get; private set; } = true;
        public Texture2D(int width, int height) : this(width, height, TextureFormat.RGBA32, true) { }
        public Texture2D(int width, int height, TextureFormat format, bool mipChain) : this(width, height, format, mipChain, false) { }
        public Texture2D(int width, int height, TextureFormat format, bool mipChain, bool linear) : this(width, height, format, mipChain ? 1 + (int)Math.Floor(Math.Log(Math.Max(width, height), 2)) : 1, linear) { }
        public Texture2D(int width, int height, TextureFormat format, int mipCount, bool linear)
        {
            this.width = width; this.height = height; this.format = format; mipmapCount = mipCount; isDataSRGB = !linear;
            pixels = new Color32[width * height];
        }
        public Color32[] GetPixels32() => (Color32[])pixels.Clone();
        public Color[] GetPixels() => pixels.Select(p => (Color)p).ToArray();
        public Color GetPixel(int x, int y) => pixels[Mathf.Clamp(y, 0, height - 1) * width + Mathf.Clamp(x, 0, width - 1)];
        /// <summary>
        /// This samples the nearest pixel with no interpolation, unlike the engine, which blends
        /// the four neighbouring pixels.
        /// </summary>
        public Color GetPixelBilinear(float u, float v) => GetPixel(Mathf.FloorToInt(u * width), Mathf.FloorToInt(v * height));
        public void SetPixels32(Color32[] p) { if (p.Length != pixels.Length) throw new ArgumentException("Array size mismatch"); pixels = (Color32[])p.Clone(); }
        public void SetPixels(Color[] p) => SetPixels32(p.Select(c => (Color32)c).ToArray());
        public void SetPixel(int x, int y, Color c) => pixels[y * width + x] = c;
        public void Apply() => Apply(true, false);
        public void Apply(bool updateMipmaps) => Apply(updateMipmaps, false);
        /// <summary>
        /// The only effect here is clearing isReadable, and GetPixels still works afterwards. The
        /// engine uploads to the GPU and then refuses to read a non-readable texture from script.
        /// </summary>
        public void Apply(bool updateMipmaps, bool makeNoLongerReadable) { if (makeNoLongerReadable) isReadable = false; }
        /// <summary>
        /// The bytes are kept only for GetRawTextureData and never reach the pixels that GetPixel
        /// and GetPixels read, whereas the engine fills the texture from them.
        /// </summary>
        public void LoadRawTextureData(byte[] data) { raw = (byte[])data.Clone(); }
        public byte[] GetRawTextureData() => raw ?? pixels.SelectMany(p => new[] { p.r, p.g, p.b, p.a }).ToArray();
        public bool Reinitialize(int w, int h) { width = w; height = h; pixels = new Color32[w * h]; return true; }
        public bool LoadImage(byte[] data) => ImageConversion.LoadImage(this, data, false);
        public bool LoadImage(byte[] data, bool markNonReadable) => ImageConversion.LoadImage(this, data, markNonReadable);
        internal void SetDecoded(int w, int h, Color32[] p, bool markNonReadable)
        {
            width = w; height = h; pixels = p; format = TextureFormat.RGBA32;
            if (markNonReadable) isReadable = false;
        }
    }

    public static class ImageConversion
    {
        /// <summary>Decodes PNG or JPEG bytes into the texture (rows bottom-up, as the engine does).</summary>
        public static bool LoadImage(Texture2D texture, byte[] data) => LoadImage(texture, data, false);
        public static bool LoadImage(Texture2D texture, byte[] data, bool markNonReadable)
        {
            if (data == null || data.Length == 0) return false;
            StbImageSharp.ImageResult image;
            try { image = StbImageSharp.ImageResult.FromMemory(data, StbImageSharp.ColorComponents.RedGreenBlueAlpha); }
            catch (Exception) { return false; }
            var p = new Color32[image.Width * image.Height];
            for (int y = 0; y < image.Height; y++)
                for (int x = 0; x < image.Width; x++)
                {
                    int s = ((image.Height - 1 - y) * image.Width + x) * 4;
                    p[y * image.Width + x] = new Color32(image.Data[s], image.Data[s + 1], image.Data[s + 2], image.Data[s + 3]);
                }
            texture.SetDecoded(image.Width, image.Height, p, markNonReadable);
            return true;
        }
    }

    public sealed class Cubemap : Texture
    {
        readonly Color[][] faces = new Color[6][];
        public Cubemap(int size, TextureFormat format, bool mipChain)
        {
            width = height = size; dimension = TextureDimension.Cube;
            for (int i = 0; i < 6; i++) faces[i] = new Color[size * size];
        }
        public void SetPixels(Color[] colors, CubemapFace face) => faces[(int)face] = (Color[])colors.Clone();
        public Color[] GetPixels(CubemapFace face) => (Color[])faces[(int)face].Clone();
        public void Apply() { }
        public void Apply(bool updateMipmaps, bool makeNoLongerReadable) { }
    }

    public sealed class Sprite : Object
    {
        public Texture2D texture { get; private set; }
        public Rect rect { get; private set; }
        public Vector2 pivot { get; private set; }
        public float pixelsPerUnit { get; private set; } = 100f;
        public Vector4 border { get; private set; }
        /// <summary>
        /// The bounds are centred on the origin whatever the pivot. The engine offsets the bounds'
        /// centre by the pivot, so a bottom-left pivot puts the centre at half the size.
        /// </summary>
        public Bounds bounds => new Bounds(Vector3.zero, new Vector3(rect.width / pixelsPerUnit, rect.height / pixelsPerUnit, 0));
        public Sprite() { Engine.assets.Add(this); }
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot) => Create(texture, rect, pivot, 100f);
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit) => Create(texture, rect, pivot, pixelsPerUnit, 0, SpriteMeshType.Tight, Vector4.zero);
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit, uint extrude, SpriteMeshType meshType) => Create(texture, rect, pivot, pixelsPerUnit, extrude, meshType, Vector4.zero);
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit, uint extrude, SpriteMeshType meshType, Vector4 border)
        {
            if (texture == null) throw new ArgumentNullException(nameof(texture));
            return new Sprite { texture = texture, rect = rect, pivot = new Vector2(pivot.x * rect.width, pivot.y * rect.height), pixelsPerUnit = pixelsPerUnit, border = border };
        }
    }

    public sealed class Mesh : Object
    {
        int[][] triangles = new int[1][] { new int[0] };
        public Mesh() { Engine.assets.Add(this); }
        public IndexFormat indexFormat { get; set; }
        public Vector3[] vertices { get; set; } = new Vector3[0];
        public Vector3[] normals { get; set; } = new Vector3[0];
        public Vector4[] tangents { get; set; } = new Vector4[0];
        public Vector2[] uv { get; set; } = new Vector2[0];
        public Vector2[] uv2 { get; set; } = new Vector2[0];
        public Vector2[] uv3 { get; set; } = new Vector2[0];
        public Color[] colors { get; set; } = new Color[0];
        public BoneWeight[] boneWeights { get; set; } = new BoneWeight[0];
        public Matrix4x4[] bindposes { get; set; } = new Matrix4x4[0];
        public Bounds bounds { get; set; }
        public int vertexCount => vertices.Length;
        public bool isReadable => true;
        public int subMeshCount
        {
            get => triangles.Length;
            set { var t = new int[value][]; for (int i = 0; i < value; i++) t[i] = i < triangles.Length ? triangles[i] : new int[0]; triangles = t; }
        }
        public int[] GetTriangles(int submesh) => (int[])triangles[submesh].Clone();
        public int[] GetIndices(int submesh) => GetTriangles(submesh);
        public void SetTriangles(int[] t, int submesh) => SetTriangles(t, submesh, true);
        public void SetTriangles(List<int> t, int submesh, bool calculateBounds = true) => SetTriangles(t.ToArray(), submesh, calculateBounds);
        public void SetTriangles(int[] t, int submesh, bool calculateBounds)
        {
            // Out-of-range indices throw here, where the engine logs an error and leaves the
            // triangles unchanged.
            if (t.Any(i => i < 0 || i >= vertices.Length)) throw new ArgumentException("Mesh.SetTriangles: indices out of bounds");
            triangles[submesh] = (int[])t.Clone();
            if (calculateBounds) RecalculateBounds();
        }
        /// <summary>
        /// The topology is ignored and the indices are stored as triangles, unlike the engine,
        /// which keeps lines and points as such.
        /// </summary>
        public void SetIndices(int[] t, MeshTopology topology, int submesh) => SetTriangles(t, submesh, true);
        public int[] triangles_ => triangles.SelectMany(t => t).ToArray();
        public void RecalculateBounds()
        {
            if (vertices.Length == 0) { bounds = new Bounds(); return; }
            var b = new Bounds(vertices[0], Vector3.zero);
            foreach (var v in vertices) b.Encapsulate(v);
            bounds = b;
        }
        public void RecalculateNormals()
        {
            var n = new Vector3[vertices.Length];
            foreach (var t in triangles)
                for (int i = 0; i + 2 < t.Length; i += 3)
                {
                    var f = Vector3.Cross(vertices[t[i + 1]] - vertices[t[i]], vertices[t[i + 2]] - vertices[t[i]]);
                    n[t[i]] += f; n[t[i + 1]] += f; n[t[i + 2]] += f;
                }
            normals = n.Select(v => v.normalized).ToArray();
        }
        public void RecalculateTangents()
        {
            // Tangents come from crossing each normal with world up and ignore the UVs. The engine
            // derives tangents from the UV layout.
            tangents = normals.Select(n => { var t = Vector3.Cross(n, Vector3.up); if (t.sqrMagnitude < 1e-6f) t = Vector3.right; t = t.normalized; return new Vector4(t.x, t.y, t.z, 1f); }).ToArray();
        }
        /// <summary>
        /// Nothing happens here, so isReadable stays true even when markNoLongerReadable is passed.
        /// </summary>
        public void UploadMeshData(bool markNoLongerReadable) { }
        public void SetVertices(List<Vector3> v) => vertices = v.ToArray();
        /// <summary>
        /// Every channel above 1 lands in uv3, unlike the engine, where channel 3 and up fill uv4
        /// and later sets.
        /// </summary>
        public void SetUVs(int channel, List<Vector2> v) { if (channel == 0) uv = v.ToArray(); else if (channel == 1) uv2 = v.ToArray(); else uv3 = v.ToArray(); }
        public void GetVertices(List<Vector3> v) { v.Clear(); v.AddRange(vertices); }
    }

    public enum MeshTopology { Triangles = 0, Lines = 3, Points = 5 }

    public class Renderer : Component
    {
        Material[] shared = new Material[0];
        readonly MaterialPropertyBlock block = new MaterialPropertyBlock();
        bool enabled_ = true;
        public bool enabled { get => enabled_; set => enabled_ = value; }
        public bool isVisible => enabled_ && gameObject.activeInHierarchy && !forceRenderingOff;
        public bool forceRenderingOff { get; set; }
        public ShadowCastingMode shadowCastingMode { get; set; } = ShadowCastingMode.On;
        public bool receiveShadows { get; set; } = true;
        public MotionVectorGenerationMode motionVectorGenerationMode { get; set; }
        public ReflectionProbeUsage reflectionProbeUsage { get; set; } = ReflectionProbeUsage.BlendProbes;
        public LightProbeUsage lightProbeUsage { get; set; } = LightProbeUsage.BlendProbes;
        public int sortingOrder { get; set; }
        public int sortingLayerID { get; set; }
        public string sortingLayerName { get; set; } = "Default";
        public Transform probeAnchor { get; set; }
        public virtual Bounds bounds => new Bounds(transform.position, Vector3.zero);
        public Bounds localBounds { get; set; }
        public Material[] sharedMaterials { get => (Material[])shared.Clone(); set => shared = (Material[])(value ?? new Material[0]).Clone(); }
        public Material sharedMaterial { get => shared.Length > 0 ? shared[0] : null; set { if (shared.Length == 0) shared = new Material[1]; shared[0] = value; } }
        public Material[] materials
        {
            get
            {
                for (int i = 0; i < shared.Length; i++) if (shared[i] != null && !shared[i].name.EndsWith(" (Instance)")) { shared[i] = new Material(shared[i]); shared[i].name += " (Instance)"; }
                return sharedMaterials;
            }
            set => sharedMaterials = value;
        }
        public Material material { get => materials.FirstOrDefault(); set => sharedMaterial = value; }
        public bool HasPropertyBlock() => !block.isEmpty;
        public void GetPropertyBlock(MaterialPropertyBlock dest) => block.CopyTo(dest);
        public void SetPropertyBlock(MaterialPropertyBlock source) { if (source == null) block.Clear(); else source.CopyTo(block); }
        readonly Dictionary<int, MaterialPropertyBlock> slotBlocks = new Dictionary<int, MaterialPropertyBlock>();
        public void GetPropertyBlock(MaterialPropertyBlock dest, int materialIndex) { if (slotBlocks.TryGetValue(materialIndex, out var b)) b.CopyTo(dest); else dest.Clear(); }
        public void SetPropertyBlock(MaterialPropertyBlock source, int materialIndex) { if (source == null) slotBlocks.Remove(materialIndex); else { var b = new MaterialPropertyBlock(); source.CopyTo(b); slotBlocks[materialIndex] = b; } }
        public void GetSharedMaterials(List<Material> result) { result.Clear(); result.AddRange(shared); }
        public void SetSharedMaterials(List<Material> value) => sharedMaterials = value.ToArray();
        /// <summary>
        /// The list always comes back empty, while the engine fills it with the reflection probes
        /// that affect the renderer.
        /// </summary>
        public void GetClosestReflectionProbes(List<ReflectionProbeBlendInfo> result) => result.Clear();
        internal override void CopyFrom(Object original)
        {
            shared = (Material[])((Renderer)original).shared.Clone();
            typeof(Renderer).GetField("block", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic).SetValue(this, new MaterialPropertyBlock());
            ((Renderer)original).block.CopyTo(block);
        }
    }

    public class MeshRenderer : Renderer
    {
        public override Bounds bounds
        {
            get
            {
                var mesh = GetComponent<MeshFilter>()?.sharedMesh;
                // Only the scale is applied to the mesh's size, so rotation never widens the box.
                // The engine gives a world-space box enclosing the rotated mesh.
                return mesh == null ? base.bounds : new Bounds(transform.TransformPoint(mesh.bounds.center), Vector3.Scale(mesh.bounds.size, transform.lossyScale));
            }
        }
    }

    public enum SkinQuality { Auto = 0, Bone1 = 1, Bone2 = 2, Bone4 = 4 }
    public sealed class SkinnedMeshRenderer : Renderer
    {
        public SkinQuality quality { get; set; }
        public Mesh sharedMesh { get; set; }
        public Transform[] bones { get; set; } = new Transform[0];
        public Transform rootBone { get; set; }
        public bool updateWhenOffscreen { get; set; }
        public override Bounds bounds
        {
            get
            {
                if (sharedMesh == null) return base.bounds;
                var root = rootBone != null ? rootBone : transform;
                return new Bounds(root.TransformPoint(sharedMesh.bounds.center), Vector3.Scale(sharedMesh.bounds.size, root.lossyScale));
            }
        }
        /// <summary>
        /// The shared mesh's vertices and normals are copied unchanged, with no bone transforms
        /// applied, unlike the engine, which bakes the current skinned pose.
        /// </summary>
        public void BakeMesh(Mesh mesh) { mesh.vertices = sharedMesh.vertices; mesh.normals = sharedMesh.normals; }
        internal override void CopyFrom(Object original) { base.CopyFrom(original); bones = ((SkinnedMeshRenderer)original).bones; }
    }

    public sealed class MeshFilter : Component
    {
        public Mesh sharedMesh { get; set; }
        /// <summary>
        /// Reading mesh gives the shared mesh itself, unlike the engine, which first makes an
        /// instance private to this filter.
        /// </summary>
        public Mesh mesh { get => sharedMesh; set => sharedMesh = value; }
    }

    public sealed class SpriteRenderer : Renderer
    {
        public Sprite sprite { get; set; }
        public Color color { get; set; } = Color.white;
        public bool flipX { get; set; }
        public bool flipY { get; set; }
        public SpriteDrawMode drawMode { get; set; }
        public Vector2 size { get; set; }
        public SpriteMaskInteraction maskInteraction { get; set; }
    }

    public sealed class Light : Behaviour
    {
        public LightType type { get; set; } = LightType.Point;
        public Color color { get; set; } = Color.white;
        public float intensity { get; set; } = 1f;
        public float range { get; set; } = 10f;
        public float spotAngle { get; set; } = 30f;
        public float innerSpotAngle { get; set; } = 21.8f;
        public int cullingMask { get; set; } = -1;
        public LightBakingOutput bakingOutput { get; set; } = new LightBakingOutput { lightmapBakeType = LightmapBakeType.Realtime };
    }

    public class Collider : Component
    {
        public bool enabled { get; set; } = true;
        public bool isTrigger { get; set; }
    }

    public sealed class CapsuleCollider : Collider
    {
        public Vector3 center { get; set; }
        public float radius { get; set; } = 0.5f;
        public float height { get; set; } = 2f;
        public int direction { get; set; } = 1;
    }

    public struct RaycastHit
    {
        public Vector3 point { get; set; }
        public Vector3 normal { get; set; }
        public float distance { get; set; }
        public Collider collider { get; set; }
        public Transform transform => collider?.transform;
    }

    public sealed class BoxCollider : Collider
    {
        public Vector3 center { get; set; }
        public Vector3 size { get; set; } = Vector3.one;
    }

    /// <summary>
    /// No physics world is simulated here: rays are tested against the box colliders of active
    /// objects, plain geometry, nearest hit first. A ray that starts inside a box does not hit it.
    /// </summary>
    public static class Physics
    {
        public const int DefaultRaycastLayers = -5;
        public static int RaycastNonAlloc(Ray ray, RaycastHit[] results, float maxDistance, int layerMask, QueryTriggerInteraction query) => RaycastNonAlloc(ray.origin, ray.direction, results, maxDistance, layerMask, query);
        public static int RaycastNonAlloc(Vector3 origin, Vector3 direction, RaycastHit[] results, float maxDistance, int layerMask) => RaycastNonAlloc(origin, direction, results, maxDistance, layerMask, QueryTriggerInteraction.UseGlobal);
        public static int RaycastNonAlloc(Vector3 origin, Vector3 direction, RaycastHit[] results, float maxDistance, int layerMask, QueryTriggerInteraction query)
        {
            // The hits come back sorted nearest first, whereas the engine's RaycastNonAlloc gives
            // no guaranteed order.
            var found = Hits(origin, direction, maxDistance, layerMask, query).Take(results.Length).ToArray();
            found.CopyTo(results, 0);
            return found.Length;
        }
        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hit, float maxDistance, int layerMask)
        {
            hit = Hits(origin, direction, maxDistance, layerMask, QueryTriggerInteraction.UseGlobal).FirstOrDefault();
            return hit.collider != null;
        }

        static IEnumerable<RaycastHit> Hits(Vector3 origin, Vector3 direction, float maxDistance, int layerMask, QueryTriggerInteraction query)
        {
            direction = direction.normalized;
            var hits = new List<RaycastHit>();
            foreach (var box in Object.FindObjectsOfType<BoxCollider>())
            {
                if (!box.enabled || !box.gameObject.activeInHierarchy || (layerMask & (1 << box.gameObject.layer)) == 0 || (box.isTrigger && query == QueryTriggerInteraction.Ignore)) continue;
                // Slab test in the box's space; the local ray keeps the world distance as its parameter.
                var t = box.transform;
                Vector3 o = t.InverseTransformPoint(origin) - box.center, d = t.InverseTransformVector(direction), normal = Vector3.zero;
                float enter = float.NegativeInfinity, exit = float.PositiveInfinity;
                bool miss = false;
                for (int axis = 0; axis < 3 && !miss; axis++)
                {
                    float half = Mathf.Abs(box.size[axis]) * .5f;
                    if (Mathf.Abs(d[axis]) < 1e-9f) { miss = Mathf.Abs(o[axis]) > half; continue; }
                    float a = (-half - o[axis]) / d[axis], b = (half - o[axis]) / d[axis];
                    if (Mathf.Min(a, b) > enter) { enter = Mathf.Min(a, b); normal = Vector3.zero; normal[axis] = d[axis] > 0 ? -1f : 1f; }
                    exit = Mathf.Min(exit, Mathf.Max(a, b));
                }
                if (miss || enter < 0f || enter > exit || enter > maxDistance) continue;
                hits.Add(new RaycastHit { point = origin + direction * enter, normal = t.TransformDirection(normal), distance = enter, collider = box });
            }
            return hits.OrderBy(h => h.distance);
        }
    }

    public enum QueryTriggerInteraction { UseGlobal, Ignore, Collide }
    public struct Ray { public Vector3 origin, direction; public Ray(Vector3 o, Vector3 d) { origin = o; direction = d.normalized; } }

    /// <summary>
    /// Bundles of compiled engine assets cannot be read without the engine. On this stand-in a bundle
    /// file is a plain-text listing of its assets, one a line: "shader &lt;asset path&gt;" or
    /// "material &lt;name&gt; &lt;keyword&gt; ...". Any other file fails to load, as a corrupt archive does.
    /// </summary>
    public sealed class AssetBundle : Object
    {
        readonly List<Object> assets = new List<Object>();
        public static AssetBundle LoadFromFile(string path)
        {
            if (!File.Exists(path)) { Debug.LogError("Unable to open archive file: " + path); return null; }
            var bundle = new AssetBundle { name = Path.GetFileName(path) };
            foreach (var line in File.ReadAllLines(path))
            {
                var words = line.Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
                if (words.Length == 0) continue;
                if (words.Length == 2 && words[0] == "shader") bundle.assets.Add(new Shader { name = words[1] });
                else if (words.Length >= 2 && words[0] == "material") bundle.assets.Add(new Material((Shader)null) { name = words[1], shaderKeywords = words.Skip(2).ToArray() });
                else { Debug.LogError("Unable to read header from archive file: " + path); return null; }
            }
            return bundle;
        }
        public T LoadAsset<T>(string name) where T : Object => assets.OfType<T>().FirstOrDefault(a => a.name == name);
        public T[] LoadAllAssets<T>() where T : Object => assets.OfType<T>().ToArray();
        public void Unload(bool unloadAllLoadedObjects)
        {
            destroyed = true;
            if (unloadAllLoadedObjects) foreach (var asset in assets) asset.destroyed = true;
        }
    }
}

namespace UnityEngine.Rendering
{
    public enum IndexFormat { UInt16, UInt32 }
    public enum AmbientMode { Skybox = 0, Trilight = 1, Flat = 3, Custom = 4 }
    public enum ShadowCastingMode { Off, On, TwoSided, ShadowsOnly }
    public enum ReflectionProbeUsage { Off, BlendProbes, BlendProbesAndSkybox, Simple }
    public enum LightProbeUsage { Off, BlendProbes, UseProxyVolume = 2, CustomProvided = 4 }
    public enum TextureDimension { Unknown = -1, None = 0, Any = 1, Tex2D = 2, Tex3D = 3, Cube = 4 }
    public enum BlendMode { Zero = 0, One = 1, SrcAlpha = 5, OneMinusSrcAlpha = 10 }
    public enum CompareFunction { Disabled, Never, Less, Equal, LessEqual, Greater, NotEqual, GreaterEqual, Always }
    public enum CullMode { Off, Front, Back }

    public class RenderPipelineAsset : Object { }
    public static class GraphicsSettings { public static RenderPipelineAsset currentRenderPipeline { get; set; } }

    public struct ReflectionProbeBlendInfo { public ReflectionProbe probe; public float weight; }
    public sealed class ReflectionProbe : Behaviour
    {
        public Texture texture { get; set; }
        public Vector4 textureHDRDecodeValues => new Vector4(1, 1, 0, 0);
        public float intensity { get; set; } = 1f;
        public static Texture defaultTexture => null;
        public static Vector4 defaultTextureHDRDecodeValues => new Vector4(1, 1, 0, 0);
    }

    /// <summary>Order-2 spherical harmonics with the engine's coefficient layout [channel, coefficient].</summary>
    public struct SphericalHarmonicsL2
    {
        float[] c;
        public float this[int rgb, int coefficient]
        {
            get => c == null ? 0f : c[rgb * 9 + coefficient];
            set { c ??= new float[27]; c[rgb * 9 + coefficient] = value; }
        }
        public void AddAmbientLight(Color color) { this[0, 0] += color.r; this[1, 0] += color.g; this[2, 0] += color.b; }
        public void Evaluate(Vector3[] directions, Color[] results)
        {
            for (int i = 0; i < directions.Length && i < results.Length; i++)
            {
                var d = directions[i];
                float[] basis = { 1f, d.y, d.z, d.x, d.x * d.y, d.y * d.z, 3f * d.z * d.z - 1f, d.x * d.z, d.x * d.x - d.y * d.y };
                float[] rgb = new float[3];
                for (int ch = 0; ch < 3; ch++) for (int k = 0; k < 9; k++) rgb[ch] += this[ch, k] * basis[k];
                results[i] = new Color(rgb[0], rgb[1], rgb[2], 1f);
            }
        }
    }
}
