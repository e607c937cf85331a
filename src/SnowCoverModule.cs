/*
 * Snow cover as a weather module. Enable hooks the world-change events through SnowCoverPatches,
 * and Tick builds the snow surfaces lazily once the player is in the world and not indoors or
 * teleporting. While they exist it rescans every two seconds and updates each frame, and terrain
 * or rock changes pull the next scan forward. A failure in Tick stops and restarts the snow at
 * most three times per minute before being rethrown. The scene index and buffers outlive Stop and
 * are dropped only by Disable.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace WeatherOverhaul;

/// <summary>The snow covering the mountains: a layer over the terrain, rounded over the ground,
/// thinning out at the snow's edge pixel by pixel, caps over the rocks, sparkling in the sun.</summary>
internal sealed class SnowCoverModule : IWeatherModule {
    internal const string SurfaceShader = "Hidden/WeatherOverhaul/SnowSurface";
    internal const string SupportShader = "Hidden/WeatherOverhaul/SnowSupport";
    /// <summary>
    /// Both shaders are reported as required by this module.
    /// </summary>
    public string[] ShadersRequired { get; } = { SurfaceShader, SupportShader };

    private readonly SnowCoverConfig _cfg;
    private readonly ShaderLibrary _shaders;
    private readonly ILog _log;
    private const int RestartsPerMinute = 3;
    private int _restarts;
    private SnowCapGeometry.Workspace _capBuffers;
    private TerrainSnow.Buffers _terrainBuffers;
    private SnowSurfaces _surfaces;
    private float _nextScan;
    /// <summary>
    /// Negative infinity makes the first failure open a new window.
    /// </summary>
    private float _restartWindow = float.NegativeInfinity;
    private readonly SnowSceneIndex _scene = new();
    private bool _capsAllowed = true;

    public SnowCoverModule(SnowCoverConfig cfg, ShaderLibrary shaders, ILog log) { _cfg = cfg; _shaders = shaders; _log = log; }

    public string Name => "SnowCover";
    public bool ConfigEnabled => _cfg.Enabled.Value;
    public OwnershipFlags Owns => OwnershipFlags.Snow;

    internal bool Active => _surfaces != null;
    internal int SurfaceCount => _surfaces?.Count ?? 0;
    internal int CapCount => _surfaces?.CapCount ?? 0;
    internal int TerrainCount => _surfaces?.TerrainCount ?? 0;
    internal int IndexedRockCount => _scene.Count;
    internal float MaxColliderDifference => _surfaces?.MaxColliderDifference ?? 0f;

    public void Enable() => SnowCoverPatches.Attach(this);
    public void Disable() { SnowCoverPatches.Detach(); Stop(); _scene.Clear(); _capBuffers = null; _terrainBuffers = null; }
    public void ApplyProfile(HardwareTier tier) => _capsAllowed = tier != HardwareTier.Low;

    public void Tick(in WeatherState s) {
        SnowCoverPatches.Failure.ThrowIfFailed("a world change handler");
        var player = Player.m_localPlayer;
        var camera = Camera.main;
        // Leaving the world or losing the camera tears the snow down; the next Tick in the world
        // builds it again.
        if (!s.InWorld || camera == null) { Stop(); return; }
        // Without a local player, the camera position stands in for interior checks and scanning.
        var where = player != null ? player.transform.position : camera.transform.position;
        if (player != null ? player.IsTeleporting() || player.InInterior() : Character.InInterior(where)) { Stop(); return; }
        try {
            _scene.Update();
            if (_surfaces == null) {
                // The buffers survive Stop and are reused by the next build; Disable releases
                // them.
                _surfaces = new SnowSurfaces(_shaders, _scene, _capBuffers ??= new SnowCapGeometry.Workspace(),
                    _terrainBuffers ??= new TerrainSnow.Buffers());
                // A zero time makes the new surfaces scan on this same tick.
                _nextScan = 0f;
                PrecipitationSurface.Height = GroundSurface;
            }
            _surfaces.CapsAllowed = _capsAllowed && _cfg.RockCaps.Value;
            // Scans run on unscaled time, so pausing or slowing game time does not change their
            // two-second pace.
            if (Time.unscaledTime >= _nextScan) { _surfaces.Scan(where); _nextScan = Time.unscaledTime + 2f; }
            _surfaces.Update(where);
        } catch (System.Exception e) {
            // Past the restart budget the exception leaves Tick unchanged.
            if (!Restart(e)) throw;
        }
    }

    /// <summary>The broken module steps aside for a bounded restart: purged pools, fresh scan,
    /// fading snow back in; a build that keeps failing survives to the descriptor's disable.</summary>
    private bool Restart(System.Exception e) {
        var now = Time.unscaledTime;
        // Failures at 0, 10 and 20 seconds restart; a fourth at 30 is rethrown; a failure after 60
        // seconds opens a new window.
        if (now - _restartWindow > 60f) { _restartWindow = now; _restarts = 0; }
        if (++_restarts > RestartsPerMinute) return false;
        _log?.Warn($"[snow] the snow's build failed; it starts over: {e}");
        Stop();
        _scene.Clear();
        return true;
    }

    /// <summary>The surface the module draws, where the influence model agrees and lifts the snow;
    /// the game's collider (with its fallback) everywhere else.</summary>
    private float GroundSurface(Vector3 position, float colliderHeight) =>
        _surfaces == null ? colliderHeight : _surfaces.GroundSurface(position, colliderHeight);

    private void Stop() {
        // The hook is cleared only while it is still this module's, so another surface provider
        // installed later is left in place.
        if (PrecipitationSurface.Height == GroundSurface) PrecipitationSurface.Height = null;
        _surfaces?.Dispose();
        _surfaces = null;
        _nextScan = 0f;
    }

    internal void TerrainChanged(Heightmap chunk, bool heights) {
        if (_surfaces == null) return;
        _surfaces.TerrainChanged(chunk, heights);
        // Min keeps a scan that was already due sooner from being postponed.
        _nextScan = Mathf.Min(_nextScan, Time.unscaledTime + 0.5f);
    }

    internal void BeforeRockRebuild(MineRock5 rock) {
        // The index is told before the active check, so it stays current even while no surfaces
        // exist.
        _scene.Enqueue(rock.GetComponentInParent<ZNetView>());
        if (_surfaces == null) return;
        if (_surfaces.BeforeRockRebuild(rock.GetComponent<MeshRenderer>())) _nextScan = Mathf.Min(_nextScan, Time.unscaledTime + 0.5f);
    }

    internal void InstanceAdded(ZNetView view) => _scene.Enqueue(view);
    internal void InstanceRemoved(ZNetView view) => _scene.Remove(view);
}

/// <summary>
/// Routes world-change events to the attached module. The handlers are built once as static fields,
/// so the same delegates that were added can be removed again, and each is wrapped by
/// Failure.Guard; Tick calls ThrowIfFailed on Failure every frame.
/// </summary>
internal static class SnowCoverPatches {
    internal static SnowCoverModule Module { get; private set; }
    internal static readonly HandlerFailure Failure = new();
    private static void TerrainRebuilt(TerrainChange change) => Module?.TerrainChanged(change.Chunk, change.Heights);
    /// <summary>
    /// An unloading chunk is passed on as a height change.
    /// </summary>
    private static void TerrainUnloading(Heightmap chunk) => Module?.TerrainChanged(chunk, true);
    private static void RockRebuilding(MineRock5 rock) => Module?.BeforeRockRebuild(rock);
    private static void InstanceAdded(ZNetView view) => Module?.InstanceAdded(view);
    private static void InstanceRemoving(ZNetView view) => Module?.InstanceRemoved(view);
    private static readonly System.Action<TerrainChange> OnTerrainRebuilt = Failure.Guard<TerrainChange>(TerrainRebuilt);
    private static readonly System.Action<Heightmap> OnTerrainUnloading = Failure.Guard<Heightmap>(TerrainUnloading);
    private static readonly System.Action<MineRock5> OnRockRebuilding = Failure.Guard<MineRock5>(RockRebuilding);
    private static readonly System.Action<ZNetView> OnInstanceAdded = Failure.Guard<ZNetView>(InstanceAdded);
    private static readonly System.Action<ZNetView> OnInstanceRemoving = Failure.Guard<ZNetView>(InstanceRemoving);

    public static void Attach(SnowCoverModule module) {
        // Detaching first keeps a repeated Attach from subscribing each handler twice.
        Detach(); Module = module;
        Failure.Clear();
        WorldChanges.TerrainRebuilt += OnTerrainRebuilt;
        WorldChanges.TerrainUnloading += OnTerrainUnloading;
        WorldChanges.RockRebuilding += OnRockRebuilding;
        WorldChanges.InstanceAdded += OnInstanceAdded;
        WorldChanges.InstanceRemoving += OnInstanceRemoving;
    }

    public static void Detach() {
        Module = null;
        WorldChanges.TerrainRebuilt -= OnTerrainRebuilt;
        WorldChanges.TerrainUnloading -= OnTerrainUnloading;
        WorldChanges.RockRebuilding -= OnRockRebuilding;
        WorldChanges.InstanceAdded -= OnInstanceAdded;
        WorldChanges.InstanceRemoving -= OnInstanceRemoving;
    }
}
