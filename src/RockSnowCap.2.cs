/*
 * Builds and owns one snow cap mesh for a single rock's renderer. The Create coroutine samples
 * visible top heights on a grid over the rock's bounds, then casts rays down to keep only cells
 * whose first hit is one of the rock's own colliders. It drops low cells, builds the mesh in steps
 * and hangs it on a new child object of the rock. Its result goes to a callback; in between it
 * yields so the work is spread over frames. The constructor adds the cap renderer to the rock's
 * LOD group, and Dispose removes it and destroys the object and mesh; Sync and Valid check the cap
 * against the rock each time they are called.
 */
using System.Collections;
using System.Linq;
using UnityEngine;
using UnityEngine.Rendering;

namespace WeatherOverhaul;

/// <summary>One rock's snow cap: its own mesh on a child object of the rock, listed in the
/// rock's LOD group.</summary>
internal sealed class RockSnowCap : System.IDisposable
{
    private readonly GameObject root;
    private readonly Mesh mesh;
    private readonly Bounds sourceBounds;
    /// <summary>
    /// Colliders that count as this rock when a ray hits; Valid drops the cap once any of them is
    /// gone, disabled or inactive.
    /// </summary>
    private readonly Collider[] supports;
    private readonly LODGroup lodGroup;
    private readonly MeshRenderer renderer;
    private const float Spacing = 0.095f;
    private const float LargeSpacing = 0.13f;
    private const float MaxSize = 48f;
    /// <summary>
    /// Grids of at most this many cells get a ray in every cell during the first pass; larger grids
    /// probe only every fourth row and column first.
    /// </summary>
    private const int FullRays = 16641;
    private const int CoarseRays = 4;
    private const int RaysPerStep = 128;

    private RockSnowCap(GameObject root, Mesh mesh, Bounds bounds, Collider[] supports)
    {
        this.root = root;
        this.mesh = mesh;
        sourceBounds = bounds;
        this.supports = supports;
        renderer = root.GetComponent<MeshRenderer>();
        // The cap object is always created as a child of the rock's renderer, so its parent holds
        // the source renderer.
        var source = root.transform.parent.GetComponent<MeshRenderer>();
        lodGroup = source.GetComponentInParent<LODGroup>();
        if (lodGroup) {
            var lods = lodGroup.GetLODs();
            var found = false;
            for (var i = 0; i < lods.Length; i++)
                if (lods[i].renderers.Contains(source)) { lods[i].renderers = lods[i].renderers.Concat(new Renderer[] { renderer }).ToArray(); found = true; }
            if (found) lodGroup.SetLODs(lods);
        }
    }

    /// <summary>A hidden or removed rock hides its snow with it.</summary>
    public void Sync(MeshRenderer source)
    {
        if (root)
            root.SetActive(source && source.enabled && source.gameObject.activeInHierarchy);
    }

    /// <summary>Rebuilt or moved: this mesh belongs to the old bounds.</summary>
    public bool Valid(MeshRenderer source)
    {
        // Bounds are compared exactly, so any move or rebuild of the rock makes the cap invalid.
        return source && source.bounds == sourceBounds &&
            supports.All(c => c && c.enabled && c.gameObject.activeInHierarchy);
    }

    /// <summary>Worst ray-to-collider height gap seen while the cap's heights were recorded.</summary>
    public float ColliderDifference { get; private set; }

    /// <summary>The mesh is baked in the rock's local space: snow follows a moved deposit.</summary>
    public static IEnumerator Create(MeshRenderer source, Material material, SnowSupport visibleSupport,
        SnowCapGeometry.Workspace workspace, System.Action<RockSnowCap, bool> done)
    {
        var bounds = source.bounds;
        var owner = source.GetComponentInParent<ZNetView>();
        var filter = source.GetComponent<MeshFilter>();
        // The bool passed to done is true here, when the mesh is out of size range, and when the
        // build yields no mesh. It is false when there are no supports, sampling fails, or the
        // rock disappears or changes.
        if (!filter || !filter.sharedMesh) { done(null, true); yield break; }
        // Colliders in the rock's box, grown by 0.1 on each side, count as the rock if they sit on
        // its object, are a mesh collider with its mesh and transform, or share its network view.
        var supports = Physics.OverlapBox(bounds.center, bounds.extents + Vector3.one * 0.1f, Quaternion.identity,
            Physics.AllLayers, QueryTriggerInteraction.Ignore)
            .Where(delegate(Collider c)
            {
                if (c.gameObject == source.gameObject) return true;
                var mesh = c as MeshCollider;
                if (mesh != null && filter && mesh.sharedMesh == filter.sharedMesh && c.transform == source.transform) return true;
                return owner && c.GetComponentInParent<ZNetView>() == owner;
            }).ToArray();
        if (bounds.size.x < 0.5f || bounds.size.z < 0.5f || bounds.size.x > MaxSize || bounds.size.z > MaxSize) { done(null, true); yield break; }
        if (supports.Length == 0) { done(null, false); yield break; }
        var allowed = new System.Collections.Generic.HashSet<Collider>(supports);
        // A 10 m rock gives 10/126 ≈ 0.079, clamped to 0.095; nx = ceil(105.3) + 3 = 109 and dx =
        // 10/106 ≈ 0.094. Cells then run from one dx before the bounds to one dx past them.
        var spacing = Mathf.Clamp(Mathf.Max(bounds.size.x, bounds.size.z) / 126f, Spacing, LargeSpacing);
        var nx = Mathf.Max(7, Mathf.CeilToInt(bounds.size.x / spacing) + 3);
        var nz = Mathf.Max(7, Mathf.CeilToInt(bounds.size.z / spacing) + 3);
        var dx = bounds.size.x / (nx - 3);
        var dz = bounds.size.z / (nz - 3);
        // Above the top, below any ceiling that shares the column (mine caves pass under overhangs).
        var origin = new Vector3(bounds.min.x - dx, bounds.max.y + 1f, bounds.min.z - dz);
        var heights = SnowCapGeometry.Workspace.Take(ref workspace.Heights, nx * nz);
        var sample = visibleSupport.Sample(filter.sharedMesh, source.localToWorldMatrix, heights,
            nx, nz, origin, dx, dz, bounds.min.y);
        // The finally disposes the sampler however this loop is left.
        try { while (sample.MoveNext()) yield return null; }
        finally { (sample as System.IDisposable)?.Dispose(); }
        if (visibleSupport.Failed) { done(null, false); yield break; }
        var rayMask = LayerMask.GetMask("Default", "static_solid", "piece", "terrain");
        var colliderDifference = 0f;
        var verdicts = SnowCapGeometry.Workspace.Take(ref workspace.Verdicts, nx * nz);
        // Zero marks a cell not yet probed; the buffer is reused from the workspace, so it is
        // cleared first.
        System.Array.Clear(verdicts, 0, nx * nz);
        var coarse = nx * nz <= FullRays ? 1 : CoarseRays;
        var rays = 0;
        sbyte Probe(int x, int z)
        {
            var cell = z * nx + x;
            // Each ray starts 1 above the bounds and reaches 1 below them. A hit counts only on an
            // allowed collider, so a ray stopped by something else marks the cell exposed.
            var hit = Physics.Raycast(origin + new Vector3(x * dx, 0f, z * dz), Vector3.down, out var raycast,
                bounds.size.y + 2f, rayMask, QueryTriggerInteraction.Ignore) && allowed.Contains(raycast.collider);
            rays++;
            if (hit && !float.IsNaN(heights[cell]))
                colliderDifference = Mathf.Max(colliderDifference, Mathf.Abs(heights[cell] - raycast.point.y));
            return verdicts[cell] = hit ? (sbyte)1 : (sbyte)-1;
        }
        for (var z = 0; z < nz; z++) {
            // The last row and column are always probed, so every coarse square has probed
            // corners.
            if (z % coarse != 0 && z != nz - 1) continue;
            if (!source) { done(null, false); yield break; }
            for (var x = 0; x < nx; x++)
                if (x % coarse == 0 || x == nx - 1)
                    Probe(x, z);
            if (rays >= RaysPerStep) { rays = 0; yield return null; }
        }
        // Ground under an overhang is exposed; ground between two coarse rays is held up by the
        // mass between them (a cave mouth's wall) and must not gain a seam of its own.
        int Resolve(int i) => i - i % coarse;
        int Far(int i, int count) => System.Math.Min(Resolve(i) + coarse, count - 1);
        for (var z = 0; z < nz; z++) {
            if (!source) { done(null, false); yield break; }
            for (var x = 0; x < nx; x++) {
                var cell = z * nx + x;
                if (verdicts[cell] == 0 && !float.IsNaN(heights[cell])) {
                    var x0 = Resolve(x);
                    var x1 = Far(x, nx);
                    var z0 = Resolve(z);
                    var z1 = Far(z, nz);
                    var armCell = z0 * nx + x0;
                    var arm = verdicts[armCell];
                    // A cell takes its square's verdict only when all four corners agree;
                    // otherwise it gets its own ray.
                    if (arm != 0 && arm == verdicts[armCell + (x1 - x0)] && arm == verdicts[z1 * nx + x0] && arm == verdicts[z1 * nx + x1])
                        verdicts[cell] = arm;
                    else
                        Probe(x, z);
                }
                // Only hit cells above the centre plus 8% of the height keep a value. For centre y
                // 10 and height 4 the cut is 10.32.
                if (verdicts[cell] != 1 || heights[cell] <= bounds.center.y + bounds.size.y * 0.08f)
                    heights[cell] = float.NaN;
            }
            if (rays >= RaysPerStep) { rays = 0; yield return null; }
        }
        if (!source || source.bounds != bounds) { done(null, false); yield break; }
        // A 10 m by 2 m rock gives 0.09; results clamp between 0.07 and 0.24.
        var limit = Mathf.Clamp(Mathf.Min(bounds.size.x, bounds.size.z) * 0.045f, 0.07f, 0.24f);
        Mesh built = null;
        var step = SnowCapGeometry.BuildSteps(heights, nx, nz, origin, dx, dz, limit, source.transform, (Mesh m) => built = m, workspace);
        // If the rock vanishes mid-build, a mesh already handed back is destroyed before giving
        // up.
        try { while (true) { if (!source) { if (built) Object.Destroy(built); done(null, false); yield break; } if (!step.MoveNext()) break; yield return null; } }
        finally { ((System.IDisposable)step).Dispose(); }
        if (!built) { done(null, true); yield break; }
        // Unless the diagnostics flag is set, the CPU copy of the mesh is released after upload.
        if (!WeatherDiagnostics.SnowKeepMeshData) built.UploadMeshData(true);
        var capObject = new GameObject("WeatherOverhaul snow cap") { layer = source.gameObject.layer };
        // worldPositionStays false keeps the child at the rock's origin, matching a mesh built in
        // its local space.
        capObject.transform.SetParent(source.transform, false);
        capObject.AddComponent<MeshFilter>().sharedMesh = built;
        var rendering = capObject.AddComponent<MeshRenderer>();
        rendering.sharedMaterial = material;
        rendering.shadowCastingMode = ShadowCastingMode.On;
        rendering.receiveShadows = true;
        done(new RockSnowCap(capObject, built, bounds, supports) { ColliderDifference = colliderDifference }, false);
    }

    public void Dispose()
    {
        if (lodGroup) {
            var lods = lodGroup.GetLODs();
            for (var i = 0; i < lods.Length; i++)
                lods[i].renderers = lods[i].renderers.Where(r => r != renderer).ToArray();
            lodGroup.SetLODs(lods);
        }
        // Deactivating hides the cap at once, since Destroy takes effect later in the frame.
        if (root) { root.SetActive(false); Object.Destroy(root); }
        if (mesh) Object.Destroy(mesh);
    }
}
