using System;
using UnityEngine;

namespace WeatherOverhaul;

/// <summary>
/// A per-channel sky tint: the ratio of the vanilla sky's colour to ours, with the
/// colouring the reading was rendered under folded in, clamped to
/// [<see cref="MinGain"/>, <see cref="MaxGain"/>] and normalised to unit luminance.
/// The first reading applies at once; later readings ease toward the aim in log space.
/// </summary>
internal sealed class SkyTint
{
    public const float Seconds = 1f;
    public const float MinGain = 0.25f;
    public const float MaxGain = 4f;
    public const float MinLuminance = 1e-6f;

    public Rgb Tint { get; private set; } = One;
    private bool _started;

    /// <summary>One meter reading: the tint eased toward its aim.</summary>
    public void Step(Rgb vanilla, Rgb ours, Rgb tintAtReading, float dt)
    {
        // An invalid or too-dark reading leaves both the tint and the started state unchanged.
        if (!Target(vanilla, ours, tintAtReading, out var target))
            return;
        if (!_started)
        {
            _started = true;
            Tint = target;
            return;
        }

        // A zero, negative or NaN dt holds the tint where it is.
        if (!(dt > 0f))
            return;
        // With Seconds at 1, a 0.5 s step covers 1 minus e to the -0.5, about 39% of the log
        // distance.
        double k = 1.0 - Math.Exp(-dt / Seconds);
        Tint = new Rgb(Ease(Tint.R, target.R, k), Ease(Tint.G, target.G, k), Ease(Tint.B, target.B, k));
    }

    public void Reset()
    {
        _started = false;
        Tint = One;
    }

    /// <summary>
    /// The tint at a strength: the identity at 0, the full tint at 1; the strength
    /// is clamped to 0..1 and NaN reads as full.
    /// </summary>
    public Rgb Applied(float strength)
    {
        float g = float.IsNaN(strength) ? 1f : Math.Min(1f, Math.Max(0f, strength));
        return new Rgb(Pow(Tint.R, g), Pow(Tint.G, g), Pow(Tint.B, g));
    }

    /// <summary>
    /// The aim from one reading: the vanilla measurement, ours, and the colouring
    /// the reading was rendered under. Each channel's gain compares the
    /// luminance-normalised colours, scaled by that colouring; the gains are
    /// clamped, normalised and clamped again. False when a sample is invalid or
    /// too dark.
    /// </summary>
    public static bool Target(Rgb vanilla, Rgb ours, Rgb tintAtReading, out Rgb target)
    {
        target = One;
        if (!Valid(vanilla) || !Valid(ours) || !Valid(tintAtReading))
            return false;

        float lumV = SkyExposure.Luminance(vanilla);
        float lumO = SkyExposure.Luminance(ours);
        if (!(lumV > MinLuminance) || !(lumO > MinLuminance))
            return false;

        var gain = new Rgb(
            Gain(tintAtReading.R, vanilla.R / lumV, ours.R / lumO),
            Gain(tintAtReading.G, vanilla.G / lumV, ours.G / lumO),
            Gain(tintAtReading.B, vanilla.B / lumV, ours.B / lumO));
        // The gain is clamped first so that one extreme channel cannot skew the normalising. It is
        // clamped again because normalising can push a channel back out of 0.25 to 4.
        target = Clamp(Normalise(Clamp(gain)));
        return true;
    }

    // The toward and away aims: 45 degrees up, toward and away from the light's
    // horizontal direction (along +X when it has none).
    public static void Aims(float sx, float sy, float sz, out float tx, out float ty,
        out float tz, out float ax, out float ay, out float az)
    {
        float h = (float)Math.Sqrt(sx * sx + sz * sz);
        float x = 1f;
        float z = 0f;
        // With the light straight up or down there is no horizontal direction, so the aims default
        // to +X.
        if (h > 1e-4f && !float.IsNaN(h))
        {
            x = sx / h;
            z = sz / h;
        }

        tx = x * 0.70710677f;
        ty = 0.70710677f;
        tz = z * 0.70710677f;
        ax = -x * 0.70710677f;
        ay = 0.70710677f;
        az = -z * 0.70710677f;
    }

    /// <summary>
    /// How much the sky around an aim faces the light: the mean of
    /// 0.5 + 0.5 cos over a 9x9 patch of directions spanning the plane
    /// across the aim.
    /// </summary>
    public static float ViewWeight(float aimX, float aimY, float aimZ,
        float lx, float ly, float lz)
    {
        // The first tangent is horizontal and perpendicular to the aim. The second is their cross
        // product, so the patch spans ±1 in both tangents around the aim.
        float axV = aimZ;
        float ayV = -aimX;
        float len = (float)Math.Sqrt(axV * axV + ayV * ayV);
        // This happens only when the aim is vertical, where the horizontal perpendicular is
        // undefined.
        if (len < 1e-5f)
        {
            axV = 1f;
            ayV = 0f;
            len = 1f;
        }

        axV /= len;
        ayV /= len;
        float bx = -ayV * aimY;
        float by = ayV * aimX - axV * aimZ;
        float bz = axV * aimY;
        double sum = 0;
        const int n = 9;
        for (int i = 0; i < n; i++)
        {
            for (int j = 0; j < n; j++)
            {
                float u = -1f + 2f * (i + 0.5f) / n;
                float v = -1f + 2f * (j + 0.5f) / n;
                float dx = aimX + axV * u + bx * v;
                float dy = aimY + by * v;
                float dz = aimZ + ayV * u + bz * v;
                float len2 = (float)Math.Sqrt(dx * dx + dy * dy + dz * dz);
                float cos = (dx * lx + dy * ly + dz * lz)
                    / Math.Max(len2, MinLuminance);
                sum += Math.Min(1f, Math.Max(0f, 0.5f * (1f + cos)));
            }
        }

        return (float)(sum / (n * n));
    }

    // The clamp applied to a raw gain.
    internal static Rgb ClampGains(Rgb c) => Clamp(c);

    /// <summary>
    /// The hue kept in the tints, following the sun's height: 1 with the sun
    /// above 0.17 and below -0.21, 0 between -0.12 and 0.05, smooth in between.
    /// A NaN height keeps 1.
    /// </summary>
    internal static float TwilightHue(float sunY)
    {
        if (float.IsNaN(sunY))
            return 1f;

        // The ramp rises over 0.05 to 0.17 on the way up and over -0.12 to -0.21 on the way down,
        // and the larger of the two wins. For example, a sun height of 0.11 gives t = 0.5 and a
        // hue of 0.5.
        float t = Math.Min(1f, Math.Max(0f, Math.Max((sunY - 0.05f) / (0.17f - 0.05f),
            (-0.12f - sunY) / (0.21f - 0.12f))));
        return t * t * (3f - 2f * t);
    }

    /// <summary>The tint scaled toward neutral by hue 0..1, luminance left alone.</summary>
    internal static Rgb WithHue(Rgb c, float hue)
    {
        float h = float.IsNaN(hue) ? 1f : Math.Min(1f, Math.Max(0f, hue));
        float lum = SkyExposure.Luminance(c);
        // Each channel is lerped toward the luminance, so hue 0 gives grey at the same luminance.
        // This holds only if the luminance weights sum to 1.
        return new Rgb(lum + (c.R - lum) * h, lum + (c.G - lum) * h, lum + (c.B - lum) * h);
    }

    /// <summary>The strength-mapped gain for shaders and readbacks; identity at 0.</summary>
    internal static Rgb Strength(Rgb c, float strength)
    {
        float k = float.IsNaN(strength) ? 1f : Math.Min(1f, Math.Max(0f, strength));
        // Raising each channel to a power in 0 to 1 gives 1 at strength 0. For example, a gain of
        // 4 at strength 0.5 becomes 2.
        return new Rgb(Pow(c.R, k), Pow(c.G, k), Pow(c.B, k));
    }

    // One ease in log space.
    internal static float EaseLog(float a, float b, double k) => Ease(a, b, k);

    // One per-channel gain, scaled by the colouring in force at the reading.
    private static float Gain(float tint, float vanilla, float ours)
        => tint * vanilla / Math.Max(ours, 1e-9f);

    private static Rgb Normalise(Rgb c)
        => SkyExposure.Luminance(c) is var lum && lum > 1e-9f
            ? c * (1f / lum)
            : One;

    private static Rgb Clamp(Rgb c)
        => new(Clamp(c.R), Clamp(c.G), Clamp(c.B));

    private static float Clamp(float v)
        => Math.Min(MaxGain, Math.Max(MinGain, v));

    // Components that are finite and non-negative.
    private static bool Valid(Rgb c)
        => Ok(c.R) && Ok(c.G) && Ok(c.B);

    private static bool Ok(float v)
        => !float.IsNaN(v) && !float.IsInfinity(v) && v >= 0f;

    // One ease: exponential in log space.
    private static float Ease(float a, float b, double k)
        => (float)Math.Exp(Math.Log(a) + (Math.Log(b) - Math.Log(a)) * k);

    // ratio^strength.
    private static float Pow(float c, float s)
        => (float)Math.Pow(c, s);

    private static readonly Rgb One = new(1f, 1f, 1f);
}
