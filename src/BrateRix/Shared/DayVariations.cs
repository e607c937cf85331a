/*
 * Derives repeatable random values for each day from the world seed, a day key and an optional
 * environment name. Draws hashes those inputs into a seed and then mixes in a Use tag, so each
 * purpose gets its own stream for the same day. For reads five floats in a fixed order, so
 * changing that order changes every generated day.
 */
using Unity.Mathematics;
using Random = Unity.Mathematics.Random;

namespace BrateRix.Shared
{
    /// <summary>Seeded draws for each day of a world.</summary>
    internal static class DayVariations
    {
        public static DayVariation For(int worldSeed, int day, string environment)
        {
            Random draws = Draws(worldSeed, day, environment, Use.Day);
            float cover = draws.NextFloat();
            float type = draws.NextFloat();
            float warmth = draws.NextFloat();
            float precipitation = draws.NextFloat();
            float mist = draws.NextFloat();
            // With NextFloat in [0, 1), cover spans 0.25 to 0.75, the precipitation scale spans
            // 0.7 to 1.3, and morning mist is on when the draw is below 0.4.
            return new DayVariation
            {
                CloudCover = 0.25f + 0.5f * cover,
                CloudType = type,
                SunsetWarmth = warmth,
                PrecipitationScale = 0.7f + 0.6f * precipitation,
                MorningMist = mist < 0.4f ? 1f : 0f,
            };
        }

        public static float Air(int worldSeed, int day)
        {
            return Draws(worldSeed, day, null, Use.DayAir).NextFloat();
        }

        internal static Random Draws(int worldSeed, long key, string environment, Use use)
        {
            // A null environment hashes as 0, which is how Air gets one value per day across all
            // environments.
            int env = environment != null ? environment.GetStableHashCode() : 0;
            // The 64-bit key is split into its low and high halves, so keys beyond the int range
            // still seed differently.
            uint seed = math.hash(new int4(worldSeed, (int)key, (int)(key >> 32), env));
            return Random.CreateFromIndex(math.hash(new uint2(seed, (uint)use)));
        }

        internal enum Use
        {
            Day = 0,
            DayAir = 1,
            Look = 2,
            Storms = 3,
            CumulusDrift = 4,
            CongestusDrift = 5,
            StrikesFar = 6,
            StrikesNear = 7,
            CloudFlashes = 8,
            Stratosphere = 9,
            SunsetColours = 10,
        }
    }
}
