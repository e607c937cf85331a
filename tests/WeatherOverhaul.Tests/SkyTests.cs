// The sky and the clouds: the physical sky layer, its exposure and colour match, the SetEnv
// lighting patches, the sun shafts, the clouds with their fronts and flashes, the moon, the title screen.
using System;
using System.Collections.Generic;
using System.Reflection;
using BepInEx.Configuration;
using Example;
using HarmonyLib;
using UnityEngine;
using UnityEngine.Rendering;
using UnityStandardAssets.ImageEffects;
using Xunit;

using static WeatherOverhaul.Tests.Harness;

namespace WeatherOverhaul.Tests;

public class SkyTests
{
    // The game itself picks this weather on the next day (not forced): every biome offers only it.
    private static void Natural(StandInHost host, string weather, double dayFraction = 0.5)
    {
        StandInHost.Offer(weather);
        var env = EnvMan.instance;
        // Takes the index of the current day and adds one to get the next day; if the clock were
        // at 600 s with a 1200 s day, floor(0.5) + 1 gives day 1, and the default dayFraction of
        // 0.5 then sets the clock to 1.5 days, or 1800 s.
        double day = Math.Floor(ZNet.instance.GetTimeSeconds() / env.m_dayLengthSec) + 1;
        host.WorldTime((day + dayFraction) * env.m_dayLengthSec);
        // Runs 90 frames so the newly picked weather has been applied before the caller reads any
        // state.
        host.Frames(90);
    }

    private static StandInHost World()
    {
        // Each test loads its own host from a new temporary root, so config values set by one test
        // do not carry into another.
        var host = StandInHost.Load(StandInHost.TempRoot());
        host.EnterWorld();
        // The world tree on the far sky, as the game's scene carries it.
        var tree = new GameObject("Yggdrasil", typeof(MeshFilter), typeof(MeshRenderer));
        tree.transform.SetParent(host.World.transform);
        // The tree gets a material with a shader named like the game's and an empty mesh; the
        // clouds test later asserts that it is drawn and that it sits behind the clouds.
        tree.GetComponent<MeshRenderer>().sharedMaterial = new Material(new Shader("Custom/Yggdrasil"));
        tree.GetComponent<MeshFilter>().sharedMesh = new Mesh();
        host.Stand(0f, 0f);
        host.WorldTime(600);
        // The world starts at the origin at 600 s, and 30 frames let the sky modules come up
        // before any test reads their globals.
        host.Frames(30);
        return host;
    }


    [Fact]
    public void ThePhysicalSkyReplacesTheGameSkyAndItsAirFollowsBiomeAndRain()
    {
        var host = World();
        Assert.True(Harness.Logged("[core] Sky on ("));
        Assert.Equal("Sky (WeatherOverhaul night layer)", RenderSettings.skybox.name);
        Assert.NotEqual(Vector4.zero, Shader.GetGlobalVector("_WO_Rayleigh"));
        // The sun direction fed to our sky must match the game's skybox sun direction to three
        // decimals.
        Assert.Equal(-Shader.GetGlobalVector("_SkyboxSunDir").y, -Shader.GetGlobalVector("_WO_SunDir").y, 3);
        Assert.True(Shader.GetGlobalVector("_WO_Illuminance").x > 0f);
        Assert.Equal(new Vector4(4, 14, 0, 0), Shader.GetGlobalVector("_WO_Samples"));   // the Medium tier
        // The meadows Mie value under the start weather is the baseline for both the rain and the
        // swamp checks.
        float meadows = Shader.GetGlobalVector("_WO_MieScattering").x;
        Natural(host, "Rain");
        Assert.True(Shader.GetGlobalVector("_WO_MieScattering").x > meadows);
        // Returns to clear weather so that the swamp comparison measures the biome, not the rain.
        Natural(host, "Clear");
        // A swamp of the stand-in world, found where the game's generator puts one.
        Vector2 swamp = default;
        // Scans a grid in 25-unit steps and stops at the first swamp; since x starts at 1300, a
        // real hit can never equal the zero vector that marks "not found".
        for (float x = 1300; x < 3400 && swamp == default; x += 25)
            for (float z = -3400; z < 3400 && swamp == default; z += 25)
                if (WorldGenerator.instance.GetBiome(x, z) == Heightmap.Biome.Swamp) swamp = new Vector2(x, z);
        Assert.NotEqual(default, swamp);
        host.Stand(swamp.x, swamp.y);
        // 300 frames give the current biome and its air time to change over to the swamp's.
        host.Frames(300);
        Assert.Equal(Heightmap.Biome.Swamp, EnvMan.instance.GetCurrentBiome());
        Assert.True(Shader.GetGlobalVector("_WO_MieScattering").x > 1.5f * meadows);
        host.Quit();
        // Quitting puts the game's own skybox back.
        Assert.Equal("Sky", RenderSettings.skybox.name);
    }

    // Plays the GPU for the sky meter: its frames of the game's sky read warm and bright, ours cool and dim.
    private static string s_reading;
    /// <summary>
    /// Runs as a Harmony prefix on AsyncGPUReadback.Request, so every request records its source
    /// texture's name before Mean is called.
    /// </summary>
    private static void Reading(Texture src) => s_reading = src.name;
    /// <summary>
    /// Runs as a prefix that returns false, which skips the real Mean and keeps __result; a source
    /// named "vanilla" reads warm and bright (red over blue), any other source reads cool and dim.
    /// </summary>
    private static bool Mean(ref Rgb __result)
    {
        __result = s_reading.Contains("vanilla") ? new Rgb(0.6f, 0.5f, 0.35f) : new Rgb(0.2f, 0.25f, 0.3f);
        return false;
    }

    [Fact]
    public void TheMeterReadingsDriveTheExposureAndTheColourMatch()
    {
        var harmony = new Harmony("tests.sky.meter");
        harmony.Patch(AccessTools.Method(typeof(AsyncGPUReadback), nameof(AsyncGPUReadback.Request)),
            new HarmonyMethod(typeof(SkyTests), nameof(Reading)));
        harmony.Patch(AccessTools.Method(typeof(SkyMeter), "Mean"), new HarmonyMethod(typeof(SkyTests), nameof(Mean)));
        try
        {
            var host = World();
            host.Frames(120);
            // Our sky reads dimmer than the game's sky, so the exposure must rise well above 1.
            Assert.True(WeatherDiagnostics.SkyExposure > 1.3f, $"exposure {WeatherDiagnostics.SkyExposure}");
            Vector4 tint = Shader.GetGlobalVector("_WO_SkyTint");
            // The tint must lean red over blue, toward the warm game reading.
            Assert.True(tint.x > tint.z, $"tint {tint}");
            Assert.NotEqual(Vector4.one, Shader.GetGlobalVector("_WO_SkyTintAway"));
            host.Quit();
        }
        finally { harmony.UnpatchAll("tests.sky.meter"); }
    }

    [Fact]
    public void CloudsFollowTheStormHideTheGameCloudsShadeTheSunAndFlash()
    {
        var host = World();
        var flashes = new List<StormFlash>();
        // The handler is kept in a variable so the same delegate can be unsubscribed in finally.
        Action<StormFlash> seen = flashes.Add;
        StormFlashes.Flashed += seen;
        try
        {
            Natural(host, "ThunderStorm");
            // The w component of the wind is read before 60 more frames run; its growth afterwards
            // shows that the clouds travel.
            double travel = WeatherDiagnostics.CloudWind.w;
            host.Frames(60);
            Assert.True(WeatherDiagnostics.CloudsActive);
            Assert.Equal("Storm", WeatherDiagnostics.CloudRegimeName);
            Assert.True(Shader.GetGlobalVector("_WO_CloudRadii").y > Shader.GetGlobalVector("_WO_CloudRadii").x);
            // The game's own cloud renderer is switched off while our clouds are active.
            Assert.False(host.World.transform.Find("Clouds").GetComponent<MeshRenderer>().enabled);
            Assert.True(WeatherDiagnostics.CloudWind.w > travel);
            Assert.True(WeatherDiagnostics.CloudShadowsActive);
            // A cookie on the sun light is how the cloud shadows reach the ground.
            Assert.NotNull(EnvMan.instance.m_dirLight.cookie);
            // The deck dims the game's sun (SkyLightingPatch): the storm's day light is 1.2.
            Assert.True(EnvMan.instance.m_dirLight.intensity < 1.1f, $"sun {EnvMan.instance.m_dirLight.intensity}");
            Assert.NotEmpty(flashes);
            Assert.Equal(1, WeatherDiagnostics.YggdrasilBehindClouds);
            Assert.True(WeatherDiagnostics.YggdrasilDrawn > 0);
            string medium = WeatherDiagnostics.CloudQualityInUse;
            Entry<ProfileSetting>("General", "Profile").Value = ProfileSetting.High;
            host.Frames(5);
            // Switching the profile to High changes the cloud quality in use within five frames.
            Assert.NotEqual(medium, WeatherDiagnostics.CloudQualityInUse);
        }
        finally { StormFlashes.Flashed -= seen; }
        host.Quit();
        // After Quit the game's cloud renderer is enabled again.
        Assert.True(host.World.transform.Find("Clouds").GetComponent<MeshRenderer>().enabled);
    }

    [Fact]
    public void AFairDayInTheUpperFairRangeCarriesAltocumulus()
    {
        var host = World();
        // Snapping skips the blend between regimes so the regime name is final when it is read;
        // the flag is static, so finally resets it.
        WeatherDiagnostics.SnapTransitions = true;
        try
        {
            // The world's first clear day is broken, its second fair and high in the fair strip.
            Natural(host, "Clear");
            Natural(host, "Clear");
            Assert.Equal("Fair", WeatherDiagnostics.CloudRegimeName);
            Assert.True(Shader.GetGlobalVector("_WO_Altocumulus").x > 0f);
        }
        finally { WeatherDiagnostics.SnapTransitions = false; }
        host.Quit();
    }

    [Fact]
    public void AFrontApproachesBeforeTheGameChangesTheWeatherAndBlendsItsLight()
    {
        var host = World();
        // Only Clear and ThunderStorm are offered, so every period picks one of the two.
        StandInHost.Offer("Clear", "ThunderStorm");
        var env = EnvMan.instance;
        var select = AccessTools.Method(typeof(EnvMan), "SelectWeightedEnvironment");
        var list = EnvMan.instance.m_biomes[0].m_environments;
        // Each entry gets its EnvSetup looked up by name, so the invoked selection returns a setup
        // whose name can be read.
        foreach (var e in list) e.m_env = env.m_environments.Find(s => s.m_name == e.m_environment);
        string Pick(long period)
        {
            // Seeds Unity's generator with the period number, so Pick gives the same choice for a
            // given period each time it is called.
            UnityEngine.Random.InitState((int)period);
            return ((EnvSetup)select.Invoke(env, new object[] { list })).m_name;
        }
        long p = 2;
        // An even period: the storm comes at noon, while the day's fog is the weather's own.
        while (!(Pick(p) == "Clear" && Pick(p + 1) == "ThunderStorm")) p += 2;
        // Five seconds into the clear period no front is under way yet.
        host.WorldTime(p * env.m_environmentDuration + 5);
        host.Frames(60);
        Assert.Equal("None", WeatherDiagnostics.FrontStage);
        // Forty seconds before the storm period begins, the front is already approaching while the
        // game still reports Clear.
        host.WorldTime((p + 1) * env.m_environmentDuration - 40);
        host.Frames(60);
        Assert.Equal("Approaching", WeatherDiagnostics.FrontStage);
        Assert.Equal("Clear", env.GetCurrentEnvironment().m_name);
        // The game's light is set from a blend toward the storm: its day fog (0.04, Clear's 0.01) thickens before it comes.
        Assert.True(EnvManFogPatch.VanillaDensity > 0.0105f, $"density {EnvManFogPatch.VanillaDensity}");
        host.Quit();
    }

    [Fact]
    public void TheNightAmbientBoostLiftsTheNightOutdoors()
    {
        var host = World();
        // 0.95 of a day puts the clock at night.
        Natural(host, "Clear", 0.95);
        Color game = EnvMan.instance.m_environments[0].m_ambColorNight;
        // With the boost at its default, the night ambient stays within 0.01 of the game's own
        // night colour.
        Assert.True(RenderSettings.ambientLight.g <= game.g + 0.01f, $"off {RenderSettings.ambientLight}");
        Entry<float>("Lighting", "NightAmbientBoost").Value = 0.5f;
        host.Frames(3);
        Assert.True(RenderSettings.ambientLight.g > game.g + 0.02f, $"on {RenderSettings.ambientLight}");
        host.Quit();
    }

    [Fact]
    public void OurSunShaftsAreDrawnOnTheFedCameraOnly()
    {
        var host = World();
        // A second camera that our module does not feed, carrying its own SunShafts component.
        var other = new GameObject("Map camera", typeof(Camera));
        var shafts = new[] { Camera.main.GetComponent<SunShafts>(), other.AddComponent<SunShafts>() };
        var material = AccessTools.FieldRefAccess<SunShafts, Material>("sunShaftsMaterial");
        // Copying the shaders lets the second component build its material like the first.
        shafts[1].sunShaftsShader = shafts[0].sunShaftsShader;
        shafts[1].simpleClearShader = shafts[0].simpleClearShader;
        host.Frames(2);
        // Only the fed camera's shaft material carries our _ColorBuffer property.
        Assert.True(material(shafts[0]).HasProperty("_ColorBuffer"));
        Assert.False(material(shafts[1]).HasProperty("_ColorBuffer"));
        host.Quit();
    }

    [Fact]
    public void TheMoonShowsTheWorldDaysPhaseAndNamesItInAGlobalKey()
    {
        var host = World();
        // Two phase keys are set beforehand; the module must clear them when it names the phase it
        // shows.
        ZoneSystem.instance.SetGlobalKey("moon_new");
        ZoneSystem.instance.SetGlobalKey("moon_waning_crescent");
        host.WorldTime(0.9 * EnvMan.instance.m_dayLengthSec);
        host.Frames(400);   // the keys settle 10 s after entering
        Vector4 moon = Shader.GetGlobalVector("_WO_Moon");
        Assert.Equal(0.04f, moon.x, 4);
        // The moon's y value is the age that MoonCycle.Age gives for the world's elapsed days,
        // time divided by day length.
        Assert.Equal(MoonCycle.Age(ZNet.instance.GetTimeSeconds() / EnvMan.instance.m_dayLengthSec), moon.y, 4);
        Assert.Equal(Color.black, RenderSettings.skybox.GetColor("_MoonColor"));   // the game's moon hidden
        // Only the current phase stays as a global key.
        Assert.True(ZoneSystem.instance.GetGlobalKey("moon_full"));
        Assert.False(ZoneSystem.instance.GetGlobalKey("moon_new"));
        Assert.False(ZoneSystem.instance.GetGlobalKey("moon_waning_crescent"));
        host.Quit();
    }

    [Fact]
    public void OnTheTitleScreenOnlyTheSkyEntersUnderTheMenuSunAndTheFogIsGivenBack()
    {
        // No world is entered; the host shows only the title scene.
        var host = StandInHost.Load(StandInHost.TempRoot());
        host.ShowTitle();
        Light sun = UnityEngine.Object.FindFirstObjectByType<MenuScene>().m_dirLight;
        sun.intensity = 2f;
        host.Frames(30);
        Assert.True(Harness.Logged("[core] Sky on ("));
        // On the title screen the sky module logs its start and the air module does not.
        Assert.False(Harness.Logged("[core] Air on ("));
        Assert.Equal("Sky (WeatherOverhaul night layer)", RenderSettings.skybox.name);
        // The light points down at the menu sun's elevation, so its forward y is the negative
        // sine, while _WO_SunDir points toward the sun and has the positive sine.
        Assert.Equal(-Mathf.Sin(3.6f * Mathf.Deg2Rad), sun.transform.forward.y, 4);
        Assert.Equal(Mathf.Sin(3.6f * Mathf.Deg2Rad), Shader.GetGlobalVector("_WO_SunDir").y, 3);   // the scene gives the sky its sun
        Entry<float>("Sky", "MainMenuSun").Value = 20f;
        host.Frames(3);
        Assert.Equal(Mathf.Sin(20f * Mathf.Deg2Rad), Shader.GetGlobalVector("_WO_SunDir").y, 3);
        RenderSettings.fogDensity = 0.05f;   // painted over while the menu shows
        // Turning the menu sky off must overwrite the fog density painted above and restore the
        // fog colour, the sun's rotation and the game skybox within two frames.
        Entry<bool>("Sky", "MainMenu").Value = false;
        host.Frames(2);
        Assert.Equal(0.004f, RenderSettings.fogDensity);
        Assert.Equal(new Color(0.6f, 0.65f, 0.7f), RenderSettings.fogColor);
        Assert.Equal(Quaternion.identity, sun.transform.rotation);
        Assert.Equal("Sky", RenderSettings.skybox.name);
        host.Quit();
    }
}
