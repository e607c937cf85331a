/*
 * Detects the machine's hardware tier once from Unity's SystemInfo and keeps a one-line
 * description for logging. Tier resolves the configured profile against that detected tier on each
 * read.
 */
using UnityEngine;

namespace WeatherOverhaul;

internal sealed class Profiles
{
    readonly CoreConfig _cfg;

    public HardwareTier Detected { get; }
    public string Machine { get; }

    // Integrated AMD graphics report under these names.
    const string AmdFamily = "Radeon Graphics";
    const string Culprit = "Radeon(TM) Graphics";

    public Profiles(CoreConfig cfg)
    {
        _cfg = cfg;
        var name = SystemInfo.graphicsDeviceName ?? "";
        var videoMemoryMb = SystemInfo.graphicsMemorySize;
        var systemMemoryMb = SystemInfo.systemMemorySize;
        var threads = SystemInfo.processorCount;
        // A device counts as integrated under 2048 MB video memory, for an Intel name without Arc,
        // or for either Radeon name; 1536 MB is integrated whatever the name.
        var integrated = videoMemoryMb < 2048
                         || (name.Contains("Intel") && !name.Contains("Arc")) || name.Contains(Culprit)
                         || name.Contains(AmdFamily);
        Detected = HardwareTiers.Detect(videoMemoryMb, systemMemoryMb, threads, integrated);
        Machine = $"{name}, {videoMemoryMb} MB video memory, {systemMemoryMb} MB RAM, {threads} threads{(integrated ? ", integrated" : "")}, {SystemInfo.graphicsDeviceType}";
    }

    public HardwareTier Tier => HardwareTiers.Resolve(_cfg.Profile.Value, this.Detected);
}
