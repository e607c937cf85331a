using System;
using UnityEngine;

namespace WeatherOverhaul;

/// <summary>
/// From game fog coefficient to Koschmieder contrast visibility, and to the height fog's scale height.
/// </summary>
internal static class Visibility
{
    /// <summary>
    /// Visibility factor of a clear day.
    /// </summary>
    public const float ClarityClear = 5f;

    /// <summary>
    /// Visibility factor of dense fog.
    /// </summary>
    public const float ClarityDense = 8f;

    /// <summary>
    /// The game's clear-day fog coefficient.
    /// </summary>
    public const float ClearFog = 0.004f;

    /// <summary>
    /// Fog coefficient where the dense share is full.
    /// </summary>
    public const float DenseFog = 0.02f;

    /// <summary>
    /// Ceiling of the view reach, in metres.
    /// </summary>
    public const float MaxView = 40000f;

    /// <summary>
    /// Scale heights by weather: clear, fog, rain, snow and blizzard.
    /// </summary>
    public const float HeightClear = 1200f;
    public const float HeightFog = 120f;
    public const float HeightRain = 800f;
    public const float HeightSnow = 500f;
    public const float HeightBlizzard = 250f;

    public const float FogFrom = 0.015f;

    /// <summary>
    /// Koschmieder: extinction coefficient 3.912 / visibility, the visibility at least one metre.
    /// </summary>
    public static float Koschmieder(float visibility)
        => 3.912f / Math.Max(visibility, 1f);

    /// <summary>
    /// Visibility factor of a fog coefficient: from the clear factor to the dense one over the dense share.
    /// </summary>
    public static float Clarity(float fog)
    {
        float dense = DenseShare(fog);
        // Smoothstep over the dense share takes the factor from 5 at 0.004 to 8 at 0.02.
        return ClarityClear + (ClarityDense - ClarityClear) * dense * dense * (3f - 2f * dense);
    }

    /// <summary>
    /// The coefficient's share of the 0.004 to 0.02 range, what <see cref="Clarity" /> thickens on.
    /// </summary>
    public static float DenseShare(float fog) => Clamp01((fog - ClearFog) / (DenseFog - ClearFog));

    /// <summary>
    /// The coefficient's view reach, at most <see cref="MaxView" />, times the range scale.
    /// <see cref="OwnView" /> environments skip the clarity factor.
    /// </summary>
    public static float Of(float fog, float scale, string environment = null)
    {
        // NaN gives scale one; otherwise it is clamped to 0.1..10.
        float factor = float.IsNaN(scale) ? 1f : Math.Min(10f, Math.Max(0.1f, scale));
        // A zero, negative or NaN coefficient means the view ceiling.
        if (!(fog > 1e-5f)) return MaxView * factor;
        float clarity = OwnView(environment) ? 1f : Clarity(fog);
        // Example: 0.004 gives 3.912 / 0.004 * 5 = 4890 m; the cap applies before the scale.
        return Math.Min(MaxView, 3.912f / fog * clarity) * factor;
    }

    /// <summary>
    /// Game environments whose visibility is kept as the game's own.
    /// </summary>
    public static bool OwnView(string environment)
        => environment != null && environment.StartsWith("Mistlands", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Scale height from the weather weights: clear to fog on the dry coefficient, then toward rain's
    /// height, then toward snow's, which drops to the blizzard height with thick fog.
    /// </summary>
    public static float HeightOf(float rain, float snow, float fog)
    {
        fog = Positive(fog);
        var dry = DryFog(rain, snow, fog);
        // Rain and snow strip the dry coefficient first, so wet weather does not also drop the
        // height toward fog.
        var clear = Lerp(HeightClear, HeightFog, FogShare(dry));
        var snowHeight = Lerp(HeightSnow, HeightBlizzard, BlizzardShare(fog));
        var value = Lerp(Lerp(clear, HeightRain, Clamp01(rain)), snowHeight, Clamp01(snow));
        return value;
    }

    /// <summary>
    /// Fog share is full at 0.015, the same value as FogFrom.
    /// </summary>
    private static float FogShare(float fog) => Clamp01((fog - ClearFog) / 0.011f);

    /// <summary>
    /// The coefficient on a dry sky: rain and snowfall take it away.
    /// </summary>
    private static float DryFog(float rain, float snow, float fog)
        => fog * (1f - Clamp01(rain)) * (1f - Clamp01(snow));

    /// <summary>
    /// The blizzard height is reached over 0.03 to 0.045.
    /// </summary>
    private static float BlizzardShare(float fog) => Clamp01((fog - 0.03f) / FogFrom);

    private static float Lerp(float a, float b, float t) => a + (b - a) * t;

    private static float Positive(float v) => float.IsNaN(v) ? 0f : Math.Max(0f, v);

    private static float Clamp01(float v) => float.IsNaN(v) ? 0f : Math.Max(0f, Math.Min(1f, v));
}
