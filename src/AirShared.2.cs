/*
 * Holds the current air style, which AirModule rewrites from config each tick.
 */
using UnityEngine;

namespace WeatherOverhaul
{
    static class AirShared
    {
        public static AirStyle Style = AirStyle.Earth;
    }
}
