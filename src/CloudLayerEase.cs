using System;
using static System.Math;

namespace WeatherOverhaul
{
    /// Eases the live cloud layer's bottom and range toward their target over
    /// <see cref="Seconds"/>, so a weather change is a five-minute drift of the layer rather than a
    /// jump.
    internal struct CloudLayerEase
    {
        public const float Seconds = 300f;

        private float _bottom;
        private float _range;
        private bool _have;

        public float Bottom => _bottom;
        public float Range => _range;

        /// Steps toward the targets by dt. The first call, and the first after a Reset, takes them
        /// whole: a fresh world has no weather to ease from.
        public void Step(float bottom, float range, float dt)
        {
            if (!_have)
            {
                Seed(bottom, range);
                return;
            }
            // The fraction is 1 - e^(-dt/300), so many small steps add up to the same result as
            // one large step at any frame rate. A dt of 300 s closes about 63% of the gap. A zero
            // or negative dt moves nothing.
            float k = dt > 0f ? 1f - (float)Exp(-dt / Seconds) : 0f;
            _bottom += (bottom - _bottom) * k;
            _range += (range - _range) * k;
        }

        /// Takes the targets without easing - a teleport, a Load. A NaN value is left
        /// unseeded rather than taken.
        public void Seed(float bottom, float range)
        {
            _bottom = bottom;
            _range = range;
            // A NaN value is still stored, so Bottom or Range can read NaN until the next Step
            // seeds them again.
            _have = !float.IsNaN(bottom) && !float.IsNaN(range);
        }

        public void Reset() => _have = false;
    }
}
