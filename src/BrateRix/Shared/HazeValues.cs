/*
 * Holds the three horizon haze settings and compares them with tolerances: under 0.005 for both
 * haze strengths and under 0.5 for the distance. Values that differ only within those tolerances
 * count as equal.
 */
using System;

namespace BrateRix.Shared
{
    /// <summary>The three haze settings; equal within the settings' own steps.</summary>
    public readonly struct HazeValues : IEquatable<HazeValues>
    {
        public readonly float NearHaze;
        public readonly float NearHazeDistance;
        public readonly float FarLandsHaze;

        public HazeValues(float nearHaze, float nearHazeDistance, float farLandsHaze)
        {
            NearHaze = nearHaze;
            NearHazeDistance = nearHazeDistance;
            FarLandsHaze = farLandsHaze;
        }

        public bool Equals(HazeValues o)
        {
            return Math.Abs(NearHaze - o.NearHaze) < 0.005f
                && Math.Abs(NearHazeDistance - o.NearHazeDistance) < 0.5f
                && Math.Abs(FarLandsHaze - o.FarLandsHaze) < 0.005f;
        }

        public override bool Equals(object o)
        {
            return o is HazeValues other && Equals(other);
        }

        public override int GetHashCode()
        {
            // The hash is constant because a tolerant Equals has no rounding that equal values are
            // sure to share.
            return 0;
        }
    }
}
