/*
 * Builds a skinned avatar from a parsed PMX model and keeps it as an inactive template, reshapes
 * trigger capsule colliders to follow the avatar's body, and carries the local player's crouch
 * state through a string dictionary. AvatarAsset.Load reads the file, scales all vertices and
 * bones so the model's vertical extent equals the requested height, makes one submesh and material
 * per PMX material, and attaches motion and optional appearance components; Dispose destroys the
 * template and every Unity object it created. BodyGrabAlignment saves collider shapes when
 * constructed so they can be put back. CrouchSync's methods take Harmony-style __instance and
 * __result parameters and share static state: BeforeSend marks a timer, AfterTimer consumes the
 * mark, AfterDictionary writes the key and AfterReceive reads it.
 */
using BepInEx;
using HarmonyLib;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Reflection;
using Newtonsoft.Json;
using UnityEngine;
using UnityEngine.UI;
using TMPro;

namespace WKPmxAvatar
{
    /// <summary>
    /// Owns the Unity objects created for one loaded model; owned collects meshes, materials and
    /// textures for Dispose, and the per-slot arrays avatarMaterials, maps, tints and textureAlpha
    /// stay index-aligned so ApplyRendering can rebuild shader settings later.
    /// </summary>
    internal sealed class AvatarAsset : IDisposable
    {
        private readonly List<UnityEngine.Object> owned = new List<UnityEngine.Object>();
        /// <summary>
        /// Collects non-fatal problems, such as missing textures or approximated SDEF/QDEF weights,
        /// instead of throwing.
        /// </summary>
        internal readonly List<string> Warnings = new List<string>();
        /// <summary>
        /// Root object holding the bones, renderer and components; it is destroyed by Dispose.
        /// </summary>
        internal GameObject Template;
        private Material[] avatarMaterials;
        private Texture2D[] maps;
        private Color[] tints;
        private bool[] textureAlpha;

        internal static Vector3 Vec(PmxData.V3 v) { return new Vector3(v.X, v.Y, v.Z); }

        /// <summary>
        /// An exception from Build disposes the partly built asset before rethrowing, so objects
        /// created before the failure are not leaked.
        /// </summary>
        internal static AvatarAsset Load(string path, float height)
        {
            var asset = new AvatarAsset();
            try { asset.Build(path, height); return asset; }
            catch { asset.Dispose(); throw; }
        }

        private void Build(string path, float height)
        {
            PmxData model;
            // The stream is closed before any Unity object is made, so a parse error leaves
            // nothing owned.
            using (var stream = File.OpenRead(path)) model = PmxReader.Read(stream);

            Template = new GameObject("PMX_" + model.Name);
            // Inactive so the template itself never renders or runs its components;
            // DontDestroyOnLoad keeps it alive across scene changes until Dispose.
            Template.SetActive(false);
            UnityEngine.Object.DontDestroyOnLoad(Template);

            var bones = new Transform[model.Bones.Length];
            // The vertical range comes from vertices only, not bones. Example: Y from -0.1 to 1.5
            // with height 1.8 gives scale 1.8 / 1.6 = 1.125, and a point at Y = 0.7 ends at (0.7 +
            // 0.1) * 1.125 = 0.9. A flat model throws rather than dividing by near zero.
            float min = float.MaxValue, max = float.MinValue;
            foreach (var vertex in model.Vertices) { min = Mathf.Min(min, vertex.Position.Y); max = Mathf.Max(max, vertex.Position.Y); }
            if (max - min < 0.001f) throw new InvalidDataException("PMX has no height");
            float scale = height / (max - min);
            for (int i = 0; i < bones.Length; i++)
            {
                // Bones first sit directly under the root at their scaled positions, with the
                // lowest vertex moved to Y = 0.
                bones[i] = new GameObject(model.Bones[i].Name).transform;
                bones[i].SetParent(Template.transform, false);
                bones[i].localPosition = (Vec(model.Bones[i].Position) - Vector3.up * min) * scale;
            }
            // Reparenting keeps world position, so bones can be linked in any order without
            // moving; a negative parent index leaves the bone on the root.
            for (int i = 0; i < bones.Length; i++) if (model.Bones[i].Parent >= 0) bones[i].SetParent(bones[model.Bones[i].Parent], true);

            // A single material with flag bit 1 that is not fully transparent makes the whole mesh
            // carry a second copy of every vertex at index i + vertexCount, with flipped normals
            // for back faces.
            bool doubleSided = Array.Exists(model.Materials, m => (m.Flags & 1) != 0 && m.A > 0.001f);
            int vertexCount = model.Vertices.Length;
            var vertices = new Vector3[vertexCount * (doubleSided ? 2 : 1)];
            var normals = new Vector3[vertices.Length];
            var uvs = new Vector2[vertices.Length];
            var weights = new BoneWeight[vertices.Length];
            for (int i = 0; i < vertexCount; i++)
            {
                var v = model.Vertices[i];
                vertices[i] = (Vec(v.Position) - Vector3.up * min) * scale;
                normals[i] = Vec(v.Normal);
                // PMX V runs top-down while Unity UVs run bottom-up, so V is flipped.
                uvs[i] = new Vector2(v.U, 1f - v.V);
                weights[i] = new BoneWeight { boneIndex0 = v.Bones[0], boneIndex1 = v.Bones[1], boneIndex2 = v.Bones[2], boneIndex3 = v.Bones[3], weight0 = v.Weights[0], weight1 = v.Weights[1], weight2 = v.Weights[2], weight3 = v.Weights[3] };
                if (doubleSided) { int q = i + vertexCount; vertices[q] = vertices[i]; normals[q] = -normals[i]; uvs[q] = uvs[i]; weights[q] = weights[i]; }
            }
            var poses = new Matrix4x4[bones.Length];
            // Bind poses come from the bone layout just built, relative to the root, so unmoved
            // bones render the mesh in this rest pose.
            for (int i = 0; i < poses.Length; i++) poses[i] = bones[i].worldToLocalMatrix * Template.transform.localToWorldMatrix;
            // 32-bit indices allow vertex counts above 65535, including the doubled count.
            var mesh = new Mesh { name = model.Name, indexFormat = UnityEngine.Rendering.IndexFormat.UInt32 };
            owned.Add(mesh);
            mesh.vertices = vertices; mesh.normals = normals; mesh.uv = uvs; mesh.boneWeights = weights; mesh.bindposes = poses;
            mesh.subMeshCount = model.Materials.Length;
            // PMX stores all indices in one array and each material takes the next IndexCount
            // entries in order. Example: counts 300 and 600 give submesh 0 indices 0–299 and
            // submesh 1 indices 300–899.
            int offset = 0;
            for (int i = 0; i < model.Materials.Length; i++)
            {
                int count = model.Materials[i].IndexCount; var part = new int[count]; Array.Copy(model.Indices, offset, part, 0, count);
                // Near-zero alpha materials get an empty submesh but keep their slot, so submesh
                // indices stay aligned with material indices; otherwise Faces gets the slice, the
                // double-sided flag and vertexCount, where the duplicated vertices start.
                mesh.SetTriangles(model.Materials[i].A <= 0.001f
                    ? Array.Empty<int>()
                    : MaterialPolicy.Faces(part, (model.Materials[i].Flags & 1) != 0, vertexCount), i, false); offset += count;
            }
            // Bounds and tangents are computed after every submesh is set so they cover the full
            // geometry.
            mesh.RecalculateBounds(); mesh.RecalculateTangents();

            var shader = SelectShader(Plugin.Instance.UnlitTextures.Value);
            // Caches keyed by full path, compared case-insensitively, so materials sharing a file
            // reuse one Texture2D and one alpha scan.
            var textures = new Dictionary<string, Texture2D>(StringComparer.OrdinalIgnoreCase);
            var alpha = new Dictionary<string, bool>(StringComparer.OrdinalIgnoreCase);
            var materials = new Material[model.Materials.Length];
            avatarMaterials = materials;
            maps = new Texture2D[materials.Length]; tints = new Color[materials.Length]; textureAlpha = new bool[materials.Length];
            // The trailing separator makes the prefix check match only files inside this folder,
            // not a sibling folder whose name starts the same way.
            string modelDirectory = Path.GetFullPath(Path.GetDirectoryName(path)) + Path.DirectorySeparatorChar;
            for (int i = 0; i < materials.Length; i++)
            {
                var source = model.Materials[i];
                var material = new Material(shader) { name = source.Name };
                owned.Add(material); materials[i] = material;
                tints[i] = new Color(source.R, source.G, source.B, source.A);
                if (source.Texture >= 0)
                {
                    // Backslashes are converted and the path is resolved to full form so '..'
                    // segments are collapsed before the containment check.
                    string texturePath = Path.GetFullPath(Path.Combine(modelDirectory, model.Textures[source.Texture].Replace('\\', Path.DirectorySeparatorChar)));
                    if (!texturePath.StartsWith(modelDirectory, StringComparison.OrdinalIgnoreCase))
                        throw new InvalidDataException("Texture path escapes model folder: " + model.Textures[source.Texture]);
                    if (!textures.TryGetValue(texturePath, out var texture))
                    {
                        string extension = Path.GetExtension(texturePath).ToLowerInvariant();
                        // A missing or non-PNG/JPEG texture only warns and moves to the next
                        // material, leaving maps[i] null and textureAlpha[i] false, so the slot
                        // renders with its tint alone.
                        if (!File.Exists(texturePath) || (extension != ".png" && extension != ".jpg" && extension != ".jpeg"))
                        { Warnings.Add("Missing/unsupported texture: " + texturePath); continue; }
                        // A file over 128 MiB aborts the whole load.
                        if (new FileInfo(texturePath).Length > 128L * 1024 * 1024) throw new InvalidDataException("Texture file too large");
                        // A 2x2 placeholder with mipmaps; LoadImage replaces its size and contents
                        // and, with false, leaves it readable for GetPixels32.
                        texture = new Texture2D(2, 2, TextureFormat.RGBA32, true);
                        owned.Add(texture);
                        if (!ImageConversion.LoadImage(texture, File.ReadAllBytes(texturePath), false)) throw new InvalidDataException("Cannot decode texture: " + texturePath);
                        texture.name = Path.GetFileName(texturePath); textures[texturePath] = texture;
                        // The scan stops at the first pixel HasCoverageAlpha accepts; it must run
                        // before Apply(true, true), which uploads the mips and makes the texture
                        // non-readable.
                        bool hasAlpha = false;
                        Color32[] pixels = texture.GetPixels32();
                        for (int p = 0; p < pixels.Length; p++)
                            if (MaterialPolicy.HasCoverageAlpha(pixels[p].a)) { hasAlpha = true; break; }
                        alpha[texturePath] = hasAlpha; texture.Apply(true, true);
                    }
                    maps[i] = texture; textureAlpha[i] = alpha[texturePath];
                }
            }

            // TailMaterialSplit can replace the material, map, tint and alpha arrays through ref
            // and add new objects to owned; avatarMaterials is reassigned so ApplyRendering sees
            // the replacement array.
            int tailMaterial = TailMaterialSplit.Apply(model, mesh, ref materials, ref maps, ref tints, ref textureAlpha, owned);
            avatarMaterials = materials;
            ApplyRendering(Plugin.Instance.UnlitTextures.Value);
            var renderer = Template.AddComponent<SkinnedMeshRenderer>();
            renderer.sharedMesh = mesh; renderer.bones = bones; renderer.sharedMaterials = materials;
            renderer.rootBone = Template.transform; renderer.quality = SkinQuality.Bone4;
            // Fixed local bounds, centred at half height and three heights across, so culling does
            // not depend on the animated pose.
            renderer.localBounds = new Bounds(Vector3.up * (height * 0.5f), Vector3.one * (height * 3f));
            // The experimental material path is tried only when both named textures appear among
            // the model's texture paths.
            if (Array.Exists(model.Textures, t => t.IndexOf("T_actor_wulfa_cloth_01_D", System.StringComparison.OrdinalIgnoreCase) >= 0) &&
                Array.Exists(model.Textures, t => t.IndexOf("T_actor_wulfa_body_01_D", System.StringComparison.OrdinalIgnoreCase) >= 0))
            {
                // On success only the slots listed in mapped are added to owned; the binding keeps
                // both the baseline and experimental arrays.
                if (Plugin.Instance.RenderingResources.TryCreateMaterials(materials, maps, out var experimental, out var mapped, out var resourceError))
                {
                    foreach (int slot in mapped) owned.Add(experimental[slot]);
                    var binding = Template.AddComponent<AvatarAppearanceBinding>();
                    binding.Target = renderer; binding.Baseline = materials; binding.Experimental = experimental; binding.MappedSlots = mapped;
                    // The face binding needs both the material named 面 and the bone named 頭,
                    // matched exactly; it starts disabled and is handed to the appearance binding.
                    int faceMaterial = Array.FindIndex(model.Materials, m => m.Name == "面");
                    int headBone = Array.FindIndex(model.Bones, b => b.Name == "頭");
                    if (faceMaterial >= 0 && headBone >= 0)
                    {
                        var face = Template.AddComponent<FaceFrameBinding>();
                        face.Target = renderer; face.Head = bones[headBone]; face.MaterialIndex = faceMaterial;
                        face.enabled = false;
                        binding.Face = face;
                    }
                }
                else Warnings.Add("Experimental materials unavailable; base textures retained: " + resourceError);
            }
            var motion = Template.AddComponent<AvatarMotion>(); motion.Bones = bones;
            // AvatarMotion gets, per bone and aligned with the bones array, the PMX inherit
            // parent, weight and flags.
            motion.GrantSources = new int[bones.Length]; motion.GrantWeights = new float[bones.Length]; motion.GrantFlags = new int[bones.Length];
            for (int i = 0; i < bones.Length; i++) { motion.GrantSources[i] = model.Bones[i].InheritParent; motion.GrantWeights[i] = model.Bones[i].InheritWeight; motion.GrantFlags[i] = model.Bones[i].Flags; }
            if (model.ApproximateWeights > 0) Warnings.Add(model.ApproximateWeights + " SDEF/QDEF vertices approximated using linear skinning");
        }

        /// <summary>
        /// On URP an unlit request tries Unlit and falls back to Lit; without a render pipeline
        /// asset only Standard is tried. The first shader found and supported wins, and none found
        /// throws.
        /// </summary>
        private static Shader SelectShader(bool unlit)
        {
            bool urp = UnityEngine.Rendering.GraphicsSettings.currentRenderPipeline != null;
            string[] candidates = urp
                ? (unlit ? new[] { "Universal Render Pipeline/Unlit", "Universal Render Pipeline/Lit" } : new[] { "Universal Render Pipeline/Lit" })
                : new[] { "Standard" };
            foreach (var name in candidates)
            {
                var shader = Shader.Find(name);
                if (shader != null && shader.isSupported) return shader;
            }
            throw new InvalidOperationException("No supported depth-writing 3D avatar shader found for this render pipeline");
        }

        /// <summary>
        /// Skips properties the current shader lacks, so one setter list serves both Standard and
        /// URP shaders.
        /// </summary>
        private static void SetFloat(Material mat, string property, float value)
        { if (mat.HasProperty(property)) mat.SetFloat(property, value); }

        /// <summary>
        /// Can run again after Build to switch lit and unlit; each material gets its shader
        /// reassigned and its keywords cleared first, so flags from an earlier call do not carry
        /// over.
        /// </summary>
        internal void ApplyRendering(bool unlit)
        {
            var shader = SelectShader(unlit);
            for (int i = 0; i < avatarMaterials.Length; i++)
            {
                MaterialSurface surface = MaterialPolicy.Classify(tints[i].a, textureAlpha[i]);
                bool transparent = surface == MaterialSurface.Transparent;
                bool cutout = surface == MaterialSurface.Cutout;
                var mat = avatarMaterials[i];
                mat.shader = shader;
                mat.shaderKeywords = Array.Empty<string>();
                // When unlit is requested but a lit shader was chosen (Standard, or the URP Lit
                // fallback), colour moves from albedo to emission: the base colour becomes black
                // with the original alpha and the emission colour carries the tint, with the
                // texture as emission map.
                bool zeroTintEmissive = unlit && (shader.name == "Standard" || shader.name.EndsWith("/Lit"));
                var albedo = tints[i];
                var tint = zeroTintEmissive ? new Color(0, 0, 0, albedo.a) : albedo;
                foreach (var prop in new[] { "_Color", "_BaseColor" }) if (mat.HasProperty(prop)) mat.SetColor(prop, tint);
                foreach (var prop in new[] { "_MainTex", "_BaseMap" }) if (mat.HasProperty(prop)) mat.SetTexture(prop, maps[i]);
                // Back-face culling stays on for every material; two-sided materials use the
                // duplicated vertices with flipped normals built earlier.
                SetFloat(mat, "_Cull", (float)UnityEngine.Rendering.CullMode.Back);
                SetFloat(mat, "_Metallic", 0);
                SetFloat(mat, "_Smoothness", unlit ? 0 : 0.15f); SetFloat(mat, "_Glossiness", unlit ? 0 : 0.15f);
                SetFloat(mat, "_SpecularHighlights", unlit ? 0 : 1); SetFloat(mat, "_GlossyReflections", unlit ? 0 : 1);
                SetFloat(mat, "_EnvironmentReflections", unlit ? 0 : 1);
                if (unlit)
                {
                    mat.EnableKeyword("_SPECULARHIGHLIGHTS_OFF");
                    mat.EnableKeyword("_GLOSSYREFLECTIONS_OFF");
                    mat.EnableKeyword("_ENVIRONMENTREFLECTIONS_OFF");
                }
                // Standard and URP name the same settings differently (_Mode versus _Surface,
                // _AlphaClip for alpha test), so both sets are written and SetFloat drops
                // whichever a shader lacks. Blend values 5 and 10 are SrcAlpha and
                // OneMinusSrcAlpha in Unity's BlendMode enum; opaque and cutout use One and Zero.
                SetFloat(mat, "_Cutoff", 0.15f); SetFloat(mat, "_AlphaClip", cutout ? 1 : 0);
                SetFloat(mat, "_Mode", transparent ? 2 : (cutout ? 1 : 0)); SetFloat(mat, "_Surface", transparent ? 1 : 0);
                SetFloat(mat, "_Blend", 0); SetFloat(mat, "_SrcBlend", transparent ? 5 : 1); SetFloat(mat, "_DstBlend", transparent ? 10 : 0);
                SetFloat(mat, "_SrcBlendAlpha", 1); SetFloat(mat, "_DstBlendAlpha", transparent ? 10 : 0);
                // Transparent materials do not write depth, so surfaces behind them still draw.
                SetFloat(mat, "_ZWrite", transparent ? 0 : 1);
                if (transparent)
                {
                    mat.EnableKeyword("_ALPHABLEND_ON");
                    if (shader.name.StartsWith("Universal")) mat.EnableKeyword("_SURFACE_TYPE_TRANSPARENT");
                }
                if (cutout) mat.EnableKeyword("_ALPHATEST_ON");
                mat.SetOverrideTag("RenderType", transparent ? "Transparent" : (cutout ? "TransparentCutout" : "Opaque"));
                mat.renderQueue = transparent ? (int)UnityEngine.Rendering.RenderQueue.Transparent : (cutout ? (int)UnityEngine.Rendering.RenderQueue.AlphaTest : (int)UnityEngine.Rendering.RenderQueue.Geometry);
                // Transparent materials cast no shadows; the others keep the ShadowCaster pass.
                mat.SetShaderPassEnabled("ShadowCaster", !transparent);
                if (mat.HasProperty("_EmissionColor")) mat.SetColor("_EmissionColor", zeroTintEmissive ? new Color(albedo.r, albedo.g, albedo.b, 1f) : Color.black);
                if (mat.HasProperty("_EmissionMap")) mat.SetTexture("_EmissionMap", maps[i]);
                if (zeroTintEmissive)
                {
                    mat.EnableKeyword("_EMISSION");
                    mat.globalIlluminationFlags = MaterialGlobalIlluminationFlags.None;
                }
            }
        }

        /// <summary>
        /// Destroying the template also removes its bones and components; owned assets are
        /// destroyed separately because Unity does not free runtime meshes, materials or textures
        /// with a GameObject.
        /// </summary>
        public void Dispose()
        {
            if (Template != null) UnityEngine.Object.Destroy(Template);
            foreach (var item in owned) if (item != null) UnityEngine.Object.Destroy(item);
            owned.Clear();
        }
    }

    /// <summary>
    /// Stores each qualifying trigger capsule's original shape so Apply(false) and Dispose can
    /// return it exactly.
    /// </summary>
    public sealed class BodyGrabAlignment : IDisposable
    {
        private sealed class Saved
        {
            public CapsuleCollider Collider;
            public Vector3 Center;
            public float Height, Radius;
            public int Direction;
        }

        private readonly List<Saved> saved;
        private readonly Transform head, leftFoot, rightFoot, leftArm, rightArm, hips;

        public int Count { get { return saved.Count; } }

        /// <summary>
        /// If any of the six named bones is missing, nothing is recorded, Apply does nothing and
        /// Count is 0.
        /// </summary>
        public BodyGrabAlignment(Transform root, Transform[] bones)
        {
            saved = new List<Saved>();
            head = Find("頭", bones); leftFoot = Find("左足首", bones); rightFoot = Find("右足首", bones);
            leftArm = Find("左腕", bones); rightArm = Find("右腕", bones); hips = Find("腰", bones);
            if (head == null || leftFoot == null || rightFoot == null || leftArm == null || rightArm == null || hips == null) return;

            foreach (var collider in root.GetComponentsInChildren<CapsuleCollider>(true))
            {
                // Only trigger capsules qualify, and any with a RemoteHand or AvatarMotion
                // component on itself or a parent is skipped; the check matches type names only.
                if (!collider.isTrigger) continue;
                bool ownedByHand = false;
                foreach (var component in collider.GetComponentsInParent<Component>(true))
                {
                    if (component == null) continue;
                    string name = component.GetType().Name;
                    if (name == "RemoteHand" || name == "AvatarMotion") { ownedByHand = true; break; }
                }
                if (ownedByHand) continue;
                // Objects can be a few pixels thick. Do not convert/scale those slab colliders.
                if (collider.height * Mathf.Abs(collider.transform.lossyScale[collider.direction]) < 0.6f) continue;
                saved.Add(new Saved { Collider = collider, Center = collider.center, Height = collider.height, Radius = collider.radius, Direction = collider.direction });
            }
        }

        /// <summary>
        /// Shapes are recomputed from current bone positions on each enabled call; false restores
        /// the saved shapes.
        /// </summary>
        public void Apply(bool enabled)
        {
            if (!enabled) { Restore(); return; }
            foreach (var item in saved)
            {
                var collider = item.Collider;
                if (collider == null) continue;
                var t = collider.transform;
                // The capsule axis is the local axis closest to world up, with ties going to x,
                // then y. Example: capsuleUp (0.1, 0.2, 0.97) gives dir 2.
                Vector3 capsuleUp = t.InverseTransformDirection(Vector3.up);
                int dir = 0;
                if (Mathf.Abs(capsuleUp.y) > Mathf.Abs(capsuleUp.x)) dir = 1;
                if (Mathf.Abs(capsuleUp.z) > Mathf.Abs(capsuleUp[dir])) dir = 2;

                Vector3 feet = (leftFoot.position + rightFoot.position) * 0.5f;
                float bodyLength = Vector3.Distance(head.position, hips.position) + Vector3.Distance(hips.position, feet);
                // Radius is 0.55 of the arm spacing, clamped to 7–16% of body length. Example:
                // body length 1.6 and arm spacing 0.3 give 0.165, inside 0.112–0.256.
                float requestedRadius = Mathf.Clamp(Vector3.Distance(leftArm.position, rightArm.position) * 0.55f, bodyLength * 0.07f, bodyLength * 0.16f);
                // Ends reach 7.5% of body length above the head and 2.5% below the feet, converted
                // into the collider's local space.
                Vector3 l = t.InverseTransformPoint(head.position + Vector3.up * (bodyLength * 0.075f));
                Vector3 r = t.InverseTransformPoint(feet - Vector3.up * (bodyLength * 0.025f));
                Vector3 pelvis = t.InverseTransformPoint(hips.position);
                // The centre keeps the hips' position across the capsule but takes the midpoint of
                // the two ends along it.
                pelvis[dir] = (l[dir] + r[dir]) * 0.5f;
                Vector3 scale = t.lossyScale;
                float worldRadiusScale = 0f;
                // The local radius is divided by the largest scale across the capsule axis, the
                // scale Unity applies to it; a near-zero scale skips the collider.
                for (int a = 0; a < 3; a++) if (a != dir) worldRadiusScale = Mathf.Max(worldRadiusScale, Mathf.Abs(scale[a]));
                if (worldRadiusScale < 0.0001f) continue;
                collider.direction = dir;
                collider.center = pelvis;
                collider.radius = requestedRadius / worldRadiusScale;
                // Height is at least the diameter, since a capsule cannot be shorter than its two
                // hemispheres.
                collider.height = Mathf.Max(Mathf.Abs(l[dir] - r[dir]), 2f * collider.radius);
            }
        }

        private void Restore()
        {
            foreach (var item in saved)
            {
                if (item.Collider == null) continue;
                item.Collider.center = item.Center;
                item.Collider.height = item.Height;
                item.Collider.radius = item.Radius;
                item.Collider.direction = item.Direction;
            }
        }

        public void Dispose() { Restore(); }
        /// <summary>
        /// Returns the first bone with that exact name, or null.
        /// </summary>
        private static Transform Find(string name, Transform[] bones) { return Array.Find(bones, b => b.name == name); }
    }

    public static class CrouchSync
    {
        public const string Key = "wkpmx.crouched";
        /// <summary>
        /// Static state shared by every sender.
        /// </summary>
        private static readonly HashSet<object> pending = new HashSet<object>();
        private static object lastSender;
        private static bool previous;

        /// <summary>
        /// Scans loaded assemblies for the first that defines ENT_Player, reads its static
        /// playerObject field and calls IsCrouching(); returns false without a player or a bool
        /// result.
        /// </summary>
        public static bool Local(out bool crouched)
        {
            crouched = false;
            foreach (var assembly in AppDomain.CurrentDomain.GetAssemblies())
            {
                var type = assembly.GetType("ENT_Player");
                if (type == null) continue;
                var instance = type.GetField("playerObject", BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic)?.GetValue(null);
                // Stops at the first assembly with the type instead of trying others.
                if (instance == null) return false;
                var method = type.GetMethod("IsCrouching", Type.EmptyTypes);
                var value = method?.Invoke(instance, null);
                if (!(value is bool c)) return false;
                crouched = c;
                return true;
            }
            return false;
        }

        /// <summary>
        /// Marks the sender's update timer only when the sender changed or the crouch state differs
        /// from the last marked one, so an unchanged state adds nothing.
        /// </summary>
        public static void BeforeSend(object __instance)
        {
            if (!Local(out bool crouched)) return;
            if (lastSender == __instance && crouched == previous) return;
            var timer = __instance.GetType().GetField("_minUpdateFrequencyTimer", BindingFlags.Instance | BindingFlags.NonPublic)?.GetValue(__instance);
            if (timer == null) return;
            pending.Add(timer);
            lastSender = __instance;
            previous = crouched;
        }

        /// <summary>
        /// A marked timer forces __result to true once and its mark is removed.
        /// </summary>
        public static void AfterTimer(object __instance, ref bool __result)
        {
            if (pending.Remove(__instance)) __result = true;
        }

        /// <summary>
        /// Writes the key as "1" or "0"; nothing is added when the local state is unknown.
        /// </summary>
        public static void AfterDictionary(ref Dictionary<string, string> __result)
        {
            if (__result == null || !Local(out bool crouched)) return;
            __result[Key] = crouched ? "1" : "0";
        }

        /// <summary>
        /// Ignores dictionaries without the key or with any value besides "0" and "1"; the player
        /// object comes from a PlayerObject property found by reflection, and the value goes to the
        /// first AvatarMotion under it, inactive ones included.
        /// </summary>
        public static void AfterReceive(object __instance, Dictionary<string, string> __0)
        {
            if (__0 == null || !__0.TryGetValue(Key, out string value) || (value != "0" && value != "1")) return;
            var property = __instance.GetType().GetProperty("PlayerObject");
            var playerObject = property == null ? null : property.GetValue(__instance) as GameObject;
            playerObject?.GetComponentInChildren<AvatarMotion>(true)?.ReadCrouch(value == "1");
        }
    }
}
