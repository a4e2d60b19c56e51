/*
 * Moves each submesh's triangles that touch tail-weighted vertices into a new submesh with a copy
 * of that material. The parallel material, map, tint and alpha arrays grow by one entry per split,
 * and the method returns how many triangles moved.
 */
using System.Collections.Generic;
using UnityEngine;

namespace WKPmxAvatar
{
    // PMX exports often merge long tail strands and visible hair into one material.
    // Keep secondary skinning intact, but retarget triangles that overlap tail bones.
    public static class TailMaterialSplit
    {
        public static int Apply(PmxData data, Mesh mesh, ref Material[] materials, ref Texture2D[] maps, ref Color[] tints, ref bool[] alpha, List<Object> owned)
        {
            bool[] tail = new bool[data.Bones.Length];
            for (int b = 0; b < tail.Length; b++)
                tail[b] = data.Bones[b].Name.IndexOf("tail", System.StringComparison.OrdinalIgnoreCase) >= 0 || data.Bones[b].Name.Contains("尾");
            bool[] affected = new bool[data.Vertices.Length];
            for (int v = 0; v < affected.Length; v++)
            {
                var vertex = data.Vertices[v]; float amount = 0;
                for (int s = 0; s < 4; s++) if (vertex.Bones[s] >= 0 && vertex.Bones[s] < tail.Length && tail[vertex.Bones[s]]) amount += vertex.Weights[s];
                // A vertex is affected when tail bones carry more than 20% of its normalized
                // weight.
                affected[v] = amount > .20f;
            }
            int changed = 0;
            for (int m = 0; m < data.Materials.Length; m++)
            {
                var keep = new List<int>(); var split = new List<int>(); int[] faces = mesh.GetTriangles(m);
                for (int i = 0; i < faces.Length; i += 3)
                    (affected[faces[i] % affected.Length] || affected[faces[i + 1] % affected.Length] || affected[faces[i + 2] % affected.Length] ? split : keep).AddRange(new[] { faces[i], faces[i + 1], faces[i + 2] });
                if (split.Count == 0) continue;
                // The new submesh takes the next slot after the current materials, so material i
                // keeps drawing submesh i.
                int tailIndex = materials.Length;
                System.Array.Resize(ref materials, tailIndex + 1); System.Array.Resize(ref maps, tailIndex + 1); System.Array.Resize(ref tints, tailIndex + 1); System.Array.Resize(ref alpha, tailIndex + 1);
                var copy = new Material(materials[m]) { name = "Tail_" + materials[m].name };
                // The copied material is added to owned.
                owned.Add(copy); materials[tailIndex] = copy; maps[tailIndex] = maps[m]; tints[tailIndex] = tints[m]; alpha[tailIndex] = alpha[m];
                mesh.subMeshCount = tailIndex + 1; mesh.SetTriangles(keep, m); mesh.SetTriangles(split, tailIndex);
                changed += split.Count / 3;
            }
            return changed;
        }
    }
}
