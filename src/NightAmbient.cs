/*
 * Lifts night ambient light toward its daytime level, and remembers whether the player was last
 * seen outdoors.
 */
using System;

namespace WeatherOverhaul;

internal static class NightAmbient
{
    /// <summary>
    /// Both weights are clamped to [0, 1] and multiplied, and the ambient never drops. Ambient 0.1,
    /// daytime 0.5 and weights 0.5 and 0.8 give 0.1 + 0.4 * 0.4 = 0.26.
    /// </summary>
    public static float Lift(float ambient, float daytime, float nightWeight, float boost)
    {
        var weight = Math.Max(0f, Math.Min(1f, nightWeight)) * Math.Max(0f, Math.Min(1f, boost));
        return ambient + Math.Max(0f, daytime - ambient) * weight;
    }
}

internal struct NightPlace
{
    private bool _seen;
    private bool _interior;

    /// <summary>
    /// Without a player the last known place is kept; before any player has been seen the result is
    /// false.
    /// </summary>
    public bool Outdoors(bool hasPlayer, bool interior)
    {
        if (hasPlayer)
        {
            _seen = true;
            _interior = interior;
        }

        return _seen && !_interior;
    }

    public void Reset()
    {
        _seen = false;
        _interior = false;
    }
}
