using System;

namespace WeatherOverhaul
{
    /// <summary>
    /// How full the local waters are, 0..1: fills while it rains, dries while it doesn't. One level for
    /// all pits.
    /// </summary>
    internal sealed class WaterLevel
    {
        public float Level { get; private set; }

        public void Step(bool raining, float dt, float fillSeconds, float drySeconds)
        {
            // A paused or zero frame changes nothing.
            if (dt <= 0f) return;
            // Fill and drying run at constant rates: with 180 fill seconds, 90 s of rain gives a
            // level of 0.5. The 0.001 floor avoids dividing by zero.
            var delta = raining ? dt / Math.Max(fillSeconds, 0.001f) : -dt / Math.Max(drySeconds, 0.001f);
            Level = Math.Min(1f, Math.Max(0f, Level + delta));
        }

        /// <summary>Test lever: hold the water at a level. 0..1.</summary>
        public void Force(float level)
        {
            // Clamped like Step, so a forced value outside 0..1 stays in range.
            Level = Math.Min(1f, Math.Max(0f, level));
        }

        public void Reset()
        {
            Level = 0f;
        }
    }
}
