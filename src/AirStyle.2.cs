using UnityEngine;

namespace WeatherOverhaul
{
    /// <summary>Which family of air-volume renderer draws haze, mist and the maritime layer.</summary>
    public enum AirStyle
    {
        /// <summary>
        /// The single-scattering ray march, with its optional volumetric shafts.
        /// </summary>
        North,

        /// <summary>
        /// A procedural, gradient-based look — no marching — so it has no shafts.
        /// </summary>
        Earth,
    }
}
