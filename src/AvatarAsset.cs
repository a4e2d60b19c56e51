/*
 * Builds a hidden template object that lasts across scene loads from a PMX file. It scales bones
 * and vertices so the model's vertical extent equals the requested height, then builds a skinned
 * mesh with one submesh per material. It loads textures from the model folder and sets up
 * materials for the active render pipeline. Load wraps Build so that a failure destroys every
 * Unity object created so far before rethrowing. Per-slot tint, texture and alpha arrays are kept
 * so ApplyRendering can later reconfigure the same materials when the unlit setting changes, and
 * Dispose destroys the template and every tracked asset.
 */
using System;
using System.Collections.Generic;
using System.IO;
using BepInEx;
using UnityEngine;
using UnityEngine.Rendering;

namespace WKPmxAvatar {
    internal sealed class AvatarAsset : IDisposable {
        /// <summary>
        /// The bone transforms and the renderer and behaviour components are all created under this
        /// root, so destroying it removes the whole rig.
        /// </summary>
        internal GameObject Template;
        /// <summary>
        /// Every mesh, material and texture created here; these are not children of Template, so
        /// Dispose destroys them separately.
        /// </summary>
        readonly List<UnityEngine.Object> owned = new List<UnityEngine.Object>();
        /// <summary>
        /// Problems that do not stop the load, such as skipped textures or approximated skinning;
        /// callers read them after Load returns.
        /// </summary>
        internal readonly List<string> Warnings = new List<string>();
        /// <summary>
        /// These four arrays are indexed by material slot, and ApplyRendering indexes maps, tints
        /// and textureAlpha by the position in avatarMaterials, so all four must keep matching
        /// lengths after the tail split.
        /// </summary>
        Material[] avatarMaterials;
        Texture2D[] maps;
        Color[] tints;
        bool[] textureAlpha;
        internal static Vector3 Vec(PmxData.V3 v) { return new Vector3(v.X, v.Y, v.Z); }

        /// <summary>
        /// Returns a fully built asset or throws; on any exception the partly built asset is
        /// disposed first and the original exception is rethrown unchanged by the bare throw.
        /// </summary>
        internal static AvatarAsset Load(string path, float height) {
            var a = new AvatarAsset();
            try { a.Build(path, height); return a; }
            catch { a.Dispose(); throw; }
        }

        void Build(string path, float height) {
            PmxData d;
            // The file stream is closed as soon as parsing finishes; everything after this works
            // on the parsed data only.
            using (var f = File.OpenRead(path)) d = PmxReader.Read(f);
            Template = new GameObject("PMX_" + d.Name);
            // Deactivated before any components are added, so the components added below do not
            // start running on the template itself.
            Template.SetActive(false);
            UnityEngine.Object.DontDestroyOnLoad(Template);
            var bones = new Transform[d.Bones.Length];
            // The scale maps the vertex Y range onto the requested height, and low is subtracted
            // so the lowest vertex sits at Y = 0; e.g. vertices spanning 0..20 with height 1.7
            // give scale 0.085. A flat model is rejected, and so is one with no vertices, where
            // MinValue minus MaxValue is negative.
            float low = float.MaxValue, high = float.MinValue;
            foreach (var v in d.Vertices) { low = Mathf.Min(low, v.Position.Y); high = Mathf.Max(high, v.Position.Y); }
            if (high - low < .001f) throw new InvalidDataException("PMX has no height");
            float scale = height / (high - low);
            for (int i = 0; i < bones.Length; i++) {
                bones[i] = new GameObject(d.Bones[i].Name).transform;
                bones[i].SetParent(Template.transform, false);
                // All bones are first parented to the template with template-space positions,
                // because a parent may come later in the array than its child.
                bones[i].localPosition = (Vec(d.Bones[i].Position) - Vector3.up * low) * scale;
            }
            // Reparenting with worldPositionStays true keeps each bone's absolute position, which
            // turns the template-space positions into correct local offsets under the real parent.
            for (int i = 0; i < bones.Length; i++) if (d.Bones[i].Parent >= 0) bones[i].SetParent(bones[d.Bones[i].Parent], true);
            // When any visible material has flag value 1 set, the vertex buffer is doubled: vertex
            // i + originalCount copies vertex i with its normal negated, and MaterialPolicy.Faces
            // receives originalCount so it can address those copies.
            bool hasDoubleSidedMaterial = Array.Exists(d.Materials, m => (m.Flags & 1) != 0 && m.A > .001f);
            int originalCount = d.Vertices.Length;
            var verts = new Vector3[originalCount * (hasDoubleSidedMaterial ? 2 : 1)];
            var norms = new Vector3[verts.Length];
            var uvs = new Vector2[verts.Length];
            var weights = new BoneWeight[verts.Length];
            for (int i = 0; i < originalCount; i++) {
                var v = d.Vertices[i];
                verts[i] = (Vec(v.Position) - Vector3.up * low) * scale;
                norms[i] = Vec(v.Normal);
                // V is flipped to convert the file's top-down texture coordinate to Unity's
                // bottom-up one.
                uvs[i] = new Vector2(v.U, 1f - v.V);
                // Only four bone indices and weights per vertex are carried into Unity's skinning.
                weights[i] = new BoneWeight { boneIndex0 = v.Bones[0], boneIndex1 = v.Bones[1], boneIndex2 = v.Bones[2], boneIndex3 = v.Bones[3], weight0 = v.Weights[0], weight1 = v.Weights[1], weight2 = v.Weights[2], weight3 = v.Weights[3] };
                if (hasDoubleSidedMaterial) {
                    int j = i + originalCount;
                    verts[j] = verts[i]; norms[j] = -norms[i]; uvs[j] = uvs[i]; weights[j] = weights[i];
                }
            }
            var poses = new Matrix4x4[bones.Length];
            // Bind poses are taken after the hierarchy is final, so each matrix maps template
            // space into that bone's rest space; moving bones before this line would change the
            // rest pose.
            for (int i = 0; i < poses.Length; i++) poses[i] = bones[i].worldToLocalMatrix * Template.transform.localToWorldMatrix;
            // 32-bit indices allow more than 65,535 vertices, which the doubled buffer makes more
            // likely.
            var mesh = new Mesh { name = d.Name, indexFormat = IndexFormat.UInt32 };
            owned.Add(mesh);
            mesh.vertices = verts; mesh.normals = norms; mesh.uv = uvs; mesh.boneWeights = weights; mesh.bindposes = poses;
            mesh.subMeshCount = d.Materials.Length;
            int start = 0;
            // Materials take consecutive runs of the shared index buffer in order; e.g. counts 300
            // and 150 give ranges 0..299 and 300..449. Materials with alpha at or below 0.001 keep
            // their submesh but get no triangles, and start still advances, so later slots stay
            // aligned.
            for (int i = 0; i < d.Materials.Length; i++) {
                int count = d.Materials[i].IndexCount;
                var part = new int[count]; Array.Copy(d.Indices, start, part, 0, count);
                var faces = d.Materials[i].A <= .001f ? Array.Empty<int>() : MaterialPolicy.Faces(part, (d.Materials[i].Flags & 1) != 0, originalCount);
                // Passing false skips per-submesh bounds work; a single RecalculateBounds runs
                // once all submeshes are set.
                mesh.SetTriangles(faces, i, false); start += count;
            }
            // Tangents are derived from the normals and UVs assigned above, so this must follow
            // those assignments.
            mesh.RecalculateBounds(); mesh.RecalculateTangents();
            Shader shader = SelectShader(Plugin.Instance.UnlitTextures.Value);
            // Textures and their alpha results are cached by full path, case-insensitively, so
            // materials sharing a file load and scan it once.
            var tex = new Dictionary<string, Texture2D>(StringComparer.OrdinalIgnoreCase); var alpha = new Dictionary<string, bool>(StringComparer.OrdinalIgnoreCase); var mats = new Material[d.Materials.Length]; avatarMaterials = mats; maps = new Texture2D[mats.Length]; tints = new Color[mats.Length]; textureAlpha = new bool[mats.Length];
            // The trailing separator makes the prefix check below match only paths inside the
            // folder, not a sibling folder whose name begins the same way.
            string folder = Path.GetFullPath(Path.GetDirectoryName(path)) + Path.DirectorySeparatorChar;
            for (int i = 0; i < mats.Length; i++) {
                var pm = d.Materials[i];
                var mat = new Material(shader) { name = pm.Name };
                owned.Add(mat); mats[i] = mat;
                tints[i] = new Color(pm.R, pm.G, pm.B, pm.A);
                if (pm.Texture >= 0) {
                    // Backslashes in the stored relative path become the host separator before the
                    // path is resolved against the model folder.
                    string texPath = Path.GetFullPath(Path.Combine(folder, d.Textures[pm.Texture].Replace('\\', Path.DirectorySeparatorChar)));
                    // A resolved path outside the model folder, for example through .. segments,
                    // aborts the whole load instead of being skipped.
                    if (!texPath.StartsWith(folder, StringComparison.OrdinalIgnoreCase)) throw new InvalidDataException("Texture path escapes model folder: " + d.Textures[pm.Texture]);
                    if (!tex.TryGetValue(texPath, out var t)) {
                        string ext = Path.GetExtension(texPath).ToLowerInvariant();
                        // A missing file or one that is not PNG or JPEG only adds a warning and
                        // moves on to the next material, leaving that slot's map null and its
                        // alpha flag false; the path is not cached, so each material using it
                        // warns again.
                        if (!File.Exists(texPath) || (ext != ".png" && ext != ".jpg" && ext != ".jpeg")) { Warnings.Add("Missing/unsupported texture: " + texPath); continue; }
                        // Files over 128 MiB fail the load outright.
                        if (new FileInfo(texPath).Length > 128 * 1024 * 1024) throw new InvalidDataException("Texture file too large");
                        // LoadImage replaces the 2x2 placeholder size; mipmaps are requested here
                        // and built by Apply below.
                        t = new Texture2D(2, 2, TextureFormat.RGBA32, true);
                        owned.Add(t);
                        if (!t.LoadImage(File.ReadAllBytes(texPath), false)) throw new InvalidDataException("Cannot decode texture: " + texPath);
                        t.name = Path.GetFileName(texPath);
                        tex[texPath] = t;
                        bool cutoutMap = false;
                        // Scans pixels until MaterialPolicy.HasCoverageAlpha accepts one. This
                        // must run before Apply below, which drops the CPU pixel copy.
                        var pixels = t.GetPixels32();
                        for (int p = 0; p < pixels.Length; p++)
                            if (MaterialPolicy.HasCoverageAlpha(pixels[p].a)) { cutoutMap = true; break; }
                        alpha[texPath] = cutoutMap;
                        // updateMipmaps true builds the mip chain; makeNoLongerReadable true frees
                        // CPU memory, after which GetPixels32 can no longer be called on this
                        // texture.
                        t.Apply(true, true);
                    }
                    maps[i] = t;
                    // A cache hit reuses the alpha result computed when the file was first loaded.
                    textureAlpha[i] = alpha[texPath];
                }
            }
            // The split helper takes the per-slot arrays by ref and may replace them, so
            // avatarMaterials is re-pointed at the resulting array right after.
            TailMaterialSplit.Apply(d, mesh, ref mats, ref maps, ref tints, ref textureAlpha, owned);
            avatarMaterials = mats;
            // Runs after the split so that any slots it adds also get a shader and blend settings.
            ApplyRendering(Plugin.Instance.UnlitTextures.Value);
            var smr = Template.AddComponent<SkinnedMeshRenderer>();
            smr.sharedMesh = mesh; smr.bones = bones; smr.sharedMaterials = mats; smr.rootBone = Template.transform;
            // The bounds are fixed rather than recomputed from skinning: centred at half height
            // and three heights across each axis. For example, height 1.7 gives a 5.1-unit box
            // centred at Y 0.85.
            smr.quality = SkinQuality.Bone4; smr.localBounds = new Bounds(Vector3.up * height * .5f, Vector3.one * height * 3f);
            // The alternate material set is only attempted when both of these texture names appear
            // in the model; otherwise no appearance binding is added.
            if (Array.Exists(d.Textures, t => t.IndexOf("T_actor_wulfa_cloth_01_D", StringComparison.OrdinalIgnoreCase) >= 0)
                && Array.Exists(d.Textures, t => t.IndexOf("T_actor_wulfa_body_01_D", StringComparison.OrdinalIgnoreCase) >= 0)) {
                if (Plugin.Instance.RenderingResources.TryCreateMaterials(mats, maps, out Material[] experimental, out int[] mapped, out string reason)) {
                    // Only the slots listed in mapped hold newly created materials, so only those
                    // are tracked for disposal.
                    foreach (int i in mapped) owned.Add(experimental[i]);
                    var binding = Template.AddComponent<AvatarAppearanceBinding>();
                    binding.Target = smr;
                    binding.Baseline = mats;
                    binding.Experimental = experimental;
                    binding.MappedSlots = mapped;
                    // A face binding is added only when a material and a bone with these exact
                    // names both exist; it starts disabled and is reachable through the appearance
                    // binding's Face field.
                    int faceMaterial = Array.FindIndex(d.Materials, m => m.Name == "面");
                    int head = Array.FindIndex(d.Bones, b => b.Name == "頭");
                    if (faceMaterial >= 0 && head >= 0) {
                        var face = Template.AddComponent<FaceFrameBinding>();
                        face.Target = smr;
                        face.Head = bones[head];
                        face.MaterialIndex = faceMaterial;
                        face.enabled = false;
                        binding.Face = face;
                    }
                } else {
                    Warnings.Add("Experimental materials unavailable; base textures retained: " + reason);
                }
            }
            var motion = Template.AddComponent<AvatarMotion>();
            motion.Bones = bones;
            motion.GrantSources = new int[bones.Length]; motion.GrantWeights = new float[bones.Length]; motion.GrantFlags = new int[bones.Length];
            // Per bone, the inherit source index, weight and flags are copied straight from the
            // file, indexed the same as Bones.
            for (int i = 0; i < bones.Length; i++) { motion.GrantSources[i] = d.Bones[i].InheritParent; motion.GrantWeights[i] = d.Bones[i].InheritWeight; motion.GrantFlags[i] = d.Bones[i].Flags; }
            if (d.ApproximateWeights > 0) Warnings.Add(d.ApproximateWeights + " SDEF/QDEF vertices approximated using linear skinning");
        }

        /// <summary>Picks the first supported shader for the active render pipeline (URP or built-in).</summary>
        static Shader SelectShader(bool unlit) {
            // With a scriptable pipeline active, URP shaders are tried: Unlit first when unlit is
            // requested, with Lit as the fallback. Otherwise only Standard is tried. A throw here
            // during Build aborts the load.
            string[] candidates = UnityEngine.Rendering.GraphicsSettings.currentRenderPipeline != null
                ? unlit ? new[] { "Universal Render Pipeline/Unlit", "Universal Render Pipeline/Lit" } : new[] { "Universal Render Pipeline/Lit" }
                : new[] { "Standard" };
            foreach (string name in candidates) {
                var s = Shader.Find(name);
                if (s != null && s.isSupported) return s;
            }
            throw new InvalidOperationException("No supported depth-writing 3D avatar shader found for this render pipeline");
        }

        /// <summary>
        /// Properties the shader lacks are skipped, so one call site can write both Standard and
        /// URP property names.
        /// </summary>
        static void SetFloat(Material mat, string property, float value) { if (mat.HasProperty(property)) mat.SetFloat(property, value); }

        /// <summary>Idempotent on already-created materials; mutates, never destroys.</summary>
        internal void ApplyRendering(bool unlit) {
            // The shader is reselected on every call, so toggling unlit can move materials between
            // URP Unlit and Lit.
            var shader = SelectShader(unlit);
            for (int i = 0; i < avatarMaterials.Length; i++) {
                // The surface kind comes from the tint alpha and from whether the slot's texture
                // has coverage alpha.
                var surface = MaterialPolicy.Classify(tints[i].a, textureAlpha[i]);
                bool transparent = surface == MaterialSurface.Transparent, cutout = surface == MaterialSurface.Cutout;
                var mat = avatarMaterials[i];
                mat.shader = shader;
                // Clearing every keyword first makes repeated calls start from the same state, so
                // keywords enabled for an earlier mode do not linger.
                mat.shaderKeywords = Array.Empty<string>();
                // Unlit on a lit shader (Standard or URP Lit): albedo is zeroed and the texture+tint are carried
                // in the emission term instead.
                bool encodedLit = unlit && (shader.name == "Standard" || shader.name.EndsWith("/Lit"));
                var tint = tints[i];
                // Only the alpha survives in the base colour, so transparency still works; e.g.
                // tint (0.8, 0.6, 0.5, 0.4) draws as (0, 0, 0, 0.4) with emission (0.8, 0.6, 0.5,
                // 1).
                var drawn = encodedLit ? new Color(0, 0, 0, tint.a) : tint;
                foreach (string p in new[] { "_Color", "_BaseColor" }) if (mat.HasProperty(p)) mat.SetColor(p, drawn);
                // A null map for a skipped texture sets these slots to no texture.
                foreach (string p in new[] { "_MainTex", "_BaseMap" }) if (mat.HasProperty(p)) mat.SetTexture(p, maps[i]);
                SetFloat(mat, "_Cull", (float)CullMode.Back);
                SetFloat(mat, "_Metallic", 0f);
                // Unlit mode turns off smoothness, highlights and reflections through both float
                // properties and keywords, covering both shader families.
                SetFloat(mat, "_Smoothness", unlit ? 0f : .15f);
                SetFloat(mat, "_Glossiness", unlit ? 0f : .15f);
                SetFloat(mat, "_SpecularHighlights", unlit ? 0f : 1f);
                SetFloat(mat, "_GlossyReflections", unlit ? 0f : 1f);
                SetFloat(mat, "_EnvironmentReflections", unlit ? 0f : 1f);
                if (unlit) {
                    mat.EnableKeyword("_SPECULARHIGHLIGHTS_OFF");
                    mat.EnableKeyword("_GLOSSYREFLECTIONS_OFF");
                    mat.EnableKeyword("_ENVIRONMENTREFLECTIONS_OFF");
                }
                // 0.15 is the alpha threshold applied when clipping is on for cutout slots.
                SetFloat(mat, "_Cutoff", .15f); SetFloat(mat, "_AlphaClip", cutout ? 1f : 0f);
                // _Mode is the Standard shader's selector (0 opaque, 1 cutout, 2 fade); _Surface
                // is URP's (0 opaque, 1 transparent).
                SetFloat(mat, "_Mode", transparent ? 2f : cutout ? 1f : 0f);
                SetFloat(mat, "_Surface", transparent ? 1f : 0f); SetFloat(mat, "_Blend", 0f);
                // Transparent slots blend SrcAlpha / OneMinusSrcAlpha and stop writing depth; all
                // others use One / Zero with depth writes, which overwrites the target.
                SetFloat(mat, "_SrcBlend", transparent ? (float)BlendMode.SrcAlpha : (float)BlendMode.One);
                SetFloat(mat, "_DstBlend", transparent ? (float)BlendMode.OneMinusSrcAlpha : (float)BlendMode.Zero);
                SetFloat(mat, "_SrcBlendAlpha", (float)BlendMode.One);
                SetFloat(mat, "_DstBlendAlpha", transparent ? (float)BlendMode.OneMinusSrcAlpha : (float)BlendMode.Zero);
                SetFloat(mat, "_ZWrite", transparent ? 0f : 1f);
                if (transparent) {
                    mat.EnableKeyword("_ALPHABLEND_ON");
                    if (shader.name.StartsWith("Universal")) mat.EnableKeyword("_SURFACE_TYPE_TRANSPARENT");
                }
                if (cutout) mat.EnableKeyword("_ALPHATEST_ON");
                mat.SetOverrideTag("RenderType", transparent ? "Transparent" : cutout ? "TransparentCutout" : "Opaque");
                // 2000, 2450 and 3000 are Unity's Geometry, AlphaTest and Transparent queues, so
                // cutout draws after opaque and transparent draws last.
                mat.renderQueue = transparent ? 3000 : cutout ? 2450 : 2000;
                mat.SetShaderPassEnabled("ShadowCaster", !transparent);
                // Outside encoded mode the emission colour is black, so the emission map set next
                // adds nothing.
                if (mat.HasProperty("_EmissionColor")) mat.SetColor("_EmissionColor", encodedLit ? new Color(tint.r, tint.g, tint.b, 1f) : Color.black);
                if (mat.HasProperty("_EmissionMap")) mat.SetTexture("_EmissionMap", maps[i]);
                // GI flags None keep this emission out of global illumination.
                if (encodedLit) { mat.EnableKeyword("_EMISSION"); mat.globalIlluminationFlags = MaterialGlobalIlluminationFlags.None; }
            }
        }

        /// <summary>
        /// Unity destroys these at the end of the current frame, not at once; clearing owned leaves
        /// nothing for a second call to destroy.
        /// </summary>
        public void Dispose() {
            if (Template != null) UnityEngine.Object.Destroy(Template);
            foreach (var o in owned) if (o != null) UnityEngine.Object.Destroy(o);
            owned.Clear();
        }
    }
}
