using HarmonyLib;
using UnityEngine;

namespace WeatherOverhaul
{
    // The ambient fog density for a preset at a given time of day and height, combining the
    // preset's visibility, the day's morning mist and the near haze settings.
    public static class BuiltInFog
    {
        internal static AirConfig Air;

        public static float Density(EnvSetup env, float fogDensity, float dayFraction, float height)
        {
            AirConfig air = Air;
            // Without air settings or a preset the game's own density is returned unchanged.
            if (air == null || env == null) return fogDensity;

            // Rain and snow as the weather state reads them for this preset.
            var thought = WeatherStateSource.Describe(env);
            float rain = WeatherBlend.RainOf(in thought);
            float snow = WeatherBlend.SnowOf(in thought);

            // The preset's visibility, then this day's morning mist; the diagnostics override,
            // when set, replaces the day's figure.
            float density = Visibility.Of(fogDensity, air.VisibilityScale.Value, env.m_name);
            var env_ = EnvMan.instance;
            // With no world the day and seed fall back to 0, so the same preset still gets a
            // stable mist.
            int day = env_ != null ? env_.GetDay() : 0;
            int seed = ZNet.World != null ? ZNet.World.m_seed : 0;
            float mist = WeatherDiagnostics.AirMistOverride
                ?? DayVariations.For(seed, day, env.m_name).MorningMist;
            float mistAmount = HeightFog.MistAmount(dayFraction, mist, rain, snow);

            // Haze and mist layers, the near haze, and the height above the water level.
            float waterLevel = ZoneSystem.instance != null ? ZoneSystem.instance.m_waterLevel : 30f;
            var haze = HeightFog.Haze(density, Visibility.HeightOf(rain, snow, fogDensity));
            var mists = HeightFog.Mist(mistAmount);
            // The near haze is limited to a density of 0.006, then scaled by the setting with
            // negatives treated as 0.
            float near = Mathf.Min(fogDensity, 0.006f)
                       * Mathf.Max(0f, air.NearHaze.Value);
            // The near haze begins no closer than 1 unit.
            float nearStart = Mathf.Max(1f, air.NearHazeDistance.Value);
            float depth = height - waterLevel;

            var none = default(AirLayer);
            // No extra air layer is passed here.
            return HeightFog.BuiltInDensity(in haze, in mists, near, nearStart, depth, in none);
        }
    }
}
