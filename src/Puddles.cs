/*
 * Plain data records: one ground hollow where rain collects, with its cell count, area, depth,
 * spill level and bounds, and the puddle rendering settings.
 */
namespace WeatherOverhaul
{
    /// <summary>One hollow in the ground where rain collects.</summary>
    internal struct Pit
    {
        public int Cells;
        public float Area;
        public float MaxDepth;
        public float Bottom;
        public float Spill;
        public float MinX;
        public float MaxX;
        public float MinZ;
        public float MaxZ;
        public float BottomX;
        public float BottomZ;
        public float Step;
        /// <summary>
        /// An array is a reference, so copying a Pit shares this array.
        /// </summary>
        public float[] WetXZ;
    }

    internal struct PuddleQuality
    {
        public int ReflectionSteps;
        public float WindowHalf;
        public bool Ripples;
    }
}
