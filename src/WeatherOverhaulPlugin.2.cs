/*
 * Awake builds the shared services once, then the modules in a fixed list, then the Harmony
 * patches. Each patch may fail on its own, and a failure only logs what is lost. Update chooses a
 * mode from whether the network and environment exist and whether a player exists. A change of
 * mode first tears down the old mode through LeaveWorld and then enters the new one on the same
 * frame. Each frame then runs in a set order: module refresh, camera pipeline, weather state,
 * module tick, terrain and diagnostics.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;
using UnityEngine.Rendering;

namespace WeatherOverhaul
{
    // Plugin bootstrap. Every frame it decides between menu, world or nothing, builds the
    // weather state and runs the modules.
    [BepInPlugin(Guid, "WeatherOverhaul", Version)]
    [BepInDependency("ru.renvitia.farlands", BepInDependency.DependencyFlags.SoftDependency)]
    public class WeatherOverhaulPlugin : BaseUnityPlugin
    {
        public const string Guid = "ru.renvitia.weatheroverhaul";
        public const string Version = "1.0.5";

        internal static ManualLogSource Log;
        internal static WeatherOverhaulPlugin Instance;

        private ILog _log;
        private CoreConfig _core;
        private SkyConfig _skyConfig;
        private WeatherTuningConfig _tuning;
        private Profiles _profiles;
        private ShaderLibrary _shaders;
        private FramePipeline _pipeline;
        private TerrainGrid _terrain;
        private WeatherStateSource _source;
        private SkyModule _sky;
        private ModuleHost _host;
        private DiagTintPass _diag;
        private Harmony _harmony;

        private enum Mode { None, Menu, World }

        private Mode _mode;
        private readonly MenuSun _menuSun = new MenuSun();
        private MoonKeys _moonKeys;
        private HardwareTier _appliedTier;

        private void Awake()
        {
            Log = Logger;
            Instance = this;

            // With no graphics device there is nothing to draw. Disabling the behaviour stops
            // Update, and no other field is set.
            if (SystemInfo.graphicsDeviceType == GraphicsDeviceType.Null)
            {
                Logger.LogInfo($"WeatherOverhaul {Version}: no graphics device (dedicated server); off.");
                enabled = false;
                return;
            }

            _log = new UnityLog(Logger);
            _moonKeys = new MoonKeys(_log);
            _core = new CoreConfig(Config);
            // The entry itself is handed over, so the patch reads the current setting each time.
            NightLightingPatch.Boost = _core.NightAmbientBoost;
            NightLightingPatch.Log = _log;
            SkyLightingPatch.Log = _log;
            EnvManFogPatch.Log = _log;
            GameSunShafts.Log = _log;
            _profiles = new Profiles(_core);
            _shaders = new ShaderLibrary(_log);
            _pipeline = new FramePipeline();
            _terrain = new TerrainGrid();
            var lightning = new LightningConfig(Config);
            _source = new WeatherStateSource(_log, lightning);
            _skyConfig = new SkyConfig(Config);
            _sky = new SkyModule(_skyConfig, _shaders, _pipeline, _log);
            var puddlesConfig = new PuddlesConfig(Config);
            var modules = new List<IWeatherModule>
            {
                new PuddlesModule(puddlesConfig, _terrain, _shaders, _log),
                _sky,
                new AirModule(new AirConfig(Config), _shaders, _pipeline, _log, _sky),
                new LightningModule(lightning, _shaders, _log, _sky),
                new PrecipitationModule(new PrecipitationConfig(Config), _shaders, _log),
                new SnowCoverModule(new SnowCoverConfig(Config), _shaders, _log),
                new FirefliesModule(new FirefliesConfig(Config), _shaders, _log),
            };
            _tuning = new WeatherTuningConfig(Config, _log);
            // Runs after every config is bound, since it rewrites the puddle turbidity entry and
            // binds the hidden DefaultsVersion entry.
            ConfigDefaults.Adopt(Config, puddlesConfig, _log);
            _host = new ModuleHost(modules, _shaders.IsSupported, _log);
            _diag = new DiagTintPass(_shaders, _pipeline);

            _harmony = new Harmony(Guid);
            Hook(typeof(SetEnvPipeline), "[core]", "the night's light, the sky's light and the modules' fog stay the game's");
            Hook(typeof(BiomeBorderHold), "[core]", "the weather follows the game's biome borders as they are");
            Hook(typeof(GameSunShafts), "[sky]", "the game's sun shafts are drawn as the game draws them");
            WorldChanges.Install(_harmony, _log);
            WorldChanges.TerrainRebuilt += TerrainRebuilt;
            Hook(typeof(ThunderPatch), "[sky]", "its bolts will not light the clouds");

            // Both failure hooks share one set, so each failing handler is logged only once for
            // the life of the plugin.
            var reported = new HashSet<Delegate>();
            Ownership.HandlerFailed += (handler, e) =>
            {
                if (!reported.Add(handler)) return;
                _log.Warn($"[core] an Ownership.Changed handler ({handler.Method.DeclaringType?.FullName}.{handler.Method.Name}) threw "
                    + $"{e.GetType().Name}: {e.Message}; ignored.");
            };
            StormFlashes.HandlerFailed += (handler, e) =>
            {
                if (!reported.Add(handler)) return;
                _log.Warn($"[sky] a StormFlashes.Flashed handler ({handler.Method.DeclaringType?.FullName}.{handler.Method.Name}) threw "
                    + $"{e.GetType().Name}: {e.Message}; ignored.");
            };
            _log.Info($"[core] WeatherOverhaul {Version}: {_profiles.Machine}; detected {_profiles.Detected}, profile {_core.Profile.Value} -> {_profiles.Tier}");
        }

        private void Hook(Type patch, string area, string lost)
        {
            // A failed patch is logged together with what the player loses, and Awake goes on with
            // the remaining hooks.
            try { _harmony.PatchAll(patch); }
            catch (Exception e) { _log.Error($"{area} the game's {patch.Name} target could not be hooked ({e.GetType().Name}: {e.Message}); {lost}."); }
        }

        private void TerrainRebuilt(TerrainChange change)
        {
            if (!change.Heights) return;
            var c = ((Component)change.Chunk).transform.position;
            // The chunk's position is treated as its centre, and half its world width lies on
            // either side. With a width of 64 and a scale of 1, a chunk at x=100 marks 68 to 132.
            float half = change.Chunk.m_width * change.Chunk.m_scale * 0.5f;
            _terrain.MarkTerrainChanged(c.x - half, c.x + half, c.z - half, c.z + half);
        }

        private void Update()
        {
            var player = Player.m_localPlayer;
            var next = WorldPresence.Of(ZNet.instance != null && EnvMan.instance != null, player != null)
                switch
            {
                // With no world present, menu mode is used only when the title screen exists and
                // the MainMenu setting is on.
                Presence.Gone => FejdStartup.instance != null && _skyConfig.MainMenu.Value ? Mode.Menu : Mode.None,
                _ => Mode.World,
            };

            // Leaving an active mode comes first. Going from menu to world passes through None,
            // and the world is entered below on the same frame.
            if (next != _mode && _mode != Mode.None) LeaveWorld();
            if (next == Mode.None) return;

            var tier = _profiles.Tier;
            if (_mode == Mode.None)
            {
                _mode = next;
                // The tier entered with is recorded, so a later profile change goes through
                // ApplyProfile once.
                _appliedTier = tier;
                if (next == Mode.Menu)
                {
                    // The menu scene's fog is captured before the host enters with a filter that
                    // matches just the sky module, so LeaveWorld can restore it.
                    EnvManFogPatch.CaptureScene();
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
            // FailModule is a one-shot request: it is copied to the host and cleared so it applies
            // once.
            if (WeatherDiagnostics.FailModule != null)
            {
                _host.FailNext = WeatherDiagnostics.FailModule;
                WeatherDiagnostics.FailModule = null;
            }
            if (_mode == Mode.Menu) _menuSun.Tick(_skyConfig.MainMenuSun.Value);
            else _moonKeys.Tick(_skyConfig.MoonPhaseKeys.Value, _skyConfig.MoonPhaseKeyPrefix.Value);
            _host.Refresh();
            _pipeline.Tick();
            if (_mode == Mode.World) _tuning.Discover(EnvMan.instance);
            // Weather.Current and SkyLightingPatch.Tune are set before the modules tick, so
            // anything read during the tick sees this frame's state.
            var state = _mode == Mode.Menu ? _source.BuildMenu() : _source.Build(player);
            Weather.Current = state;
            SkyLightingPatch.Tune = state.Tune;
            _host.Tick(state);
            if (player != null) _terrain.Tick(player.transform.position);
            _diag.Tick();

            WeatherDiagnostics.Last = state;
            WeatherDiagnostics.Modules = _host.Status();
            WeatherDiagnostics.Tier = tier;
        }

        private void LeaveWorld()
        {
            // The menu fog and sun are restored only when the mode being left was Menu. The
            // diagnostic pass releases its buffer before the pipeline is cleared.
            PrecipitationPatches.Clear();
            Weather.Current = default;
            var wasMenu = _mode == Mode.Menu;
            _mode = Mode.None;
            _moonKeys.Reset();
            _host.LeaveWorld();
            if (wasMenu)
            {
                EnvManFogPatch.RestoreScene();
                _menuSun.Restore();
            }
            SetEnvPipeline.LeaveWorld();
            GameSunShafts.Stop();
            _terrain.Reset();
            _source.Reset();
            _diag.Off();
            _pipeline.Clear();
        }

        private void OnDestroy()
        {
            // The null-conditional calls cover the case where Awake stopped at the graphics check
            // and never created the pipeline or Harmony.
            if (_mode != Mode.None) LeaveWorld();
            WorldChanges.TerrainRebuilt -= TerrainRebuilt;
            GameSunShafts.Release();
            SetEnvPipeline.LeaveWorld();
            NightLightingPatch.Boost = null;
            _pipeline?.Dispose();
            _harmony?.UnpatchSelf();
        }
    }
}
