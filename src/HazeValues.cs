using System;

namespace WeatherOverhaul
{
    // What a preset means: the three settings that belong to it, and nothing else.
    readonly struct HazeValues : IEquatable<HazeValues>
    {
        public readonly float NearHaze, NearHazeDistance, FarLandsHaze;

        public HazeValues(float nearHaze, float nearHazeDistance, float farLandsHaze)
        {
            NearHaze = nearHaze;
            NearHazeDistance = nearHazeDistance;
            FarLandsHaze = farLandsHaze;
        }

        // Equal within config-file rounding.
        public bool Equals(HazeValues o)
        {
            return Math.Abs(NearHaze - o.NearHaze) < 0.005f
                && Math.Abs(NearHazeDistance - o.NearHazeDistance) < 0.5f
                && Math.Abs(FarLandsHaze - o.FarLandsHaze) < 0.005f;
        }

        public override bool Equals(object o) { return o is HazeValues h && Equals(h); }
        // One hash for all, since values equal within the tolerance may lie apart.
        public override int GetHashCode() { return 0; }
    }
}
