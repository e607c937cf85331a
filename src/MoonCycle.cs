/*
 * Works out moon phases from a day count with a 30-day cycle, where night n runs from day n + 0.5
 * to n + 1.5.
 */
using System;

namespace WeatherOverhaul;

internal static class MoonCycle
{
    public const double CycleDays = 30d;

    public static readonly string[] PhaseNames =
    {
        "new", "waxing_crescent", "first_quarter", "waxing_gibbous",
        "full", "waning_gibbous", "last_quarter", "waning_crescent",
    };

    /// <summary>
    /// Returns the fraction of the cycle in [0, 1), shifted by half a cycle so that day 0 gives 0.5
    /// and day 15 gives 0.
    /// </summary>
    public static float Age(double days)
    {
        var age = days / CycleDays + 0.5;
        return (float)(age - Math.Floor(age));
    }

    public static int NightPhase(double days)
    {
        // The phase is fixed for each night and taken at that night's midpoint. For days 14.7,
        // Night is 14, Age(15) is 0, and the result is phase 0, "new". The % 8 folds ages near 1
        // back to 0.
        return (int)Math.Floor(Age(Night(days) + 1d) * 8d + 0.5) % 8;
    }

    public static long Night(double days)
    {
        return (long)Math.Floor(days - 0.5);
    }

    /// <summary>
    /// Returns the distance in days to the nearest value of the form whole day + 0.5, so the result
    /// ranges from 0 to 0.5.
    /// </summary>
    public static double DaysFromNoon(double days)
    {
        var t = days - 0.5 - Math.Floor(days - 0.5);
        return Math.Min(t, 1d - t);
    }
}
