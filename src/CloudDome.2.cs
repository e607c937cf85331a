/*
 * Traces a square cloud dome texture and a companion "haze and shafts" texture in slices spread
 * over calls to Render, then composites them after the skybox on the pipeline's sky cameras.
 * Render recreates both textures when the size changes and publishes them as globals. It then
 * takes the band lo..hi to trace from CloudDomeSchedule and executes the trace buffer immediately
 * rather than on a camera event. Ready turns true once at least as many Render calls have run
 * since creation as there are slices. The composite and meter buffers are recorded once in the
 * constructor, and Show attaches only the composite one.
 */
using System;
using UnityEngine;
using UnityEngine.Rendering;

namespace WeatherOverhaul
{
    internal sealed class CloudDome
    {
        /// <summary>
        /// Multiplies q.LightSteps for the z component of the steps vector: 0.5 becomes 500.
        /// </summary>
        private const float LightStepMaximalSize = 1000f;

        private static readonly int DomeId = Shader.PropertyToID("_WO_CloudDome");
        private static readonly int RestId = Shader.PropertyToID("_WO_CloudDomeRest");
        private static readonly int BandId = Shader.PropertyToID("_WO_DomeBand");
        private static readonly int StepsId = Shader.PropertyToID("_WO_DomeSteps");

        private readonly FramePipeline _pipeline;
        private readonly Material _trace;
        private readonly Material _composite;
        private readonly CommandBuffer _traceCb = new CommandBuffer { name = "WeatherOverhaul cloud dome trace" };
        private readonly CommandBuffer _compositeCb = new CommandBuffer { name = "WeatherOverhaul cloud dome" };

        // The meter's twin of _compositeCb: the same draw with another pass.
        private readonly CommandBuffer _meterCb = new CommandBuffer {
            name = "WeatherOverhaul cloud dome for the sky meter" };
        private readonly CloudDomeSchedule _schedule = new CloudDomeSchedule();

        private RenderTexture _texture;
        private RenderTexture _rest;
        private readonly RenderTargetIdentifier[] _targets = new RenderTargetIdentifier[2];
        private bool _shown;
        /// <summary>
        /// Starts at the largest int so Ready stays false until the first Render sets the real
        /// slice count.
        /// </summary>
        private int _slices = int.MaxValue;
        private int _sinceCreated;

        public int Size => _texture != null ? _texture.width : 0;
        public CommandBuffer CompositeBuffer => _compositeCb;
        public CommandBuffer MeterBuffer => _meterCb;
        public int Renders { get; private set; }
        /// <summary>
        /// With 8 slices, Ready is false until the eighth Render after the textures were created.
        /// </summary>
        public bool Ready => _texture != null && _sinceCreated >= _slices;

        public CloudDome(Shader dome, Shader composite, FramePipeline pipeline)
        {
            _pipeline = pipeline;
            _trace = new Material(dome) { hideFlags = HideFlags.HideAndDontSave };
            _composite = new Material(composite) { hideFlags = HideFlags.HideAndDontSave };

            // Recorded once and never cleared; pass 3 and, in the meter buffer, pass 7 draw a
            // three-vertex procedural triangle.
            _compositeCb.SetRenderTarget(BuiltinRenderTextureType.CameraTarget);
            _compositeCb.DrawProcedural(Matrix4x4.identity, _composite, 3, MeshTopology.Triangles, 3);

            _meterCb.SetRenderTarget(BuiltinRenderTextureType.CameraTarget);
            _meterCb.DrawProcedural(Matrix4x4.identity, _composite, 7, MeshTopology.Triangles, 3);
        }

        public void Show(bool on)
        {
            if (on == _shown) return;
            // Attached after the skybox on the sky cameras, and detached when hidden.
            if (on) _pipeline.AddToSkyCameras(CameraEvent.AfterSkybox, _compositeCb);
            else _pipeline.Remove(_compositeCb);
            _shown = on;
        }

        public void Restart() { _schedule.Restart(); }

        public void Render(in CloudQuality q)
        {
            // A new size rebuilds both textures, rebinds the globals and MRT slots, and restarts
            // the slicing so Ready waits for a full pass.
            if (_texture == null || _texture.width != q.DomeSize)
            {
                ReleaseTexture();
                _texture = CreateTexture(q.DomeSize, "WeatherOverhaul cloud dome");
                _rest = CreateTexture(q.DomeSize, "WeatherOverhaul cloud dome haze and shafts");
                Shader.SetGlobalTexture(DomeId, _texture);
                Shader.SetGlobalTexture(RestId, _rest);
                _targets[0] = _texture;
                _targets[1] = _rest;
                _schedule.Restart();
                _sinceCreated = 0;
            }

            // The diagnostic makes every call trace the whole dome.
            _slices = WeatherDiagnostics.CloudMapsEveryFrame ? 1 : q.DomeSlices;
            _schedule.Next(_slices, out float lo, out float hi);
            Shader.SetGlobalVector(StepsId, new Vector4(q.DomeSteps, q.DomeLightSteps, q.LightSteps * LightStepMaximalSize, 0));
            _trace.SetVector(BandId, new Vector4(lo, hi, q.DomeSize, 0));

            _traceCb.Clear();
            // Both textures are bound together, so pass 0 writes the dome and its companion in one
            // draw.
            _traceCb.SetRenderTarget(_targets, _targets[0]);
            _traceCb.DrawProcedural(Matrix4x4.identity, _trace, 0, MeshTopology.Triangles, 3);
            using (KeepActiveTarget.Begin())
                Graphics.ExecuteCommandBuffer(_traceCb);
            // Renders counts every call; _sinceCreated counts only since the textures were last
            // created.
            Renders++;
            _sinceCreated++;
        }

        public void Destroy()
        {
            // Detaches before releasing; the meter buffer is released here too.
            Show(false);
            _traceCb.Release();
            _compositeCb.Release();
            _meterCb.Release();
            ReleaseTexture();
            UnityEngine.Object.Destroy(_trace);
            UnityEngine.Object.Destroy(_composite);
        }

        private static RenderTexture CreateTexture(int size, string name)
        {
            var rt = new RenderTexture(size, size, depth: 0, RenderTextureFormat.ARGBHalf, RenderTextureReadWrite.Linear)
            {
                name = name,
                wrapMode = TextureWrapMode.Clamp,
                filterMode = FilterMode.Bilinear,
                useMipMap = false,
                hideFlags = HideFlags.HideAndDontSave
            };
            rt.Create();
            return rt;
        }

        private void ReleaseTexture()
        {
            foreach (var rt in new[] { _texture, _rest })
            {
                if (rt == null) continue;
                rt.Release(); UnityEngine.Object.Destroy(rt);
            }
            _texture = _rest = null;
        }
    }
}
