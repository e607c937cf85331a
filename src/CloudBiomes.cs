/*
 * Adjusts cloud parameters in place for a few biomes; any other biome leaves them untouched.
 * Ashlands sets a tint and glow, Mistlands lowers and narrows the layer and turns on veil and
 * altostratus, and Deep North cuts cumulus in snow.
 */
using System;
using UnityEngine;

namespace WeatherOverhaul
{
    internal static class CloudBiomes
    {
        public const float MistGameFloor = 0.75f;
        public const float AshShape = 0.4f;
        public const float AshOpenShape = 0.5f;
        public const float AshOpenShare = 0.25f;
        public const float AshMinDensity = 0.5f;
        public const float AshBaseShape = 0.65f;

        /// <summary>
        /// pick only matters for the Ash regime in Ashlands, where pick ≥ 0.75 sets ShapeFactor to
        /// 0.5.
        /// </summary>
        public static void Apply(int biome, CloudRegime regime, ref CloudParams p, float pick = 0f)
        {
            switch (biome)
            {
                case SkyBiomes.Ashlands:
                    p.Tint = AshTint;
                    p.Glow = AshGlow;
                    if (regime == CloudRegime.Ash)
                    {
                        if (pick >= MistGameFloor) p.ShapeFactor = 0.5f;
                        p.BaseShape = Math.Min(p.BaseShape, AshBaseShape);
                    }
                    // A floor, not a setting: thicker values stay as they are.
                    p.DensityMultiplier = Math.Max(p.DensityMultiplier, 0.5f);
                    return;
                case SkyBiomes.Mistlands:
                    p.BottomAltitude = Math.Min(p.BottomAltitude, 450f);
                    // Storms keep their full altitude range.
                    if (regime != CloudRegime.Storm) p.AltitudeRange = Math.Min(p.AltitudeRange, 1500f);
                    p.Tint = MistTint;
                    p.Altostratus = 1f;
                    p.DensityMultiplier = Math.Max(p.DensityMultiplier, 0.5f);
                    p.Veil = 1f;
                    p.Storminess = Math.Max(p.Storminess, 0.5f);
                    p.Cumulus = Math.Max(p.Cumulus, 0.45f);
                    // Rain clamped to 0..1 lowers the lift: rain 0 gives 1.5, 0.4 gives 0.9, 1 or
                    // more gives 0.
                    p.VeilLift = 1.5f * (1f - Math.Min(1f, Math.Max(0f, p.Rain)));
                    p.GameFloor = MistGameFloor;
                    return;
                case SkyBiomes.DeepNorth:
                    if (regime == CloudRegime.Snow || regime == CloudRegime.Blizzard)
                    {
                        // Deep North reuses AshShape, 0.4, as a cumulus multiplier.
                        p.Cumulus *= AshShape;
                        p.AltitudeRange = Math.Min(p.AltitudeRange, 1500f);
                    }
                    return;
            }
        }

        public static readonly Rgb AshTint = new Rgb(0.62f, 0.56f, 0.52f);
        public static readonly Rgb AshGlow = new Rgb(0.2f, 0.048f, 0.012f);
        public static readonly Rgb MistTint = new Rgb(0.95f, 0.9f, 1f);
    }
}
