using System;

namespace WeatherOverhaul;

// How much the image is brightened or darkened, so our sky comes out as bright as the game's sky (whose tones the cameras are set to).
// The game's peak is exposure times a reading of its tones, so the exposure that gives ours the brightness the game's has there is that
// reading times the game's over ours, kept inside the limits; we ease towards it.
internal sealed class SkyExposure
{
    public const float Seconds = 1f;
    public const float MinExposure = 0.05f;
    public const float MaxExposure = 500f;
    public const float SunSideMax = 1.5f;
    private readonly float _min, _max;
    private bool _started;
    private float _aim = 1f;

    /// <summary>
    /// Defaults to the public limits; the other constructor lets a caller narrow them, and both
    /// must stay above zero because Advance takes logarithms of the exposure.
    /// </summary>
    public SkyExposure() : this(MinExposure, MaxExposure) { }

    public SkyExposure(float min, float max)
    {
        _min = min;
        _max = max;
    }

    public float Exposure { get; private set; } = 1f;

    public bool Aim(float vanilla, float ours, float exposureAtReading, float cap = float.PositiveInfinity)
    {
        // A missing or non-positive reading leaves the aim and the exposure untouched and reports
        // false, so Step skips the easing too.
        if (vanilla <= 0f || ours <= 0f || exposureAtReading <= 0f)
            return false;
        // Example: a reading at exposure 2 where the game's peak is 3 and ours 1.5 wants 2 * 3 /
        // 1.5 = 4.
        float wanted = exposureAtReading * vanilla / ours;
        // A cap of zero or below is ignored; the infinite default never caps.
        if (cap > 0f && cap < wanted)
            wanted = cap;
        _aim = Math.Min(_max, Math.Max(_min, wanted));
        // The first reading after a reset is taken at once, so the picture does not fade in from
        // 1.
        if (!_started)
        {
            _started = true;
            Exposure = _aim;
        }
        return true;
    }

    /// <summary>The picture as it is.</summary>
    public void AimNeutral() => _aim = 1f;

    public void Advance(float dt)
    {
        if (!(dt > 0f))
            return;
        // Eases in log space: with dt = 1 s, 63% of the log gap closes, e.g. from 1 towards 4
        // gives exp(0.632 * ln 4) ≈ 2.4. A NaN or non-positive dt leaves the exposure as it is.
        double cut = 1.0 - Math.Exp(-dt / Seconds);
        Exposure = (float)Math.Exp(Math.Log(Exposure) + (Math.Log(_aim) - Math.Log(Exposure)) * cut);
    }

    /// <summary>Aim, then close the gap one frame's worth at the usual rate from where it is (Aim adopts the aim on its first
    ///  reading, so the value returned is not yet the aim after a reset).</summary>
    public void Step(float vanilla, float ours, float exposureAtReading, float dt)
    {
        if (Aim(vanilla, ours, exposureAtReading))
            Advance(dt);
    }

    public void Reset()
    {
        _started = false;
        Exposure = 1f;
        _aim = 1f;
    }

    /// <summary>
    /// Rec. 709 weights; they sum to 1, so Desaturate keeps the luminance.
    /// </summary>
    public static float Luminance(Rgb c) => 0.2126f * c.R + 0.7152f * c.G + 0.0722f * c.B;

    /// <summary>The same hue and saturation, at another luminance (black stays a grey at it).</summary>
    public static Rgb MatchLuminance(Rgb c, float luminance)
    {
        float now = Luminance(c);
        // Zero, negative or NaN luminance gives a plain grey at the wanted luminance instead of
        // dividing by it.
        if (!(now > 1e-9f))
            return new Rgb(luminance, luminance, luminance);
        return c * (luminance / now);
    }

    /// <summary>The colour moved towards the grey of its own luminance (amount: none 0, fully there 1; constant luminance).</summary>
    public static Rgb Desaturate(Rgb c, float amount)
    {
        float a = amount < 0f ? 0f : amount > 1f ? 1f : amount;
        if (a == 0f)
            return c;
        float y = Luminance(c);
        return new Rgb(c.R + (y - c.R) * a, c.G + (y - c.G) * a, c.B + (y - c.B) * a);
    }
}
