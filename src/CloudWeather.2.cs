namespace WeatherOverhaul;

/// <summary>Regime, tuned and biome-shaped cloud parameters for the two cloud renderers.</summary>
internal static class CloudWeather
{
    /// <summary>Cloud state: the regime's own tune, the sky look, the rain variant (rain regimes), the biome's
    /// shape, then the environment's weather tune last.</summary>
    public static CloudParams Build(CloudRegime regime, in DayVariation variation, in SkyLook look, int biome, bool microDetails,
        int? forcedVariant, out int variant, float cumulusScale = 1f, float congestusScale = 1f, string environment = null)
    {
        // The regime's tune comes first; every later step edits this copy in order, so the weather
        // tune applied last wins over the look, rain variant and biome.
        CloudParams p = CloudRegimes.For(regime, variation);
        // The configured deck scales, clamped to 0..1.
        double cumulusTarget = System.Math.Min(1f, System.Math.Max(0f, p.Cumulus * cumulusScale));
        // Only the stored value is narrowed to float; a scale of 2 on a cumulus of 0.6 gives 1.2,
        // clamped to 1.
        p.Cumulus = (float)cumulusTarget;
        p.Congestus = System.Math.Min(1f, System.Math.Max(0f, p.Congestus * congestusScale));
        bool rain = RainOrStorm(regime);
        SkyLooks.Apply(look, ref p, PlainFair(regime, biome), rain, microDetails, PresetSky(regime, biome));
        variant = 0;
        if (rain)
        {
            // A forced variant applies only when it is zero or more; null or negative falls back
            // to the look's pick.
            variant = forcedVariant is >= 0 ? forcedVariant.Value : RainVariants.For(regime, look.VariantPick);
            RainVariants.Apply(variant, ref p, look.CumulusPick, look.BottomPick, look.ThicknessPick, look.AltostratusPick, look.BaseScalePick);
        }
        // The biome shapes the sky after the rain variant, so biome edits override the variant's.
        CloudBiomes.Apply(biome, regime, ref p, look.VariantPick);
        // The environment may be null, the parameter's default when none is given.
        WeatherTune tune = WeatherTunes.For(regime, environment);
        WeatherTunes.Apply(tune, ref p);
        return p;
    }

    /// <summary>The wet skies: rain and storm.</summary>
    public static bool RainOrStorm(CloudRegime regime) => regime is CloudRegime.Rain or CloudRegime.Storm;

    /// <summary>A plain fair sky: a clear or broken regime outside the Mistlands, the Deep North and the Ashlands.</summary>
    public static bool PlainFair(CloudRegime regime, int biome) =>
        regime is CloudRegime.Clear or CloudRegime.Broken
        && biome != (int)Heightmap.Biome.Mistlands && biome != (int)Heightmap.Biome.DeepNorth && biome != (int)Heightmap.Biome.AshLands;

    /// <summary>A clear regime on a plain fair sky takes the preset sky.</summary>
    public static bool PresetSky(CloudRegime regime, int biome) => regime is CloudRegime.Clear && PlainFair(regime, biome);
}
