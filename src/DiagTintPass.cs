/*
 * Keeps one command buffer on the frame pipeline after the skybox while the diagnostics ask for
 * it. The buffer is rebuilt only when the repeat count changes, and it is removed as soon as the
 * test pass is off or its shader is unsupported.
 */
using UnityEngine;
using UnityEngine.Rendering;

namespace WeatherOverhaul;

/// <summary>
/// The diagnostics' test pass: a full-screen tint drawn after the sky, with as many extra draws as the
/// diagnostics ask for.
/// </summary>
internal sealed class DiagTintPass
{
	const string ShaderName = "Hidden/WeatherOverhaul/DiagTint";

	readonly ShaderLibrary _shaders;
	readonly FramePipeline _pipeline;
	Material _material;
	CommandBuffer _cb;
	/// <summary>
	/// A value of -1 means no buffer is built, so the first enabled Tick always builds one.
	/// </summary>
	int _repeats = -1;

	public DiagTintPass(ShaderLibrary shaders, FramePipeline pipeline)
	{
		_shaders = shaders;
		_pipeline = pipeline;
	}

	public void Tick()
	{
		if (!WeatherDiagnostics.TestPass || !_shaders.IsSupported(ShaderName))
		{
			Off();
			return;
		}
		int repeats = Mathf.Max(0, WeatherDiagnostics.TestPassRepeats);
		// The same count leaves the buffer as it is, while a change from 2 to 3 rebuilds it.
		if (_cb != null && repeats == _repeats)
			return;
		Off();
		// The material outlives rebuilds; only the buffer is remade.
		if (_material == null)
			_material = new Material(_shaders.Find(ShaderName)) { hideFlags = HideFlags.HideAndDontSave };
		_cb = new CommandBuffer { name = "WeatherOverhaul diagnostics" };
		_cb.SetRenderTarget(BuiltinRenderTextureType.CameraTarget);
		// Each draw is a single three-vertex triangle. Pass 0 is drawn once, then pass 1 once per
		// repeat, so 2 repeats give 3 draws.
		_cb.DrawProcedural(Matrix4x4.identity, _material, 0, MeshTopology.Triangles, 3);
		for (int i = 0; i < repeats; i++)
			_cb.DrawProcedural(Matrix4x4.identity, _material, 1, MeshTopology.Triangles, 3);
		_pipeline.Add(CameraEvent.AfterSkybox, _cb);
		_repeats = repeats;
	}

	public void Off()
	{
		if (_cb == null)
			return;
		// The buffer leaves the pipeline before it is released.
		_pipeline.Remove(_cb);
		_cb.Release();
		_cb = null;
		_repeats = -1;
	}
}
