/*
 * Swaps a renderer between baseline and experimental material sets. While the experimental set is
 * active, it feeds that set's shaders per-slot lighting through one shared property block. Refresh
 * picks the wanted set from AppearanceOptions and the array shapes, and on each change it tears
 * down or restores block inputs. Then, at most every 0.1 s, it samples a light direction, direct
 * and ambient colour, six-axis ambient and a reflection cubemap. SampleScene and SceneReflection
 * read the scene, EyeLayerLight and CoolVisibilityFloor derive colours, and the results go into
 * the mapped slots plus the tail and eye-layer emission. OnEnable forces a refresh, LateUpdate
 * keeps it current, and OnDisable restores the baseline set.
 */
using UnityEngine;
using UnityEngine.Rendering;

namespace WKPmxAvatar;

/// <summary>
/// Runs after components with a lower execution order in the same update phase.
/// </summary>
[DefaultExecutionOrder(10900)]
public sealed class AvatarAppearanceBinding : MonoBehaviour
{
    public Renderer Target;
    /// <summary>
    /// Baseline, Experimental and the reference copy are all indexed by the renderer's material
    /// slot, and Experimental is used only when its length matches Baseline's.
    /// </summary>
    public Material[] Baseline;
    public Material[] Experimental;
    /// <summary>
    /// Slots of Experimental that receive the lighting inputs; if its length differs from
    /// EndfieldResources.ExpectedMappedCount, the experimental set is not applied.
    /// </summary>
    public int[] MappedSlots;
    public FaceFrameBinding Face;
    public bool UsingExperimental => applied;

    /// <summary>
    /// Sampling axes in +X, -X, +Y, -Y, +Z, -Z order; the colour fallback in SampleScene relies on
    /// index 2 being up and index 3 being down.
    /// </summary>
    private static readonly Vector3[] ProbeDirections =
    {
        Vector3.right, Vector3.left, Vector3.up, Vector3.down, Vector3.forward, Vector3.back,
    };
    /// <summary>
    /// Fallback light direction with w zero, used when the scene yields no usable light and rotated
    /// with the head when scene lighting is off.
    /// </summary>
    private static readonly Vector4 ReferenceDirection = new(-0.35f, 0.70f, -0.60f, 0f);
    private MaterialPropertyBlock block;
    private Color[] probeColors;
    private Vector4[] ambientFaces;
    private System.Collections.Generic.List<ReflectionProbeBlendInfo> reflectionProbes;
    private bool applied;
    private float nextSample;
    /// <summary>
    /// Shared by all instances, so the scene light list is rescanned at most once per second of
    /// unscaled time, whatever the number of avatars.
    /// </summary>
    private static Light[] lights;
    private static float nextLightScan;
    private Mesh contextMesh;
    private bool contextReady;
    private Mesh shadowMesh;
    private bool shadowReady;
    private int irisIndex = -1;
    private int shadowIndex = -1;
    /// <summary>
    /// Copy of Experimental with the 目白 slot put back to its baseline material, rebuilt only when
    /// the Experimental array object is replaced.
    /// </summary>
    private Material[] referenceMaterials;
    private Material[] referenceSource;
    /// <summary>
    /// Tracks the last applied SceneLighting-and-EyeCoherence state, so toggling either option
    /// re-runs the material swap.
    /// </summary>
    private bool coordinatedWhiteApplied;

    /// <summary>
    /// force re-runs the material swap even when nothing changed, and it also bypasses the 0.1 s
    /// sampling throttle.
    /// </summary>
    public void Refresh(bool force = false)
    {
        if (Target == null || Baseline == null) return;
        // Any missing array or length mismatch falls back to Baseline rather than indexing past
        // the ends of the arrays.
        bool wanted = AppearanceOptions.Enabled && Experimental != null
            && Experimental.Length == Baseline.Length && MappedSlots != null && MappedSlots.Length == EndfieldResources.ExpectedMappedCount;
        bool coordinatedWhite = AppearanceOptions.SceneLighting && AppearanceOptions.EyeCoherence;
        if (force || applied != wanted || coordinatedWhiteApplied != coordinatedWhite)
        {
            // Leaving experimental mode zeroes the shader feature flags on the mapped slots before
            // the material set changes.
            if (applied && !wanted) ClearSceneInputs();
            // Without the coordinated mode the renderer gets the reference copy, so the 目白 slot
            // shows its baseline material while the other slots stay experimental.
            if (wanted && !coordinatedWhite)
            {
                if (referenceMaterials == null || referenceSource != Experimental)
                {
                    referenceSource = Experimental;
                    referenceMaterials = (Material[])Experimental.Clone();
                    // Only the first material named 目白 is swapped; if none exists, the copy
                    // matches Experimental.
                    int whiteEye = System.Array.FindIndex(Baseline, m => m.name == "目白");
                    if (whiteEye >= 0) referenceMaterials[whiteEye] = Baseline[whiteEye];
                }
                Target.sharedMaterials = referenceMaterials;
            }
            else Target.sharedMaterials = wanted ? Experimental : Baseline;
            coordinatedWhiteApplied = coordinatedWhite;
            applied = wanted;
            if (Face != null)
            {
                Face.enabled = wanted;
                if (!wanted) Face.Clear();
            }
            // Tail and eye-layer blocks get their baseline colours back, replacing any scaled
            // values left in the block.
            if (!wanted) RestoreFallbackInputs();
            // Zeroing the timer makes the lighting pass below run in this same call after any
            // switch.
            nextSample = 0f;
        }
        // Unscaled time keeps the sampling going while the game's time scale is zero.
        if (!applied || (!force && Time.unscaledTime < nextSample)) return;
        nextSample = Time.unscaledTime + 0.1f;
        Vector3 direction = ReferenceDirection;
        Color direct = new(1f, 0.97f, 0.93f), ambient = new(0.30f, 0.33f, 0.40f);
        bool sampleScene = AppearanceOptions.SceneLighting;
        if (sampleScene)
        {
            SampleScene(out direction, out direct, out ambient);
        }
        else
        {
            // Without scene sampling, the fixed reference direction follows the head's rotation,
            // or the renderer's, so the light turns with the avatar.
            direction = (Face != null && Face.Head != null ? Face.Head.rotation : Target.transform.rotation) * (Vector3)ReferenceDirection;
            if (Face != null) Face.Refresh();
        }
        // Example: Exposure 1.0 and Brightness 0.8 give 0.8; the two clamps keep the product
        // between 0.04 and 4.8.
        float exposure = Mathf.Clamp(AppearanceOptions.Exposure, 0.1f, 4f) * Mathf.Clamp(AppearanceOptions.Brightness, 0.40f, 1.20f);
        block ??= new MaterialPropertyBlock();
        // Both eye preparations run only with scene sampling and are cached per mesh, so after the
        // first call they just return the stored result.
        bool eyeContextPrepared = sampleScene && AppearanceOptions.EyeFaceContext && PrepareEyeContext();
        bool shadowFeatherPrepared = sampleScene && AppearanceOptions.EyeShadowFeather && PrepareEyeShadow();
        // Face is refreshed after PrepareEyeContext has registered the extra eye material indices
        // with it.
        if (eyeContextPrepared) Face.Refresh();
        Texture scenePhysicalReflection = null;
        Vector4 scenePhysicalDecode = Vector4.zero, scenePhysicalParameters = Vector4.zero;
        if (sampleScene)
        {
            ambientFaces ??= new Vector4[6];
            // probeColors was filled by SampleScene earlier in this same call.
            for (int f = 0; f < ambientFaces.Length; f++) ambientFaces[f] = probeColors[f] * exposure;
            // Without scene sampling the reflection stays null with zero vectors, and
            // SetReflection then binds the material's own cube.
            scenePhysicalReflection = SceneReflection(out scenePhysicalDecode, out scenePhysicalParameters, exposure);
        }
        // Each mapped slot keeps its existing block values; only the keys below are overwritten,
        // and each feature flag is set only where the experimental material declares it.
        foreach (int slot in MappedSlots)
        {
            Target.GetPropertyBlock(block, slot);
            block.SetVector("_ReferenceLightDirection", direction);
            Material material = Experimental[slot];
            // Shadow feather and face context are each turned on for a single slot, found by name
            // in the prepare methods; a failed preparation leaves both off.
            if (material.HasProperty("_ShadowFeatherEnabled"))
                block.SetFloat("_ShadowFeatherEnabled", shadowFeatherPrepared && slot == shadowIndex ? 1f : 0f);
            if (material.HasProperty("_LinearShadowBlendEnabled"))
                block.SetFloat("_LinearShadowBlendEnabled", sampleScene && AppearanceOptions.EyeCoherence ? 1f : 0f);
            if (material.HasProperty("_EyeDiffuseContextBlend"))
                block.SetFloat("_EyeDiffuseContextBlend",
                    sampleScene && AppearanceOptions.EyeCoherence && Baseline[slot].name == "目" ? 1f : 0f);
            if (material.HasProperty("_EyeFaceContextEnabled"))
                block.SetFloat("_EyeFaceContextEnabled", eyeContextPrepared && slot == irisIndex ? 1f : 0f);
            if (material.HasProperty("_EyeReflectionAdaptEnabled"))
                block.SetFloat("_EyeReflectionAdaptEnabled",
                    sampleScene && Baseline[slot].name == "目" ? 1f : 0f);
            // Scene-ambient materials take the light as vectors plus the six per-axis colours;
            // other mapped materials get the same light and ambient as colours.
            if (material.HasProperty("_SceneAmbientEnabled"))
            {
                block.SetVector("_ReferenceLightColor", direct * exposure);
                block.SetVector("_ReferenceAmbient", ambient * exposure);
                block.SetFloat("_SceneAmbientEnabled", sampleScene ? 1f : 0f);
                if (sampleScene) block.SetVectorArray("_SceneAmbientFaces", ambientFaces);
                if (material.HasProperty("_MinimumVisibilityColor"))
                    block.SetVector("_MinimumVisibilityColor",
                        sampleScene ? CoolVisibilityFloor() : Vector4.zero);
            }
            else
            {
                block.SetColor("_ReferenceLightColor", direct * exposure);
                block.SetColor("_ReferenceAmbient", ambient * exposure);
            }
            if (material.HasProperty("_SceneReflectionParams"))
                SetReflection(material, scenePhysicalReflection, scenePhysicalDecode, scenePhysicalParameters);
            Target.SetPropertyBlock(block, slot);
        }
        // With scene sampling, tail colours are never scaled below MinimumVisibility: exposure
        // 0.08 with MinimumVisibility 0.28 gives 0.28, while exposure 0.8 stays 0.8.
        float floor = sampleScene ? Mathf.Max(exposure, Mathf.Clamp01(AppearanceOptions.MinimumVisibility)) : exposure;
        // White leaves each channel unchanged, so without scene sampling the eye layers keep their
        // baseline emission.
        Color irisEmission = sampleScene ? EyeLayerLight(direction, direct, ambient, exposure, false) : Color.white;
        Color highlightEmission = sampleScene ? EyeLayerLight(direction, direct, ambient, exposure, true) : Color.white;
        // Covers every slot, not only mapped ones, and always starts from Baseline colours, so
        // repeated refreshes do not compound the scaling.
        for (int slot = 0; slot < Baseline.Length; slot++)
        {
            Material exact = Baseline[slot];
            string name = exact.name;
            if (name.StartsWith("Tail_"))
            {
                Target.GetPropertyBlock(block, slot);
                if (exact.HasProperty("_EmissionColor")) block.SetColor("_EmissionColor", ScaleRgb(exact.GetColor("_EmissionColor"), floor));
                if (exact.HasProperty("_Color")) block.SetColor("_Color", ScaleRgb(exact.GetColor("_Color"), floor));
                Target.SetPropertyBlock(block, slot);
            }
            else if ((name == "目白" || name == "目HL") && exact.HasProperty("_EmissionColor"))
            {
                // The baseline emission keeps its alpha, and its RGB is multiplied channel by
                // channel by the computed eye light.
                Color selected = name == "目HL" ? highlightEmission : irisEmission;
                Color source = exact.GetColor("_EmissionColor");
                Target.GetPropertyBlock(block, slot);
                block.SetColor("_EmissionColor", new Color(
                    source.r * selected.r, source.g * selected.g, source.b * selected.b, source.a));
                Target.SetPropertyBlock(block, slot);
            }
        }
    }

    private static bool IsEyeLayer(string name) => name == "目白" || name == "目HL";

    /// <summary>
    /// Finds the 目影 slot and has EyeShadowFeather prepare the mesh, repeating this only when the
    /// renderer's mesh object changes.
    /// </summary>
    private bool PrepareEyeShadow()
    {
        Mesh mesh = Target is SkinnedMeshRenderer skinned ? skinned.sharedMesh
            : Target.GetComponent<MeshFilter>()?.sharedMesh;
        if (mesh == null) return false;
        if (shadowMesh != mesh)
        {
            shadowMesh = mesh;
            shadowIndex = System.Array.FindIndex(Baseline, m => m.name == "目影");
            shadowReady = EyeShadowFeather.EnsurePrepared(mesh, shadowIndex);
        }
        return shadowReady;
    }

    /// <summary>
    /// Needs a face head; it looks up the 目 and 目白 slots, registers them with Face, prepares the
    /// mesh for both and caches the outcome per mesh.
    /// </summary>
    private bool PrepareEyeContext()
    {
        if (Face == null || Face.Head == null) return false;
        Mesh mesh = Target is SkinnedMeshRenderer skinned ? skinned.sharedMesh
            : Target.GetComponent<MeshFilter>()?.sharedMesh;
        if (mesh == null) return false;
        if (contextMesh != mesh)
        {
            contextMesh = mesh;
            irisIndex = System.Array.FindIndex(Baseline, m => m.name == "目");
            int whiteIndex = System.Array.FindIndex(Baseline, m => m.name == "目白");
            Face.AdditionalMaterialIndices = new[] { irisIndex, whiteIndex };
            contextReady = irisIndex >= 0 && whiteIndex >= 0
                && EyeFaceUvTransfer.EnsurePrepared(mesh, irisIndex, whiteIndex);
            if (contextReady)
            {
                // The SDF textures are written onto the iris material object itself, not the
                // property block, so every renderer sharing that material gets them.
                Material face = Experimental[Face.MaterialIndex], iris = Experimental[irisIndex];
                iris.SetTexture("_SDFLightmap", face.GetTexture("_SDFLightmap"));
                iris.SetTexture("_SDFMask", face.GetTexture("_SDFMask"));
            }
        }
        return contextReady;
    }

    /// <summary>
    /// Relative luminance using the Rec. 709 weights on linear RGB.
    /// </summary>
    private static float EyeLuminance(Color color) =>
        color.r * 0.2126729f + color.g * 0.7151522f + color.b * 0.0721750f;

    /// <summary>
    /// Builds an emission multiplier for an eye layer from the current light. It desaturates the
    /// result, soft-limits peaks above 0.6 and lifts dark results toward a cool minimum.
    /// </summary>
    private Color EyeLayerLight(Vector3 direction, Color direct, Color ambient,
        float exposure, bool highlight)
    {
        Vector3 eyeNormal = Face != null && Face.Head != null
            ? Face.Head.rotation * Face.LocalForward
            : Target.transform.rotation * Vector3.back;
        // Cosine between the eye's facing and the light direction, clamped so that light from
        // behind counts as zero.
        float alignment = Mathf.Clamp01(Vector3.Dot(eyeNormal.normalized, direction.normalized));
        // Example: at alignment 0.5 the highlight gets 0.0625 × 0.7 ≈ 0.044, while the other layer
        // gets Lerp(0.35, 0.7, 0.5) = 0.525, so highlights fade quickly off-axis.
        float directResponse = highlight
            ? alignment * alignment * alignment * alignment * 0.7f
            : Mathf.Lerp(0.35f, 0.7f, alignment);
        // The highlight ignores ambient light, while the other layer takes 60% of it.
        Color result = (ambient * (highlight ? 0f : 0.6f) + direct * directResponse) * exposure;
        float lightLuminance = EyeLuminance(result);
        // Keeping only 35% of the colour leaves the result mostly grey, so the scene tint only
        // lightly colours the eyes.
        result = Color.Lerp(new Color(lightLuminance, lightLuminance, lightLuminance),
            result, 0.35f);
        float peak = Mathf.Max(result.r, Mathf.Max(result.g, result.b));
        // Example: a peak of 1.0 gives over 0.4 and a target of 0.6 + 0.4 × 0.4 / 0.8 = 0.8, so
        // the colour is scaled by 0.8; the curve approaches 1.0 but never reaches it.
        if (peak > 0.6f)
        {
            float over = peak - 0.6f;
            result *= (0.6f + 0.4f * over / (over + 0.4f)) / peak;
        }
        // With MinimumVisibility 0.28 the pocket strength is 0.28 × 0.9 × 0.55 ≈ 0.139 for the eye
        // white and ≈ 0.0076 for the highlight.
        float visibleAmount = Mathf.Clamp01(AppearanceOptions.MinimumVisibility)
            * 0.9f * (highlight ? 0.03f : 0.55f);
        Color pocket = new(0.64f * visibleAmount, 0.78f * visibleAmount, visibleAmount, 1f);
        // The pocket is added in proportion to how far the result's luminance falls short of the
        // pocket's, so a result at least as bright gets none; the Max avoids dividing by zero when
        // MinimumVisibility is 0.
        float pocketReveal = Mathf.Clamp01(1f - EyeLuminance(result)
            / Mathf.Max(1e-6f, EyeLuminance(pocket)));
        result += pocket * pocketReveal;
        // In gamma colour space the linear result is converted before it is used as a colour
        // multiplier.
        return QualitySettings.activeColorSpace != ColorSpace.Gamma ? result : result.gamma;
    }

    private static Color ScaleRgb(Color color, float amount) =>
        new(color.r * amount, color.g * amount, color.b * amount, color.a);

    /// <summary>
    /// Same cool tint as the eye pocket but with zero alpha, for shaders that take a minimum
    /// visibility colour.
    /// </summary>
    private static Vector4 CoolVisibilityFloor()
    {
        float amount = Mathf.Clamp01(AppearanceOptions.MinimumVisibility);
        return new(0.64f * amount, 0.78f * amount, amount, 0f);
    }

    /// <summary>
    /// Evaluates six-axis ambient at the head, or the renderer's centre, raises each axis to the
    /// ambient floor and averages them. It then keeps the single strongest non-baked light as the
    /// direction and direct colour.
    /// </summary>
    private void SampleScene(out Vector3 direction, out Color direct, out Color ambient)
    {
        Vector3 position = Face != null && Face.Head != null ? Face.Head.position : Target.bounds.center;
        probeColors ??= new Color[6];
        // Light probes take priority, then the skybox ambient probe, then the render-settings
        // colours.
        if (LightmapSettings.lightProbes != null && LightmapSettings.lightProbes.count > 0)
        {
            LightProbes.GetInterpolatedProbe(position, Target, out var probe);
            probe.Evaluate(ProbeDirections, probeColors);
        }
        else if (RenderSettings.ambientMode == AmbientMode.Skybox)
        {
            RenderSettings.ambientProbe.Evaluate(ProbeDirections, probeColors);
        }
        else
        {
            // Flat mode uses one colour on all six axes; other modes use sky for +Y, ground for -Y
            // and equator for the four sides.
            bool flat = RenderSettings.ambientMode == AmbientMode.Flat;
            for (int i = 0; i < probeColors.Length; i++)
            {
                Color source = flat
                    ? RenderSettings.ambientLight
                    : i == 3 ? RenderSettings.ambientGroundColor
                    : i == 2 ? RenderSettings.ambientSkyColor
                    : RenderSettings.ambientEquatorColor;
                probeColors[i] = source.linear * RenderSettings.ambientIntensity;
            }
        }
        ambient = Color.black;
        float floor = Mathf.Clamp01(AppearanceOptions.AmbientFloor);
        for (int i = 0; i < probeColors.Length; i++)
        {
            Color source = probeColors[i];
            float red = Mathf.Max(0f, source.r), green = Mathf.Max(0f, source.g),
                blue = Mathf.Max(0f, source.b);
            // Negative channels are clamped, then all channels rise equally until the brightest
            // reaches the floor: with floor 0.12, (0.05, 0.02, 0) becomes (0.12, 0.09, 0.07).
            float missing = Mathf.Max(0f, floor -
                Mathf.Max(red, Mathf.Max(green, blue)));
            probeColors[i] = new Color(red + missing, green + missing, blue + missing, 1f);
            ambient += probeColors[i] / probeColors.Length;
        }

        if (lights == null || Time.unscaledTime >= nextLightScan)
        {
            lights = FindObjectsByType<Light>(FindObjectsSortMode.None);
            nextLightScan = Time.unscaledTime + 1f;
        }
        direction = ReferenceDirection;
        direct = Color.black;
        float bestIntensity = 0f;
        foreach (Light light in lights)
        {
            // The shift tests the bit for the avatar's layer in the light's culling mask.
            if (light == null || !light.isActiveAndEnabled ||
                ((light.cullingMask >> Target.gameObject.layer) & 1) == 0 || light.intensity <= 0f)
                continue;
            // Lights with a fully baked bake type are skipped; mixed and realtime lights still
            // count.
            if (light.bakingOutput.isBaked &&
                light.bakingOutput.lightmapBakeType == LightmapBakeType.Baked) continue;
            Vector3 lightDirection; float attenuation = 1f;
            if (light.type == LightType.Directional)
            {
                lightDirection = -light.transform.forward;
            }
            else if (light.type == LightType.Point || light.type == LightType.Spot)
            {
                lightDirection = light.transform.position - position;
                float distance = lightDirection.magnitude;
                if (distance >= light.range || light.range <= 0f) continue;
                // Example: at distance 5 with range 10, x = 0.75 and the attenuation is 0.5625; it
                // falls to zero at the range.
                float x = 1f - distance * distance / (light.range * light.range);
                attenuation = x * x;
                if (light.type == LightType.Spot)
                {
                    // The cone factor ramps in cosine from 0 at the outer angle to 1 at the inner
                    // angle; the Max prevents division by zero when the two angles are equal.
                    float outer = Mathf.Cos(light.spotAngle * 0.5f * Mathf.Deg2Rad);
                    float inner = Mathf.Cos(light.innerSpotAngle * 0.5f * Mathf.Deg2Rad);
                    float cone = Vector3.Dot(light.transform.forward, -lightDirection.normalized);
                    attenuation *= Mathf.Clamp01((cone - outer) / Mathf.Max(0.001f, inner - outer));
                }
            }
            else continue;
            // Intensity is capped at 16, and lights are compared by their brightest channel.
            Color screened = light.color.linear * Mathf.Min(16f, light.intensity) * attenuation;
            float strength = Mathf.Max(screened.r, Mathf.Max(screened.g, screened.b));
            if (strength > bestIntensity)
            {
                bestIntensity = strength;
                // A zero-length vector, such as a point light placed at the sample position, keeps
                // the reference direction.
                direction = lightDirection.sqrMagnitude > 1e-8f ? lightDirection.normalized : ReferenceDirection;
                direct = screened;
            }
        }
    }

    /// <summary>
    /// Chooses the highest-weight active cubemap probe near the renderer, or else the default
    /// reflection when a custom texture or skybox exists, and returns null when neither qualifies.
    /// </summary>
    private Texture SceneReflection(out Vector4 decode, out Vector4 parameters, float exposure)
    {
        decode = Vector4.zero;
        parameters = Vector4.zero;
        if (Target.reflectionProbeUsage == ReflectionProbeUsage.Off) return null;
        reflectionProbes ??= new System.Collections.Generic.List<ReflectionProbeBlendInfo>(4);
        reflectionProbes.Clear();
        Target.GetClosestReflectionProbes(reflectionProbes);
        ReflectionProbe selected = null; float selectedWeight = 0f;
        // Only a strictly greater weight replaces the current choice, so on a tie the earlier
        // probe in the list stays selected.
        foreach (ReflectionProbeBlendInfo candidate in reflectionProbes)
        {
            if (candidate.weight <= selectedWeight || candidate.probe == null ||
                !candidate.probe.isActiveAndEnabled || !IsCube(candidate.probe.texture)) continue;
            selected = candidate.probe; selectedWeight = candidate.weight;
        }

        Texture texture; float intensity;
        if (selected != null)
        {
            texture = selected.texture; decode = selected.textureHDRDecodeValues;
            intensity = selected.intensity;
        }
        else
        {
            // The default reflection counts with full weight.
            if (RenderSettings.customReflectionTexture == null && RenderSettings.skybox == null)
                return null;
            texture = ReflectionProbe.defaultTexture;
            decode = ReflectionProbe.defaultTextureHDRDecodeValues;
            selectedWeight = 1f; intensity = RenderSettings.reflectionIntensity;
        }
        // A non-positive decode multiplier makes the texture count as unusable.
        if (!IsCube(texture) || decode.x <= 0f) return null;
        float strength = Mathf.Clamp01(selectedWeight) * 0.7f;
        // Example: weight 1 and intensity 1 at exposure 0.8 give x 0.7 and y 0.8; z is the last
        // mip index and w is 1 for sRGB data.
        parameters = new Vector4(strength, Mathf.Max(0f, intensity) * exposure,
            Mathf.Max(0, texture.mipmapCount - 1), texture.isDataSRGB ? 1f : 0f);
        return texture;
    }

    private static bool IsCube(Texture texture) => texture != null && texture.dimension == TextureDimension.Cube;

    /// <summary>
    /// When no scene texture is given, the material's own _EnvironmentCube is bound, and the given
    /// decode and parameter values are written as they are.
    /// </summary>
    private void SetReflection(Material material, Texture texture, Vector4 decode, Vector4 parameters)
    {
        Texture selected = texture != null ? texture : material.GetTexture("_EnvironmentCube");
        if (selected != null) block.SetTexture("_SceneReflectionCube", selected);
        block.SetVector("_SceneReflectionDecode", decode);
        block.SetVector("_SceneReflectionParams", parameters);
    }

    /// <summary>
    /// Forcing the refresh makes the renderer match the options as soon as it is enabled.
    /// </summary>
    void OnEnable() => Refresh(force: true);
    void LateUpdate() => Refresh();

    /// <summary>
    /// Puts each tail and eye-layer slot's baseline colours back into its block, undoing Refresh's
    /// scaling; it does nothing until the block exists.
    /// </summary>
    private void RestoreFallbackInputs()
    {
        if (block == null) return;
        for (int slot = 0; slot < Baseline.Length; slot++)
        {
            Material exact = Baseline[slot];
            if (!exact.name.StartsWith("Tail_") && !IsEyeLayer(exact.name)) continue;
            Target.GetPropertyBlock(block, slot);
            if (exact.HasProperty("_EmissionColor")) block.SetColor("_EmissionColor", exact.GetColor("_EmissionColor"));
            if (exact.HasProperty("_Color")) block.SetColor("_Color", exact.GetColor("_Color"));
            Target.SetPropertyBlock(block, slot);
        }
    }

    /// <summary>
    /// Zeroes the feature flags and reflection inputs on the mapped slots, but leaves the direction
    /// and colour keys in the block.
    /// </summary>
    private void ClearSceneInputs()
    {
        if (block == null) return;
        foreach (int slot in MappedSlots)
        {
            Material material = Experimental[slot];
            Target.GetPropertyBlock(block, slot);
            if (material.HasProperty("_SceneAmbientEnabled")) block.SetFloat("_SceneAmbientEnabled", 0f);
            if (material.HasProperty("_EyeFaceContextEnabled")) block.SetFloat("_EyeFaceContextEnabled", 0f);
            if (material.HasProperty("_EyeReflectionAdaptEnabled")) block.SetFloat("_EyeReflectionAdaptEnabled", 0f);
            if (material.HasProperty("_ShadowFeatherEnabled")) block.SetFloat("_ShadowFeatherEnabled", 0f);
            if (material.HasProperty("_LinearShadowBlendEnabled")) block.SetFloat("_LinearShadowBlendEnabled", 0f);
            if (material.HasProperty("_EyeDiffuseContextBlend")) block.SetFloat("_EyeDiffuseContextBlend", 0f);
            if (material.HasProperty("_MinimumVisibilityColor")) block.SetVector("_MinimumVisibilityColor", Vector4.zero);
            if (material.HasProperty("_SceneReflectionParams")) SetReflection(material, null, Vector4.zero, Vector4.zero);
            Target.SetPropertyBlock(block, slot);
        }
        reflectionProbes?.Clear();
    }

    /// <summary>
    /// Disables Face, clears the scene inputs and hands the renderer back to Baseline, so its state
    /// matches the baseline set while disabled.
    /// </summary>
    void OnDisable()
    {
        if (Face != null) { Face.enabled = false; Face.Clear(); }
        if (Target != null && Baseline != null)
        {
            if (applied) ClearSceneInputs();
            RestoreFallbackInputs();
            Target.sharedMaterials = Baseline;
        }
        applied = false;
    }
}
