/*
 * Tick rebuilds the command buffer only when the switch or the repeat count changes. Off detaches
 * the buffer from the pipeline and releases it. The material is created once and kept across
 * rebuilds.
 */
using UnityEngine;
using UnityEngine.Rendering;

namespace WeatherOverhaul
{
    // Diagnostic full-screen tint drawn after the skybox, plus a configurable number of repeat
    // draws. Off unless switched on through WeatherDiagnostics; uses the shared FramePipeline so
    // it follows Camera.main.
    internal sealed class DiagTintPass
    {
        private const string ShaderName = "Hidden/WeatherOverhaul/DiagTint";

        private readonly ShaderLibrary _shaders;
        private readonly FramePipeline _pipeline;
        private Material _material;
        private CommandBuffer _cb;
        /// <summary>
        /// -1 means no buffer is attached, so any requested count, 0 included, differs from it.
        /// </summary>
        private int _repeats = -1;

        public DiagTintPass(ShaderLibrary shaders, FramePipeline pipeline)
        {
            _shaders = shaders;
            _pipeline = pipeline;
        }

        public void Tick()
        {
            // An unsupported shader also turns the pass off, so Find is never reached for a shader
            // that cannot run.
            if (!WeatherDiagnostics.TestPass || !_shaders.IsSupported(ShaderName)) { Off(); return; }
            int want = Mathf.Max(0, WeatherDiagnostics.TestPassRepeats);
            // Nothing changed since the last build, so the current buffer stays. Going from 2
            // repeats to 3 falls through and rebuilds it with one base draw plus three repeat
            // draws.
            if (_cb != null && want == _repeats) return;
            Off();
            if (_material == null)
                _material = new Material(_shaders.Find(ShaderName)) { hideFlags = HideFlags.HideAndDontSave };

            _cb = new CommandBuffer { name = "WeatherOverhaul diagnostics" };
            _cb.SetRenderTarget(BuiltinRenderTextureType.CameraTarget);
            _cb.DrawProcedural(Matrix4x4.identity, _material, 0, MeshTopology.Triangles, 3);
            for (int i = 0; i < want; i++)
                _cb.DrawProcedural(Matrix4x4.identity, _material, 1, MeshTopology.Triangles, 3);
            _pipeline.Add(CameraEvent.AfterSkybox, _cb);
            _repeats = want;
        }

        public void Off()
        {
            if (_cb == null) return;
            _pipeline.Remove(_cb);
            _cb.Release();
            _cb = null;
            _repeats = -1;
        }
    }
}
