/*
 * Eases a value toward a moving target and reports when it has drifted far enough from the last
 * rebuilt value to need another rebuild. Subclasses supply the lerp, the difference measure, the
 * time constant and the threshold.
 */
using System;

namespace WeatherOverhaul;

internal class Eased<T> where T : struct
{
    private readonly Func<T, T, float, T> _lerp;
    private readonly Func<T, T, float> _difference;
    private readonly float _seconds;
    private readonly float _threshold;
    private T _built;
    private bool _started;

    public T Current { get; private set; }

    public int Rebuilds { get; private set; }

    protected Eased(Func<T, T, float, T> lerp, Func<T, T, float> difference, float seconds, float threshold)
    {
        _lerp = lerp;
        _difference = difference;
        _seconds = seconds;
        _threshold = threshold;
    }

    /// <summary>
    /// The first call snaps to the target and always rebuilds. Later calls close 1 -
    /// e^(-dt/seconds) of the gap, so a dt equal to seconds covers about 63% of it. A zero or
    /// negative dt changes nothing.
    /// </summary>
    public bool Step(in T target, float dt)
    {
        if (!_started)
        {
            _started = true;
            Current = target;
            return Rebuild();
        }

        if (dt <= 0f)
        {
            return false;
        }

        Current = _lerp(Current, target, 1f - (float)Math.Exp(-dt / _seconds));
        // Reports a rebuild only when the difference from the last built value exceeds the
        // threshold; small steps pile up until they do.
        return _difference(Current, _built) > _threshold && Rebuild();
    }

    /// <summary>
    /// The next Step snaps and rebuilds again, while Current and Rebuilds keep their values.
    /// </summary>
    public void Reset()
    {
        _started = false;
    }

    private bool Rebuild()
    {
        _built = Current;
        Rebuilds++;
        return true;
    }
}
