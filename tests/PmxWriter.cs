// Test helper: writes a small PMX 2.0 file (UTF-8, 4-byte indices) with the given bones and a
// strip of quads along the bone chain, each vertex bound to its own bone; the materials share the
// strip's triangles in order.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

static class PmxWriter
{
    public sealed class Bone { public string Name; public float X, Y, Z; public int Parent = -1; }
    /// <summary>A material with its diffuse grey level and texture index; materials share the strip's triangles in order.</summary>
    public sealed class Material { public string Name; public float Grey = 1f; public int Texture = -1; }

    public static void Write(string path, Bone[] bones, string[] textures = null, Material[] materials = null)
    {
        textures ??= new string[0];
        materials ??= new[] { new Material { Name = "body" } };
        Directory.CreateDirectory(Path.GetDirectoryName(path));
        using var w = new BinaryWriter(File.Create(path));
        void Text(string s) { var b = Encoding.UTF8.GetBytes(s); w.Write(b.Length); w.Write(b); }
        w.Write(Encoding.ASCII.GetBytes("PMX ")); w.Write(2f);
        w.Write((byte)8); w.Write(new byte[] { 1, 0, 4, 4, 4, 4, 4, 4 });
        Text("test"); Text("test"); Text(""); Text("");
        w.Write(bones.Length * 2);
        for (int i = 0; i < bones.Length; i++)
            foreach (float side in new[] { -.1f, .1f })
            {
                w.Write(bones[i].X + side); w.Write(bones[i].Y); w.Write(bones[i].Z);
                w.Write(0f); w.Write(0f); w.Write(-1f); w.Write(side < 0 ? 0f : 1f); w.Write((float)i / bones.Length);
                w.Write((byte)0); w.Write(i); w.Write(1f);
            }
        var indices = Enumerable.Range(0, bones.Length - 1).SelectMany(i => new[] { 2 * i, 2 * i + 1, 2 * i + 2, 2 * i + 1, 2 * i + 3, 2 * i + 2 }).ToArray();
        w.Write(indices.Length); foreach (int index in indices) w.Write(index);
        w.Write(textures.Length); foreach (var texture in textures) Text(texture);
        w.Write(materials.Length);
        int share = indices.Length / 3 / materials.Length * 3;
        for (int m = 0; m < materials.Length; m++)
        {
            var material = materials[m]; Text(material.Name); Text(material.Name);
            foreach (float f in new[] { material.Grey, material.Grey, material.Grey, 1f, 0f, 0f, 0f, 5f, .5f, .5f, .5f }) w.Write(f);
            w.Write((byte)0); foreach (float f in new[] { 0f, 0f, 0f, 1f, 1f }) w.Write(f);
            w.Write(material.Texture); w.Write(-1); w.Write((byte)0); w.Write((byte)1); w.Write((byte)0); Text("");
            w.Write(m < materials.Length - 1 ? share : indices.Length - share * m);
        }
        w.Write(bones.Length);
        foreach (var b in bones) { Text(b.Name); Text(b.Name); w.Write(b.X); w.Write(b.Y); w.Write(b.Z); w.Write(b.Parent); w.Write(0); w.Write((ushort)0); w.Write(0f); w.Write(.1f); w.Write(0f); }
    }

    /// <summary>
    /// A minimal humanoid: centre, legs, spine, head, arms and five three-joint fingers a hand, with
    /// the names the rig looks up.
    /// </summary>
    public static Bone[] HumanoidBones()
    {
        Bone B(string name, float x, float y, int parent) => new Bone { Name = name, X = x, Y = y, Parent = parent };
        var bones = new List<Bone> {
            B("センター", 0, 10, -1), B("上半身", 0, 12, 0), B("頭", 0, 18, 1),
            B("左足", 1, 9, 0), B("左ひざ", 1, 5, 3), B("左足首", 1, 1, 4), B("右足", -1, 9, 0), B("右ひざ", -1, 5, 6), B("右足首", -1, 1, 7),
            B("左腕", 2, 16, 1), B("左ひじ", 4, 14, 9), B("左手首", 6, 12, 10), B("右腕", -2, 16, 1), B("右ひじ", -4, 14, 12), B("右手首", -6, 12, 13),
            B("腰", 0, 0, 0) };
        foreach (var (side, sign, wrist) in new[] { ("左", 1f, 11), ("右", -1f, 14) })
            foreach (var (finger, first, height) in new[] { ("人指", 1, 12.3f), ("中指", 1, 12.1f), ("薬指", 1, 11.9f), ("小指", 1, 11.7f), ("親指", 0, 12.6f) })
                for (int joint = 0; joint < 3; joint++)
                    bones.Add(B(side + finger + (char)('０' + first + joint), sign * (6.6f + .4f * joint), height, joint == 0 ? wrist : bones.Count - 1));
        return bones.ToArray();
    }

    public static void Humanoid(string path, string[] textures = null, Material[] materials = null) => Write(path, HumanoidBones(), textures, materials);

    /// <summary>
    /// Writes the native motion clips (clip-N-pmx.wkpmotion, the layout MotionClip reads) that remote
    /// motion loads for the humanoid: every bone at rest, except that in the gait and direction clips
    /// each thigh swings its foot along the clip's way and back, half a cycle apart.
    /// </summary>
    public static void HumanoidClips(string folder, float height = 2.1f)
    {
        var bones = HumanoidBones();
        float low = bones.Min(b => b.Y), scale = height / (bones.Max(b => b.Y) - low);
        var rest = bones.Select(b => b.Parent < 0 ? (X: b.X * scale, Y: (b.Y - low) * scale, Z: b.Z * scale)
            : (X: (b.X - bones[b.Parent].X) * scale, Y: (b.Y - bones[b.Parent].Y) * scale, Z: (b.Z - bones[b.Parent].Z) * scale)).ToArray();
        float d = (float)Math.Sqrt(.5), leg = (bones.Single(b => b.Name == "左足").Y - bones.Single(b => b.Name == "左足首").Y) * scale;
        var gaits = new Dictionary<int, (int Frames, float Reach, float X, float Z)> {
            [10] = (31, .3f, 0, 1), [19] = (25, .45f, 0, 1), [28] = (21, .6f, 0, 1),
            [117] = (31, .3f, 0, 1), [118] = (31, .3f, d, d), [121] = (31, .3f, 0, -1), [115] = (31, .3f, -d, d) };
        int[] still = { 7, 17, 18, 26, 27, 35, 36, 162, 163, 164, 165, 167, 168, 169, 171, 178, 179, 180, 181, 182, 183, 184, 185, 187, 188, 189, 190, 191, 192, 193, 194 };
        Directory.CreateDirectory(folder);
        foreach (int id in gaits.Keys.Concat(still))
        {
            var (frames, reach, x, z) = gaits.TryGetValue(id, out var gait) ? gait : (31, 0f, 0f, 0f);
            using var w = new BinaryWriter(File.Create(Path.Combine(folder, "clip-" + id + "-pmx.wkpmotion")));
            w.Write(Encoding.ASCII.GetBytes("WKPMOT01")); w.Write(bones.Length); w.Write(frames); w.Write(30f);
            foreach (var b in bones) w.Write(b.Name);
            for (int f = 0; f < frames; f++)
                for (int i = 0; i < bones.Length; i++)
                {
                    // A thigh turns about the horizontal axis across the clip's way, so the foot below it travels that way.
                    float angle = 0;
                    if (bones[i].Name == "左足" || bones[i].Name == "右足")
                    {
                        float u = ((float)f / (frames - 1) + (bones[i].Name[0] == '右' ? .5f : 0f)) % 1f;
                        angle = -(u < .5f ? reach * (4 * u - 1) : reach * (3 - 4 * u)) / leg / 2;
                    }
                    w.Write(rest[i].X); w.Write(rest[i].Y); w.Write(rest[i].Z);
                    w.Write(z * (float)Math.Sin(angle)); w.Write(0f); w.Write(-x * (float)Math.Sin(angle)); w.Write((float)Math.Cos(angle));
                }
        }
    }
}
