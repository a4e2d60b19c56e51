/*
 * Builds a Rendering folder holding a material table, its texture and a text bundle that lists
 * three shaders and 32 variants. The avatar's materials must switch to the experimental set and
 * back with the experimental setting, and UnlitTextures must govern emission and colour on the
 * plain skin material.
 */
using System;
using System.IO;
using System.Linq;
using UnityEngine;
using WKPmxAvatar;
using Xunit;

public sealed class RenderingTests : HostTest
{
    [Fact]
    public void ExperimentalMaterialsAndUnlitModeFollowTheirSettings()
    {
        var rendering = Directory.CreateDirectory(Path.Combine(folder, "Rendering")).FullName;
        File.WriteAllBytes(Path.Combine(rendering, "cloth.png"), Png);
        // Nine material records, each with _NORMALMAP on and _MainTex pointing at the single
        // texture cloth.
        var records = new[] { "cloth_01", "cloth_02", "cloth_03", "face_01", "eyebrow_01", "body_01", "hair_01", "hair_02", "iris_01" }.Select(suffix =>
            "{\"name\":\"M_actor_wulfa_" + suffix + "\",\"keywords\":[\"_NORMALMAP\"],\"floats\":{},\"colors\":{},\"textures\":[{\"slot\":\"_MainTex\",\"texture\":\"cloth\"}]}");
        File.WriteAllText(Path.Combine(rendering, "rossi-original-materials.json"), "{\"materials\":[" + string.Join(",", records) +
            "],\"textures\":[{\"name\":\"cloth\",\"file\":\"cloth.png\",\"width\":1,\"height\":1,\"unityFormat\":4,\"unityColorSpace\":1,\"mips\":1,\"settings\":{}}]}");
        File.WriteAllLines(Path.Combine(rendering, "rossi-cloth-prototype.bundle"), new[] { "RossiCloth", "RossiSurface", "RossiEyeShadow" }
            .Select(name => "shader Assets/Shaders/" + name + ".shader").Concat(Enumerable.Range(0, 32).Select(i => "material variant" + i + " WK_VARIANT_" + i)));
        // Twelve PMX materials; only 目影 has a grey level of 0, the rest 1.
        var names = new[] { "Cloth1", "Cloth2", "Cloth3", "面", "口内", "目白", "睫眉", "肌", "发1", "发Alpha", "目", "目影" };
        PmxWriter.Humanoid(Path.Combine(folder, "Models", "avatar.pmx"), new[] { "T_actor_wulfa_cloth_01_D.png", "T_actor_wulfa_body_01_D.png" },
            names.Select(name => new PmxWriter.Material { Name = name, Grey = name == "目影" ? 0f : 1f }).ToArray());
        var host = Host.Start(folder, log.WriteLine);
        var remote = host.Spawn(20);
        host.Tick(3);

        Assert.DoesNotContain("Experimental materials unavailable", log.ToString());
        var binding = remote.PlayerObject.GetComponentInChildren<AvatarAppearanceBinding>(true);
        var renderer = remote.PlayerObject.GetComponentInChildren<SkinnedMeshRenderer>(true);
        Assert.True(binding.UsingExperimental);
        // While the experimental set applies, the first material, Cloth1, carries a suffix on its
        // name.
        Assert.Equal("Cloth1_Endfield", renderer.sharedMaterials[0].name);

        host.Plugin.Config.Bind("EndfieldExperimental", "Enabled", true).Value = false;
        host.Tick(1);
        Assert.False(binding.UsingExperimental);
        // The plain skin material keeps its PMX name and, with unlit textures on, uses emission
        // and casts shadows.
        var skin = renderer.sharedMaterials[Array.IndexOf(names, "肌")];
        Assert.Equal("肌", skin.name);
        Assert.True(skin.IsKeywordEnabled("_EMISSION"));
        Assert.True(skin.GetShaderPassEnabled("ShadowCaster"));

        // No frame runs before these asserts, so the change must reach the material as soon as the
        // setting is set; the emission then goes and _Color is white.
        host.Plugin.Config.Bind("Rendering", "UnlitTextures", true).Value = false;
        Assert.False(skin.IsKeywordEnabled("_EMISSION"));
        Assert.Equal(Color.white, skin.GetColor("_Color"));
    }
}
