using System.Collections.Generic;

namespace WeatherOverhaul;

// ---------------------------------------------------------------------------
// The puddle mesh. Engine-free: its outputs go to a UnityEngine.Mesh
// and its inputs are the pits. One flat quad per grid cell touching a wet
// sample, at the pit's spill level; every vertex carries the pit's floor and
// spill.
// ---------------------------------------------------------------------------
internal sealed class PuddleGeometry
{
    public float[] Positions;   // x, y, z per vertex (four per quad)
    public float[] Levels;      // floor and spill, interleaved
    public int[] Triangles;
    public int QuadCount;
    public float MinY;
    public float MaxY;
}

internal static class PuddleMeshBuilder
{
    /// <summary>
    /// Quads from different pits are not merged, so overlapping pits draw overlapping quads.
    /// </summary>
    public static PuddleGeometry Build(IReadOnlyList<Pit> pits)
    {
        List<float> positions = new List<float>();
        List<float> levels = new List<float>();
        List<int> triangles = new List<int>();
        HashSet<(long, long)> cells = new HashSet<(long, long)>();
        float minY = float.MaxValue;
        float maxY = float.MinValue;
        foreach (Pit pit in pits)
        {
            cells.Clear();
            float step = pit.Step;
            int n = pit.WetXZ.Length;
            for (int k = 0; k < n; k += 2)
            {
                // Sample coordinates go back to integer grid indices by rounding, so the grid
                // origin should lie on a multiple of the step.
                long i = (long)System.Math.Round(pit.WetXZ[k] / step);
                long j = (long)System.Math.Round(pit.WetXZ[k + 1] / step);
                // Each wet sample adds the four cells around it, so the quads extend one cell past
                // the wet area; the set keeps shared cells once per pit.
                cells.Add((i - 1, j - 1));   // the four cells that share this sample as a corner
                cells.Add((i, j - 1));
                cells.Add((i - 1, j));
                cells.Add((i, j));
            }
            foreach ((long ii, long jj) in cells)
            {
                float x0 = ii * step;
                float x1 = x0 + step;
                float z0 = jj * step;
                float z1 = z0 + step;
                int v = positions.Count / 3;
                positions.AddRange(new[] {
                    x0, pit.Spill, z0,  x0, pit.Spill, z1,  x1, pit.Spill, z1,  x1, pit.Spill, z0 });
                for (int k = 0; k < 4; k++) { levels.Add(pit.Bottom); levels.Add(pit.Spill); }
                triangles.AddRange(new[] { v, v + 1, v + 2, v, v + 2, v + 3 });
            }
            minY = System.Math.Min(minY, pit.Bottom);
            maxY = System.Math.Max(maxY, pit.Spill);
        }
        return new PuddleGeometry
        {
            Positions = positions.ToArray(), Levels = levels.ToArray(), Triangles = triangles.ToArray(),
            QuadCount = triangles.Count / 6,
            MinY = pits.Count == 0 ? 0f : minY, MaxY = pits.Count == 0 ? 0f : maxY
        };
    }
}
