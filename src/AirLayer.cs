using System;

namespace WeatherOverhaul
{
    // A layer of air whose density falls off exponentially with height above the sea.
    struct AirLayer
    {
        public float Density, Height;

        // The density at a height above the sea; depths below 200 m under the sea are clamped, NaN reads as sea level.
        public float At(float aboveSea) { return Density * (float)Math.Exp(-Math.Max(-200f, double.IsNaN(aboveSea) ? 0f : aboveSea) / Math.Max(Height, 1f)); }

        // The mean density along a path from this height down to the sea; near sea level it is the point value.
        public float MeanToSea(float aboveSea)
        {
            float s = double.IsNaN(aboveSea) ? 0f : aboveSea;
            float h = Math.Max(Height, 1f);
            // Below 1% of the height the mean is taken as the point value, avoiding a division by
            // a near-zero height.
            if (s < 0.01f * h) return At(s);
            return Density * (float)((h / s) * (1.0 - Math.Exp(-s / h)));
        }
    }
}
