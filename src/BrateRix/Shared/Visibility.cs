/*
 * Turns the game's fog density, rain and snow into a visibility distance and an air scale height.
 * Of inverts Koschmieder's law (view = 3.912 / fog), multiplies by a clarity factor that rises
 * from 5 to 8 as fog goes from clear to dense, and caps the result at MaxView. HeightOf blends
 * fixed heights for clear, foggy, rainy, snowy and blizzard air by how much of each is present.
 */
using System;

namespace BrateRix.Shared
{
    /// <summary>Visibility and air height from the game's fog, rain and snow.</summary>
    internal static class Visibility
    {
        public const float ClarityClear = 5f;
        public const float ClarityDense = 8f;
        public const float ClearFog = 0.004f;
        public const float DenseFog = 0.02f;
        public const float MaxView = 40000f;
        public const float HeightClear = 1200f;
        public const float HeightFog = 120f;
        public const float HeightRain = 800f;
        public const float HeightSnow = 500f;
        public const float HeightBlizzard = 250f;
        public const float FogFrom = 0.015f;

        /// <summary>Extinction for a visibility, by Koschmieder's law.</summary>
        public static float Koschmieder(float visibility)
        {
            // Visibility is held to at least 1 m, so zero or negative input gives 3.912.
            return 3.912f / Math.Max(visibility, 1f);
        }

        public static float Clarity(float fog)
        {
            float t = DenseShare(fog);
            // Smoothstep between 5 and 8. Example: fog 0.012 gives t = 0.5 and clarity 6.5.
            return ClarityClear + (ClarityDense - ClarityClear) * t * t * (3f - 2f * t);
        }

        public static float DenseShare(float fog)
        {
            return Clamp01((fog - ClearFog) / (DenseFog - ClearFog));
        }

        public static float Of(float fog, float scale, string environment = null)
        {
            // Scale is clamped to 0.1–10, and a NaN scale counts as 1.
            float s = float.IsNaN(scale) ? 1f : Math.Min(10f, Math.Max(0.1f, scale));
            // Zero, negative or NaN fog gives the full MaxView times the scale.
            if (!(fog > 1e-5f))
            {
                return MaxView * s;
            }
            // Mistlands environments skip the clarity factor. Example: fog 0.02 and scale 1 give
            // 3.912 / 0.02 × 8 = 1564.8 m elsewhere, but 195.6 m in the Mistlands.
            float clarity = OwnView(environment) ? 1f : Clarity(fog);
            return Math.Min(MaxView, 3.912f / fog * clarity) * s;
        }

        public static bool OwnView(string environment)
        {
            return environment != null && environment.StartsWith("Mistlands", StringComparison.OrdinalIgnoreCase);
        }

        public static float HeightOf(float rain, float snow, float fog)
        {
            fog = Positive(fog);
            float dry = Lerp(HeightClear, HeightFog, FogShare(DryFog(rain, snow, fog)));
            float snowy = Lerp(HeightSnow, HeightBlizzard, BlizzardShare(fog));
            // Rain pulls the dry height towards 800 m, and snow then pulls the result towards the
            // snowy height, so full snow wins over rain. Example: no rain or snow and fog 0.015
            // give a fog share of 1 and a height of 120 m.
            return Lerp(Lerp(dry, HeightRain, Clamp01(rain)), snowy, Clamp01(snow));
        }

        private static float FogShare(float fog)
        {
            return Clamp01((fog - ClearFog) / 0.011f);
        }

        private static float DryFog(float rain, float snow, float fog)
        {
            return fog * (1f - Clamp01(rain)) * (1f - Clamp01(snow));
        }

        private static float BlizzardShare(float fog)
        {
            return Clamp01((fog - 0.03f) / FogFrom);
        }

        private static float Lerp(float a, float b, float t)
        {
            return a + (b - a) * t;
        }

        private static float Positive(float v)
        {
            return float.IsNaN(v) ? 0f : Math.Max(0f, v);
        }

        private static float Clamp01(float v)
        {
            return float.IsNaN(v) ? 0.0f : v < 0.0f ? 0.0f : v > 1.0f ? 1.0f : v;
        }
    }
}
