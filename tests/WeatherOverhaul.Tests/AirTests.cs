// The air: height haze and the game's fog rewritten, morning and sea mist, near haze, the fog colour
// from the sky's rim, the far-lands fade, the post-processing fog switch, light shafts, lamp glow,
// haze levels and the air style, driven through the stand-in host.
using System;
using System.Linq;
using BepInEx.Configuration;
using BrateRix.Shared;
using Example;
using UnityEngine;
using UnityEngine.PostProcessing;
using UnityEngine.Rendering;
using Xunit;

using static WeatherOverhaul.Tests.Harness;

namespace WeatherOverhaul.Tests;

public class AirTests : IDisposable
{
    private const double Day = 1200.0;

    public void Dispose()
    {
        WeatherDiagnostics.SnapTransitions = false;
    }

    // The plug-in in a world, the player on the ground at (x, z) (the example's spawn point lies under
    // the sea's level), the game's own pick of the weather, the air eased at once.
    private static StandInHost Start(string weather, float x = 0f, float z = 0f)
    {
        var host = Harness.InWorld();
        WeatherDiagnostics.SnapTransitions = true;
        host.Stand(x, z);
        host.Turn(weather);
        return host;
    }


    // The fog pass's own material: the first made with the air shader (the reflections' copy follows).
    private static Vector4 Air(string property) => Resources.FindObjectsOfTypeAll<Material>()
        .First(m => m.shader != null && m.shader.name == "Hidden/WeatherOverhaul/Air").GetVector(property);

    // What the volumetric pass last recorded for a compute parameter.
    private static Vector4 Volume(string property)
    {
        int id = Shader.PropertyToID(property);
        var cb = Camera.main.GetCommandBuffers(CameraEvent.BeforeImageEffectsOpaque)
            .Single(b => b.name == "WeatherOverhaul volumetric light");
        return (Vector4)cb.Commands.Last(c => c.Op == "SetComputeVectorParam" && (int)c.Args[1] == id).Args[2];
    }

    [Fact]
    public void HeightHazeRewritesTheGameFogAndTurningAirOffGivesItBack()
    {
        var host = Start("Rain");
        float fog = WeatherDiagnostics.Last.Fog;
        var layers = Air("_WO_AirLayers");
        // The game's fog is seen five to eight times further (more the denser it is): the haze's
        // extinction is the game's over that clarity.
        Assert.InRange(fog, 0.005f, 0.05f);
        Assert.Equal(fog / Visibility.Clarity(fog), layers.x, 5);
        Assert.Equal(Visibility.HeightRain, layers.y);
        // After the game's SetEnv the density is ours: the air at the eye down to the sea, and the near haze.
        Assert.True(EnvManFogPatch.Have);
        float ours = RenderSettings.fogDensity;
        Assert.InRange(ours, 0.0005f, EnvManFogPatch.VanillaDensity / 3f);
        Entry<bool>("Air", "Enabled").Value = false;
        host.Frames(3);
        Assert.False(WeatherDiagnostics.AirActive);
        Assert.Equal(EnvManFogPatch.VanillaDensity, RenderSettings.fogDensity);
        Assert.True(RenderSettings.fogDensity > ours * 3f);
        host.Quit();
    }

    [Fact]
    public void MorningMistLiesAtDawnAndIsGoneByNoon()
    {
        var host = Start("Clear");
        // Dawn on the next day whose variation brings a misty morning (some days have none).
        double day = Math.Floor(ZNet.instance.GetTimeSeconds() / Day);
        do
        {
            host.WorldTime(++day * Day + 0.28 * Day);
            host.Frames(2);
        }
        while (WeatherDiagnostics.Last.Variation.MorningMist <= 0f && day < 100);
        float morning = WeatherDiagnostics.Last.Variation.MorningMist;
        Assert.True(morning > 0f);
        Assert.Equal(Visibility.Koschmieder(HeightFog.MistVisibility) * morning, Air("_WO_AirLayers").z, 5);
        Assert.Equal(HeightFog.MistHeight, Air("_WO_AirLayers").w);
        host.WorldTime(day * Day + 0.5 * Day);
        host.Frames(2);
        Assert.Equal(0f, Air("_WO_AirLayers").z);
        host.Quit();
    }

    [Fact]
    public void SeaMistRisesOutAtSeaAndNotOnLand()
    {
        var host = Start("Clear", 8250f, -2500f);
        Assert.Equal(Heightmap.Biome.Ocean, WorldGenerator.instance.GetBiome(8250f, -2500f));
        Assert.True(WeatherDiagnostics.AirSea > 0.5f, $"sea mist {WeatherDiagnostics.AirSea}");
        Assert.True(Air("_WO_AirSea").x > 0f);
        Assert.Equal(150f, Air("_WO_AirSea").y);
        host.Stand(0f, 0f);
        host.Frames(15);
        Assert.Equal(0f, WeatherDiagnostics.AirSea);
        Assert.Equal(0f, Air("_WO_AirSea").x);
        host.Quit();
    }

    [Fact]
    public void HazeLevelsSetTheNearHazeAndAHandEditMakesThemCustom()
    {
        var host = Start("Rain");
        var level = Entry<Haze>("Air", "Haze");
        level.Value = Haze.Thick;
        Assert.Equal(0.8f, Entry<float>("Air", "NearHaze").Value);
        Assert.Equal(250f, Entry<float>("Air", "NearHazeDistance").Value);
        Assert.Equal(0.85f, Entry<float>("Air", "FarLandsHaze").Value);
        host.Frames(2);
        // The near haze: the game's density, capped, times NearHaze, fading out over the distance.
        var near = Air("_WO_AirNear");
        Assert.Equal(Mathf.Min(EnvManFogPatch.VanillaDensity, HeightFog.NearHazeMaxGameFog) * 0.8f, near.x, 6);
        Assert.Equal(250f, near.y);
        Entry<float>("Air", "NearHazeDistance").Value = 400f;
        Assert.Equal(Haze.Custom, level.Value);
        Assert.Equal(0.8f, Entry<float>("Air", "NearHaze").Value);
        host.Quit();
    }

    [Fact]
    public void TheGameFogTakesItsColourFromTheSkyRim()
    {
        var host = Start("Clear");
        Assert.Equal(EnvManFogPatch.VanillaFog, RenderSettings.fogColor);
        // The graphics card's part: the fog sky drawn a deep blue all over.
        var sky = Resources.FindObjectsOfTypeAll<RenderTexture>().Single(t => t.name == "WeatherOverhaul fog sky");
        var blue = new Rgb(0.05f, 0.15f, 0.6f);
        sky.Drawn = Enumerable.Range(0, sky.width * sky.height * 4).Select(i => (i % 4) switch { 0 => blue.R, 1 => blue.G, 2 => blue.B, _ => 1f }).ToArray();
        host.Frames(60);
        var fog = RenderSettings.fogColor;
        Assert.True(fog.b > fog.r + 0.1f, $"fog {fog}");
        Assert.NotEqual(EnvManFogPatch.VanillaFog, fog);
        // The fog pass keeps the game's colour, with the game's share of it beside.
        var colour = Air("_WO_AirFogColor");
        Assert.Equal(0.35f, colour.w, 3);
        // The game's fog, darker than the rim, is scaled by its luminance over the rim's.
        var game = EnvManFogPatch.VanillaFog.linear;
        float level = SkyExposure.Luminance(new Rgb(game.r, game.g, game.b)) / SkyExposure.Luminance(blue);
        Assert.Equal(game.r * level, colour.x, 3);
        host.Quit();
    }

    [Fact]
    public void FarLandsFadeTheLandWhereFarLandsIsAndTheBridgeIsQuietWithoutIt()
    {
        // A new run of the game looks for FarLands afresh; here it is not loaded yet.
        FarLandsBridge.Reset();
        Assert.DoesNotContain(AppDomain.CurrentDomain.GetAssemblies(), a => a.GetName().Name == "FarLands");
        var host = Start("Clear");
        Assert.Equal(0f, Air("_WO_AirFar").y);
        Assert.Equal(1f, Air("_WO_AirSun").w);
        Assert.Equal(2400f, WeatherDiagnostics.AirTerrainSize);
        Assert.DoesNotContain(StandInHost.Log, l => l.Contains("FarLands"));
        host.Quit();

        FarLandsBridge.Reset();
        try
        {
            WithFarLands();
        }
        finally
        {
            FarLandsBridge.Reset();
        }
    }

    // Kept apart so that the FarLands assembly is loaded only when this runs.
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    private static void WithFarLands()
    {
        FarLands.FarLandsReach.Active = true;
        FarLands.FarLandsReach.CenterX = 100f;
        FarLands.FarLandsReach.CenterZ = -50f;
        FarLands.FarLandsReach.Size = 8000f;
        FarLands.FarLandsReach.UpdateStep = 500f;
        try
        {
            var host = Start("Clear");
            Entry<float>("Air", "FarLandsHaze").Value = 0.5f;
            host.Frames(2);
            Assert.Equal(8000f, WeatherDiagnostics.AirTerrainSize);
            Assert.Equal(100f, Air("_WO_AirTerrain").x);
            Assert.Equal(-50f, Air("_WO_AirTerrain").y);
            Assert.InRange(Air("_WO_AirFar").y, 0.01f, 0.5f);
            Assert.Equal(0f, Air("_WO_AirSun").w);
            Assert.True(Air("_WO_AirFade").w > 0f);
            host.Quit();
        }
        finally
        {
            FarLands.FarLandsReach.Active = false;
        }
    }

    [Fact]
    public void ThePostProcessingFogIsOffWhileTheAirRunsAndBackAfter()
    {
        var host = Harness.InWorld();
        var profile = Camera.main.GetComponent<PostProcessingBehaviour>().profile;
        host.Stand(0f, 0f);
        host.Frames(3);
        Assert.False(profile.fog.enabled);
        Assert.True(WeatherDiagnostics.AirPostFogOff);
        Entry<bool>("Air", "Enabled").Value = false;
        host.Frames(2);
        Assert.True(profile.fog.enabled);
        Assert.False(WeatherDiagnostics.AirPostFogOff);

        // Another plug-in holding the same switch (PostFogClaims) keeps it off after ours lets go,
        // and gives back the state the first holder found.
        Entry<bool>("Air", "Enabled").Value = true;
        host.Frames(2);
        Assert.True(BrateRix.Shared.PostFogClaims.Claim(profile, profile.fog.enabled));
        Entry<bool>("Air", "Enabled").Value = false;
        host.Frames(2);
        Assert.False(profile.fog.enabled);
        Assert.True(BrateRix.Shared.PostFogClaims.Release(profile, false, out bool found) && found);
        host.Quit();
    }

    [Fact]
    public void LightShaftsRunOnHighWithTheirTuningAndLampsGlowInTheHaze()
    {
        var host = Harness.InWorld();
        Entry<ProfileSetting>("General", "Profile").Value = ProfileSetting.High;
        Entry<float>("Air", "VolumetricGlow").Value = 3f;
        Entry<float>("Air", "ShaftSide").Value = 0.25f;
        host.Stand(0f, 0f);
        var eye = Camera.main.transform.position;
        var torch = new GameObject("Torch", typeof(Light));
        torch.transform.position = eye + new Vector3(3f, 0f, 2f);
        torch.GetComponent<Light>().range = 8f;
        host.Frames(40);
        Assert.True(Harness.Logged("[core] profile now High"));
        Assert.True(WeatherDiagnostics.AirVolumetric);
        Assert.Equal(64, WeatherDiagnostics.AirVolumeSlices);
        Assert.InRange(WeatherDiagnostics.AirVolumeRange, 200f, 256f);
        Assert.Equal(new Vector4(3f, 0.25f, Volume("_WO_VolGlow").z, Volume("_WO_VolGlow").w), Volume("_WO_VolGlow"));
        Assert.Equal(1, WeatherDiagnostics.AirLamps);
        Assert.Equal(1, AirLamps.Current.Count);
        // With no glow the lamps are left out of the haze.
        Entry<float>("Air", "LampGlow").Value = 0f;
        host.Frames(2);
        Assert.Equal(0, WeatherDiagnostics.AirLamps);
        Assert.Equal(0f, Volume("_WO_VolGlow").w);
        host.Quit();
    }

    [Fact]
    public void TheNorthernAirStyleGivesTheSkyMoreOzoneThanEarth()
    {
        var host = Start("Clear");
        var style = Entry<AirStyle>("Air", "AirStyle");
        Assert.Equal(AirStyle.North, style.Value);
        style.Value = AirStyle.Earth;
        host.Frames(5);
        var earth = Shader.GetGlobalVector("_WO_Ozone");
        style.Value = AirStyle.North;
        host.Frames(5);
        var north = Shader.GetGlobalVector("_WO_Ozone");
        Assert.True(earth.x > 0f);
        Assert.Equal(AirPresets.NorthOzone, north.x / earth.x, 2);
        host.Quit();
    }
}
