/*
 * Builds a snow-cap mesh over a sampled heightfield, where NaN marks a missing sample, in steps
 * that yield so the work can spread over frames. Steps first drops samples on cliffs or steep
 * ground. It then computes each sample's distance to the unsupported area, blurs the supported
 * heights into raised snow heights and a coverage value, and grows a quadtree of coarser leaves
 * whose triangles stay within an error budget. Uncoarsened cells are clipped against the coverage
 * isoline. Open edges are then smoothed and given a crown and wall rim before the Unity mesh gets
 * its normals, tangents and bounds. All per-build state lives in one Cap value, and the large
 * arrays come from a reusable Workspace.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;

namespace WeatherOverhaul;

/// <summary>Builds a snow cap mesh over the supported part of a sampled heightfield.</summary>
internal static class SnowCapGeometry {
    /// <summary>
    /// TrianglesPerStep sets how often the boundary, rim and tangent loops yield. WorkPerStep is
    /// the amount of counted work (grid points tested by Error plus per-block estimates) after
    /// which the quadtree and leaf passes yield.
    /// </summary>
    const int RowsPerStep = 16, TrianglesPerStep = 512, WorkPerStep = 10_000;
    /// <summary>
    /// Side, in cells, of each root quadtree block; cells past the last whole patch never enter a
    /// block and keep the fine path.
    /// </summary>
    internal const int Patch = 16;
    /// <summary>
    /// Largest vertical gap allowed between a coarse triangle's interpolated height and the raised
    /// height of any grid point it covers.
    /// </summary>
    internal const float ErrorBudget = 0.02f;
    const float DefaultErrorBudget = 0.02f;
    /// <summary>
    /// Coverage value at or above which a sample counts as inside the cap; ClipEdge places the
    /// cap's edge where the coverage crosses it.
    /// </summary>
    const float Threshold = 0.82f;
    /// <summary>
    /// Smallest spacing tried; spacings halve from the block size down to this, and Triangulate's
    /// centre vertex needs at least 2.
    /// </summary>
    internal const int MinBlock = 2;
    const int DefaultMinBlock = 2;

    /// <summary>Synchronous path: runs the stepped build below to completion.</summary>
    public static Mesh Build(float[] support, int nx, int nz, Vector3 origin,
        float dx, float dz, float depth, Transform space) {
        Mesh result = null;
        // When the cap ends up with no triangles, done receives null and Build returns null.
        var steps = BuildSteps(support, nx, nz, origin, dx, dz, depth, space, m => result = m);
        // Draining the enumerator runs every step in this one call; done has already run when
        // MoveNext returns false.
        while (steps.MoveNext()) { }
        return result;
    }

    /// <summary>Incremental snow-cap build: each step does a bounded amount of
    /// work so the caller can spread the build over frames.</summary>
    /// <param name="workspace">Pooled arrays reused between builds. None of them
    /// survive the build, so one instance can serve a later cap. It is never
    /// shared concurrently: the busy guard below throws if that is attempted.</param>
    /// <param name="up">The up component of the rock's visible surface per column (read back
    /// from the support render), or null to judge the slope from the heights alone.</param>
    public static IEnumerator BuildSteps(float[] support, int nx, int nz, Vector3 origin,
        float dx, float dz, float depth, Transform space, Action<Mesh> done,
        Workspace workspace = null, float[] up = null) {
        // Without a supplied workspace a private one is allocated, so the busy guard can only trip
        // on a shared instance.
        var ws = workspace ?? new Workspace();
        // Since this is an iterator, the check and the throw happen on the first MoveNext, not
        // when BuildSteps is called.
        if (ws.Busy)
            throw new InvalidOperationException("Build snow caps one at a time within their workspace");
        ws.Busy = true;
        var steps = Steps(support, nx, nz, origin, dx, dz, depth, space, done, ws, up);
        // Disposing the inner enumerator runs its finally blocks, which destroy a half-built mesh
        // if the caller stops early; Busy is cleared even after an exception or an abandoned
        // build.
        try { while (steps.MoveNext()) yield return null; }
        finally { ((IDisposable)steps).Dispose(); ws.Busy = false; }
    }

    /// <summary>Per-builder pooling of the huge per-cap arrays (two
    /// full-resolution heightfields and their derived scratch). Arrays only
    /// grow, so after the largest cap nothing else is allocated.</summary>
    internal sealed class Workspace {
        /// <summary>
        /// Support holds the sampled heights with every rejected sample set to NaN.
        /// </summary>
        internal float[] Heights, Support;
        internal Vector3[] ShapeNormals;      // the visible surface's normals, per column
        internal float[] ShapeUp;             // their up components, handed back to BuildSteps
        internal float[] Contour, Distance, RowSum, RowWeight, Raised;
        internal Vector3[] Vertices;
        internal Vector2[] UV;
        internal int[] Remap;                 // 1 + output vertex index
        internal int[] Owners;                // 0 independent cell, else 1 + leaf
        internal sbyte[] Verdicts;
        internal Vector3[] TangentU, TangentV;
        internal readonly List<int> Triangles = new();
        internal readonly List<int> Coarse = new();
        /// <summary>
        /// Four ints per leaf record; a spacing of 0 hands the leaf's cells back to the fine path.
        /// </summary>
        internal readonly List<int> Leaves = new(); // x, z, size, spacing
        internal readonly List<Vector3> OutputVertices = new();
        internal readonly List<Vector2> OutputUV = new();
        internal readonly List<float> OutputSupport = new();
        /// <summary>
        /// Keyed by an unordered pair of vertex indices packed into one long, smaller index in the
        /// high half.
        /// </summary>
        internal readonly Dictionary<long, int> Intersections = new(EdgeKeys.Instance);
        internal readonly Dictionary<long, Vector2Int> Boundary = new(EdgeKeys.Instance);
        internal readonly Dictionary<int, int> Next = new();
        internal readonly HashSet<int> Visited = new();
        internal readonly Dictionary<int, Vector3> Outward = new();
        internal readonly Dictionary<int, Vector2Int> Rims = new();
        internal readonly List<Vector3> Normals = new();
        internal readonly List<Vector4> Tangents = new();
        internal bool Busy;
        /// <summary>
        /// Growth is by half the current length, so 100 elements asked for 120 become 150. The new
        /// array keeps none of the old contents, and callers index only the first count elements.
        /// </summary>
        internal static T[] Take<T>(ref T[] array, int count) {
            if (array == null || array.Length < count)
                array = new T[array == null ? count : Math.Max(count, array.Length + array.Length / 2)];
            return array;  // caller must clear when it reads cells it did not write
        }
    }
    sealed class EdgeKeys : IEqualityComparer<long> {
        internal static readonly EdgeKeys Instance = new();
        public bool Equals(long a, long b) => a == b;
        /// <summary>
        /// Multiplying by a large odd constant and keeping the high 32 bits mixes both packed
        /// indices, where a plain XOR of the halves would give edges such as (i, i+1) only a
        /// handful of distinct hash values.
        /// </summary>
        public int GetHashCode(long key) => (int)(key * -7046029254386353131L >>> 32); // golden ratio, spread bits
    }
    static IEnumerator Steps(float[] sampled, int nx, int nz, Vector3 origin,
        float dx, float dz, float depth, Transform space, Action<Mesh> done, Workspace ws, float[] up) {
        // Cap is a struct held in this one iterator local; its methods mutate that copy through
        // this, so copying it elsewhere would lose updates such as the work counter.
        var a = new Cap { sampled = sampled, nx = nx, space = space };
        a.n = a.nx * nz;
        a.support = SnowCapGeometry.Workspace.Take(ref ws.Support, a.n);
        Array.Copy(a.sampled, a.support, a.n);
        // Largest height step allowed to a neighbour; with dx = dz = 0.5 it is max(0.75, 1.5) =
        // 1.5.
        float grade = Mathf.Max(0.75f, Mathf.Max(dx, dz) * 3f);
        for (int z = 0; z < nz; z++) {
            for (int x = 0; x < nx; x++) {
                int i = z * nx + x;
                if (float.IsNaN(a.sampled[i])) continue;
                // Each of the up to eight neighbours in the 3x3 window is compared, so both the
                // top and the foot of a cliff lose their support.
                for (int zz = Math.Max(0, z - 1); zz <= Math.Min(nz - 1, z + 1); zz++)
                    for (int xx = Math.Max(0, x - 1); xx <= Math.Min(nx - 1, x + 1); xx++)
                        if (!float.IsNaN(a.sampled[zz * nx + xx]) &&
                            Mathf.Abs(a.sampled[i] - a.sampled[zz * nx + xx]) > grade)
                            a.support[i] = float.NaN;
                // Gradients come from the sampled heights, not the pruned support, so a sample
                // next to a rejected one still sees its real neighbours.
                float slope = a.Gradient(i, 1, x > 0, x + 1 < nx, dx), curve = a.Gradient(i, nx, z > 0, z + 1 < nz, dz);
                // This is the up component of the unit surface normal, built from the two central
                // differences, or the rock's own visible normal where one was read back (a zero
                // normal, nothing seen, falls back to the differences). Below 0.45 the ground is
                // too steep to hold snow.
                float facing = 1f / Mathf.Sqrt(1f + slope * slope + curve * curve);
                if (up != null && up[i] != 0f && !float.IsNaN(up[i])) facing = up[i];
                if (facing < 0.45f) a.support[i] = float.NaN;
            }
            if ((z + 1) % 16 == 0) yield return null;
        }
        // distance of every cell to the nearest unsupported cell or grid edge
        a.contour = SnowCapGeometry.Workspace.Take(ref ws.Contour, a.n);
        a.distanceToSupport = SnowCapGeometry.Workspace.Take(ref ws.Distance, a.n);
        // Cleared because only supported samples get a coverage value later; every other sample
        // reads 0, below the threshold.
        Array.Clear(a.contour, 0, a.n);
        float minimumRadius = Mathf.Min(dx, dz);
        for (int z = 0; z < nz; z++) {
            // Unsupported and border samples seed the distance at 0, and every other sample starts
            // far away at 1000.
            for (int x = 0; x < nx; x++) a.distanceToSupport[z * nx + x] =
                float.IsNaN(a.support[z * nx + x]) || x == 0 || z == 0 || x == nx - 1 || z == nz - 1 ? 0 : 1000;
            if ((z + 1) % 16 == 0) yield return null;
        }
        // Forward pass from the west and south neighbours; with the backward pass below it gives
        // the shortest path of axis steps costing dx or dz. For example, a sample three columns
        // east of a seed with dx = 0.5 gets 1.5.
        for (int z = 1; z < nz; z++) {
            for (int x = 1; x < nx; x++) {
                int i = z * nx + x;
                a.distanceToSupport[i] = Mathf.Min(a.distanceToSupport[i],
                    Mathf.Min(a.distanceToSupport[i - 1] + dx, a.distanceToSupport[i - nx] + dz));
            }
            if ((z + 1) % 16 == 0) yield return null;
        }
        // Backward pass from the east and north neighbours, starting one in from the last row and
        // column because those are seeds already.
        for (int z = nz - 2; z >= 0; z--) {
            for (int x = nx - 2; x >= 0; x--) {
                int i = z * nx + x;
                a.distanceToSupport[i] = Mathf.Min(a.distanceToSupport[i],
                    Mathf.Min(a.distanceToSupport[i + 1] + dx, a.distanceToSupport[i + nx] + dz));
            }
            if ((z + 1) % 16 == 0) yield return null;
        }
        yield return null;
        // separable Gaussian average of the supported heights; the share of
        // supported weight becomes the contour value
        float scaleRadius = Mathf.Max(minimumRadius * 2, depth * 1.3f);
        int kx = Mathf.CeilToInt(scaleRadius / dx), kz = Mathf.CeilToInt(scaleRadius / dz);
        float[] gx = new float[2 * kx + 1], gz = new float[2 * kz + 1];
        for (int u = -kx; u <= kx; u++) gx[u + kx] = Mathf.Exp(-2f * u * dx * u * dx / (scaleRadius * scaleRadius));
        for (int v = -kz; v <= kz; v++) gz[v + kz] = Mathf.Exp(-2f * v * dz * v * dz / (scaleRadius * scaleRadius));
        // The totals cover the full kernel, so coverage reaches 1 only where every tap lies inside
        // the grid on a supported sample, and it drops near holes and grid edges.
        float sumX = 0, sumZ = 0;
        foreach (float w in gx) sumX += w;
        foreach (float w in gz) sumZ += w;
        float[] sum = SnowCapGeometry.Workspace.Take(ref ws.RowSum, a.n);
        float[] weight = SnowCapGeometry.Workspace.Take(ref ws.RowWeight, a.n);
        Array.Clear(sum, 0, a.n);
        Array.Clear(weight, 0, a.n);
        // Horizontal pass: per sample, the weighted sum of supported heights in its row window and
        // the sum of their weights; NaN samples add nothing to either.
        for (int z = 0; z < nz; z++) {
            for (int x = 0; x < nx; x++)
                for (int xx = Math.Max(0, x - kx); xx <= Math.Min(nx - 1, x + kx); xx++) {
                    float s = a.support[z * nx + xx];
                    if (float.IsNaN(s)) continue;
                    float w = gx[xx - x + kx];
                    sum[z * nx + x] += s * w;
                    weight[z * nx + x] += w;
                }
            if ((z + 1) % 16 == 0) yield return null;
        }
        a.vertices = SnowCapGeometry.Workspace.Take(ref ws.Vertices, a.n);
        a.uv = SnowCapGeometry.Workspace.Take(ref ws.UV, a.n);
        a.raisedY = SnowCapGeometry.Workspace.Take(ref ws.Raised, a.n);
        for (int z = 0; z < nz; z++) {
            for (int x = 0; x < nx; x++) {
                int i = z * nx + x;
                if (float.IsNaN(a.support[i])) { a.vertices[i] = Vector3.zero; a.raisedY[i] = float.NaN; continue; }
                float raw = 0, guided = 0;
                // Vertical pass over the row results; raw / guided is the Gaussian average of
                // supported heights only. guided is at least 1 because the sample's own centre
                // taps weigh 1, so the division is never by zero.
                for (int zz = Math.Max(0, z - kz); zz <= Math.Min(nz - 1, z + kz); zz++) {
                    float w = gz[zz - z + kz];
                    raw += sum[zz * nx + x] * w;
                    guided += weight[zz * nx + x] * w;
                }
                a.contour[i] = guided / (sumX * sumZ);
                // The share of snow depth grows from 0.15 at the edge to 1 deeper inside. For
                // example, minimumRadius 0.5 and depth 1 ramp it over distances 0.5 to 1.5, and a
                // distance of 1 gives smoothstep 0.5, so 0.575.
                float earned = Mathf.Lerp(0.15f, 1f, Mathf.SmoothStep(0f, 1f, (a.distanceToSupport[i] - minimumRadius) /
                    Mathf.Max(depth, minimumRadius * 2f)));
                // The height is at least the support plus 0.15 depth, otherwise the blurred height
                // plus the earned depth.
                float scale = Mathf.Max(a.support[i] + depth * 0.15f, raw / guided + depth * earned);
                // never more than twice the snow depth above the support
                scale = Mathf.Min(scale, a.support[i] + depth * 2f);
                var p = new Vector3(origin.x + x * dx, scale, origin.z + z * dz);
                a.raisedY[i] = scale;
                // Vertices are stored in space's local coordinates while UVs use world XZ at half
                // scale, so the texture follows world position.
                a.vertices[i] = space ? space.InverseTransformPoint(p) : p;
                a.uv[i] = new Vector2(p.x, p.z) * 0.5f;
            }
            if ((z + 1) % 16 == 0) yield return null;
        }
        a.cellsX = a.nx - 1;
        a.cellsZ = nz - 1;
        // Owner values are 1 plus the list index where the leaf record starts, which SpacingAt
        // relies on to find the spacing at offset 3.
        a.owners = SnowCapGeometry.Workspace.Take(ref ws.Owners, a.cellsX * a.cellsZ);
        Array.Clear(a.owners, 0, a.cellsX * a.cellsZ);
        a.leaves = ws.Leaves;
        a.leaves.Clear();
        a.coarse = ws.Coarse;
        a.work = 0;
        // Iterative (explicit-stack) traversal of the ownership quadtree.
        var stack = new Stack<Vector3Int>();
        // Only whole Patch-sized blocks become roots.
        for (int z0 = 0; z0 + SnowCapGeometry.Patch <= a.cellsZ; z0 += SnowCapGeometry.Patch)
            for (int x0 = 0; x0 + SnowCapGeometry.Patch <= a.cellsX; x0 += SnowCapGeometry.Patch)
                stack.Push(new Vector3Int(x0, z0, SnowCapGeometry.Patch));
        while (stack.Count > 0) {
            var block = stack.Pop();
            int x0 = block.x, z0 = block.y, size = block.z;
            // Only an interior block whose whole surrounding window is covered
            // may be drawn with a coarser spacing.
            var cluster = x0 > 0 && z0 > 0 && x0 + size < a.cellsX && z0 + size < a.cellsZ;
            for (int z = z0 - 1; cluster && z <= z0 + size + 1; z++)
                for (int x = x0 - 1; cluster && x <= x0 + size + 1; x++)
                    cluster = a.Covered(z * nx + x);
            // Rough cost of the window test, added so large blocks count toward the yield.
            a.work += (size + 3) * (size + 3) / 4;
            int spacing = 0;
            // A block that fails the window test starts at 0 and tries no spacing. Otherwise a
            // 16-cell block tries 16, 8, 4 and then 2, and the first, coarsest spacing within
            // budget wins.
            for (int s = cluster ? size : 0; s >= MinBlock && spacing == 0; s /= 2) {
                a.coarse.Clear();
                // Neighbour spacing is ignored here; the settle loop below checks it once every
                // leaf exists.
                a.Triangulate(x0, z0, size, s, false);
                if (a.Error() <= SnowCapGeometry.ErrorBudget) spacing = s;
            }
            if (spacing != 0) a.Claim(-1, x0, z0, size, spacing);
            else if (size > MinBlock) {
                bool any = false;
                for (int z = z0; !any && z <= z0 + size; z++)
                    for (int x = x0; !any && x <= x0 + size; x++)
                        any = a.Covered(z * nx + x);
                int half = size / 2;
                if (any) {
                    stack.Push(new Vector3Int(x0, z0, half));
                    stack.Push(new Vector3Int(x0 + half, z0, half));
                    stack.Push(new Vector3Int(x0, z0 + half, half));
                    stack.Push(new Vector3Int(x0 + half, z0 + half, half));
                }
            }
            if (a.work <= WorkPerStep) continue;
            a.work = 0;
            yield return null;
        }
        // Re-test every leaf against its neighbours' spacing; a leaf that fails
        // backs off to a finer spacing until all of them hold.
        bool invalid = true;
        while (invalid) {
            invalid = false;
            for (int r = 0; r < a.leaves.Count; r += 4) {
                int s = a.leaves[r + 3];
                if (s == 0) continue;
                a.coarse.Clear();
                a.Triangulate(a.leaves[r], a.leaves[r + 1], a.leaves[r + 2], s, true);
                if (a.Error() > SnowCapGeometry.ErrorBudget) {
                    // Passing the record index updates the existing leaf in place and restamps its
                    // cells, as owner 0 when the new spacing is 0.
                    a.Claim(r, a.leaves[r], a.leaves[r + 1], a.leaves[r + 2], s > 2 ? s / 2 : 0);
                    invalid = true;
                }
                if (a.work <= WorkPerStep) continue;
                a.work = 0;
                yield return null;
            }
        }
        stack = null;
        a.triangles = ws.Triangles;
        a.triangles.Clear();
        a.outputVertices = ws.OutputVertices;
        a.outputVertices.Clear();
        a.outputUV = ws.OutputUV;
        a.outputUV.Clear();
        a.outputSupport = ws.OutputSupport;
        a.outputSupport.Clear();
        a.intersections = ws.Intersections;
        a.intersections.Clear();
        a.remap = SnowCapGeometry.Workspace.Take(ref ws.Remap, a.n);
        // Mapped reads 0 as "sample not yet emitted", so stale entries must go.
        Array.Clear(a.remap, 0, a.n);
        a.polygon = new List<int>(4);
        for (int z = 0; z < nz - 1; z++) {
            for (int x = 0; x < nx - 1; x++) {
                // Each free cell is split along the diagonal from its +x corner to its +z corner,
                // and both halves are clipped against the isoline.
                if (a.owners[z * a.cellsX + x] != 0) continue;
                int o = z * nx + x, po = o + 1, ok = o + nx, ppk = ok + 1;
                a.FirstCell(o, ok, po);
                a.FirstCell(po, ok, ppk);
            }
            if ((z + 1) % SnowCapGeometry.Patch == 0) yield return null;
        }
        for (int r = 0; r < a.leaves.Count; r += 4) {
            if (a.leaves[r + 3] == 0) continue;
            a.coarse.Clear();
            a.Triangulate(a.leaves[r], a.leaves[r + 1], a.leaves[r + 2], a.leaves[r + 3], true);
            // Leaf triangles go through Mapped too, so a sample shared with fine cells becomes the
            // same output vertex and no crack opens.
            foreach (int i in a.coarse) a.triangles.Add(a.Mapped(i));
            a.work += a.leaves[r + 2] * a.leaves[r + 2] + 8 * a.coarse.Count;
            if (a.work <= WorkPerStep) continue;
            a.work = 0;
            yield return null;
        }
        // No triangles: done gets null and no mesh is ever created.
        if (a.triangles.Count == 0) { done(null); yield break; }
        yield return null;

        // The isosurface is open at its edges: collect the edges used by a
        // single triangle and build a downhill rim along them.
        a.boundary = ws.Boundary;
        a.boundary.Clear();
        // AddBoundary cancels any edge met twice, so only edges of a single triangle stay, each in
        // its triangle's winding direction.
        for (int r = 0; r < a.triangles.Count; r += 3) {
            a.AddBoundary(a.triangles[r], a.triangles[r + 1]);
            a.AddBoundary(a.triangles[r + 1], a.triangles[r + 2]);
            a.AddBoundary(a.triangles[r + 2], a.triangles[r]);
            if (r % (TrianglesPerStep * 3) == TrianglesPerStep * 3 - 3) yield return null;
        }
        var next = ws.Next;
        next.Clear();
        var visited = ws.Visited;
        visited.Clear();
        // Each boundary edge links its start vertex to its end vertex, so closed rims can be
        // walked vertex to vertex.
        foreach (var e in a.boundary.Values) next[e.x] = e.y;
        yield return null;
        foreach (int start in next.Keys) {
            if (visited.Contains(start)) continue;
            var loop = new List<int>();
            int cur = start;
            while (next.ContainsKey(cur) && visited.Add(cur)) {
                loop.Add(cur);
                cur = next[cur];
            }
            // Only closed loops of at least four vertices are smoothed; open chains and tiny loops
            // keep their heights.
            if (cur != start || loop.Count < 4) continue;
            var p = new Vector3[loop.Count];
            var edge = new float[loop.Count];
            for (int i = 0; i < loop.Count; i++) p[i] = a.Point(loop[i]);
            for (int i = 0; i < loop.Count; i++) {
                // Horizontal length of the edge from node i to node i + 1, which measures distance
                // along the loop.
                var gap = p[(i + 1) % loop.Count] - p[i]; gap.y = 0;
                edge[i] = gap.magnitude;
            }
            // Each loop node is lifted to a Gaussian-weighted average of its
            // neighbours along the loop, but never below its own support.
            float window = Mathf.Max(minimumRadius * 2.5f, depth * 0.8f);
            var raised = new float[loop.Count];
            for (int i = 0; i < loop.Count; i++) {
                if (i % TrianglesPerStep == TrianglesPerStep - 1) yield return null;
                float sum0 = p[i].y, total = 1;
                for (int dir = -1; dir <= 1; dir += 2) {
                    float along = 0;
                    int at = i;
                    // Each direction walks at most half the loop; going backward the edge crossed
                    // is the one starting at the next node.
                    for (int r = 1; r <= loop.Count / 2; r++) {
                        int step = (at + dir + loop.Count) % loop.Count;
                        along += edge[dir > 0 ? at : step];
                        at = step;
                        if (along > window * 2) break;
                        float neighbor = Mathf.Exp(-2f * along * along / (window * window));
                        sum0 += p[at].y * neighbor;
                        total += neighbor;
                    }
                }
                // The floor is this vertex's own support plus 0.15 depth, the same minimum snow as
                // the interior.
                raised[i] = Mathf.Max(sum0 / total, a.outputSupport[loop[i]] + depth * 0.15f);
            }
            for (int i = 0; i < loop.Count; i++) {
                var vertex = p[i];
                vertex.y = raised[i];
                // Written back in local space; the rim below reads these raised positions through
                // Point.
                a.outputVertices[loop[i]] = space ? space.InverseTransformPoint(vertex) : vertex;
            }
            yield return null;
        }
        a.outward = ws.Outward;
        a.outward.Clear();
        int stride = 0;
        foreach (var e in a.boundary.Values) {
            if (++stride % TrianglesPerStep == 0) yield return null;
            var tangent = a.Point(e.y) - a.Point(e.x); tangent.y = 0;
            // Each boundary edge adds the horizontal perpendicular -Cross(up, tangent) to both of
            // its endpoints, so a vertex ends with the sum over its two edges.
            var inward = -Vector3.Cross(Vector3.up, tangent.normalized);
            a.outward.TryGetValue(e.x, out var old); a.outward[e.x] = old + inward;
            a.outward.TryGetValue(e.y, out old); a.outward[e.y] = old + inward;
        }
        a.rims = ws.Rims;
        a.rims.Clear();
        yield return null;
        stride = 0;
        foreach (var pair in a.outward) {
            if (++stride % TrianglesPerStep == 0) yield return null;
            int v = pair.Key;
            var p = a.Point(v);
            var outward = pair.Value.normalized;
            // The crown takes index rim and the wall rim + 1, which rims records for the strip
            // below.
            int rim = a.outputVertices.Count;
            // a crown just below the edge and a wall sunk under the support,
            // both reusing the edge vertex's UV
            var crown = p + outward * depth * 0.14f; crown.y = p.y - depth * 0.08f;
            var wall = p - outward * Mathf.Max(minimumRadius * 1.5f, depth * 0.35f);
            // The wall's height is a fixed 0.08 below the interpolated support, not scaled by
            // depth.
            wall.y = a.outputSupport[v] - 0.08f;
            a.outputVertices.Add(space ? space.InverseTransformPoint(crown) : crown);
            a.outputUV.Add(a.outputUV[v]);
            a.outputVertices.Add(space ? space.InverseTransformPoint(wall) : wall);
            a.outputUV.Add(a.outputUV[v]);
            a.rims[v] = new Vector2Int(rim, rim + 1);
        }
        // Each boundary edge gets two triangles from the edge to the crowns and two from the
        // crowns to the walls.
        foreach (var e in a.boundary.Values) {
            if (++stride % TrianglesPerStep == 0) yield return null;
            var lip = a.rims[e.x]; var far = a.rims[e.y];
            a.triangles.Add(e.y); a.triangles.Add(e.x); a.triangles.Add(lip.x);
            a.triangles.Add(e.y); a.triangles.Add(lip.x); a.triangles.Add(far.x);
            a.triangles.Add(far.x); a.triangles.Add(lip.x); a.triangles.Add(lip.y);
            a.triangles.Add(far.x); a.triangles.Add(lip.y); a.triangles.Add(far.y);
        }
        yield return null;
        var mesh = new Mesh { name = "WeatherOverhaul snow cap mesh" };
        // Cleared only once done has taken the mesh; an exception or abandoned iteration before
        // that destroys it.
        bool disposeMesh = true;
        try {
            // more than 65535 vertices need 32-bit indices
            mesh.indexFormat = a.outputVertices.Count > ushort.MaxValue ? IndexFormat.UInt32 : IndexFormat.UInt16;
            mesh.SetVertices(a.outputVertices);
            mesh.SetUVs(0, a.outputUV);
            mesh.SetTriangles(a.triangles, 0);
            yield return null;
            // Normals come from the final triangles, rim included, and are read back below for the
            // tangent frame.
            mesh.RecalculateNormals();
            // Tangent space for the runtime normal map: accumulate tangent /
            // bitangent per vertex, Gram-Schmidt against the already computed
            // normals, and keep the bitangent sign.
            yield return null;
            var normals = ws.Normals;
            mesh.GetNormals(normals);
            int vc = a.outputVertices.Count;
            var tu = SnowCapGeometry.Workspace.Take(ref ws.TangentU, vc);
            var tv = SnowCapGeometry.Workspace.Take(ref ws.TangentV, vc);
            Array.Clear(tu, 0, vc);
            Array.Clear(tv, 0, vc);
            for (int t = 0; t < a.triangles.Count; t += 3) {
                if (t % (TrianglesPerStep * 3) == TrianglesPerStep * 3 - 3) yield return null;
                int i0 = a.triangles[t], i1 = a.triangles[t + 1], i2 = a.triangles[t + 2];
                var e1 = a.outputVertices[i1] - a.outputVertices[i0];
                var e2 = a.outputVertices[i2] - a.outputVertices[i0];
                var d1 = a.outputUV[i1] - a.outputUV[i0];
                var d2 = a.outputUV[i2] - a.outputUV[i0];
                float det = d1.x * d2.y - d2.x * d1.y;
                // Triangles with collinear UVs give no tangent. The rim's crown and wall reuse
                // their edge vertex's UV, so a triangle such as crown, wall and far crown has det
                // 0 and is skipped.
                if (Mathf.Abs(det) < 1e-12f) continue;
                det = 1f / det;
                var du = (e1 * d2.y - e2 * d1.y) * det;
                var dv = (e2 * d1.x - e1 * d2.x) * det;
                tu[i0] += du; tu[i1] += du; tu[i2] += du;
                tv[i0] += dv; tv[i1] += dv; tv[i2] += dv;
            }
            var tangents = ws.Tangents;
            tangents.Clear();
            for (int i = 0; i < vc; i++) {
                if (i % (TrianglesPerStep * 4) == TrianglesPerStep * 4 - 1) yield return null;
                var n = normals[i];
                var t = tu[i] - n * Vector3.Dot(n, tu[i]);
                // A vertex with no usable tangent gets one perpendicular to its normal from a
                // fixed axis, switching axis when the normal is nearly along x.
                if (t.sqrMagnitude < 1e-12f)
                    t = Vector3.Cross(n, Mathf.Abs(n.x) < 0.9f ? Vector3.right : Vector3.forward);
                t.Normalize();
                tangents.Add(new Vector4(t.x, t.y, t.z,
                    Vector3.Dot(Vector3.Cross(n, t), tv[i]) < 0 ? -1 : 1));
            }
            mesh.SetTangents(tangents);
            // bounds must enclose every vertex, rim vertices included
            yield return null;
            // Output vertices are already in local space; the list is not empty because at least
            // one triangle exists.
            var lo = a.outputVertices[0]; var hi = lo;
            foreach (var p in a.outputVertices) { lo = Vector3.Min(lo, p); hi = Vector3.Max(hi, p); }
            mesh.bounds = new Bounds((lo + hi) * 0.5f, hi - lo);
            // from here on the receiver owns the mesh
            done(mesh);
            disposeMesh = false;
        }
        finally {
            if (disposeMesh) {
                // Unity does not allow Destroy outside play mode, so the editor uses
                // DestroyImmediate.
                if (Application.isPlaying) UnityEngine.Object.Destroy(mesh);
                else UnityEngine.Object.DestroyImmediate(mesh);
            }
        }
    }
    /// <summary>
    /// Holds the state of every phase of one build; most references point into the Workspace.
    /// </summary>
    struct Cap {
        public float[] sampled, support, contour, raisedY, distanceToSupport;
        public int n, nx, cellsX, cellsZ;
        public List<int> leaves, coarse;
        public int[] owners, remap;
        public int work;
        public List<Vector3> outputVertices;
        public Vector3[] vertices;
        public List<Vector2> outputUV;
        public Vector2[] uv;
        public List<float> outputSupport;
        public List<int> polygon, triangles;
        public Dictionary<long, int> intersections;
        public Dictionary<long, Vector2Int> boundary;
        public Dictionary<int, Vector3> outward;
        public Dictionary<int, Vector2Int> rims;
        public Transform space;

        /// <summary>
        /// Central difference when both neighbours hold samples, one-sided when only one does, and
        /// 0 when neither does. For example, heights 1, 2 and 4 with spacing 0.5 give (4 - 1) / 1 =
        /// 3. Callers pass row-edge flags so the x offset cannot wrap into another row.
        /// </summary>
        public float Gradient(int i, int offset, bool before, bool after, float spacing) {
            before &= i - offset >= 0 && !float.IsNaN(sampled[i - offset]);
            after &= i + offset < n && !float.IsNaN(sampled[i + offset]);
            if (before && after) return (sampled[i + offset] - sampled[i - offset]) / (2f * spacing);
            if (before) return (sampled[i] - sampled[i - offset]) / spacing;
            return !after ? 0f : (sampled[i + offset] - sampled[i]) / spacing;
        }

        public bool Covered(int i) => !float.IsNaN(support[i]) && contour[i] >= Threshold;

        public void Claim(int k, int x0, int z0, int size, int s) {
            if (k < 0) {
                k = leaves.Count;
                leaves.Add(x0);
                leaves.Add(z0);
                leaves.Add(size);
                leaves.Add(s);
            }
            else leaves[k + 3] = s;
            for (int z = z0; z < z0 + size; z++)
                for (int x = x0; x < x0 + size; x++)
                    owners[z * cellsX + x] = s == 0 ? 0 : k + 1;
        }

        /// <summary>
        /// Outside the grid and on free cells the spacing counts as 1, the fine grid.
        /// </summary>
        int SpacingAt(int x, int z) {
            if (x < 0 || z < 0 || x >= cellsX || z >= cellsZ) return 1;
            int owner = owners[z * cellsX + x];
            return owner != 0 ? leaves[owner - 1 + 3] : 1;
        }

        /// <summary>
        /// Covers the block with s-by-s quads, each as two triangles. When neighbours is set and a
        /// quad side on the block's edge borders finer cells, the quad becomes a fan around its
        /// centre instead, with extra points where the finer grid meets that side. s must divide
        /// size, which the halving from a power of two ensures.
        /// </summary>
        public void Triangulate(int x0, int z0, int size, int s, bool neighbours) {
            for (int z = z0; z < z0 + size; z += s)
                for (int x = x0; x < x0 + size; x += s) {
                    bool west = neighbours && x == x0 && NeedsSplit(x, z, 0, 1, -1, 0, s);
                    bool east = neighbours && x + s == x0 + size && NeedsSplit(x + s, z, 0, 1, 0, 0, s);
                    bool south = neighbours && z == z0 && NeedsSplit(x, z, 1, 0, 0, -1, s);
                    bool north = neighbours && z + s == z0 + size && NeedsSplit(x, z + s, 1, 0, 0, 0, s);
                    int k = z * nx + x, l = k + s, m = k + s * nx, o = m + s;
                    if (!(west || east || south || north)) {
                        coarse.Add(k); coarse.Add(m); coarse.Add(l);
                        coarse.Add(l); coarse.Add(m); coarse.Add(o);
                    }
                    else {
                        int center = (z + s / 2) * nx + x + s / 2;
                        Fan(x, z, 0, 1, west, -1, 0, s, center);
                        Fan(x, z + s, 1, 0, north, 0, 0, s, center);
                        Fan(x + s, z + s, 0, -1, east, 0, 0, s, center);
                        Fan(x + s, z, -1, 0, south, 0, -1, s, center);
                    }
                }
        }

        /// <summary>
        /// Walks one side from corner (ax, az) along (ux, uz), closing a triangle to the centre at
        /// the far corner and at every break point when the side is split. The four calls go around
        /// the quad so the fans share their corners.
        /// </summary>
        void Fan(int ax, int az, int ux, int uz, bool split, int ox, int oz, int s, int center) {
            int previous = az * nx + ax;
            for (int e = 1; e <= s; e++) {
                int x = ax + ux * e, z = az + uz * e;
                if (e >= s || split && Breaks(x, z, ux, uz, ox, oz, s)) {
                    int current = z * nx + x;
                    coarse.Add(center);
                    coarse.Add(previous);
                    coarse.Add(current);
                    previous = current;
                }
            }
        }

        bool Breaks(int px, int pz, int ux, int uz, int ox, int oz, int s) {
            int along = ux != 0 ? px : pz;
            // The two outside cells meeting at this point give their spacings, capped at s; the
            // point is kept when it lies on either grid. For example, with s = 4 and a neighbour
            // spacing of 2, the point at offset 2 is kept.
            int before = Math.Min(s, SpacingAt(Math.Min(px, px - ux) + ox, Math.Min(pz, pz - uz) + oz));
            int after = Math.Min(s, SpacingAt(Math.Min(px, px + ux) + ox, Math.Min(pz, pz + uz) + oz));
            return along % before == 0 || along % after == 0;
        }

        /// <summary>
        /// True if any of the s outside cells along this side is finer than s; coarser neighbours
        /// are left to their own fans.
        /// </summary>
        bool NeedsSplit(int ax, int az, int ux, int uz, int ox, int oz, int s) {
            for (int c = 0; c < s; c++)
                if (SpacingAt(ax + ux * c + ox, az + uz * c + oz) < s) return true;
            return false;
        }

        public float Error() {
            float worst = 0f;
            for (int t = 0; t < coarse.Count; t += 3) {
                int i0 = coarse[t], i1 = coarse[t + 1], i2 = coarse[t + 2];
                int x0 = i0 % nx, z0 = i0 / nx, x1 = i1 % nx, z1 = i1 / nx, x2 = i2 % nx, z2 = i2 / nx;
                // Twice the signed area in grid units, used to turn cross products into
                // barycentric weights. For example, with corners (0,0), (0,2) and (2,0) it is -4,
                // and point (1,1) gets weights 0, 0.5 and 0.5.
                float area = (z1 - z2) * (x0 - x2) + (x2 - x1) * (z0 - z2);
                for (int z = Math.Min(z0, Math.Min(z1, z2)); z <= Math.Max(z0, Math.Max(z1, z2)); z++)
                    for (int x = Math.Min(x0, Math.Min(x1, x2)); x <= Math.Max(x0, Math.Max(x1, x2)); x++) {
                        // Every grid point in each triangle's bounding box counts toward the yield
                        // budget.
                        work++;
                        float u = ((z1 - z2) * (x - x2) + (x2 - x1) * (z - z2)) / area;
                        float v = ((z2 - z0) * (x - x2) + (x0 - x2) * (z - z2)) / area;
                        if (u < -0.0001f || v < -0.0001f || u + v > 1.0001f) continue;
                        worst = Mathf.Max(worst, Mathf.Abs(u * raisedY[i0] + v * raisedY[i1] +
                            (1f - u - v) * raisedY[i2] - raisedY[z * nx + x]));
                    }
            }
            return worst;
        }

        public int Mapped(int i) {
            // Stored as index + 1 so the cleared value 0 means the sample has no output vertex
            // yet.
            if (remap[i] != 0) return remap[i] - 1;
            remap[i] = outputVertices.Count + 1;
            outputVertices.Add(vertices[i]);
            outputUV.Add(uv[i]);
            outputSupport.Add(support[i]);
            return outputVertices.Count - 1;
        }

        public void FirstCell(int i0, int i1, int i2) {
            // A triangle with any unsupported corner is dropped whole.
            if (float.IsNaN(support[i0]) || float.IsNaN(support[i1]) || float.IsNaN(support[i2])) return;
            polygon.Clear();
            ClipEdge(i0, i1);
            ClipEdge(i1, i2);
            ClipEdge(i2, i0);
            // Clipping gives 0, 3 or 4 vertices: one corner inside gives one triangle, two corners
            // inside give two.
            for (int e = 1; e < polygon.Count - 1; e++) {
                triangles.Add(polygon[0]);
                triangles.Add(polygon[e]);
                triangles.Add(polygon[e + 1]);
            }
        }

        void ClipEdge(int from, int to) {
            bool inside = contour[from] >= Threshold;
            bool other = contour[to] >= Threshold;
            if (inside) polygon.Add(Mapped(from));
            if (inside == other) return;
            // The key ignores direction, so both triangles sharing this edge get the same crossing
            // vertex and the surface stays joined.
            long key = (long)Math.Min(from, to) << 32 | (uint)Math.Max(from, to);
            if (!intersections.TryGetValue(key, out int crossing)) {
                // For example, coverage from 0.9 to 0.7 gives t = (0.82 - 0.9) / (0.7 - 0.9) =
                // 0.4; either direction gives the same point.
                float t = (Threshold - contour[from]) / (contour[to] - contour[from]);
                crossing = outputVertices.Count;
                outputVertices.Add(Vector3.Lerp(vertices[from], vertices[to], t));
                outputUV.Add(Vector2.Lerp(uv[from], uv[to], t));
                intersections.Add(key, crossing);
                outputSupport.Add(Mathf.Lerp(support[from], support[to], t));
            }
            polygon.Add(crossing);
        }

        public void AddBoundary(int from, int to) {
            long key = (long)Math.Min(from, to) << 32 | (uint)Math.Max(from, to);
            // The first use adds the edge and a second use removes it.
            if (!boundary.Remove(key)) boundary.Add(key, new Vector2Int(from, to));
        }

        /// <summary>
        /// Converts the stored local position back to world space when a space is set.
        /// </summary>
        public Vector3 Point(int i) => space ? space.TransformPoint(outputVertices[i]) : outputVertices[i];
    }
}
