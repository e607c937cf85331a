using System;
using BrateRix.Shared;

namespace WeatherOverhaul
{
    // The cloud layer for the current weather: the regime's own params, shaped by the player's
    // roll for this weather's look, the rain variant, the biome and the user's tune.
    internal static class CloudWeather
    {
        /// <summary>
        /// The order of the steps is the order of precedence: the regime's params, then the rolled
        /// look, then the rain variant, then the biome chart, then the user's tune. A later step
        /// overwrites an earlier one.
        /// </summary>
        public static CloudParams Build(CloudRegime regime, in DayVariation variation, in SkyLook look, int biome, bool microDetails, int? forcedVariant, out int variant, float cumulusScale = 1f, float congestusScale = 1f, string? environment = null, float gameClouds = 0f)
        {
            CloudParams p = CloudRegimes.For(regime, in variation);
            // Scaling is clamped back to 0..1. A cumulus of 0.7 at scale 2 gives 1, not 1.4, and a
            // negative scale gives 0.
            p.Cumulus = Math.Min(1f, Math.Max(0f, p.Cumulus * cumulusScale));
            p.Congestus = Math.Min(1f, Math.Max(0f, p.Congestus * congestusScale));

            bool rainStorm = RainOrStorm(regime);
            SkyLooks.Apply(in look, ref p, PlainFair(regime, biome), rainStorm, microDetails,
                PresetSky(regime, biome));
            // Stays 0 for any weather other than rain or storm.
            variant = 0;
            if (rainStorm)
            {
                // A forced variant counts only when it is non-negative. A null or negative one
                // falls back to the rolled pick.
                variant = forcedVariant.HasValue && forcedVariant.Value >= 0 ? forcedVariant.Value : RainVariants.For(regime, look.VariantPick);
                RainVariants.Apply(variant, ref p, look.CumulusPick, look.BottomPick, look.ThicknessPick, look.AltostratusPick, look.BaseScalePick);
            }
            // After the look: a biome's chart outranks the weather you rolled.
            CloudBiomes.Apply(biome, regime, ref p, look.VariantPick);

            // Then the user's settings, after all of that: the game's cloud cover and the
            // environment's own tune are combined and applied on top.
            WeatherTune era = WeatherTune.Of(CloudRegimes.GameCover(regime, gameClouds));
            WeatherTune set = WeatherTunes.For(regime, environment);
            WeatherTune fx = WeatherTune.Combine(in set, in era);
            WeatherTunes.Apply(in fx, ref p);
            return p;
        }

        public static bool RainOrStorm(CloudRegime regime) => regime == CloudRegime.Rain || regime == CloudRegime.Storm;

        // Plain weather only: fair or broken skies outside the biomes with their own sky.
        public static bool PlainFair(CloudRegime regime, int biome) => (regime == CloudRegime.Fair || regime == CloudRegime.Broken)
            && biome != 32 && biome != 512 && biome != 64; // ashlands / mistlands / deep north
        /// <summary>
        /// This is the fair part of PlainFair, so plain broken skies get PlainFair but never
        /// PresetSky.
        /// </summary>
        public static bool PresetSky(CloudRegime regime, int biome) => regime == CloudRegime.Fair && PlainFair(regime, biome);
    }
}
