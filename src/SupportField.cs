/*
 * Caches downward raycast heights on a world grid with 0.75-unit spacing, stored in two 128×128
 * ring buffers whose slots come from coordinates masked to 0–127. columns holds single samples at
 * grid points. cells holds per-cell results combined from four corner samples, and once JobCells
 * is first read, cells is mirrored into a persistent NativeArray for jobs. Begin starts each pass
 * by resetting the raycast budget and setting the ray origin height. An entry is used only while
 * its generation and coordinates match, its Top is within 16 units of the current one, and it is
 * younger than the lifetime. Invalidate removes entries outright, while Refresh only marks them
 * stale.
 */
using System;
using Unity.Collections;
using Unity.Collections.LowLevel.Unsafe;
using Unity.Jobs;
using UnityEngine;
using UnityEngine.Rendering;

namespace WeatherOverhaul {
// Collision-aware support ground and terrain, kept as a scrolling window
// of the integer world grid.
internal sealed class SupportField : IDisposable
{
    /// <summary>
    /// Side must stay a power of two, because Slot masks coordinates with Side - 1.
    /// </summary>
    internal const int Side = 128;
    internal const float Cell = 0.75f;
    /// <summary>
    /// Top is the ray origin height when the entry was written, Sampled is its timestamp, and
    /// Generation ties it to an invalidation epoch.
    /// </summary>
    internal struct Column
    {
        public int X, Z, Generation;
        public float Top, Height, Sampled;
        public bool Ground, Built;
    }
    /// <summary>
    /// The maximum number of raycasts per pass; Begin resets the count.
    /// </summary>
    public const int RayBudget = 128;
    readonly Column[] columns = new Column[Side * Side];
    readonly Column[] cells = new Column[Side * Side];
    readonly float Lifetime;
    NativeArray<Column> jobCells;
    readonly int mask, groundMask;
    int generation = 1;
    float top, now;
    public int Raycasts { get; private set; }
    public float WaterLevel = float.NegativeInfinity;
    public int BuiltMask = LayerMask.GetMask("piece");
    public SupportField(int mask, int groundMask = -1, float lifetime = 4f)
    {
        this.mask = mask;
        // The piece layer is always removed, so built surfaces never count as ground. The default
        // of -1 accepts every other layer.
        this.groundMask = groundMask & ~LayerMask.GetMask("piece");
        Lifetime = lifetime;
    }
    internal NativeArray<Column> JobCells
    {
        get
        {
            // Created on first use as a copy of cells; after that, SetCell keeps it in step.
            if (!jobCells.IsCreated) jobCells = new NativeArray<Column>(cells, Allocator.Persistent);
            return jobCells;
        }
    }
    internal int Generation => generation;
    internal float Top => top;
    internal float Now => now;
    internal float CellLifetime => Lifetime;
    /// <summary>
    /// Applies the same validity test as the height cache, without the lifetime check.
    /// </summary>
    internal static bool Holds(in Column c, int x, int z, int generation, float top)
    {
        float lift = c.Top - top;
        return c.Generation == generation && c.X == x && c.Z == z && lift <= 16f && lift >= -16f;
    }
    JobHandle readers;
    bool reading;
    // Jobs reading the grid register here; the next write to the cells
    // completes them first.
    internal void Reading(JobHandle job)
    {
        readers = JobHandle.CombineDependencies(readers, job);
        reading = true;
    }
    /// <summary>
    /// Before the native copy is written, any registered reader jobs are completed, so no job reads
    /// a slot while it changes.
    /// </summary>
    void SetCell(int slot, in Column c)
    {
        cells[slot] = c;
        if (!jobCells.IsCreated) return;
        if (reading) { readers.Complete(); readers = default; reading = false; }
        jobCells[slot] = c;
    }
    /// <summary>
    /// Reader jobs are completed before the native array is freed.
    /// </summary>
    public void Dispose() { readers.Complete(); if (jobCells.IsCreated) jobCells.Dispose(); }
    public void Begin(Vector3 center)
    {
        Raycasts = 0;
        now = Time.realtimeSinceStartup;
        // For example, a center y of 37 gives ceil(2.3125) × 16 + 64 = 112. Rays reach 192 units
        // down from there, to -80. The value only changes when the center crosses a 16-unit band.
        top = Mathf.Ceil(center.y / 16f) * 16f + 64f;
    }
    public void Invalidate()
    {
        // Discards every cached support sample.
        generation++;
    }
    public void Refresh()
    {
        RefreshSlots(0, 0, Side - 1, Side - 1, true);
    }
    public void Refresh(Bounds bounds)
    {
        // One cell of padding is added on each side. For example, bounds x from 1.0 to 2.0 give
        // cells 0 to 4.
        int minX = Mathf.FloorToInt(bounds.min.x / Cell) - 1;
        int minZ = Mathf.FloorToInt(bounds.min.z / Cell) - 1;
        int maxX = Mathf.CeilToInt(bounds.max.x / Cell) + 1;
        int maxZ = Mathf.CeilToInt(bounds.max.z / Cell) + 1;
        // A span of Side or more would map onto the same slots more than once, so the whole window
        // is refreshed instead.
        if (maxX - minX >= Side || maxZ - minZ >= Side) Refresh();
        else RefreshSlots(minX, minZ, maxX, maxZ, false);
    }
    void RefreshSlots(int minX, int minZ, int maxX, int maxZ, bool all)
    {
        for (int z = minZ; z <= maxZ; z++)
            for (int x = minX; x <= maxX; x++)
            {
                int i = Slot(x, z);
                // Only slots still holding these exact coordinates are touched. A Sampled of
                // negative infinity fails the lifetime test, but the generation still matches, so
                // the old height can still be returned when the budget is spent.
                if (all || (columns[i].X == x && columns[i].Z == z)) columns[i].Sampled = float.NegativeInfinity;
                if (all || (cells[i].X == x && cells[i].Z == z))
                {
                    var column = cells[i];
                    column.Sampled = float.NegativeInfinity;
                    SetCell(i, column);
                }
            }
    }
    public void Invalidate(Bounds bounds)
    {
        int minX = Mathf.FloorToInt(bounds.min.x / Cell) - 1;
        int minZ = Mathf.FloorToInt(bounds.min.z / Cell) - 1;
        int maxX = Mathf.CeilToInt(bounds.max.x / Cell) + 1;
        int maxZ = Mathf.CeilToInt(bounds.max.z / Cell) + 1;
        if (maxX - minX >= Side || maxZ - minZ >= Side) { Invalidate(); return; }
        for (int z = minZ; z <= maxZ; z++)
            for (int x = minX; x <= maxX; x++)
            {
                int i = (x & (Side - 1)) + (z & (Side - 1)) * Side;
                // Generation 0 never matches, so the entry is treated as absent even when the ray
                // budget is exhausted.
                if (columns[i].X == x && columns[i].Z == z) columns[i].Generation = 0;
                if (cells[i].X == x && cells[i].Z == z)
                {
                    var column = cells[i];
                    column.Generation = 0;
                    SetCell(i, column);
                }
            }
    }
    /// <summary>
    /// Returns the cached cell when it is valid and younger than the lifetime; otherwise it
    /// rebuilds the cell from its four corners.
    /// </summary>
    public bool TryHeight(Vector3 position, out float height)
    {
        int x = (int)Math.Floor(position.x / Cell);
        int z = (int)Math.Floor(position.z / Cell);
        ref Column c = ref cells[Slot(x, z)];
        float lift = c.Top - top;
        if (c.Generation == generation && c.X == x && c.Z == z && lift <= 16f && lift >= -16f && (now - c.Sampled) < Lifetime)
        { height = c.Height; return true; }
        bool g;
        return Corners(x, z, out height, out g);
    }
    public bool TryHeight(Vector3 position, out float height, out bool built)
    {
        int x = (int)Math.Floor(position.x / Cell);
        int z = (int)Math.Floor(position.z / Cell);
        ref Column c = ref cells[Slot(x, z)];
        float lift = c.Top - top;
        if (c.Generation == generation && c.X == x && c.Z == z && lift <= 16f && lift >= -16f && (now - c.Sampled) < Lifetime)
        { height = c.Height; built = c.Built; return true; }
        return Corners(x, z, out height, out built);
    }
    bool Corners(int x, int z, out float height, out bool built)
    {
        int slot = Slot(x, z);
        bool p00 = Sample(x, z, out float h00);
        bool p10 = Sample(x + 1, z, out float h10);
        bool p01 = Sample(x, z + 1, out float h01);
        bool p11 = Sample(x + 1, z + 1, out float h11);
        // The cell height is the highest corner. For corner heights 2, 3, 3 and 1, height is 3,
        // and built is set if either corner at 3 is built.
        height = Mathf.Max(Mathf.Max(h00, h10), Mathf.Max(h01, h11));
        built = false;
        if (p00 && h00 == height) built |= columns[Slot(x, z)].Built;
        if (p10 && h10 == height) built |= columns[Slot(x + 1, z)].Built;
        if (p01 && h01 == height) built |= columns[Slot(x, z + 1)].Built;
        if (p11 && h11 == height) built |= columns[Slot(x + 1, z + 1)].Built;
        // A cell is stored only when all four corners are present. It takes the oldest corner
        // timestamp, so it expires with its first corner, and the lowest corner Top.
        if (p00 && p10 && p01 && p11)
        {
            float stamp = Mathf.Min(
                Mathf.Min(columns[Slot(x, z)].Sampled, columns[Slot(x + 1, z)].Sampled),
                Mathf.Min(columns[Slot(x, z + 1)].Sampled, columns[Slot(x + 1, z + 1)].Sampled));
            float valid = Mathf.Min(
                Mathf.Min(columns[Slot(x, z)].Top, columns[Slot(x + 1, z)].Top),
                Mathf.Min(columns[Slot(x, z + 1)].Top, columns[Slot(x + 1, z + 1)].Top));
            SetCell(slot, new Column { X = x, Z = z, Generation = generation, Top = valid, Height = height, Sampled = stamp, Built = built });
        }
        // Returns false when any corner was skipped because the budget ran out. A ray that hits
        // nothing still counts as present, with a height of negative infinity.
        return p00 && p10 && p01 && p11;
    }
    static int Slot(int x, int z) => (x & (Side - 1)) + (z & (Side - 1)) * Side;
    // Nearest sample of the grid; eligible only where that sample is ground.
    public bool TryGroundNode(Vector3 position, out float height, out bool eligible)
    {
        // Rounding picks the nearest grid point instead of the cell's lower corner.
        int x = Mathf.RoundToInt(position.x / Cell);
        int z = Mathf.RoundToInt(position.z / Cell);
        bool present = Sample(x, z, out height);
        eligible = present && columns[Slot(x, z)].Ground;
        return present;
    }
    // Bilinear support between the four sampled corners, eligible only where
    // every corner is sampled ground: no extrapolation past the window.
    public bool TryGround(Vector3 position, out float height)
    {
        int x = Mathf.FloorToInt(position.x / Cell), z = Mathf.FloorToInt(position.z / Cell);
        bool p00 = Sample(x, z, out float h00), p10 = Sample(x + 1, z, out float h10);
        bool p01 = Sample(x, z + 1, out float h01), p11 = Sample(x + 1, z + 1, out float h11);
        height = 0f;
        if (!p00 || !p10 || !p01 || !p11 || !columns[Slot(x, z)].Ground
            || !columns[Slot(x + 1, z)].Ground || !columns[Slot(x, z + 1)].Ground || !columns[Slot(x + 1, z + 1)].Ground) return false;
        float low = Mathf.Min(Mathf.Min(h00, h10), Mathf.Min(h01, h11));
        // Corners that differ by more than 1.5 units are treated as too steep to interpolate.
        if (Mathf.Max(Mathf.Max(h00, h10), Mathf.Max(h01, h11)) - low > Cell * 2f) return false;
        // The fractional position inside the cell weights the corners, first along x and then
        // along z.
        height = Mathf.Lerp(Mathf.Lerp(h00, h10, position.x / Cell - x), Mathf.Lerp(h01, h11, position.x / Cell - x), position.z / Cell - z);
        return true;
    }
    bool Sample(int x, int z, out float height)
    {
        int slot = Slot(x, z);
        var c = columns[slot];
        bool fresh = c.Generation == generation && c.X == x && c.Z == z && Mathf.Abs(c.Top - top) <= 16f;
        if (fresh && (now - c.Sampled) < Lifetime) { height = c.Height; return true; }
        // Once the budget is spent, a stale entry for this point is still returned; otherwise this
        // reports absent with a height of negative infinity.
        if (Raycasts >= RayBudget) { height = fresh ? c.Height : float.NegativeInfinity; return fresh; }
        Raycasts++;
        // The ray is cast straight down from the shared top height for 192 units, ignoring
        // triggers.
        bool hit = Physics.Raycast(new Vector3(x * Cell, top, z * Cell), Vector3.down, out RaycastHit r, 192f, mask, QueryTriggerInteraction.Ignore);
        height = hit ? r.point.y : float.NegativeInfinity;
        // Ground needs a normal with y of at least 0.55, roughly no steeper than 56 degrees, on a
        // layer in groundMask.
        bool ground = hit && r.normal.y >= 0.55f && ((1 << r.collider.gameObject.layer) & groundMask) != 0;
        bool built = hit && ((1 << r.collider.gameObject.layer) & BuiltMask) != 0;
        // Hits below the water level are raised to it and count as neither ground nor built. With
        // the default negative infinity, nothing changes.
        if (height < WaterLevel) { height = WaterLevel; ground = false; built = false; }
        columns[slot] = new Column { X = x, Z = z, Generation = generation, Top = top, Height = height, Sampled = now, Ground = ground, Built = built };
        return true;
    }
}
}
