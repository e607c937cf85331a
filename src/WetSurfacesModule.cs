/*
 * Darkens and glosses the deferred gbuffer where rain has fallen, driven by a wetness value
 * stepped each tick from the rain amount. Tick decides whether the effect can run and feeds the
 * wetness model. On first need it builds the material, shelter map, movers and command buffer,
 * then updates their inputs and attaches the buffer. A pre-cull hook re-records the buffer for the
 * pipeline's camera each frame, before reflections. Roof drips are a separate object that exists
 * only while drips are wanted. Disable calls Stop, which releases everything, and the next Tick
 * rebuilds it.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;

namespace WeatherOverhaul;

/// Rain wets what it falls on: ground, terrain, rocks, buildings and characters darken by what
/// they are made of and gleam while it rains; the gleam goes within seconds once the rain stops,
/// the darkness fades slowly after, in patches. What a roof covers stays dry. Under the open sky
/// it changes where it hits, which a screen pass cannot do.
internal sealed class WetSurfacesModule : IWeatherModule
{
	internal const string WetShader = "Hidden/WeatherOverhaul/WetSurfaces";
	internal const string DripShader = "Hidden/WeatherOverhaul/RainStreaks";

	/// <summary>
	/// Indices into the wet shader's passes, so they have to match that shader's pass order.
	/// </summary>
	private const int WetPass = 0;
	private const int DryPass = 1;
	private const int MoverPass = 2;

	private static readonly int WetId = Shader.PropertyToID("_WO_Wet");
	private static readonly int ScaleId = Shader.PropertyToID("_WO_ShelterScale");
	private static readonly int MapId = Shader.PropertyToID("_WO_ShelterMap");
	private static readonly int WindowId = Shader.PropertyToID("_WO_ShelterWindow");
	private static readonly int ClipToViewId = Shader.PropertyToID("_WO_ClipToView");
	private static readonly int EyeId = Shader.PropertyToID("_WO_Eye");
	private static readonly int EyeLocalId = Shader.PropertyToID("_WO_EyeLocal");
	private static readonly int DryId = Shader.PropertyToID("_WO_Dry");
	private static readonly int DryNormalId = Shader.PropertyToID("_WO_DryNormal");
	private static readonly int StreakId = Shader.PropertyToID("_WO_Streak");

	/// <summary>
	/// The dry pass writes both snapshots in one draw, colour and normal.
	/// </summary>
	private static readonly RenderTargetIdentifier[] DryTargets =
		{ (RenderTargetIdentifier)DryId, (RenderTargetIdentifier)DryNormalId };

	// Gbuffer 0-2, then the scene colour the lighting pass left behind.
	private static readonly RenderTargetIdentifier[] HdrTargets =
		{ BuiltinRenderTextureType.GBuffer0, BuiltinRenderTextureType.GBuffer1, BuiltinRenderTextureType.GBuffer2, BuiltinRenderTextureType.CameraTarget };
	/// <summary>
	/// Without HDR the scene colour is not bound, so the wet pass writes only the three gbuffers.
	/// </summary>
	private static readonly RenderTargetIdentifier[] LdrTargets =
		{ BuiltinRenderTextureType.GBuffer0, BuiltinRenderTextureType.GBuffer1, BuiltinRenderTextureType.GBuffer2 };

	private readonly WetSurfacesConfig _cfg;
	private readonly ShaderLibrary _shaders;
	private readonly FramePipeline _pipeline;
	private readonly ILog _log;
	private readonly WetnessModel _wetness = new WetnessModel();

	private const float MapRefreshSeconds = 30f;
	private ShelterMap _map;
	private RoofDrips _drips;
	private Movers _movers;
	private Material _material;
	private CommandBuffer _buffer;
	private bool _attached;
	private bool _warnedPath;
	private float _nextRefresh;

	/// <summary>
	/// Looked up by layer name on every read.
	/// </summary>
	private static int SurfaceMask =>
		LayerMask.GetMask(new[] { "Default", "static_solid", "piece", "terrain" });

	public string[] ShadersRequired { get; } = { WetShader, DripShader };

	public WetSurfacesModule(WetSurfacesConfig cfg, ShaderLibrary shaders, FramePipeline pipeline, ILog log)
	{
		_cfg = cfg;
		_shaders = shaders;
		_pipeline = pipeline;
		_log = log;
	}

	public string Name => "WetSurfaces";
	public bool ConfigEnabled => _cfg.Enabled.Value;
	public OwnershipFlags Owns => OwnershipFlags.WetLook;

	public void Enable()
	{
		PrecipitationPatches.ShelterChanged += OnShelterChanged;
		PrecipitationPatches.Listen();
	}

	public void Disable()
	{
		PrecipitationPatches.ShelterChanged -= OnShelterChanged;
		PrecipitationPatches.Unlisten();
		Stop();
	}

	public void ApplyProfile(HardwareTier tier) { }

	public void Tick(in WeatherState s)
	{
		// Outside a world, wetness starts over from dry.
		if (!s.InWorld) _wetness.Reset();
		Camera cam = _pipeline.Camera;
		// Needs a world and a camera, with neither the camera nor the local player indoors; a null
		// player does not block it.
		bool usable = s.InWorld && cam != null && !Character.InInterior(cam.transform.position)
			&& (Player.m_localPlayer == null || !Player.m_localPlayer.InInterior());
		// Forced weather and unusable frames feed zero rain, so wetness dries at its own pace and
		// does not drop at once.
		float rain = usable && !s.Forced ? Mathf.Clamp01(s.Rain) : 0f;
		_wetness.Step(Time.deltaTime, rain, _cfg.WetSeconds.Value, _cfg.DryMinutes.Value);
		WeatherDiagnostics.WorldWetness = _wetness.Value;

		// The model is stepped above this check, so wetness keeps drying while the buffer is
		// detached below 0.002.
		if (!usable || _wetness.Value <= 0.002f)
		{
			Detach();
			DropDrips();
			return;
		}
		// Warned once per module instance; the check runs every tick, so a switch to deferred
		// turns the effect back on.
		if (cam.actualRenderingPath != RenderingPath.DeferredShading)
		{
			if (!_warnedPath)
			{
				_warnedPath = true;
				_log.Warn($"[wet] the camera renders {cam.actualRenderingPath}, not deferred; wet surfaces are off.");
			}
			Detach();
			DropDrips();
			return;
		}

		if (_material == null) Build();

		// The shelter window follows the camera every tick, while a full remeasure runs at most
		// once every 30 seconds of unscaled time.
		_map.Update(cam.transform.position, 1536);
		if (Time.unscaledTime >= _nextRefresh)
		{
			_map.Remeasure();
			_nextRefresh = Time.unscaledTime + MapRefreshSeconds;
		}
		_movers.Update(cam.transform.position);

		// x is wetness, y and z are strength, and w is the model's film.
		_material.SetVector(WetId, new Vector4(_wetness.Value, _cfg.Strength.Value, _cfg.Strength.Value, _wetness.Film));
		_material.SetFloat(ScaleId, ShelterMap.Scale);
		Vector3 eye = cam.transform.position;
		_material.SetVector(WindowId, new Vector4(eye.x, eye.z, ShelterMap.HalfSide, 128f));
		_material.SetTexture(MapId, _map.Texture);
		// Wrapping time at 600 seconds keeps the float small, so the streak animation keeps its
		// precision over long sessions.
		_material.SetVector(StreakId, new Vector4(_cfg.Streaks.Value ? 1f : 0f, (float)(Time.timeAsDouble % 600.0), 0f, 0f));

		if (_cfg.Drips.Value)
		{
			if (_drips == null) _drips = new RoofDrips(_shaders.Find(DripShader),
				LayerMask.GetMask("piece"), SurfaceMask);
			_drips.Tick(cam.transform.position, _map, rain, Time.deltaTime);
			WeatherDiagnostics.RoofDripsLive = _drips.Live;
		}
		else DropDrips();

		// Attached only after every material input for this frame is set.
		Attach();
	}

	private void Build()
	{
		_material = new Material(_shaders.Find(WetShader))
		{ name = "WeatherOverhaul wet surfaces", hideFlags = HideFlags.HideAndDontSave };
		_map = new ShelterMap(SurfaceMask, -1);
		_movers = new Movers();
		_buffer = new CommandBuffer { name = "WeatherOverhaul wet surfaces" };
	}

	// Before the deferred lighting, so the engine's own pass reads the wet gbuffer.
	private void BeforeRender(Camera cam)
	{
		// onPreCull fires for every camera, so only the pipeline's camera records.
		if (cam != _pipeline.Camera || _material == null) return;
		SetMatrices(cam);
		Record(cam.allowHDR);
	}

	/// <summary>
	/// Re-recorded each frame with that frame's mover list and HDR flag: first snapshot the
	/// gbuffer, then draw the movers over the normal snapshot, then run the wet pass and free the
	/// temporaries.
	/// </summary>
	private void Record(bool hdr)
	{
		_buffer.Clear();
		// Where no surface wrote, the dry pass keeps the values the scene had.
		_buffer.GetTemporaryRT(DryId, -1, -1, 0, FilterMode.Point, RenderTextureFormat.ARGB32,
			RenderTextureReadWrite.sRGB);
		_buffer.GetTemporaryRT(DryNormalId, -1, -1, 0, FilterMode.Point, RenderTextureFormat.ARGB2101010,
			RenderTextureReadWrite.Linear);
		_buffer.SetRenderTarget(DryTargets, BuiltinRenderTextureType.CameraTarget);
		_buffer.DrawProcedural(Matrix4x4.identity, _material, DryPass, MeshTopology.Triangles, 3);

		// The deferred lighting already owns the gbuffer, so what the renderers draw lands in
		// scratch and the copy back carries only the parts that were drawn.
		_buffer.SetRenderTarget(DryNormalId, BuiltinRenderTextureType.CameraTarget);
		foreach (Movers.Part part in _movers.Parts)
		{
			Renderer r = part.Renderer;
			// Skips renderers destroyed since the last gather and those off screen.
			if (r == null || !r.isVisible) continue;
			// Each submesh needs its own draw; the count was taken when the mover was gathered.
			for (int i = 0; i < part.Submeshes; i++) _buffer.DrawRenderer(r, _material, i, MoverPass);
		}

		_buffer.SetRenderTarget(hdr ? HdrTargets : LdrTargets, BuiltinRenderTextureType.CameraTarget);
		_buffer.DrawProcedural(Matrix4x4.identity, _material, WetPass, MeshTopology.Triangles, 3);
		_buffer.ReleaseTemporaryRT(DryId);
		_buffer.ReleaseTemporaryRT(DryNormalId);
	}

	private void Attach()
	{
		if (_attached) return;
		_pipeline.Add(CameraEvent.BeforeReflections, _buffer);
		Camera.onPreCull += BeforeRender;
		_attached = true;
	}

	private void Detach()
	{
		if (!_attached) return;
		_pipeline.Remove(_buffer);
		Camera.onPreCull -= BeforeRender;
		_attached = false;
	}

	private void SetMatrices(Camera cam)
	{
		Matrix4x4 view = cam.worldToCameraMatrix;
		// With the translation zeroed, the inverse maps clip space to world-oriented offsets from
		// the camera rather than to world positions.
		view.m03 = view.m13 = view.m23 = 0f;
		Matrix4x4 clip = GL.GetGPUProjectionMatrix(cam.projectionMatrix, true) * view;
		_material.SetMatrix(ClipToViewId, clip.inverse);
		Vector4 cw = cam.cameraToWorldMatrix.GetColumn(3);
		_material.SetVector(EyeId, cw);
		// Wraps each axis into 0..64; for example, x = -10 gives -10 - floor(-0.156)*64 = 54.
		_material.SetVector(EyeLocalId, new Vector4(
			cw.x - Mathf.Floor(cw.x / 64f) * 64f,
			cw.y - Mathf.Floor(cw.y / 64f) * 64f,
			cw.z - Mathf.Floor(cw.z / 64f) * 64f, 0f));
	}

	/// <summary>
	/// A null area marks the whole map as changed; before Build there is no map and the event is
	/// ignored.
	/// </summary>
	private void OnShelterChanged(Bounds? area)
	{
		if (_map == null) return;
		if (area.HasValue) _map.Changed(area.Value);
		else _map.ChangedEverywhere();
	}

	private void DropDrips()
	{
		_drips?.Dispose();
		_drips = null;
		WeatherDiagnostics.RoofDripsLive = 0;
	}

	/// <summary>
	/// Detaches first so no camera records with a released buffer; with _material null afterwards,
	/// the next Tick builds everything again.
	/// </summary>
	private void Stop()
	{
		Detach();
		DropDrips();
		_buffer?.Release();
		_buffer = null;
		_map?.Dispose();
		_map = null;
		if (_material) Object.Destroy(_material);
		_material = null;
		WeatherDiagnostics.WorldWetness = 0f;
	}
}
