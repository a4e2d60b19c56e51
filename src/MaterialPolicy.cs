/*
 * Decides how a material's surface is drawn from its opacity and texture alpha, and builds
 * double-sided index lists by appending a reversed-winding copy of every triangle that points into
 * a second, offset copy of the vertices.
 */
using System;

namespace WKPmxAvatar
{
    internal static class MaterialPolicy
    {
        internal static MaterialSurface Classify(float opacity, bool textureHasAlpha)
        {
            // Opacity at or below 0.001 hides the material and anything under 0.99 is transparent;
            // only near-full opacity lets texture alpha choose cutout.
            if (opacity <= .001f) return MaterialSurface.Hidden;
            if (opacity < .99f) return MaterialSurface.Transparent;
            return textureHasAlpha ? MaterialSurface.Cutout : MaterialSurface.Opaque;
        }
        internal static bool HasCoverageAlpha(byte alpha) { return alpha < 254; }
        internal static int[] Faces(int[] source, bool doubleSided, int vertexCount)
        {
            if (!doubleSided) return source;
            int[] result = new int[source.Length * 2];
            Array.Copy(source, result, source.Length);
            for (int i = 0; i < source.Length; i += 3)
            {
                // Example with vertexCount 100: triangle (0,1,2) gains the copy (100,102,101), so
                // the caller must supply the duplicated vertices.
                result[source.Length + i] = source[i] + vertexCount;
                result[source.Length + i + 1] = source[i + 2] + vertexCount;
                result[source.Length + i + 2] = source[i + 1] + vertexCount;
            }
            return result;
        }
    }
}
