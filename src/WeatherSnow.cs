/*
 * Finds mountain-biome rock renderers and nearby mountain terrain chunks, swaps their materials
 * for snow-surface materials, and builds snow-cap meshes on rocks over several frames.
 * SnowSceneIndex collects candidate rock renderers from the network scene's view registry in small
 * time-sliced batches, and its Nearby method merges them with mountain heightmaps into one list
 * sorted by distance. SnowSurfaces.Scan works through that list in three ways: it restores entries
 * that went out of range or became invalid, it picks snowy terrain chunks to hand to TerrainSnow,
 * and it queues rock renderers for cap building. Update then splits a shared 2 ms budget per frame
 * between TerrainSnow and the cap coroutine, whose callback installs the replacement materials.
 * Replacement materials are cached per source material and destroyed once nothing uses them, and
 * Dispose puts every swapped material back.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using HarmonyLib;
using UnityEngine;

namespace WeatherOverhaul;

/// <summary>
/// Keeps rock renderers grouped by their network view, so all of a view's renderers can be dropped
/// together. Update must keep being called for queued views to be processed.
/// </summary>
internal sealed class SnowSceneIndex
{
    /// <summary>
    /// SquaredDistance is measured from the renderer's bounds centre. The thresholds 16900 and
    /// 25600 therefore correspond to 130 and 160 units.
    /// </summary>
    public struct Near
    {
        public MeshRenderer Renderer;
        public float SquaredDistance;
    }

    /// <summary>
    /// Private registry of live views, read by reflection whenever the scene instance changes.
    /// Update throws if the field or its value can't be read as a ZDO-to-view dictionary.
    /// </summary>
    private static readonly System.Reflection.FieldInfo Instances = AccessTools.Field(typeof(ZNetScene), "m_instances");
    private static readonly Comparison<Near> closer = (Near a, Near b) => a.SquaredDistance.CompareTo(b.SquaredDistance);

    /// <summary>
    /// Renderers accepted the last time each view was processed. A view with no accepted renderer
    /// has no key here.
    /// </summary>
    private readonly Dictionary<ZNetView, List<MeshRenderer>> roots = new();
    private readonly Queue<ZNetView> pending = new();
    /// <summary>
    /// Mirrors pending, so a view waits in the queue at most once until it is dequeued.
    /// </summary>
    private readonly HashSet<ZNetView> queued = new();
    /// <summary>
    /// Flat set of every accepted renderer across all views. Remove keeps it in step with roots.
    /// </summary>
    private readonly HashSet<MeshRenderer> rocks = new();
    /// <summary>
    /// Reused result list: whatever Nearby returned is overwritten by the next call.
    /// </summary>
    private readonly List<Near> nearby = [];
    private readonly List<MeshRenderer> found = [];
    private readonly List<Material> materials = [];
    /// <summary>
    /// Caches the rock test per material, together with the shader seen at test time, so a shader
    /// swap forces a re-test.
    /// </summary>
    private readonly Dictionary<Material, KeyValuePair<Shader, bool>> rockMaterial = new();
    private ZNetScene owner;
    public int Count => rocks.Count;

    public void Enqueue(ZNetView view)
    {
        if (view && queued.Add(view)) pending.Enqueue(view);
    }

    public void Remove(ZNetView view)
    {
        // Uses a plain null check rather than Unity's destroyed check, so a destroyed view can
        // still have its renderers removed.
        if (view is null) return;
        if (roots.TryGetValue(view, out List<MeshRenderer> old))
        {
            foreach (MeshRenderer renderer in old) rocks.Remove(renderer);
            roots.Remove(view);
        }
    }

    public void Update()
    {
        ZNetScene current = ZNetScene.instance;
        // Any change of scene instance, including the scene becoming null, wipes the index and
        // requeues every registered view.
        if (owner != current)
        {
            Clear();
            owner = current;
            if (current)
            {
                var instances = Instances?.GetValue(current) as Dictionary<ZDO, ZNetView>
                    ?? throw new InvalidOperationException("Native scene registry unavailable");
                foreach (ZNetView view in instances.Values) Enqueue(view);
            }
        }

        // Processes at most 32 views per call and stops once about 0.5 ms has elapsed. Because the
        // elapsed time is checked before any work, at least one queued view is always handled.
        long deadline = Stopwatch.GetTimestamp();
        for (int guard = 0; guard < 32 && pending.Count > 0 &&
                            (Stopwatch.GetTimestamp() - deadline) * 1000.0 / Stopwatch.Frequency < 0.5; guard++)
        {
            ZNetView view = pending.Dequeue();
            queued.Remove(view);
            // The previous list is read before Remove discards it. As a result, a renderer
            // accepted earlier stays accepted even after its materials stop passing
            // IsRockMaterial, for example once snow replacements are swapped in.
            roots.TryGetValue(view, out List<MeshRenderer> existing);
            Remove(view);
            if (!view) continue;

            List<MeshRenderer> accepted = null;
            view.GetComponentsInChildren(true, found);
            foreach (MeshRenderer renderer in found)
            {
                // Renderers under a nested view are skipped here and left to that view's own
                // processing.
                if (renderer.GetComponentInParent<ZNetView>() != view) continue;
                bool previous = existing != null && existing.Contains(renderer);
                renderer.GetSharedMaterials(materials);
                foreach (Material material in materials) if (IsRockMaterial(material)) previous = true;
                // A renderer is kept only if it is, or was, a rock, its name lacks the
                // WeatherOverhaul snow prefix, and its bounds centre lies in the Mountain biome.
                // Without a WorldGenerator, nothing is accepted.
                if (!previous || renderer.name.StartsWith("WeatherOverhaul snow", StringComparison.Ordinal) ||
                    WorldGenerator.instance == null ||
                    WorldGenerator.instance.GetBiome(renderer.bounds.center) != Heightmap.Biome.Mountain) continue;
                (accepted ??= []).Add(renderer);
                rocks.Add(renderer);
            }
            // A view with nothing accepted gets no roots entry, since Remove has already cleared
            // it.
            if (accepted != null) roots[view] = accepted;
        }
    }

    /// <summary>
    /// Matches the StaticRock shader plus one of three material names. The result is re-evaluated
    /// only when the material's shader object changes.
    /// </summary>
    public bool IsRockMaterial(Material material)
    {
        if (!material) return false;
        Shader shader = material.shader;
        if (rockMaterial.TryGetValue(material, out KeyValuePair<Shader, bool> cached) && ReferenceEquals(cached.Key, shader))
            return cached.Value;
        bool result = shader && shader.name == "Custom/StaticRock" && (material.name == "rock1_mountain" ||
            material.name == "Rocks_4_roughness" || material.name == "Rocks_3_roughness");
        rockMaterial[material] = new(shader, result);
        return result;
    }

    /// <summary>
    /// Returns active rock renderers within 130 units of center, plus active non-distant-LOD
    /// heightmaps containing Mountain biome within 160 units, closest first. For example, something
    /// 140 units away has squared distance 19600: a rock there is dropped, but a terrain chunk is
    /// kept. The returned list is shared, so callers must finish with it before calling again.
    /// </summary>
    public IReadOnlyList<Near> Nearby(Vector3 center)
    {
        nearby.Clear();
        foreach (MeshRenderer renderer in rocks)
        {
            if (!renderer || !renderer.gameObject.activeInHierarchy) continue;
            Vector3 offset = renderer.bounds.center - center;
            float distance = offset.sqrMagnitude;
            if (distance <= 16900f) nearby.Add(new Near { Renderer = renderer, SquaredDistance = distance });
        }
        foreach (Heightmap terrain in Heightmap.GetAllHeightmaps())
        {
            if (!terrain || terrain.IsDistantLod || !terrain.HaveBiome(Heightmap.Biome.Mountain)) continue;
            MeshRenderer renderer = terrain.GetComponent<MeshRenderer>();
            if (!renderer || !renderer.gameObject.activeInHierarchy) continue;
            Vector3 offset = renderer.bounds.center - center;
            float distance = offset.sqrMagnitude;
            if (distance <= 25600f) nearby.Add(new Near { Renderer = renderer, SquaredDistance = distance });
        }
        nearby.Sort(closer);
        return nearby;
    }

    public void Clear()
    {
        // Resetting owner makes the next Update treat the scene as new and requeue every view of
        // the current scene, if one exists.
        owner = null;
        roots.Clear();
        rocks.Clear();
        pending.Clear();
        queued.Clear();
        nearby.Clear();
        rockMaterial.Clear();
    }
}

/// <summary>
/// Owns the snow replacement materials, the per-rock cap builds and one TerrainSnow. Scan decides
/// what should be snowy around a point, Update does the budgeted building, and Dispose undoes every
/// material swap.
/// </summary>
internal sealed class SnowSurfaces : IDisposable
{
    private readonly SnowSceneIndex scene;
    private readonly SnowCapGeometry.Workspace capWorkspace;
    private readonly TerrainSnow terrainSnow;
    private readonly Shader shader;
    private readonly Texture field, albedo, normal, rough;
    /// <summary>
    /// Renderers whose materials are currently swapped, each with its original array, its swapped
    /// array and its cap.
    /// </summary>
    private readonly Dictionary<MeshRenderer, Entry> entries = new();
    /// <summary>
    /// Maps each source material to its replacement. Both terrain and rock replacements live here,
    /// and Scan prunes the unused ones.
    /// </summary>
    private readonly Dictionary<Material, Material> materials = new();
    private readonly Queue<MeshRenderer> pending = new();
    /// <summary>
    /// Renderers that are queued or being built, so Scan never queues one twice. The build callback
    /// clears the entry.
    /// </summary>
    private readonly HashSet<MeshRenderer> scheduled = new();
    /// <summary>
    /// Unscaled time before which a renderer whose cap failed may not be queued again; positive
    /// infinity means never.
    /// </summary>
    private readonly Dictionary<MeshRenderer, float> rejected = new();
    private readonly List<Material> materialScratch = [];
    private static readonly List<Color> colorScratch = [];
    private readonly List<MeshRenderer> rendererScratch = [];
    private readonly List<Heightmap> chunkScratch = [];
    private readonly List<Material> keyScratch = [];
    private readonly HashSet<Material> used = new();
    /// <summary>
    /// Cached SnowBiome result per chunk. TerrainChanged and the removal of destroyed chunks evict
    /// entries.
    /// </summary>
    private readonly Dictionary<Heightmap, bool> snowBiome = new();
    /// <summary>
    /// The running cap coroutine and the renderer it is building for. Disposing the coroutine
    /// aborts the build.
    /// </summary>
    private IEnumerator building;
    private MeshRenderer buildingFor;
    private Material capMaterial;
    private Shader heightmapShader;
    private const double FrameBudgetMs = 2;
    private readonly SnowSupport visibleSupport;
    /// <summary>
    /// When false, the next Scan aborts the current build, empties the queue and restores every
    /// entry.
    /// </summary>
    public bool CapsAllowed = true;
    public float GroundSurface(Vector3 position, float nativeHeight) => terrainSnow.SurfaceHeight(position, nativeHeight);
    public int TerrainCount => terrainSnow.Count;
    public void TerrainChanged(Heightmap changed, bool heights)
    {
        // The biome test reads mesh colours, so a changed chunk loses its cached answer before
        // TerrainSnow invalidates it.
        snowBiome.Remove(changed);
        terrainSnow.Invalidate(changed, heights);
    }

    public int Count => entries.Count;
    /// <summary>
    /// Both queries walk all entries on every call. MaxColliderDifference returns 0 when there are
    /// no caps.
    /// </summary>
    public int CapCount => entries.Values.Count(e => e.Cap != null);
    public float MaxColliderDifference => entries.Values.Where(e => e.Cap != null)
        .Select(e => e.Cap.ColliderDifference).DefaultIfEmpty(0).Max();

    private sealed class Entry
    {
        public Material[] Original;
        public Material[] Replacement;
        public RockSnowCap Cap;
    }

    /// <summary>
    /// Throws if the snow shader is missing or unsupported, or if any of the four textures is
    /// absent. The support shader is not checked here.
    /// </summary>
    public SnowSurfaces(ShaderLibrary library, SnowSceneIndex scene, SnowCapGeometry.Workspace capWorkspace,
                        TerrainSnow.Buffers terrainBuffers)
    {
        this.scene = scene;
        this.capWorkspace = capWorkspace;
        terrainSnow = new TerrainSnow(terrainBuffers);
        shader = library.Find("Hidden/WeatherOverhaul/SnowSurface");
        visibleSupport = new SnowSupport(library.Find("Hidden/WeatherOverhaul/SnowSupport"));
        field = library.FindTexture("SnowField");
        albedo = library.FindTexture("snow_02_diff_2k");
        normal = library.FindTexture("snow_02_nor_gl_2k");
        rough = library.FindTexture("snow_02_rough_2k");
        if (!shader || !shader.isSupported || !field || !albedo || !normal || !rough)
            throw new InvalidOperationException("Snow surface assets missing or unsupported");
    }

    public void Scan(Vector3 center)
    {
        rendererScratch.Clear();
        // Forgets rejections for renderers that are destroyed or beyond 160 units, so they get a
        // fresh attempt when approached again.
        foreach (MeshRenderer renderer in rejected.Keys)
        {
            if (!renderer || (renderer.bounds.center - center).sqrMagnitude > 25600f) rendererScratch.Add(renderer);
        }
        foreach (MeshRenderer renderer in rendererScratch) rejected.Remove(renderer);
        if (!CapsAllowed)
        {
            (building as IDisposable)?.Dispose();
            building = null;
            buildingFor = null;
            pending.Clear();
            scheduled.Clear();
        }
        rendererScratch.Clear();
        // Entries are restored only beyond 160 units, while new rocks are queued only within 130.
        // This gap keeps a rock near the boundary from being rebuilt over and over.
        foreach (KeyValuePair<MeshRenderer, Entry> pair in entries)
        {
            if (!CapsAllowed || !pair.Key || (pair.Key.bounds.center - center).sqrMagnitude > 25600f ||
                pair.Value.Cap != null && !pair.Value.Cap.Valid(pair.Key)) rendererScratch.Add(pair.Key);
        }
        foreach (MeshRenderer renderer in rendererScratch)
        {
            Restore(renderer, entries[renderer]);
            entries.Remove(renderer);
        }

        IReadOnlyList<SnowSceneIndex.Near> nearby = scene.Nearby(center);
        var wanted = new Dictionary<Heightmap, Material>();
        chunkScratch.Clear();
        foreach (Heightmap heightmap in snowBiome.Keys) if (!heightmap) chunkScratch.Add(heightmap);
        foreach (Heightmap heightmap in chunkScratch) snowBiome.Remove(heightmap);
        foreach (SnowSceneIndex.Near near in nearby)
        {
            MeshRenderer renderer = near.Renderer;
            renderer.GetSharedMaterials(materialScratch);
            // If other code changed a prepared renderer's materials, the entry is undone and the
            // renderer is re-read from its current materials.
            if (entries.TryGetValue(renderer, out Entry prepared))
            {
                if (materialScratch.SequenceEqual(prepared.Replacement)) continue;
                Restore(renderer, prepared);
                entries.Remove(renderer);
                renderer.GetSharedMaterials(materialScratch);
            }

            Heightmap heightmap = renderer.GetComponent<Heightmap>();
            if (heightmap)
            {
                // Applies the same gap to terrain: a chunk TerrainSnow already owns stays until
                // 160 units, while a new chunk must be within 130.
                if (near.SquaredDistance > (terrainSnow.Owns(heightmap) ? 25600 : 16900)) continue;
                Material terrain = null;
                foreach (Material material in materialScratch) if (IsHeightmapMaterial(material)) { terrain = material; break; }
                MeshFilter sourceTerrain = renderer.GetComponent<MeshFilter>();
                if (!heightmap.IsDistantLod && terrain && sourceTerrain && sourceTerrain.sharedMesh)
                {
                    // The SnowBiome result is computed once per chunk and cached until the chunk
                    // changes or is destroyed.
                    if (!snowBiome.TryGetValue(heightmap, out bool snowy))
                        snowBiome.Add(heightmap, snowy = SnowBiome(sourceTerrain.sharedMesh));
                    if (snowy)
                    {
                        if (!materials.TryGetValue(terrain, out Material replacement))
                        {
                            replacement = Create(terrain, terrain, true);
                            materials.Add(terrain, replacement);
                        }
                        wanted[heightmap] = replacement;
                    }
                }
                continue;
            }
            if (!CapsAllowed || near.SquaredDistance > 16900f) continue;
            bool rock = false;
            foreach (Material material in materialScratch)
            {
                if (scene.IsRockMaterial(material)) { rock = true; break; }
            }
            // A rock is queued only if it is enabled, not already scheduled, and either never
            // rejected or past its retry time.
            if (rock && renderer.enabled && !scheduled.Contains(renderer) &&
                (!rejected.TryGetValue(renderer, out float retry) || Time.unscaledTime >= retry))
            {
                pending.Enqueue(renderer);
                scheduled.Add(renderer);
            }
        }

        // On every Scan, each replacement's _PaintMask is copied from its source's current
        // _ClearedMaskTex, so a new mask on the source carries over.
        foreach (KeyValuePair<Material, Material> pair in materials)
        {
            if (pair.Key && pair.Key.HasProperty("_ClearedMaskTex"))
                pair.Value.SetTexture("_PaintMask", pair.Key.GetTexture("_ClearedMaskTex"));
        }
        // Replacements used by no entry and no wanted chunk are destroyed. The shared cap material
        // isn't in this dictionary, so it survives.
        used.Clear();
        foreach (Entry entry in entries.Values) used.UnionWith(entry.Replacement);
        used.UnionWith(wanted.Values);
        keyScratch.Clear();
        foreach (KeyValuePair<Material, Material> pair in materials) if (!used.Contains(pair.Value)) keyScratch.Add(pair.Key);
        foreach (Material replacement in keyScratch)
        {
            UnityEngine.Object.Destroy(materials[replacement]);
            materials.Remove(replacement);
        }

        terrainSnow.Scan(wanted, center);
    }

    public void Update(Vector3 center)
    {
        // Caps are synced before the deadline is taken, so syncing doesn't count against the 2 ms
        // budget.
        foreach (KeyValuePair<MeshRenderer, Entry> pair in entries) pair.Value.Cap?.Sync(pair.Key);
        long deadline = Stopwatch.GetTimestamp() + (long)(FrameBudgetMs * Stopwatch.Frequency / 1000.0);
        // Terrain and cap building share one frame budget and alternate which goes first.
        bool terrainFirst = (Time.frameCount & 1) == 1 && !terrainSnow.Urgent;
        // When terrainFirst is true, terrain runs after BuildCaps. Terrain therefore leads on even
        // frames and whenever terrainSnow.Urgent is set; otherwise caps lead.
        if (!terrainFirst) terrainSnow.Update(deadline);
        BuildCaps(center, deadline);
        if (terrainFirst) terrainSnow.Update(deadline);
    }
    /// <summary>
    /// Each pass either discards a stale queued renderer or advances the current coroutine one
    /// step. There are at most 8 passes, and only before the deadline, so one cap spreads over many
    /// frames.
    /// </summary>
    private void BuildCaps(Vector3 center, long deadline)
    {
        for (int safety = 0; safety < 8 && Stopwatch.GetTimestamp() < deadline; safety++)
        {
            if (building == null)
            {
                if (pending.Count == 0) break;
                MeshRenderer renderer = pending.Dequeue();
                // Renderers that drifted past 130 units or already have an entry are unscheduled
                // without being built.
                if (!renderer || (renderer.bounds.center - center).sqrMagnitude > 16900f || entries.ContainsKey(renderer))
                {
                    scheduled.Remove(renderer);
                    continue;
                }
                Material[] original = renderer.sharedMaterials;
                Material source = original.FirstOrDefault(m => m && m.shader && m.shader.name == "Custom/StaticRock");
                if (!source)
                {
                    scheduled.Remove(renderer);
                    continue;
                }
                // A single cap material is made from the first rock's source material and reused
                // for every later cap, so its copied textures come from that first rock.
                if (!capMaterial)
                {
                    capMaterial = Create(source, source, false);
                    capMaterial.name = "WeatherOverhaul snow cap";
                    capMaterial.SetFloat("_SnowCap", 1f);
                }
                buildingFor = renderer;
                building = RockSnowCap.Create(renderer, capMaterial, visibleSupport, capWorkspace, (cap, refused) =>
                {
                    scheduled.Remove(renderer);
                    if (cap == null)
                    {
                        // A refused cap is never retried. Any other failure allows a retry after
                        // 30 seconds: failing at time 100 lets Scan requeue the rock from time
                        // 130.
                        if (renderer) rejected[renderer] = refused ? float.PositiveInfinity : Time.unscaledTime + 30f;
                        return;
                    }
                    // A cap finished for a destroyed renderer, or one whose materials changed
                    // during the build, is disposed instead of being applied to a stale layout.
                    if (!renderer || !renderer.sharedMaterials.SequenceEqual(original)) { cap.Dispose(); return; }
                    // Only slots using the StaticRock shader are swapped, each for a cached
                    // replacement with _SnowAmount set to 0. Other slots keep their original
                    // material.
                    var prepared = (Material[])original.Clone();
                    for (int i = 0; i < original.Length; i++)
                    {
                        Material m = original[i];
                        if (!m || !m.shader || m.shader.name != "Custom/StaticRock") continue;
                        if (!materials.TryGetValue(m, out Material replacement))
                        {
                            replacement = Create(m, m, false);
                            replacement.SetFloat("_SnowAmount", 0);
                            materials.Add(m, replacement);
                        }
                        prepared[i] = replacement;
                    }
                    entries.Add(renderer, new Entry { Original = original, Replacement = prepared, Cap = cap });
                    renderer.sharedMaterials = prepared;
                });
            }
            // Once the coroutine finishes, the slot is freed for the next queued renderer.
            if (!building.MoveNext()) { building = null; buildingFor = null; }
        }
    }

    /// <summary>
    /// Removes every trace of the renderer: its rejection, its entry, a running build and its queue
    /// slot. Returns whether anything had to be undone.
    /// </summary>
    public bool BeforeRockRebuild(MeshRenderer renderer)
    {
        if (!renderer) return false;
        bool changed = rejected.Remove(renderer);
        if (entries.TryGetValue(renderer, out Entry entry))
        {
            Restore(renderer, entry);
            entries.Remove(renderer);
            changed = true;
        }
        if (buildingFor == renderer)
        {
            (building as IDisposable)?.Dispose();
            building = null;
            buildingFor = null;
            changed = true;
        }
        if (scheduled.Remove(renderer))
        {
            changed = true;
            // Cycling the queue exactly once removes the renderer and keeps the other renderers in
            // order.
            int count = pending.Count;
            for (int i = 0; i < count; i++)
            {
                MeshRenderer candidate = pending.Dequeue();
                if (candidate != renderer) pending.Enqueue(candidate);
            }
        }
        return changed;
    }

    private bool IsHeightmapMaterial(Material m)
    {
        if (!m) return false;
        Shader s = m.shader;
        if (!s) return false;
        // After the first shader named Custom/Heightmap is found, matching is by reference only,
        // so a different shader object with the same name no longer counts.
        if (heightmapShader) return ReferenceEquals(s, heightmapShader);
        if (s.name != "Custom/Heightmap") return false;
        heightmapShader = s;
        return true;
    }
    /// <summary>
    /// Returns true if any vertex colour has green above 0.12. A mesh without colours yields false.
    /// </summary>
    private static bool SnowBiome(Mesh mesh)
    {
        mesh.GetColors(colorScratch);
        foreach (Color color in colorScratch) if (color.g > 0.12f) return true;
        return false;
    }

    /// <summary>
    /// Copies the rock's textures, gloss, normal strength and colour into a new snow-shader
    /// material, then adds the snow textures and the terrain or rock settings. native supplies only
    /// the name and, for terrain, the paint mask; every caller passes the same material as both
    /// native and rock.
    /// </summary>
    private Material Create(Material native, Material rock, bool terrain)
    {
        var r = new Material(shader) { name = "WeatherOverhaul snow " + native.name };
        foreach (string p in new[] { "_MainTex", "_BumpMap" })
        {
            if (!rock.HasProperty(p)) continue;
            string target = p == "_BumpMap" ? "_RockNormalTex" : p;
            r.SetTexture(target, rock.GetTexture(p));
            r.SetTextureScale(target, rock.GetTextureScale(p));
            r.SetTextureOffset(target, rock.GetTextureOffset(p));
        }
        foreach (string p in new[] { "_Glossiness", "_BumpScale" })
            if (rock.HasProperty(p)) r.SetFloat(p == "_BumpScale" ? "_RockNormalStrength" : p, rock.GetFloat(p));
        if (rock.HasProperty("_Color")) r.SetColor("_Color", rock.GetColor("_Color"));
        r.SetTexture("_SnowField", field);
        r.SetTexture("_SnowAlbedo", albedo);
        r.SetTexture("_SnowNormal", normal);
        r.SetTexture("_SnowRoughMap", rough);
        r.SetFloat("_Terrain", terrain ? 1 : 0);
        r.SetFloat("_TerrainSnowMesh", terrain ? 1 : 0);
        if (!terrain) r.SetFloat("_SnowSlope", .67f);
        if (terrain)
        {
            r.SetFloat("_SnowRoughness", .80f);
            r.SetFloat("_SnowRelief", .45f);
            r.SetFloat("_SnowDetailStrength", .22f);
            r.SetColor("_SnowTint", Color.white);
            r.SetFloat("_TerrainReflectance", .475f);
            r.SetFloat("_SnowSpecular", .039f);
            r.SetFloat("_TerrainGlint", .02f);
            r.SetFloat("_CoverEdge", .35f);
            r.SetFloat("_CoverLift", .11f);
            r.SetTexture("_PaintMask", native.GetTexture("_ClearedMaskTex"));
        }
        return r;
    }
    /// <summary>
    /// The cap is disposed even if the renderer is gone. Only slots that were swapped and still
    /// hold their replacement are reverted, so slot changes made by other code survive.
    /// </summary>
    private static void Restore(MeshRenderer renderer, Entry entry)
    {
        entry.Cap?.Dispose();
        if (!renderer) return;
        Material[] current = renderer.sharedMaterials;
        bool changed = false;
        for (int i = 0; i < current.Length && i < entry.Original.Length; i++)
        {
            if (entry.Replacement[i] != entry.Original[i] && current[i] == entry.Replacement[i])
            {
                current[i] = entry.Original[i];
                changed = true;
            }
        }
        if (changed) renderer.sharedMaterials = current;
    }
    /// <summary>
    /// Entries are restored before the replacement materials are destroyed, so no entry's renderer
    /// is left pointing at a destroyed material.
    /// </summary>
    public void Dispose()
    {
        terrainSnow.Dispose();
        (building as IDisposable)?.Dispose();
        building = null;
        buildingFor = null;
        pending.Clear();
        scheduled.Clear();
        rejected.Clear();
        foreach (KeyValuePair<MeshRenderer, Entry> pair in entries) Restore(pair.Key, pair.Value);
        entries.Clear();
        snowBiome.Clear();
        foreach (Material material in materials.Values) UnityEngine.Object.Destroy(material);
        materials.Clear();
        if (capMaterial) UnityEngine.Object.Destroy(capMaterial);
        visibleSupport.Dispose();
    }
}
