using BrateRix.Shared;

namespace WeatherOverhaul;

/// <summary>
/// The day's shafts, placed from the day's dust and its harshness.
/// </summary>
internal sealed class ShaftTuning
{
    /// <summary>
    /// The brightness curves take the day's air, clamped to 0..1, as x.
    /// </summary>
    public static readonly CurveLimits BrightnessLimits = new CurveLimits(0f, 1f, 0f, 2f);
    public Curve BrightnessLow = Curve.Parse(BrightnessLowDefault, BrightnessLimits);
    public Curve BrightnessHigh = Curve.Parse(BrightnessHighDefault, BrightnessLimits);

    /// <summary>
    /// This is clamped to 0..1 before it scales the lingering rain haze.
    /// </summary>
    public float AfterRain = 1f;
    public float AfterRainMinutes = 10f;
    public float AfterRainFillSeconds = 60f;

    public float MistDust = 1f;
    /// <summary>
    /// This is the x read from the curves when the day's air is NaN.
    /// </summary>
    public const float MiddleDay = 0.5f;
    public const string BrightnessLowDefault = "0:0.2, 0.2:0.4, 0.5:0.5, 0.8:0.6, 1:0.7";
    public const string BrightnessHighDefault = "0:0.4, 0.2:0.6, 0.5:0.7, 0.8:0.9, 1:1.1";

    /// <summary>
    /// The share read from these curves is clamped to 0..1 in GapShare.
    /// </summary>
    public static readonly CurveLimits OpeningsLimits = new CurveLimits(0f, 1f, 0f, 1f);
    public Curve OpeningsLow = Curve.Parse(OpeningsLowDefault, OpeningsLimits);
    public Curve OpeningsHigh = Curve.Parse(OpeningsHighDefault, OpeningsLimits);
    public float FadeSeconds = 3f;

    /// <summary>
    /// This scales the beams at night only. A negative value counts as zero.
    /// </summary>
    public float Moon = 0.5f;
    public float Side = 0.7f;
    public float Back = 0.5f;

    /// <summary>The dust, relative to the beams' own, below which a patch becomes a ripple of mist.</summary>
    public float Limit = 0.12f;

    public const string OpeningsLowDefault = "0:0.1, 0.2:0.2, 0.5:0.3, 0.8:0.4, 1:0.6";

    public float DustHeight = 12f;

    public const string OpeningsHighDefault = "0:0.2, 0.2:0.3, 0.5:0.4, 0.8:0.6, 1:0.8";
    public float DustRange = 30f;

    public float ShadeSeconds = 1.5f;

    public float ShadeRadius = 12f;

    public float ShadeFrom = 0.2f;

    public float ShadeFull = 0.65f;

    public float GapAboveGround = 10f;

    public float WindowGain = 2f;

    /// <summary>
    /// The share of the day and the night light the shafts take to themselves.
    /// </summary>
    public float DayShare = 0.3f;

    /// <summary>
    /// Both shares are clamped to 0..1 in SunShare.
    /// </summary>
    public float NightShare = 0.15f;

    public float Glow = 1.5f;

    public float Smoothing = 0.4f;

    /// <summary>
    /// SizeCurve samples this from zero up to PatchSizeLimits.MaxX and reads negatives as zero.
    /// </summary>
    public const string PatchSizeDefault = "0:1, 50:1, 90:0";
    public static readonly CurveLimits PatchSizeLimits = new CurveLimits(0f, 400f, 0f, 2f);
    public Curve PatchSize = Curve.Parse(PatchSizeDefault, PatchSizeLimits);
}
