using System;

namespace BrateRix.Shared
{
    /// <summary>An exponential layer of air: its density at sea level and its scale height.</summary>
    internal struct AirLayer
    {
        public float Density;
        public float Height;

        /// <summary>The density at a height above the sea.</summary>
        public float At(float aboveSea)
        {
            // A NaN height counts as sea level. Heights below −200 are held at −200, and the scale
            // height is at least 1, so the exponent stays bounded.
            return Density * (float)Math.Exp(
                -Math.Max(-200f, float.IsNaN(aboveSea) ? 0f : aboveSea) / Math.Max(Height, 1f));
        }

        /// <summary>The mean density between a height and the sea.</summary>
        public float MeanToSea(float aboveSea)
        {
            float h = float.IsNaN(aboveSea) ? 0f : aboveSea;
            float scale = Math.Max(Height, 1f);
            // Below 1% of the scale height, and for any negative height, the mean is taken as the
            // point density. This avoids dividing by a height near zero. At h = H the mean is
            // 0.632·Density.
            if (h < 0.01f * scale)
            {
                return At(h);
            }
            return Density * (float)((double)scale / h * (1.0 - Math.Exp(-(double)h / scale)));
        }
    }
}
