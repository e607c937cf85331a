using UnityEngine;

namespace WeatherOverhaul
{
    /// <summary>
    /// A weather regime as this module reads it off an EnvSetup.
    /// Pure logic: it holds no references back into the game.
    /// </summary>
    public struct EnvDescriptor
    {
        /// <summary>
        /// Ints and floats in SkyLook make up the rest of these recipes' fields, not this name.
        /// </summary>
        public string Name;

        public bool IsWet;
        public bool IsFreezing;

        /// <summary>0 when the environment does not build up snow.</summary>
        public float SnowBuildup;

        public bool HasParticles;
        public bool HasSnowParticles;
        public bool HasLightning;

        /// <summary>
        /// Wind is given as a range, WindMin to WindMax.
        /// </summary>
        public float FogDensity;
        public float WindMin;
        public float WindMax;

        /// <summary>The game's own cloud cover for the environment (m_rainCloudAlpha), 0 to 1.</summary>
        public float GameClouds;
    }
}
