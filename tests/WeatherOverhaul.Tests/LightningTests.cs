/*
 * Drives the lightning module and the fireflies through a freshly loaded host in which every biome
 * picks the offered weather itself. Results are read back from WeatherDiagnostics hooks and
 * counters, shader globals, scene lights, audio sources and the log. Strikes are observed through
 * the static RecordStrike and RecordThunder callbacks, which tests clear in finally blocks so
 * later tests start without them. Single strikes are requested by writing a tuple into
 * WeatherDiagnostics.LightningStrike relative to the camera. Time moves with host.Frames,
 * sometimes with a set frame length such as 1 s, so delays like thunder travel can be counted in
 * frames.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Configuration;
using Example;
using HarmonyLib;
using UnityEngine;
using Xunit;

using static WeatherOverhaul.Tests.Harness;

namespace WeatherOverhaul.Tests;

// Lightning (strikes, bolts, cloud flashes, thunder, the game's thunder, biome storms) and the
// fireflies, each through the started plug-in in the stand-in world.
public class LightningTests
{

    // A world whose every biome picks this weather itself (not forced), at a fixed world time.
    private static StandInHost World(string weather, double time = 5000, string seed = "standin", Action setUp = null)
    {
        // Offer comes after EnterWorld so the entered world picks that weather; setUp runs before
        // the clock is set and the first frames pass, so it can change the world first, as by
        // clearing locations.
        var host = StandInHost.Load(StandInHost.TempRoot());
        host.EnterWorld(seed);
        StandInHost.Offer(weather);
        setUp?.Invoke();
        host.WorldTime(time);
        host.Frames(5);
        return host;
    }

    private static List<string> Strikes(string seed)
    {
        var host = World("ThunderStorm", seed: seed);
        var strikes = new List<string>();
        // Each strike becomes text holding its time to three decimals, kind, position to one
        // decimal and seed argument, so two runs can be compared as plain string lists.
        WeatherDiagnostics.RecordStrike = (t, kind, x, z, s, d) => strikes.Add($"{t:F3} {(StrikeKind)kind} {x:F1} {z:F1} {s}");
        // 120 frames of 1 s each.
        host.Frames(120, 1f);
        WeatherDiagnostics.RecordStrike = null;
        // Quit ends this session so the next call starts from a fresh load with its own seed.
        host.Quit();
        return strikes;
    }

    [Fact]
    public void AStormDrawsItsStrikesFromTheWorldSeedAndTime()
    {
        var first = Strikes("standin");
        Assert.Contains(first, s => s.Contains(" Ground "));
        Assert.Contains(first, s => s.Contains(" CloudToCloud "));
        Assert.Contains(first, s => s.Contains(" InCloud "));
        // The same seed must give the identical list and another seed a different one, so strikes
        // depend on seed and time alone.
        Assert.Equal(first, Strikes("standin"));
        Assert.NotEqual(first, Strikes("another"));
    }

    [Fact]
    public void AJumpOfTheWorldClockOrAForcedWeatherBringsNoBurstOfStrikes()
    {
        var host = World("ThunderStorm");
        var times = new List<double>();
        WeatherDiagnostics.RecordStrike = (t, kind, x, z, s, d) => times.Add(t);
        try
        {
            host.WorldTime(9000);                             // as after sleeping through the night
            host.Frames(30, 1f);
            Assert.NotEmpty(times);
            // Every strike recorded lies after the jump: the skipped span is not caught up as a
            // burst.
            Assert.All(times, t => Assert.True(t > 9000));

            times.Clear();
            // A new world replaces host, while the static RecordStrike callback stays set and
            // keeps recording.
            host = World("Rain");
            host.Force("ThunderStorm");                       // forced over the game's own, as in a dungeon: no lightning of ours
            host.Frames(60, 1f);
            Assert.Empty(times);
        }
        finally
        {
            WeatherDiagnostics.RecordStrike = null;
        }
    }

    private static Vector3 Eye => Camera.main.transform.position;

    // Asks the module for one strike of this kind this far east of the camera, as its diagnostic does.
    private static void Strike(StrikeKind kind, float east, int seed = 12345) =>
        WeatherDiagnostics.LightningStrike = ((int)kind, Eye.x + east, Eye.z, 0f, 4000f, seed);

    /// <summary>
    /// Searches all loaded objects, inactive ones included, so a deactivated firefly root is still
    /// found.
    /// </summary>
    private static GameObject FireflyRoot() =>
        Resources.FindObjectsOfTypeAll<GameObject>().FirstOrDefault(g => g.name == "WeatherOverhaul fireflies");

    /// <summary>
    /// Only enabled lights count, so a bolt light that has been switched off drops out of the list.
    /// </summary>
    private static List<Light> BoltLights() =>
        UnityEngine.Object.FindObjectsOfType<Light>().Where(l => l.name == "WeatherOverhaul bolt light" && l.enabled).ToList();

    [Fact]
    public void AGroundStrikeLightsItsBoltAndTheGroundGlowThenFades()
    {
        var host = World("Clear");
        Strike(StrikeKind.Ground, 500f);
        host.Frames(1);
        var lit = BoltLights();
        Assert.Equal(2, lit.Count);                           // the bolt's flash and its touchdown
        var glow = Shader.GetGlobalVector("_WO_StrikeGlowParams");
        // The whole glow vector is pinned after a ground strike; later only its x is checked to be
        // back at 0.
        Assert.Equal(new Vector4(1f, 4000f, 80f, 0.05f), glow);
        float peak = lit.Max(l => l.intensity);
        // Six frames on, the brightest bolt light must still be lit but at most 90% of its peak;
        // after 60 more every bolt light is off.
        host.Frames(6);
        Assert.InRange(BoltLights().Max(l => l.intensity), 0.01f, peak * 0.9f);
        host.Frames(60);
        Assert.Empty(BoltLights());
        Assert.Equal(0f, Shader.GetGlobalVector("_WO_StrikeGlowParams").x);
    }

    [Fact]
    public void AStrikeFlashesTheCloudsAndTellsOtherPluginsAndABadListenerIsReportedOnce()
    {
        var host = World("Clear");
        var heard = new List<StormFlash>();
        Action<StormFlash> bad = f => throw new InvalidOperationException("listener broke");
        Action<StormFlash> good = heard.Add;
        StormFlashes.Flashed += bad;
        StormFlashes.Flashed += good;
        int warned;
        try
        {
            // The sky ticks before the lightning, so a flash asked for in one frame is raised in the next.
            Strike(StrikeKind.InCloud, 2000f);
            host.Frames(2);
            // The bad handler throws, yet the good one still hears the flash, so each listener is
            // called on its own.
            Assert.Single(heard);
            Assert.Equal(1f, Shader.GetGlobalVector("_WO_FlashInfo").x);
            // Counts the warnings after the first flash; the second strike must add none, so the
            // broken handler is reported once however often it throws.
            warned = StandInHost.Log.Count(l => l.Contains("a StormFlashes.Flashed handler") && l.Contains("threw InvalidOperationException"));
            Strike(StrikeKind.CloudToCloud, -3000f);
            host.Frames(2);
        }
        finally
        {
            StormFlashes.Flashed -= bad;
            StormFlashes.Flashed -= good;
        }
        // An in-cloud strike reports source InCloud and a cloud-to-cloud strike reports Bolt.
        Assert.Equal(new[] { StormFlashSource.InCloud, StormFlashSource.Bolt }, heard.Select(f => f.Source));
        // The first flash sits over the requested point, 2000 units east of the camera within 1
        // unit, and above the lightning base height.
        Assert.Equal(Eye.x + 2000f, heard[0].Position.x, 1f);
        Assert.True(heard[0].Position.y > WeatherDiagnostics.LightningBaseY);
        Assert.True(warned > 0);
        Assert.Equal(warned, StandInHost.Log.Count(l => l.Contains("a StormFlashes.Flashed handler")));
    }

    [Fact]
    public void ThunderArrivesAtTheSpeedOfSoundWithItsClipByDistanceAndDullerIndoors()
    {
        var host = World("Clear");
        var heard = new List<(float at, string clip, float distance)>();
        WeatherDiagnostics.RecordThunder = (seed, clip, pitch, volume, distance) => heard.Add((Time.time, clip, distance));
        try
        {
            Strike(StrikeKind.Ground, 1700f);
            host.Frames(1);
            float struck = Time.time;
            // At the default frame length, 147 frames stay short of the 5 s that 1700 units take
            // at about 340 m/s, and six more frames pass it.
            host.Frames(147);
            Assert.Empty(heard);
            host.Frames(6);
            Assert.Single(heard);
            Assert.Equal(5f, heard[0].at - struck, 0.1f);
            // This 1700-unit strike picks a clap clip; the 200-unit strike later picks a crack and
            // the 6000-unit one a rumble.
            Assert.StartsWith("thunder_clap_", heard[0].clip);
            var filters = UnityEngine.Object.FindObjectsOfType<AudioSource>().Where(a => a.name == "voice" && a.isPlaying)
                .Select(a => a.GetComponent<AudioLowPassFilter>()).ToList();
            Assert.NotEmpty(filters);
            // Every playing voice gets a low-pass cutoff equal to ThunderCalc.LowPassHz of the
            // strike's distance.
            Assert.All(filters, f => Assert.Equal(ThunderCalc.LowPassHz(heard[0].distance), f.cutoffFrequency));

            var roof = new GameObject("Roof", typeof(BoxCollider));   // the thunder goes on under it, duller
            roof.GetComponent<BoxCollider>().size = new Vector3(10f, 0.5f, 10f);
            roof.transform.position = Eye + Vector3.up * 4f;
            host.Frames(2);
            // Under the roof every playing voice's cutoff is pinned at 8156 Hz.
            Assert.All(filters, f => Assert.Equal(8156f, f.cutoffFrequency));
            UnityEngine.Object.Destroy(roof);

            // Thirty frames pass before each later strike, and 600 frames give the 6000-unit
            // strike's sound time to arrive, for three thunders in all.
            host.Frames(30);
            Strike(StrikeKind.Ground, 200f);
            host.Frames(30);
            Strike(StrikeKind.Ground, 6000f, seed: 2);
            host.Frames(600);
            Assert.Equal(3, heard.Count);
            Assert.StartsWith("thunder_crack_", heard[1].clip);
            Assert.StartsWith("thunder_rumble_", heard[2].clip);
        }
        finally
        {
            WeatherDiagnostics.RecordThunder = null;
        }
    }

    [Fact]
    public void TheGamesThunderIsSkippedWhileTheModuleRunsAndBackWhenItStops()
    {
        var host = World("ThunderStorm");
        var thunder = UnityEngine.Object.FindObjectOfType<Thunder>();
        // m_strikeTimer is private on the game's Thunder, so it is read through Traverse.
        var timer = Traverse.Create(thunder).Field<float>("m_strikeTimer");
        int skipped = WeatherDiagnostics.GameFlashesSkipped, run = WeatherDiagnostics.GameFlashesRun;
        // Sixty half-second frames: while the module runs, the game's flashes are counted as
        // skipped and none run.
        host.Frames(60, 0.5f);
        Assert.True(WeatherDiagnostics.GameFlashesSkipped > skipped);
        Assert.Equal(run, WeatherDiagnostics.GameFlashesRun);
        Assert.InRange(timer.Value, 0.001f, thunder.m_strikeIntervalMax);   // drawn again, so the game keeps striking

        // Turning the Lightning module off lets the game's own flashes run again.
        Entry<bool>("Lightning", "Enabled").Value = false;
        host.Frames(60, 0.5f);
        Assert.True(WeatherDiagnostics.GameFlashesRun > run);
    }

    [Fact]
    public void PlainsStormsTurnTheRainOfThePlainsStormyAndNowhereElse()
    {
        var host = World("Rain");
        Entry<float>("Lightning", "PlainsStorms").Value = 1f;
        host.Frames(5);
        Assert.False(Harness.Logged("storms here this period"));   // the Meadows have no storm share

        // Tries each whole degree on a circle of radius 4500 around the origin at height 40 and
        // takes the first point WorldGenerator reports as Plains; First throws if none is.
        var plains = Enumerable.Range(0, 360).Select(a => Quaternion.Euler(0f, a, 0f) * new Vector3(0f, 40f, 4500f))
            .First(p => WorldGenerator.instance.GetBiome(p.x, p.z) == Heightmap.Biome.Plains);
        Player.m_localPlayer.transform.position = plains;
        // All three strike counters are summed before and after 60 one-second frames, so a strike
        // of any kind counts.
        int strikes = WeatherDiagnostics.LightningGround + WeatherDiagnostics.LightningCloudToCloud + WeatherDiagnostics.LightningInCloud;
        host.Frames(60, 1f);
        Assert.True(Harness.Logged("[weather] Rain storms here this period (biome 16"));
        Assert.True(WeatherDiagnostics.LightningGround + WeatherDiagnostics.LightningCloudToCloud + WeatherDiagnostics.LightningInCloud > strikes);
    }

    [Fact]
    public void FirefliesGatherOnDryMeadowNightsAndGoWhenItRains()
    {
        var host = World("Clear", time: 1200 * 1.9);
        host.Frames(300);
        // The module takes the game's own firefly effect from the BigRockClearing location, as the
        // log reports.
        Assert.True(Harness.Logged("[fireflies] using the game's fireflies from BigRockClearing."));
        var root = FireflyRoot();
        Assert.True(root.activeSelf);
        Assert.Equal(1f, Fireflies.Presence);
        Assert.True(Fireflies.Placed > 0);
        // The first particle system under the root must hold live particles and carry a lit light.
        var swarm = root.GetComponentsInChildren<ParticleSystem>().First();
        Assert.True(swarm.particleCount > 0);
        Assert.True(swarm.GetComponent<Light>().intensity > 0f);

        host.Weather("Rain");
        // After 400 frames of rain, presence is 0 and the root is deactivated rather than
        // destroyed, since FireflyRoot still finds it.
        host.Frames(400);
        Assert.Equal(0f, Fireflies.Presence);
        Assert.False(root.activeSelf);
    }

    [Fact]
    public void WithoutTheGamesFirefliesTheModuleWarnsOnceAndMakesNone()
    {
        // Clearing the zone system's locations before the first frames leaves the module no source
        // for its fireflies.
        var host = World("Clear", time: 1200 * 1.9, setUp: () => ZoneSystem.instance.m_locations.Clear());
        host.Frames(120);
        // Single proves the warning appears once over 120 frames, and no firefly root is made.
        Assert.Single(StandInHost.Log, l => l.Contains("[fireflies] the game's fireflies") && l.Contains("were not found"));
        Assert.Null(FireflyRoot());
    }
}
