using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Configuration;
using Example;
using UnityEngine;
using UnityEngine.Rendering;
using Xunit;

namespace WeatherOverhaul.Tests;

// Wet surfaces, roof drips and the shelter map, and puddles in a dip dug into the stand-in terrain.
public class WetAndPuddleTests : IDisposable
{
    /// <summary>
    /// WetBuffers matches on this name, so it must equal the name the wet pass gives its buffer.
    /// </summary>
    private const string WetBuffer = "WeatherOverhaul wet surfaces";

    // No test here may leave an exception in the engine's loop.
    private readonly List<string> _thrown = new();

    /// <summary>
    /// xUnit builds one instance per test, so each test gets its own subscription and its own list.
    /// </summary>
    public WetAndPuddleTests() => Application.logMessageReceived += Thrown;

    public void Dispose()
    {
        Application.logMessageReceived -= Thrown;
        // Runs after the test body, so an exception thrown in any frame fails the test even when
        // its own asserts passed.
        Assert.Empty(_thrown);
    }

    private void Thrown(string text, string stack, LogType type)
    {
        // Only LogType.Exception is kept; errors and warnings logged through the engine do not
        // fail a test.
        if (type == LogType.Exception) _thrown.Add(text + stack);
    }

    [Fact]
    public void RainWetsTheDeferredViewAndDryingTakesTheBufferOff()
    {
        var host = ClearWorld();
        // Short wetting and drying times let the frames run below reach full wetness and then full
        // dryness.
        Set("WetSurfaces", "WetSeconds", 5f);
        Set("WetSurfaces", "DryMinutes", 0.5f);
        host.Weather("Rain");
        host.Frames(300);
        Assert.True(WeatherDiagnostics.WorldWetness > 0.9f, $"wetness {WeatherDiagnostics.WorldWetness}");
        Material wet = WetMaterial();
        Vector4 v = wet.GetVector("_WO_Wet");
        // Of _WO_Wet, x must match WorldWetness to three places, y must be 1 and w above 0.5; z is
        // not checked.
        Assert.Equal(WeatherDiagnostics.WorldWetness, v.x, 3);
        Assert.Equal(1f, v.y);
        Assert.True(v.w > 0.5f, $"film {v.w}");
        // The expected window is (0, 0, 48, 128): 48 comes from ShelterMapHalf and 128 is the
        // texel count.
        Assert.Equal(new Vector4(0f, 0f, ShelterMapHalf, 128f), wet.GetVector("_WO_ShelterWindow"));
        Assert.Contains(WetBuffers().Single().Commands, c => c.Op == "DrawProcedural");

        host.Weather("Clear");
        host.Frames(1500);
        // Drying must bring wetness to exactly zero and remove the buffer, not merely lower the
        // wetness.
        Assert.Equal(0f, WeatherDiagnostics.WorldWetness);
        Assert.Empty(WetBuffers());
    }

    [Fact]
    public void AForwardCameraGivesOneWarningAndNoWetPass()
    {
        var host = ClearWorld();
        Camera.main.renderingPath = RenderingPath.Forward;
        host.Weather("Rain");
        host.Frames(120);
        // Across 120 rainy frames the warning must appear once, not once per frame.
        Assert.Single(StandInHost.Log, l => l.Contains("[wet] the camera renders Forward, not deferred; wet surfaces are off."));
        Assert.Empty(WetBuffers());
    }

    [Fact]
    public void IndoorsTheWetPassGoesOffAndTheWorldDries()
    {
        var host = ClearWorld();
        host.Weather("Rain");
        host.Frames(60);
        float before = WeatherDiagnostics.WorldWetness;
        Assert.Single(WetBuffers());
        // The player is moved 100 above InteriorHeight, which the test treats as indoors.
        Player.m_localPlayer.transform.position = new Vector3(0f, Character.InteriorHeight + 100f, 0f);
        host.Frames(30);
        Assert.Empty(WetBuffers());
        // Wetness only has to fall here; 30 frames are not expected to dry the world fully.
        Assert.True(WeatherDiagnostics.WorldWetness < before, $"{WeatherDiagnostics.WorldWetness} after {before}");
    }

    [Fact]
    public void ARoofBuiltInTheRainEntersTheShelterMapAndDripsFromItsEdge()
    {
        var host = ClearWorld();
        host.Weather("Rain");
        host.Frames(150);
        // Built after the map has measured the ground here (it measures again only every 30 s).
        var roof = Roof(new Vector3(3f, Ground(3f, 3f) + 3f, 3f));
        float top = roof.bounds.max.y;
        host.Frames(150);
        Assert.True(WeatherDiagnostics.RoofDripsLive > 0, $"drips {WeatherDiagnostics.RoofDripsLive}");
        var map = (Texture2D)WetMaterial().GetTexture("_WO_ShelterMap");
        // The texel of the square at (3, 3): squares are 0.75 m, 128 texels wrap.
        float u = (Mathf.FloorToInt(3f / 0.75f) + 0.5f) / 128f;
        // The red channel must hold the roof's top height, to two places.
        Assert.Equal(top, map.GetPixelBilinear(u, u).r, 2);

        Set("WetSurfaces", "Drips", false);
        // Two frames must be enough to clear every live drip and remove the drip particle system.
        host.Frames(2);
        Assert.Equal(0, WeatherDiagnostics.RoofDripsLive);
        Assert.DoesNotContain(UnityEngine.Object.FindObjectsOfType<ParticleSystem>(), p => p.name == "WeatherOverhaul roof drips");
    }

    [Fact]
    public void RainFillsADipAndThePitSearchFindsItsPuddle()
    {
        var host = DugWorld();
        host.Weather("Rain");
        // Polls because the worker finishes its pit search on an unpredictable frame.
        Assert.True(RunUntil(host, () => PuddleAtDip()), "no puddle in the dip");
        // The count and the array length must agree.
        Assert.Equal(WeatherDiagnostics.Puddles.Length, WeatherDiagnostics.PuddleCount);
        MeshRenderer surface = PuddleRenderer();
        Assert.True(surface.enabled);
        Assert.True(surface.sharedMaterial.GetFloat("_PuddleFill") > 0f);
    }

    [Fact]
    public void ADipDugInTheRainIsSearchedAgainOnceTheGroundSettles()
    {
        var host = ClearWorld();
        host.Weather("Rain");
        // One full search of the undug ground runs first, so no puddle can be at the dip before
        // digging.
        Assert.True(Scanned(host));
        Assert.False(PuddleAtDip());
        Dig(host);
        // The puddle can only appear if the changed heightmap is searched again.
        Assert.True(RunUntil(host, () => PuddleAtDip()), "the dug ground was not searched again");
    }

    [Fact]
    public void PitsUnderARoofOrInAnExcludedBiomeAreDropped()
    {
        var host = DugWorld();
        // The roof, centred at (5, 5) and 4 m square, spans 3..7 on both axes, so it covers the
        // whole dip at 4..6.
        Roof(new Vector3(5f, Ground(5f, 5f) + 3f, 5f));
        host.Weather("Rain");
        Assert.True(Scanned(host));
        Assert.False(PuddleAtDip(), "a puddle under the roof");

        // A fresh world is built, so the roof above plays no part in the biome check.
        host = DugWorld();
        host.Weather("Rain");
        Assert.True(RunUntil(host, () => PuddleAtDip()));
        // The stand-in world's middle is meadows.
        Set("Puddles", "ExcludedBiomes", "Meadows");
        // Changing the setting while the game runs must remove an existing puddle, not just
        // prevent new ones.
        Assert.True(RunUntil(host, () => !PuddleAtDip()), "a puddle in an excluded biome");
    }

    [Fact]
    public void AnUnknownBiomeInExcludedBiomesWarnsAndTheRestStillCount()
    {
        var host = DugWorld();
        Set("Puddles", "ExcludedBiomes", "Atlantis, Meadows");
        // The warning names only Atlantis, and Meadows must still exclude the dip.
        Assert.True(Harness.Logged("[puddles] unknown biomes in ExcludedBiomes ignored: Atlantis"));
        host.Weather("Rain");
        Assert.True(Scanned(host));
        Assert.False(PuddleAtDip(), "Meadows lost with the unknown name");
    }

    [Fact]
    public void AreaBoundsTheWrongWayRoundWarnOnceAndAreSwapped()
    {
        var host = DugWorld();
        // The area bounds are set the wrong way round; after the swap, the dip's puddle must fall
        // between 1 and 100.
        Set("Puddles", "MaxArea", 1f);
        Set("Puddles", "MinArea", 100f);
        host.Weather("Rain");
        Assert.True(RunUntil(host, () => PuddleAtDip()), "the swapped bounds lost the puddle");
        // The warning must appear once across all the frames run.
        Assert.Single(StandInHost.Log, l => l.Contains("[puddles] MinArea 100 is above MaxArea 1; taken the other way round."));
    }

    /// <summary>
    /// 0.75 m squares times 128 texels gives a 96 m span; half of that is 48 m.
    /// </summary>
    private static float ShelterMapHalf => 0.75f * 128 * 0.5f;

    private static void Set<T>(string section, string key, T value) => Harness.Entry<T>(section, key).Value = value;

    /// <summary>
    /// Filtering by name leaves out any other buffers attached at BeforeReflections.
    /// </summary>
    private static CommandBuffer[] WetBuffers() =>
        Camera.main.GetCommandBuffers(CameraEvent.BeforeReflections).Where(b => b.name == WetBuffer).ToArray();

    // The wet surfaces' material, as the recorded wet pass draws it.
    private static Material WetMaterial() =>
        WetBuffers().Single().Commands.Where(c => c.Op == "DrawProcedural").SelectMany(c => c.Args).OfType<Material>().First();

    private static MeshRenderer PuddleRenderer() =>
        UnityEngine.Object.FindObjectsOfType<MeshRenderer>().Single(r => r.name == "WeatherOverhaul Puddles");

    private static float Ground(float x, float z)
    {
        // Fails the test when no heightmap gives a height at this point.
        Assert.True(Heightmap.GetHeight(new Vector3(x, 0f, z), out float h));
        return h;
    }

    // A built roof on the piece layer, 4 m square, centred over this point.
    private static BoxCollider Roof(Vector3 centre)
    {
        var go = new GameObject("Roof") { layer = LayerMask.NameToLayer("piece") };
        go.transform.position = centre;
        var box = go.AddComponent<BoxCollider>();
        // The box is 0.2 thick, so its top lies 0.1 above the centre.
        box.size = new Vector3(4f, 0.2f, 4f);
        go.AddComponent<Piece>();
        return box;
    }

    // A world under a clear sky from its first frame (the game may pick rain for the meadows), with
    // the puddles an earlier world left in the diagnostics cleared.
    private static StandInHost ClearWorld()
    {
        var host = StandInHost.Load(StandInHost.TempRoot());
        host.EnterWorld();
        host.Weather("Clear");
        // Five frames let the clear weather take hold before a test changes it.
        host.Frames(5);
        // WeatherDiagnostics is static, so puddles left by an earlier test would otherwise make
        // PuddleAtDip true too early.
        WeatherDiagnostics.Puddles = new Vector4[0];
        return host;
    }

    private static StandInHost DugWorld()
    {
        var host = ClearWorld();
        Dig(host);
        return host;
    }

    // Digs a 3 x 3 patch of the middle chunk's samples (world 4..6, 4..6) a metre down.
    private static void Dig(StandInHost host)
    {
        var chunk = Heightmap.FindHeightmap(Vector3.zero);
        for (int x = 20; x <= 22; x++)
            for (int z = 20; z <= 22; z++)
                chunk.RaiseGround(x, z, -1f);
        // One frame applies the changed ground before the caller continues.
        host.Frames(1);
    }

    // Until one more pit search has finished.
    private static bool Scanned(StandInHost host)
    {
        // The count is taken before waiting, so a search that has already finished does not count.
        int scans = WeatherDiagnostics.ScanCount;
        return RunUntil(host, () => WeatherDiagnostics.ScanCount > scans);
    }

    private static bool PuddleAtDip() =>
        WeatherDiagnostics.Puddles.Any(p => p.x >= 4f && p.x <= 6f && p.z >= 4f && p.z <= 6f);

    // Frames until done; the pit search runs on a worker, so each few frames give it a moment.
    private static bool RunUntil(StandInHost host, Func<bool> done)
    {
        // Gives up after at most 400 rounds, which is 1200 frames and about 2 s of sleep.
        for (int i = 0; i < 400 && !done(); i++)
        {
            host.Frames(3);
            // Sleeping gives the worker thread real time, which running frames alone does not.
            System.Threading.Thread.Sleep(5);
        }
        // A final check counts a condition met on the last round.
        return done();
    }
}
