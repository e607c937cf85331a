/*
 * Resolve gives Ashlands whenever the flag is set, and otherwise passes the biome through.
 * CloudBiomes.Apply overrides cloud parameters for Ashlands, Mistlands and Deep North and leaves
 * every other biome unchanged.
 */
namespace WeatherOverhaul
{
    internal static class SkyBiomes
    {
        public const int Ashlands = 32, DeepNorth = 64, Ocean = 256, Mistlands = 512;

        public static int Resolve(int biome, bool inAshlands) =>
            inAshlands ? Ashlands : biome;
    }

    internal static class CloudBiomes
    {
        public const float AshShape = 0.5f;
        public const float AshOpenShape = 0.6f;
        public const float AshOpenShare = 0.25f;
        public const float AshMinDensity = 0.5f;

        public const float MistGameFloor = 0.75f;

        public static readonly Rgb AshTint = new Rgb(0.62f, 0.56f, 0.52f);
        public static readonly Rgb AshGlow = new Rgb(0.2f, 0.048f, 0.012f);
        public static readonly Rgb MistTint = new Rgb(0.95f, 0.9f, 1f);

        public static void Apply(int biome, CloudRegime regime, ref CloudParams p, float pick = 0f)
        {
            switch (biome)
            {
                case SkyBiomes.Ashlands:
                    p.Tint = AshTint;
                    p.Glow = AshGlow;
                    // Only the Ash regime with a pick of at least 0.75 gets the open shape. The
                    // default pick of 0 keeps the shape unchanged.
                    if (regime == CloudRegime.Ash && pick >= MistGameFloor)
                        p.ShapeFactor = AshOpenShape;
                    // Density is raised to at least 0.5 and never lowered.
                    p.DensityMultiplier = System.Math.Max(p.DensityMultiplier, AshMinDensity);
                    break;

                case SkyBiomes.Mistlands:
                    // The cloud base is capped at 450, and the range at 1500 unless the regime is
                    // Storm.
                    p.BottomAltitude = System.Math.Min(p.BottomAltitude, 450f);
                    if (regime != CloudRegime.Storm)
                        p.AltitudeRange = System.Math.Min(p.AltitudeRange, 1500f);
                    p.Tint = MistTint;
                    p.Altostratus = 1f;
                    p.DensityMultiplier = System.Math.Max(p.DensityMultiplier, 0.5f);
                    p.Veil = 1f;
                    p.Storminess = System.Math.Max(p.Storminess, 0.5f);
                    p.Cumulus = System.Math.Max(p.Cumulus, 0.45f);
                    // Rain is clamped to 0..1 first: no rain gives 1.5, 0.4 gives 0.9, and 1 or
                    // more gives 0.
                    p.VeilLift = 1.5f * (1f - System.Math.Min(1f, System.Math.Max(0f, p.Rain)));
                    p.GameFloor = MistGameFloor;
                    break;

                case SkyBiomes.DeepNorth:
                    // Only snow and blizzard change anything here: cumulus drops to 40% and the
                    // range is capped at 1500.
                    if (regime == CloudRegime.Snow || regime == CloudRegime.Blizzard)
                    {
                        p.Cumulus *= 0.4f;
                        p.AltitudeRange = System.Math.Min(p.AltitudeRange, 1500f);
                    }
                    break;
            }
        }
    }
}
