/*
 * Builds per-mesh vertex data for eye rendering and publishes a head orientation frame to shaders.
 * EyeFaceUvTransfer projects each iris vertex onto sclera triangles in the xy plane and stores the
 * interpolated UV0 in UV1 (mesh.uv2). EyeShadowFeather measures each overlay vertex's distance to
 * the overlay's downward-facing open boundary and stores it in UV2 (mesh.uv3). Both require the
 * second half of the vertex buffer to repeat the first, write both copies, and let EnsurePrepared
 * attempt a mesh at most once by caching its result, failure included, in a ConditionalWeakTable.
 * FaceFrameBinding pushes an orthonormal head basis into material property blocks each late frame
 * and clears the enable flag when disabled.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Diagnostic xy projection from the loaded PMX sclera triangles to iris
/// vertices. No source geometry or UV0 is modified; the result is written to
/// UV1 and measured per vertex.
/// </summary>
public static class EyeFaceUvTransfer
{
    /// <summary>
    /// Incremented only when Apply reaches its end, so it counts successful projections, including
    /// direct calls to Apply.
    /// </summary>
    public static int ProjectionRuns { get; private set; }

    /// <summary>
    /// After Apply, inside plus nearestFallback equals vertices, and both distances are xy gaps in
    /// mesh units between an iris vertex and its projected point.
    /// </summary>
    [Serializable]
    public class Stats
    {
        public string scope;
        public int vertices, inside, nearestFallback;
        public float maxDistance, meanDistance;
    }

    private sealed class Prepared
    {
        /// <summary>
        /// False while preparation failed; Apply sets it true together with stats.
        /// </summary>
        public bool valid;
        public Stats stats;
    }

    /// <summary>
    /// Returns weights for a, b and c. If p lies inside within a 1e-5 tolerance, they are its
    /// barycentric weights. Otherwise, including a degenerate triangle, they are the weights of the
    /// closest point on the perimeter. Example: a=(0,0), b=(1,0), c=(0,1), p=(0.5,-0.5) gives
    /// t=-0.5, so it is outside. Edge ab is nearest at (0.5,0), squared distance 0.25, which yields
    /// (0.5,0.5,0).
    /// </summary>
    internal static Vector3 Barycentric(Vector2 p, Vector2 a, Vector2 b, Vector2 c, out bool inside)
    {
        // A near-zero determinant means collinear corners, so the interior test is skipped and
        // only the edge search runs.
        float den = (b.y - c.y) * (a.x - c.x) + (c.x - b.x) * (a.y - c.y);
        if (Mathf.Abs(den) > 1e-12f)
        {
            float r = ((b.y - c.y) * (p.x - c.x) + (c.x - b.x) * (p.y - c.y)) / den;
            float s = ((c.y - a.y) * (p.x - c.x) + (a.x - c.x) * (p.y - c.y)) / den;
            float t = 1 - r - s;
            inside = r >= -1e-5f && s >= -1e-5f && t >= -1e-5f;
            if (inside) return new Vector3(r, s, t);
        }

        inside = false;
        float best = float.MaxValue;
        // Stays at corner a only if no edge distance beats float.MaxValue.
        Vector3 weights = Vector3.right;
        for (int e = 0; e < 3; e++)
        {
            Vector2 A = e == 0 ? a : e == 1 ? b : c;
            Vector2 B = e == 0 ? b : e == 1 ? c : a;
            Vector2 segment = B - A;
            // q is the position of p's projection along the edge, clamped to the segment; the Max
            // keeps a zero-length edge from dividing by zero.
            float q = Mathf.Clamp01(Vector2.Dot(p - A, segment) /
                Mathf.Max(1e-12f, segment.sqrMagnitude));
            float distance = (A + segment * q - p).sqrMagnitude;
            if (distance >= best) continue;
            best = distance;
            // Maps the point A + q(B−A) back onto the corners, for example edge c→a puts q on a
            // and 1−q on c.
            weights = e == 0 ? new Vector3(1 - q, q, 0)
                : e == 1 ? new Vector3(0, 1 - q, q) : new Vector3(q, 0, 1 - q);
        }
        return weights;
    }

    /// <summary>
    /// Keyed by Mesh reference without keeping the mesh alive.
    /// </summary>
    private static readonly System.Runtime.CompilerServices.ConditionalWeakTable<Mesh, Prepared>
        prepared = new System.Runtime.CompilerServices.ConditionalWeakTable<Mesh, Prepared>();

    public static bool TryGetStatistics(Mesh mesh, out Stats stats)
    {
        stats = null;
        // Succeeds only for a mesh whose cached entry is valid and carries stats.
        if (mesh == null || !prepared.TryGetValue(mesh, out Prepared value) || !value.valid) return false;
        stats = value.stats;
        return stats != null;
    }

    /// <summary>
    /// The record is added before any work, so a failed mesh keeps valid=false and later calls
    /// return false without retrying. Any exception, including one from GetTriangles for a bad
    /// submesh index, becomes a warning.
    /// </summary>
    public static bool EnsurePrepared(Mesh mesh, int iris, int sclera)
    {
        if (mesh == null || iris < 0 || sclera < 0) return false;
        if (prepared.TryGetValue(mesh, out Prepared state)) return state.valid;
        var record = new Prepared();
        prepared.Add(mesh, record);
        try
        {
            // Requires an even vertex count (front half plus backface copy) and an empty UV1.
            if ((mesh.vertexCount & 1) == 1 || mesh.uv2.Length != 0)
                throw new System.IO.InvalidDataException("Unsupported PMX mesh layout or occupied UV1");
            int half = mesh.vertexCount / 2;
            Vector3[] v = mesh.vertices;
            for (int i = 0; i < half; i++)
                if ((v[i] - v[i + half]).sqrMagnitude > 1e-12f)
                    throw new System.IO.InvalidDataException("PMX backface duplication differs");
            Apply(mesh, iris, sclera, half);
            record.valid = true;
        }
        catch (Exception)
        {
            Debug.LogWarning("Rossi eye-face linkage unavailable for this mesh [R020].");
        }
        return record.valid;
    }

    /// <summary>
    /// For each distinct front-half iris vertex, every same-side front-half sclera triangle is
    /// scored and the best one's UV0 is interpolated. UV1 starts as a copy of UV0, so untouched
    /// vertices keep their UV0. mesh.uv2 is assigned only after every vertex passes, so a throw
    /// leaves the mesh unchanged.
    /// </summary>
    public static Stats Apply(Mesh mesh, int iris, int sclera, int originalCount)
    {
        Vector3[] v = mesh.vertices;
        Vector2[] uv = mesh.uv;
        var uv2 = (Vector2[])uv.Clone();
        int[] scleraTris = mesh.GetTriangles(sclera);
        int[] irisTris = mesh.GetTriangles(iris);
        var seen = new bool[originalCount];
        var stats = new Stats
        {
            scope = "Diagnostic XY surface projection onto actual PMX sclera triangles. UV0 unchanged. This is a facial-context approximation, not original-game UV recovery."
        };
        foreach (int a in irisTris)
        {
            // Folds a backface index onto its front copy; seen stops shared or duplicated vertices
            // from being projected twice.
            int b = a % originalCount;
            if (seen[b]) continue;
            seen[b] = true;
            Vector3 p = v[b];
            float best = float.MaxValue;
            Vector2 chosenUv = Vector2.zero;
            bool chosenInside = false;
            float chosenDistance = 0;
            for (int t = 0; t < scleraTris.Length; t += 3)
            {
                int a0 = scleraTris[t], a1 = scleraTris[t + 1], a2 = scleraTris[t + 2];
                // Triangles touching the backface half are ignored.
                if (a0 >= originalCount || a1 >= originalCount || a2 >= originalCount) continue;
                // Compares the sign of the triangle's summed x with the vertex's x, so each side
                // only matches its own sclera; Unity's Mathf.Sign returns 1 for zero.
                if (Mathf.Sign(v[a0].x + v[a1].x + v[a2].x) != Mathf.Sign(p.x)) continue;
                // Vector3 arguments convert to Vector2 here, dropping z, so the weights come from
                // xy alone.
                Vector3 w = Barycentric(p, v[a0], v[a1], v[a2], out bool inside);
                Vector3 q = v[a0] * w.x + v[a1] * w.y + v[a2] * w.z;
                Vector2 delta = new Vector2(q.x - p.x, q.y - p.y);
                float distanceSquared = delta.sqrMagnitude;
                // The outside penalty of 1 equals a 1 cm xy miss (0.0001×10000). For example, an
                // outside triangle 0.005 away scores 1.25, while an inside hit has near-zero xy
                // gap and only the small z term.
                float score = (inside ? 0 : 1) + distanceSquared * 10000f +
                    Mathf.Abs(q.z - p.z) * .001f;
                if (score >= best) continue;
                best = score;
                chosenUv = uv[a0] * w.x + uv[a1] * w.y + uv[a2] * w.z;
                chosenInside = inside;
                chosenDistance = Mathf.Sqrt(distanceSquared);
            }
            // MaxValue means no usable triangle on that side; UVs outside 0–1 are also rejected.
            if (best == float.MaxValue || chosenUv.x < 0 || chosenUv.x > 1 || chosenUv.y < 0 || chosenUv.y > 1)
                throw new System.IO.InvalidDataException("No bounded face UV projection for iris vertex");
            if (chosenDistance > .012f)
                throw new System.IO.InvalidDataException("Iris/sclera projection exceeds diagnostic 12mm limit");
            // Both copies of the vertex receive the same UV.
            uv2[b + originalCount] = uv2[b] = chosenUv;
            stats.vertices++;
            if (chosenInside) stats.inside++; else stats.nearestFallback++;
            stats.maxDistance = Mathf.Max(stats.maxDistance, chosenDistance);
            stats.meanDistance += chosenDistance;
        }
        // An empty iris submesh leaves vertices at 0, and Max(1, …) avoids dividing by zero.
        stats.meanDistance /= Mathf.Max(1, stats.vertices);
        mesh.uv2 = uv2;
        ProjectionRuns++;
        // Creates or updates the cache entry, so TryGetStatistics also works after a direct Apply
        // call.
        if (!prepared.TryGetValue(mesh, out Prepared state)) prepared.Add(mesh, state = new Prepared());
        state.valid = true;
        state.stats = stats;
        return stats;
    }
}

/// <summary>
/// Writes each eye-shadow overlay vertex's xy distance to the overlay's lower
/// open boundary, normalised to the deepest vertex, into UV2.x. Backface
/// duplicates receive the same value.
/// </summary>
public static class EyeShadowFeather
{
    /// <summary>
    /// Counts only preparations that reached the end.
    /// </summary>
    public static int PreparationRuns { get; private set; }

    [Serializable]
    public sealed class Stats
    {
        /// <summary>
        /// vertices counts distinct front-half vertices, boundaryEdges counts edges used by exactly
        /// one triangle, and lowerEdges counts those that face downward. maximumDistance is the
        /// largest raw distance before normalisation.
        /// </summary>
        public int vertices, boundaryEdges, lowerEdges;
        public float maximumDistance;
    }

    private sealed class State
    {
        public bool valid;
        public Stats stats;
    }

    private struct Edge
    {
        /// <summary>
        /// a and b keep the winding of the first triangle that added the edge, opposite is that
        /// triangle's third corner, and count is how many triangles use the edge.
        /// </summary>
        public int a, b, opposite, count;
    }

    private static readonly System.Runtime.CompilerServices.ConditionalWeakTable<Mesh, State>
        cache = new System.Runtime.CompilerServices.ConditionalWeakTable<Mesh, State>();

    public static bool TryGetStatistics(Mesh mesh, out Stats stats)
    {
        stats = null;
        if (mesh == null || !cache.TryGetValue(mesh, out State value) || !value.valid) return false;
        stats = value.stats;
        return true;
    }

    /// <summary>
    /// Uses the same once-per-mesh caching as EyeFaceUvTransfer: a failure stays cached and returns
    /// false.
    /// </summary>
    public static bool EnsurePrepared(Mesh mesh, int materialIndex)
    {
        if (mesh == null || materialIndex < 0 || materialIndex >= mesh.subMeshCount) return false;
        if (cache.TryGetValue(mesh, out State state)) return state.valid;
        var record = new State();
        cache.Add(mesh, record);
        try
        {
            if ((mesh.vertexCount & 1) == 1 || mesh.uv3.Length != 0)
                throw new InvalidOperationException("Unsupported mesh layout or occupied UV2");
            int half = mesh.vertexCount / 2;
            Vector3[] v = mesh.vertices;
            for (int i = 0; i < half; i++)
                if ((v[i] - v[i + half]).sqrMagnitude > 1e-12f)
                    throw new InvalidOperationException("Backface duplication differs");

            var edges = new Dictionary<ulong, Edge>();
            void AddEdge(int first, int second, int opposite)
            {
                // The smaller index goes in the high 32 bits, so both windings share one key, for
                // example edge (7,3) gives 3<<32|7.
                ulong key = (ulong)(uint)Math.Min(first, second) << 32 | (uint)Math.Max(first, second);
                if (edges.TryGetValue(key, out Edge found))
                {
                    // Edge is a struct, so the incremented copy must be stored back.
                    found.count++;
                    edges[key] = found;
                    return;
                }
                edges.Add(key, new Edge { a = first, b = second, opposite = opposite, count = 1 });
            }

            var used = new HashSet<int>();
            int[] tris = mesh.GetTriangles(materialIndex);
            for (int t = 0; t < tris.Length; t += 3)
            {
                int a0 = tris[t], a1 = tris[t + 1], a2 = tris[t + 2];
                if (a0 >= half || a1 >= half || a2 >= half) continue;
                used.Add(a0);
                used.Add(a1);
                used.Add(a2);
                AddEdge(a0, a1, a2);
                AddEdge(a1, a2, a0);
                AddEdge(a2, a0, a1);
            }
            // The overlay must use between 6 and 256 front vertices.
            if (used.Count < 6 || used.Count > 256)
                throw new InvalidOperationException("Unsupported overlay topology");

            var lower = new List<Edge>();
            var stats = new Stats { vertices = used.Count };
            foreach (Edge edge in edges.Values)
            {
                // Three or more triangles on one edge aborts; edges used twice are interior and
                // skipped.
                if (edge.count > 2) throw new InvalidOperationException("Non-manifold overlay");
                if (edge.count != 1) continue;
                stats.boundaryEdges++;
                Vector2 start = v[edge.a], end = v[edge.b], across = v[edge.opposite];
                Vector2 segment = end - start;
                // The cross-product sign says which side of the edge the opposite corner lies on,
                // and the outward normal points away from it. Example: edge (0,0)→(1,0) with
                // opposite corner (0.5,1) gives cross=1 and outwardY=-1, so the edge counts as
                // lower.
                float cross = segment.x * (across.y - start.y) - segment.y * (across.x - start.x);
                if (Mathf.Abs(cross) < 1e-12f) continue;
                float outwardY = cross > 0 ? -segment.x : segment.x;
                // Keeps edges whose outward normal points more than about 11.5° below horizontal.
                if (outwardY < -.2f * segment.magnitude) lower.Add(edge);
            }
            stats.lowerEdges = lower.Count;
            if (lower.Count < 4)
                throw new InvalidOperationException("No continuous lower overlay boundary");

            // Vertices outside the overlay keep (0,0).
            var depth = new Vector2[mesh.vertexCount];
            foreach (int i in used)
            {
                Vector2 p = v[i];
                float nearest = float.MaxValue;
                foreach (Edge edge in lower)
                {
                    Vector2 start = v[edge.a];
                    Vector2 segment = (Vector2)v[edge.b] - start;
                    float q = Mathf.Clamp01(Vector2.Dot(p - start, segment) /
                        Mathf.Max(1e-12f, segment.sqrMagnitude));
                    nearest = Mathf.Min(nearest, Vector2.Distance(p, start + segment * q));
                }
                if (float.IsNaN(nearest) || float.IsInfinity(nearest))
                    throw new InvalidOperationException("Non-finite boundary distance");
                // Raw distance goes to both copies, with y left at 0.
                depth[i] = depth[i + half] = new Vector2(nearest, 0);
                stats.maximumDistance = Mathf.Max(stats.maximumDistance, nearest);
            }
            if (stats.maximumDistance < 1e-6f)
                throw new InvalidOperationException("Overlay has no interior depth");
            // Normalises so the deepest vertex becomes 1 and lower-boundary vertices 0, for
            // example 0.005 of a 0.02 maximum becomes 0.25.
            foreach (int i in used)
                depth[i] = depth[i + half] = new Vector2(depth[i].x / stats.maximumDistance, 0);
            // Assigned only after every check passes, so a failure leaves UV2 untouched.
            mesh.uv3 = depth;
            record.stats = stats;
            record.valid = true;
            PreparationRuns++;
        }
        catch (Exception)
        {
            Debug.LogWarning("Rossi eye-shadow adaptation unavailable for this mesh [R021].");
        }
        return record.valid;
    }
}

/// <summary>
/// Publishes the head bone's final post-animation frame (right, up, forward)
/// to material slots of the target renderer.
/// </summary>
[DefaultExecutionOrder(10000)]
public sealed class FaceFrameBinding : MonoBehaviour
{
    public Renderer Target;
    public Transform Head;
    public int MaterialIndex;
    /// <summary>
    /// Optional additional material slots that receive the same head frame
    /// as the primary material slot.
    /// </summary>
    public int[] AdditionalMaterialIndices;
    /// <summary>
    /// Head-local axes taken as forward and up; the default forward is local −Z.
    /// </summary>
    public Vector3 LocalForward = Vector3.back, LocalUp = Vector3.up;
    private static readonly int EnabledId = Shader.PropertyToID("_HeadFrameEnabled");
    private static readonly int RightId = Shader.PropertyToID("_HeadRight");
    private static readonly int UpId = Shader.PropertyToID("_HeadUp");
    private static readonly int ForwardId = Shader.PropertyToID("_HeadForward");
    /// <summary>
    /// Created lazily by Refresh and reused for every slot, so Clear does nothing until a Refresh
    /// has got this far.
    /// </summary>
    private MaterialPropertyBlock block;

    /// <summary>
    /// Immediate, explicit frame publication. The same work is also done in
    /// LateUpdate.
    /// </summary>
    public bool Refresh()
    {
        // Rotates the local axes by the head and orthonormalises them. Forward is normalised, up
        // loses its forward component, and right is their cross product. Any near-zero or parallel
        // result returns false without writing.
        if (Target == null || Head == null || MaterialIndex < 0) return false;
        Vector3 forward = Head.rotation * LocalForward;
        Vector3 up = Head.rotation * LocalUp;
        if (forward.sqrMagnitude < 1e-8f || up.sqrMagnitude < 1e-8f) return false;
        forward.Normalize();
        up -= forward * Vector3.Dot(up, forward);
        if (up.sqrMagnitude < 1e-8f) return false;
        up.Normalize();
        // With an identity head and default axes, forward=(0,0,-1) and up=(0,1,0) give
        // right=(1,0,0).
        Vector3 right = Vector3.Cross(forward, up).normalized;
        if (block == null) block = new MaterialPropertyBlock();
        Write(MaterialIndex, right, up, forward);
        if (AdditionalMaterialIndices != null)
        {
            for (int i = 0; i < AdditionalMaterialIndices.Length; i++)
            {
                int index = AdditionalMaterialIndices[i];
                // Negative indices and repeats of the primary slot are skipped.
                if (index >= 0 && index != MaterialIndex) Write(index, right, up, forward);
            }
        }
        return true;
    }

    private void Write(int index, Vector3 right, Vector3 up, Vector3 forward)
    {
        // Reading the slot's block first keeps any other properties already set on it.
        Target.GetPropertyBlock(block, index);
        block.SetVector(RightId, right);
        block.SetVector(UpId, up);
        block.SetVector(ForwardId, forward);
        block.SetFloat(EnabledId, 1);
        Target.SetPropertyBlock(block, index);
    }

    /// <summary>
    /// The execution order of 10000 places this after animation and after most other LateUpdate
    /// calls, so the head pose is final.
    /// </summary>
    private void LateUpdate() { Refresh(); }
    /// <summary>
    /// Only turns the enable flag off; the last vectors stay in the blocks.
    /// </summary>
    public void Clear()
    {
        if (Target == null || block == null || MaterialIndex < 0) return;
        Target.GetPropertyBlock(block, MaterialIndex);
        block.SetFloat(EnabledId, 0);
        Target.SetPropertyBlock(block, MaterialIndex);
        if (AdditionalMaterialIndices == null) return;
        for (int i = 0; i < AdditionalMaterialIndices.Length; i++)
        {
            int index = AdditionalMaterialIndices[i];
            if (index < 0 || index == MaterialIndex) continue;
            Target.GetPropertyBlock(block, index);
            block.SetFloat(EnabledId, 0);
            Target.SetPropertyBlock(block, index);
        }
    }
    private void OnDisable() { Clear(); }
}
