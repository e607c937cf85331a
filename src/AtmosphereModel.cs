/*
 * Defines the value types that describe an atmosphere: an RGB coefficient triple and a parameter
 * set of radii, scattering and absorption coefficients, scale heights, phase asymmetry and ground
 * albedo. Lerp blends two parameter sets field by field, and Difference reports the largest
 * relative change across all fields, which AtmosphereLuts compares with its tolerance to decide
 * whether to re-render.
 */
using System;

namespace WeatherOverhaul
{
    /// Linear RGB triple of atmosphere coefficients.
    internal struct Rgb
    {
        public float R, G, B;
        public Rgb(float r, float g, float b) { R = r; G = g; B = b; }
        /// <summary>
        /// Both operators work per channel.
        /// </summary>
        public static Rgb operator *(Rgb a, float k) => new Rgb(a.R * k, a.G * k, a.B * k);
        public static Rgb operator +(Rgb a, Rgb b) => new Rgb(a.R + b.R, a.G + b.G, a.B + b.B);
        public override string ToString() => $"({R:G3}, {G:G3}, {B:G3})";
    }

    /// One atmosphere description, as fed to the GPU precompute.
    internal struct AtmosphereParams
    {
        public float BottomRadius;   // km
        public float TopRadius;      // km

        // Coefficients per km; Rayleigh and Mie decay exponentially over their heights.
        public Rgb Rayleigh;
        public float RayleighHeight;       // km
        public Rgb MieScattering;
        public Rgb MieAbsorption;
        public float MieHeight;            // km
        public float MieG;
        public Rgb Ozone;

        // The diffuse ground bounce, light returned to the atmosphere.
        public Rgb GroundAlbedo;

        /// <summary>
        /// Every field is blended with the same clamped t, so t = 1.5 returns b and t = -1 returns
        /// a.
        /// </summary>
        public static AtmosphereParams Lerp(in AtmosphereParams a, in AtmosphereParams b, float t)
        {
            t = Math.Min(1f, Math.Max(0f, t));
            return new AtmosphereParams {
                BottomRadius = L(a.BottomRadius, b.BottomRadius, t),
                TopRadius = L(a.TopRadius, b.TopRadius, t),
                Rayleigh = L(a.Rayleigh, b.Rayleigh, t), RayleighHeight = L(a.RayleighHeight, b.RayleighHeight, t),
                MieScattering = L(a.MieScattering, b.MieScattering, t), MieAbsorption = L(a.MieAbsorption, b.MieAbsorption, t),
                MieHeight = L(a.MieHeight, b.MieHeight, t), MieG = L(a.MieG, b.MieG, t),
                Ozone = L(a.Ozone, b.Ozone, t), GroundAlbedo = L(a.GroundAlbedo, b.GroundAlbedo, t),
            };
        }

        /// Largest relative change between two atmospheres.
        public static float Difference(in AtmosphereParams a, in AtmosphereParams b) =>
            Math.Max(Math.Max(0f, D(a.BottomRadius, b.BottomRadius)), Math.Max(D(a.TopRadius, b.TopRadius),
            Math.Max(D(a.Rayleigh, b.Rayleigh), Math.Max(D(a.RayleighHeight, b.RayleighHeight),
            Math.Max(D(a.MieScattering, b.MieScattering), Math.Max(D(a.MieAbsorption, b.MieAbsorption),
            Math.Max(D(a.MieHeight, b.MieHeight), Math.Max(D(a.MieG, b.MieG),
            Math.Max(D(a.Ozone, b.Ozone), D(a.GroundAlbedo, b.GroundAlbedo))))))))));

        private static float L(float a, float b, float t) => a + (b - a) * t;

        private static Rgb L(Rgb a, Rgb b, float t) => new Rgb(L(a.R, b.R, t), L(a.G, b.G, t), L(a.B, b.B, t));

        /// <summary>
        /// Relative difference between two scalars, in the range 0 to 2. Example: 8 and 10 give 2 /
        /// 10 = 0.2; 1 and -1 give 2.
        /// </summary>
        private static float D(float a, float b)
        {
            // Equal values return 0 directly, which also covers two zeros and avoids dividing zero
            // by the floor.
            if (a == b) return 0f;
            return Math.Abs(a - b) / Math.Max(Math.Max(Math.Abs(a), Math.Abs(b)), 1e-9f);
        }

        /// <summary>
        /// Takes the worst channel, so a change in one colour alone can trigger a re-render.
        /// </summary>
        private static float D(Rgb a, Rgb b) => Math.Max(D(a.R, b.R), Math.Max(D(a.G, b.G), D(a.B, b.B)));
    }
}
