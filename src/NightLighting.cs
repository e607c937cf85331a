/*
 * Lifts each night ambient channel through NightAmbient.Lift with the current configured boost,
 * keeping alpha.
 */
using UnityEngine;
namespace WeatherOverhaul
{
    // Night ambient, lifted by the configured boost.
    public static class NightLighting
    {
        public static Color Ambient(Color ambient, Color dayAmbient, float nightWeight)
        {
            float boost = NightLightingPatch.CurrentBoost;
            // Negated tests also pass NaN through unchanged, like zero boost or weight.
            if (!(boost > 0f) || !(nightWeight > 0f)) return ambient;
            return new Color(
                NightAmbient.Lift(ambient.r, dayAmbient.r, nightWeight, boost),
                NightAmbient.Lift(ambient.g, dayAmbient.g, nightWeight, boost),
                NightAmbient.Lift(ambient.b, dayAmbient.b, nightWeight, boost),
                ambient.a);
        }
    }
}
