using UnityEngine;
using UnityEngine.Rendering;

namespace WeatherOverhaul
{
    /// <summary>
    /// The sky layer's one command buffer: the sky, the sun and the stars
    /// drawn as full-screen triangles into the camera's target after the
    /// skybox, registered through the frame pipeline on the sky cameras only.
    /// </summary>
    internal sealed class SkyComposite
    {
        private readonly FramePipeline _pipeline;
        private readonly Material _material;
        private readonly CommandBuffer _cb;
        private bool _shown;

        public CommandBuffer Buffer { get { return _cb; } }

        public SkyComposite(Shader shader, FramePipeline pipeline)
        {
            _pipeline = pipeline;
            _material = new Material(shader) { hideFlags = HideFlags.HideAndDontSave };
            _cb = new CommandBuffer { name = "WeatherOverhaul sky" };
            // The target is set once when the buffer is built. Each Show reuses the same recorded
            // commands.
            _cb.SetRenderTarget(BuiltinRenderTextureType.CameraTarget);
            // Three vertices with an identity matrix draw one full-screen triangle. Passes 0, 1
            // and 2 draw in this order, each over the last.
            _cb.DrawProcedural(Matrix4x4.identity, _material, 0, MeshTopology.Triangles, 3);
            _cb.DrawProcedural(Matrix4x4.identity, _material, 1, MeshTopology.Triangles, 3);
            _cb.DrawProcedural(Matrix4x4.identity, _material, 2, MeshTopology.Triangles, 3);
        }

        /// <summary>Hung on the pipeline's sky cameras only, after the skybox.</summary>
        public void Show(bool on)
        {
            // Tracking _shown means the buffer is never added twice or removed when absent.
            if (on == _shown) return;
            if (on) _pipeline.AddWithSkyCameras(CameraEvent.AfterSkybox, _cb);
            else _pipeline.Remove(_cb);
            _shown = on;
        }

        public void Destroy()
        {
            // The buffer is taken off the cameras before it is released.
            Show(false);
            _cb.Release();
            Object.Destroy(_material);
        }
    }
}
