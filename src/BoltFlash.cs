using System;

namespace WeatherOverhaul
{
static class BoltFlash
{
    public static float Duration(int strokes, float gap)
    {
        // One second past the last stroke's start; strokes under 1 and a negative gap count as a
        // single stroke.
        return Math.Max(0, strokes - 1) * Math.Max(0f, gap) + 1;
    }

    // A strike's brightness at t: every stroke a sharp flash fading over StrokeDecay, the strongest
    // of them taken, never summed; after the last stroke a dim trace that fades over TraceDecay.
    public static float Intensity(float t, int strokes, float gap)
    {
        // Written as a negated test so a NaN t also gives zero.
        if (!(t >= 0) || strokes < 1 || float.IsInfinity(t)) return 0;
        float span = float.IsNaN(gap) ? 0 : Math.Max(0, gap);
        float value = 0;
        for (int n = 0; n < strokes; n++)
        {
            float start = n * span;
            if (t >= start) value = Math.Max(value, (float)Math.Exp(-(t - start) / StrokeDecay));
        }

        float trace = (strokes - 1) * span;
        // The trace starts with the last stroke, so it only shows once that stroke falls below
        // TraceShare, about 0.09 after it.
        if (t >= trace) value = Math.Max(value, TraceShare * (float)Math.Exp(-(t - trace) / TraceDecay));
        return Math.Min(1f, value);
    }

    /// <summary>
    /// Strokes fall to e^-1 of their peak in 0.05 and to 1 percent in about 0.23.
    /// </summary>
    public const float StrokeDecay = 0.05f;

    public const float TraceShare = 0.15f;

    public const float TraceDecay = 0.3f;
}
}
