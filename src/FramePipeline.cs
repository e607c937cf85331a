using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;

namespace WeatherOverhaul;

/// <summary>
/// One owner for the mod's frame passes on the main camera: every pass is added through here and re-added to
/// the current camera when the game swaps cameras, and every pass is removed when it leaves. Passes may also
/// ride the hidden cameras that draw the sky (reflection probes and cameras that clear to the skybox).
/// </summary>
internal sealed class FramePipeline
{
	/// <summary>
	/// A pass for the hidden sky cameras; the main camera's passes are kept in _passes.
	/// </summary>
	sealed class Pass
	{
		public CameraEvent At;
		public CommandBuffer Buffer;
		public bool ReflectionOnly;
	}

	public Camera Camera => _camera;

	/// <summary>
	/// Every main-camera pass, kept in order, so a new main camera can be given all of them.
	/// </summary>
	readonly List<KeyValuePair<CameraEvent, CommandBuffer>> _passes = new();
	// The sky's hidden cameras: the reflection probes and the cameras that clear to the skybox. A background
	// pass that fills the frame must be on these too, or the sky's cubemap swallows it.
	readonly CameraPasses<Camera, Pass> _skyCameras;
	readonly List<Camera> _ignored = new();
	Camera _camera;
	bool _addedDepth;

	public FramePipeline()
	{
		_skyCameras = new CameraPasses<Camera, Pass>(
			(cam, p) =>
			{
				// A reflection-only pass lands on reflection cameras alone; the remove callback
				// runs the same test so it undoes exactly what was added.
				if (!p.ReflectionOnly || cam.cameraType == CameraType.Reflection)
					cam.AddCommandBuffer(p.At, p.Buffer);
			},
			(cam, p) =>
			{
				if (!p.ReflectionOnly || cam.cameraType == CameraType.Reflection)
					cam.RemoveCommandBuffer(p.At, p.Buffer);
			},
			cam => cam != null);
		// A static event: Dispose must unsubscribe, or this pipeline keeps being called.
		Camera.onPreCull += OnPreCull;
	}

	/// <summary>Sweep for hidden sky cameras: ours, and any that appeared since (the probes come and go).</summary>
	void OnPreCull(Camera cam)
	{
		// The current main camera is served by Add and Tick, never through the sky camera set.
		if (cam == null || cam == _camera || _ignored.Contains(cam))
			return;
		// Only cameras that draw the sky take our passes: the reflection probes and the hidden cameras that
		// clear to the skybox. The main camera and every other hidden camera is none of this mod's business.
		if (cam.cameraType != CameraType.Reflection && cam.clearFlags != CameraClearFlags.Skybox)
			return;
		// Camera.main can change before Tick follows it; it must not join the sky cameras
		// meanwhile.
		if (cam == Camera.main)
			return;
		_skyCameras.Seen(cam);
	}

	public void Dispose()
	{
		Clear();
		Camera.onPreCull -= OnPreCull;
	}

	/// <summary>A pass on the current camera, re-added whenever the game's main camera changes.</summary>
	public void Add(CameraEvent at, CommandBuffer cb)
	{
		// Recorded even with no camera yet; Tick attaches it to the next main camera.
		_passes.Add(new KeyValuePair<CameraEvent, CommandBuffer>(at, cb));
		if (_camera != null)
			_camera.AddCommandBuffer(at, cb);
	}

	/// <summary>A pass on the current camera and on every hidden sky camera.</summary>
	public void AddWithSkyCameras(CameraEvent at, CommandBuffer cb)
	{
		Add(at, cb);
		_skyCameras.Add(new Pass { At = at, Buffer = cb });
	}

	/// <summary>A pass on the hidden sky cameras only.</summary>
	public void AddToSkyCameras(CameraEvent at, CommandBuffer cb) =>
		_skyCameras.Add(new Pass { At = at, Buffer = cb });

	/// <summary>A pass on the hidden sky cameras' reflection renders alone.</summary>
	public void AddToReflectionCameras(CameraEvent at, CommandBuffer cb) =>
		_skyCameras.Add(new Pass { At = at, Buffer = cb, ReflectionOnly = true });

	/// <summary>Stop giving a hidden camera our passes.</summary>
	public void Ignore(Camera cam)
	{
		// No duplicates are kept, so a single Remove in Unignore undoes it.
		if (!_ignored.Contains(cam))
			_ignored.Add(cam);
	}

	/// <summary>Undo <see cref="Ignore"/>.</summary>
	public void Unignore(Camera cam) => _ignored.Remove(cam);

	public void Remove(CommandBuffer cb)
	{
		// Backwards, as entries are removed while walking; every registration of the buffer goes,
		// at any event, on the sky cameras too.
		for (int i = _passes.Count - 1; i >= 0; i--)
		{
			if (_passes[i].Value != cb)
				continue;
			if (_camera != null)
				_camera.RemoveCommandBuffer(_passes[i].Key, cb);
			_passes.RemoveAt(i);
		}
		_skyCameras.RemoveAll(p => p.Buffer == cb);
	}

	/// <summary>Follow the game's current main camera: strip from the old one, attach to the new one.</summary>
	public void Tick()
	{
		Camera cam = Camera.main;
		// Same camera, both null included: nothing to move.
		if (cam == _camera)
			return;
		Detach();
		_camera = cam;
		if (_camera == null)
			return;
		// The new main camera takes its passes directly, so it leaves the sky camera set.
		_skyCameras.Forget(_camera);
		// Depth, for the passes that compare geometry against sky.
		_addedDepth = (_camera.depthTextureMode & DepthTextureMode.Depth) == 0;
		_camera.depthTextureMode |= DepthTextureMode.Depth;
		foreach (var entry in _passes)
			_camera.AddCommandBuffer(entry.Key, entry.Value);
	}

	/// <summary>Leaving the world: give the camera back as it was and forget every pass.</summary>
	public void Clear()
	{
		Detach();
		_passes.Clear();
		_skyCameras.Clear();
		// Ignored cameras survive a world change; only destroyed ones are dropped.
		_ignored.RemoveAll(c => c == null);
	}

	void Detach()
	{
		if (_camera != null)
		{
			foreach (var entry in _passes)
				_camera.RemoveCommandBuffer(entry.Key, entry.Value);
			if (_addedDepth)
				_camera.depthTextureMode &= ~DepthTextureMode.Depth;
		}
		_addedDepth = false;
		_camera = null;
	}
}
