/*
 * Smooths four air values towards each new target with an exponential ease of time constant
 * Seconds. The first valid call after construction or Reset copies the targets, and later calls
 * with a non-negative dt move the values a fraction k of the way. Any call with a NaN input or a
 * view that is not positive is ignored, and so is a negative or NaN dt after the first call.
 */
using System;

namespace BrateRix.Shared
{
    /// <summary>Eases the air's visibility, height, mist and sea mist towards their targets.</summary>
    internal sealed class AirEase
    {
        public const float Seconds = 8f;

        private bool _have;

        public float View { get; private set; }
        public float Height { get; private set; }
        public float Mist { get; private set; }
        public float Sea { get; private set; }

        public void Step(float view, float height, float mist, float dt, float sea = 0f)
        {
            if (float.IsNaN(view) || float.IsNaN(height) || float.IsNaN(mist) || float.IsNaN(sea) || !(view > 0f))
            {
                return;
            }
            if (!_have)
            {
                View = view;
                Height = height;
                Mist = mist;
                Sea = sea;
                _have = true;
                return;
            }
            if (!(dt >= 0f))
            {
                return;
            }
            // k = 1 − e^(−dt/8): dt 8 closes about 63% of the gap, and a large dt closes almost
            // all of it. Capping dt at 10000 keeps the exponent finite.
            float k = 1f - (float)Math.Exp(-Math.Min(dt, 10000f) / Seconds);
            // The visibility eases in log space.
            View = (float)Math.Exp(Math.Log(View) + (Math.Log(view) - Math.Log(View)) * k);
            Height += (height - Height) * k;
            Mist += (mist - Mist) * k;
            Sea += (sea - Sea) * k;
        }

        public void Reset()
        {
            _have = false;
        }
    }
}
