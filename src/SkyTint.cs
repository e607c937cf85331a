using System;

namespace WeatherOverhaul;

internal sealed class SkyTint
{
    public const float Seconds = 1f;
    public const float MinGain = 0.25f;
    public const float MaxGain = 4f;
    public const float MinLuminance = 1e-6f;

    private static readonly Rgb One = new Rgb(1f, 1f, 1f);

    public Rgb Tint { get; private set; } = One;
    private bool _started;

    public void Step(Rgb vanilla, Rgb ours, Rgb tintAtReading, float dt)
    {
        Rgb target;
        // Unusable readings leave the tint as it is and do not count as a start.
        if (!Target(vanilla, ours, tintAtReading, out target)) return;

        // The first usable target is taken at once rather than eased toward.
        if (!_started)
        {
            _started = true;
            Tint = target;
            return;
        }
        // Zero, negative or NaN dt changes nothing.
        if (!(dt > 0f)) return;

        // A time constant, so the pace does not depend on the framerate; and geometric.
        double blend = 1.0 - Math.Exp(-dt / Seconds);
        Tint = new Rgb(
            Ease(Tint.R, target.R, blend),
            Ease(Tint.G, target.G, blend),
            Ease(Tint.B, target.B, blend));
    }

    public void Reset()
    {
        _started = false;
        Tint = One;
    }

    // The tint raised to the strength: 0 is neutral, 1 is the full correction.
    public Rgb Applied(float strength)
    {
        // NaN strength counts as full strength; a strength of 0 gives 1 in every channel.
        float s = float.IsNaN(strength) ? 1f : Math.Min(1f, Math.Max(0f, strength));
        return new Rgb(Pow(Tint.R, s), Pow(Tint.G, s), Pow(Tint.B, s));
    }

    // The tint at the reading times the ratio of the two readings' colours, each over its own
    // luminance.
    public static bool Target(Rgb vanilla, Rgb ours, Rgb tintAtReading, out Rgb target)
    {
        target = One;
        if (!Valid(vanilla) || !Valid(ours) || !Valid(tintAtReading)) return false;

        float lv = SkyExposure.Luminance(vanilla);
        float lm = SkyExposure.Luminance(ours);
        // The negated tests reject NaN as well as luminances too dark to divide by.
        if (!(lv > MinLuminance) || !(lm > MinLuminance)) return false;

        // Per channel, so a shift in hue shows up even where the luminance does not change.
        var raw = new Rgb(
            Gain(tintAtReading.R, vanilla.R / lv, ours.R / lm),
            Gain(tintAtReading.G, vanilla.G / lv, ours.G / lm),
            Gain(tintAtReading.B, vanilla.B / lv, ours.B / lm));

        // Normalising can push a channel past the gain limits again, hence the second clamp; the
        // result's luminance may then differ from 1.
        target = Clamp(Normalise(Clamp(raw)));
        return true;
    }

    // Two aims 45 degrees up, one towards the light's horizontal direction and one away from it.
    public static void Aims(float sx, float sy, float sz,
        out float tx, out float ty, out float tz, out float ax, out float ay, out float az)
    {
        float length = (float)Math.Sqrt(sx * sx + sz * sz);
        float fwdX = 1f, fwdZ = 0f;
        // A light straight up or above, or a NaN one, falls back to the +x direction.
        if (length > 1e-4f && !float.IsNaN(length))
        {
            fwdX = sx / length;
            fwdZ = sz / length;
        }
        // 0.70710677 is cos 45°, so each aim is a unit vector.
        tx = fwdX * 0.70710677f; ty = 0.70710677f; tz = fwdZ * 0.70710677f;
        ax = -fwdX * 0.70710677f; ay = 0.70710677f; az = -fwdZ * 0.70710677f;
    }

    // How much a 9x9 patch of view directions around the aim faces the light, each direction
    // weighted by a half cosine.
    public static float ViewWeight(
        float aimX, float aimY, float aimZ, float lx, float ly, float lz)
    {
        // A horizontal right vector across the aim, and the up vector completing the frame.
        float rx = aimZ, rz = -aimX;
        float rl = (float)Math.Sqrt(rx * rx + rz * rz);
        // An aim pointing straight up or down falls back to an x right vector.
        if (rl < 1e-5f)
        {
            rx = 1f;
            rz = 0f;
            rl = 1f;
        }
        rx /= rl;
        rz /= rl;
        float ux = -rz * aimY;
        float uy = rz * aimX - rx * aimZ;
        float uz = rx * aimY;
        const int grid = 9;
        double weight = 0;
        for (int i = 0; i < grid; i++)
        {
            for (int j = 0; j < grid; j++)
            {
                // Cell centres across −1..1; for 9 cells the first is −1 + 1/9 ≈ −0.889.
                float u = -1f + 2f * (i + 0.5f) / grid;
                float v = -1f + 2f * (j + 0.5f) / grid;
                float vx = aimX + rx * u + ux * v;
                float vy = aimY + uy * v;
                float vz = aimZ + rz * u + uz * v;
                float d = (float)Math.Sqrt(vx * vx + vy * vy + vz * vz);
                float cosToward = (vx * lx + vy * ly + vz * lz) / Math.Max(d, 1e-6f);
                // 1 straight at the light, 0.5 at right angles, 0 directly away, so the average
                // lies in 0..1.
                weight += Math.Min(1f, Math.Max(0f, 0.5f + 0.5f * cosToward));
            }
        }
        return (float)(weight / (grid * grid));
    }

    internal static Rgb ClampGains(Rgb c) => Clamp(c);

    // The complement of the day air's share at this sun height.
    internal static float TwilightHue(float sunY)
    {
        return 1f - AtmospherePresets.DayAirShare(sunY);
    }

    // Scales the colour's distance from its own luminance by the hue weight.
    internal static Rgb WithHue(Rgb c, float hue)
    {
        float h = float.IsNaN(hue) ? 1f : Math.Min(1f, Math.Max(0f, hue));
        float avg = SkyExposure.Luminance(c);
        // A hue of 0 gives a grey of the same luminance, and 1 leaves the colour unchanged.
        return new Rgb(avg + (c.R - avg) * h, avg + (c.G - avg) * h, avg + (c.B - avg) * h);
    }

    // Raised per channel to the strength: 1 is the measured tint, 0 neutral.
    internal static Rgb Strength(Rgb c, float strength)
    {
        float s = float.IsNaN(strength) ? 1f : Math.Min(1f, Math.Max(0f, strength));
        return new Rgb(Pow(c.R, s), Pow(c.G, s), Pow(c.B, s));
    }

    internal static float EaseLog(float a, float b, double k) => Ease(a, b, k);

    private static float Gain(float tint, float vanilla, float ours) =>
        tint * vanilla / System.Math.Max(ours, 1e-9f);

    // Scaled to a luminance of 1.
    private static Rgb Normalise(Rgb c)
    {
        float lum = SkyExposure.Luminance(c);
        return lum > 1e-9f ? c * (1f / lum) : One;
    }

    private static Rgb Clamp(Rgb c)
    {
        return new Rgb(Clamp(c.R), Clamp(c.G), Clamp(c.B));
    }

    private static float Clamp(float v) => System.Math.Min(MaxGain, System.Math.Max(MinGain, v));

    private static bool Valid(Rgb c) => Ok(c.R) && Ok(c.G) && Ok(c.B);
    private static bool Ok(float v) => !float.IsNaN(v) && !float.IsInfinity(v) && v >= 0f;
    // Ease in log space: the two ends of a correction can be orders of magnitude apart and
    // neither should dominate the pace.
    private static float Ease(float a, float b, double k) =>
        (float)System.Math.Exp(System.Math.Log(a) + (System.Math.Log(b) - System.Math.Log(a)) * k);

    private static float Pow(float c, float s) => (float)System.Math.Pow(c, s);
}
