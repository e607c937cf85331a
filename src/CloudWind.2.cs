namespace WeatherOverhaul;

/// <summary>The shared eased frame of the two cloud renderers: the direction and speed the wind calls for are eased
/// toward as they change, and the offsets and vertical time advance at the time-lapse rate. The ticker ticks it
/// each frame.</summary>
internal sealed class CloudWind
{
    /// <summary>Time-lapse factor the cloud motion runs at.</summary>
    public const float TimeLapse = 3f;

    public const float DirectionSeconds = 120f;
    public const float SpeedSeconds = 60f;

    private float? _speed;
    private double _x, _z, _shape, _erosion;

    public float OffsetX => (float)_x;
    public float OffsetZ => (float)_z;
    public float VerticalShape => (float)_shape;
    public float VerticalErosion => (float)_erosion;

    public float DirectionX { get; private set; } = 1f;
    public float DirectionZ { get; private set; }

    public double Travel { get; private set; }

    /// <summary><c>speed</c> may be NaN, which means "no wind this frame". The eased direction is renormalized,
    /// so it stays unit at every dt.</summary>
    public void Step(float dt, float windX, float windZ, float speed)
    {
        float magnitude = (float)System.Math.Sqrt(windX * windX + windZ * windZ);
        // The first usable read snaps direction and speed to the wind instead of easing from the
        // defaults.
        bool first = !_speed.HasValue;
        // Zero, NaN or infinite wind keeps the last direction.
        if (magnitude > 0.0001f && !float.IsNaN(magnitude) && !float.IsInfinity(magnitude))
        {
            float blend = first ? 1f : Ease(dt, DirectionSeconds);
            float x = DirectionX + (windX / magnitude - DirectionX) * blend;
            float z = DirectionZ + (windZ / magnitude - DirectionZ) * blend;
            // Blending two unit vectors shortens the result, so it is renormalized; opposed
            // vectors can blend to near zero, and then the old direction stays.
            float m = (float)System.Math.Sqrt(x * x + z * z);
            if (m > 0.0001f)
            {
                DirectionX = x / m;
                DirectionZ = z / m;
            }
        }
        // This also rejects NaN speed, leaving speed and offsets unchanged for the frame.
        if (!(speed >= 0f)) return;
        _speed = first ? speed : _speed!.Value + (speed - _speed.Value) * Ease(dt, SpeedSeconds);
        if (!(dt > 0f) || _speed!.Value <= 0f) return;
        // At 10 m/s and dt 0.1 s the canvas moves 10 * 0.1 * 3 = 3 m.
        double distance = (double)dt * _speed.Value * TimeLapse;
        // The canvas slides against the eased direction.
        _x -= DirectionX * distance;
        _z -= DirectionZ * distance;
        Travel += distance;
        // Shape time runs at half the erosion rate, both scaled by the time-lapse.
        _shape -= dt * 0.5 * TimeLapse;
        _erosion -= dt * 1d * TimeLapse;
    }

    /// <summary>The wind's eased speed, zero before the first read; <see cref="DirectionX"/>
    /// and <see cref="DirectionZ"/> carry its ground direction.</summary>
    public float Speed => _speed ?? 0f;

    private static float Ease(float dt, float seconds) => dt > 0f ? 1f - (float)System.Math.Exp(-dt / seconds) : 0f;

    public void Reset()
    {
        _speed = null;
        _x = _z = _shape = _erosion = 0d;
        Travel = 0d;
        DirectionX = 1f;
        DirectionZ = 0f;
    }
}
