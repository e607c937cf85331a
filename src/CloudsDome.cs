using System;
using UnityEngine;
using UnityEngine.Rendering;

namespace WeatherOverhaul
{
    // Spreads the far clouds over several frames when it cannot afford them all in one.
    internal sealed class CloudDomeSchedule
    {
        private bool _full = true;
        private int _next;

        public void Restart()
        {
            _full = true;
        }

        // The band to draw: the whole map the first time and after a Restart, then rolling slices.
        public void Next(int slices, out float start, out float end)
        {
            // A slice count of 1 or less always draws the whole map.
            if (_full || slices <= 1)
            {
                _full = false;
                _next = 0;
                start = 0F;
                end = 1F;
                return;
            }

            // Slices are capped at 64. With 4 slices the bands cycle through 0–0.25, 0.25–0.5,
            // 0.5–0.75, 0.75–1.
            slices = Math.Min(slices, 64);
            int i = _next % slices;
            _next = (i + 1) % slices;
            start = (float)i / slices;
            end = (float)(i + 1) / slices;
        }
    }

    internal static class CloudShadowMath
    {
        // The cookie covers 4 km of ground in one tile.
        public const float CookieSize = 4000f;

        public const float UvOffset = 0.5f;

        public static float Strength(float overcast)
        {
            if (float.IsNaN(overcast))
            {
                return 1F;
            }

            // Below 0.4 overcast the value stays 1. From 0.4 to 0.8 it eases down to 0.15, which
            // it keeps above 0.8. NaN gives full strength.
            float t = Math.Min(1F, Math.Max(0F, (overcast - 0.4F) / 0.4F));
            float eased = t * t * (3F - 2F * t);
            return 1F - 0.85F * eased;
        }

        // Every Nth frame; a non-positive interval renders every frame rather than never.
        public static bool Due(int frame, int interval)
        {
            // The double modulo keeps negative frame counts on the same cadence as positive ones.
            return interval <= 1 || ((frame % interval) + interval) % interval == 0;
        }
    }
}
