// The precipitation (our snow, our rain, rain glow, steam over fires, world changes, ground drift) and
// the PrecipitationSurface providers, driven through the plug-in started on the stand-in host.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Example;
using UnityEngine;
using Xunit;
using Object = UnityEngine.Object;

namespace WeatherOverhaul.Tests;

/// <summary>
/// Each test loads a new host, puts the player on a flat ground, turns a weather, and reads
/// particle systems, materials, shader globals and WeatherDiagnostics counters; config entries are
/// written through Harness.Entry and frames advance with host.Frames so the plug-in's per-frame
/// ticks apply each change.
/// </summary>
public class PrecipitationTests
{
    // In a world with a flat ground above the sea (the stand-in terrain carries no collider), the
    // player standing on it at y 40.
    static StandInHost OnGround()
    {
        // A centre of 39.5 and a height of 1 put the box's top face at 40, right under the
        // player's feet.
        var host = Harness.InWorld();
        var ground = Thing(host, "Ground", new Vector3(0f, 39.5f, 0f), new Vector3(400f, 1f, 400f), "terrain");
        Player.m_localPlayer.transform.position = new Vector3(0f, 40f, 0f);
        return host;
    }

    // A box of the world on a layer, its components woken together as a prefab's are.
    static GameObject Thing(StandInHost host, string name, Vector3 at, Vector3 size, string layer, params Type[] parts) =>
        Thing(host, name, at, size, layer, null, parts);

    /// <summary>
    /// The object is built inactive and activated only after its collider, components and setup are
    /// all in place, so each component wakes seeing the others and the setup's changes, such as a
    /// Fireplace's zero start fuel.
    /// </summary>
    static GameObject Thing(StandInHost host, string name, Vector3 at, Vector3 size, string layer, Action<GameObject> setup, params Type[] parts)
    {
        var go = new GameObject(name) { layer = LayerMask.NameToLayer(layer) };
        go.SetActive(false);
        go.transform.SetParent(host.World.transform);
        go.transform.position = at;
        go.AddComponent<BoxCollider>().size = size;
        foreach (var part in parts) go.AddComponent(part);
        setup?.Invoke(go);
        go.SetActive(true);
        return go;
    }

    static GameObject Named(string name) =>
        Object.FindObjectsOfType<Transform>().Select(t => t.gameObject).FirstOrDefault(g => g.name == name);

    /// <summary>
    /// Renderer of the game's own particle system for a weather, inactive children included; its
    /// forceRenderingOff flag shows whether the plug-in is hiding the game's fall.
    /// </summary>
    static ParticleSystemRenderer GameParticles(string weather) =>
        EnvMan.instance.m_environments.First(e => e.m_name == weather).m_psystems[0].GetComponentInChildren<ParticleSystemRenderer>(true);

    /// <summary>
    /// Writes a config entry, in the Precipitation section unless another is named.
    /// </summary>
    static void Set<T>(StandInHost host, string key, T value, string section = "Precipitation") =>
        Harness.Entry<T>(section, key).Value = value;

    /// <summary>
    /// Reads a private instance field by reflection; a wrong name makes GetField return null and
    /// the call throw.
    /// </summary>
    static T Field<T>(object o, string name) =>
        (T)o.GetType().GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(o);

    // A steady wind of this strength in a weather.
    static void Windy(string weather, float strength)
    {
        var env = EnvMan.instance.m_environments.First(e => e.m_name == weather);
        // Equal minimum and maximum give a wind of fixed strength, and the tiny transition time
        // lets the game reach it almost at once.
        env.m_windMin = env.m_windMax = strength;
        EnvMan.instance.m_windTransitionDuration = 0.01f;
    }

    [Fact]
    public void SnowFallsAroundTheCameraInPlaceOfTheGamesAndGivesItBack()
    {
        var host = OnGround();
        // Turn switches the weather and runs frames; the snow root then sits at the camera's
        // position.
        host.Turn("Snow");
        var root = Named(Snowfall.RootName);
        Assert.NotNull(root);
        Assert.Equal(Camera.main.transform.position, root.transform.position);
        Assert.Equal(1f, WeatherDiagnostics.PrecipitationDensity);
        // The density at the Medium tier's flake scale of 0.75.
        var layer = root.transform.Find("Snow layer 0").GetComponent<ParticleSystem>();
        // 520 x 0.75 = 390 flakes a second on the first layer, checked to two decimals.
        Assert.Equal(520f * 0.75f, layer.emission.rateOverTime.constant, 2);
        Assert.True(layer.particleCount > 0);
        var flakes = layer.GetComponent<ParticleSystemRenderer>().sharedMaterial;
        // The flake material carries the minimum and maximum flake size as the first two
        // components of _WO_FlakeClamp.
        Assert.Equal(new Vector4(Snowfall.MinFlakeSize, Snowfall.MaxFlakeSize), flakes.GetVector("_WO_FlakeClamp"));
        Assert.True(GameParticles("Snow").forceRenderingOff);

        // Once the snow ends, the last flakes fall out before the game's snow is handed back.
        host.Turn("Clear", 30);
        // Thirty frames after the turn the game's snow is still hidden; 600 frames later the root
        // is gone, the renderer is back and the hidden count is 0.
        Assert.True(GameParticles("Snow").forceRenderingOff);
        host.Frames(600);
        Assert.Null(Named(Snowfall.RootName));
        Assert.False(GameParticles("Snow").forceRenderingOff);
        Assert.Equal(0, WeatherDiagnostics.NativeSnowHidden);
    }

    [Fact]
    public void RainFallsWithItsIntensityAndTheWindAndLaysItsHaze()
    {
        var host = OnGround();
        Set(host, "RainIntensity", 2f);
        Windy("Rain", 0.5f);
        host.Turn("Rain");
        var root = Named(Rainfall.RootName);
        Assert.NotNull(root);
        var layer = root.transform.Find("Rain layer 0").GetComponent<ParticleSystem>();
        // Rain 1 x RainIntensity 2 x the Medium tier's 0.75.
        Assert.Equal(2f, WeatherDiagnostics.RainDensity);
        // 3200 x 2 x 0.75 = 4800 drops a second on the first layer.
        Assert.Equal(3200f * 2f * 0.75f, layer.emission.rateOverTime.constant, 1);
        Assert.True(WeatherDiagnostics.RainParticles > 0);
        // The expected velocity is the wind direction scaled by 1 plus five times the wind
        // intensity horizontally, with -FallSpeed downward and 0 in w.
        var wind = EnvMan.instance.GetWindDir() * (1f + EnvMan.instance.GetWindIntensity() * 5f);
        var velocity = layer.GetComponent<ParticleSystemRenderer>().sharedMaterial.GetVector("_WO_RainVelocity");
        Assert.Equal(new Vector4(wind.x, -Rainfall.FallSpeed, wind.z, 0f), velocity);
        // The haze system must hold particles too, while the game's rain stays hidden.
        Assert.True(root.transform.Find("Rain haze").GetComponent<ParticleSystem>().particleCount > 0);
        Assert.True(GameParticles("Rain").forceRenderingOff);
    }

    [Fact]
    public void LampsNearTheCameraLightTheRain()
    {
        var host = OnGround();
        Light Lamp(string name, Vector3 at)
        {
            var light = new GameObject(name, typeof(Light)).GetComponent<Light>();
            light.transform.SetParent(host.World.transform);
            light.transform.position = at;
            light.type = LightType.Point;
            light.range = 8f;
            light.intensity = 2f;
            return light;
        }
        // The far torch lies 60 units away and the third light carries the plug-in's own lamp
        // name; only the torch reaches the shader, packed as x, y, z and its range of 8.
        Lamp("torch", new Vector3(3f, 41f, 2f));
        Lamp("far torch", new Vector3(60f, 41f, 0f));
        Lamp("WeatherOverhaul lamp", new Vector3(1f, 41f, 0f));
        host.Turn("Rain");
        Assert.Equal(1, Shader.GetGlobalInt("_WO_RainLightCount"));
        Assert.Equal(new Vector4(3f, 41f, 2f, 8f), Shader.GetGlobalVectorArray("_WO_RainLights")[0]);
        Assert.Equal(1, WeatherDiagnostics.RainLightsLive);

        // Turning RainGlow off clears the light count within two frames.
        Set(host, "RainGlow", false);
        host.Frames(2);
        Assert.Equal(0, Shader.GetGlobalInt("_WO_RainLightCount"));
    }

    [Fact]
    public void BurningFiresUnderTheOpenSkySteamInTheRain()
    {
        var host = OnGround();
        // Three fires on the piece layer: one in the open, one under the roof box whose centre is
        // at y 44, and one built with no starting fuel.
        Thing(host, "fire_pit", new Vector3(4f, 40f, 0f), new Vector3(1f, 0.2f, 1f), "piece", typeof(ZNetView), typeof(Fireplace));
        Thing(host, "hearth", new Vector3(-6f, 40f, 0f), new Vector3(1f, 0.2f, 1f), "piece", typeof(ZNetView), typeof(Fireplace));
        Thing(host, "roof", new Vector3(-6f, 44f, 0f), new Vector3(4f, 0.3f, 4f), "piece");
        Thing(host, "cold fire", new Vector3(0f, 40f, 5f), new Vector3(1f, 0.2f, 1f), "piece",
            go => go.GetComponent<Fireplace>().m_startFuel = 0f, typeof(ZNetView), typeof(Fireplace));
        // The world wets through in 5 s of rain, and the steam grows with it.
        Set(host, "WetSeconds", 5f, "WetSurfaces");
        host.Turn("Rain", 180);
        // Only the burning fire with the sky above it.
        Assert.Equal(1, WeatherDiagnostics.FlamesWatched);
        var steam = Named(FireSteam.RootName).GetComponent<ParticleSystem>();
        // Counted in the module's tick, before the frame's particle step moves the count on.
        Assert.True(steam.particleCount > 0);
        Assert.True(WeatherDiagnostics.FireSteamLive > 0);
    }

    [Fact]
    public void APieceBuiltNearTheCameraIsShelterAtOnce()
    {
        var host = OnGround();
        host.Turn("Snow", 30);
        // The snowfall's private occlusion field holds the SupportField that answers the ground
        // height under the fall.
        var support = Field<SupportField>(Field<Snowfall>(PrecipitationPatches.Module, "_snowfall"), "occlusion");
        var under = new Vector3(2f, 40f, 2f);
        Assert.True(support.TryHeight(under, out float before));
        // Before any roof, the height at this point is the ground's top face at 40.
        Assert.Equal(40f, before);
        var areas = new List<Bounds?>();
        Action<Bounds?> heard = areas.Add;
        PrecipitationPatches.ShelterChanged += heard;
        try
        {
            // Activating the roof piece raises ShelterChanged at once, inside Thing; the bounds
            // must hold a point just inside the roof's corner, which with centre 2, 44, 2 and size
            // 6 by 0.5 lies at 5, 44.25, 5.
            var roof = Thing(host, "roof", new Vector3(2f, 44f, 2f), new Vector3(6f, 0.5f, 6f), "piece", typeof(Piece));
            Assert.True(areas.Single().Value.Contains(new Vector3(4.9f, 44.2f, 4.9f)));
            // The cached ground under it is stale now: the next look finds the roof.
            host.Frames(1);
            Assert.True(support.TryHeight(under, out float after));
            // The roof's top face is 44 + 0.5 / 2 = 44.25.
            Assert.Equal(44.25f, after);

            // Destroying the roof raises the event again with the same bounds.
            Object.DestroyImmediate(roof);
            Assert.Equal(2, areas.Count);
            Assert.Equal(areas[0], areas[1]);
        }
        finally
        {
            PrecipitationPatches.ShelterChanged -= heard;
        }
    }

    [Fact]
    public void StrongWindDriftsSnowAlongTheGroundWhileGroundDriftIsOn()
    {
        var host = OnGround();
        Windy("Snow", 1f);
        host.Turn("Snow");
        var grains = Named(GroundSnow.RootName).GetComponentInChildren<ParticleSystem>();
        // With wind at full strength the drift volume is on and its grains hold particles.
        Assert.True(WeatherDiagnostics.GroundDriftVolume);
        Assert.True(grains.particleCount > 0);

        Set(host, "GroundDrift", false);
        host.Frames(2);
        Assert.False(WeatherDiagnostics.GroundDriftVolume);
        // Turning GroundDrift off clears the volume flag and empties the grains within two frames.
        Assert.Equal(0, grains.particleCount);
    }

    [Fact]
    public void AnotherPluginsSurfaceIsUsedAndOneThatThrowsIsDropped()
    {
        var host = OnGround();
        Windy("Snow", 1f);
        Material Volume() => Named("Ground snow volume").GetComponent<MeshRenderer>().sharedMaterial;
        try
        {
            // The provider gets a point and the collider height and returns a surface height;
            // adding 2 lifts the volume's floor from 40 to 42.
            PrecipitationSurface.Height = (p, collider) => collider + 2f;
            host.Turn("Snow");
            Assert.Equal(42f, Volume().GetVector("_BoxMin").y, 3);

            // A jump rebuilds the field at the new spot, asking the new provider.
            PrecipitationSurface.Height = (p, collider) => throw new InvalidOperationException("no floor here");
            // Moving 100 units makes the field rebuild and call the throwing provider; 90 frames
            // give the rebuild time.
            Player.m_localPlayer.transform.position = new Vector3(100f, 40f, 0f);
            host.Frames(90);
            // The throwing provider is removed from PrecipitationSurface.Height, the reason is
            // logged, and the floor goes back to the collider's 40.
            Assert.Null(PrecipitationSurface.Height);
            Assert.True(Harness.Logged("threw InvalidOperationException: no floor here; the drift lies on the colliders."));
            Assert.Equal(40f, Volume().GetVector("_BoxMin").y, 3);
        }
        finally
        {
            // Clears the static provider so later tests start without one.
            PrecipitationSurface.Height = null;
        }
    }

    [Fact]
    public void AForcedWeatherStopsOurFallAtOnceAndHandsTheGamesBack()
    {
        var host = OnGround();
        host.Turn("Rain");
        Assert.True(GameParticles("Rain").forceRenderingOff);
        // A weather forced over the game's own (a dungeon's): not ours to draw, nor to fade out.
        host.Force("Clear");
        host.Frames(1);
        // One frame after forcing, the rain root is gone with no fade, the game's renderer is back
        // and no rain particles are counted.
        Assert.Null(Named(Rainfall.RootName));
        Assert.False(GameParticles("Rain").forceRenderingOff);
        Assert.Equal(0, WeatherDiagnostics.RainParticles);
    }

    [Fact]
    public void RainTurnedOffFadesOutBeforeTheGamesRainComesBack()
    {
        var host = OnGround();
        host.Turn("Rain");
        // Turning Rain off drops the density to 0 at once but keeps the root and the hidden game
        // rain while drops fall out; 240 more frames end both.
        Set(host, "Rain", false);
        host.Frames(30);
        Assert.Equal(0f, WeatherDiagnostics.RainDensity);
        Assert.NotNull(Named(Rainfall.RootName));
        Assert.True(GameParticles("Rain").forceRenderingOff);
        host.Frames(240);
        Assert.Null(Named(Rainfall.RootName));
        Assert.False(GameParticles("Rain").forceRenderingOff);
    }

    [Fact]
    public void TheLowProfileHalvesTheFlakesAndKeepsTheDriftVolumeOff()
    {
        var host = OnGround();
        // The Low profile is set on the plug-in's config before the snow starts.
        host.Plugin.Config.TryGetEntry("General", "Profile", out BepInEx.Configuration.ConfigEntry<ProfileSetting> profile);
        profile.Value = ProfileSetting.Low;
        Windy("Snow", 1f);
        host.Turn("Snow");
        var layer = Named(Snowfall.RootName).transform.Find("Snow layer 0").GetComponent<ParticleSystem>();
        // 520 x 0.5 = 260: the Low tier halves the rate, and the grains still fall while the drift
        // volume stays off.
        Assert.Equal(520f * 0.5f, layer.emission.rateOverTime.constant, 2);
        Assert.True(Named(GroundSnow.RootName).GetComponentInChildren<ParticleSystem>().particleCount > 0);
        Assert.False(WeatherDiagnostics.GroundDriftVolume);
    }
}
