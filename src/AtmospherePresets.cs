using System;
using BrateRix.Shared;
using U = Unity.Mathematics;

namespace WeatherOverhaul
{
    /// <summary>Radii and heights in km, coefficients in km^-1.</summary>
    internal struct AtmosphereParams
    {
        public float BottomRadius, TopRadius;
        public Rgb Rayleigh;
        public float RayleighHeight;    // static
        public Rgb MieScattering;       // varies with the air
        public Rgb MieAbsorption;       // varies with the air
        public float MieHeight;
        public float MieG;
        public Rgb Ozone;
        public Rgb Strat;               // a haze above the weather
        public float StratG;            // forward peaked, for the glow around the sun
        public Rgb GroundAlbedo;

        /// <summary>
        /// t is clamped, so this never extrapolates. With t = 0.5, heights 8 and 10 give 9.
        /// </summary>
        public static AtmosphereParams Lerp(in AtmosphereParams a, in AtmosphereParams b, float t)
        {
            t = Math.Min(1f, Math.Max(0f, t));
            return new AtmosphereParams
            {
                BottomRadius = L(a.BottomRadius, b.BottomRadius, t),
                TopRadius = L(a.TopRadius, b.TopRadius, t),
                Rayleigh = L(a.Rayleigh, b.Rayleigh, t),
                RayleighHeight = L(a.RayleighHeight, b.RayleighHeight, t),
                MieScattering = L(a.MieScattering, b.MieScattering, t),
                MieAbsorption = L(a.MieAbsorption, b.MieAbsorption, t),
                MieHeight = L(a.MieHeight, b.MieHeight, t),
                MieG = L(a.MieG, b.MieG, t),
                Ozone = L(a.Ozone, b.Ozone, t),
                Strat = L(a.Strat, b.Strat, t),
                StratG = L(a.StratG, b.StratG, t),
                GroundAlbedo = L(a.GroundAlbedo, b.GroundAlbedo, t),
            };
        }

        /// <summary>
        /// The largest relative change of any field, where 0 means equal. MieG 0.8 against 0.8004
        /// gives about 0.0005.
        /// </summary>
        public static float Difference(in AtmosphereParams a, in AtmosphereParams b)
            => Math.Max(0f, Math.Max(D(a.BottomRadius, b.BottomRadius), Math.Max(D(a.TopRadius, b.TopRadius),
               Math.Max(D(a.Rayleigh, b.Rayleigh), Math.Max(D(a.RayleighHeight, b.RayleighHeight),
               Math.Max(D(a.MieScattering, b.MieScattering), Math.Max(D(a.MieAbsorption, b.MieAbsorption),
               Math.Max(D(a.MieHeight, b.MieHeight), Math.Max(D(a.MieG, b.MieG),
               Math.Max(D(a.Ozone, b.Ozone), Math.Max(D(a.Strat, b.Strat),
               Math.Max(D(a.StratG, b.StratG), D(a.GroundAlbedo, b.GroundAlbedo)))))))))))));

        private static float L(float a, float b, float t) => a + (b - a) * t;
        private static Rgb L(Rgb a, Rgb b, float t) => new Rgb(L(a.R, b.R, t), L(a.G, b.G, t), L(a.B, b.B, t));
        /// <summary>
        /// The equality shortcut returns 0 for two zeros and for equal infinities, which would
        /// otherwise divide to NaN.
        /// </summary>
        private static float D(float a, float b) => a == b ? 0f : Math.Abs(a - b) / Math.Max(Math.Max(Math.Abs(a), Math.Abs(b)), 1e-9f);
        private static float D(Rgb a, Rgb b) => Math.Max(D(a.R, b.R), Math.Max(D(a.G, b.G), D(a.B, b.B)));
    }

    internal static class AtmospherePresets
    {
        // Where the top band of a day's pick begins
        public const float NewColoursMost = 0.9f;

        // Forward scattering of the haze above the weather
        public const float StratosphereG = 0.7f;

        // Days back that an eruption still counts
        public const int EruptionReach = 24;

        // Days an eruption takes to settle back down
        public const float EruptionDays = 4f;

        // Chance per day of an eruption
        public const float EruptionChance = 0.02f;

        // Least strength of an eruption
        public const float EruptionLeast = 0.03f;

        // Width of the top band of a day's pick
        public const float EruptionMost = 0.1f;

        /// <summary>
        /// Strat is left at zero here; WithStratosphere fills it.
        /// </summary>
        public static AtmosphereParams Earth => new AtmosphereParams
        {
            BottomRadius = 6360f,
            TopRadius = 6460f,
            Rayleigh = new Rgb(0.0069682016f, 0.0144121535f, 0.0340268f),
            RayleighHeight = 8f,
            MieScattering = new Rgb(0.003996f, 0.003996f, 0.003996f),
            MieAbsorption = new Rgb(0.000444f, 0.000444f, 0.000444f),
            MieHeight = 1.2f,
            MieG = 0.8f,
            Ozone = new Rgb(0.0029159f, 0.001664685f, 0.000085f),
            StratG = StratosphereG,
            GroundAlbedo = new Rgb(0.3f, 0.3f, 0.3f),
        };

        /// <summary>The sea level air of a biome, before rain and fog, in the world's style of air.</summary>
        public static AtmosphereParams ForBiome(int biome, AirStyle style = AirStyle.Earth)
        {
            var p = AirPresets.Base(style);
            // Biomes not listed keep the base air unchanged.
            switch (biome)
            {
                case (int)Heightmap.Biome.Swamp:
                    p.MieScattering = p.MieScattering * 2.5f;
                    p.MieAbsorption = new Rgb(0.0010f, 0.0008f, 0.0010f);
                    p.MieHeight = 1.6f;
                    break;
                case (int)Heightmap.Biome.Mountain:
                    p.MieScattering = p.MieScattering * 0.8f;
                    break;
                case (int)Heightmap.Biome.AshLands:
                    p.Rayleigh = p.Rayleigh * 0.5f;
                    p.MieScattering = new Rgb(0.05f, 0.028f, 0.01f);
                    p.MieAbsorption = new Rgb(0.0040f, 0.0100f, 0.0250f);
                    p.MieHeight = 3.0f;
                    p.MieG = 0.6f;
                    break;
                case (int)Heightmap.Biome.DeepNorth:
                    p.MieScattering = p.MieScattering * 0.6f;
                    p.MieG = 0.85f;
                    break;
                case (int)Heightmap.Biome.Mistlands:
                    p.MieScattering = new Rgb(0.02f, 0.012f, 0.022f);
                    p.MieAbsorption = new Rgb(0.0006f, 0.0030f, 0.0004f);
                    p.MieHeight = 2.0f;
                    p.MieG = StratosphereG;
                    break;
            }
            return p;
        }

        /// <summary>Weather on top of the biome: rain, snow and fog thicken the haze.</summary>
        public static float Haze(float rain, float snow, float fog)
            => 1f + Clamp01(rain) + Clamp01(snow)
             + Math.Min(3f, Math.Max(0f, (fog - 0.003f) * 60f));

        /// <summary>The biomes whose clear air varies from day to day.</summary>
        public static bool DayAirVaries(int biome)
        {
            switch (biome)
            {
                case (int)Heightmap.Biome.Meadows: case (int)Heightmap.Biome.Mountain: case (int)Heightmap.Biome.BlackForest:
                case (int)Heightmap.Biome.Plains: case (int)Heightmap.Biome.Ocean: case (int)Heightmap.Biome.DeepNorth:
                    return true;
                default:
                    return false;
            }
        }

        /// <summary>1 around sunrise and sunset, 0 with the sun high or well below the horizon</summary>
        public static float DayAirShare(float sunY)
        {
            if (float.IsNaN(sunY)) return 0f;
            // r is 0 for sunY between -0.12 and 0.05, and reaches 1 at 0.17 and at -0.21. The
            // share is 1 minus the smoothstep of r.
            float r = Clamp01(Math.Max((sunY - 0.05f) / 0.120000005f, (-0.12f - sunY) / 0.089999996f));
            return 1f - r * r * (3f - 2f * r);
        }

        /// <summary>The clear air scaled by the day's pick, eased in by share.</summary>
        public static AtmosphereParams WithDayAir(AtmosphereParams p, int biome, float pick, float share = 1f)
        {
            // A NaN share or pick leaves the air unchanged; NaN pick is the default in For.
            share = float.IsNaN(share) ? 0f : Clamp01(share);
            if (!DayAirVaries(biome) || float.IsNaN(pick) || share <= 0f) return p;
            pick = Clamp01(pick);
            bool deepNorth = biome == (int)Heightmap.Biome.DeepNorth;
            float haze = deepNorth ? 0.5f + 0.9f * pick : DayHaze(pick);
            // A partial share eases the factor toward 1 multiplicatively: haze 3 with share 0.5
            // gives about 1.73.
            if (share < 1f) haze = (float)Math.Pow(haze, share);
            // Hazier days get a warmer, higher haze
            float warm = deepNorth ? 0f : Clamp01((pick - 0.55f) / 0.45f);
            // At w = 1, green absorption is 1.5 times and blue 2.6 times, and MieHeight is 1.5
            // times.
            float w = share * warm * warm * (3f - 2f * warm);
            p.MieScattering = p.MieScattering * haze;
            p.MieAbsorption = new Rgb(
                p.MieAbsorption.R * haze,
                p.MieAbsorption.G * haze * (1f + 0.5f * w),
                p.MieAbsorption.B * haze * (1f + 1.6f * w));
            p.MieHeight *= 1f + 0.5f * w;
            return p;
        }

        /// <summary>This day's pick of new colours, the same on every machine</summary>
        public static float NewColours(int worldSeed, int day)
        {
            U.Random r = DayVariations.Draws(worldSeed, day, null, DayVariations.Use.SunsetColours);
            // The sum of two draws in [0, 1) scaled by 0.45 peaks at 0.45 and stays below
            // NewColoursMost.
            return 0.45f * (r.NextFloat() + r.NextFloat());
        }

        /// <summary>Divides the per channel spectral factors out of the tables; old sets how far.</summary>
        public static AtmosphereParams ThreeWavelengths(AtmosphereParams p, float old = 1f)
        {
            // With old = 1 the full factor is divided out; with old = 0 nothing changes, since
            // factor^0 is 1. Strat is scaled by 1 - old, so old = 1 removes it.
            p.Rayleigh = new Rgb(p.Rayleigh.R / Part(SpectralRayleigh.R, old), p.Rayleigh.G / Part(SpectralRayleigh.G, old), p.Rayleigh.B / Part(SpectralRayleigh.B, old));
            p.Ozone = new Rgb(p.Ozone.R / Part(SpectralOzone.R, old), p.Ozone.G / Part(SpectralOzone.G, old), p.Ozone.B / Part(SpectralOzone.B, old));
            p.Strat = p.Strat * (1f - old);
            return p;
        }

        private static float Part(float factor, float old) => (float)Math.Pow(factor, old);

        /// <summary>A haze above the weather</summary>
        public static AtmosphereParams WithStratosphere(AtmosphereParams p, float depth)
        {
            // depth / (4 * sqrt(pi)), roughly depth / 7.09.
            float density = Math.Max(0f, depth) / (4f * (float)Math.Sqrt(Math.PI));
            // A touch blue, like smoke
            p.Strat = new Rgb(density * (float)Math.Pow(680.0 / 550.0, -1.5),
                              density,
                              density * (float)Math.Pow(440.0 / 550.0, -1.5));
            p.StratG = StratosphereG;
            return p;
        }

        /// <summary>
        /// The haze left above the weather by the eruptions of the last days, plus a little of each day's own.
        /// </summary>
        public static float Stratosphere(int worldSeed, double days)
        {
            // NaN or infinite days give no haze.
            if (double.IsNaN(days) || double.IsInfinity(days)) return 0f;
            const float Days = EruptionDays;
            int today = (int)Math.Floor(days);
            float settled = 0f;
            // This scans 25 days. An eruption 24 days old has decayed to exp(-6), about 0.0025 of
            // its strength.
            for (int d = today - EruptionReach; d <= today; d++)
            {
                var r = DayVariations.Draws(worldSeed, d, null, DayVariations.Use.Stratosphere);
                // All four draws are taken every day in a fixed order, so each day's values do not
                // depend on which branch runs. Reordering them changes every world's haze.
                float mild = r.NextFloat(), chance = r.NextFloat(), only = r.NextFloat(), when = r.NextFloat();
                // Each day's own background lies between 0.004 and 0.02.
                if (d == today) settled += 0.004f + 0.016f * mild * mild;
                if (chance < EruptionChance)
                {
                    double since = days - (d + when);
                    // An eruption later today has not happened yet.
                    if (since <= 0) continue;
                    // Ramps in over the first day, then decays by exp(-since / 4). A 0.05 eruption
                    // two days on gives about 0.030.
                    float eased = (float)Math.Min(1.0, since);
                    eased = eased * eased * (3f - 2f * eased);
                    settled += (EruptionLeast + 0.07f * only) * eased * (float)Math.Exp(-since / Days);
                }
            }
            return settled;
        }

        /// <summary>The Angstrom exponent applied to the mie coefficients per channel.</summary>
        internal static Rgb Angstrom(Rgb mie, float alpha)
        {
            // The negated test also returns NaN alpha unchanged.
            if (!(alpha > 0f)) return mie;
            // The blue factor is below 1, so a larger alpha shifts the haze toward blue and away
            // from red.
            return new Rgb(mie.R * (float)Math.Pow(1.0836363636363637, -alpha),
                           mie.G * (float)Math.Pow(0.9781818181818182, -alpha),
                           mie.B * (float)Math.Pow(0.82, -alpha));
        }

        /// <summary>
        /// Piecewise linear and continuous: 0.5 at 0, 0.8 at 0.2, 1.8 at 0.6, 3.0 at 0.9, 4.5 at 1.
        /// </summary>
        internal static float DayHaze(float pick)
        {
            if (pick < 0.2f) return 0.5f + 0.3f * pick / 0.2f;
            if (pick < 0.6f) return 0.8f + 1f * (pick - 0.2f) / 0.4f;
            if (pick < NewColoursMost) return 1.8f + 1.2f * (pick - 0.6f) / 0.3f;
            return 3.0f + 1.5f * (Math.Min(pick, 1f) - NewColoursMost) / EruptionMost;
        }

        /// <summary>The full thing, before the location (so it can be tweaked independently)</summary>
        public static AtmosphereParams For(
            int biome, float rain, float snow, float fog, AirStyle style = AirStyle.Earth, float dayAir = float.NaN,
            float stratosphere = 0f, float dayAirShare = 1f)
        {
            // Order is biome, then day air, then the stratosphere, then the weather. The weather
            // factor multiplies the day air factor, and Strat is never thickened by weather.
            var p = WithStratosphere(WithDayAir(ForBiome(biome, style), biome, dayAir, dayAirShare), stratosphere);
            float haze = Haze(rain, snow, fog);
            p.MieScattering = p.MieScattering * haze;
            p.MieAbsorption = p.MieAbsorption * haze;
            return p;
        }

        private static float Clamp01(float v) => v < 0f ? 0f : (v > 1f ? 1f : v);

        /// <summary>
        /// These per channel factors are what ThreeWavelengths divides out.
        /// </summary>
        public static readonly Rgb SpectralRayleigh = new Rgb(1.201f, 1.063f, 1.028f);

        public static readonly Rgb SpectralOzone = new Rgb(4.486f, 0.885f, 1.0f);
    }
}
