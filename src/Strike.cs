using UnityEngine;

namespace WeatherOverhaul
{
    internal struct Strike
    {
        public StrikeKind Kind;
        public float X, Z;                      // where the bolt reaches the ground, in world space
        /// <summary>
        /// In radians, so trigonometry takes it without conversion.
        /// </summary>
        public float Heading;                   // radians
        public float Length;
        public float Distance;
        public int Seed;
        /// <summary>
        /// Zero means a single flash.
        /// </summary>
        public int Strokes;                     // flashes after the first, when it brought others
        public float Gap;                       // seconds between those
        /// <summary>
        /// A double, so it keeps precision over a long session.
        /// </summary>
        public double Time;
    }

    internal enum StrikeKind
    {
        Ground,
        CloudToCloud,
        InCloud
    }
}
