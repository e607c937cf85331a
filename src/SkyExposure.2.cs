using System;

namespace WeatherOverhaul
{
    /// <summary>
    /// The camera's exposure toward the sky's own brightness: the aim is the
    /// exposure at the reading scaled by the game's own luminance over ours,
    /// optionally capped and clamped between the minimum and the maximum, and
    /// the exposure approaches it geometrically over about a second.
    /// </summary>
    internal sealed class SkyExposure
    {
        public const float Seconds = 1f;
        public const float MinExposure = 0.05f;
        public const float MaxExposure = 500f;
        public const float SunSideMax = 1.5f;

        private readonly float _min, _max;
        private bool _started;
        private float _aim = 1f;

        public SkyExposure() : this(MinExposure, MaxExposure) { }

        public float Exposure { get; private set; } = 1f;

        public SkyExposure(float min, float max)
        {
            _min = min;
            _max = max;
        }

        /// <summary>One reading: the next Advance seeks the aim this made.</summary>
        public bool Aim(float vanilla, float ours, float exposureAtReading, float cap = float.PositiveInfinity)
        {
            // A non-positive input leaves the aim unchanged and returns false, so Step does not
            // advance.
            if (vanilla <= 0f || ours <= 0f || exposureAtReading <= 0f) return false;
            // For example, an exposure of 2 with vanilla 0.3 and ours 0.6 aims at 1.
            float aim = exposureAtReading * vanilla / ours;
            // A cap of zero or less, or the infinite default, means no cap. The min and max clamp
            // applies after the cap.
            if (cap > 0f && cap < aim) aim = cap;
            _aim = Math.Min(_max, Math.Max(_min, aim));
            // the run's first aim is where the exposure starts, not where it starts walking
            if (!_started) { _started = true; Exposure = _aim; }
            return true;
        }

        /// <summary>Aims back at the neutral exposure.</summary>
        public void AimNeutral() { _aim = 1f; }

        /// <summary>One frame of the way to the latest aim (a steady dt, Time.deltaTime).</summary>
        public void Advance(float dt)
        {
            // The negated test also rejects a NaN dt, not only zero or negative values.
            if (!(dt > 0f)) return;
            // toward the aim geometrically, with a time constant of Seconds
            double step = 1 - Math.Exp(-dt / Seconds);
            // This interpolates in log space, so doubling and halving take the same time. For
            // example, from 1 toward 4 with dt of 1 s, it reaches about 2.40.
            Exposure = (float)Math.Exp(Math.Log(Exposure) + (Math.Log(_aim) - Math.Log(Exposure)) * step);
        }

        public void Step(float vanilla, float ours, float exposureAtReading, float dt)
        {
            // Advance runs only when the reading was accepted.
            if (Aim(vanilla, ours, exposureAtReading)) Advance(dt);
        }

        /// <summary>Exposure restored to neutral; the next aim starts afresh.</summary>
        public void Reset()
        {
            _started = false;
            Exposure = 1f;
            _aim = 1f;
        }

        /// <summary>Rec. 709 luminance.</summary>
        public static float Luminance(Rgb c) { return 0.2126f * c.R + 0.7152f * c.G + 0.0722f * c.B; }

        /// <summary>c scaled so its Rec. 709 luminance is what the game measured in its place.</summary>
        public static Rgb MatchLuminance(Rgb c, float luminance)
        {
            float current = Luminance(c);
            // A black colour becomes a grey of the measured luminance.
            return current > 1e-9f ? c * (luminance / current) : new Rgb(luminance, luminance, luminance);
        }

        /// <summary>c pulled toward its own luminance by amount (0, unchanged, to 1, grey).</summary>
        public static Rgb Desaturate(Rgb c, float amount)
        {
            float a = amount < 0f ? 0f : amount > 1f ? 1f : amount;
            // A zero amount returns c unchanged, without computing its luminance.
            if (a == 0f) return c;
            float luminance = Luminance(c);
            return new Rgb(c.R + (luminance - c.R) * a, c.G + (luminance - c.G) * a, c.B + (luminance - c.B) * a);
        }
    }
}
