/*
 * Maps a preset number onto the cloud parameters. Apply first sets shared look fields and one-hot
 * preset weights. It then sets a per-preset density, shape and erosion factors from one of two
 * sets chosen by microDetails, and an altitude band. Name gives each preset's label, and "none"
 * for anything else.
 */
using UnityEngine;

namespace WeatherOverhaul;

/// <summary>The four one-day cloud presets as cloud parameters: each sets its density, shape and erosion
/// factors and its altitude band.</summary>
internal static class HdrpPresetModels
{
    /// <summary>
    /// These values match the preset indices HdrpCloudPresets blends by.
    /// </summary>
    public const int Sparse = 1, Cloudy = 2, Overcast = 3, Stormy = 4;

    public static string Name(int preset) => preset switch
    {
        Stormy => "Stormy",
        Overcast => "Overcast",
        Cloudy => "Cloudy",
        Sparse => "Sparse",
        _ => "none"
    };

    /// <summary>Applies a preset (1..4) to the cloud parameters; any other value leaves them untouched.</summary>
    public static void Apply(int preset, bool microDetails, ref CloudParams p)
    {
        // Out-of-range values, including 0, return before any field is written.
        if (preset is < Sparse or > Stormy) return;
        p.Darkness = 1f;
        p.DeckTop = 1f;
        p.Storminess = 0f;                 // preset skies carry no storm
        p.Brightness = 1f;
        // One-hot preset weights.
        p.PresetSparse = preset == Sparse ? 1f : 0f;
        p.PresetCloudy = preset == Cloudy ? 1f : 0f;
        p.PresetOvercast = preset == Overcast ? 1f : 0f;
        p.PresetStormy = preset == Stormy ? 1f : 0f;
        // Bottoms run from 1000 (Stormy) to 3000 (Sparse), and ranges from 1000 (Sparse) to 5000
        // (Stormy).
        switch (preset)
        {
            case Sparse:
                p.DensityMultiplier = 0.4f;
                // microDetails picks the other set of shape, erosion and micro-erosion factors.
                if (microDetails) Model(ref p, 0.925f, 0.85f, 75, 0.65f, 300);
                else Model(ref p, 0.95f, 0.8f, 107, 0.5f, 200);
                p.BottomAltitude = 3000; p.AltitudeRange = 1000;
                break;
            case Cloudy:
                p.DensityMultiplier = 0.4f;
                if (microDetails) Model(ref p, 0.875f, 0.9f, 75, 0.65f, 300);
                else Model(ref p, 0.9f, 0.8f, 107, 0.5f, 200);
                p.BottomAltitude = 1200; p.AltitudeRange = 2000;
                break;
            case Overcast:
                p.DensityMultiplier = 0.3f;
                if (microDetails) Model(ref p, 0.45f, 0.7f, 75, 0.5f, 300);
                else Model(ref p, 0.5f, 0.5f, 107, 0.5f, 200);
                p.BottomAltitude = 1500; p.AltitudeRange = 2500;
                break;
            case Stormy:
                p.DensityMultiplier = 0.35f;
                if (microDetails) Model(ref p, 0.825f, 0.9f, 75, 0.6f, 300);
                else Model(ref p, 0.85f, 0.75f, 107, 0.5f, 200);
                p.BottomAltitude = 1000; p.AltitudeRange = 5000;
                break;
        }
    }

    private static void Model(ref CloudParams p, float shape, float erosion, float erosionScale, float micro, float microScale)
    {
        // Only these three fields are written here.
        p.ShapeFactor = shape; p.ErosionFactor = erosion; p.MicroErosionFactor = micro;
    }
}
