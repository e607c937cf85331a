/*
 * Holds two floats, one for the sun and one for the moon.
 */
namespace WeatherOverhaul
{
    internal struct SkyLight
    {
        public float Sun;
        public float Moon;
    }
}
