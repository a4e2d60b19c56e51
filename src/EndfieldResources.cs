/*
 * Loads a shader asset bundle, a JSON material profile and texture files from one folder, and
 * builds replacement materials for a fixed set of named PMX submesh materials. EnsureLoaded does
 * the loading once: success is remembered through the bundle field and failure through a flag that
 * Retry clears. TryCreateMaterials calls it first, then turns each recognised baseline material
 * into a new material from its profile record, fetching textures on demand through Texture, which
 * caches them by name. Textures and the generated cubemap belong to the instance and are freed by
 * Dispose, while the returned materials are not tracked and belong to the caller. Every file path
 * goes through Inside, which keeps reads under the root folder.
 */
using BepInEx;
using HarmonyLib;
using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine;
using UnityEngine.Rendering;

// Built-in-renderer-only asset host for controlled Rossi shader experiments.
namespace WKPmxAvatar
{
    public sealed class EndfieldResources : IDisposable
    {
        /// <summary>
        /// Equals the number of distinct names the suffix mapping in TryCreateMaterials recognises,
        /// counting the eye overlay; the result must match it exactly.
        /// </summary>
        public const int ExpectedMappedCount = 12;
        [Serializable] public class Profile { public MaterialInfo[] materials; public TextureInfo[] textures; }
        [Serializable] public class TextureInfo
        {
            /// <summary>
            /// unityColorSpace 0 makes Texture create the texture as linear (no sRGB conversion);
            /// any other value leaves it sRGB.
            /// </summary>
            public string name, file; public int width, height, unityFormat, unityColorSpace, mips;
            public TextureSettings settings;
        }
        [Serializable] public class TextureSettings { public int m_FilterMode, m_WrapU, m_WrapV, m_Aniso; public float m_MipBias; }
        [Serializable] public class Slot { public string slot, texture; public Vector2 scale, offset; }
        [Serializable] public class Floats
        {
            /// <summary>
            /// Each field name must match a shader property exactly, because TryCreateMaterials
            /// copies these values by reflection over the field names.
            /// </summary>
            public float _BumpScale, _Metallic, _Specular, _Smoothness, _EmissionBrightness, _SpecRampIridescentMode,
                _SpecBumpScale, _UseShadowLutTex, _ShadowColorBrightness, _ShadowColorSaturation, _AnisotropyValue,
                _AnisotropyValue2, _AnisotropyDirX, _AnisotropyIntensity, _AnisotropyEdgeFade, _AnisotropyRange2,
                _SpecularLine, _LineValue, _LineRange, _LineIntensity, _LineSaturation, _MatcapNormalScale, _UseMatcap,
                _FaceHighlightMap, _FaceRimOffScale, _SkinRimOffScale;
        }
        [Serializable] public class Colors { public Color _BaseColor, _EmissionColor, _AnisotropyColor2, _MatcapColor, _EyeScatteringColor, _SDFRimColor, _HighlightMapVector; }
        [Serializable] public class MaterialInfo
        {
            public string name; public string[] keywords; public Slot[] textures; public Floats floats; public Colors colors;
        }
        /// <summary>
        /// Always ends with a directory separator, so the prefix test in Inside rejects a sibling
        /// folder whose name merely starts with the same characters.
        /// </summary>
        readonly string folder;
        Profile profile;
        AssetBundle bundle;
        Shader cloth, surface, eyeShadow;
        Cubemap environment;
        /// <summary>
        /// Set only when EnsureLoaded fails; while set, later calls return false without touching
        /// disk until Retry clears it.
        /// </summary>
        bool failed;
        /// <summary>
        /// Holds every texture and the cubemap this instance creates, so Dispose can destroy them
        /// even when a load threw halfway.
        /// </summary>
        readonly List<UnityEngine.Object> owned = new List<UnityEngine.Object>();
        readonly Dictionary<string, Texture2D> textures = new Dictionary<string, Texture2D>(StringComparer.Ordinal);
        public string Status { get; private set; } = "Not loaded";

        public EndfieldResources(string root) { folder = Path.GetFullPath(root) + Path.DirectorySeparatorChar; }

        string Inside(string relative)
        {
            // Rooted paths are rejected before combining, because Path.Combine would otherwise
            // discard the folder and return the rooted path unchanged.
            if (string.IsNullOrEmpty(relative) || Path.IsPathRooted(relative)) throw new InvalidDataException("Resource path must be relative");
            var p = Path.GetFullPath(Path.Combine(folder, relative));
            // With folder "C:\r\" and relative "..\x", GetFullPath yields "C:\x", which lacks the
            // prefix and throws; "sub\a.png" yields "C:\r\sub\a.png" and passes.
            if (!p.StartsWith(folder, StringComparison.OrdinalIgnoreCase)) throw new InvalidDataException("Resource path escapes rendering folder");
            return p;
        }

        public bool EnsureLoaded()
        {
            // A loaded bundle means an earlier call succeeded, so repeated calls are cheap.
            if (bundle) return true;
            if (failed) return false;
            try
            {
                if (GraphicsSettings.currentRenderPipeline) throw new NotSupportedException("Experimental shaders require Built-in rendering");
                var profilePath = Inside("rossi-original-materials.json");
                if (new FileInfo(profilePath).Length > 4194304) throw new InvalidDataException("Material profile too large");
                // TypeNameHandling.None and ignored metadata stop JSON content from choosing which
                // .NET types are created; MaxDepth caps nesting at 64 levels.
                profile = Newtonsoft.Json.JsonConvert.DeserializeObject<Profile>(File.ReadAllText(profilePath), new Newtonsoft.Json.JsonSerializerSettings
                {
                    TypeNameHandling = Newtonsoft.Json.TypeNameHandling.None,
                    MetadataPropertyHandling = Newtonsoft.Json.MetadataPropertyHandling.Ignore,
                    MaxDepth = 64
                });
                // Also rejects a missing file body, since DeserializeObject of empty text yields
                // null.
                if (profile?.materials == null || profile.textures == null || profile.materials.Length < 1 || profile.materials.Length > 64 || profile.textures.Length < 1 || profile.textures.Length > 128)
                    throw new InvalidDataException("Invalid material profile (materials=" + (profile?.materials?.Length.ToString() ?? "null") + ", textures=" + (profile?.textures?.Length.ToString() ?? "null") + ")");
                var bundlePath = Inside("rossi-cloth-prototype.bundle");
                if (new FileInfo(bundlePath).Length > 64 * 1024 * 1024) throw new InvalidDataException("Shader bundle too large");
                bundle = AssetBundle.LoadFromFile(bundlePath);
                if (!bundle) throw new InvalidDataException("Shader bundle could not load");
                cloth = bundle.LoadAsset<Shader>("Assets/Shaders/RossiCloth.shader");
                surface = bundle.LoadAsset<Shader>("Assets/Shaders/RossiSurface.shader");
                eyeShadow = bundle.LoadAsset<Shader>("Assets/Shaders/RossiEyeShadow.shader");
                // The eye overlay shader is checked separately so its failure is reported with its
                // own message.
                if (!eyeShadow || !eyeShadow.isSupported) throw new NotSupportedException("Eye shadow shader unsupported");
                if (!cloth || !surface || !cloth.isSupported || !surface.isSupported) throw new NotSupportedException("Experimental shader unsupported");
                var materials = bundle.LoadAllAssets<Material>();
                var variants = new HashSet<string>();
                foreach (var material in materials)
                {
                    var keywords = material.shaderKeywords;
                    // Sorting makes keyword order irrelevant, so two materials with the same
                    // keywords in a different order collapse to one variant string.
                    Array.Sort(keywords);
                    variants.Add(string.Join(" ", keywords));
                }
                // Requires exactly 32 materials, all with distinct keyword combinations; a
                // duplicate combination drops the set count below 32 and fails the load.
                if (materials.Length != 32 || variants.Count != 32) throw new InvalidDataException("Incomplete cloth shader variants");
                environment = StudioEnvironment(); owned.Add(environment);
                Status = "Ready (experimental)";
                return true;
            }
            catch (Exception e)
            {
                // Dispose clears anything partially loaded (the bundle and owned objects) before
                // the failure is latched.
                Dispose(); failed = true; Status = "Base textures: " + e.Message;
                return false;
            }
        }

        Texture2D Texture(string name)
        {
            // Materials sharing a texture name receive the same Texture2D instance.
            if (textures.TryGetValue(name, out var existing)) return existing;
            var t = Array.Find(profile.textures, x => x.name == name);
            if (t == null || t.settings == null || t.width < 1 || t.height < 1 || t.width > 8192 || t.height > 8192 || t.mips < 1 || t.mips > 15) throw new InvalidDataException("Invalid texture metadata: " + name);
            if (t.unityFormat != (int)TextureFormat.RGBA32 && t.unityFormat != (int)TextureFormat.BC7 && t.unityFormat != (int)TextureFormat.BC5)
                throw new NotSupportedException("Texture format: " + t.unityFormat);
            if (!SystemInfo.SupportsTextureFormat((TextureFormat)t.unityFormat)) throw new NotSupportedException("GPU texture format: " + t.unityFormat);
            var filePath = Inside(t.file);
            if (new FileInfo(filePath).Length > 128 * 1024 * 1024) throw new InvalidDataException("Texture file too large");
            var data = File.ReadAllBytes(filePath);
            // Registered in owned right away, so if the checks below throw, the half-built texture
            // is still destroyed at the next Dispose.
            var texture = new Texture2D(t.width, t.height, (TextureFormat)t.unityFormat, t.mips, t.unityColorSpace == 0);
            owned.Add(texture);
            if (t.file.EndsWith(".dds", StringComparison.OrdinalIgnoreCase))
            {
                // The DDS path expects a fixed 148-byte header; the magic value, the height, width
                // and mip count at offsets 12, 16 and 28, and a value at offset 84 must all match
                // the metadata.
                if (data.Length < 148 || BitConverter.ToUInt32(data, 0) != 0x20534444 || BitConverter.ToInt32(data, 12) != t.height
                    || BitConverter.ToInt32(data, 16) != t.width || BitConverter.ToInt32(data, 28) != t.mips || BitConverter.ToUInt32(data, 84) != 0x30315844)
                    throw new InvalidDataException("DDS header mismatch: " + name);
                // The format code at offset 128 must be the one fixed for BC7 or the one fixed for
                // every other accepted format.
                var expectedFormat = t.unityFormat == (int)TextureFormat.BC7 ? 98 : 83;
                if (BitConverter.ToInt32(data, 128) != expectedFormat) throw new InvalidDataException("DDS format mismatch: " + name);
                long payload = 0;
                int mipWidth = t.width, mipHeight = t.height;
                for (var level = 0; level < t.mips; level++)
                {
                    // Sizes each mip as 4x4 blocks of 16 bytes, at least one block per side; for
                    // 256x128 with 3 mips this is 64*32*16 + 32*16*16 + 16*8*16 = 43008 bytes, so
                    // the file must be 43156.
                    payload += (long)Math.Max(1, (mipWidth + 3) / 4) * Math.Max(1, (mipHeight + 3) / 4) * 16;
                    mipWidth = Math.Max(1, mipWidth / 2); mipHeight = Math.Max(1, mipHeight / 2);
                }
                if (data.Length != 148 + payload) throw new InvalidDataException("DDS mip payload mismatch: " + name);
                var payloadData = new byte[data.Length - 148]; Array.Copy(data, 148, payloadData, 0, payloadData.Length);
                // The mips are uploaded from the file as is (Apply does not regenerate them), and
                // the CPU copy is then released, making the texture non-readable.
                texture.LoadRawTextureData(payloadData); texture.Apply(false, true);
            }
            else
            {
                // LoadImage resizes the texture to the decoded image, so its size is compared with
                // the metadata afterwards; the true argument also drops the CPU copy.
                if (!t.file.EndsWith(".png", StringComparison.OrdinalIgnoreCase) || !ImageConversion.LoadImage(texture, data, true) || texture.width != t.width || texture.height != t.height)
                    throw new InvalidDataException("PNG metadata mismatch: " + name);
            }
            texture.name = name;
            // The settings integers are cast straight to Unity enums, so the profile must store
            // Unity's own enum values.
            texture.filterMode = (FilterMode)t.settings.m_FilterMode;
            texture.wrapModeU = (TextureWrapMode)t.settings.m_WrapU;
            texture.wrapModeV = (TextureWrapMode)t.settings.m_WrapV;
            texture.anisoLevel = t.settings.m_Aniso; texture.mipMapBias = t.settings.m_MipBias;
            // Add rather than an indexer assignment: the cache lookup at the top rules out a
            // duplicate name here.
            textures.Add(name, texture); return texture;
        }

        public bool TryCreateMaterials(Material[] baseline, Texture2D[] pmxMaps, out Material[] result, out int[] mapped, out string error)
        {
            // The out values are set before any work, so on failure the caller gets the untouched
            // baseline array and an empty index list.
            result = baseline; mapped = Array.Empty<int>(); error = null;
            if (!EnsureLoaded()) { error = Status; return false; }
            var created = new List<Material>();
            var indexes = new List<int>();
            try
            {
                // A cloned array keeps unrecognised slots pointing at their baseline materials,
                // while recognised slots are swapped in place.
                var output = (Material[])baseline.Clone();
                for (var i = 0; i < output.Length; i++)
                {
                    var original = baseline[i].name;
                    // Three face-area names share the "face_01" record; the overlay name maps to
                    // "eye_shadow_01" but bypasses profile lookup below.
                    string suffix = original == "Cloth1" ? "cloth_01" : original == "Cloth2" ? "cloth_02" : original == "Cloth3" ? "cloth_03"
                        : original == "面" || original == "口内" || original == "目白" ? "face_01" : original == "睫眉" ? "eyebrow_01"
                        : original == "肌" ? "body_01" : original == "发1" ? "hair_01" : original == "发Alpha" ? "hair_02" : original == "目" ? "iris_01"
                        : original == "目影" ? "eye_shadow_01" : null;
                    if (suffix == null) continue;
                    if (original == "目影")
                    {
                        // The overlay is accepted only if it has both colour properties and a
                        // fully black emission colour.
                        if (!baseline[i].HasProperty("_Color") || !baseline[i].HasProperty("_EmissionColor")
                            || baseline[i].GetColor("_EmissionColor").maxColorComponent > 0f)
                            throw new InvalidDataException("Eye overlay is not the expected black PMX mask");
                        var eyeShadow = new Material(this.eyeShadow) { name = original + "_PmxFeather", renderQueue = baseline[i].renderQueue }; created.Add(eyeShadow);
                        if (!eyeShadow.HasProperty("_LinearShadowBlendEnabled")) throw new InvalidDataException("Eye transmission requires matching shader bundle");
                        // Only the baseline colour's alpha is carried over, as the overlay's
                        // opacity.
                        eyeShadow.SetFloat("_Opacity", baseline[i].GetColor("_Color").a);
                        output[i] = eyeShadow; indexes.Add(i); continue;
                    }
                    var record = Array.Find(profile.materials, m => m.name == "M_actor_wulfa_" + suffix);
                    if (record?.floats == null || record.colors == null || record.textures == null || record.keywords == null) throw new InvalidDataException("Missing material: " + suffix);
                    var isCloth = original.StartsWith("Cloth", StringComparison.Ordinal);
                    var converted = new Material(isCloth ? cloth : surface) { name = original + "_Endfield" }; created.Add(converted);
                    // Slots the chosen shader lacks are skipped silently, so one profile can serve
                    // both the cloth and surface shaders.
                    foreach (var assignment in record.textures) if (converted.HasProperty(assignment.slot))
                        {
                            converted.SetTexture(assignment.slot, Texture(assignment.texture));
                            converted.SetTextureScale(assignment.slot, assignment.scale); converted.SetTextureOffset(assignment.slot, assignment.offset);
                        }
                    // Reflection walks every public field of Floats and Colors, so a field added
                    // there reaches any shader exposing a property of the same name.
                    foreach (var field in typeof(Floats).GetFields()) if (converted.HasProperty(field.Name)) converted.SetFloat(field.Name, (float)field.GetValue(record.floats));
                    foreach (var field in typeof(Colors).GetFields()) if (converted.HasProperty(field.Name)) converted.SetColor(field.Name, (Color)field.GetValue(record.colors));
                    if (isCloth)
                    {
                        string[] source = { "_NORMALMAP", "_METALLICSPECGLOSSMAP", "_DIFF_RAMP_ON", "_SPEC_RAMP_ON", "_EMISSION" }, target = { "WK_NORMAL", "WK_PBR_MAP", "WK_DIFF_RAMP", "WK_SPEC_RAMP", "WK_EMISSION" };
                        // Profile keywords are translated one by one to this shader's keywords;
                        // the two arrays are paired by index and must keep the same length and
                        // order.
                        for (var keyword = 0; keyword < source.Length; keyword++) if (Array.IndexOf(record.keywords, source[keyword]) >= 0) converted.EnableKeyword(target[keyword]);
                        converted.SetTexture("_EnvironmentCube", environment);
                    }
                    else
                    {
                        // Region codes: "面" and "目白" get 1, names starting with "发" get 2, "目" 3,
                        // "睫眉" 4, "口内" 5, everything else (here "肌") 0.
                        converted.SetFloat("_Region", original == "面" || original == "目白" ? 1 : original.StartsWith("发", StringComparison.Ordinal) ? 2 : original == "目" ? 3 : original == "睫眉" ? 4 : original == "口内" ? 5 : 0);
                        converted.SetFloat("_NormalEnabled", Array.IndexOf(record.keywords, "_NORMALMAP") >= 0 ? 1 : 0);
                        converted.SetFloat("_SplitNormals", Array.IndexOf(record.keywords, "_SPECULAR_NORMALMAP") >= 0 ? 1 : 0);
                        // Only "发Alpha" gets a cutout threshold (0.15); every other surface
                        // material is set to 0.
                        converted.SetFloat("_AlphaClipThreshold", original == "发Alpha" ? .15f : 0);
                        if (original == "肌" || original == "目" || original == "睫眉" || original == "口内" || original == "目白")
                            converted.SetTexture("_BaseMap", pmxMaps[i]);
                        // Runs after the reflected floats, so this zero overrides any _Specular
                        // value from the profile.
                        if (original == "目白") converted.SetFloat("_Specular", 0f);
                        if (original == "目")
                        {
                            if (!converted.HasProperty("_EyeReflectionAdaptEnabled")) throw new InvalidDataException("Iris reflection calibration requires the matching shader bundle");
                            converted.SetFloat("_EyeReflectionRgbWeight", 1f); converted.SetFloat("_EyeReflectionTintWeight", .25f); converted.SetFloat("_EyeDiffuseContextBlend", 1f);
                        }
                        if (original == "睫眉" || original == "口内")
                        {
                            converted.SetFloat("_FaceSdfEnabled", 0f); converted.SetFloat("_UseMatcap", 0f); converted.SetFloat("_EyeScatteringEnabled", 0f);
                            converted.SetFloat("_EyeFaceContextEnabled", 0f); converted.SetFloat("_Specular", 0f);
                        }
                    }
                    output[i] = converted; indexes.Add(i);
                }
                // A missing name gives fewer than twelve and a duplicated name gives more; either
                // way every created material is discarded.
                if (indexes.Count != ExpectedMappedCount)
                    throw new InvalidDataException("Rossi requires twelve mapped submeshes, including coordinated sclera");
                result = output; mapped = indexes.ToArray(); Status = "Experimental materials ready: " + indexes.Count + " submeshes";
                return true;
            }
            catch (Exception e)
            {
                // Only materials built in this call are destroyed; cached textures stay owned by
                // the instance.
                foreach (var material in created) Destroy(material);
                error = e.Message; Status = "Base textures: " + error;
                return false;
            }
        }

        /// <summary>
        /// Does nothing while a bundle is loaded, so it cannot discard working resources.
        /// </summary>
        public void Retry() { if (!bundle) { failed = false; Status = "Not loaded"; } }
        /// <summary>
        /// Does not reset failed, so after a failed load EnsureLoaded stays off until Retry; after
        /// a successful load it can load again.
        /// </summary>
        public void Dispose()
        {
            foreach (var obj in owned) Destroy(obj);
            owned.Clear(); textures.Clear();
            // Unload(true) also destroys the assets loaded from the bundle, including the shaders
            // that any outstanding materials still reference.
            if (bundle) bundle.Unload(true);
            bundle = null; cloth = surface = eyeShadow = null; profile = null; environment = null;
        }
        static void Destroy(UnityEngine.Object obj)
        {
            if (!obj) return;
            // Object.Destroy is deferred and meant for play mode; outside it DestroyImmediate is
            // used instead.
            if (Application.isPlaying) UnityEngine.Object.Destroy(obj); else UnityEngine.Object.DestroyImmediate(obj);
        }
        static Cubemap StudioEnvironment()
        {
            // A half-float format so values above 1 (the 1.15 sky blue and the key highlight)
            // survive for HDR reflection.
            var cube = new Cubemap(64, TextureFormat.RGBAHalf, true) { name = "Rossi fallback studio reflection" };
            for (var face = 0; face < 6; face++)
            {
                var pixels = new Color[64 * 64];
                for (var y = 0; y < 64; y++) for (var x = 0; x < 64; x++)
                    {
                        // Maps each texel centre to [-1, 1]; x = 0 gives u = 2*0.5/64 - 1, about
                        // -0.984.
                        var u = 2f * (x + .5f) / 64 - 1; var v = 2f * (y + .5f) / 64 - 1;
                        Vector3 direction = face == 0 ? new Vector3(1, -v, -u) : face == 1 ? new Vector3(-1, -v, u)
                            : face == 2 ? new Vector3(u, 1, v) : face == 3 ? new Vector3(u, -1, -v)
                            : face == 4 ? new Vector3(u, -v, 1) : new Vector3(-u, -v, -1);
                        direction.Normalize();
                        // Blends from a dark warm tone straight down (y = -1) to a brighter
                        // blue-white straight up (y = 1).
                        var horizon = Color.Lerp(new Color(.32f, .30f, .28f, 1), new Color(.85f, .95f, 1.15f, 1), Mathf.Clamp01(direction.y * .5f + .5f));
                        var key = new Vector3(-.5f, .6f, -.6f).normalized;
                        // Adds a tight highlight around a fixed key direction: full (2.5, 2.4,
                        // 2.2) when facing it, and about 3% of that 30 degrees away, since
                        // 0.866^24 is about 0.032.
                        pixels[y * 64 + x] = horizon + new Color(2.5f, 2.4f, 2.2f, 0) * Mathf.Pow(Mathf.Max(0, Vector3.Dot(direction, key)), 24f);
                    }
                cube.SetPixels(pixels, (CubemapFace)face);
            }
            // Builds the mip chain from the top level, then drops the CPU copy.
            cube.Apply(true, true); return cube;
        }
    }
}
