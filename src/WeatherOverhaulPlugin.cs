/*
 * Runs the weather modules inside the game as a BepInEx plugin. Awake builds the shared config,
 * shaders, frame pipeline, terrain grid and weather source, gives the modules to a host, and hooks
 * the game's methods one patch at a time. Each Update works out whether the title screen, a world
 * or nothing is active, and enters or leaves that mode. It then refreshes the host, builds one
 * weather state and ticks the modules with it. Leaving a mode resets each shared service, and
 * OnDestroy leaves any open mode before it unhooks everything.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using BepInEx;
using BepInEx.Logging;
using BrateRix.Shared;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.SceneManagement;

namespace WeatherOverhaul;

[BepInPlugin(Guid, "WeatherOverhaul", Version)]
[BepInDependency("ru.renvitia.farlands", BepInDependency.DependencyFlags.SoftDependency)]
public class WeatherOverhaulPlugin : BaseUnityPlugin
{
	public const string Guid = "ru.renvitia.weatheroverhaul";
	public const string Version = "1.2.0";

	internal static ManualLogSource Log;
	internal static WeatherOverhaulPlugin Instance;
	private ILog _log;
	private CoreConfig _core;
	private Profiles _profiles;
	private ShaderLibrary _shaders;
	private FramePipeline _pipeline;
	private TerrainGrid _terrain;
	private WeatherStateSource _source;
	private ModuleHost _host;
	private DiagTintPass _diag;
	private HarmonyLib.Harmony _harmony;
	private SkyConfig _skyConfig;
	private WeatherTuningConfig _tuning;
	private SkyModule _sky;
	private readonly MenuSun _menuSun = new MenuSun();
	private Mode _mode = Mode.None;
	private MoonKeys _moonKeys;
	private HardwareTier _appliedTier;

	/// <summary>
	/// True only after Awake has built the core config and its Enabled entry is on; being static,
	/// it lets patches such as the biome hold check it without a reference.
	/// </summary>
	internal static bool On => Instance != null && Instance._core != null && Instance._core.Enabled.Value;

	/// <summary>
	/// None means no session is entered; because Update leaves the current mode whenever the wanted
	/// one differs, Menu and World are never open together.
	/// </summary>
	private enum Mode { None, Menu, World }

	private void Awake()
	{
		Log = base.Logger;
		Instance = this;
		// Without a device the component disables itself before anything below is built, so Unity
		// stops calling Update, and OnDestroy relies on its null-conditional calls.
		if (SystemInfo.graphicsDeviceType == UnityEngine.Rendering.GraphicsDeviceType.Null)
		{
			base.Logger.LogInfo($"WeatherOverhaul {Version}: no graphics device (dedicated server); off.");
			enabled = false;
			return;
		}
		_log = new UnityLog(base.Logger);
		_moonKeys = new MoonKeys(_log);
		_core = new CoreConfig(Config);
		NightLightingPatch.Boost = _core.NightAmbientBoost;
		NightLightingPatch.Log = _log;
		SkyLightingPatch.Log = _log;
		FrontLightingPatch.Log = _log;
		EnvManFogPatch.Log = _log;
		GameSunShafts.Log = _log;
		_profiles = new Profiles(_core);
		_shaders = new ShaderLibrary(_log);
		_pipeline = new FramePipeline();
		_terrain = new TerrainGrid();
		LightningConfig lightning = new LightningConfig(Config);
		_source = new WeatherStateSource(_log, lightning);
		_skyConfig = new SkyConfig(Config);
		AirConfig air = new AirConfig(Config, _log);
		// Kept in a field for the menu filter and the end-of-frame signal, and also passed to the
		// air and lightning modules that depend on it.
		SkyModule sky = _sky = new SkyModule(_skyConfig, air.VanillaFogColour, _shaders, _pipeline, _log);
		PuddlesConfig puddles = new PuddlesConfig(Config);
		List<IWeatherModule> modules = new List<IWeatherModule>
		{
			new PuddlesModule(puddles, _terrain, _shaders, _log),
			sky,
			new AirModule(air, _shaders, _pipeline, _log, sky),
			new LightningModule(lightning, _shaders, _log, sky),
			new PrecipitationModule(new PrecipitationConfig(Config), _shaders, _log),
			new WetSurfacesModule(new WetSurfacesConfig(Config), _shaders, _pipeline, _log),
			new SnowCoverModule(new SnowCoverConfig(Config), _shaders, _log),
			new FirefliesModule(new FirefliesConfig(Config), _shaders, _log)
		};
		_tuning = new WeatherTuningConfig(Config, _log);
		ConfigDefaults.Adopt(Config, _core, puddles, _skyConfig, air, _log);
		SettingsHub.Offer(SettingsBridge.Describe(Config, _tuning, air));
		_host = new ModuleHost(modules, _shaders.IsSupported, _log);
		_diag = new DiagTintPass(_shaders, _pipeline);
		_harmony = new HarmonyLib.Harmony(Guid);
		// Each patch is its own failure site: the game's method moving must not take down the rest of
		// the plugin.
		Hook(typeof(SetEnvPipeline), "[core]", "the night's light, the sky's light and the modules' fog stay the game's");
		Hook(typeof(BiomeBorderHold), "[core]", "the weather follows the game's biome borders as they are");
		Hook(typeof(GameSunShafts), "[sky]", "the game's sun shafts are drawn as the game draws them");
		WorldChanges.Install(_harmony, _log);
		WorldChanges.TerrainRebuilt += TerrainRebuilt;
		Hook(typeof(ThunderPatch), "[sky]", "its bolts will not light the clouds");
		// A throwing handler must not go unrecorded. Reported once per handler, so a handler that
		// throws every frame cannot flood the log.
		HashSet<Delegate> reported = new HashSet<Delegate>();
		Ownership.HandlerFailed += (handler, e) =>
		{
			if (reported.Add(handler)) _log.Warn($"[core] an Ownership.Changed handler ({handler.Method.DeclaringType?.FullName}.{handler.Method.Name}) threw {e.GetType().Name}: {e.Message}; ignored.");
		};
		StormFlashes.HandlerFailed += (handler, e) =>
		{
			if (reported.Add(handler)) _log.Warn($"[sky] a StormFlashes.Flashed handler ({handler.Method.DeclaringType?.FullName}.{handler.Method.Name}) threw {e.GetType().Name}: {e.Message}; ignored.");
		};
		_log.Info($"[core] WeatherOverhaul {Version}: {_profiles.Machine}; detected {_profiles.Detected}, profile {_core.Profile.Value} -> {_profiles.Tier}");
	}

	/// <summary>
	/// Patches one class; a failure is logged with the area and what is lost, then returns, so the
	/// next Hook still runs.
	/// </summary>
	private void Hook(Type patch, string area, string lost)
	{
		try { _harmony.PatchAll(patch); }
		catch (Exception e) { _log.Error($"{area} the game's {patch.Name} target could not be hooked ({e.GetType().Name}: {e.Message}); {lost}."); }
	}

	/// <summary>
	/// Only height changes matter here. The code treats the chunk position as its centre and half
	/// its world width as the reach: a width of 64 at scale 1 marks 32 on either side in x and z.
	/// </summary>
	private void TerrainRebuilt(TerrainChange change)
	{
		if (!change.Heights) return;
		Vector3 p = change.Chunk.transform.position;
		float half = change.Chunk.m_width * change.Chunk.m_scale * 0.5f;
		_terrain.MarkTerrainChanged(p.x - half, p.x + half, p.z - half, p.z + half);
	}

	private void Start()
	{
		SettingsHub.Elect();
		StartCoroutine(EndOfFrames());
	}

	// Tells the sky module each time a frame has finished rendering, whatever scene is loaded.
	private IEnumerator EndOfFrames()
	{
		WaitForEndOfFrame end = new WaitForEndOfFrame();
		while (true)
		{
			yield return end;
			_sky?.FrameEnded();
		}
	}

	private void Update()
	{
		Player player = Player.m_localPlayer;
		Presence presence = WorldPresence.Of(ZNet.instance != null && EnvMan.instance != null, player != null);
		bool menuScene = FejdStartup.instance != null;
		// At the title screen with presence Gone and the main-menu sky on, this gives Menu; any
		// presence other than Gone gives World; turning Enabled off gives None.
		bool wanted = _core.Enabled.Value && (presence != Presence.Gone
			|| (menuScene && _skyConfig.MainMenu.Value));
		Mode mode = wanted ? (presence == Presence.Gone ? Mode.Menu : Mode.World) : Mode.None;
		// Any change of mode, including to None, first leaves the old one, so Menu to World passes
		// through None and is entered again below.
		if (mode != _mode && _mode != Mode.None) LeaveWorld();
		if (mode == Mode.None) return;

		HardwareTier tier = _profiles.Tier;
		if (_mode == Mode.None)
		{
			_mode = mode;
			_appliedTier = tier;
			// Before the host ticks: the fog assets are captured on the first tick, so the baseline has to
			// be there before it.
			if (mode == Mode.Menu)
			{
				// First, so the region the menu's fog paints over is captured before the clouds step or the
				// fog refresh touches it.
				EnvManFogPatch.CaptureScene();
				// In the menu only the sky module enters, picked by reference.
				_host.EnterWorld(tier, m => ReferenceEquals(m, _sky));
			}
			else _host.EnterWorld(tier);
		}
		else if (tier != _appliedTier)
		{
			_appliedTier = tier;
			_host.ApplyProfile(tier);
			_log.Info($"[core] profile now {tier}");
		}
		_host.OwnershipOverride = WeatherDiagnostics.OwnershipOverride;
		// A request to fail a module is handed to the host once and cleared, so it affects a
		// single tick.
		if (WeatherDiagnostics.FailModule != null) { _host.FailNext = WeatherDiagnostics.FailModule; WeatherDiagnostics.FailModule = null; }
		if (_mode == Mode.Menu) _menuSun.Tick(_skyConfig.MainMenuSun.Value);
		else _moonKeys.Tick(_skyConfig.MoonPhaseKeys.Value, _skyConfig.MoonPhaseKeyPrefix.Value); // out of the sim, before the game's GetSkyColor
		_host.Refresh();
		_pipeline.Tick();
		if (_mode == Mode.World) _tuning.Discover(EnvMan.instance);
		// One state per frame is published to Weather.Current and the diagnostics, its tuning goes
		// to the sky lighting patch, and every module receives it by readonly reference.
		WeatherState state = _mode == Mode.Menu ? _source.BuildMenu() : _source.Build(player);
		Weather.Current = state;
		SkyLightingPatch.Tune = state.Tune;
		_host.Tick(in state);
		// The terrain grid follows the player only, so in the menu it does not move.
		if (player != null) _terrain.Tick(player.transform.position);
		_diag.Tick();
		WeatherDiagnostics.Last = state;
		WeatherDiagnostics.Modules = _host.Status();
		WeatherDiagnostics.Tier = tier;
	}

	/// <summary>
	/// Clears the weather first, notes whether the menu was open before _mode is reset, lets the
	/// modules leave, restores the title scene if needed, then resets each shared service so the
	/// next entry starts clean.
	/// </summary>
	private void LeaveWorld()
	{
		PrecipitationPatches.Clear();
		Weather.Current = default;
		bool menu = _mode == Mode.Menu;
		_mode = Mode.None;
		_moonKeys.Reset();
		_host.LeaveWorld();
		if (menu)
		{
			// The title scene's fog and sun, back as they were captured.
			EnvManFogPatch.RestoreScene();
			_menuSun.Restore();
		}
		SetEnvPipeline.LeaveWorld();
		GameSunShafts.Stop();
		_terrain.Reset();
		_source.Reset();
		_diag.Off();
		_pipeline.Clear();
		WeatherDiagnostics.Modules = _host.Status();
	}

	/// <summary>
	/// Leaves any open mode before the pipeline is disposed and the patches are removed;
	/// SetEnvPipeline.LeaveWorld also runs here when no mode was open.
	/// </summary>
	private void OnDestroy()
	{
		if (_mode != Mode.None) LeaveWorld();
		WorldChanges.TerrainRebuilt -= TerrainRebuilt;
		GameSunShafts.Release();
		SetEnvPipeline.LeaveWorld();
		NightLightingPatch.Boost = null;
		_pipeline?.Dispose();
		_harmony?.UnpatchSelf();
	}
}
