/*
 * Builds a square height grid around a center, lined up with the sample lattice of a reference
 * heightmap so that heightmap samples land on grid nodes. Align fixes the origin and size,
 * Overlaps picks the heightmaps that reach the grid, and Write copies their samples into it.
 */
using System;

namespace WeatherOverhaul;

/// <summary>
/// Heights holds N by N values row-major at index z * N + x. Step is the world spacing between
/// nodes, and OriginX and OriginZ give the world position of node 0.
/// </summary>
internal sealed class HeightSnapshot
{
    public float[] Heights;
    public int N;
    public float Step;
    public float OriginX;
    public float OriginZ;
    public int Version;
}

internal static class HeightGridBuilder
{
    /// <summary>
    /// n counts both ends of the 2 * half span, so half 64 with step 2 gives 65 nodes. The
    /// reference's first sample sits refWidth / 2 steps, using integer division, before refX. The
    /// origin is the lattice point nearest to the center minus half.
    /// </summary>
    public static void Align(float refX, float refZ, int refWidth, float step,
        float centerX, float centerZ, float half,
        out float originX, out float originZ, out int n)
    {
        n = (int)Math.Round(2 * half / step) + 1;
        var gridX = refX - refWidth / 2 * step;
        var gridZ = refZ - refWidth / 2 * step;
        originX = gridX + (float)Math.Round((centerX - half - gridX) / step) * step;
        originZ = gridZ + (float)Math.Round((centerZ - half - gridZ) / step) * step;
    }

    /// <summary>
    /// Treats the heightmap as a square of width * step centered on hmX and hmZ and tests it
    /// against the grid span, with touching edges counted as overlap.
    /// </summary>
    public static bool Overlaps(float hmX, float hmZ, int width, float step, float originX, float originZ, int n)
    {
        var reach = width * step * 0.5f;
        var span = (n - 1) * step;
        return !(hmX + reach < originX) && !(hmX - reach > originX + span)
            && !(hmZ + reach < originZ) && !(hmZ - reach > originZ + span);
    }

    /// <summary>
    /// Each of the (width + 1)² samples goes to its nearest grid node as local height plus hmY.
    /// Samples outside the grid are skipped, and a later heightmap overwrites an earlier one
    /// wherever they share nodes.
    /// </summary>
    public static void Write(float[] grid, int n, float step, float originX, float originZ,
        float hmX, float hmY, float hmZ, int width, Func<int, int, float> localHeight)
    {
        for (var i = 0; i <= width; i++)
        {
            var gz = (int)Math.Round((hmZ + (i - width / 2) * step - originZ) / step);
            if (gz < 0 || gz >= n)
            {
                continue;
            }

            for (var j = 0; j <= width; j++)
            {
                var gx = (int)Math.Round((hmX + (j - width / 2) * step - originX) / step);
                if (gx < 0 || gx >= n)
                {
                    continue;
                }

                grid[gz * n + gx] = localHeight(j, i) + hmY;
            }
        }
    }
}
