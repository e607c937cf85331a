using System.IO;
using System.Linq;
using BepInEx;
using Example;
using HarmonyLib;
using UnityEngine;
using Xunit;

namespace WeatherOverhaul.Tests;

public class StartTests
{
    [Fact]
    public void StartBindsTheConfigHooksTheGameAndEntersEveryModule()
    {
        var host = Harness.InWorld();
        Assert.True(Harness.Logged("[core] WeatherOverhaul 1.2.0: "));
        var cfg = File.ReadAllText(Path.Combine(Paths.ConfigPath, "ru.renvitia.weatheroverhaul.cfg"));
        Assert.Contains("[General]", cfg);
        Assert.Contains("[Sky]", cfg);
        var patched = Harmony.GetAllPatchedMethods().Select(m => m.DeclaringType.Name + "." + m.Name).ToList();
        Assert.Contains("EnvMan.SetEnv", patched);
        Assert.Contains("Thunder.DoFlash", patched);
        Assert.Contains("Heightmap.Regenerate", patched);
        foreach (var module in new[] { "Puddles", "Sky", "Air", "Lightning", "Precipitation", "WetSurfaces", "SnowCover", "Fireflies" })
            Assert.True(Harness.Logged($"[core] {module} on ("), module);
        host.Quit();
        // Only patches whose owners include the plugin's Guid are counted, so patches from other
        // owners cannot fail this check.
        Assert.Empty(Harmony.GetAllPatchedMethods().Where(m => Harmony.GetPatchInfo(m).Owners.Contains(WeatherOverhaulPlugin.Guid)));
    }

    [Fact]
    public void WithoutAGraphicsDeviceThePluginTurnsItselfOff()
    {
        var host = StandInHost.Load(StandInHost.TempRoot(), graphicsDevice: false);
        Assert.False(host.Plugin.enabled);
        Assert.True(Harness.Logged("no graphics device (dedicated server); off."));
    }
}
