using System;
using static System.Math;

namespace WeatherOverhaul
{
    /// The cloud field's drift: horizontal offsets moved along an eased wind heading at an eased
    /// speed, and two vertical axes turning over with it, all in time-lapse units.
    internal sealed class CloudWind
    {
        /// Lapse units advanced per game second.
        public const float TimeLapse = 3f;
        /// <summary>
        /// Time constants of the exponential eases: 120 s for heading, 60 s for speed.
        /// </summary>
        public const float DirectionSeconds = 120f;
        public const float SpeedSeconds = 60f;

        private double _x;
        private double _z;
        private double _shape;
        private double _erosion;
        private float _speed = float.NaN;

        public float OffsetX => (float)_x;
        public float OffsetZ => (float)_z;
        public float VerticalShape => (float)_shape;
        public float VerticalErosion => (float)_erosion;

        public (double X, double Z, double Shape, double Erosion) Drift => (_x, _z, _shape, _erosion);

        /// The drift's heading, unit.
        public float DirectionX { get; private set; } = 1f;
        public float DirectionZ { get; private set; }

        /// Distance the drift has moved, cumulative.
        public double Travel { get; private set; }

        /// Seeds the offsets and, when given a non-zero direction, the heading.
        public void Set(double x, double z, double shape, double erosion, float directionX, float directionZ)
        {
            _x = x; _z = z; _shape = shape; _erosion = erosion;
            // The magnitude is computed in double before narrowing. A direction shorter than 1e-4
            // keeps the current heading.
            float n = (float)Sqrt((double)directionX * directionX + (double)directionZ * directionZ);
            if (n > 1e-4f) { DirectionX = directionX / n; DirectionZ = directionZ / n; }
        }

        /// Eases the heading toward the wind and the speed toward `speed`, then advances the
        /// offsets by dt · speed · TimeLapse along the heading, erosion at rate 1 and shape at
        /// half. A NaN or negative speed holds everything but the heading.
        public void Step(float dt, float windX, float windZ, float speed)
        {
            float n = (float)Sqrt((double)windX * windX + (double)windZ * windZ);
            bool seed = float.IsNaN(_speed);
            // While the speed is still NaN (first Step or after Reset), the heading jumps straight
            // to the wind.
            float k = seed ? 1f : Ease(dt, DirectionSeconds);

            // Hold the last heading in calm air.
            if (n > 1e-4f && !float.IsNaN(n) && !float.IsInfinity(n))
            {
                // The blended vector is renormalised. If the wind turns exactly opposite, the
                // blend can cancel to near zero, and then the old heading is kept.
                float x = DirectionX + (windX / n - DirectionX) * k;
                float z = DirectionZ + (windZ / n - DirectionZ) * k;
                float m = (float)Sqrt((double)x * x + (double)z * z);
                if (m > 1e-4f) { DirectionX = x / m; DirectionZ = z / m; }
            }

            if (!(speed >= 0f)) return; // NaN / negative: hold still rather than lurch
            // The first valid speed is taken whole. After that it eases over SpeedSeconds.
            _speed = seed ? speed : _speed + (speed - _speed) * Ease(dt, SpeedSeconds);
            // No time passed, or no speed yet: hold rather than invent a drift.
            if (!(dt > 0f) || !(_speed > 0f)) return;
            // Example: dt 0.02 s at speed 10 gives 0.6 lapse units. The offsets move against the
            // heading.
            double rate = (double)dt * _speed * TimeLapse;
            _x -= DirectionX * rate;
            _z -= DirectionZ * rate;
            Travel += rate;
            // Shape falls by 1.5 and erosion by 3 per game second, whatever the speed, but only
            // while the speed is above 0.
            _shape -= dt * 0.5 * TimeLapse;
            _erosion -= dt * 1.0 * TimeLapse;
        }

        /// The drift speed; 0 before the first Step with a speed (and again after a Reset).
        public float Speed => float.IsNaN(_speed) ? 0f : _speed;

        private static float Ease(float dt, float seconds) =>
            dt > 0f ? 1f - (float)Exp(-dt / seconds) : 0f;

        /// <summary>
        /// Returns to the unseeded state, so the next Step takes heading and speed whole.
        /// </summary>
        public void Reset() { _speed = float.NaN; _x = _z = _shape = _erosion = 0; Travel = 0; DirectionX = 1f; DirectionZ = 0f; }
    }
}
