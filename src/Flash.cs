/*
 * Holds one lightning flash as plain fields: a world point, its reach and peak, a start, follow-up
 * strokes with their gap, and its source.
 */
using UnityEngine;

namespace WeatherOverhaul
{
    internal struct Flash
    {
        public float X, Y, Z;
        public float Radius;
        public float Peak;
        public float Start;
        public int Strokes;
        public float Gap;
        public FlashSource Source;
    }

    internal enum FlashSource
    {
        GameBolt,
        InCloud,
        Bolt
    }
}
