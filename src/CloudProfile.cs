/*
 * Picks fixed cloud quality settings for a hardware tier and lets user settings override parts of
 * them. For returns one of four hand-set profiles. With replaces the primary step count and the
 * quarter-resolution flag, and WithMaps replaces the dome and shadow map sizes after snapping each
 * to a power of two. With and WithMaps each take a profile and return the adjusted one, and they
 * touch different fields, so they can follow For in either order.
 */
using System;

namespace WeatherOverhaul
{
    internal static class CloudProfile
    {
        public static CloudQuality For(HardwareTier tier)
        {
            // Any tier other than Low, Medium and High, including values outside the enum, gets
            // the largest settings.
            switch (tier)
            {
                // Low has the smallest dome map but twice Medium's dome slices. ShadowInterval
                // halves from 8 to 4 to 2 going up the tiers and stays at 2 for the top one.
                case HardwareTier.Low:
                    return new CloudQuality
                    {
                        QuarterResolution = true,
                        PrimarySteps = 32,
                        LightSteps = 4,
                        MicroErosion = false,
                        DomeSize = 128,
                        DomeSlices = 16,
                        DomeSteps = 24,
                        DomeLightSteps = 3,
                        ShadowSize = 256,
                        ShadowInterval = 8
                    };
                case HardwareTier.Medium:
                    return new CloudQuality
                    {
                        QuarterResolution = true,
                        PrimarySteps = 48,
                        LightSteps = 6,
                        MicroErosion = false,
                        DomeSize = 256,
                        DomeSlices = 8,
                        DomeSteps = 32,
                        DomeLightSteps = 4,
                        ShadowSize = 512,
                        ShadowInterval = 4
                    };
                // High differs from Medium only in full resolution, more primary steps, micro
                // erosion and a ShadowInterval of 2.
                case HardwareTier.High:
                    return new CloudQuality
                    {
                        QuarterResolution = false,
                        PrimarySteps = 64,
                        LightSteps = 6,
                        MicroErosion = true,
                        DomeSize = 256,
                        DomeSlices = 8,
                        DomeSteps = 32,
                        DomeLightSteps = 4,
                        ShadowSize = 512,
                        ShadowInterval = 2
                    };
                default:
                    return new CloudQuality
                    {
                        QuarterResolution = false,
                        PrimarySteps = 96,
                        LightSteps = 8,
                        MicroErosion = true,
                        DomeSize = 512,
                        DomeSlices = 8,
                        DomeSteps = 48,
                        DomeLightSteps = 6,
                        ShadowSize = 1024,
                        ShadowInterval = 2
                    };
            }
        }

        // The user's own CloudSteps/CloudResolution overrides on top of a tier profile; a negative step count and a
        // resolution other than 1 or 2 leave the profile's own.
        public static CloudQuality With(CloudQuality q, int configuredSteps, int configuredResolution)
        {
            // Zero counts as configured and becomes 16, as does 10; 300 becomes 256.
            if (configuredSteps >= 0)
            {
                q.PrimarySteps = Math.Min(256, Math.Max(16, configuredSteps));
            }

            if (configuredResolution == 1)
            {
                q.QuarterResolution = true;
            }
            else if (configuredResolution == 2)
            {
                q.QuarterResolution = false;
            }

            return q;
        }

        // A user's own map sizes on top of a tier's; the renderers only accept powers of two, so anything else goes in
        // at whichever accepted size it's nearest rather than being thrown out for one slightly-off number.
        public static CloudQuality WithMaps(CloudQuality q, int domeSize, int shadowSize)
        {
            // Zero or a negative size keeps the tier's own.
            if (domeSize > 0)
            {
                // Dome sizes snap to 128, 256 or 512: 300 becomes 256 and 5000 becomes 512.
                q.DomeSize = NearestPowerOfTwo(domeSize, 128, 512);
            }

            if (shadowSize > 0)
            {
                // Shadow sizes snap to 256, 512 or 1024, so 700 becomes 512.
                q.ShadowSize = NearestPowerOfTwo(shadowSize, 256, 1024);
            }

            return q;
        }

        /// <summary>
        /// Walks min, 2·min and so on up to max, keeping the closest. A tie keeps the smaller size
        /// because only a strictly closer one replaces it, so 384 stays 256. The results are powers
        /// of two only because both callers pass one as min.
        /// </summary>
        private static int NearestPowerOfTwo(int value, int min, int max)
        {
            int best = min;
            for (int s = min; s <= max; s *= 2)
            {
                if (Math.Abs(s - value) < Math.Abs(best - value))
                {
                    best = s;
                }
            }

            return best;
        }
    }
}
