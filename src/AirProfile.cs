using UnityEngine;
using BrateRix.Shared;

namespace WeatherOverhaul;

/// <summary>
/// The volumetric light's quality per hardware tier.
/// </summary>
internal static class AirProfile
{
    public const float MinRange = 16f;
    public const float MaxRange = 1024f;
    public const int MinSlices = 16;
    public const int MaxSlices = 128;

    public static VolumeQuality For(HardwareTier tier) => tier switch
    {
        HardwareTier.Medium => new VolumeQuality { On = true, Range = 128f, Slices = 48, Lamps = 16, LampShadows = 4 },
        HardwareTier.High => new VolumeQuality { On = true, Range = 256f, Slices = 64, Lamps = 32, LampShadows = 8 },
        HardwareTier.Ultra => new VolumeQuality { On = true, Range = 512f, Slices = 96, Lamps = 64, LampShadows = 8 },
        _ => new VolumeQuality { On = false, Range = 128f, Slices = 48, Lamps = 16, LampShadows = 4 },
    };

    /// <summary>The tier's profile with the settings applied: with the light enabled, a
    /// positive distance or slice count turns it on and overrides the tier's value, clamped;
    /// zero keeps the tier's.</summary>
    public static VolumeQuality With(VolumeQuality q, bool enabled, float distance, int slices)
    {
        // Zero, negative and NaN distances leave the tier's range as it is.
        bool rangeSet = distance > 0f && !float.IsNaN(distance);
        bool slicesSet = slices > 0;
        // Disabled always means off. For example, a low tier with slices 32 turns on with 32
        // slices.
        q.On = enabled && (q.On || rangeSet || slicesSet);
        // For example, 2000 becomes 1024 and 8 becomes 16.
        if (rangeSet) q.Range = Mathf.Clamp(distance, MinRange, MaxRange);
        if (slicesSet) q.Slices = Mathf.Clamp(slices, MinSlices, MaxSlices);
        return q;
    }
}
