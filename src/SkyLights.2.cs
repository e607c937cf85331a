using System;

namespace WeatherOverhaul
{
    /// <summary>
    /// The scene's directional lights through the sky module: one scale for
    /// the sun and one for the moon, the moon's a fixed fraction of the sun's,
    /// the brightness settings over them.
    /// </summary>
    internal static class SkyLights
    {
        public const float SunScale = 1f;
        public const float MoonScale = 0.002f; // of the sun's

        /// <summary>The sun's and the moon's light; the moon's fades in as the sun goes below the horizon.</summary>
        public static SkyLight For(float sunDirY, float skyBrightness, float nightBrightness)
        {
            // This is 0 with the sun on the horizon and 1 from sunDirY -0.15 down. For example,
            // -0.075 gives 0.5.
            float night = Math.Min(1f, Math.Max(0f, -sunDirY / 0.15f));
            // Negative brightness settings count as 0.
            return new SkyLight { Sun = SunScale * Math.Max(0f, skyBrightness), Moon = MoonScale * Math.Max(0f, nightBrightness) * night };
        }

        /// <summary>The viewpoint's height above the water's level, in kilometres: at least ten metres, the model has no zero, and at most fifty kilometres.</summary>
        public static float AltitudeKm(float cameraY, float waterLevel) { return Math.Min(50f, Math.Max(0.01f, (cameraY - waterLevel) / 1000f)); }
    }
}
