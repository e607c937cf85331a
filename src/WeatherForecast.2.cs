using System;

namespace WeatherOverhaul;

/// <summary>Forecast arithmetic: which period a moment falls in and how long until the next. Kept free of
/// game types so the boundary cases are unit-testable.</summary>
internal static class WeatherForecast
{
    /// <summary>
    /// Floor rather than truncation keeps negative times in the earlier period: -1 s with a 10 s
    /// duration gives -1.
    /// </summary>
    public static long Period(double seconds, long duration) => duration > 0 ? (long)Math.Floor(seconds / duration) : 0L;

    /// <summary>
    /// With a non-positive duration no change ever comes. At 25 s with a 10 s duration: 3 * 10 - 25
    /// = 5 s.
    /// </summary>
    public static double SecondsToChange(double seconds, long duration) => duration <= 0 ? double.PositiveInfinity
        : (double)(Period(seconds, duration) + 1) * duration - seconds;
}
