using System;

namespace WeatherOverhaul
{
    internal static class CloudRegimes
    {
        // At the default, half of all clear days are broken. NaN falls back to the default and out-of-range values
        // are clamped.
        public const float BrokenShareDefault = 0.5F;

        /// <summary>
        /// This is public and writable, and it is read each time FairBelow is evaluated, so a
        /// change takes effect on the next classification.
        /// </summary>
        public static float BrokenShare = BrokenShareDefault;

        private static float FairBelow
        {
            get
            {
                // Clear days with a cloud type below this value are fair, and the rest are broken.
                // At the default share this is 0.5.
                return 1F - (float.IsNaN(BrokenShare) ? BrokenShareDefault : Clamp01(BrokenShare));
            }
        }

        // A loose sub-range of the stored type, so the same seed keeps its place whatever the share is set to
        public static float FairType(float type)
        {
            float below = FairBelow;
            if (!(below > 0F))
            {
                return type;
            }

            // The type is rescaled so that the fair range always spans 0..0.5. With a share of
            // 0.75, FairBelow is 0.25 and a type of 0.2 becomes 0.4. A share of 1 leaves no fair
            // days, so the type is returned unchanged.
            return Clamp01(type * (1F - BrokenShareDefault) / below);
        }

        public static CloudRegime Classify(string environment, float rain, float snow, float fog, in DayVariation v)
        {
            // Snow is decided first
            if (snow >= 0.5f)
            {
                return fog >= 0.04f ? CloudRegime.Blizzard : CloudRegime.Snow;
            }

            // Rain only counts once snow has been ruled out, so a snowy day with rain is never
            // read as rain.
            if (rain >= 0.5f)
            {
                // A null environment name can never make a storm here.
                return environment != null && environment.IndexOf("thunder", StringComparison.OrdinalIgnoreCase) >= 0
                    ? CloudRegime.Storm : CloudRegime.Rain;
            }

            if (fog >= 0.015f)
            {
                return CloudRegime.Fog;
            }

            // A NaN cloud type fails the comparison and so counts as broken.
            if (!(v.CloudType < FairBelow))
            {
                return CloudRegime.Broken;
            }

            return CloudRegime.Fair;
        }

        // The biome says what the sky above it makes; the coarse chain in Classify knows none of it.
        public static CloudRegime Classify(string environment, float rain, float snow, float fog, in DayVariation v, int biome, float lightning, float snowBuildup)
        {
            // The Ashlands has its own ash sky.
            if (biome == 32)
            {
                // These biome checks come before the weather-driven chain, so they override snow,
                // rain and fog.
                return lightning >= 0.5f ? CloudRegime.AshStorm : CloudRegime.Ash;
            }

            // Snow in the far north with no snow on the ground is a clear polar sky.
            if (biome == 64 && snow >= 0.5f && snowBuildup <= 0f)
            {
                return CloudRegime.PolarClear;
            }

            // Rain with lightning and no snow is a storm whatever the environment is called.
            if (snow < 0.5f && rain >= 0.5f && lightning >= 0.5f)
            {
                // Lightning without rain falls through to the coarse chain.
                return CloudRegime.Storm;
            }

            return Classify(environment, rain, snow, fog, in v);
        }

        // One regime's full set of day targets.
        public static CloudParams For(CloudRegime regime, in DayVariation v)
        {
            // CloudCover is a day feature (0.25..0.75), mapped to 0..1
            float cover = Clamp01((v.CloudCover - 0.25f) / 0.5f);
            // Rain amount is its own day feature (0.7..1.3), mapped like cover to 0..1
            float precipitation = Clamp01((v.PrecipitationScale - 0.7f) / 0.6f);

            CloudParams p = Base();

            switch (regime)
            {
                case CloudRegime.Fair:
                    // Fair weather: sparse cumulus with cirrus floating above.
                    float fairType = FairType(v.CloudType);
                    // Cumulus only starts once the mapped cover passes 0.25, reaching 0.55 at full
                    // cover.
                    p.Cumulus = 0.55f * Clamp01((cover - 0.25f) / 0.75f);
                    p.Cirrus = 0.2f + 0.5f * Clamp01(fairType * 2f);
                    p.WindSpeed = 10f;
                    // Altocumulus only on the upper part of the fair range.
                    p.Altocumulus = fairType * 2f > 0.55f ? 0.30f + 0.10f * Clamp01((fairType * 2f - 0.55f) / 0.30f) : 0F;
                    // Congestus at the low end of the fair range, fading out as cover rises.
                    p.Congestus = Clamp01((0.5f - fairType) / 0.2f) * (1f - Clamp01((cover - 0.3f) / 0.2f));
                    break;

                case CloudRegime.Broken:
                    // Broken cumulus over a pale higher layer.
                    p.Cumulus = 0.55f + 0.25f * cover;
                    p.Altostratus = 0.15f + 0.25f * cover;
                    p.Cirrus = 0.3f;
                    p.Altocumulus = 0.30f + 0.10f * cover;
                    p.AltostratusBlend = 0.30f;
                    p.DensityMultiplier = 0.45f;
                    p.ShapeFactor = 0.85f;
                    p.WindSpeed = 12f;
                    break;

                case CloudRegime.Rain:
                    p.Altostratus = 0.85f + 0.1f * cover;
                    // Rain veil rides the day's rain amount, so a heavy day falls thicker.
                    p.Rain = 0.5f + 0.4f * precipitation;
                    p.Storminess = 1f;
                    p.DensityMultiplier = 0.5f;
                    p.ShapeFactor = 0.5f;
                    p.ErosionFactor = 0.6f;
                    p.WindSpeed = 15f;
                    p.Darkness = 2f;
                    // With the anchor at 1, the look's brightness comes from GameShare rather than
                    // this regime's own brightness.
                    p.GameAnchor = 1f;
                    p.GameShare = 0.9f;
                    break;

                case CloudRegime.Storm:
                    p.Altostratus = 0.85f + 0.1f * cover;
                    // Cumulonimbus buildup rides the day's cover, so a cloudier storm day swells the towers.
                    p.Cumulonimbus = 0.4f + 0.4f * cover;
                    p.Rain = 0.7f + 0.3f * precipitation;
                    p.Storminess = 1f;
                    p.DensityMultiplier = 0.5f;
                    p.ShapeFactor = 0.5f;
                    p.ErosionFactor = 0.85f;
                    p.AltitudeRange = 10000f;
                    p.WindSpeed = 22f;
                    p.Darkness = 16f;
                    p.DeckTop = 0.35f;
                    p.GameAnchor = 1f;
                    p.GameShare = 0.6f;
                    break;

                case CloudRegime.Snow:
                    p.Cumulus = 0.55f + 0.15f * cover;
                    p.Altostratus = 0.35f + 0.2f * cover;
                    p.Rain = 0.2f;
                    p.DensityMultiplier = 0.45f;
                    p.ShapeFactor = 0.6f;
                    p.BottomAltitude = 600f;
                    p.AltitudeRange = 2000f;
                    p.WindSpeed = 14f;
                    p.Darkness = 1.4f;
                    p.Storminess = 0.7f;
                    break;

                case CloudRegime.Blizzard:
                    p.Cumulus = 0.7f;
                    p.Altostratus = 0.8f + 0.1f * cover;
                    p.Rain = 0.55f;
                    p.DensityMultiplier = 0.5f;
                    p.ShapeFactor = 0.45f;
                    p.BottomAltitude = 500f;
                    p.AltitudeRange = 2200f;
                    p.WindSpeed = 18f;
                    p.Darkness = 1.8f;
                    p.Storminess = 1f;
                    // Blowing snow reads thicker than falling snow.
                    p.Veil = 1f;
                    break;

                case CloudRegime.Fog:
                    p.Cumulus = 0.2f;
                    p.Altostratus = 0.6f + 0.3f * cover;
                    p.DensityMultiplier = 0.35f;
                    p.ShapeFactor = 0.6f;
                    p.BottomAltitude = 400f;
                    p.AltitudeRange = 1200f;
                    p.WindSpeed = 6f;
                    break;

                case CloudRegime.Ash:
                    p.Cumulus = 0.45f;
                    p.Altostratus = 1f;
                    p.Rain = 0.3f;
                    p.DensityMultiplier = 0.5f;
                    p.ShapeFactor = 0.5f;
                    p.BottomAltitude = 1000f;
                    p.AltitudeRange = 3000f;
                    p.WindSpeed = 12f;
                    p.Darkness = 6f;
                    p.Storminess = 0.5f;
                    break;

                case CloudRegime.AshStorm:
                    p.Cumulus = 0.5f;
                    p.Altostratus = 1f;
                    p.Cumulonimbus = 0.6f;
                    p.Rain = 0.6f;
                    p.DensityMultiplier = 0.5f;
                    p.ShapeFactor = 0.6f;
                    p.BottomAltitude = 900f;
                    // The same deep band and wind as the thunderstorm.
                    p.AltitudeRange = 10000f;
                    p.WindSpeed = 22f;
                    p.Darkness = 12f;
                    p.DeckTop = 0.35f;
                    p.Storminess = 1f;
                    break;

                case CloudRegime.PolarClear:
                    // Almost no low cloud, a thin higher layer and high cirrus.
                    p.Cumulus = 0.05f;
                    p.Altostratus = 0.3f + 0.2f * cover;
                    p.Cirrus = 0.6f;
                    p.DensityMultiplier = 0.25f;
                    p.BottomAltitude = 3000f;
                    p.AltitudeRange = 1000f;
                    p.WindSpeed = 8f;
                    break;
            }

            return p;
        }

        // The regime's wind scaled by the game's wind strength: 0.6x when calm, 1.4x at full strength.
        public static float WindSpeed(in CloudParams p, float windStrength)
        {
            // For a regime wind of 22, this gives 13.2 when calm and 30.8 at full strength. NaN
            // strength counts as calm.
            return p.WindSpeed * (0.6f + 0.8f * Clamp01(windStrength));
        }

        private static CloudParams Base()
        {
            // The defaults every regime starts from.
            return new CloudParams
            {
                DensityMultiplier = 0.4f,
                ShapeFactor = 0.9f,
                ShapeScale = 5f,
                ErosionFactor = 0.8f,
                ErosionScale = 107f,
                MicroErosionFactor = 0.5f,
                MicroErosionScale = 200f,
                BottomAltitude = 1200f,
                AltitudeRange = 2000f,
                WindSpeed = 10f,
                Darkness = 1f,
                DeckTop = 1f,
                Tint = new Rgb(1f, 1f, 1f),
                Brightness = 1f,
                BaseBand = 600f,
                BaseShape = 0.9f,
                BaseScale = 1f,
                Variety = 1f,
                BrightnessScale = 1f,
                RainDeck = 1f
            };
        }

        // NaN counts as 0.
        private static float Clamp01(float v)
        {
            if (v < 0f)
            {
                return 0f;
            }

            if (v > 1f)
            {
                return 1f;
            }

            // NaN fails both comparisons above, so it has to be caught here.
            return float.IsNaN(v) ? 0f : v;
        }
    }
}
