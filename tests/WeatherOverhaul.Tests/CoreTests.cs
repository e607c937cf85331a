/*
 * Exercises the plug-in's core after a fresh load into a world: the module host's per-module and
 * master switches and its failure isolation, the quality profile and tier detection, the weather
 * state read from the game, per-weather tuning, the biome border hold and terrain change tracking.
 * Each test builds its own host through Harness.InWorld, changes config entries or world state,
 * and advances frames before asserting, because the plug-in applies changes in its frame loop.
 * AccessTools reflection reaches the private members these checks need: EnvMan.GetBiome, the
 * plug-in's _terrain and the grid's _policy.
 */
using System.Linq;
using BepInEx.Configuration;
using Example;
using HarmonyLib;
using UnityEngine;
using Xunit;

using static WeatherOverhaul.Tests.Harness;

namespace WeatherOverhaul.Tests;

// The module host, the quality profile, the weather state the plug-in reads from the game, and the
// world's joins (biome border hold, terrain changes), each through the started plug-in.
public class CoreTests
{

    /// <summary>
    /// Looks up a module's state by name in WeatherDiagnostics.Modules; First throws if no module
    /// has that name, so a misspelt name fails the test instead of yielding a default state.
    /// </summary>
    private static ModuleState State(string module) =>
        WeatherDiagnostics.Modules.First(m => m.Name == module).State;

    [Fact]
    public void TheMasterSwitchAndEachModulesSwitchTurnThemOffLive()
    {
        var host = Harness.InWorld();
        Assert.All(WeatherDiagnostics.Modules, m => Assert.Equal(ModuleState.Running, m.State));
        Assert.NotEqual(OwnershipFlags.None, Ownership.Current);

        // Config changes take effect on later frames, so two frames pass before checking; Sky
        // still Running shows that one module's switch leaves the others alone.
        Entry<bool>("Puddles", "Enabled").Value = false;
        host.Frames(2);
        Assert.Equal(ModuleState.Off, State("Puddles"));
        Assert.Equal(ModuleState.Running, State("Sky"));

        // The master switch must stop every module and release every ownership flag, which
        // Ownership.Current being None confirms.
        Entry<bool>("General", "Enabled").Value = false;
        host.Frames(2);
        Assert.All(WeatherDiagnostics.Modules, m => Assert.NotEqual(ModuleState.Running, m.State));
        Assert.Equal(OwnershipFlags.None, Ownership.Current);
    }

    [Fact]
    public void AFailingModuleIsIsolatedAndTriedAgainOnTheNextWorld()
    {
        var host = Harness.InWorld();
        // FailModule makes the named module fail on its next tick; the other modules must keep
        // running, so a failure stays inside its own module.
        WeatherDiagnostics.FailModule = "Lightning";
        host.Frames(3);
        Assert.Equal(ModuleState.Failed, State("Lightning"));
        Assert.All(WeatherDiagnostics.Modules.Where(m => m.Name != "Lightning"), m => Assert.Equal(ModuleState.Running, m.State));

        // Leaving and re-entering the world resets the failed state, and Lightning runs again in
        // the new world.
        host.LeaveWorld();
        host.Frames(2);
        host.EnterWorld();
        host.Frames(3);
        Assert.Equal(ModuleState.Running, State("Lightning"));
    }

    [Fact]
    public void TheProfileFollowsTheSettingLiveAndDetectionTakesTheWeakestPart()
    {
        var host = Harness.InWorld();
        Entry<ProfileSetting>("General", "Profile").Value = ProfileSetting.High;
        host.Frames(2);
        Assert.True(Harness.Logged("[core] profile now High"));
        Assert.Equal(HardwareTier.High, WeatherDiagnostics.Tier);

        // With the 12000/32000/8 inputs, flipping the last argument from false to true drops Ultra
        // to Low, while the smaller 8192/16384/4 inputs give Medium.
        Assert.Equal(HardwareTier.Medium, HardwareTiers.Detect(8192, 16384, 4, false));
        Assert.Equal(HardwareTier.Ultra, HardwareTiers.Detect(12000, 32000, 8, false));
        Assert.Equal(HardwareTier.Low, HardwareTiers.Detect(12000, 32000, 8, true));
        // An explicit profile overrides the detected tier, while Custom falls back to the detected
        // one.
        Assert.Equal(HardwareTier.Ultra, HardwareTiers.Resolve(ProfileSetting.Ultra, HardwareTier.Low));
        Assert.Equal(HardwareTier.Low, HardwareTiers.Resolve(ProfileSetting.Custom, HardwareTier.Low));
    }

    [Fact]
    public void TheWeatherStateComesFromTheGameForcedOrBlended()
    {
        var host = Harness.InWorld();
        // A forced environment reports full rain and sets Forced.
        host.Force("ThunderStorm");
        host.Frames(3);
        Assert.Equal("ThunderStorm", Weather.Current.Environment);
        Assert.Equal(1f, Weather.Current.Rain);
        Assert.True(Weather.Current.Forced);

        // The game itself moves on from clear to rain in the next period: the state blends.
        host.Force(null);
        StandInHost.Offer("Clear");
        // Moving past two environment periods lets the game pick the offered Clear, and 90 frames
        // let that blend finish; the third period with Rain offered and only 20 frames catches the
        // state mid-blend, so Transition and Rain both lie strictly between 0 and 1.
        host.WorldTime(EnvMan.instance.m_environmentDuration * 2 + 1);
        host.Frames(90);
        Assert.Equal("Clear", Weather.Current.Environment);
        StandInHost.Offer("Rain");
        host.WorldTime(EnvMan.instance.m_environmentDuration * 3 + 1);
        host.Frames(20);
        var s = Weather.Current;
        Assert.False(s.Forced);
        Assert.Equal("Rain", s.Environment);
        Assert.Equal("Clear", s.FromEnvironment);
        Assert.InRange(s.Transition, 0.01f, 0.99f);
        Assert.InRange(s.Rain, 0.01f, 0.99f);
    }

    [Fact]
    public void EachWeatherGetsItsOwnTuningThatReachesTheState()
    {
        var host = Harness.InWorld();
        // The per-weather entries are created at load, which the log confirms before one of them
        // is set.
        Assert.True(Harness.Logged("[core] per-weather settings for "));
        Entry<float>("Weathers", "Rain - Light").Value = 2f;
        host.Weather("Rain");
        host.Frames(3);
        // The tuned Light value must reach Weather.Current.Tune once Rain is the weather, compared
        // to three decimals.
        Assert.Equal(2f, Weather.Current.Tune.Light, 3);
    }

    [Fact]
    public void NearTheOldBiomesBorderItsSectorIsKept()
    {
        var host = Harness.InWorld();
        var player = Player.m_localPlayer.transform;
        var env = EnvMan.instance;
        // GetBiome is private on EnvMan, so it is invoked through reflection with no arguments to
        // get the sector the game itself uses.
        var get = AccessTools.Method(typeof(EnvMan), "GetBiome");
        var start = (BiomeSector)get.Invoke(env, null);
        // Walk east until the game's own sector changes, then step back to within the hold.
        var at = player.position;
        BiomeSector other = null;
        // Steps one unit east at a time, up to 4000 units, until WorldGenerator reports a
        // different sector, then places the player one unit past that change.
        for (int i = 1; i < 4000 && other == null; i++)
        {
            var p = at + new Vector3(i, 0f, 0f);
            var sector = WorldGenerator.instance.GetBiomeSector(p, false);
            if (sector != start) { other = sector; player.position = p + new Vector3(1f, 0f, 0f); }
        }
        Assert.NotNull(other);
        // Just past the border GetBiome still returns the starting sector because of the hold, and
        // 20 more units east break it.
        Assert.Same(start, get.Invoke(env, null));
        player.position += new Vector3(20f, 0f, 0f);
        Assert.NotSame(start, get.Invoke(env, null));
    }

    [Fact]
    public void ARegeneratedHeightmapMarksTheTerrainGrid()
    {
        var host = Harness.InWorld();
        // _terrain and the grid's _policy are private, so both are read through reflection.
        var terrain = (TerrainGrid)AccessTools.Field(typeof(WeatherOverhaulPlugin), "_terrain").GetValue(host.Plugin);
        var policy = AccessTools.Field(typeof(TerrainGrid), "_policy").GetValue(terrain);
        // Demand asks for a snapshot, and one frame produces it.
        terrain.Demand();
        host.Frames(1);
        Assert.NotNull(terrain.Snapshot);
        var chunk = Heightmap.FindHeightmap(Player.m_localPlayer.transform.position);
        // Raising the ground regenerates the heightmap; two frames later the policy's private
        // _dirty flag must be set.
        chunk.RaiseGround(3, 3, 1f);
        host.Frames(2);
        Assert.True((bool)AccessTools.Field(policy.GetType(), "_dirty").GetValue(policy));
    }
}
