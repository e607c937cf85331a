namespace WeatherOverhaul;

/// <summary>Lightning as a pure function of a flash: up to four strokes a gap apart, the first full and later
/// ones dimmer, each decaying exponentially, and nothing after the last has faded. No game types, so the shape
/// is unit-testable.</summary>
internal static class FlashShape
{
    /// <summary>Strokes of one flash.</summary>
    public const int MaxStrokes = 4;

    /// <summary>e-folding time of one stroke's glow, seconds.</summary>
    public const float StrokeDecay = 0.07f;

    /// <summary>Seconds from the first stroke until nothing remains.</summary>
    public static float Duration(in Flash f) => (Strokes(f) - 1) * f.Gap + 0.35f;

    /// <summary>Peak-relative brightness at <paramref name="now"/> (Time.time seconds), 0 outside the flash.</summary>
    public static float Brightness(in Flash f, float now)
    {
        float t = now - f.Start;
        // A NaN time fails the first test and gives 0.
        if (!(t >= 0f) || t > Duration(f)) return 0f;
        float b = 0f;
        for (int i = 0; i < Strokes(f); i++)
        {
            float u = t - i * f.Gap;
            // Later strokes only start later, so the first one not yet begun ends the loop.
            if (u < 0f) break;
            // The strongest stroke sets the value; strokes do not add. Later strokes peak at 0.7.
            b = System.Math.Max(b, (float)System.Math.Exp(-u / StrokeDecay) * (i == 0 ? 1f : 0.7f));
        }
        return b * f.Peak;
    }

    /// <summary>
    /// The stroke count is clamped to 1..4 whatever the flash holds.
    /// </summary>
    private static int Strokes(in Flash f) => System.Math.Max(1, System.Math.Min(MaxStrokes, f.Strokes));
}
