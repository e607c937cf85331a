/*
 * A lower and an upper sample count; two four-byte ints make the 8 bytes noted.
 */
using UnityEngine;

namespace WeatherOverhaul
{
    internal struct SkyQuality                                     // 8 bytes
    {
        public int MinSamples;
        public int MaxSamples;
    }
}
