// Test helper: writes a small PMX 2.0 file (UTF-8, 4-byte indices) with the given bones and a
// strip of quads along the bone chain, each vertex bound to its own bone; the materials share the
// strip's triangles in order.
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

    /// <summary>A minimal humanoid: centre, legs, spine, head and arms with the names the rig looks up.</summary>
    public static void Humanoid(string path, string[] textures = null, Material[] materials = null)
    {
        Bone B(string name, float x, float y, int parent) => new Bone { Name = name, X = x, Y = y, Parent = parent };
        Write(path, new[] {
            B("センター", 0, 10, -1), B("上半身", 0, 12, 0), B("頭", 0, 18, 1),
            B("左足", 1, 9, 0), B("左ひざ", 1, 5, 3), B("左足首", 1, 1, 4), B("右足", -1, 9, 0), B("右ひざ", -1, 5, 6), B("右足首", -1, 1, 7),
            B("左腕", 2, 16, 1), B("左ひじ", 4, 14, 9), B("左手首", 6, 12, 10), B("右腕", -2, 16, 1), B("右ひじ", -4, 14, 12), B("右手首", -6, 12, 13),
            B("腰", 0, 0, 0) }, textures, materials);
    }
}
