/*
 * Binds the snow switches and runs snow cover as a weather module. Each tick stops the snow when
 * the player is out of the world, indoors or teleporting. Otherwise it makes SnowSurfaces when
 * needed, with buffers kept across restarts, and installs GroundSurface as the precipitation
 * height hook. It rescans every 2 seconds and updates every tick. World change handlers feed the
 * scene index and bring the next scan forward, and exceptions restart the build up to three times
 * per minute before being rethrown.
 */
using System;
using UnityEngine;

namespace WeatherOverhaul;

internal sealed class SnowCoverConfig
{
	const string S = "SnowCover";
	public readonly BepInEx.Configuration.ConfigEntry<bool> Enabled, RockCaps;
	public SnowCoverConfig(BepInEx.Configuration.ConfigFile cfg)
	{
		Enabled = ConfigLayout.BindListed(cfg, S, "Enabled", true, "Snow lying over the mountains' ground as a layer of its own: rounded over the terrain, thinning out to the native ground at the snow's edge pixel by pixel, cleared where the ground is dug or paved, sparkling in the sun. Off: the game's own snow.");
		RockCaps = ConfigLayout.BindListed(cfg, S, "RockCaps", true, "Snow caps on the mountains' rocks, shaped to each rock's top. Off on the Low profile.");
	}
}

// Snow that lies as a layer of its own over the mountains' ground, with caps on the rocks (`RockSnowCap`).
// The surfaces are rescanned around the player every two seconds, sooner after the terrain or a rock changes;
// a failing build starts over a few times a minute before the failure is let through.
internal sealed class SnowCoverModule : IWeatherModule
{
	internal const string SurfaceShader = "Hidden/WeatherOverhaul/SnowSurface";
	internal const string SupportShader = "Hidden/WeatherOverhaul/SnowSupport";
	readonly SnowCoverConfig _cfg;
	readonly ShaderLibrary _shaders;
	readonly ILog _log;
	const int RestartsPerMinute = 3;
	int _restarts;
	SnowCapGeometry.Workspace _capBuffers;
	TerrainSnow.Buffers _terrainBuffers;
	SnowSurfaces _surfaces;
	float _nextScan;
	/// <summary>
	/// Starts at negative infinity so the first failure always opens a new window.
	/// </summary>
	float _restartWindow = float.NegativeInfinity;
	readonly SnowSceneIndex _scene = new SnowSceneIndex();
	/// <summary>
	/// Set by ApplyProfile; the Low tier turns rock caps off whatever the config says.
	/// </summary>
	bool _capsAllowed = true;

	public string[] ShadersRequired { get; } = new[] { SurfaceShader, SupportShader };

	public SnowCoverModule(SnowCoverConfig cfg, ShaderLibrary shaders, ILog log)
	{
		_cfg = cfg;
		_shaders = shaders;
		_log = log;
	}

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

	public void Disable()
	{
		SnowCoverPatches.Detach();
		Stop();
		_scene.Clear();
		// Only Disable drops the buffers; Stop and Restart keep them for the next SnowSurfaces.
		_capBuffers = null;
		_terrainBuffers = null;
	}

	public void ApplyProfile(HardwareTier tier) => _capsAllowed = tier != HardwareTier.Low;

	public void Tick(in WeatherState s)
	{
		// This runs before the try, so anything it throws skips the restart count.
		SnowCoverPatches.Failure.ThrowIfFailed("a world change handler");
		var player = Player.m_localPlayer;
		var camera = Camera.main;
		if (!s.InWorld || camera == null)
		{
			Stop();
			return;
		}
		// Without a player, the camera's position stands in as the scan centre.
		var position = player != null ? player.transform.position : camera.transform.position;
		if ((player != null && player.IsTeleporting()) || (player != null ? player.InInterior() : Character.InInterior(position)))
		{
			Stop();
			return;
		}
		try
		{
			_scene.Update();
			if (_surfaces == null)
			{
				_surfaces = new SnowSurfaces(_shaders, _scene, _capBuffers ??= new SnowCapGeometry.Workspace(), _terrainBuffers ??= new TerrainSnow.Buffers());
				// Zero makes the scan run in this same tick.
				_nextScan = 0f;
				PrecipitationSurface.Height = GroundSurface;
			}
			_surfaces.CapsAllowed = _capsAllowed && _cfg.RockCaps.Value;
			if (Time.unscaledTime >= _nextScan)
			{
				_surfaces.Scan(position);
				_nextScan = Time.unscaledTime + 2f;
			}
			_surfaces.Update(position);
		}
		catch (Exception e)
		{
			// Once the restart count is used up, the exception goes to the caller unchanged.
			if (!Restart(e)) throw;
		}
	}

	bool Restart(Exception e)
	{
		var now = Time.unscaledTime;
		// Failures at 0, 10 and 20 s each restart; a fourth at 30 s is rethrown, and a failure at
		// 70 s opens a new window.
		if (now - _restartWindow > 60f)
		{
			_restartWindow = now;
			_restarts = 0;
		}
		if (++_restarts > RestartsPerMinute) return false;
		_log?.Warn($"[snow] the snow's build failed; it starts over: {e}");
		Stop();
		// Clearing the index makes the rebuild start from a fresh scene.
		_scene.Clear();
		return true;
	}

	float GroundSurface(Vector3 position, float colliderHeight)
		=> _surfaces == null ? colliderHeight : _surfaces.GroundSurface(position, colliderHeight);

	void Stop()
	{
		// The hook is cleared only while it is still this module's: delegate equality compares
		// target and method, so another hook is left in place.
		if (PrecipitationSurface.Height == (Func<Vector3, float, float>)GroundSurface)
			PrecipitationSurface.Height = null;
		_surfaces?.Dispose();
		_surfaces = null;
		_nextScan = 0f;
	}

	internal void TerrainChanged(Heightmap chunk, bool heights)
	{
		if (_surfaces == null) return;
		_surfaces.TerrainChanged(chunk, heights);
		// Taking the minimum brings the scan to within 0.5 s but never delays one already due
		// sooner.
		_nextScan = Mathf.Min(_nextScan, Time.unscaledTime + 0.5f);
	}

	internal void BeforeRockRebuild(MineRock5 rock)
	{
		// Enqueued even while inactive, so the index stays current for the next start.
		_scene.Enqueue(rock.GetComponentInParent<ZNetView>());
		if (_surfaces == null) return;
		if (_surfaces.BeforeRockRebuild(rock.GetComponent<MeshRenderer>()))
			_nextScan = Mathf.Min(_nextScan, Time.unscaledTime + 0.5f);
	}

	internal void InstanceAdded(ZNetView view) => _scene.Enqueue(view);

	internal void InstanceRemoved(ZNetView view) => _scene.Remove(view);
}
