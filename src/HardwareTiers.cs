/*
 * Rates hardware from video memory, system memory and thread count, takes the lowest of the three
 * ratings, and resolves profile settings and configured values against that rating.
 */
namespace WeatherOverhaul;

internal static class HardwareTiers
{
    /// <summary>
    /// Integrated graphics always rate Low. Otherwise each measure is rated on its own, and the
    /// smallest rating by the enum's ordering wins. For example, 8000 MB video, 16000 MB system and
    /// 4 threads give High, High and the thread rating, and the lowest of these is returned.
    /// </summary>
    internal static HardwareTier Detect(int videoMemoryMB, int systemMemoryMB, int threads, bool integrated)
    {
        if (integrated)
        {
            return HardwareTier.Low;
        }

        var graphics = videoMemoryMB >= 11000 ? HardwareTier.Ultra
            : videoMemoryMB >= 7500 ? HardwareTier.High
            : videoMemoryMB >= 5500 ? HardwareTier.Medium
            : HardwareTier.Low;
        var local = systemMemoryMB >= 30000 ? HardwareTier.Ultra
            : systemMemoryMB >= 15000 ? HardwareTier.High
            : systemMemoryMB >= 11000 ? HardwareTier.Medium
            : HardwareTier.Low;
        var cpu = threads >= 8 ? HardwareTier.Ultra
            : threads >= 6 ? HardwareTier.High
            : threads >= 4 ? HardwareTier.Medium
            : HardwareTier.Low;
        var tier = graphics;
        if (local < tier)
        {
            tier = local;
        }

        if (cpu < tier)
        {
            tier = cpu;
        }

        return tier;
    }

    /// <summary>
    /// Auto and Custom follow the detected tier. Any other setting is converted by subtracting one
    /// from its numeric value and casting it to a tier.
    /// </summary>
    internal static HardwareTier Resolve(ProfileSetting setting, HardwareTier detected)
    {
        return setting switch
        {
            ProfileSetting.Auto or ProfileSetting.Custom => detected,
            _ => (HardwareTier)(setting - 1),
        };
    }

    /// <summary>
    /// A negative configured value means the profile's value is used, and zero or above overrides
    /// it.
    /// </summary>
    internal static int Pick(int configured, int profile)
    {
        return configured < 0 ? profile : configured;
    }
}
