/*
 * Draws the clouds for one camera by recording a command buffer each frame just before culling.
 * The buffer runs a coarse trace pass, then pass 2, which reads last frame's light and data
 * targets and writes this frame's pair. It then draws a tree occlusion mask, and finally runs a
 * full-screen pass into the camera target. Show attaches the buffer at BeforeImageEffectsOpaque,
 * and OnPreCull only records while shown and only for the pipeline's camera. Each frame's matrix,
 * camera position, light direction and exposure are kept so the next frame can judge how much
 * history to keep. Destroy unhooks the static camera callbacks and frees every texture and the
 * material.
 */
using System;
using UnityEngine;
using UnityEngine.Rendering;

namespace WeatherOverhaul
{
    internal sealed class CameraClouds
    {
        readonly FramePipeline _pipeline;
        readonly Material _material;

        private readonly CommandBuffer _cb = new CommandBuffer { name = "WeatherOverhaul clouds" };
        /// <summary>
        /// Ping-pong pair: index _current is written this frame and 1 - _current holds last frame's
        /// result, read as history.
        /// </summary>
        private readonly RenderTexture[] _light = new RenderTexture[2];
        private readonly RenderTexture[] _data = new RenderTexture[2];
        /// <summary>
        /// Reused every frame to bind light and data as two targets at once, so no array is
        /// allocated per frame.
        /// </summary>
        private readonly RenderTargetIdentifier[] _mrt = new RenderTargetIdentifier[2];
        RenderTexture _trace;
        RenderTexture _treeMask;
        int _current;
        /// <summary>
        /// Grows by one per recorded frame; CloudHistory.Frame folds any value, negative ones
        /// included, into its 64-step cycle.
        /// </summary>
        int _frame;
        /// <summary>
        /// Starts at 1, so the first frame's exposure ratio is simply Exposure.
        /// </summary>
        float _prevExposure = 1f;
        int _fullW;
        int _fullH;
        int _interW;
        int _interH;
        int _traceW;
        int _traceH;
        bool _shown;
        /// <summary>
        /// False until a frame has been recorded, and again after a resize or after hiding, so the
        /// next frame starts history from cleared targets.
        /// </summary>
        bool _historyValid;
        Matrix4x4 _prevViewProj;
        Vector3 _prevCameraPos;
        Vector3 _prevLightDir;

        public CloudQuality Quality;
        public float Exposure = 1f;
        public Vector3 LightDir = Vector3.up;
        public int TraceRepeats = 1;
        public float Parallax = 1f;
        public float WaterLevel = 30f;
        public float FlashActivity;
        public bool DomeReady;
        /// <summary>
        /// Scales only the horizontal position: camera (1000, 50, -400) with parallax 0.5 gives an
        /// eye at (500, 50, -200), while parallax 0 pins it above the origin.
        /// </summary>
        public static Vector3 CloudEye(Vector3 camera, float parallax)
        {
            return new Vector3(camera.x * parallax, camera.y, camera.z * parallax);
        }
        // The tree the clouds go behind, and the fog its silhouette fades into.
        public bool TreeBehind = true;
        public float TreeFog = 0.5f;   // Scale
        public YggdrasilBehindClouds Yggdrasil;
        public bool TreeAirHaze;

        /// <summary>
        /// Packs the four nine-entry tables into three Vector4 each (4 + 4 + 1 values, last three
        /// lanes zero); e.g. bank 2 reads entries 18 to 26 into weights 6, 7 and the x of 8. The
        /// camera events are static, so the handlers stay subscribed until Destroy.
        /// </summary>
        public CameraClouds(Shader clouds, FramePipeline pipeline)
        {
            _pipeline = pipeline;
            _material = new Material(clouds) { hideFlags = HideFlags.HideAndDontSave };
            var weights = new Vector4[12];
            for (var b = 0; b < 4; b++)
            {
                weights[b * 3] = new Vector4(DistanceWeights3x3[b * 9], DistanceWeights3x3[b * 9 + 1],
                    DistanceWeights3x3[b * 9 + 2], DistanceWeights3x3[b * 9 + 3]);
                weights[b * 3 + 1] = new Vector4(DistanceWeights3x3[b * 9 + 4], DistanceWeights3x3[b * 9 + 5],
                    DistanceWeights3x3[b * 9 + 6], DistanceWeights3x3[b * 9 + 7]);
                weights[b * 3 + 2] = new Vector4(DistanceWeights3x3[b * 9 + 8], 0f, 0f, 0f);
            }
            _material.SetVectorArray(WeightsId, weights);
            Camera.onPreCull += OnPreCull;
            Camera.onPostRender += OnPostRender;
        }

        public bool Shown { get { return _shown; } }
        /// <summary>
        /// Null while hidden, since the targets stop being written then.
        /// </summary>
        public Texture LatestData { get { return _shown ? _data[_current] : null; } }

        /// <summary>
        /// Callbacks are unhooked first so no render touches the targets released below;
        /// Show(false) takes the buffer out of the pipeline before it is released.
        /// </summary>
        public void Destroy()
        {
            Camera.onPreCull -= OnPreCull;
            Camera.onPostRender -= OnPostRender;
            if (Yggdrasil != null) Yggdrasil.Restore();
            Show(false);
            _cb.Release();
            ReleaseTargets();
            UnityEngine.Object.Destroy(_material);
        }

        void OnPostRender(Camera cam)
        {
            // The event fires for every camera; only the pipeline's camera restores the tree.
            if (cam == null || cam != _pipeline.Camera) return;
            if (Yggdrasil != null) Yggdrasil.Restore();   // the behind-the-clouds tree goes back
        }

        public void Show(bool on)
        {
            if (on == _shown) return;
            if (on) _pipeline.Add(CameraEvent.BeforeImageEffectsOpaque, _cb);
            else
            {
                _pipeline.Remove(_cb);
                _historyValid = false;   // the buffers go untouched while off
                // The recorded buffer sets this flag every frame, but once it is removed nothing
                // would, so it is zeroed here to stop shaders using the last mask.
                Shader.SetGlobalFloat(TreeShowId, 0);
            }
            _shown = on;
        }

        void OnPreCull(Camera cam)
        {
            if (!_shown || cam == null || cam != _pipeline.Camera) return;
            // True when the targets were recreated, which makes Validity return 0 below.
            var resized = Allocate(cam);

            var phase = CloudHistory.Frame(_frame++);
            var camPos = cam.transform.position;
            // Zero without history or with the diagnostic off; otherwise e.g. a 2.5 degree light
            // turn and a 3 m move give 1 - 0.25 = 0.75, and a 150 m jump gives 0.
            var move = _historyValid && !WeatherDiagnostics.CloudHistoryOff
                ? CloudHistory.Validity(Vector3.Angle(_prevLightDir, LightDir), Vector3.Distance(_prevCameraPos, camPos), resized)
                : 0f;
            // The eye the sky is drawn from. Parallax 1 puts it at the camera itself.
            var eye = CloudEye(camPos, Parallax);
            // The offset brings the matrices from the eye back to the camera.
            var viewProj = cam.nonJitteredProjectionMatrix * cam.worldToCameraMatrix * Matrix4x4.Translate(camPos - eye);
            // Clamped to at least 1, so a camera at or below WaterLevel still gets 1.
            _material.SetVector(CameraId, new Vector4(eye.x, eye.y, eye.z, Mathf.Max(1f, camPos.y - WaterLevel)));   // .w: the height above the water
            _material.SetVector(ForwardId, cam.transform.forward);
            Vector3 ray00, ray10, ray01, ray11;   // screen's corners
            CameraRays.Corners(cam, out ray00, out ray10, out ray01, out ray11);
            _material.SetVector(Ray00Id, ray00); _material.SetVector(Ray10Id, ray10);
            _material.SetVector(Ray01Id, ray01); _material.SetVector(Ray11Id, ray11);
            // Without valid history the current matrix stands in as the previous one, so pass 2
            // sees no camera motion.
            _material.SetMatrix(PrevViewProjId, _historyValid ? _prevViewProj : viewProj);
            _material.SetMatrix(ViewProjId, viewProj);
            // Trace size then intermediate size; a 1920x1080 camera gives (960, 540, 1920, 1080).
            _material.SetVector(SizesId, new Vector4(_traceW, _traceH, _interW, _interH));
            _material.SetVector(FullId, new Vector4(_fullW, _fullH, 0f, DomeReady ? 1f : 0f));
            // w shrinks with lightning: FlashActivity 0 gives 0.95, 1 or more gives 0.95 × 0.25 =
            // 0.2375.
            _material.SetVector(FrameId, new Vector4(phase.SubPixel, phase.Sample, move, 0.95f * (1f - 0.75f * Mathf.Clamp01(FlashActivity))));
            // This frame's exposure over last frame's, e.g. 1.2 after 0.8 gives 1.5; a
            // non-positive previous value gives 1 instead of dividing by it.
            var ratio = _prevExposure > 0f ? Exposure / _prevExposure : 1f;
            // The stepped-pixel bit is set unless that setting is false, while the other bits need
            // their setting to be true; stepped plus clip off gives 1 | 2 = 3.
            _material.SetVector(HistoryId, new Vector4(ratio, WeatherDiagnostics.CloudYoungSamples ?? CloudHistory.YoungSamples,
                WeatherDiagnostics.CloudHistoryBilinear ? 0f : 1f,
                // One flags word: stepped pixel, clip off, linear history, motion view, clip by turn.
                (WeatherDiagnostics.CloudNoiseSteppedPixel != false ? 1 : 0) | (WeatherDiagnostics.CloudClipOff == true ? 2 : 0)
                    | (WeatherDiagnostics.CloudHistoryLinear == true ? 4 : 0) | (WeatherDiagnostics.CloudMotionView == true ? 8 : 0)
                    | (WeatherDiagnostics.CloudClipByTurn == true ? 16 : 0)));
            // Overrides fall back to CloudHistory's defaults (0.5, 16, 1); w is 1 when the still
            // diagnostic is on, else the clamped flash activity.
            _material.SetVector(MotionId, new Vector4(
                WeatherDiagnostics.CloudMotionLean ?? CloudHistory.MotionLean,
                WeatherDiagnostics.CloudMotionLeanPixels ?? CloudHistory.MotionLeanPixels,
                WeatherDiagnostics.CloudClipFullPixels ?? CloudHistory.ClipFullPixels,
                WeatherDiagnostics.CloudClipStill == true ? 1f : Mathf.Clamp01(FlashActivity)));

            // The other half of each pair, which holds last frame's output.
            var read = 1 - _current;
            _material.SetTexture(TraceId, _trace);
            _material.SetTexture(HistoryLightId, _light[read]);
            _material.SetTexture(HistoryDataId, _data[read]);
            _material.SetTexture(LightId, _light[_current]);
            _material.SetTexture(DataId, _data[_current]);

            _cb.Clear();
            // When no history may be kept, last frame's targets are cleared to transparent so pass
            // 2 reads zeroes instead of old content.
            if (move <= 0f)
            {
                _cb.SetRenderTarget(_light[read]);
                _cb.ClearRenderTarget(false, true, Color.clear);
                _cb.SetRenderTarget(_data[read]);
                _cb.ClearRenderTarget(false, true, Color.clear);
            }
            _cb.SetRenderTarget(_trace);
            // Each draw is a single procedural full-screen triangle; TraceRepeats of 0 or less
            // still draws once.
            for (var t = 0; t < Mathf.Max(1, TraceRepeats); t++) _cb.DrawProcedural(Matrix4x4.identity, _material, 1, MeshTopology.Triangles, 3);
            _mrt[0] = _light[_current];
            _mrt[1] = _data[_current];
            // Light and data are written together, with the light target's 16-bit depth buffer
            // bound as depth.
            _cb.SetRenderTarget(_mrt, _light[_current]);
            for (var r = 0; r < Mathf.Max(1, WeatherDiagnostics.CloudReprojectRepeats); r++) _cb.DrawProcedural(Matrix4x4.identity, _material, 2, MeshTopology.Triangles, 3);
            // Shaders that run later this frame read the freshly written data through this global.
            _cb.SetGlobalTexture(DataLatestId, _data[_current]);

            // The occlusion map goes down after the maps.
            var treeBehind = TreeBehind && Yggdrasil != null && Yggdrasil.Count > 0;
            // Cleared every frame even without a tree, so a silhouette from an earlier frame never
            // lingers.
            _cb.SetRenderTarget(_treeMask);
            _cb.ClearRenderTarget(false, true, Color.clear);   // cleared to nothing
            if (treeBehind) Yggdrasil.DrawMask(_cb, _material, 4);
            _cb.SetGlobalTexture(TreeMaskId, _treeMask);
            // The mask is switched on only when a tree was drawn and neither haze setting is
            // active.
            _cb.SetGlobalFloat(TreeShowId, treeBehind && !WeatherDiagnostics.YggdrasilHazeOn && !TreeAirHaze ? 1f : 0f);

            // The tree and the final pass both draw to the camera's own target.
            _cb.SetRenderTarget(BuiltinRenderTextureType.CameraTarget);
            if (TreeBehind && Yggdrasil != null)
            {
                // The tree is drawn with the game's sun fog colour, then the cloud one is put back.
                var gameFog = !WeatherDiagnostics.YggdrasilHazeOn && EnvManFogPatch.Have;
                // Read when the buffer is recorded, so the cloud value can be written back after
                // the tree draw.
                var cloudFog = Shader.GetGlobalVector(SunFogColorId);
                if (gameFog) _cb.SetGlobalVector(SunFogColorId, YggdrasilBehindClouds.GameSunFog());
                Yggdrasil.DrawInto(_cb, WeatherDiagnostics.YggdrasilFogScale ?? TreeFog);
                if (gameFog) _cb.SetGlobalVector(SunFogColorId, cloudFog);
            }
            // Pass 3 draws into the camera target, at least once whatever the diagnostic says.
            for (var u = 0; u < Mathf.Max(1, WeatherDiagnostics.CloudUpsampleRepeats); u++) _cb.DrawProcedural(Matrix4x4.identity, _material, 3, MeshTopology.Triangles, 3);

            // Saved for the next frame's validity and previous matrix; flipping _current turns
            // this frame's targets into next frame's history.
            _prevViewProj = viewProj;
            _prevCameraPos = camPos;
            _prevLightDir = LightDir;
            _prevExposure = Exposure;
            _historyValid = true;
            _current = read;
        }

        /// <summary>
        /// Returns false without work when the targets exist and the camera size is unchanged.
        /// Otherwise it recreates all of them: the intermediate targets match the screen and the
        /// trace rounds half up, so 1921x1081 gives a 961x541 trace.
        /// </summary>
        bool Allocate(Camera cam)
        {
            var w = Mathf.Max(1, cam.pixelWidth);
            var h = Mathf.Max(1, cam.pixelHeight);
            if (_trace != null && w == _fullW && h == _fullH) return false;
            ReleaseTargets();
            _fullW = w;
            _fullH = h;
            _interW = _fullW;
            _interH = _fullH;
            _traceW = (_interW + 1) / 2;
            _traceH = (_interH + 1) / 2;
            _trace = Create(_traceW, _traceH, 0, RenderTextureFormat.ARGBFloat, FilterMode.Point, "trace");
            // Single-channel mask at full screen size.
            _treeMask = Create(w, h, 0, RenderTextureFormat.R8, FilterMode.Point, "tree mask");
            WeatherDiagnostics.CloudTraceTexture = _trace;
            for (var i = 0; i < 2; i++)
            {
                _light[i] = Create(_interW, _interH, 16, RenderTextureFormat.ARGBHalf, FilterMode.Bilinear, "light " + i);
                _data[i] = Create(_interW, _interH, 0, RenderTextureFormat.ARGBHalf, FilterMode.Bilinear, "data " + i);
            }
            // New targets hold nothing worth reprojecting.
            _historyValid = false;
            return true;
        }

        /// <summary>
        /// Linear, clamped, no mipmaps, hidden and never saved; created on the GPU right away.
        /// </summary>
        static RenderTexture Create(int w, int h, int depth, RenderTextureFormat format, FilterMode filter, string name)
        {
            var t = new RenderTexture(w, h, depth, format, RenderTextureReadWrite.Linear)
            {
                name = "WeatherOverhaul clouds " + name,
                wrapMode = TextureWrapMode.Clamp,
                filterMode = filter,
                useMipMap = false,
                hideFlags = HideFlags.HideAndDontSave
            };
            t.Create();
            return t;
        }

        /// <summary>
        /// Null entries are skipped, so it is safe on first use and after Destroy. Nulling the
        /// fields makes Allocate's _trace check recreate everything next time.
        /// </summary>
        void ReleaseTargets()
        {
            foreach (var t in new[] { _trace, _treeMask, _light[0], _light[1], _data[0], _data[1] })
            {
                if (t == null) continue;
                t.Release();
                UnityEngine.Object.Destroy(t);
            }
            _trace = null;
            _treeMask = null;
            _light[0] = _light[1] = null;
            _data[0] = _data[1] = null;
        }

        /// <summary>
        /// Four banks of nine, laid out in rows of three; banks 1, 2 and 3 are bank 0 mirrored
        /// left-right, top-bottom, and both.
        /// </summary>
        static readonly float[] DistanceWeights3x3 = {
            0.32465246f, 0.53526143f, 0.11943292f,
            0.53526143f, 0.88249690f, 0.19691260f,
            0.11943292f, 0.19691260f, 0.04393693f,
            0.11943292f, 0.53526143f, 0.32465246f,
            0.19691260f, 0.88249690f, 0.53526143f,
            0.04393693f, 0.19691260f, 0.11943292f,
            0.11943292f, 0.19691260f, 0.04393693f,
            0.53526143f, 0.88249690f, 0.19691260f,
            0.32465246f, 0.53526143f, 0.11943292f,
            0.04393693f, 0.19691260f, 0.11943292f,
            0.19691260f, 0.88249690f, 0.53526143f,
            0.11943292f, 0.53526143f, 0.32465246f,
        };

        static readonly int CameraId = Shader.PropertyToID("_WO_CloudCamera");
        static readonly int TreeMaskId = Shader.PropertyToID("_WO_TreeMask");
        static readonly int TreeShowId = Shader.PropertyToID("_WO_TreeMaskOn");
        /// <summary>
        /// The only name here without the _WO_ prefix; it is overwritten and put back around the
        /// tree draw.
        /// </summary>
        static readonly int SunFogColorId = Shader.PropertyToID("_SunFogColor");
        static readonly int ForwardId = Shader.PropertyToID("_WO_CloudCamForward");
        static readonly int Ray00Id = Shader.PropertyToID("_WO_CloudRay00");
        static readonly int Ray10Id = Shader.PropertyToID("_WO_CloudRay10");
        static readonly int Ray01Id = Shader.PropertyToID("_WO_CloudRay01");
        static readonly int Ray11Id = Shader.PropertyToID("_WO_CloudRay11");
        static readonly int PrevViewProjId = Shader.PropertyToID("_WO_CloudPrevViewProj");
        static readonly int ViewProjId = Shader.PropertyToID("_WO_CloudViewProj");
        static readonly int SizesId = Shader.PropertyToID("_WO_CloudSizes");
        static readonly int FullId = Shader.PropertyToID("_WO_CloudFull");
        static readonly int FrameId = Shader.PropertyToID("_WO_CloudFrame");
        static readonly int HistoryId = Shader.PropertyToID("_WO_CloudHistory");
        static readonly int MotionId = Shader.PropertyToID("_WO_CloudMotion");
        // The four 3x3 tables as 12 float4: bank b is entries 3b, 3b+1, 3b+2.
        static readonly int WeightsId = Shader.PropertyToID("_WO_DistanceWeights");
        static readonly int TraceId = Shader.PropertyToID("_WO_CloudTrace");
        static readonly int HistoryLightId = Shader.PropertyToID("_WO_CloudHistoryLight");
        static readonly int HistoryDataId = Shader.PropertyToID("_WO_CloudHistoryData");
        static readonly int LightId = Shader.PropertyToID("_WO_CloudLightRT");
        static readonly int DataId = Shader.PropertyToID("_WO_CloudDataRT");
        static readonly int DataLatestId = Shader.PropertyToID("_WO_CloudDataLatest");
    }
}
