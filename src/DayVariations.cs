/*
 * Derives repeatable random streams from a world seed, a day or period key, an optional
 * environment name and a purpose tag. Each purpose gets its own stream for the same day.
 */
using Unity.Mathematics;

namespace WeatherOverhaul;

internal static class DayVariations
{
    internal enum Use
    {
        Day,
        DayAir,
        Look,
        Storms,
        CumulusDrift,
        CongestusDrift,
        StrikesFar,
        StrikesNear,
        CloudFlashes,
    }

    /// <summary>
    /// The five draws are taken in a fixed order, and reordering them would change every day's
    /// values. Cover lands in [0.25, 0.75) and precipitation scale in [0.7, 1.3). Morning mist is
    /// on for draws below 0.4, which is about 40% of days.
    /// </summary>
    public static DayVariation For(int worldSeed, int day, string environment)
    {
        var r = Draws(worldSeed, day, environment, Use.Day);
        var cover = r.NextFloat();
        var type = r.NextFloat();
        var sunset = r.NextFloat();
        var precipitation = r.NextFloat();
        var mist = r.NextFloat();
        return new DayVariation
        {
            CloudCover = 0.25f + 0.5f * cover,
            CloudType = type,
            SunsetWarmth = sunset,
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
        // A null environment hashes as 0.
        var env = environment is null ? 0 : environment.GetStableHashCode();
        // The 64-bit key is split into its low and high halves, so periods that differ only in
        // their upper bits still seed differently.
        var seed = math.hash(new uint2(
            math.hash(new int4(worldSeed, (int)key, (int)(key >> 32), env)),
            (uint)use));
        return Random.CreateFromIndex(seed);
    }
}
