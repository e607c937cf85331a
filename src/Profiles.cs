using BepInEx.Configuration;

namespace WeatherOverhaul
{
    // Where the mod reads the hardware from. Detection persists unchanged; the player's choice
    // overrides it.

    internal sealed class Profiles
    {
        private readonly CoreConfig _cfg;

        public Profiles(CoreConfig cfg)
        {
            _cfg = cfg;

            // A null device name becomes empty so the Contains tests below cannot throw.
            string name = UnityEngine.SystemInfo.graphicsDeviceName ?? "";
            int gpuMb = UnityEngine.SystemInfo.graphicsMemorySize;
            int ramMb = UnityEngine.SystemInfo.systemMemorySize;
            int threads = UnityEngine.SystemInfo.processorCount;
            // Discrete Arc cards report an Intel name, so they are excluded from the Intel test.
            bool integrated = gpuMb < 2048 || name.Contains("Intel") && !name.Contains("Arc") ||
                              name.Contains("Radeon(TM) Graphics") || name.Contains("Radeon Graphics");
            // Under 2048 MB of video memory counts as integrated whatever the name. Since && binds
            // before ||, the Arc exclusion applies only to the Intel test.
            Detected = HardwareTiers.Detect(gpuMb, ramMb, threads, integrated);
            Machine = string.Format("{0}, {1} MB video memory, {2} MB RAM, {3} threads{4}, {5}",
                name, gpuMb, ramMb, threads, integrated ? ", integrated" : "",
                UnityEngine.SystemInfo.graphicsDeviceType);
        }

        public HardwareTier Detected { get; }
        public string Machine { get; }
        /// <summary>
        /// Resolved on every read, so a profile change applies at once, while Detected stays as
        /// measured.
        /// </summary>
        public HardwareTier Tier => HardwareTiers.Resolve(_cfg.Profile.Value, Detected);
    }
}
