using UnityEngine;

namespace WeatherOverhaul
{
    /// <summary>One flash of a storm: where it happened in the world, how far it reaches and
    /// how bright it peaks.</summary>
    public struct StormFlash
    {
        /// <summary>
        /// A world position, unlike Flash, which holds loose floats.
        /// </summary>
        public Vector3 Position;
        public float Radius;
        public float Peak;
        /// <summary>
        /// Stored as a duration here, where Flash keeps a start time and a gap.
        /// </summary>
        public float Duration;
        public int Strokes;
        public StormFlashSource Source;
    }

    /// <summary>
    /// Same members in the same order as FlashSource, so the two map one to one.
    /// </summary>
    public enum StormFlashSource { GameBolt, InCloud, Bolt }
}
