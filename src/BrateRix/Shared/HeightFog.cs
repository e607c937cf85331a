using System;
using WeatherOverhaul;

namespace BrateRix.Shared
{
    /// <summary>The mod's own air: layered fog, mist, sea mist and sky fog.</summary>
    internal static class HeightFog
    {
        /// <summary>Power of the cosine to the light in <see cref="SkyHazeKept"/>.</summary>
        public const float SkyClearPower = 16f;

        public const float GameLightSeconds = 3f;
        public const float GameSkyFogMin = 0.05f;
        public const float GameSkyFogMax = 0.6f;

        public const float HazeGrey = 0f;

        /// <summary>Side of the sky mip the rim is read from.</summary>
        public const int RimMipSize = 16;

        /// <summary>
        /// Optical depth along a path through an exponential layer of air.
        /// </summary>
        /// <param name="aboveSea">Height of the path's start above the sea.</param>
        /// <param name="dirY">Vertical part of the direction; the exponent is
        /// held at −40 so steep paths stay finite.</param>
        public static double OpticalDepth(in AirLayer l, float aboveSea, float dirY, float distance)
        {
            if (!(distance > 0f) || !(l.Density > 0f) || float.IsInfinity(distance))
            {
                // A NaN or infinite distance also gives 0.
                return 0.0; // no path, or no air
            }
            double h = Math.Max(l.Height, 1f);
            // s = distance·dirY/H. It is held at −40 so that downward paths give at most e^40 ≈
            // 2.4e17 rather than overflowing.
            double s = Math.Max(-40.0, (double)distance * (float.IsNaN(dirY) ? 0f : dirY) / h);
            // Near zero, (1 − e^−s)/s is replaced by its series 1 − s/2, avoiding 0/0 on level
            // paths. A path of 1000 with dirY = 0.1 and H = 1000 gives s = 0.1 and a factor of
            // 0.9516.
            double e = Math.Abs(s) < 1e-4 ? 1.0 - 0.5 * s : (1.0 - Math.Exp(-s)) / s;
            return l.At(aboveSea) * distance * e;
        }

        /// <summary>
        /// Optical depth past a knee thinned to <paramref name="rate"/>.
        /// </summary>
        public static double FarThinned(double toKnee, double total, float rate)
        {
            // With a depth of 2 to the knee, a total of 5 and a rate of 0.17, the result is 2 +
            // 0.17·3 = 2.51. A negative rate counts as 0.
            return total > toKnee && rate < 1f
                ? toKnee + Math.Max(0f, rate) * (total - toKnee) // the rest, thinned
                : total;                 // near, or not thinned
        }

        /// <summary>
        /// How much of the sky's haze is kept towards the light:
        /// <c>1 − min(1, c)^16</c>; all of it away from the light.
        /// </summary>
        public static float SkyHazeKept(float cosToLight)
        {
            // A cosine of 0.9 gives 0.9^16 ≈ 0.185, so 0.815 of the haze is kept. A NaN cosine
            // keeps all of it.
            return !(cosToLight > 0f)
                ? 1f
                : 1f - (float)Math.Pow(Math.Min(1f, (double)cosToLight), SkyClearPower);
        }

        /// <summary>The share of the game's fog in a biome, never below the
        /// biome's own (<see cref="GameLightOwn"/>) and at most 1.</summary>
        public static float GameLightShare(int biome, float vanillaFog)
        {
            float own = GameLightOwn(biome);
            // NaN fog gives the biome's own share. In Mistlands the share is therefore always 1.
            return !(vanillaFog > own) ? own : Math.Min(1f, vanillaFog);
        }

        /// <summary>The game's fog scaled by <paramref name="dayHue"/> clamped
        /// to [0, 1]; whole when the hue is NaN.</summary>
        public static float TwilightVanillaFog(float vanillaFog, float dayHue)
        {
            return float.IsNaN(dayHue)
                ? vanillaFog
                : vanillaFog * Math.Min(1f, Math.Max(0f, dayHue));
        }

        /// <summary>The biome's own part of the game's fog.</summary>
        public static float GameLightOwn(int biome)
        {
            switch (biome)
            {
                case (int)Heightmap.Biome.Mistlands:
                    return 1.0f;
                case (int)Heightmap.Biome.AshLands:
                    return 0.5f;
            }
            return 0f;
        }

        /// <summary>
        /// The level for a game lighting: 1 eased towards the sky fog scale
        /// (<see cref="SkyFogScale"/>) by the part of <paramref name="share"/>
        /// above <paramref name="own"/>.
        /// </summary>
        public static float GameLightLevel(
            float gameLum, float ringLum, float share, float own)
        {
            // Fog at or below the biome's own share leaves the level at 1.
            if (!(share > own) || share > 1f)
            {
                return 1.0f;
            }

            float scale = SkyFogScale(ringLum, gameLum);
            // With a scale of 0.5, a share of 0.8 and own 0, the level is 0.5. With own 0.5 and a
            // share of 1, it is 0.75.
            return scale > 0f
                ? 1f + (scale - 1f) * (share - Math.Max(own, 0f)) / share
                : 1.0f;
        }

        /// <summary>The share of the game's fog the sky fog takes in a biome,
        /// never below the biome's own and at most 1.</summary>
        public static float GameSkyFogShare(int biome, float vanillaFog)
        {
            float own = GameSkyFogOwn(biome);
            return !(vanillaFog > own) ? own : Math.Min(1f, vanillaFog);
        }

        /// <summary>The part of <see cref="GameSkyFogShare"/> above the biome's own.</summary>
        public static float GameSkyFogBehindClouds(int biome, float vanillaFog)
        {
            // In Mistlands this is always 0, since the share there is 1 and so is the own share.
            return GameSkyFogShare(biome, vanillaFog) - GameSkyFogOwn(biome);
        }

        private static float GameSkyFogOwn(int biome)
        {
            switch (biome)
            {
                case (int)Heightmap.Biome.Mistlands:
                    return 1.0f;
            }
            return 0.0f;
        }

        /// <summary>1 at or below <paramref name="min"/>, falling smoothly
        /// to 0 at <paramref name="max"/>.</summary>
        public static float GameSkyFog(float viewY, float min, float max)
        {
            // NaN means no sky fog.
            if (float.IsNaN(viewY))
            {
                return 0.0f;
            }

            // When max is not above min, this is a hard step at min.
            float x = max > min
                ? Math.Min(1.0f, Math.Max(0.0f, (viewY - min) / (max - min)))
                : viewY < min ? 0.0f : 1.0f;

            return 1.0f - x * x * (3.0f - 2.0f * x);
        }

        /// <summary>Distance past which <see cref="SkyFogMip"/> no longer changes.</summary>
        public const float SkyFogFar = 1000.0f;

        /// <summary>Share of the mip range the sky fog drops by at <see cref="SkyFogFar"/>.</summary>
        public const float SkyFogMaxMip = 0.5f;

        /// <summary>The coarsest mip the sky fog reads.</summary>
        public const int SkyFogLastMip = 6;

        /// <summary>The sky mip the fog at a distance is read from.</summary>
        public static float SkyFogMip(float distance)
        {
            // A distance of 500 reads mip 4.5. A distance of 1000 or more reads mip 3. Zero,
            // negative and NaN distances read mip 6.
            float t = distance > 0f ? Math.Min(1f, distance / SkyFogFar) : 0f;
            return (1f - SkyFogMaxMip * t) * SkyFogLastMip;
        }

        /// <summary>How much of the sky's brightness the game's lighting allows,
        /// at most 1; 0 when either is missing.</summary>
        public static float SkyFogScale(float ringLum, float gameLum)
        {
            // The ratio is capped at 1, so the game's light can dim the sky fog but never brighten
            // it. A game luminance of 0.3 against a ring of 0.6 gives 0.5.
            if (!(ringLum > 0f) || !(gameLum > 0f) || float.IsInfinity(gameLum) || float.IsInfinity(ringLum))
            {
                return 0f;
            }
            return Math.Min(1f, gameLum / ringLum);
        }

        /// <summary>The horizon's brightness over the mip ring's, held to
        /// [0.25, 4]; 1 when either is missing.</summary>
        public static float HorizonLevel(float horizonLum, float mipRingLum)
        {
            if (!(horizonLum > 0f) || !(mipRingLum > 0f) || float.IsInfinity(horizonLum) || float.IsInfinity(mipRingLum))
            {
                return 1f;
            }
            // Horizon 2 over ring 0.25 gives 8, which is held to 4.
            return Math.Min(4f, Math.Max(0.25f, horizonLum / mipRingLum));
        }

        public const float NearHazeMaxGameFog = 0.006f;

        public const float FarRate = 0.17f;

        /// <summary>The cap <see cref="MistDepth"/> eases the mist's optical depth to.</summary>
        public const float MistMaxDepth = 0.8f;

        /// <summary>The morning mist's visibility, in metres.</summary>
        public const float MistVisibility = 400f;

        /// <summary>The morning mist's scale height, in metres.</summary>
        public const float MistHeight = 25f;

        /// <summary>The sea mist's visibility, in metres.</summary>
        public const float SeaMistView = 1500f;

        /// <summary>The sea mist's scale height, in metres.</summary>
        public const float SeaMistLayerHeight = 150f;

        public const float SeaSampleNear = 60f;

        public const float SeaSampleFar = 150f;

        public const int SeaSamples = 16;

        /// <summary>Below this vertical share a direction is flipped by
        /// <see cref="GlowDirection"/>.</summary>
        public const float MoonGlowBelow = -0.15f;

        /// <summary>The direction of a texel of the rim mip.</summary>
        public static void RimDirection(int x, int y, out float dx, out float dy, out float dz)
        {
            Direction(x, y, RimMipSize, out dx, out dy, out dz);
        }

        /// <summary>The mean luminance of the mip's first row; 0 when the mip
        /// is missing or too small.</summary>
        public static float RimLuminance(Rgb[] mip)
        {
            int size = RimMipSize;
            // The mip is read row by row with 16 texels per row, so the first row is entries 0–15.
            // At least 256 entries are needed.
            if (mip == null || mip.Length < size * size)
            {
                return 0f;
            }

            double sum = 0.0;
            for (int x = 0; x < size; x++)
            {
                sum += SkyExposure.Luminance(mip[x]);
            }
            return (float)(sum / size);
        }

        /// <summary>The colour an air layer is seen in: the sky's colour moved
        /// <paramref name="grey"/> of the way (clamped to [0,1]) to its
        /// luminance alone.</summary>
        public static Rgb HazeColour(Rgb sky, float grey = 0f)
        {
            float l = SkyExposure.Luminance(sky);
            grey = Clamp01(grey);
            return sky * (1f - grey) + new Rgb(l, l, l) * grey;
        }

        /// <summary>
        /// The sky's fog colour from the rim of a sky mip: <paramref name="fog"/>
        /// the mean around the horizon, <paramref name="sunFog"/> the colour
        /// towards the light. Both stay zero when the mip is missing or
        /// too small or the level is zero.
        /// </summary>
        public static void SkyRimFog(
            Rgb[] mip, float lightX, float lightZ, float gameLum,
            out Rgb fog, out Rgb sunFog,
            bool skyLevel = false, float grey = 0f)
        {
            fog = default(Rgb);
            sunFog = default(Rgb);
            int size = RimMipSize;
            if (mip == null || mip.Length < size * size)
            {
                return;
            }

            float mipLum = RimLuminance(mip);
            // At the sky's level, any brightness gives a level of 1 and the game's luminance is
            // unused.
            float level = skyLevel
                ? (mipLum > 0f ? 1f : 0f)
                : SkyFogScale(mipLum, gameLum);
            if (!(level > 0f))
            {
                return;
            }

            // At the sky's level the first row is used as it is.
            Rgb[] row;
            if (skyLevel)
            {
                // SkyRow and BlurredRow are static buffers reused by every call. The loop below
                // overwrites them in place.
                Rgb[] sky = SkyRow.Length == size
                    ? SkyRow
                    : (SkyRow = new Rgb[size]);
                Array.Copy(mip, sky, size);
                row = sky;
            }
            else
            {
                // Otherwise the first four rows are averaged into four
                // columns of four texels each.
                Rgb[] blurred = BlurredRow.Length == size / 4
                    ? BlurredRow
                    : (BlurredRow = new Rgb[size / 4]);
                // The columns accumulate with +=, so they must start from zero.
                Array.Clear(blurred, 0, blurred.Length);
                for (int k = 0; k < 4; k++)
                {
                    for (int x = 0; x < size; x++)
                    {
                        // Each column gets 4 rows × 4 texels, each weighted 1/16, which makes it
                        // their mean.
                        blurred[x / 4] += mip[k * size + x] * (1.0f / 16);
                    }
                }
                row = blurred;
            }
            int count = row.Length;
            for (int i = 0; i < count; i++)
            {
                row[i] = HazeColour(row[i], grey);
            }

            Rgb mean = default(Rgb);
            for (int i = 0; i < count; i++)
            {
                mean += row[i];
            }
            // The mean over the columns, scaled by the level.
            fog = mean * (level / count);

            // Towards the light: interpolated between the columns either
            // side of its azimuth.
            sunFog = fog;
            if (lightX * lightX + lightZ * lightZ > 1e-8f)
            {
                // This inverts Direction's azimuth, so frac is in column units with column centres
                // at whole numbers. A light along +x gives atan2 = 0 and frac = 1.5, halfway
                // between columns 1 and 2.
                double frac = (Math.Atan2(lightZ, lightX)
                    / (2.0 * Math.PI) + 0.5) * count - 0.5;
                int lower = (int)Math.Floor(frac);
                float w = (float)(frac - lower);
                // The double modulo keeps a negative lower, such as −1 near atan2 = −π, inside
                // 0..count−1.
                int i0 = ((lower % count) + count) % count;
                int i1 = (i0 + 1) % count;
                sunFog = (row[i0] * (1f - w) + row[i1] * w) * level;
            }
        }

        /// <summary>The direction of a texel's centre: its azimuth around the
        /// up axis and its elevation above the horizon.</summary>
        private static void Direction(int x, int y, int size,
                                      out float dx, out float dy, out float dz)
        {
            // u runs from −π to π across a row. a runs from 0 to π/2 up the rows, so row 0 lies
            // just above the horizon.
            double u = ((x + 0.5) / size - 0.5) * (2.0 * Math.PI);
            double a = (y + 0.5) / size * (0.5 * Math.PI);
            dx = (float)(Math.Cos(u) * Math.Cos(a));
            dy = (float)Math.Sin(a);
            dz = (float)(Math.Sin(u) * Math.Cos(a));
        }

        /// <summary>The sea mist as an air layer, at <paramref name="amount"/>
        /// clamped to [0,1].</summary>
        public static AirLayer SeaMist(
            float amount,
            float view = SeaMistView, float height = SeaMistLayerHeight)
        {
            // At the default view of 1500 m, full sea mist has a density of 0.0026.
            return new AirLayer
            {
                Density = Visibility.Koschmieder(view) * Clamp01(amount),
                Height = height,
            };
        }

        /// <summary>The sea mist's amount from the share of water sampled:
        /// none below 0.4, whole above 0.85.</summary>
        public static float SeaMistAmount(float waterShare)
        {
            // Smoothstep: a water share of 0.625 gives 0.5.
            return Smooth(0.4f, 0.85f, waterShare);
        }

        /// <summary>An optical depth eased towards <paramref name="cap"/>;
        /// unchanged, but not below 0, without a cap.</summary>
        public static double MistDepth(double raw, float cap)
        {
            // A raw depth of 0.8 with a cap of 0.8 gives 0.8·(1 − e^−1) ≈ 0.506. The result never
            // reaches the cap.
            return cap > 0f && raw > 0.0
                ? cap * (1.0 - Math.Exp(-raw / cap))
                : Math.Max(raw, 0.0);
        }

        /// <summary>The far rate raised towards 1 by the weather: dense fog,
        /// rain or snow, whichever is most.</summary>
        public static float FarRateFor(float rain, float snow, float fog, float rate = FarRate)
        {
            float weather = Math.Max(
                Visibility.DenseShare(fog),
                Math.Max(Clamp01(rain), Clamp01(snow)));
            rate = Clamp01(rate);
            // With the default rate of 0.17 and weather at 0.5, the result is 0.17 + 0.83·0.5 =
            // 0.585. Full weather gives 1.
            return rate + (1f - rate) * weather;
        }

        /// <summary>The optical depth of a near haze that saturates over
        /// <paramref name="reach"/>; the whole of it for an infinite distance.</summary>
        public static double NearOpticalDepth(float density, float reach,
                                              float distance)
        {
            if (!(density > 0f) || !(reach > 0f) || !(distance > 0f)
                || float.IsInfinity(density))
            {
                return 0.0;
            }
            // density·reach is the limit of the finite formula as the distance grows.
            return float.IsInfinity(distance)
                ? (double)density * reach
                : (double)density * reach * (1.0 - Math.Exp(-(double)distance / reach));
        }

        /// <summary>The mean density of the near haze over twice its reach.</summary>
        public static double NearEquivalentDensity(float density, float reach)
        {
            // This equals density·(1 − e^−2)/2 ≈ 0.432·density.
            return !(reach > 0f) ? 0.0 : NearOpticalDepth(density, reach, 2f * reach) / (2.0 * reach);
        }

        /// <summary>The horizon haze as an air layer of a visibility and a height.</summary>
        public static AirLayer Haze(float view, float height)
        {
            return new AirLayer { Density = Visibility.Koschmieder(view), Height = height };
        }

        /// <summary>The morning mist as an air layer at <paramref name="amount"/>.</summary>
        public static AirLayer Mist(float amount)
        {
            // Full mist has a density of 3.912/400 ≈ 0.00978, scaled by amount as given.
            return new AirLayer
            {
                Density = Visibility.Koschmieder(MistVisibility) * amount,
                Height = MistHeight,
            };
        }

        /// <summary>The density of all layers at a height, plus the near
        /// haze's mean density.</summary>
        public static float BuiltInDensity(
            in AirLayer haze, in AirLayer mist,
            float near, float nearReach, float aboveSea,
            in AirLayer sea = default)
        {
            // The default sea layer has zero density, so it adds nothing.
            return haze.At(aboveSea) + mist.At(aboveSea) + sea.At(aboveSea)
                + (float)NearEquivalentDensity(near, nearReach);
        }

        /// <summary>The mean density of all layers between a height and the
        /// sea, plus the near haze's mean density.</summary>
        public static float SeaViewDensity(
            in AirLayer haze, in AirLayer mist, in AirLayer sea,
            float near, float nearReach, float aboveSea)
        {
            return haze.MeanToSea(aboveSea) + mist.MeanToSea(aboveSea)
                 + sea.MeanToSea(aboveSea)
                 + (float)NearEquivalentDensity(near, nearReach);
        }

        /// <summary>The unit direction, flipped where it points further down
        /// than <see cref="MoonGlowBelow"/>; straight up for a zero vector.</summary>
        public static void GlowDirection(
            float sx, float sy, float sz, out float x, out float y, out float z)
        {
            float n = (float)Math.Sqrt(sx * sx + sy * sy + sz * sz);
            if (!(n > 1e-5f))
            {
                x = 0f;
                y = 1f;
                z = 0f;
                return;
            }
            // The sign flips the whole vector, so a direction more than 0.15 below the horizon
            // points up instead.
            float s = sy / n < MoonGlowBelow ? -1f : 1f;
            x = s * sx / n;
            y = s * sy / n;
            z = s * sz / n;
        }

        /// <summary>The morning mist's amount: fades in between 0.2 and 0.25
        /// of the day, out between 0.32 and 0.42; lessened by rain and snow.</summary>
        public static float MistAmount(
            float dayFraction, float morningMist, float rain, float snow)
        {
            // From a day fraction of 0.25 to 0.32 the mist is at full strength. Outside 0.2–0.42
            // there is none.
            float fadeIn = Smooth(0.2f, 0.25f, dayFraction);
            float fadeOut = 1.0f - Smooth(0.32f, 0.42f, dayFraction);
            return Clamp01(morningMist) * fadeIn * fadeOut * (1f - Clamp01(rain)) * (1f - Clamp01(snow));
        }

        private static float Smooth(float a, float b, float x)
        {
            // a must differ from b, or this divides by zero.
            float t = Clamp01((x - a) / (b - a));
            return t * t * (3.0f - 2.0f * t);
        }

        private static float Clamp01(float v)
        {
            return float.IsNaN(v) ? 0.0f : v < 0.0f ? 0.0f : v > 1.0f ? 1.0f : v;
        }

        private static Rgb[] SkyRow = new Rgb[16];
        private static Rgb[] BlurredRow = new Rgb[4];
    }
}
