using System.Collections.Generic;

namespace WeatherOverhaul;

// ---------------------------------------------------------------------------
// Where water would lie, on the grid. Engine-free: a heightfield in, the
// basins out. A priority flood from the border fills every depression up to
// its lowest rim; cells filled at least the threshold above their own height
// are wet, and connected wet cells form a pit.
// ---------------------------------------------------------------------------
internal static class PitGrid
{
    private static readonly int[] Di = { 1, -1, 0, 0, 1, 1, -1, -1 };
    private static readonly int[] Dj = { 0, 0, 1, -1, 1, -1, 1, -1 };

    // row-major, n x n; NaN is a hole in the mesh and contains nothing.
    public static List<Pit> Find(float[] heights, int n, float step,
                                 float originX, float originZ, float cellThreshold)
    {
        int count = n * n;
        float[] filled = new float[count];
        bool[] final = new bool[count];
        MinHeap heap = new MinHeap(count);

        for (int k = 0; k < count; k++)
        {
            // i is the column (x), j the row (z).
            int i = k % n;
            int j = k / n;
            bool hole = float.IsNaN(heights[k]);
            if (hole || i == 0 || j == 0 || i == n - 1 || j == n - 1)
            {
                // The border and the holes seed the flood; a hole drains at minus
                // infinity, so no basin holds water against it.
                filled[k] = hole ? float.NegativeInfinity : heights[k];
                final[k] = true;
                heap.Push(k, filled[k]);
            }
        }

        // Cells pop from lowest to highest, so each cell's level is the lowest rim over which
        // water can leave it.
        while (heap.Count > 0)
        {
            int k = heap.Pop(out float h);
            int i = k % n;
            int j = k / n;
            for (int d = 0; d < 8; d++)
            {
                int a = i + Di[d];
                int b = j + Dj[d];
                if (a < 0 || b < 0 || a >= n || b >= n) continue;
                int m = b * n + a;
                // A cell is final when first reached: the heap order guarantees no lower path
                // arrives later.
                if (final[m]) continue;
                final[m] = true;
                // Water stands at the higher of the cell's ground and the level it came from; e.g.
                // ground 2.0 reached from 2.3 fills to 2.3.
                filled[m] = System.Math.Max(heights[m], h);
                heap.Push(m, filled[m]);
            }
        }

        bool[] seen = new bool[count];
        List<Pit> pits = new List<Pit>();
        // Depth-first, despite the name; the order does not change the result.
        Stack<int> queue = new Stack<int>();
        for (int start = 0; start < count; start++)
        {
            if (seen[start] || !IsWet(heights, filled, start, cellThreshold)) continue;

            Pit pit = new Pit { Bottom = float.MaxValue, Spill = float.MinValue,
                                MinX = float.MaxValue, MinZ = float.MaxValue,
                                MaxX = float.MinValue, MaxZ = float.MinValue, Step = step };
            List<float> cells = new List<float>();
            seen[start] = true;
            queue.Push(start);
            while (queue.Count > 0)
            {
                int k = queue.Pop();
                int i = k % n;
                int j = k / n;
                float x = originX + i * step;
                float z = originZ + j * step;

                pit.Cells++;
                cells.Add(x);
                cells.Add(z);
                // Depth is the fill above ground, and the spill is the highest fill in the pit.
                pit.MaxDepth = System.Math.Max(pit.MaxDepth, filled[k] - heights[k]);
                pit.Spill = System.Math.Max(pit.Spill, filled[k]);
                if (heights[k] < pit.Bottom)
                {
                    pit.Bottom = heights[k];
                    pit.BottomX = x;
                    pit.BottomZ = z;
                }
                pit.MinX = System.Math.Min(pit.MinX, x);
                pit.MaxX = System.Math.Max(pit.MaxX, x);
                pit.MinZ = System.Math.Min(pit.MinZ, z);
                pit.MaxZ = System.Math.Max(pit.MaxZ, z);

                // Through the 8 neighbours, as the filling function did: pits connect diagonally.
                for (int d = 0; d < 8; d++)
                {
                    int a = i + Di[d];
                    int b = j + Dj[d];
                    if (a < 0 || b < 0 || a >= n || b >= n) continue;
                    int m = b * n + a;
                    if (seen[m] || !IsWet(heights, filled, m, cellThreshold)) continue;
                    seen[m] = true;
                    queue.Push(m);
                }
            }
            // Area counts cells, not measured outline; e.g. 25 cells at step 0.5 give 6.25.
            pit.Area = pit.Cells * step * step;
            pit.WetXZ = cells.ToArray();
            pits.Add(pit);
        }
        return pits;
    }

    private static bool IsWet(float[] heights, float[] filled, int k, float threshold)
    {
        // Holes are never wet, so a pit cannot cross one.
        return !float.IsNaN(heights[k]) && filled[k] - heights[k] >= threshold;
    }

    // A binary min-heap of (key, value): push and pop in place, no per-cell allocation.
    private sealed class MinHeap
    {
        private readonly int[] _keys;
        private readonly float[] _values;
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
        /// Caller must ensure Count &gt; 0.
        /// </summary>
        public int Pop(out float value)
        {
            int key = _keys[0];
            value = _values[0];
            // The last element moves to the root and sinks to its place.
            Count--;
            _keys[0] = _keys[Count];
            _values[0] = _values[Count];
            int i = 0;
            while (true)
            {
                int child = 2 * i + 1;
                int next = i;
                if (child < Count && _values[child] < _values[next]) next = child;
                if (child + 1 < Count && _values[child + 1] < _values[next]) next = child + 1;
                if (next == i) break;
                Swap(i, next);
                i = next;
            }
            return key;
        }

        private void Swap(int a, int b)
        {
            (_keys[a], _keys[b]) = (_keys[b], _keys[a]);
            (_values[a], _values[b]) = (_values[b], _values[a]);
        }
    }
}
