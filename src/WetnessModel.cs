using System;

namespace WeatherOverhaul;

// How wet the world is after the rain. Value fills with the rain (full after wetSeconds of full
// rain; a lighter rain fills slower) and dries over dryMinutes once the rain stops. Film is the
// gleam of standing water: it follows the rain and is gone within seconds after it.
internal sealed class WetnessModel
{
    public float Value { get; private set; }
    public float Film { get; private set; }

    // The film's ease: quick to come with the rain, a little slower to go.
    private const float FilmRiseSeconds = 2f;
    private const float FilmFallSeconds = 4f;

    public void Reset()
    {
        Value = 0f;
        Film = 0f;
    }

    // wetSeconds is in seconds and dryMinutes in minutes, each as its setting holds it.
    public void Step(float dt, float rain01, float wetSeconds, float dryMinutes)
    {
        if (!(dt > 0f)) return;
        float rain = float.IsNaN(rain01) ? 0f : Math.Min(Math.Max(rain01, 0f), 1f);
        float value = Value;
        if (rain > 0f)
        {
            // A rain of r fills to r at most, at r / wetSeconds per second.
            float fill = wetSeconds > 0f ? rain * dt / wetSeconds : 1f;
            if (value < rain) value = Math.Min(rain, value + fill);
        }
        // Above the rain's own level (or with no rain) the world dries; dryMinutes 0 dries at once.
        if (value > rain)
        {
            float dry = dryMinutes > 0f ? dt / (dryMinutes * 60f) : 1f;
            value = Math.Max(rain, value - dry);
        }
        // Drying below this the world counts as dry (a rain just begun still fills from zero).
        Value = rain <= 0f && value <= 0.002f ? 0f : value;

        float target = Math.Min(rain, Value);
        float tau = target > Film ? FilmRiseSeconds : FilmFallSeconds;
        Film += (target - Film) * (1f - (float)Math.Exp(-dt / tau));
        if (Film < 0.002f && target == 0f) Film = 0f;
    }
}
