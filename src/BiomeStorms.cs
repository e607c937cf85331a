/*
 * Decides per biome and period whether a rainy weather that has no lightning gains storms, using a
 * seeded draw so the answer repeats for the same seed, period and weather name.
 */
using BrateRix.Shared;

namespace WeatherOverhaul;

internal static class BiomeStorms
{
    public const int Swamp = 2;
    public const int Plains = 16;

    public static float PlainsShare;
    public static float SwampShare;

    public static bool Adds(int worldSeed, long period, int biome, in EnvDescriptor e)
    {
        if (e.HasLightning || WeatherBlend.RainOf(e) < 0.5f)
        {
            return false;
        }

        // The biome must equal Plains or Swamp exactly, so a combined mask such as 18 gets a share
        // of 0 and never adds storms.
        var share = biome == Plains ? PlainsShare : biome == Swamp ? SwampShare : 0f;
        // NextFloat falls below share with probability share, so a share of 0.3 adds storms in
        // about 30% of periods.
        return share > 0f && DayVariations.Draws(worldSeed, period, e.Name, DayVariations.Use.Storms).NextFloat() < share;
    }

    public static EnvDescriptor Apply(int worldSeed, long period, int biome, EnvDescriptor e)
    {
        if (Adds(worldSeed, period, biome, e))
        {
            e.HasLightning = true;
        }

        return e;
    }
}
