/*
 * Decides how much of the previous cloud frame to reuse and which sub-pixel and sample each frame
 * traces.
 */
using System;
using UnityEngine;

namespace WeatherOverhaul
{
    internal static class CloudHistory
    {
        public const float TeleportMetres = 100f;

        public const float YoungSamples = 16f;
        public const float MotionLean = 0.5f;
        public const float MotionLeanPixels = 16f;

        public static float Validity(float lightAngleChangeDegrees, float cameraMoveMetres, bool resized)
        {
            if (resized || cameraMoveMetres > TeleportMetres
                || float.IsNaN(lightAngleChangeDegrees))
                return 0f;
            // Weight falls linearly with the light's turn: 2.5° gives 0.75, and 10° or more gives
            // 0.
            return 1f - Math.Min(1f, Math.Max(0f, lightAngleChangeDegrees / 10f));
        }

        public static CloudFrame Frame(int frame)
        {
            // Frame 70 gives i 6, so sub-pixel 2 and sample 1; frame -1 gives i 63, so 3 and 15.
            int i = ((frame % 64) + 64) % 64;
            return new CloudFrame { SubPixel = i % 4, Sample = i / 4 };
        }
    }
}
