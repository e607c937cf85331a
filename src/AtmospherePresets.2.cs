/*
 * Builds atmosphere parameters for a biome and the current weather. For starts from the base air
 * of the chosen style, applies the biome overrides in ForBiome, then the day-to-day aerosol
 * variation in WithDayAir, and finally scales Mie scattering and absorption by the weather haze
 * factor, so all three effects multiply. Earth and Angstrom stand alone as helpers.
 */
using System;

namespace WeatherOverhaul
{
    internal static class AtmospherePresets
    {
        /// An Earth-like atmosphere: Rayleigh, Mie and ozone coefficients per km,
        /// with a 30% grey ground bounce.
        public static AtmosphereParams Earth => new AtmosphereParams {
            BottomRadius = 6360f, TopRadius = 6460f,
            Rayleigh = new Rgb(5.802e-3f, 13.558e-3f, 33.1e-3f), RayleighHeight = 8f,
            MieScattering = new Rgb(3.996e-3f, 3.996e-3f, 3.996e-3f),
            MieAbsorption = new Rgb(0.444e-3f, 0.444e-3f, 0.444e-3f),
            MieHeight = 1.2f, MieG = 0.8f,
            Ozone = new Rgb(0.65e-3f, 1.881e-3f, 0.085e-3f),
            GroundAlbedo = new Rgb(0.3f, 0.3f, 0.3f),
        };

        /// The base air of the chosen style, adjusted for the biome's own haze.
        public static AtmosphereParams ForBiome(int biome, AirStyle style = AirStyle.Earth)
        {
            AtmosphereParams p = AirPresets.Base(style);
            // Biomes not listed keep the base air. Some cases scale the base coefficients, while
            // others replace them outright, so the chosen style has no effect on those fields.
            switch (biome)
            {
                case (int)Heightmap.Biome.Swamp:
                    p.MieScattering = p.MieScattering * 2.5f;
                    p.MieAbsorption = new Rgb(0.001f, 0.0008f, 0.001f);
                    p.MieHeight = 1.6f;
                    break;
                case (int)Heightmap.Biome.Mountain:
                    p.MieScattering = p.MieScattering * 0.8f;
                    break;
                case (int)Heightmap.Biome.AshLands:
                    p.Rayleigh = p.Rayleigh * 0.5f;
                    p.MieScattering = new Rgb(0.05f, 0.028f, 0.01f);
                    p.MieAbsorption = new Rgb(0.004f, 0.01f, 0.025f);
                    p.MieHeight = 3f;
                    p.MieG = 0.6f;
                    break;
                case (int)Heightmap.Biome.DeepNorth:
                    p.MieScattering = p.MieScattering * 0.6f;
                    p.MieG = 0.85f;
                    break;
                case (int)Heightmap.Biome.Mistlands:
                    p.MieScattering = new Rgb(0.02f, 0.012f, 0.022f);
                    p.MieAbsorption = new Rgb(0.0006f, 0.003f, 0.0004f);
                    p.MieHeight = 2f;
                    p.MieG = 0.7f;
                    break;
            }
            return p;
        }

        /// Aerosol multiplier from precipitation and fog density.
        public static float Haze(float rain, float snow, float fog) =>
            1f + Clamp01(rain) + Clamp01(snow) + Math.Min(3f, Math.Max(0f, (fog - 0.003f) * 60f));

        /// Biomes whose air changes from day to day.
        public static bool DayAirVaries(int biome)
        {
            switch (biome)
            {
                case (int)Heightmap.Biome.Meadows:
                case (int)Heightmap.Biome.Mountain:
                case (int)Heightmap.Biome.BlackForest:
                case (int)Heightmap.Biome.Plains:
                case (int)Heightmap.Biome.Ocean:
                    return true;
            }
            return biome == (int)Heightmap.Biome.DeepNorth;
        }

        /// Applies the day's air pick (0..1); hazier picks also warm and raise the haze.
        public static AtmosphereParams WithDayAir(AtmosphereParams p, int biome, float pick)
        {
            // A NaN pick, the default in For, leaves the air unchanged.
            if (!DayAirVaries(biome) || float.IsNaN(pick)) return p;
            pick = Clamp01(pick);
            bool deepNorth = biome == (int)Heightmap.Biome.DeepNorth;
            // The deep north scales linearly from 0.5 to 1.4 and never warms; other biomes use the
            // piecewise curve. Warming starts above a pick of 0.55 and eases in with a smoothstep.
            // Example: a pick of 0.775 gives late 0.5 and warm 0.5, so green absorption grows
            // 1.25×, blue 1.8× and MieHeight 1.25×.
            float scale = deepNorth ? 0.5f + 0.9f * pick : DayHaze(pick);
            float late = deepNorth ? 0f : Clamp01((pick - 0.55f) / 0.45f);
            float warm = late * late * (3f - 2f * late);
            p.MieScattering = p.MieScattering * scale;
            p.MieAbsorption = new Rgb(p.MieAbsorption.R * scale,
                p.MieAbsorption.G * scale * (1f + 0.5f * warm),
                p.MieAbsorption.B * scale * (1f + 1.6f * warm));
            p.MieHeight *= 1f + 0.5f * warm;
            return p;
        }

        /// Angstrom wavelength shift of Mie coefficients: red at 680 nm and blue at
        /// 440 nm relative to green at 550 nm.
        internal static Rgb Angstrom(Rgb mie, float alpha)
        {
            // A NaN or non-positive alpha returns the input. Since 440 / 550 = 0.8, alpha 1 scales
            // red by about 0.81 and blue by 1.25.
            if (!(alpha > 0f)) return mie;
            return new Rgb(mie.R * (float)Math.Pow(680.0 / 550.0, -alpha), mie.G, mie.B * (float)Math.Pow(0.8, -alpha));
        }

        /// Piecewise haze multiplier for the day's pick.
        internal static float DayHaze(float pick)
        {
            // The pieces join continuously at 0.5, 0.8, 1.8, 3 and 4.5 for picks of 0, 0.2, 0.6,
            // 0.9 and 1; picks above 1 are capped at 4.5.
            if (pick < 0.2f) return 0.5f + 0.3f * pick / 0.2f;
            if (pick < 0.6f) return 0.8f + 1f * (pick - 0.2f) / 0.4f;
            if (pick < 0.9f) return 1.8f + 1.2f * (pick - 0.6f) / 0.3f;
            return 3f + 1.5f * (Math.Min(pick, 1f) - 0.9f) / 0.1f;
        }

        /// <summary>
        /// Weather haze is applied after the day air, so a hazy day and rain compound.
        /// </summary>
        public static AtmosphereParams For(int biome, float rain, float snow, float fog, AirStyle style = AirStyle.Earth, float dayAir = float.NaN)
        {
            AtmosphereParams p = WithDayAir(ForBiome(biome, style), biome, dayAir);
            float haze = Haze(rain, snow, fog);
            p.MieScattering = p.MieScattering * haze;
            p.MieAbsorption = p.MieAbsorption * haze;
            return p;
        }

        /// <summary>
        /// A NaN input fails both comparisons and is returned as NaN.
        /// </summary>
        private static float Clamp01(float v) => v < 0f ? 0f : v > 1f ? 1f : v;
    }
}
