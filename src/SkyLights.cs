using System;

namespace WeatherOverhaul;

// Our own lights from the physical sky, in the game's units: the sun by the sky's brightness, the moon by the night's brightness
// as the sun goes below the horizon.
internal static class SkyLights
{
    public const float SunScale = 1f;
    public const float MoonScale = 0.002f;

    public static SkyLight For(float sunDirY, float skyBrightness, float nightBrightness)
    {
        // 0 while sunDirY is at or above 0, 1 from -0.15 down, linear between: -0.075 gives half
        // the moon's light.
        float sunUp = Math.Min(1f, Math.Max(0f, -sunDirY / 0.15f));
        return new SkyLight
        {
            Sun = SunScale * Math.Max(0f, skyBrightness),
            Moon = MoonScale * Math.Max(0f, nightBrightness) * sunUp,
        };
    }

    /// <summary>Altitude over the water, in km, kept inside the table the sky is measured on.</summary>
    public static float AltitudeKm(float cameraY, float waterLevel) =>
        Math.Min(50f, Math.Max(0.01f, (cameraY - waterLevel) / 1000f));
}
