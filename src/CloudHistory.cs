using System;

namespace WeatherOverhaul
{
    internal static class CloudHistory
    {
        public const float TeleportMetres = 100f;
        public const float YoungSamples = 16f;
        public const float MotionLean = 0.5f;
        public const float MotionLeanPixels = 16f;
        public const float ClipFullPixels = 1f;

        // A 64-frame cycle: four sub-pixels, sixteen samples each.
        public static CloudFrame Frame(int frame)
        {
            // The double modulo keeps negatives in range: frame -1 gives 63, that is SubPixel 3,
            // Sample 15.
            var i = (frame % 64 + 64) % 64;
            return new CloudFrame { SubPixel = i % 4, Sample = i / 4 };
        }

        // How much of the history may be kept: none after a resize or a jump, less the more the light turned.
        public static float Validity(float lightAngleChangeDegrees, float cameraMoveMetres, bool resized)
        {
            if (resized || cameraMoveMetres > TeleportMetres || float.IsNaN(lightAngleChangeDegrees)) return 0f;
            // Linear over 10 degrees: 5 degrees keeps 0.5, 10 or more keeps 0, and a negative
            // angle keeps 1.
            return 1f - Math.Min(1f, Math.Max(0f, lightAngleChangeDegrees / 10f));
        }
    }
}
