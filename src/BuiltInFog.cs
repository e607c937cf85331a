/*
 * Works out the fog density the game's own scene fog should carry for an environment. Rain, snow,
 * the game's fog density, the day and the world seed set the haze and mist layers, and these go to
 * HeightFog.BuiltInDensity with a capped near-camera haze and a height taken from sea level.
 */
using UnityEngine;

namespace WeatherOverhaul;

/// <summary>
/// Density the game gives the scene itself, for the transition's blend: the same haze and mist layers the
/// frame passes apply, plus the near-camera haze, with no sea layer.
/// </summary>
public static class BuiltInFog
{
    internal static AirConfig Air;

    public static float Density(EnvSetup env, float fogDensity, float dayFraction, float height)
    {
        AirConfig air = Air;
        // Without the air settings or an environment, the game's density passes through unchanged.
        if (air == null || env == null)
            return fogDensity;
        EnvDescriptor d = WeatherStateSource.Describe(env);
        float rain = WeatherBlend.RainOf(d), snow = WeatherBlend.SnowOf(d);
        float visibility = BrateRix.Shared.Visibility.Of(fogDensity, air.VisibilityScale.Value, env.m_name);
        EnvMan em = EnvMan.instance;
        // Without an EnvMan or a world, the day and the seed fall back to 0.
        int day = em != null ? em.GetDay() : 0;
        int seed = ZNet.World != null ? ZNet.World.m_seed : 0;
        // A diagnostics mist value, when set, replaces the day's morning mist.
        float morning = WeatherDiagnostics.AirMistOverride
            ?? BrateRix.Shared.DayVariations.For(seed, day, env.m_name).MorningMist;
        float mist = BrateRix.Shared.HeightFog.MistAmount(dayFraction, morning, rain, snow);
        float seaLevel = ZoneSystem.instance != null ? ZoneSystem.instance.m_waterLevel : 30f;
        var haze = BrateRix.Shared.HeightFog.Haze(visibility,
            BrateRix.Shared.Visibility.HeightOf(rain, snow, fogDensity));
        var mistLayer = BrateRix.Shared.HeightFog.Mist(mist);
        // The game's density is capped at 0.006 and scaled by NearHaze, which is floored at 0.
        // With density 0.02 and NearHaze 0.5 this gives 0.003.
        float near = Mathf.Min(fogDensity, 0.006f) * Mathf.Max(0f, air.NearHaze.Value);
        float nearDistance = Mathf.Max(1f, air.NearHazeDistance.Value);
        var sea = new BrateRix.Shared.AirLayer();
        // With no ZoneSystem the sea level is 30, so a height of 45 passes as 15.
        return BrateRix.Shared.HeightFog.BuiltInDensity(in haze, in mistLayer, near, nearDistance,
            height - seaLevel, in sea);
    }
}
