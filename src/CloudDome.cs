/*
 * Builds the cloud dome over several frames, tracing one band per Render, as CloudDomeSchedule
 * hands it out, into two square half-float textures published as globals. The composite and meter
 * buffers are recorded once in the constructor and only attached or detached afterwards. The trace
 * buffer is re-recorded and executed on each Render. Ready turns true once the number of renders
 * since the textures were made reaches the current slice count.
 */
using UnityEngine;
using UnityEngine.Rendering;

namespace WeatherOverhaul
{
    internal sealed class CloudDome
    {
        /// <summary>
        /// Multiplies q.LightSteps into the z of the steps vector.
        /// </summary>
        const float LightStepMaximalSize = 1000f;

        readonly FramePipeline _pipeline;
        readonly Material _trace;
        readonly Material _composite;

        private readonly CommandBuffer _traceCb = new CommandBuffer { name = "WeatherOverhaul cloud dome trace" };
        private readonly CommandBuffer _compositeCb = new CommandBuffer { name = "WeatherOverhaul cloud dome" };
        private readonly CommandBuffer _meterCb = new CommandBuffer { name = "WeatherOverhaul cloud dome for the sky meter" };
        private readonly CloudDomeSchedule _schedule = new CloudDomeSchedule();
        private readonly RenderTargetIdentifier[] _targets = new RenderTargetIdentifier[2];
        RenderTexture _texture;
        RenderTexture _rest;
        bool _shown;
        int _sinceCreated;
        /// <summary>
        /// Starts at int.MaxValue so Ready stays false until Render sets a real slice count.
        /// </summary>
        int _slices = int.MaxValue;

        public CloudDome(Shader dome, Shader composite, FramePipeline pipeline)
        {
            _pipeline = pipeline;
            _trace = new Material(dome) { hideFlags = HideFlags.HideAndDontSave };
            _composite = new Material(composite) { hideFlags = HideFlags.HideAndDontSave };
            // Both buffers draw one full-screen triangle into the camera target, with composite
            // pass 3 and pass 7 respectively.
            _compositeCb.SetRenderTarget(BuiltinRenderTextureType.CameraTarget);
            _compositeCb.DrawProcedural(Matrix4x4.identity, _composite, 3, MeshTopology.Triangles, 3);
            _meterCb.SetRenderTarget(BuiltinRenderTextureType.CameraTarget);
            _meterCb.DrawProcedural(Matrix4x4.identity, _composite, 7, MeshTopology.Triangles, 3);
        }

        public int Size { get { return _texture != null ? _texture.width : 0; } }
        public CommandBuffer CompositeBuffer { get { return _compositeCb; } }
        public CommandBuffer MeterBuffer { get { return _meterCb; } }
        public int Renders { get; private set; }
        /// <summary>
        /// With 8 slices, Ready needs 8 renders after the textures were created; the every-frame
        /// diagnostic sets the count to 1.
        /// </summary>
        public bool Ready { get { return _texture != null && _sinceCreated >= _slices; } }

        public void Show(bool on)
        {
            if (on == _shown) return;
            // Attached to the sky cameras, but detached through the general Remove.
            if (on) _pipeline.AddToSkyCameras(CameraEvent.AfterSkybox, _compositeCb);
            else _pipeline.Remove(_compositeCb);
            _shown = on;
        }

        public void Restart()
        {
            _schedule.Restart();
        }

        public void Render(in CloudQuality q)
        {
            // A size change recreates both textures, republishes the globals and restarts the
            // schedule so a full pass of bands refills them.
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
            _slices = WeatherDiagnostics.CloudMapsEveryFrame ? 1 : q.DomeSlices;
            float from, to;
            _schedule.Next(_slices, out from, out to);
            // E.g. LightSteps 0.5 gives a z of 500.
            Shader.SetGlobalVector(StepsId, new Vector4(q.DomeSteps, q.DomeLightSteps, q.LightSteps * LightStepMaximalSize, 0f));
            _trace.SetVector(BandId, new Vector4(from, to, q.DomeSize, 0f));
            _traceCb.Clear();
            // Both textures are written in one draw, with the first used as the depth target.
            _traceCb.SetRenderTarget(_targets, _targets[0]);
            _traceCb.DrawProcedural(Matrix4x4.identity, _trace, 0, MeshTopology.Triangles, 3);
            using (var keep = KeepActiveTarget.Begin())
            {
                // Runs at once inside the KeepActiveTarget scope, not on a camera event.
                Graphics.ExecuteCommandBuffer(_traceCb);
            }
            Renders++;
            _sinceCreated++;
        }

        public void Destroy()
        {
            // Hidden first so the composite buffer leaves the pipeline before it is released.
            Show(false);
            _traceCb.Release();
            _compositeCb.Release();
            _meterCb.Release();
            ReleaseTexture();
            UnityEngine.Object.Destroy(_trace);
            UnityEngine.Object.Destroy(_composite);
        }

        static RenderTexture CreateTexture(int size, string name)
        {
            var t = new RenderTexture(size, size, 0, RenderTextureFormat.ARGBHalf, RenderTextureReadWrite.Linear)
            {
                name = name,
                wrapMode = TextureWrapMode.Clamp,
                filterMode = FilterMode.Bilinear,
                useMipMap = false,
                hideFlags = HideFlags.HideAndDontSave
            };
            t.Create();
            return t;
        }

        void ReleaseTexture()
        {
            foreach (var t in new[] { _texture, _rest })
            {
                if (t == null) continue;
                t.Release();
                UnityEngine.Object.Destroy(t);
            }
            _texture = null;
            _rest = null;
        }

        static readonly int DomeId = Shader.PropertyToID("_WO_CloudDome");
        static readonly int RestId = Shader.PropertyToID("_WO_CloudDomeRest");
        static readonly int BandId = Shader.PropertyToID("_WO_DomeBand");
        static readonly int StepsId = Shader.PropertyToID("_WO_DomeSteps");
    }
}
