/*
 * Maintains snow cover meshes on a selected set of terrain chunks. Scan receives the wanted
 * chunk-to-material map and the observer position, prunes it, and starts a Build coroutine only
 * when something changed; Update then steps that coroutine until a timestamp deadline. Build reads
 * nearby native chunks' heights, biome colours and paint masks into one shared padded grid, then
 * generates a mesh per chunk, nearest first, reusing a cover whose input samples are unchanged.
 * Invalidate marks state dirty and may cancel the build, while SurfaceHeight lets callers sample
 * the visible cover height.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Reflection;
using UnityEngine;
using HarmonyLib;
namespace WeatherOverhaul;
// Builds snow cover meshes over selected terrain chunks from their native
// heights, biome colours and paint masks, spread over several frames.
internal sealed class TerrainSnow(TerrainSnow.Buffers buffers) : IDisposable {
    /// <summary>
    /// Read by reflection both to compare against each chunk's MeshFilter and to fetch its vertex
    /// colours; if the field is missing, Scan drops every chunk.
    /// </summary>
    private static readonly FieldInfo NativeMesh = AccessTools.Field(typeof(Heightmap), "m_renderMesh");
    /// <summary>
    /// Reused for each chunk's vertex colours during a read so no list is allocated per chunk;
    /// being static, it is shared by every instance.
    /// </summary>
    private static readonly List<Color> colorScratch = [];
    public const string CoverName = "WeatherOverhaul snow cover";
    /// <summary>
    /// Height added above the interpolated cover surface in SurfaceHeight.
    /// </summary>
    public const float CoverLift = .11f;
    /// <summary>
    /// Grids passed in through the constructor and allocated lazily by Build at 600 by 600; Dispose
    /// does not release them.
    /// </summary>
    internal sealed class Buffers {
        internal TerrainSnowGeometry Field;
        /// <summary>
        /// Per-cell flag keyed by the cell's lower-left vertex, set only for cells of an owning
        /// chunk.
        /// </summary>
        internal bool[] Eligible;
        /// <summary>
        /// Paint holds summed cleared amounts per vertex and Votes the number of samples added, so
        /// Paint / Votes is the mean over chunks sharing an edge vertex.
        /// </summary>
        internal float[] Paint;
        internal int[] Votes;
        internal readonly TerrainSnowGeometry.Workspace Workspace = new(16);
    }
    private readonly Buffers buffers = buffers;
    private readonly TerrainSnowGeometry.Workspace workspace = buffers.Workspace;
    /// <summary>
    /// Inputs is a snapshot of ground, exposure and biome per padded sample, three floats each,
    /// compared on later builds to decide reuse; Requested is the detail level the mesh was built
    /// at.
    /// </summary>
    private sealed class Owned {
        public GameObject Cover;
        public MeshRenderer Renderer;
        public Mesh Snow;
        public Material Material;
        public float[] Inputs;
        public TerrainSnowGeometry.Tile Tile;
        public int Requested;
    }
    /// <summary>
    /// The last pruned map given to Scan; null before the first Scan and after Dispose.
    /// </summary>
    private Dictionary<Heightmap, Material> selection;
    private readonly Dictionary<Heightmap, Owned> owned = [];
    /// <summary>
    /// Field the last build read from; null forces the next build to read native data.
    /// </summary>
    private TerrainSnowGeometry latestField;
    /// <summary>
    /// Chunks invalidated during the read phase: instead of cancelling, generation skips chunks
    /// near them.
    /// </summary>
    private readonly HashSet<Heightmap> changedWhileReading = [];
    /// <summary>
    /// Both start true so the first Scan reads native data.
    /// </summary>
    private bool dirty = true, readField = true;
    private Vector3 observer;
    private IEnumerator building;
    private Heightmap buildingChunk;
    private bool reading;
    public int Count => owned.Count;
    // A pending build is urgent while a selected chunk near the observer
    // shows no visible cover yet.
    public bool Urgent {
        // Example: width 64 at scale 1 gives margin 32, so an observer within 64 units on both
        // axes of an uncovered selected chunk makes the build urgent.
        get {
            if (building == null || selection == null) return false;
            foreach (var h in selection.Keys) {
                if (!h) continue;
                if (owned.TryGetValue(h, out var entry) && entry.Renderer && entry.Renderer.enabled) continue;
                var position = h.transform.position;
                float margin = h.m_width * h.m_scale * .5f;
                if (Mathf.Abs(observer.x - position.x) < margin + 32 &&
                    Mathf.Abs(observer.z - position.z) < margin + 32) return true;
            }
            return false;
        }
    }
    public bool Owns(Heightmap h) => owned.ContainsKey(h);
    // Consumers see the cover height only while its matching patch renders,
    // then return to native terrain once that Renderer is off.
    public float SurfaceHeight(Vector3 position, float nativeHeight) {
        // Returns the first visible, ready tile whose cell grid contains the point, so only one
        // cover is sampled.
        foreach (var state in owned) {
            var entry = state.Value;
            var field = entry.Tile;
            if (!state.Key || !entry.Renderer || !entry.Renderer.enabled || field == null || !field.Ready) continue;
            float fx = (position.x - field.Origin.x) / field.Step;
            float fz = (position.z - field.Origin.z) / field.Step;
            int cx = Mathf.FloorToInt(fx);
            int cz = Mathf.FloorToInt(fz);
            if (cx < 0 || cz < 0 || cx >= field.Count - 1 || cz >= field.Count - 1) continue;
            // Heights carry a one-sample border on each side, hence the stride of Count + 2 and
            // the +1 offsets on both axes.
            int stride = field.Count + 2;
            int index = (cz + 1) * stride + cx + 1;
            float h = Mathf.Lerp(Mathf.Lerp(field.Heights[index], field.Heights[index + 1], fx - cx),
                Mathf.Lerp(field.Heights[index + stride], field.Heights[index + stride + 1], fx - cx), fz - cz);
            // Example: native 10 and cover 10.2 give 10.31; cover 10.5 differs by more than .39,
            // so native 10 is returned.
            return Mathf.Abs(h - nativeHeight) <= .39000002f ? Mathf.Max(h + CoverLift, nativeHeight) : nativeHeight;
        }
        return nativeHeight;
    }
    // Native Hmap element 0 is its south-west corner; its transform is centred.
    private static Vector3 Corner(Heightmap h) {
        var p = h.transform.position;
        p.x -= h.m_width * h.m_scale * .5f;
        p.z -= h.m_width * h.m_scale * .5f;
        return p;
    }
    // A point can display or read native terrain from another chunk. Rebuild a
    // selected neighbour also when its cached field can overlap that point, so
    // changes committed before Heightmap marks it never age indefinitely.
    private static bool Overlaps(Heightmap a, Heightmap b) {
        if (!a || !b) return false;
        // Example: two chunks of width 64 at scale 1 reach 64 + 3 + 3 = 70, so edge neighbours 64
        // apart overlap and chunks 128 apart do not.
        float reach = (a.m_width * a.m_scale + b.m_width * b.m_scale) * .5f + 3 + 3 * a.m_scale;
        Vector3 p = a.transform.position - b.transform.position;
        return Mathf.Abs(p.x) <= reach && Mathf.Abs(p.z) <= reach;
    }
    public void Invalidate(Heightmap changed, bool heights = true) {
        // Only an actual height edit hides the affected patch. Biome, mapping
        // and paint commits keep the height lock, so they update in place.
        if (heights && changed && owned.TryGetValue(changed, out var entry) && entry.Renderer)
            entry.Renderer.enabled = false;
        // Only a selected chunk, or another selected chunk that can read its
        // edge, can change the output. This also prevents startup invalidations
        // from scanning every chunk or cancelling an owner handoff.
        if (changed && selection != null && !selection.Keys.Any(h => Overlaps(h, changed))) return;
        // Dirty makes the next Scan start a rebuild once no build is running.
        dirty = true;
        // A build currently generating a chunk out of reach of this edit keeps running; the dirty
        // flag picks the edit up afterwards.
        if (buildingChunk && !Overlaps(buildingChunk, changed)) return;
        // During the read phase the edit is recorded rather than cancelling, so only nearby chunks
        // are skipped in generation.
        if (reading && changed) { changedWhileReading.Add(changed); return; }
        (building as IDisposable)?.Dispose();
        building = null;
    }
    // Detail is driven by Euclidean distance from the footprint, not its
    // centre, and has hysteresis.
    private int Detail(Heightmap h, Owned prior) {
        var position = h.transform.position;
        float half = h.m_width * h.m_scale * .5f;
        // Zero when the observer stands over the footprint on that axis.
        float dx = Mathf.Max(0, Mathf.Abs(observer.x - position.x) - half);
        float dz = Mathf.Max(0, Mathf.Abs(observer.z - position.z) - half);
        float distance = Mathf.Sqrt(dx * dx + dz * dz);
        // Without a prior entry the level starts from the plain thresholds; with one, Requested
        // lets the level hold across the bands below.
        int current = prior != null ? prior.Requested : distance < 24 ? 0 : distance < 64 ? 1 : 2;
        if (distance < 24) return 0;
        // Example: at distance 28 a chunk already at level 0 stays 0, while a new chunk gets 1; at
        // 70 a level 1 chunk stays 1 and a level 2 chunk stays 2.
        if (current == 0 && distance < 32) return 0;
        if (distance < 64) return 1;
        if (current < 2 && distance < 80) return 1;
        return 2;
    }
    /// <summary>
    /// Removes entries from the caller's dictionary and keeps that same dictionary as the
    /// selection.
    /// </summary>
    public void Scan(Dictionary<Heightmap, Material> desired, Vector3 center) {
        observer = center;
        // Drop chunks whose filter does not show the native render mesh.
        foreach (var h in desired.Keys.ToArray()) {
            var filter = h ? h.GetComponent<MeshFilter>() : null;
            if (!filter || NativeMesh == null || filter.sharedMesh != (Mesh)NativeMesh.GetValue(h))
                desired.Remove(h);
        }
        // The set counts as changed on a different size or any added chunk or changed material.
        bool changed = selection == null || desired.Count != selection.Count ||
            desired.Any(p => !selection.TryGetValue(p.Key, out var current) || current != p.Value);
        selection = desired;
        foreach (var h in owned.Keys.ToArray()) {
            if (!h || !desired.ContainsKey(h)) {
                Release(owned[h]);
                owned.Remove(h);
                changed = true;
            }
        }
        dirty |= changed;
        // While a build runs only the flags are updated; a Scan after it finishes starts the next
        // one.
        if (building != null) return;
        if (desired.Count == 0) { dirty = false; latestField = null; return; }
        // A new build is also needed when any selected chunk lacks a visible cover, has a new
        // material or its tile sits at another corner.
        bool material = desired.Any(p =>
            !owned.TryGetValue(p.Key, out var entry) || !entry.Renderer || !entry.Renderer.enabled ||
            p.Value != entry.Material || entry.Tile.Origin != Corner(p.Key));
        // With nothing else changed, a build is still started if any owned chunk's detail level
        // would change.
        if (!dirty && !material && owned.All(p => Detail(p.Key, p.Value) == p.Value.Requested)) return;
        // When only detail changed, the previous field is reused without reading native data.
        readField = dirty || material || latestField == null;
        building = Build(desired);
        dirty = false;
    }
    public void Update(long deadline) {
        // Null yields keep stepping until the deadline; a WaitForWorker yield ends the call so the
        // frame is not spent polling a busy worker.
        while (building != null && Stopwatch.GetTimestamp() < deadline) {
            if (!building.MoveNext()) { building = null; break; }
            if (building.Current == TerrainSnowGeometry.WaitForWorker) break;
        }
    }
    private IEnumerator Build(Dictionary<Heightmap, Material> desired) {
        while (!workspace.Idle) yield return TerrainSnowGeometry.WaitForWorker;
        var chunks = desired.Keys.Where(h => h && !h.HaveQueuedRebuild()).ToArray();
        // A selected chunk with a pending native rebuild is left out now and picked up by a later
        // pass.
        if (chunks.Length != desired.Count) dirty = true;
        if (chunks.Length == 0) yield break;
        float step = chunks[0].m_scale;
        const int apron = 3;
        // Example: step 1 gives pad 3 + 3 = 6 samples around the chunks.
        int pad = Mathf.CeilToInt(apron / step) + apron;
        // Only chunks that fit the 600² field around the observer are built.
        float reach = (600 - 2 * pad - 2) * step * .5f;
        chunks = chunks.Where(h => {
            var position = h.transform.position;
            float half = h.m_width * step * .5f;
            return Mathf.Abs(position.x - observer.x) + half <= reach &&
                Mathf.Abs(position.z - observer.z) + half <= reach;
        }).ToArray();
        if (chunks.Length == 0) yield break;
        var field = latestField;
        var changed = new HashSet<Heightmap>();
        changedWhileReading.Clear();
        if (readField || field == null) {
            reading = true;
            var key = new Vector2(
                chunks.Min(h => h.transform.position.x - h.m_width * step * .5f) - pad * step,
                chunks.Min(h => h.transform.position.z - h.m_width * step * .5f) - pad * step);
            // Example: one 64-wide chunk at x = 0, step 1, pad 6: key.x = -38 and count = 70 + 6 +
            // 1 = 77, that is 65 vertices plus 6 on each side.
            int count = Mathf.RoundToInt((chunks.Max(h => h.transform.position.x + h.m_width * step * .5f) - key.x) / step) + pad + 1;
            int depth = Mathf.RoundToInt((chunks.Max(h => h.transform.position.z + h.m_width * step * .5f) - key.y) / step) + pad + 1;
            // All grids are 600 by 600, so a larger window cannot be indexed.
            if (count > 600 || depth > 600) throw new InvalidOperationException("Terrain snow field exceeds supported local window");
            if (buffers.Field == null) {
                buffers.Field = new TerrainSnowGeometry(600, 600, step, key, workspace);
                // Each lazy allocation is followed by a yield to spread its cost over frames.
                yield return null;
            }
            field = buffers.Field;
            var reset = field.Reset(count, depth, step, key);
            while (reset.MoveNext()) yield return null;
            if (buffers.Eligible == null) {
                buffers.Eligible = new bool[600 * 600];
                yield return null;
            }
            if (buffers.Paint == null) {
                buffers.Paint = new float[600 * 600];
                yield return null;
            }
            if (buffers.Votes == null) {
                buffers.Votes = new int[600 * 600];
                yield return null;
            }
            var written = buffers.Eligible;
            var paint = buffers.Paint;
            var votes = buffers.Votes;
            // Only the rows in use are cleared, with stride count rather than 600, one row per
            // step.
            for (int z = 0; z < depth; z++) {
                Array.Clear(written, z * count, count);
                Array.Clear(paint, z * count, count);
                Array.Clear(votes, z * count, count);
                yield return null;
            }
            // Every loaded chunk of the same scale is read, not only selected ones, so the apron
            // holds neighbours' heights and biomes.
            var all = Heightmap.GetAllHeightmaps().ToArray();
            foreach (var src in all) {
                if (!src || src.IsDistantLod || src.HaveQueuedRebuild() || !Mathf.Approximately(src.m_scale, step)) continue;
                var position = src.transform.position;
                int left = Mathf.RoundToInt((position.x - src.m_width * step * .5f - key.x) / step);
                int bottom = Mathf.RoundToInt((position.z - src.m_width * step * .5f - key.y) / step);
                // Skips chunks whose vertices fall wholly outside the window.
                if (left + src.m_width < 0 || bottom + src.m_width < 0 || left >= count || bottom >= depth) continue;
                bool owns = desired.TryGetValue(src, out var material);
                // A selected chunk without a material is read as unowned and marked changed, so
                // generation skips it.
                if (owns && !material) {
                    dirty = true;
                    changed.Add(src);
                    owns = false;
                }
                var mask = owns ? material.GetTexture("_PaintMask") as Texture2D : null;
                var mesh = NativeMesh?.GetValue(src) as Mesh;
                colorScratch.Clear();
                if (mesh) mesh.GetColors(colorScratch);
                // Colours count as biomes only with exactly one per vertex, (width + 1)² entries.
                bool biomes = colorScratch.Count == (src.m_width + 1) * (src.m_width + 1);
                if (owns && !biomes) {
                    dirty = true;
                    changed.Add(src);
                    owns = false;
                    mask = null;
                }
                for (int z = 0; z <= src.m_width; z++) {
                    // A rebuild queued mid-read stops this chunk's copy and marks it so nearby
                    // chunks are skipped in generation.
                    if (!src || src.HaveQueuedRebuild()) {
                        dirty = true;
                        if (src) changedWhileReading.Add(src);
                        break;
                    }
                    for (int x = 0; x <= src.m_width; x++) {
                        int cx = left + x, cz = bottom + z;
                        if (cx < 0 || cz < 0 || cx >= count || cz >= depth) continue;
                        int index = cz * count + cx;
                        field.Ground[index] = src.GetHeight(x, z) + position.y;
                        // Biome comes from the native vertex colour's green channel;
                        // paint is sampled from the mask and averaged over its votes.
                        field.Biome[index] = biomes ? colorScratch[z * (src.m_width + 1) + x].g : 0;
                        if (!owns) continue;
                        // The far row and column are left to the neighbour, so each cell is
                        // flagged by one chunk only.
                        if (x < src.m_width && z < src.m_width) written[index] = true;
                        var color = mask ? mask.GetPixelBilinear(x / (float)src.m_width, z / (float)src.m_width) : Color.black;
                        paint[index] += SnowRules.Cleared(color.r, color.g, color.b);
                        // Vertices on a shared edge of two owning chunks receive a vote from each.
                        votes[index]++;
                    }
                    yield return null;
                }
            }
            // A cell is exposed only where all four surrounding cells belong to
            // an owning chunk.
            for (int z = 1; z < depth - 1; z++) {
                for (int x = 1; x < count - 1; x++) {
                    int index = z * count + x;
                    // Example: exposure 1 at biome 1 with paint sums .2 and .4 over two votes
                    // gives 1 × (1 - .3) = .7; a vertex touching any non-owning cell keeps its
                    // prior exposure.
                    if (written[index] && written[index - 1] && written[index - count] && written[index - count - 1])
                        field.Exposure[index] = field.Biome[index] * (1 - (votes[index] > 0 ? paint[index] / votes[index] : 0));
                }
                yield return null;
            }
        }
        reading = false;
        Owned pending = null;
        bool prepared = false;
        var near = observer;
        try {
            // Nearest chunks are generated first by horizontal squared distance from the observer
            // at this point.
            foreach (var src in chunks.OrderBy(h => {
                var d = h.transform.position - near;
                return d.x * d.x + d.z * d.z;
            })) {
                buildingChunk = src;
                if (!src || !src.isActiveAndEnabled || src.HaveQueuedRebuild() ||
                    !desired[src] || changed.Contains(src) || ChangedNear(src)) {
                    dirty = true;
                    continue;
                }
                owned.TryGetValue(src, out var previous);
                var origin = Corner(src);
                var inputs = previous?.Inputs;
                // When the previous field is reused and the cover has not moved, the comparison
                // block is skipped and its inputs count as unchanged.
                bool keep = previous?.Renderer && previous.Tile.Origin == origin;
                if (readField || latestField == null || !keep) {
                    int size = src.m_width + 1 + 2 * pad;
                    int left = Mathf.RoundToInt((origin.x - field.Origin.x) / step) - pad;
                    int bottom = Mathf.RoundToInt((origin.z - field.Origin.y) / step) - pad;
                    // Size is width + 1 + 2 × pad per side, three floats per sample.
                    keep &= inputs != null && inputs.Length == size * size * 3;
                    for (int z = 0; z < size && keep; z++) {
                        for (int x = 0; x < size; x++) {
                            int index = (bottom + z) * field.Width + left + x;
                            int at = (z * size + x) * 3;
                            // Equals instead of == so NaN samples match themselves and do not
                            // force a rebuild.
                            if (!inputs[at].Equals(field.Ground[index]) || !inputs[at + 1].Equals(field.Exposure[index]) ||
                                !inputs[at + 2].Equals(field.Biome[index])) {
                                keep = false;
                                break;
                            }
                        }
                        yield return null;
                    }
                    if (!keep) {
                        inputs = new float[size * size * 3];
                        yield return null;
                        for (int z = 0; z < size; z++) {
                            for (int x = 0; x < size; x++) {
                                int index = (bottom + z) * field.Width + left + x;
                                int at = (z * size + x) * 3;
                                inputs[at] = field.Ground[index];
                                inputs[at + 1] = field.Exposure[index];
                                inputs[at + 2] = field.Biome[index];
                            }
                            yield return null;
                        }
                    }
                }
                int detail = Detail(src, previous);
                // Unchanged inputs, material and detail just re-show the existing cover.
                if (keep && previous.Material == desired[src] && detail == previous.Requested) {
                    previous.Renderer.enabled = true;
                    continue;
                }
                var entry = new Owned {
                    Cover = previous?.Cover, Renderer = previous?.Renderer, Material = desired[src],
                    Inputs = inputs, Tile = keep ? previous.Tile : new(), Requested = detail };
                pending = entry;
                // Prepare runs at most once per build, before the first chunk whose inputs
                // changed.
                if (!keep && !prepared) {
                    var preparation = field.Prepare();
                    while (preparation.MoveNext()) yield return null;
                    prepared = true;
                }
                var generation = field.Build(origin, src.m_width, step, mesh => entry.Snow = mesh, detail, entry.Tile);
                try {
                    while (generation.MoveNext()) yield return generation.Current;
                } finally {
                    (generation as IDisposable)?.Dispose();
                }
                if (!src || !entry.Material || src.HaveQueuedRebuild() ||
                    selection != null && (!selection.TryGetValue(src, out var current) || current != entry.Material)) {
                    // Current native arrays are newer. Keep the old visible pair and
                    // discard this patch; the scan converges from the final state.
                    dirty = true;
                    if (entry.Snow) UnityEngine.Object.Destroy(entry.Snow);
                    pending = null;
                    continue;
                }
                // The old mesh is destroyed only once the new one is accepted.
                if (owned.TryGetValue(src, out var old) && old.Snow) UnityEngine.Object.Destroy(old.Snow);
                if (!entry.Renderer) {
                    if (entry.Cover) UnityEngine.Object.Destroy(entry.Cover);
                    var original = src.GetComponent<MeshRenderer>();
                    // A child on the chunk's layer with the native renderer's shadow and probe
                    // settings.
                    entry.Cover = new GameObject(CoverName) { layer = src.gameObject.layer };
                    entry.Cover.transform.SetParent(src.transform, false);
                    entry.Cover.AddComponent<MeshFilter>();
                    entry.Renderer = entry.Cover.AddComponent<MeshRenderer>();
                    if (original) {
                        entry.Renderer.shadowCastingMode = original.shadowCastingMode;
                        entry.Renderer.receiveShadows = original.receiveShadows;
                        entry.Renderer.lightProbeUsage = original.lightProbeUsage;
                        entry.Renderer.reflectionProbeUsage = original.reflectionProbeUsage;
                    }
                }
                entry.Cover.GetComponent<MeshFilter>().sharedMesh = entry.Snow;
                entry.Renderer.sharedMaterial = entry.Material;
                entry.Renderer.enabled = true;
                owned[src] = entry;
                pending = null;
                latestField = field;
                // Passing true frees the CPU copy of the mesh and makes it unreadable from script.
                if (!WeatherDiagnostics.SnowKeepMeshData) entry.Snow.UploadMeshData(true);
            }
            // Also set when every chunk was skipped, so later detail-only builds reuse this read.
            latestField = field;
        } finally {
            buildingChunk = null;
            // Pending is set only if generation was cancelled or threw before the mesh was
            // accepted.
            if (pending != null && pending.Snow) UnityEngine.Object.Destroy(pending.Snow);
        }
    }
    private bool ChangedNear(Heightmap h) {
        // Any recorded edit on the chunk or within Overlaps range of it counts.
        foreach (var other in changedWhileReading) if (other == h || Overlaps(h, other)) return true;
        return false;
    }
    private static void Release(Owned e) {
        if (e.Cover) UnityEngine.Object.Destroy(e.Cover);
        if (e.Snow) UnityEngine.Object.Destroy(e.Snow);
    }
    /// <summary>
    /// Cancels any running build, stops the worker and destroys all covers; dirty is set so a later
    /// Scan rebuilds from scratch.
    /// </summary>
    public void Dispose() {
        (building as IDisposable)?.Dispose();
        building = null;
        reading = false;
        changedWhileReading.Clear();
        workspace.Stop();
        foreach (var e in owned.Values) Release(e);
        owned.Clear();
        selection = null;
        latestField = null;
        dirty = true;
    }
}
