using UnityEngine;
using BrateRix.Shared;

namespace WeatherOverhaul;

/// <summary>
/// The atmosphere parameters for each air style, built on the shared Earth preset.
/// </summary>
internal static class AirPresets
{
    // Tuning factors for the northern style: ozone and aerosol scaled against Earth's.
    public const float NorthOzone = 1.3f;
    public const float NorthMie = 0.6f;

    /// <summary>The Earth preset, with ozone and Mie scattering and absorption scaled for the
    /// northern style.</summary>
    public static AtmosphereParams Base(AirStyle style)
    {
        var p = AtmospherePresets.Earth;
        // Every style but North gets the Earth preset unchanged.
        if (style != AirStyle.North) return p;
        p.Ozone *= NorthOzone;
        // Mie scattering and absorption are scaled by the same 0.6, keeping their ratio.
        p.MieScattering *= NorthMie;
        p.MieAbsorption *= NorthMie;
        return p;
    }
}
