/*
 * Keeps a 64×64 grid of ground heights, 0.75 units per cell, that follows a center point and is
 * filled a few cells per update by querying a SupportField. A cell holds its height in red and 1
 * in green when ground exists, and is clear otherwise. Update shifts the window whenever the
 * center changes cell, keeping overlapping cells. It then samples up to 96 cells chosen by
 * NextIndex: unknown cells nearest the middle first, then cells flagged by Refresh or Invalidate,
 * then a rolling rescan. Flush recomputes the height range and valid count and uploads the grid
 * plus an 8×8 texture of block maxima; Sample reads heights and normals back on the CPU.
 */
using System;
using UnityEngine;
namespace WeatherOverhaul;
internal sealed class GroundSnowField : IDisposable
{
    internal const int Side = 64, Block = 8;
    internal const int Blocks = Side / Block;
    internal const float Cell = 0.75f;
    public Texture2D Texture { get; }
    public Texture2D BlockTexture { get; }
    /// <summary>
    /// World position of cell (0,0); x0 and z0 are the cell indices of the window's corner.
    /// </summary>
    public Vector3 Origin => new(x0 * Cell, 0, z0 * Cell);
    public float Minimum { get; private set; }
    public float Maximum { get; private set; }
    public int ValidCount { get; private set; }
    private readonly Color[] values = new Color[Side * Side];
    private readonly Color[] scratch = new Color[Side * Side];
    /// <summary>
    /// known marks cells sampled since they entered the window or were cleared, and priority marks
    /// cells queued for resampling; the saved arrays hold old state while shifting.
    /// </summary>
    private readonly bool[] priority = new bool[Side * Side], known = new bool[Side * Side], savedKnown = new bool[Side * Side], savedPriority = new bool[Side * Side];
    /// <summary>
    /// Cell indices sorted by squared distance from cell (32,32), so filling starts near the center
    /// point.
    /// </summary>
    private readonly int[] order = new int[Side * Side];
    private readonly Func<Vector3, float, float> surface;
    /// <summary>
    /// x0 starts at int.MinValue to mark a window not yet placed. cursor drives the rolling rescan,
    /// priorityCursor the round-robin search for flagged cells, and missingCursor the pass over
    /// order for unknown cells; pendingCount counts set priority flags.
    /// </summary>
    private int x0 = int.MinValue, z0, cursor, priorityCursor, missingCursor, pendingCount;
    private bool dirty = true;
    private readonly Color[] blockValues = new Color[Blocks * Blocks];
    public GroundSnowField(Func<Vector3, float, float> surface)
    {
        this.surface = surface;
        for (int i = 0; i < order.Length; i++) order[i] = i;
        Array.Sort(order, (a, b) => Distance(a).CompareTo(Distance(b)));
        Texture = new Texture2D(Side, Side, TextureFormat.RGFloat, false, true)
        {
            name = "Ground snow support",
            filterMode = FilterMode.Point,
            wrapMode = TextureWrapMode.Clamp
        };
        BlockTexture = new Texture2D(Blocks, Blocks, TextureFormat.RGFloat, false, true)
        {
            name = "Ground snow support blocks",
            filterMode = FilterMode.Point,
            wrapMode = TextureWrapMode.Clamp
        };
        Upload();
    }
    /// <summary>
    /// Highest valid height over a block's cells plus the first row and column of the next block,
    /// clamped at the grid edge. any reports whether such a cell was found; otherwise the result is
    /// negative infinity.
    /// </summary>
    internal static float BlockMaximum(Color[] values, int bx, int bz, out bool any)
    {
        float highest = float.NegativeInfinity;
        any = false;
        for (int z = bz * Block; z <= Math.Min(bz * Block + Block, Side - 1); z++)
            for (int x = bx * Block; x <= Math.Min(bx * Block + Block, Side - 1); x++)
            {
                var value = values[z * Side + x];
                if (value.g > 0.5f)
                {
                    any = true;
                    highest = Math.Max(highest, value.r);
                }
            }
        return highest;
    }
    private void Upload()
    {
        for (int z = 0; z < Blocks; z++)
            for (int x = 0; x < Blocks; x++)
            {
                float height = BlockMaximum(values, x, z, out bool any);
                blockValues[z * Blocks + x] = any ?
                    new Color(height, 1, 0, 0) : Color.clear;
            }
        Texture.SetPixels(values);
        // Applied without mipmaps and left readable, so later SetPixels calls keep working.
        Texture.Apply(false, false);
        BlockTexture.SetPixels(blockValues);
        BlockTexture.Apply(false, false);
    }
    private static int Distance(int i)
    {
        int x = i % Side - Side / 2, z = i / Side - Side / 2;
        return x * x + z * z;
    }
    /// <summary>
    /// Flags cells inside bounds, or the whole grid when null, for resampling, counting each flag
    /// only once.
    /// </summary>
    public void Refresh(Bounds? bounds = null)
    {
        if (!Range(bounds, out int x0, out int z0, out int x1, out int z1)) return;
        for (int z = z0; z <= z1; z++)
            for (int x = x0; x <= x1; x++)
            {
                int i = z * Side + x;
                if (!priority[i])
                {
                    priority[i] = true;
                    pendingCount++;
                }
            }
    }
    /// <summary>
    /// Converts world bounds to clamped cell indices with a one-cell margin. For example, with x0 =
    /// 0, min.x 3.0 gives ceil(4 - 1) = 3 and max.x 4.5 gives floor(6 + 1) = 7. Null means the
    /// whole grid; the result is false before the window exists or when the bounds miss it.
    /// </summary>
    private bool Range(Bounds? bounds, out int minX, out int minZ, out int maxX, out int maxZ)
    {
        minX = minZ = 0;
        maxX = maxZ = Side - 1;
        if (!bounds.HasValue) return true;
        if (x0 == int.MinValue) return false;
        var b = bounds.Value;
        minX = Math.Max(0, Mathf.CeilToInt(b.min.x / Cell - 1) - x0);
        maxX = Math.Min(Side - 1, Mathf.FloorToInt(b.max.x / Cell + 1) - x0);
        minZ = Math.Max(0, Mathf.CeilToInt(b.min.z / Cell - 1) - z0);
        maxZ = Math.Min(Side - 1, Mathf.FloorToInt(b.max.z / Cell + 1) - z0);
        return minX <= maxX && minZ <= maxZ;
    }
    /// <summary>
    /// The unknown pass resumes at missingCursor and clears any flag on the cell it returns. The
    /// flagged pass tests at most one full cycle. The fallback walks all cells in index order
    /// without end.
    /// </summary>
    private int NextIndex()
    {
        while (missingCursor < order.Length)
        {
            int index = order[missingCursor++];
            if (known[index]) continue;
            if (priority[index])
            {
                priority[index] = false;
                pendingCount--;
            }
            return index;
        }
        for (int tested = 0; pendingCount > 0 && tested < order.Length; tested++)
        {
            int index = order[priorityCursor];
            priorityCursor = (priorityCursor + 1) % order.Length;
            if (!priority[index]) continue;
            priority[index] = false;
            pendingCount--;
            return index;
        }
        int result = cursor;
        cursor = (cursor + 1) % values.Length;
        return result;
    }
    public void Update(Vector3 center, SupportField support)
    {
        // The corner is chosen so the center falls in cell 32 on each axis.
        int shiftX = Mathf.FloorToInt(center.x / Cell) - Side / 2;
        int shiftZ = Mathf.FloorToInt(center.z / Cell) - Side / 2;
        if (shiftX != x0 || shiftZ != z0)
        {
            Array.Copy(values, scratch, values.Length);
            Array.Copy(known, savedKnown, known.Length);
            Array.Copy(priority, savedPriority, priority.Length);
            pendingCount = 0;
            for (int z = 0; z < Side; z++)
                for (int x = 0; x < Side; x++)
                {
                    // Uses long because on the first call x0 is int.MinValue and shiftX - x0 would
                    // overflow int; in that case no cell is retained.
                    long oldX = (long)shiftX + x - x0, oldZ = (long)shiftZ + z - z0;
                    int i = z * Side + x;
                    bool retained = oldX >= 0 && oldZ >= 0 && oldX < Side && oldZ < Side;
                    values[i] = retained ? scratch[oldZ * Side + oldX] : Color.clear;
                    known[i] = retained && savedKnown[oldZ * Side + oldX];
                    // Newly exposed cells are cleared, unknown and flagged; retained cells keep
                    // their value and flags.
                    priority[i] = !retained || savedPriority[oldZ * Side + oldX];
                    if (priority[i]) pendingCount++;
                }
            x0 = shiftX;
            z0 = shiftZ;
            // Restarts the unknown-cell pass so newly exposed cells near the center are filled
            // first.
            missingCursor = 0;
            dirty = true;
        }
        // Budget per call: at most 96 cells, stopping early once the support query has used 64
        // raycasts or TryGroundNode fails.
        for (int updates = 0; updates < 96 && support.Raycasts < 64; updates++)
        {
            int i = NextIndex();
            // Samples at the cell's world corner, at the center's height.
            var p = new Vector3((x0 + i % Side) * Cell, center.y, (z0 + i / Side) * Cell);
            if (support.TryGroundNode(p, out float height, out bool has))
            {
                known[i] = true;
                var value = Color.clear;
                if (has)
                {
                    // The surface callback may replace the measured height for this point.
                    if (surface != null) height = surface(p, height);
                    value = new Color(height, 1, 0, 0);
                }
                // Marks the grid dirty only when a value actually changed, so an unchanged pass
                // skips the upload.
                if (values[i] != value)
                {
                    values[i] = value;
                    dirty = true;
                }
            }
            else break;
        }
        Flush();
    }
    /// <summary>
    /// With no valid cells, Minimum stays +∞ and Maximum −∞; GroundSnow uses them only when
    /// ValidCount exceeds 4.
    /// </summary>
    public void Flush()
    {
        if (!dirty) return;
        dirty = false;
        Minimum = float.PositiveInfinity;
        Maximum = float.NegativeInfinity;
        ValidCount = 0;
        foreach (var v in values)
            if (v.g > 0.5f)
            {
                Minimum = Mathf.Min(Minimum, v.r);
                Maximum = Mathf.Max(Maximum, v.r);
                ValidCount++;
            }
        Upload();
    }
    public bool Sample(Vector3 p, out float height, out Vector3 normal)
    {
        // Fractional cell coordinates. All four corners must lie inside the grid, so the last row
        // and column can't be a base cell.
        float fx = p.x / Cell - x0, fz = p.z / Cell - z0;
        int x = Mathf.FloorToInt(fx), z = Mathf.FloorToInt(fz);
        height = 0;
        normal = Vector3.up;
        if (x < 0 || z < 0 || x >= Side - 1 || z >= Side - 1) return false;
        int i = z * Side + x;
        var a = values[i];
        var b = values[i + 1];
        var c = values[i + Side];
        var d = values[i + Side + 1];
        fx -= x;
        fz -= z;
        // Bilinear weights, zeroed for corners without ground.
        var weights = new Vector4(
            (1 - fx) * (1 - fz) * a.g,
            fx * (1 - fz) * b.g,
            (1 - fx) * fz * c.g,
            fx * fz * d.g
        );
        // The corner with the largest weight sets a reference height. Corners more than 1.5 away
        // from it are dropped, so heights don't blend across ledges.
        float dominant = a.r;
        float dominantWeight = weights.x;
        if (weights.y > dominantWeight)
        {
            dominant = b.r;
            dominantWeight = weights.y;
        }
        if (weights.z > dominantWeight)
        {
            dominant = c.r;
            dominantWeight = weights.z;
        }
        if (weights.w > dominantWeight) dominant = d.r;
        const float compatibleStep = 1.5f;
        if (Mathf.Abs(a.r - dominant) > compatibleStep) weights.x = 0;
        if (Mathf.Abs(b.r - dominant) > compatibleStep) weights.y = 0;
        if (Mathf.Abs(c.r - dominant) > compatibleStep) weights.z = 0;
        if (Mathf.Abs(d.r - dominant) > compatibleStep) weights.w = 0;
        float total = weights.x + weights.y + weights.z + weights.w;
        // Too little valid weight is rejected; for example, a single corner at fx = fz = 0.5 gives
        // 0.25.
        if (total < 0.55f) return false;
        height = Vector4.Dot(weights, new Vector4(a.r, b.r, c.r, d.r)) / total;
        // With a missing corner the height is returned, but the normal stays straight up.
        if (total < 0.999f) return true;
        // Normal from height differences per cell along x and z. Slopes with normal.y at or below
        // 0.55, about 57 degrees or steeper, are rejected.
        normal = new Vector3(
            -Mathf.Lerp(b.r - a.r, d.r - c.r, fz) / Cell, 1,
            -Mathf.Lerp(c.r - a.r, d.r - b.r, fx) / Cell
        ).normalized;
        return normal.y > 0.55f;
    }
    /// <summary>
    /// Clears the cells in bounds, marks them unknown and flagged, restarts the unknown pass, and
    /// uploads at once so the textures drop the old heights.
    /// </summary>
    public void Invalidate(Bounds? bounds = null)
    {
        if (!Range(bounds, out int x0, out int z0, out int x1, out int z1)) return;
        missingCursor = 0;
        Refresh(bounds);
        for (int z = z0; z <= z1; z++)
            for (int x = x0; x <= x1; x++)
            {
                int i = z * Side + x;
                values[i] = Color.clear;
                known[i] = false;
            }
        dirty = true;
        Flush();
    }
    public void Dispose()
    {
        // Uses Destroy in play mode and DestroyImmediate otherwise.
        foreach (var texture in new[] { Texture, BlockTexture })
            if (Application.isPlaying) UnityEngine.Object.Destroy(texture);
            else UnityEngine.Object.DestroyImmediate(texture);
    }
}
