using System;
using Unity.Mathematics;
using BrateRix.Shared;

namespace WeatherOverhaul;

/// <summary>
/// What the volumetric scattering owes the weather's light: the day's gain and the numbers the
/// shafts and the ripples feed through the injection.
/// </summary>
internal static class VolumeLight
{
    /// <summary>
    /// The fraction of the range at which the fog starts to fade out.
    /// </summary>
    public const float FadeFrom = 0.8f;

    public const float NoiseStrength = 0.3f;

    public const float NoiseScale = 1f / 180f;

    public const float LampGain = 0.25f;

    public const float DayBeams = 20f;

    public const float BeamDust = 0.018f;

    public const int GapCells = 48;

    public const float GapCell = 3f;

    public const float GapPlaneStep = 8f;

    public const float GapShadeDefault = 0.75f;

    /// <summary>Past this the two frames share nothing and the history is dropped.</summary>
    public const float ShaftHistoryJump = 10f;

    public const float ShaftHeldSpeed = 1f;

    /// <summary>
    /// Metres a shaft travels downwind each second.
    /// </summary>
    public const float DriftSpeed = 2f;

    /// <summary>No share for a roofed lamp seen from outside; a full share otherwise.</summary>
    public static float RoofShare(bool lampRoofed, bool cameraRoofed)
    {
        // A roofed lamp lights the air only when the camera is roofed too.
        if (lampRoofed && !cameraRoofed) return 0f;
        return 1f;
    }

    public static float BeamGain(float strength, bool night, ShaftTuning t)
    {
        // NaN or non-positive strength gives no beams. At night, with Moon 0.5 and strength 1, the
        // gain is 20 × 0.5 = 10.
        if (float.IsNaN(strength) || strength <= 0f) return 0f;

        return DayBeams * (night ? Math.Max(0f, t.Moon) : 1f) * strength;
    }

    /// <summary>
    /// Clamped to 0..1 whatever the curves hold.
    /// </summary>
    public static float GapShare(float air, float band, ShaftTuning t)
        => Math.Min(Math.Max(Between(t.OpeningsLow, t.OpeningsHigh, air, band), 0f), 1f);

    /// <summary>The third draw of the day's air, placing the day between the low and high curves.</summary>
    public static float ShaftBand(int worldSeed, int day)
    {
        // The first two draws are discarded, so this stays the third draw for a given seed and
        // day. Drawing in any other order changes the band.
        var r = DayVariations.Draws(worldSeed, day, null, DayVariations.Use.DayAir);
        r.NextFloat();
        r.NextFloat();
        return r.NextFloat();
    }

    private static float Between(Curve low, Curve high, float air, float band)
    {
        // A day without a band sits in the middle.
        var x = Remap(air);
        // A band outside 0..1 is clamped; NaN sits at 0.5.
        var b = float.IsNaN(band) ? 0.5f : Math.Min(Math.Max(band, 0f), 1f);
        var l = low.At(x);
        return l + (high.At(x) - l) * b;
    }

    /// <summary>The day's air and at least the rain's; a quiet day never thins a heavier one.</summary>
    public static float ShaftAir(float dayAir, float afterRain, ShaftTuning t)
    {
        // With AfterRain 1 and afterRain 0.3, a dayAir of 0.2 gives 0.3.
        var rain = Math.Min(Math.Max(t.AfterRain, 0f), 1f) * Math.Min(Math.Max(float.IsNaN(afterRain) ? 0f : afterRain, 0f), 1f);
        // With no day air, rain gives at least middle day (0.5). Without rain the result stays
        // NaN.
        if (float.IsNaN(dayAir))
            return rain > 0f ? Math.Max(0.5f, rain) : float.NaN;
        return Math.Max(dayAir, rain);
    }

    public static float Ease(float seconds, float over, bool snap)
    {
        // Snap or NaN gives the full ease; zero or negative seconds give none. seconds equal to
        // over gives about 0.632.
        if (snap || float.IsNaN(seconds)) return 1f;
        if (seconds <= 0f) return 0f;
        return 1f - (float)Math.Exp(-seconds / over);
    }

    /// <summary>The dust's own placement, from the same curves that place the shafts.</summary>
    public static float DayDust(float air, ShaftTuning t)
    {
        var x = Remap(air);
        // The higher of the two curves at x, never below zero.
        return Math.Max(0f, Math.Max(t.BrightnessLow.At(x), t.BrightnessHigh.At(x)));
    }

    public static float LowLight(float air, ShaftTuning t)
    {
        var x = Remap(air);
        var low = t.BrightnessLow.At(x);
        var high = t.BrightnessHigh.At(x);
        var m = Math.Max(low, high);
        // The lower curve over the higher, in 0..1. With the defaults at x 0.5 this is 0.5 / 0.7 ≈
        // 0.71. When neither is positive the ratio is 1.
        return m > 0f ? Math.Min(Math.Max(Math.Min(low, high) / m, 0f), 1f) : 1f;
    }

    private static float Remap(float air) => float.IsNaN(air) ? ShaftTuning.MiddleDay : Math.Min(Math.Max(air, 0f), 1f);

    /// <summary>The dust a patch gathers, raised by the mist.</summary>
    public static float Dust(float air, float mist, ShaftTuning t)
        => BeamDust * DayDust(air, t) * (1f + Math.Max(0f, t.MistDust) * (float.IsNaN(mist) ? 0f : Math.Min(Math.Max(mist, 0f), 1f)));

    /// <summary>Samples the curve evenly over its bounds and returns the step.</summary>
    public static float SizeCurve(Curve size, float[] points)
    {
        var top = ShaftTuning.PatchSizeLimits.MaxX;
        // points needs at least two entries. For example, MaxX 400 with five points gives a step
        // of 100.
        var step = top / (points.Length - 1);
        for (var i = 0; i < points.Length; i++) points[i] = Math.Max(0f, size.At(i * step));
        return step;
    }

    /// <summary>The dust under which a blob collapses to a ripple.</summary>
    public static float DustLimit(float dust, ShaftTuning t)
    {
        // Limit is floored at 0.001 and NaN dust reads as zero. The result never drops below 1e-6.
        // Dust equal to BeamDust gives Limit itself, 0.12 by default.
        return Math.Max(1e-6f, Math.Max(0.001f, t.Limit) * (float.IsNaN(dust) ? 0f : Math.Max(0f, dust)) / BeamDust);
    }

    public static float SeenEase(float seconds, float over, bool snap) => Ease(seconds, Math.Max(0.01f, over), snap);

    /// <summary>How much of the written patches the time since the last write left standing.</summary>
    public static float ShaftHistoryKeep(float seconds, float over)
    {
        // No elapsed time, or no positive decay, keeps nothing. seconds equal to over keeps about
        // 0.368.
        if (float.IsNaN(seconds) || seconds <= 0f) return 0f;
        if (float.IsNaN(over) || over <= 0f) return 0f;
        return (float)Math.Exp(-seconds / over);
    }

    /// <summary>
    /// A move of exactly ShaftHistoryJump still counts as usable.
    /// </summary>
    public static bool ShaftHistoryUsable(bool had, float moved, bool resized)
        => had && !resized && !float.IsNaN(moved) && moved <= ShaftHistoryJump;

    public static float ShaftHeld(float moved, float seconds)
    {
        if (float.IsNaN(moved) || float.IsNaN(seconds) || seconds <= 0f) return 0f;
        // 0.5 m in one second gives 0.5. At ShaftHeldSpeed or faster it reaches 1.
        return Math.Min(Math.Max(moved / seconds / ShaftHeldSpeed, 0f), 1f);
    }

    /// <summary>The drift's one step, in metres, along the wind's heading.</summary>
    public static void Drift(ref double x, ref double z, float windX, float windZ, float dt)
    {
        // !(dt > 0) also rejects a NaN dt.
        if (!(dt > 0f) || float.IsNaN(windX) || float.IsNaN(windZ) || float.IsInfinity(dt)) return;
        var horizontal = Math.Sqrt((double)windX * windX + (double)windZ * windZ);
        if (horizontal < 1e-6) return;
        // The unit heading times DriftSpeed, so wind strength never changes the rate. A dt of 0.5
        // moves 1 m.
        x += windX / horizontal * DriftSpeed * dt;
        z += windZ / horizontal * DriftSpeed * dt;
    }

    /// <summary>The day's or night's share, scaled by the light's intensity up to one.</summary>
    public static float SunShare(float lightIntensity, bool night, ShaftTuning t)
    {
        if (float.IsNaN(lightIntensity) || lightIntensity <= 0f) return 0f;

        // Intensity is capped at 1. A day light of 2.0 gives DayShare, 0.3 by default.
        return Math.Min(Math.Max(night ? t.NightShare : t.DayShare, 0f), 1f) * Math.Min(1f, lightIntensity);
    }

    public static void Fade(float range, out float start, out float end)
    {
        // A range of 100 fades from 80 to 100.
        start = FadeFrom * range;
        end = range;
    }
}
