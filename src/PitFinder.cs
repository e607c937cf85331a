using System;
using System.Collections.Generic;

namespace WeatherOverhaul;

/// <summary>
/// Finds closed basins in a heightfield: wet cells that nothing drains.
/// Pure array work, no Unity.
///
/// Everything that reaches the edge of the sample, or off-world, drains.
/// What stands below the level it drains at is wet, and each connected group
/// of wet cells is one basin. Nothing in this file decides what is a pool;
/// that goes to <see cref="PitRules"/>.
///
/// Cost is the priority fill: O(n² log n) with a binary heap.
/// </summary>
internal static class PitGrid
{
    // The eight neighbours, orthogonal first.
    static readonly int[] Di = { 1, -1, 0, 0, 1, 1, -1, -1 };
    static readonly int[] Dj = { 0, 0, 1, -1, 1, -1, 1, -1 };

    /// <param name="heights">Rows of n floats, world height per sample; NaN is
    /// not land (off-world), which also drains.</param>
    /// <param name="step">World metres per sample.</param>
    /// <param name="cellThreshold">Metres a cell must stand below the water
    /// surface to be wet at all, so nothing lapping the bank counts as a pool.</param>
    public static List<Pit> Find(float[] heights, int n, float step,
        float originX, float originZ, float cellThreshold)
    {
        // Cell k is at column i = k % n and row j = k / n. For example, n = 4 and k = 6 give i =
        // 2, j = 1, so heights must hold n·n samples.
        int total = n * n;
        float[] filled = new float[total];
        bool[] done = new bool[total];
        // Every cell is marked done before it is pushed, so it is pushed at most once and n·n
        // slots always suffice.
        var queue = new MinHeap(total);

        // The fill seeds from everything that can drain: off-world, and the
        // sample's own edge.
        for (int k = 0; k < total; k++)
        {
            int i = k % n, j = k / n;
            // With n of 1 or 2 every cell is an edge, so nothing is trapped.
            bool seed = float.IsNaN(heights[k]) || i == 0 || j == 0
                || i == n - 1 || j == n - 1;
            if (!seed) continue;
            // Off-world spills at depth, well below any land: water that leaves the
            // map is never trapped by what's inside it.
            filled[k] = float.IsNaN(heights[k]) ? float.NegativeInfinity : heights[k];
            done[k] = true;
            queue.Push(k, filled[k]);
        }

        // Priority flood: raise filled[] to the lowest neighbour, lowest first, so
        // a cell is only settled once nothing cheaper could have reached it.
        while (queue.Count > 0)
        {
            int key = queue.Pop(out float level);
            int ci = key % n, cj = key / n;
            for (int d = 0; d < 8; d++)
            {
                int ni = ci + Di[d], nj = cj + Dj[d];
                if (ni < 0 || nj < 0 || ni >= n || nj >= n) continue;
                int nk = nj * n + ni;
                if (done[nk]) continue;
                done[nk] = true;
                // Max, not add: water stays at the lowest exit, so between that
                // spill and a cell's own terrain there is nothing.
                filled[nk] = Math.Max(heights[nk], level);
                queue.Push(nk, filled[nk]);
            }
        }

        // Components of the wet cells, each one basin.
        var visited = new bool[total];
        var basins = new List<Pit>();
        var stack = new Stack<int>();
        // Wet cells touching only at a corner join into one basin, the same as the diagonal exits
        // the fill lets water through.
        for (int s = 0; s < total; s++)
        {
            if (visited[s]) continue;
            if (!IsWet(heights, filled, s, cellThreshold)) continue;

            // The extreme starting values are replaced by the first cell. MaxDepth starts at zero.
            var p = new Pit
            {
                Bottom = float.MaxValue, Spill = float.MinValue,
                MinX = float.MaxValue, MinZ = float.MaxValue,
                MaxX = float.MinValue, MaxZ = float.MinValue,
                Step = step,
            };
            var wet = new List<float>();

            visited[s] = true;
            stack.Push(s);
            while (stack.Count > 0)
            {
                int k = stack.Pop();
                int ci = k % n, cj = k / n;
                float x = originX + ci * step, z = originZ + cj * step;
                p.Cells++;
                // Stored as x, z pairs, two floats per wet cell.
                wet.Add(x); wet.Add(z);
                p.MaxDepth = Math.Max(p.MaxDepth, filled[k] - heights[k]);
                p.Spill = Math.Max(p.Spill, filled[k]);
                if (heights[k] < p.Bottom) { p.Bottom = heights[k]; p.BottomX = x; p.BottomZ = z; }
                p.MinX = Math.Min(p.MinX, x); p.MaxX = Math.Max(p.MaxX, x);
                p.MinZ = Math.Min(p.MinZ, z); p.MaxZ = Math.Max(p.MaxZ, z);

                for (int d = 0; d < 8; d++)
                {
                    int ni = ci + Di[d], nj = cj + Dj[d];
                    if (ni < 0 || nj < 0 || ni >= n || nj >= n) continue;
                    int nk = nj * n + ni;
                    if (visited[nk]) continue;
                    if (!IsWet(heights, filled, nk, cellThreshold)) continue;
                    visited[nk] = true;
                    stack.Push(nk);
                }
            }

            // For example, 12 cells at a 0.5 m step give 12 × 0.25 = 3 m².
            p.Area = p.Cells * step * step;
            p.WetXZ = wet.ToArray();
            basins.Add(p);
        }
        return basins;
    }

    /// <summary>
    /// Needs a threshold above zero; at zero, every cell that is land counts as wet.
    /// </summary>
    static bool IsWet(float[] heights, float[] filled, int k, float threshold) =>
        !float.IsNaN(heights[k]) && filled[k] - heights[k] >= threshold;

    /// <summary>Parallel-array min-heap keyed by float, no allocations per item.</summary>
    sealed class MinHeap
    {
        readonly int[] _keys;
        readonly float[] _values;
        public int Count;

        public MinHeap(int capacity)
        {
            _keys = new int[capacity];
            _values = new float[capacity];
        }

        public void Push(int key, float value)
        {
            int i = Count++;
            _keys[i] = key;
            _values[i] = value;
            while (i > 0)
            {
                int parent = (i - 1) / 2;
                if (_values[parent] <= _values[i]) break;
                Swap(i, parent);
                i = parent;
            }
        }

        /// <summary>
        /// Needs Count above zero. Among equal values, the order they come out in is not fixed.
        /// </summary>
        public int Pop(out float value)
        {
            int top = _keys[0];
            value = _values[0];
            Count--;
            _keys[0] = _keys[Count];
            _values[0] = _values[Count];
            int i = 0;
            for (;;)
            {
                int left = 2 * i + 1, right = left + 1, best = i;
                if (left < Count && _values[left] < _values[best]) best = left;
                if (right < Count && _values[right] < _values[best]) best = right;
                if (best == i) break;
                Swap(i, best);
                i = best;
            }
            return top;
        }

        void Swap(int a, int b)
        {
            (_keys[a], _keys[b]) = (_keys[b], _keys[a]);
            (_values[a], _values[b]) = (_values[b], _values[a]);
        }
    }
}

/// <summary>
/// Which of the basins the grid finds count as pools: by area, by depth, and
/// standing clear of the water level. Separate from the grid so it's tunable
/// without arrays or bounds.
/// </summary>
internal sealed class PitRules
{
    public const float DefaultMinArea = 1f, DefaultMaxArea = 60f,
        DefaultMinDepth = 0.02f, DefaultMaxDepth = 0.3f;

    public float MinArea = DefaultMinArea, MaxArea = DefaultMaxArea,
        MinDepth = DefaultMinDepth, MaxDepth = DefaultMaxDepth;

    /// <summary>
    /// With these defaults, a pool's bottom must stand above 30.5.
    /// </summary>
    public float WaterLevel = 30f, WaterMargin = 0.5f;

    /// <summary>A pool: its area within bounds, deep enough, and its bottom
    /// above the water level by more than the margin.</summary>
    public bool Accept(in Pit p) =>
        p.Area >= MinArea && p.Area <= MaxArea && p.MaxDepth >= MinDepth
        && p.Bottom > WaterLevel + WaterMargin;

    /// <summary>A copy with the spill clamped to at most MaxDepth above the
    /// bottom.</summary>
    public Pit Capped(Pit p)
    {
        // For example, a bottom at 31 with MaxDepth 0.3 caps the spill at 31.3. A shallower spill
        // stays as it is.
        p.Spill = Math.Min(p.Spill, p.Bottom + MaxDepth);
        return p;
    }
}
