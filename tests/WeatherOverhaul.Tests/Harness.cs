// What the tests share: one engine at a time (the stand-ins keep statics), and the plug-in started
// through the example's stand-in host, as BepInEx and the game would start it.
using System.Linq;
using BepInEx.Configuration;
using Example;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace WeatherOverhaul.Tests;

internal static class Harness
{
    // The plug-in loaded in a fresh config folder, in a world after a few frames.
    public static StandInHost InWorld(int frames = 5)
    {
        var host = StandInHost.Load(StandInHost.TempRoot());
        host.EnterWorld();
        host.Frames(frames);
        return host;
    }

    public static bool Logged(string text) => StandInHost.Log.Any(l => l.Contains(text));

    // The started plug-in's config entry.
    public static ConfigEntry<T> Entry<T>(string section, string key)
    {
        Assert.True(WeatherOverhaulPlugin.Instance.Config.TryGetEntry(section, key, out ConfigEntry<T> entry), key);
        return entry;
    }
}
