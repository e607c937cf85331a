/*
 * Sizes the fog volume at one cell per 8×8 screen pixels and maps depth to a 0 to 1 slice
 * coordinate on a logarithmic curve, with Decode undoing Encode.
 */
using System;

namespace WeatherOverhaul;

/// <summary>
/// The volumetric fog volume's shape and its depth coding, in the pass's own terms.
/// </summary>
internal static class VolumeGrid
{
    public const int VoxelPixels = 8;

    public const float Uniformity = 0.75f;

    /// <summary>
    /// This always evaluates to 0.5.
    /// </summary>
    private static float C => Math.Max(0.5f, 0.001f);

    private static float Log2(float v) => (float)(Math.Log(v) / Math.Log(2.0));

    /// <summary>Close-packs the slices toward the camera.</summary>
    public static DepthCoding Encoding(float near, float far)
    {
        var c = C;
        // Encode then reduces to mul·log2(c·(z−near)+1), which gives 0 at near and 1 at far; with
        // near 0 and far 100, d 0.5 decodes to 2·√51−2, about 12.3 m.
        var mul = 1f / Log2(c * (far - near) + 1f);
        return new DepthCoding(Log2(c) * mul, mul, near - 1f / c);
    }

    public static DepthCoding Decoding(float near, float far)
    {
        var c = C;
        return new DepthCoding(1f / c, Log2(c * (far - near) + 1f), near - 1f / c);
    }

    public static float Encode(float z, DepthCoding e) => e.X + e.Y * Log2(Math.Max(1e-30f, z - e.Z));

    public static float Decode(float d, DepthCoding p) => p.X * (float)Math.Pow(2.0, d * p.Y) + p.Z;

    /// <summary>The last slice's distance.</summary>
    public static float LastSliceDistance(DepthCoding decoding, int slices)
        => Decode(1f - 0.5f / Math.Max(1, slices), decoding);

    public static void Size(int screenW, int screenH, out int w, out int h)
    {
        // Rounds up, so 1921 pixels give 241 columns.
        w = Math.Max(1, (screenW + VoxelPixels - 1) / VoxelPixels);
        h = Math.Max(1, (screenH + VoxelPixels - 1) / VoxelPixels);
    }
}
