/*
 * Maps a HardwareTier to its PuddleQuality: reflection steps, window half-size and ripples. With
 * then replaces the step count with what HardwareTiers.Pick returns from the configured value and
 * the tier's own count.
 */
namespace WeatherOverhaul;

internal static class PuddleProfile
{
    public static PuddleQuality For(HardwareTier tier)
    {
        switch (tier)
        {
            case HardwareTier.Low:
                return new PuddleQuality { ReflectionSteps = 0, WindowHalf = 48f, Ripples = false };
            case HardwareTier.Medium:
                return new PuddleQuality { ReflectionSteps = 12, WindowHalf = 64f, Ripples = true };
            case HardwareTier.High:
                return new PuddleQuality { ReflectionSteps = 24, WindowHalf = 64f, Ripples = true };
            // Every other tier value gets 32 steps and an 80-unit half window.
            default:
                return new PuddleQuality { ReflectionSteps = 32, WindowHalf = 80f, Ripples = true };
        }
    }

    public static PuddleQuality With(PuddleQuality q, int configuredSteps)
    {
        q.ReflectionSteps = HardwareTiers.Pick(configuredSteps, q.ReflectionSteps);
        return q;
    }
}
