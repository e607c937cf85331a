/*
 * Keeps a wrapping 128-by-128 grid of downward raycast heights, spaced .75 units, and answers snow
 * height and ground queries from it. Begin must run before each batch of queries: it resets the
 * ray budget, stamps the clock and picks the ray start height. Sample fills grid points lazily
 * within that budget. TryHeight caches the highest of four corners per cell, while TryGround
 * interpolates between four flat ground corners. Refresh forces resampling but keeps old heights
 * as a fallback, whereas Invalidate discards entries outright.
 */
using UnityEngine;

namespace WeatherOverhaul;

// A camera-scale occupancy memory for snow. Individual columns stream in from
// incremental ray evidence, while surface cells populate only after every
// independent contributor.
internal sealed class SnowOcclusion {
    /// <summary>
    /// Maximum raycasts between two Begin calls, shared by every query.
    /// </summary>
    public const int RayBudget = 128;
    private const int Side = 128;
    private const float Cell = .75f;
    private const float Lifetime = 4f;
    private const float MaximumGroundElevation = 1.5f;
    private readonly int mask, groundMask;
    /// <summary>
    /// Both arrays are indexed by Slot, so a slot holds whichever coordinate last wrote it; readers
    /// compare X and Z before trusting an entry.
    /// </summary>
    private readonly Column[] columns = new Column[Side * Side];
    private readonly Column[] cells = new Column[Side * Side];
    /// <summary>
    /// Starts at 1 so default-initialised entries, whose Generation is 0, are never treated as
    /// valid.
    /// </summary>
    private int generation = 1;
    private float top, now;
    public int Raycasts { get; private set; }
    public float WaterLevel = float.NegativeInfinity;
    public SnowOcclusion(int mask, int groundMask = -1) {
        this.mask = mask;
        this.groundMask = groundMask & ~LayerMask.GetMask("piece");
    }
    public void Begin(Vector3 center) {
        Raycasts = 0; now = Time.realtimeSinceStartup;
        // Snaps the ray origin to a 16-unit step plus 64, e.g. center.y 10 gives 80, so small
        // camera moves keep cached Top within the 16-unit tolerance.
        top = Mathf.Ceil(center.y / 16f) * 16f + 64f;
    }
    public void Invalidate() { generation++; }
    public void Refresh() { RefreshSlots(0, 0, 127, 127, true); }
    public void Refresh(Bounds bounds) {
        int x0 = Mathf.FloorToInt(bounds.min.x / Cell) - 1, z0 = Mathf.FloorToInt(bounds.min.z / Cell) - 1;
        int x1 = Mathf.CeilToInt(bounds.max.x / Cell) + 1, z1 = Mathf.CeilToInt(bounds.max.z / Cell) + 1;
        // A span of Side or more would wrap onto itself, so every slot is refreshed instead.
        if (x1 - x0 >= Side || z1 - z0 >= Side) { Refresh(); return; }
        RefreshSlots(x0, z0, x1, z1, false);
    }
    private void RefreshSlots(int minX, int minZ, int maxX, int maxZ, bool all) {
        for (int z = minZ; z <= maxZ; z++) for (int x = minX; x <= maxX; x++) {
            int i = Slot(x, z);
            // Setting Sampled to negative infinity only expires the entry; Sample still returns
            // its old height when the ray budget is spent.
            if (all || columns[i].X == x && columns[i].Z == z) columns[i].Sampled = float.NegativeInfinity;
            if (all || cells[i].X == x && cells[i].Z == z) cells[i].Sampled = float.NegativeInfinity;
        }
    }
    // A local collision edit may change whether an already-measurable surface column
    // is occupied. Any boundary may intersect a neighbouring cell.
    public void Invalidate(Bounds bounds) {
        int x0 = Mathf.FloorToInt(bounds.min.x / Cell) - 1, z0 = Mathf.FloorToInt(bounds.min.z / Cell) - 1;
        int x1 = Mathf.CeilToInt(bounds.max.x / Cell) + 1, z1 = Mathf.CeilToInt(bounds.max.z / Cell) + 1;
        if (x1 - x0 >= Side || z1 - z0 >= Side) { Invalidate(); return; }
        for (int z = z0; z <= z1; z++) for (int x = x0; x <= x1; x++) {
            int i = (x & 127) + (z & 127) * Side;
            // Unlike Refresh, this makes the entry invalid, so it yields no height until a new ray
            // is cast.
            if (columns[i].X == x && columns[i].Z == z) columns[i].Generation = 0;
            if (cells[i].X == x && cells[i].Z == z) cells[i].Generation = 0;
        }
    }
    public bool TryHeight(Vector3 position, out float height) {
        int x = Mathf.FloorToInt(position.x / Cell), z = Mathf.FloorToInt(position.z / Cell);
        int i = Slot(x, z);
        Column cached = cells[i];
        if (cached.Generation == generation && cached.X == x && cached.Z == z
            && Mathf.Abs(cached.Top - top) <= 16f && now - cached.Sampled < Lifetime) {
            height = cached.Height;
            return true;
        }
        bool a = Sample(x, z, out float y00), b = Sample(x + 1, z, out float y10);
        bool c = Sample(x, z + 1, out float y01), d = Sample(x + 1, z + 1, out float y11);
        // Missing corners report negative infinity, so the maximum uses whatever corners are known
        // even when the result is incomplete.
        height = Mathf.Max(Mathf.Max(y00, y10), Mathf.Max(y01, y11));
        bool complete = a & b & c & d;
        if (complete) {
            // Taking the oldest corner time and lowest corner Top makes the cached cell expire no
            // later than any corner it was built from.
            float sampled = Mathf.Min(Mathf.Min(columns[Slot(x, z)].Sampled, columns[Slot(x + 1, z)].Sampled),
                Mathf.Min(columns[Slot(x, z + 1)].Sampled, columns[Slot(x + 1, z + 1)].Sampled));
            float cellTop = Mathf.Min(Mathf.Min(columns[Slot(x, z)].Top, columns[Slot(x + 1, z)].Top),
                Mathf.Min(columns[Slot(x, z + 1)].Top, columns[Slot(x + 1, z + 1)].Top));
            cells[i] = new Column { X = x, Z = z, Generation = generation, Top = cellTop, Height = height, Sampled = sampled };
        }
        return complete;
    }
    private struct Column {
        public int X, Z, Generation;
        public float Top, Height, Sampled;
        public bool Ground;
    }
    /// <summary>
    /// Masking wraps negative coordinates too, e.g. x = -1 maps to 127.
    /// </summary>
    private static int Slot(int x, int z) { return (x & 127) + (z & 127) * Side; }
    public bool TryGroundNode(Vector3 position, out float height, out bool eligible) {
        // Rounds to the nearest grid point rather than the lower corner used by the cell queries.
        int gx = Mathf.RoundToInt(position.x / Cell), gz = Mathf.RoundToInt(position.z / Cell);
        bool measurable = Sample(gx, gz, out height);
        eligible = measurable && columns[Slot(gx, gz)].Ground;
        return measurable;
    }
    public bool TryGround(Vector3 position, out float height) {
        int x0 = Mathf.FloorToInt(position.x / Cell), z0 = Mathf.FloorToInt(position.z / Cell);
        bool a = Sample(x0, z0, out float y00), b = Sample(x0 + 1, z0, out float y10);
        bool c = Sample(x0, z0 + 1, out float y01), d = Sample(x0 + 1, z0 + 1, out float y11);
        height = 0;
        if (!a || !b || !c || !d || !columns[Slot(x0, z0)].Ground
            || !columns[Slot(x0 + 1, z0)].Ground
            || !columns[Slot(x0, z0 + 1)].Ground
            || !columns[Slot(x0 + 1, z0 + 1)].Ground) return false;
        float nodeMinimum = Mathf.Min(Mathf.Min(y00, y10), Mathf.Min(y01, y11));
        float nodeMaximum = Mathf.Max(Mathf.Max(y00, y10), Mathf.Max(y01, y11));
        // Rejects cells whose corners differ by more than 1.5 units, e.g. a step or wall edge.
        if (nodeMaximum - nodeMinimum > MaximumGroundElevation) return false;
        // Bilinear interpolation across the cell, e.g. position.x 1.125 gives x/Cell 1.5, x0 1 and
        // weight .5.
        height = Mathf.Lerp(Mathf.Lerp(y00, y10, position.x / Cell - x0), Mathf.Lerp(y01, y11, position.x / Cell - x0), position.z / Cell - z0);
        return true;
    }
    private bool Sample(int x, int z, out float height) {
        int i = Slot(x, z);
        Column record = columns[i];
        bool valid = record.Generation == generation && record.X == x && record.Z == z
            && Mathf.Abs(record.Top - top) <= 16f;
        // Expired but valid entries are recast only while budget remains; otherwise the older
        // height below is reused.
        if ((!valid || now - record.Sampled >= Lifetime) && Raycasts < RayBudget) {
            Raycasts++;
            const float Above = 64f;
            bool hit = Physics.Raycast(new Vector3(x * Cell, top, z * Cell), Vector3.down, out RaycastHit direct, Above * 3f, mask, QueryTriggerInteraction.Ignore);
            // A miss still counts as measured, with height negative infinity.
            height = hit ? direct.point.y : float.NegativeInfinity;
            bool horizontal = hit && direct.normal.y >= .55f, ground = horizontal && (1 << direct.collider.gameObject.layer & groundMask) != 0;
            // Anything below the water surface is raised to it and never counts as ground; with
            // the default negative-infinity level nothing is clamped.
            if (height < WaterLevel) { height = WaterLevel; ground = false; }
            columns[i] = new Column { X = x, Z = z, Generation = generation, Top = top, Height = height, Sampled = now, Ground = ground };
            return true;
        }
        height = valid ? record.Height : float.NegativeInfinity;
        return valid;
    }
}
