// Stand-in for the game's terrain and world generation (Heightmap, TerrainLod, WorldGenerator, BiomeSector,
// World), for building and running WeatherOverhaul off the game: a seeded noise world whose chunks build their
// heights and render mesh from the generator.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public class World
{
    public string m_name = "";
    public string m_seedName = "";
    public int m_seed;

    public World() { }

    public World(string name, string seedName)
    {
        m_name = name;
        m_seedName = seedName;
        m_seed = seedName.GetStableHashCode();
    }
}

// A stretch of one biome: the world is cut into square sectors, and a sector is one biome within one square.
public class BiomeSector
{
    public Heightmap.Biome Biome { get; }
    public Vector2Int Cell { get; }

    public BiomeSector(Heightmap.Biome biome, Vector2Int cell)
    {
        Biome = biome;
        Cell = cell;
    }

    public override string ToString() => Biome + " " + Cell;
}

public class WorldGenerator
{
    public const float WorldRadius = 10000f;
    public const float SectorSize = 1024f;

    private static WorldGenerator s_instance;
    public static WorldGenerator instance => s_instance;

    private readonly World m_world;
    private readonly float m_offset0, m_offset1, m_offset2;
    private readonly Dictionary<(Heightmap.Biome, Vector2Int), BiomeSector> m_sectors = new Dictionary<(Heightmap.Biome, Vector2Int), BiomeSector>();

    public WorldGenerator(World world)
    {
        m_world = world;
        var rng = new System.Random(world.m_seed);
        m_offset0 = rng.Next(-10000, 10000);
        m_offset1 = rng.Next(-10000, 10000);
        m_offset2 = rng.Next(-10000, 10000);
    }

    public static void Initialize(World world) => s_instance = new WorldGenerator(world);

    public static void Deinitialize() => s_instance = null;

    public World GetWorld() => m_world;

    private static float WaterLevel => ZoneSystem.instance != null ? ZoneSystem.instance.m_waterLevel : 30f;

    public float GetHeight(float wx, float wz)
    {
        float broad = Noise((wx + m_offset0) * 0.0015f, (wz + m_offset1) * 0.0015f);
        float detail = Noise((wx + m_offset1) * 0.02f, (wz + m_offset2) * 0.02f);
        float h = WaterLevel - 12f + broad * 60f + detail * 4f;
        if (broad > 0.7f) h += (broad - 0.7f) * 700f;
        float edge = Mathf.Sqrt(wx * wx + wz * wz) - (WorldRadius - 500f);
        if (edge > 0f) h -= edge * 0.2f;
        return h;
    }

    public Heightmap.Biome GetBiome(Vector3 point) => GetBiome(point.x, point.z);

    public Heightmap.Biome GetBiome(float wx, float wz, float oceanLevel = 0.02f, bool waterAlwaysOcean = false)
    {
        if (IsAshlands(wx, wz)) return Heightmap.Biome.AshLands;
        if (IsDeepnorth(wx, wz)) return Heightmap.Biome.DeepNorth;
        float height = GetHeight(wx, wz);
        // Heights are counted in 200 m from 10 m below the sea, as the game's base height is.
        float baseHeight = (height - WaterLevel + 10f) / 200f;
        if (baseHeight <= oceanLevel || (waterAlwaysOcean && height < WaterLevel)) return Heightmap.Biome.Ocean;
        if (height > WaterLevel + 100f) return Heightmap.Biome.Mountain;
        float r = Mathf.Sqrt(wx * wx + wz * wz);
        float n = Noise((wx + m_offset2) * 0.001f, (wz + m_offset0) * 0.001f);
        if (r < 1200f) return Heightmap.Biome.Meadows;
        if (r < 3500f)
        {
            if (n > 0.62f && height < WaterLevel + 6f) return Heightmap.Biome.Swamp;
            return n > 0.42f ? Heightmap.Biome.BlackForest : Heightmap.Biome.Meadows;
        }
        if (r < 6000f)
        {
            if (n > 0.65f && height < WaterLevel + 6f) return Heightmap.Biome.Swamp;
            return n > 0.5f ? Heightmap.Biome.BlackForest : Heightmap.Biome.Plains;
        }
        return n > 0.45f ? Heightmap.Biome.Mistlands : Heightmap.Biome.Plains;
    }

    public BiomeSector GetBiomeSector(Vector3 point, bool waterAlwaysOcean)
    {
        Heightmap.Biome biome = GetBiome(point.x, point.z, 0.02f, waterAlwaysOcean);
        var cell = new Vector2Int(Mathf.FloorToInt(point.x / SectorSize), Mathf.FloorToInt(point.z / SectorSize));
        if (!m_sectors.TryGetValue((biome, cell), out BiomeSector sector))
            m_sectors[(biome, cell)] = sector = new BiomeSector(biome, cell);
        return sector;
    }

    // The far south burns and the far north freezes: two discs off the world's middle.
    public static bool IsAshlands(float x, float y)
    {
        float dx = x, dy = y + 4000f;
        return Mathf.Sqrt(dx * dx + dy * dy) > 12000f;
    }

    public static bool IsDeepnorth(float x, float y)
    {
        float dx = x, dy = y - 4000f;
        return Mathf.Sqrt(dx * dx + dy * dy) > 12000f;
    }

    // Above 1 is forest, below it open ground.
    public static float GetForestFactor(Vector3 pos)
    {
        float o = s_instance != null ? s_instance.m_offset1 : 0f;
        return Noise((pos.x + o) * 0.01f, (pos.z - o) * 0.01f) * 2f;
    }

    // Smooth value noise in 0..1 on a hashed lattice.
    private static float Noise(float x, float z)
    {
        int ix = Mathf.FloorToInt(x), iz = Mathf.FloorToInt(z);
        float fx = x - ix, fz = z - iz;
        fx = fx * fx * (3f - 2f * fx);
        fz = fz * fz * (3f - 2f * fz);
        float a = Lattice(ix, iz), b = Lattice(ix + 1, iz), c = Lattice(ix, iz + 1), d = Lattice(ix + 1, iz + 1);
        return Mathf.Lerp(Mathf.Lerp(a, b, fx), Mathf.Lerp(c, d, fx), fz);
    }

    private static float Lattice(int x, int z)
    {
        uint h = unchecked((uint)x * 374761393u + (uint)z * 668265263u);
        h = (h ^ (h >> 13)) * 1274126177u;
        h ^= h >> 16;
        return (h & 0xFFFFFF) / (float)0xFFFFFF;
    }
}

public class Heightmap : MonoBehaviour
{
    [Flags]
    public enum Biome
    {
        None = 0,
        Meadows = 1,
        Swamp = 2,
        Mountain = 4,
        BlackForest = 8,
        Plains = 16,
        AshLands = 32,
        DeepNorth = 64,
        Ocean = 256,
        Mistlands = 512,
    }

    private enum RegenRequest
    {
        None,
        Full,
        PaintOnly,
    }

    private static readonly List<Heightmap> s_heightmaps = new List<Heightmap>();

    public int m_width = 32;
    public float m_scale = 1f;
    public Material m_material;
    public bool m_isDistantLod;

    private float[] m_heights;
    private float[] m_levelDelta;
    private readonly Biome[] m_cornerBiomes = new Biome[4];
    private Mesh m_renderMesh;
    private bool m_dirty;
    private RegenRequest m_regenRequest;

    public bool IsDistantLod => m_isDistantLod;

    private void Awake()
    {
        s_heightmaps.Add(this);
    }

    private void Start()
    {
        if (m_heights == null) Regenerate();
    }

    private void Update()
    {
        if (m_dirty) Regenerate();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void OnDestroy()
    {
        s_heightmaps.Remove(this);
        if (m_renderMesh != null) Destroy(m_renderMesh);
    }

    public static List<Heightmap> GetAllHeightmaps() => s_heightmaps;

    // Asks for a rebuild, now or at the next update; a paint-only request keeps the heights.
    public void Poke(bool delayed, bool paintOnly = false)
    {
        m_regenRequest = paintOnly && !(m_dirty && m_regenRequest == RegenRequest.Full) ? RegenRequest.PaintOnly : RegenRequest.Full;
        if (delayed) m_dirty = true;
        else Regenerate();
    }

    // Raises (or with a negative delta lowers) the ground at one sample; the chunk rebuilds at its next update.
    public void RaiseGround(int x, int z, float delta)
    {
        int n = m_width + 1;
        if (m_levelDelta == null || m_levelDelta.Length != n * n) m_levelDelta = new float[n * n];
        m_levelDelta[z * n + x] += delta;
        Poke(true);
    }

    public bool HaveQueuedRebuild() => m_dirty;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Regenerate()
    {
        m_dirty = false;
        int n = m_width + 1;
        if (m_heights == null || m_heights.Length != n * n || m_regenRequest != RegenRequest.PaintOnly) BuildHeights();
        // Only the render mesh is rebuilt here. This stub builds no collision mesh for the chunk,
        // unlike the game's heightmap, which also gives its terrain a mesh collider. So physics
        // raycasts and colliders meet no ground on these chunks, and ground height must be read
        // through GetHeight or GetWorldHeight instead.
        RebuildRenderMesh();
    }

    private void BuildHeights()
    {
        int n = m_width + 1;
        m_heights = new float[n * n];
        if (m_levelDelta != null && m_levelDelta.Length != n * n) m_levelDelta = null;
        Vector3 corner = Corner();
        WorldGenerator gen = WorldGenerator.instance;
        for (int z = 0; z < n; z++)
            for (int x = 0; x < n; x++)
            {
                float wx = corner.x + x * m_scale, wz = corner.z + z * m_scale;
                float h = gen != null ? gen.GetHeight(wx, wz) : corner.y;
                m_heights[z * n + x] = h - transform.position.y + (m_levelDelta != null ? m_levelDelta[z * n + x] : 0f);
            }
        float far = m_width * m_scale;
        m_cornerBiomes[0] = BiomeAt(corner.x, corner.z);
        m_cornerBiomes[1] = BiomeAt(corner.x + far, corner.z);
        m_cornerBiomes[2] = BiomeAt(corner.x, corner.z + far);
        m_cornerBiomes[3] = BiomeAt(corner.x + far, corner.z + far);
    }

    private static Biome BiomeAt(float x, float z) => WorldGenerator.instance != null ? WorldGenerator.instance.GetBiome(x, z) : Biome.Meadows;

    // One vertex per sample, the biome in its colour (the snowy biomes in green), drawn by the chunk's renderer.
    private void RebuildRenderMesh()
    {
        int n = m_width + 1;
        float half = m_width * m_scale * 0.5f;
        Vector3 corner = Corner();
        var vertices = new Vector3[n * n];
        var colors = new Color[n * n];
        var uvs = new Vector2[n * n];
        for (int z = 0; z < n; z++)
            for (int x = 0; x < n; x++)
            {
                int i = z * n + x;
                vertices[i] = new Vector3(x * m_scale - half, m_heights[i], z * m_scale - half);
                colors[i] = GetBiomeColor(BiomeAt(corner.x + x * m_scale, corner.z + z * m_scale));
                uvs[i] = new Vector2(x / (float)m_width, z / (float)m_width);
            }
        var triangles = new int[m_width * m_width * 6];
        int t = 0;
        for (int z = 0; z < m_width; z++)
            for (int x = 0; x < m_width; x++)
            {
                int i = z * n + x;
                triangles[t++] = i; triangles[t++] = i + n; triangles[t++] = i + 1;
                triangles[t++] = i + 1; triangles[t++] = i + n; triangles[t++] = i + n + 1;
            }
        if (m_renderMesh == null) m_renderMesh = new Mesh { name = "Heightmap" };
        m_renderMesh.Clear();
        m_renderMesh.vertices = vertices;
        m_renderMesh.colors = colors;
        m_renderMesh.uv = uvs;
        m_renderMesh.triangles = triangles;
        m_renderMesh.RecalculateNormals();
        m_renderMesh.RecalculateBounds();

        MeshFilter filter = GetComponent<MeshFilter>();
        if (filter == null) filter = gameObject.AddComponent<MeshFilter>();
        filter.sharedMesh = m_renderMesh;
        MeshRenderer renderer = GetComponent<MeshRenderer>();
        if (renderer == null) renderer = gameObject.AddComponent<MeshRenderer>();
        if (m_material != null && renderer.sharedMaterial != m_material) renderer.sharedMaterial = m_material;
    }

    public static Color GetBiomeColor(Biome biome)
    {
        switch (biome)
        {
            case Biome.Swamp: return new Color(1f, 0f, 0f, 0f);
            case Biome.Mountain: return new Color(0f, 1f, 0f, 0f);
            case Biome.BlackForest: return new Color(0f, 0f, 1f, 0f);
            case Biome.Plains: return new Color(0f, 0f, 0f, 1f);
            case Biome.AshLands: return new Color(1f, 0f, 0f, 1f);
            case Biome.DeepNorth: return new Color(0f, 1f, 0f, 1f);
            case Biome.Mistlands: return new Color(0f, 0f, 1f, 1f);
            default: return new Color(0f, 0f, 0f, 0f);
        }
    }

    private Vector3 Corner()
    {
        Vector3 p = transform.position;
        float half = m_width * m_scale * 0.5f;
        return new Vector3(p.x - half, p.y, p.z - half);
    }

    public float GetHeight(int x, int y)
    {
        if (m_heights == null) return 0f;
        int n = m_width + 1;
        x = Mathf.Clamp(x, 0, m_width);
        y = Mathf.Clamp(y, 0, m_width);
        return m_heights[y * n + x];
    }

    // The ground's world height at a point on this chunk, between its four nearest samples.
    public bool GetWorldHeight(Vector3 worldPos, out float height)
    {
        height = 0f;
        if (m_heights == null) return false;
        Vector3 corner = Corner();
        float fx = (worldPos.x - corner.x) / m_scale, fz = (worldPos.z - corner.z) / m_scale;
        if (fx < 0f || fz < 0f || fx > m_width || fz > m_width) return false;
        int x = Mathf.Min(Mathf.FloorToInt(fx), m_width - 1), z = Mathf.Min(Mathf.FloorToInt(fz), m_width - 1);
        float u = fx - x, v = fz - z;
        float h = Mathf.Lerp(Mathf.Lerp(GetHeight(x, z), GetHeight(x + 1, z), u), Mathf.Lerp(GetHeight(x, z + 1), GetHeight(x + 1, z + 1), u), v);
        height = h + transform.position.y;
        return true;
    }

    public static bool GetHeight(Vector3 worldPos, out float height)
    {
        Heightmap h = FindHeightmap(worldPos);
        if (h != null) return h.GetWorldHeight(worldPos, out height);
        height = 0f;
        return false;
    }

    public static Heightmap FindHeightmap(Vector3 point)
    {
        Heightmap distant = null;
        foreach (Heightmap h in s_heightmaps)
        {
            if (h == null || !h.isActiveAndEnabled || !h.IsPointInside(point)) continue;
            if (!h.m_isDistantLod) return h;
            distant ??= h;
        }
        return distant;
    }

    public bool IsPointInside(Vector3 point)
    {
        Vector3 p = transform.position;
        float half = m_width * m_scale * 0.5f;
        return point.x >= p.x - half && point.x <= p.x + half && point.z >= p.z - half && point.z <= p.z + half;
    }

    public static Biome FindBiome(Vector3 point)
    {
        Heightmap h = FindHeightmap(point);
        return h != null ? h.GetBiome(point) : Biome.None;
    }

    // The biome of the corner nearest the point.
    public Biome GetBiome(Vector3 point)
    {
        Vector3 p = transform.position;
        int i = (point.x >= p.x ? 1 : 0) + (point.z >= p.z ? 2 : 0);
        return m_cornerBiomes[i];
    }

    public bool HaveBiome(Biome biome) => ((m_cornerBiomes[0] | m_cornerBiomes[1] | m_cornerBiomes[2] | m_cornerBiomes[3]) & biome) != 0;
}

// Keeps one wide, coarse heightmap around the camera for the land past the near chunks.
public class TerrainLod : MonoBehaviour
{
    private enum HeightmapState
    {
        NeedsRebuild,
        ReadyToRebuild,
        Done,
    }

    public float m_terrainSize = 2400f;
    public int m_regionsPerAxis = 64;
    public float m_updateStepDistance = 256f;
    public Material m_material;

    private Vector3 m_lastPoint = new Vector3(99999f, 0f, 99999f);
    private HeightmapState m_heightmapState = HeightmapState.NeedsRebuild;
    private Heightmap m_heightmap;

    private void Update()
    {
        Camera cam = Utils.GetMainCamera();
        if (cam == null) return;
        Vector3 p = cam.transform.position;
        if (m_heightmapState == HeightmapState.Done && Utils.DistanceXZ(p, m_lastPoint) > m_updateStepDistance)
            m_heightmapState = HeightmapState.NeedsRebuild;
        if (m_heightmapState == HeightmapState.NeedsRebuild)
        {
            m_lastPoint = new Vector3(Mathf.Round(p.x / m_updateStepDistance) * m_updateStepDistance, 0f,
                Mathf.Round(p.z / m_updateStepDistance) * m_updateStepDistance);
            if (m_heightmap == null)
            {
                var go = new GameObject("Terrain_lod");
                go.SetActive(false);
                m_heightmap = go.AddComponent<Heightmap>();
                m_heightmap.m_isDistantLod = true;
                m_heightmap.m_width = m_regionsPerAxis;
                m_heightmap.m_scale = m_terrainSize / m_regionsPerAxis;
                m_heightmap.m_material = m_material;
                go.transform.SetParent(transform, false);
                go.SetActive(true);
            }
            m_heightmap.transform.position = m_lastPoint;
            m_heightmap.Poke(true);
            m_heightmapState = HeightmapState.ReadyToRebuild;
        }
        else if (m_heightmapState == HeightmapState.ReadyToRebuild && !m_heightmap.HaveQueuedRebuild())
        {
            m_heightmapState = HeightmapState.Done;
        }
    }
}
