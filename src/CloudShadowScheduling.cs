/*
 * Pure static functions that turn cloud settings into shading numbers. CloudLook derives the
 * CloudLookValues for one CloudParams and blends storm-class deck factors into it by Storminess.
 * CloudSunMath gives the low-sun shade and a per-layer form of its view input. CloudShadowMath
 * gives the shadow cookie's strength and a frame gate for refreshing it, and that gate also
 * accepts negative frames. None of them keep state, and many map NaN or infinite input to a
 * neutral value.
 */
using System;
using BepInEx;
using UnityEngine;
using UnityEngine.Rendering;

namespace WeatherOverhaul;

internal static class CloudLook
{
    public const float SunGlareTimesEven = 1f;
    public const float MinScale = 100f;
    public const float MinLayer = 100f;

    public const float MinBaseScale = 0.1f;
    public const float MaxBaseScale = 8f;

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

    public static float GlarePhase(float phase, float limit) =>
        SoftLimit(phase, limit);

    /// <summary>The soft landing: identity to the knee, then an asymptote at the limit.</summary>
    public static float SoftLimit(float value, float limit)
    {
        if (float.IsNaN(value))
        {
            return 0f;
        }

        if (!(limit > 0f))
        {
            return value;
        }

        // With limit 1 the knee is 0.5, and value 1 gives 0.5 + 0.5·(1−e⁻¹) ≈ 0.816. The
        // exponential meets the knee with slope 1 and only approaches the limit; an infinite value
        // lands exactly on it. A zero, negative or NaN limit leaves the value unchanged.
        float knee = 0.5f * limit;
        return value <= knee ? value : knee + ((limit - knee) * (1f - (float)Math.Exp(-((value - knee) / (limit - knee)))));
    }

    /// <summary>
    /// Divides by 4π, so the default SunGlareTimesEven of 1 gives about 0.0796. Negative input is
    /// raised to zero first.
    /// </summary>
    public static float GlareLimit(float timesEven) => Math.Max(0f, timesEven) / (float)(4.0 * Math.PI);

    /// <summary>
    /// Scales a share by brightness relative to √0.6 ≈ 0.775, raised to ShareSpread (0.15).
    /// Brightness 1 gives about 1.039, and √0.6 gives exactly 1. Zero, negative, NaN and infinite
    /// brightness give 1.
    /// </summary>
    public static float ShareVariation(float brightness)
    {
        if (!(brightness > 0f) || float.IsInfinity(brightness))
        {
            return 1f;
        }

        double neutral = Math.Sqrt(0.6f);
        return (float)Math.Pow(brightness / neutral, ShareSpread);
    }

    /// <summary>
    /// match divides brightness before SoftLimit and multiplies the result again inside the gain. A
    /// non-positive or infinite match counts as 1. A non-positive, NaN or infinite floor counts as
    /// 0, and then has no effect.
    /// </summary>
    public static CloudLookValues For(in CloudParams p, float match, float cap = MaxAgainstGame, float floor = MinAgainstGame, float shareScale = 1f)
    {
        float storm = Unit(p.Storminess);

        // A range under 100, or NaN, counts as 100, so the later divisions by range stay bounded.
        // BaseBand becomes a fraction of range capped at 1; for example 600 over 2000 gives 0.3.
        float range = float.IsNaN(p.AltitudeRange) || p.AltitudeRange < 100f ? 100f : p.AltitudeRange;
        float band = float.IsNaN(p.BaseBand) || p.BaseBand <= 0f ? 0f : Math.Min(1f, p.BaseBand / range);
        float baseShape = float.IsNaN(p.BaseShape) ? p.ShapeFactor : Unit(p.BaseShape);

        float baseScale = p.BaseScale;

        // Relief and variety ride the storm only.
        float variety = Unit(p.Variety) * storm;

        float brightness = p.Brightness;
        if (float.IsNaN(brightness) || float.IsInfinity(brightness))
        {
            brightness = 1f;
        }

        if (!(match > 0f) || float.IsInfinity(match))
        {
            match = 1f;
        }

        if (!(floor > 0f) || float.IsInfinity(floor))
        {
            floor = 0f;
        }

        float anchor = Unit(p.GameAnchor);
        float share = float.IsNaN(p.GameShare) || p.GameShare < 0f ? 0f : p.GameShare;

        if (!(shareScale >= 0f) || float.IsInfinity(shareScale))
        {
            shareScale = 1f;
        }

        // GameAnchor cross-fades the brightness term out, so at anchor 1 only the game share
        // remains. Example with anchor 0, brightness 1, match 1, cap 2: SoftLimit(1, 2) stays 1,
        // so amount is 1. At anchor 1 with share 0.9, amount is 0.9·1.039 ≈ 0.935.
        float amount = ((1f - anchor) * Math.Max(floor, SoftLimit(brightness / match, cap))) + (share * shareScale * ShareVariation(brightness));

        // Gain is 1 when storm is 0 and amount·match when storm is 1, but never below
        // GameFloor·shareScale·match. For a 2000 range, ReliefBase is 0.25·variety and
        // ReliefSoftBase is 0.3·storm.
        return new CloudLookValues
        {
            BaseBand = storm > 0f ? band : 0f,
            BaseShape = p.ShapeFactor + ((baseShape - p.ShapeFactor) * storm),
            BaseScale = float.IsNaN(baseScale) ? 1f : Math.Min(MaxBaseScale, Math.Max(MinBaseScale, baseScale)),
            BaseErosion = p.ErosionFactor,

            ReliefBase = Math.Min(1f / 3f, ReliefBaseMetres / range) * variety,
            ReliefTop = ReliefTopShare * variety,
            ReliefInverseSize = variety > 0f ? (1f / ReliefSize) : 0f,
            ReliefSoftBase = variety > 0f ? Math.Min(0.5f, ReliefSoftMetres / range) * Unit(storm) : 0f,

            Gain = Math.Max(Math.Max(0f, 1f + (storm * ((amount * match) - 1f))), Unit(p.GameFloor) * shareScale * match)
        };
    }

    /// <summary>
    /// What the storm class layers on the deck factors, weighted by Storminess.
    /// </summary>
    public static void ApplyDeck(ref CloudParams p, float shape, float erosion, float density, float darkness)
    {
        // A negative argument leaves its factor alone; any other argument pulls the factor toward
        // it by Storminess. Example: storm 0.5, ShapeFactor 0.9 and shape 0.5 give 0.7. Darkness
        // is not clamped, but an infinite darkness is skipped. Zero or NaN storminess changes
        // nothing.
        float storm = Unit(p.Storminess);
        if (storm <= 0f)
        {
            return;
        }

        if (shape >= 0f)
        {
            p.ShapeFactor += (Unit(shape) - p.ShapeFactor) * storm;
        }

        if (erosion >= 0f)
        {
            p.ErosionFactor += (Unit(erosion) - p.ErosionFactor) * storm;
        }

        if (density >= 0f)
        {
            p.DensityMultiplier += (Unit(density) - p.DensityMultiplier) * storm;
        }

        if (darkness >= 0f && !float.IsInfinity(darkness))
        {
            p.Darkness += (darkness - p.Darkness) * storm;
        }
    }

    static float Unit(float v) => float.IsNaN(v) ? 0f : Math.Min(1f, Math.Max(0f, v));
}

internal static class CloudSunMath
{
    public const float LowFull = 0.1f;
    public const float LowNone = 0.3f;

    /// <summary>
    /// The cloud shade's multiplier on its sun light: largest with the view turned away from the sun, and
    /// present only while the light is low (full at <see cref="LowFull"/>, gone at <see cref="LowNone"/>).
    /// </summary>
    public static float Shade(float view, float lightY)
    {
        if (float.IsNaN(view) || float.IsNaN(lightY))
        {
            return 0f;
        }

        // The shade fades out by smoothstep as lightY rises from 0.1 to 0.3. Example: lightY 0.2
        // with view 0.2 gives 0.8·0.5 = 0.4.
        float t = Math.Min(1f, Math.Max(0f, (lightY - LowFull) / (LowNone - LowFull)));
        float setting = 1f - (t * t * (3f - (2f * t)));
        return (1f - Math.Min(1f, Math.Max(0f, view))) * setting;
    }

    /// <summary>
    /// The sun shade of one layer, given its share of the whole column's looking depth.
    /// </summary>
    /// <param name="view">The whole-column look-at-sun number (Shade's input).</param>
    /// <param name="groundDepth">The whole-column looking depth.</param>
    /// <param name="depth">This volume's own looking depth.</param>
    public static float LayerView(float view, float groundDepth, float depth)
    {
        if (float.IsNaN(view) || float.IsNaN(groundDepth) || float.IsNaN(depth))
        {
            return view;
        }

        // Reads view as e^−depth. whole is the column depth, at most about 9.2 because view is
        // floored at 1e-4. The share of groundDepth that belongs to other layers is removed before
        // exponentiating. Example: view 0.25, groundDepth 1, depth 0.5 gives e^−(1.386−0.5) ≈
        // 0.41. The result is never below view.
        view = Math.Min(1f, Math.Max(0f, view));
        float whole = -(float)Math.Log(Math.Max(view, 1e-4f));
        float within = Math.Min(Math.Max(groundDepth, 0f), whole);
        float ratio = groundDepth > 1e-4f ? Math.Min(1f, Math.Max(0f, depth / groundDepth)) : 1f;

        return Math.Max(view, (float)Math.Exp(-(whole - (within * (1f - ratio)))));
    }
}

internal static class CloudShadowMath
{
    public const float CookieSize = 4000f;
    public const float UvOffset = 0.5f;

    const float FairStrength = 0.6f;

    /// <summary>The cookie's dint under an overcast day's cover (smoothstep curve; unreadable cover keeps the fair value).</summary>
    public static float Strength(float overcast)
    {
        if (float.IsNaN(overcast))
        {
            return FairStrength;
        }

        // Full fair strength up to cover 0.4, easing by smoothstep to 0.15 at 0.8. Cover 0.6 gives
        // 0.6 − 0.45·0.5 = 0.375.
        float t = Math.Min(1f, Math.Max(0f, (overcast - 0.4f) / 0.4f));
        float cloudy = t * t * (3f - (2f * t));
        return FairStrength + ((0.15f - FairStrength) * cloudy);
    }

    /// <summary>The schedule gate: refresh on a frame multiple of the interval (1 = every frame).</summary>
    public static bool Due(int frame, int interval) => interval <= 1 ? true : (((frame % interval) + interval) % interval) == 0;
}
