/*
 * Eases from the previous target to a new one over 20 seconds, ignoring NaN and infinite targets.
 */
using System;

namespace WeatherOverhaul
{
    // The fade's own state, testable without Unity: the first height a world measures
    // is where the fade starts.
    internal sealed class NoiseScaleFade
    {
        public const float Seconds = 20f;
        private bool _started;

        public void Step(float target, float dt)
        {
            if (float.IsNaN(target) || float.IsInfinity(target)) return;
            if (!_started)
            {
                _started = true;
                From = To = target;
                Mix = 1f;
                return;
            }
            // A new target mid-fade keeps the old From and restarts Mix at 0. Example: fading 1 to
            // 2, then a target of 3 gives From 1 and To 3.
            if (target != To)
            {
                if (Mix >= 1f) From = To;
                To = target;
                Mix = 0f;
            }
            // A 5 s step adds 0.25 to Mix.
            if (dt > 0f) Mix = Math.Min(1f, Mix + dt / Seconds);
        }

        public void Reset() { _started = false; From = To = 1f; Mix = 1f; }

        public float From { get; private set; } = 1f;
        public float To { get; private set; } = 1f;
        public float Mix { get; private set; } = 1f;
    }
}
