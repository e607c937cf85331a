namespace WeatherOverhaul;

/// <summary>The eased cumulus layer: its bottom and range follow the decided layer shape over several minutes
/// rather than moving the sky's height at once. Ticker side (main thread).</summary>
internal struct CloudLayerEase
{
    /// <summary>Time constant of the eased layer heights, seconds.</summary>
    public const float Seconds = 300f;

    private float _bottom;
    private float _range;
    private bool _have;

    public float Bottom => _bottom;
    public float Range => _range;

    /// <summary>Eases toward the given layer shape; the first step after a reset seeds it instead.</summary>
    public void Step(float bottom, float range, float dt)
    {
        if (!_have)
        {
            Seed(bottom, range);
            return;
        }
        // Exponential ease with a 300 s time constant: a 60 s step covers 1 - e^-0.2, about 18% of
        // the gap. A zero or negative dt holds the layer still.
        float a = dt > 0f ? 1f - (float)System.Math.Exp(-dt / Seconds) : 0f;
        _bottom += (bottom - _bottom) * a;
        _range += (range - _range) * a;
    }

    public void Seed(float bottom, float range)
    {
        _bottom = bottom;
        _range = range;
        // A NaN height leaves the layer unseeded, so the next step seeds again instead of easing
        // from NaN.
        _have = !float.IsNaN(bottom) && !float.IsNaN(range);
    }

    // The next step seeds from the values it is given.
    public void Reset() => _have = false;
}
