/*
 * Turns a CloudParams into the values the cloud look uses. For cleans each input (NaN, infinities,
 * out-of-range values), softens brightness against a match value with SoftLimit, and derives base,
 * relief and gain terms that storminess fades in. ApplyDeck instead edits a CloudParams in place,
 * pulling its shape, erosion, density and darkness toward deck targets by the same storminess
 * fraction. GlarePhase is SoftLimit under another name, and GlareLimit turns a glare multiple into
 * a limit.
 */
using System;

namespace WeatherOverhaul
{
    internal static class CloudLook
    {
        public const float SunGlareTimesEven = 1f;

        public const float MinScale = 100f;

        public const float MinLayer = 100f;

        public const float MinBaseScale = 0.1f;

        public const float MaxBaseScale = 8f;

        /// <summary>
        /// ReliefBaseMetres and ReliefSoftMetres are heights in metres that For divides by the
        /// altitude range, so a deeper band gets a smaller fraction.
        /// </summary>
        public const float ReliefBaseMetres = 500f;

        public const float ReliefTopShare = 0.4f;

        public const float ReliefSize = 3000f;

        public const float ReliefSoftMetres = 600f;

        public const float MaxAgainstGame = 2f;

        public const float MinAgainstGame = 0.3f;

        public const float MinMatch = 0.05f;

        public const float MaxMatch = 400f;

        public const float RainShare = 0.9f;

        public const float StormShare = 0.6f;

        public const float ShareSpread = 0.15f;

        public static float GlarePhase(float phase, float limit)
        {
            return SoftLimit(phase, limit);
        }

        /// <summary>
        /// Values up to half the limit pass unchanged; above that they bend toward the limit along
        /// an exponential that leaves the straight line with slope one, so the curve has no kink
        /// and never reaches the limit. With limit 2, from is 1, and an input of 3 gives 1 + 1 × (1
        /// − e^−2) ≈ 1.86.
        /// </summary>
        public static float SoftLimit(float value, float limit)
        {
            // NaN becomes 0 here so it does not pass through the comparisons below.
            if (float.IsNaN(value))
            {
                return 0F;
            }

            // A zero, negative or NaN limit means no limit at all.
            if (!(limit > 0F))
            {
                return value;
            }

            float from = 0.5F * limit;
            return value <= from ? value : from + (limit - from) * (1F - (float)Math.Exp(-(value - from) / (limit - from)));
        }

        public static float GlareLimit(float timesEven)
        {
            // Negative multiples count as zero; 1 gives about 0.0796, and 0 gives a limit that
            // SoftLimit treats as none.
            return Math.Max(0F, timesEven) / (4F * (float)Math.PI);
        }

        /// <summary>
        /// Returns 1 at a brightness of √0.6 ≈ 0.775 and moves only gently around it because
        /// ShareSpread is 0.15: brightness 1 gives about 1.039. Zero, negative, NaN and infinite
        /// brightness all give 1.
        /// </summary>
        public static float ShareVariation(float brightness)
        {
            if (!(brightness > 0F) || float.IsInfinity(brightness))
            {
                return 1F;
            }

            double pivot = Math.Sqrt(0.6f);
            return (float)Math.Pow(brightness / pivot, ShareSpread);
        }

        /// <summary>
        /// cap bounds the brightness-to-match ratio softly from above and floor bounds it from
        /// below; shareScale multiplies both the share term and the game-floor term. Invalid
        /// brightness, match and shareScale fall back to 1 and an invalid floor to 0; a shareScale
        /// of zero is kept.
        /// </summary>
        public static CloudLookValues For(in CloudParams p, float match, float cap = 2F, float floor = 0.3F, float shareScale = 1F)
        {
            float storm = Unit(p.Storminess);
            // The range never drops under MinScale, which keeps the divisions below finite.
            float altRange = float.IsNaN(p.AltitudeRange) || p.AltitudeRange < MinScale ? MinScale : p.AltitudeRange;
            // The base band becomes a fraction of the range: 600 over a range of 2000 gives 0.3.
            float baseBand = float.IsNaN(p.BaseBand) || p.BaseBand <= 0F ? 0F : (float)Math.Min(1f, p.BaseBand / altRange);
            float baseShape = float.IsNaN(p.BaseShape) ? p.ShapeFactor : Unit(p.BaseShape);
            float baseScale = p.BaseScale;
            // Variety only counts as far as storminess allows, so a calm sky gets no relief.
            float variety = Unit(p.Variety) * storm;

            float bright = p.Brightness;
            if (float.IsNaN(bright) || float.IsInfinity(bright))
            {
                bright = 1F;
            }

            if (!(match > 0F) || float.IsInfinity(match))
            {
                match = 1F;
            }

            if (!(floor > 0F) || float.IsInfinity(floor))
            {
                floor = 0F;
            }

            float anchor = Unit(p.GameAnchor);
            float share = float.IsNaN(p.GameShare) || p.GameShare < 0F ? 0F : p.GameShare;
            if (!(shareScale >= 0f) || float.IsInfinity(shareScale))
            {
                shareScale = 1F;
            }

            // raw adds the softened own brightness, weighted by 1 − anchor, to the share term;
            // with anchor 1, share 0.9, shareScale 1 and brightness 1 the first part drops out and
            // raw ≈ 0.9 × 1.039 ≈ 0.935.
            float raw = (1F - anchor) * Math.Max(floor, SoftLimit(bright / match, cap))
                + share * shareScale * ShareVariation(bright);

            // At storm 0, BaseBand and relief are 0, BaseShape equals ShapeFactor and Gain is 1
            // unless the game-floor term is larger. Gain moves linearly toward raw × match as
            // storm rises, so the numbers above with storm 1 and match 1 give about 0.935. Relief
            // base is min(1/3, 500 / range), which is 0.25 for a 2000 m range.
            return new CloudLookValues
            {
                BaseBand = storm > 0F ? baseBand : 0F,
                BaseShape = p.ShapeFactor + (baseShape - p.ShapeFactor) * storm,
                BaseScale = float.IsNaN(baseScale) ? 1F : Math.Min(MaxBaseScale, Math.Max(MinBaseScale, baseScale)),
                BaseErosion = p.ErosionFactor,
                ReliefBase = (float)Math.Min(1f / 3F, ReliefBaseMetres / altRange) * variety,
                ReliefTop = ReliefTopShare * variety,
                ReliefInverseSize = variety > 0F ? 1F / ReliefSize : 0F,
                ReliefSoftBase = variety > 0F ? (float)Math.Min(1F / 2F, ReliefSoftMetres / altRange) * Unit(storm) : 0F,
                Gain = Math.Max(Math.Max(0F, 1F + storm * (raw * match - 1F)), Unit(p.GameFloor) * shareScale * match)
            };
        }

        /// <summary>
        /// A negative or NaN target leaves its field alone; the others move toward their target by
        /// the storminess fraction, so storm 0.5 takes a ShapeFactor of 0.9 toward a shape of 0.5
        /// and ends at 0.7. Shape, erosion and density targets are clamped to 0..1; darkness is not
        /// clamped but must be finite.
        /// </summary>
        public static void ApplyDeck(ref CloudParams p, float shape, float erosion, float density, float darkness)
        {
            float storm = Unit(p.Storminess);
            // At zero or NaN storminess nothing changes.
            if (storm <= 0F)
            {
                return;
            }

            if (shape >= 0F)
            {
                p.ShapeFactor += (Unit(shape) - p.ShapeFactor) * storm;
            }

            if (erosion >= 0F)
            {
                p.ErosionFactor += (Unit(erosion) - p.ErosionFactor) * storm;
            }

            if (density >= 0F)
            {
                p.DensityMultiplier += (Unit(density) - p.DensityMultiplier) * storm;
            }

            if (darkness >= 0F && !float.IsInfinity(darkness))
            {
                p.Darkness += (darkness - p.Darkness) * storm;
            }
        }

        private static float Unit(float v)
        {
            // Math.Min and Math.Max pass NaN through, so it is mapped to 0 first.
            return float.IsNaN(v) ? 0F : Math.Min(1F, Math.Max(0F, v));
        }
    }
}
