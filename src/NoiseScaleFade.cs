using System;

namespace WeatherOverhaul
{
    // The noise scale fade: what makes a cloud-type change glide instead of jump.
    internal sealed class NoiseScaleFade
    {
        public const float Seconds = 20f;

        bool _started;

        // Advances the fade by dt.
        public void Step(float target, float dt)
        {
            // Non-finite targets are ignored and leave the fade as it was.
            if (float.IsNaN(target) || float.IsInfinity(target)) return;
            if (!_started)
            {
                // The first target: nothing to fade from, so From and To both start there.
                _started = true;
                From = To = target;
                Mix = 1f;
                return;
            }
            if (target != To)
            {
                // A change mid-fade keeps the old From and restarts Mix at 0 toward the new
                // target.
                if (Mix >= 1f) From = To;
                To = target;
                Mix = 0f;
            }
            // dt 0.5 adds 0.025, so a full fade takes 20 s. Zero or negative dt leaves Mix as it
            // is.
            if (dt > 0f) Mix = Math.Min(1f, Mix + dt / Seconds);
        }

        public void Reset()
        {
            // The next Step snaps straight to its target.
            _started = false;
            From = To = 1f;
            Mix = 1f;
        }

        public float From { get; private set; } = 1f;   // the value the fade starts at
        public float To { get; private set; } = 1f;
        public float Mix { get; private set; } = 1f;   // 0..1 through `From`..`To`
    }
}
