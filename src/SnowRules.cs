/*
 * Holds snow threshold constants and measures colour spread: largest minus smallest channel,
 * clamped to zero through one.
 */
using System;

namespace WeatherOverhaul
{
    internal static class SnowRules
    {
        public const float SlopeLow = 0.82f;
        public const float SlopeHigh = 0.87f;
        public const float CoverEdge = 0.35f;
        public const float EdgeSlopeMiddle = 0.845f;
        public const float EdgeSlopeLow = 0.76f;
        public const float BiomeVisible = 0.12f;

        public static float Cleared(float r, float g, float b)
        {
            // For (0.9, 0.5, 0.2) this gives 0.7; equal channels give 0.
            float middle = Math.Max(r, Math.Max(g, b)) - Math.Min(r, Math.Min(g, b));
            return middle < 0f ? 0f : middle > 1f ? 1f : middle;
        }
    }
}
