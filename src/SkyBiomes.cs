/*
 * Biome codes are powers of two; Resolve returns Ashlands whenever inAshlands is set, otherwise
 * the given biome.
 */
using UnityEngine;

namespace WeatherOverhaul
{
    internal static class SkyBiomes
    {
        public const int Ashlands = 32;
        public const int DeepNorth = 64;
        public const int Ocean = 256;
        public const int Mistlands = 512;

        public static int Resolve(int biome, bool inAshlands)
        {
            return inAshlands ? Ashlands : biome;
        }
    }
}
