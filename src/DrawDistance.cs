using System;

namespace WeatherOverhaul;

/// <summary>The terrain's drawn reach: its safe edge, the distance where the game shows only
/// low-detail terrain, and the edge measured along the view.</summary>
internal static class DrawDistance
{
    public const float DefaultTerrainSize = 2400f;
    public const float DefaultUpdateStep = 256f;
    public const float StartFraction = 0.75f;
    public const float EndFraction = 0.97f;
    public const float MinEdge = 200f;
    public const float LodDepth = 1f;

    /// <summary>The diagonal of the near simulation area, at least one zone.</summary>
    public static float LodHideDistance(int nearSimulationDistance, float zoneSize)
        => Math.Max(1, nearSimulationDistance) * (float)Math.Sqrt(2d * zoneSize * zoneSize);

    /// <summary>The haze past the low-detail distance, rising to full at the edge.</summary>
    public static float LodHaze(float horizontal, float lodHide, float edge)
    {
        // The comparison also rejects a NaN edge, and the +1 keeps the divisor away from zero.
        if (!(edge > lodHide + 1f) || float.IsNaN(horizontal)) return 0f;
        // For example, lodHide 181, edge 981 and horizontal 581 give 0.5.
        return LodDepth * Math.Min(1f, Math.Max(0f, (horizontal - lodHide) / (edge - lodHide)));
    }

    /// <summary>Half the terrain's size and the edge kept clear of its update step, with
    /// defaults for values that are not usable.</summary>
    public static void Safe(float terrainSize, float updateStep, out float half, out float safe)
    {
        // The negated test also catches NaN, zero and negative sizes.
        if (!(terrainSize > 0f) || float.IsInfinity(terrainSize)) terrainSize = DefaultTerrainSize;
        if (!(updateStep >= 0f) || float.IsInfinity(updateStep)) updateStep = DefaultUpdateStep;
        half = terrainSize * 0.5f;
        // For example, 2400 and 256 give half 1200 and safe 944. The safe edge never drops below
        // 200.
        safe = Math.Max(MinEdge, half - updateStep);
    }

    /// <summary>The distance from the camera to the terrain square's edge along the view,
    /// or the safe edge where the camera is outside it or the input is not usable.</summary>
    public static float Edge(float centerX, float centerZ, float half, float camX, float camZ, float dirX, float dirZ, float safe)
    {
        // The sum is NaN if any input is, so one test covers all five.
        if (float.IsNaN(centerX + centerZ + half + camX + camZ) || !(half > 0f)) return safe;
        float dx = camX - centerX;
        float dz = camZ - centerZ;
        // A camera on or outside the square's border gets the safe edge.
        if (Math.Abs(dx) >= half || Math.Abs(dz) >= half) return safe;
        float length = (float)Math.Sqrt(dirX * dirX + dirZ * dirZ);
        // Looking straight up or down, the horizontal direction has no length, so half is
        // returned.
        if (!(length > 0.0001f)) return half;
        float nx = dirX / length;
        float nz = dirZ / length;
        float distance = float.MaxValue;
        // This is the distance along the ray to the nearer wall. For example, with dx 600, facing
        // +x and half 1200, it is 600.
        if (Math.Abs(nx) > 1e-6f) distance = Math.Min(distance, ((nx > 0f ? half : -half) - dx) / nx);
        if (Math.Abs(nz) > 1e-6f) distance = Math.Min(distance, ((nz > 0f ? half : -half) - dz) / nz);
        return distance;
    }
}
