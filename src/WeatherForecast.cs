using System;
using static System.Math;

namespace WeatherOverhaul
{
    /// The forecast's period shape: period p spans [p*duration, (p+1)*duration), so "seconds
    /// until the weather changes" is the distance to the next period's start.
    internal static class WeatherForecast
    {
        public static long Period(double seconds, long duration) =>
            duration > 0L ? (long)Floor(seconds / duration) : 0L;

        public static double SecondsToChange(double seconds, long duration) =>
            duration > 0L
                ? (Period(seconds, duration) + 1L) * (double)duration - seconds
                : double.PositiveInfinity;
    }
}
