/*
 * Draws clouds for one pipeline camera. Each pre-cull, while shown, it resizes its render targets
 * if needed, loads the material with camera, history and diagnostic parameters, and re-records one
 * command buffer. That buffer traces at low resolution, writes a ping-pong pair of light and data
 * textures, draws a tree mask and the tree, then composites onto the camera target. State kept
 * between frames (previous view-projection, camera position, light direction and exposure) sets
 * how much of the last frame is reused. Hiding or resizing drops that state. Destroy must run to
 * unhook the static camera callbacks and free the textures, buffer and material.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;

namespace WeatherOverhaul
{
    internal sealed class CameraClouds
    {
        /// <summary>
        /// Scales only the horizontal position by the parallax and keeps the height: camera (200,
        /// 50, -40) with parallax 0.5 gives eye (100, 50, -20), and parallax 1 leaves the eye on
        /// the camera.
        /// </summary>
        public static Vector3 CloudEye(Vector3 camera, float parallax) =>
            new Vector3(camera.x * parallax, camera.y, camera.z * parallax);

        /// <summary>
        /// Four groups of nine weights. Read each group as three rows of three, and groups 1, 2 and
        /// 3 are group 0 mirrored left-right, top-bottom and both. The constructor packs each group
        /// into three Vector4s for the shader.
        /// </summary>
        private static readonly float[] DistanceWeights3x3 =
        {
            0.324652f, 0.535261f, 0.119433f, 0.535261f, 0.882497f, 0.196912f, 0.119433f, 0.196912f, 0.0439369f,
            0.119433f, 0.535261f, 0.324652f, 0.196912f, 0.882497f, 0.535261f, 0.0439369f, 0.196912f, 0.119433f,
            0.119433f, 0.196912f, 0.0439369f, 0.535261f, 0.882497f, 0.196912f, 0.324652f, 0.535261f, 0.119433f,
            0.0439369f, 0.196912f, 0.119433f, 0.196912f, 0.882497f, 0.535261f, 0.119433f, 0.535261f, 0.324652f
        };

        /// <summary>
        /// Tree mask, tree flag, latest data and sun fog colour are set as globals; every other ID
        /// is set on this material only.
        /// </summary>
        private static readonly int CameraId = Shader.PropertyToID("_WO_CloudCamera");
        private static readonly int TreeMaskId = Shader.PropertyToID("_WO_TreeMask");
        private static readonly int TreeShowId = Shader.PropertyToID("_WO_TreeMaskOn");
        private static readonly int SunFogColorId = Shader.PropertyToID("_SunFogColor");
        private static readonly int ForwardId = Shader.PropertyToID("_WO_CloudCamForward");
        private static readonly int Ray00Id = Shader.PropertyToID("_WO_CloudRay00");
        private static readonly int Ray10Id = Shader.PropertyToID("_WO_CloudRay10");
        private static readonly int Ray01Id = Shader.PropertyToID("_WO_CloudRay01");
        private static readonly int Ray11Id = Shader.PropertyToID("_WO_CloudRay11");
        private static readonly int PrevViewProjId = Shader.PropertyToID("_WO_CloudPrevViewProj");
        private static readonly int ViewProjId = Shader.PropertyToID("_WO_CloudViewProj");
        private static readonly int SizesId = Shader.PropertyToID("_WO_CloudSizes");
        private static readonly int FullId = Shader.PropertyToID("_WO_CloudFull");
        private static readonly int FrameId = Shader.PropertyToID("_WO_CloudFrame");
        private static readonly int HistoryId = Shader.PropertyToID("_WO_CloudHistory");
        private static readonly int MotionId = Shader.PropertyToID("_WO_CloudMotion");
        private static readonly int WeightsId = Shader.PropertyToID("_WO_DistanceWeights");
        private static readonly int TraceId = Shader.PropertyToID("_WO_CloudTrace");
        private static readonly int HistoryLightId = Shader.PropertyToID("_WO_CloudHistoryLight");
        private static readonly int HistoryDataId = Shader.PropertyToID("_WO_CloudHistoryData");
        private static readonly int LightId = Shader.PropertyToID("_WO_CloudLightRT");
        private static readonly int DataId = Shader.PropertyToID("_WO_CloudDataRT");
        private static readonly int DataLatestId = Shader.PropertyToID("_WO_CloudDataLatest");

        private readonly FramePipeline _pipeline;
        private readonly Material _material;
        /// <summary>
        /// Cleared and re-recorded on every pre-cull; the same instance stays attached to the
        /// pipeline while shown.
        /// </summary>
        private readonly CommandBuffer _cb = new CommandBuffer { name = "WeatherOverhaul clouds" };
        /// <summary>
        /// Ping-pong pairs: index _current is written this frame and 1 - _current is read as
        /// history; the two swap at the end of OnPreCull.
        /// </summary>
        private readonly RenderTexture[] _light = new RenderTexture[2];
        private readonly RenderTexture[] _data = new RenderTexture[2];
        private readonly RenderTargetIdentifier[] _mrt = new RenderTargetIdentifier[2];

        private RenderTexture _trace;
        private RenderTexture _treeMask;
        private int _current = 0;
        /// <summary>
        /// Counts pre-culls and feeds CloudHistory.Frame, which folds any int, including one
        /// wrapped negative, into 0..63.
        /// </summary>
        private int _frame = 0;
        /// <summary>
        /// Full is the camera's pixel size, inter is full or half of it in quarter mode, and trace
        /// is half of inter; set in Allocate.
        /// </summary>
        private int _fullW, _fullH, _interW, _interH, _traceW, _traceH;
        private bool _quarter;
        private bool _shown;

        private bool _historyValid;
        private Matrix4x4 _prevViewProj;
        private Vector3 _prevCameraPos;
        private Vector3 _prevLightDir;
        private float _prevExposure = 1f;

        public CloudQuality Quality;
        public float Exposure = 1f;
        public Vector3 LightDir = Vector3.up;
        public float FlashActivity = 0f;
        public bool DomeReady = false;
        /// <summary>
        /// Values below 1 still trace once.
        /// </summary>
        public int TraceRepeats = 1;
        public float Parallax = 1f;
        /// <summary>
        /// Only used to give the shader the camera's height above this level, floored at 1.
        /// </summary>
        public float WaterLevel = 30f;
        public YggdrasilBehindClouds Yggdrasil;
        public bool TreeBehind = true;
        public float TreeFog = 0.5f;
        public bool TreeAirHaze;

        public bool Shown => _shown;

        public CameraClouds(Shader clouds, FramePipeline pipeline)
        {
            _pipeline = pipeline;
            _material = new Material(clouds) { hideFlags = HideFlags.HideAndDontSave };
            // Three Vector4s per group: group 2 takes entries 18–21, 22–25 and 26, padded with
            // zeros, into slots 6, 7 and 8.
            var weights = new Vector4[4 * 3];
            for (int g = 0; g < 4; g++)
            {
                weights[g * 3] = new Vector4(
                    DistanceWeights3x3[g * 9], DistanceWeights3x3[g * 9 + 1],
                    DistanceWeights3x3[g * 9 + 2], DistanceWeights3x3[g * 9 + 3]);
                weights[g * 3 + 1] = new Vector4(
                    DistanceWeights3x3[g * 9 + 4], DistanceWeights3x3[g * 9 + 5],
                    DistanceWeights3x3[g * 9 + 6], DistanceWeights3x3[g * 9 + 7]);
                weights[g * 3 + 2] = new Vector4(DistanceWeights3x3[g * 9 + 8], 0f, 0f, 0f);
            }
            _material.SetVectorArray(WeightsId, weights);
            // These static callbacks fire for every camera, so both handlers filter on the
            // pipeline's camera; they stay hooked until Destroy.
            Camera.onPreCull += OnPreCull;
            Camera.onPostRender += OnPostRender;
        }

        public void Show(bool on)
        {
            // Repeated calls with the same state do nothing. Hiding also drops history, so showing
            // again starts from cleared textures. It zeroes the tree flag because the buffer that
            // would set it no longer runs.
            if (on == _shown) return;
            if (on)
            {
                _pipeline.Add(CameraEvent.BeforeImageEffectsOpaque, _cb);
            }
            else
            {
                _pipeline.Remove(_cb);
                _historyValid = false;
                Shader.SetGlobalFloat(TreeShowId, 0f);
            }
            _shown = on;
        }

        public void Destroy()
        {
            // Unhooks first so no callback runs on a half-torn-down object. Show(false) detaches
            // the buffer before it is released.
            Camera.onPreCull -= OnPreCull;
            Camera.onPostRender -= OnPostRender;
            Yggdrasil?.Restore();
            Show(false);
            _cb.Release(); ReleaseTargets();
            Object.Destroy(_material);
        }

        private void OnPostRender(Camera cam)
        {
            // Calls Yggdrasil's Restore after the pipeline's camera renders, whether or not the
            // clouds are shown.
            if (cam != null && cam == _pipeline.Camera) Yggdrasil?.Restore();
        }

        private void OnPreCull(Camera cam)
        {
            if (!_shown || cam == null || cam != _pipeline.Camera) return;

            // A true result forces the history weight to 0 through Validity.
            bool resized = Allocate(cam);
            CloudFrame frame = CloudHistory.Frame(_frame++);

            var camera = cam.transform.position;
            // No angle when there is no valid history or the history diagnostic is off, which
            // makes the weight 0. Example: the light turned 2° and the camera moved 5 m gives
            // weight 0.8, and a 150 m move gives 0.
            var angle = _historyValid && !WeatherDiagnostics.CloudHistoryOff
                ? Vector3.Angle(_prevLightDir, LightDir) : (float?)null;
            float weight = angle is float a
                ? CloudHistory.Validity(a, Vector3.Distance(_prevCameraPos, camera), resized) : 0f;

            var eye = CloudEye(camera, Parallax);
            // Translating by camera − eye before the camera's view puts the eye where the camera
            // is, so the stored matrices agree with the parallax eye sent in CameraId.
            var view = cam.worldToCameraMatrix * Matrix4x4.Translate(camera - eye);
            // Uses the non-jittered projection, so the matrix stored as next frame's previous
            // view-projection carries no projection jitter.
            var viewProj = cam.nonJitteredProjectionMatrix * view;

            // The w component is height above WaterLevel, at least 1: y 31.5 with level 30 gives
            // 1.5, and y 20 gives 1.
            _material.SetVector(CameraId, new Vector4(eye.x, eye.y, eye.z, Mathf.Max(1f, camera.y - this.WaterLevel)));
            _material.SetVector(ForwardId, cam.transform.forward);
            CameraRays.Corners(cam, out var ray00, out var ray10, out var ray01, out var ray11);
            _material.SetVector(Ray00Id, ray00); _material.SetVector(Ray10Id, ray10);
            _material.SetVector(Ray01Id, ray01); _material.SetVector(Ray11Id, ray11);
            // The first frame has nothing to reproject, so reprojection is the identity.
            _material.SetMatrix(PrevViewProjId, _historyValid ? _prevViewProj : viewProj);
            _material.SetMatrix(ViewProjId, viewProj);
            _material.SetVector(SizesId,
                new Vector4(_traceW, _traceH, _interW, _interH));
            // z is 2 in quarter mode and 1 otherwise, and w is 1 once the dome is ready.
            _material.SetVector(FullId,
                new Vector4(_fullW, _fullH, _quarter ? 2f : 1f, DomeReady ? 1f : 0f));
            // x is the sub-pixel 0..3, y the sample 0..15, and z the history weight. w falls with
            // flashes: 0.95 at no activity and 0.2375 at full.
            _material.SetVector(FrameId,
                new Vector4(frame.SubPixel, frame.Sample, weight,
                    0.95f * (1f - 0.75f * Mathf.Clamp01(FlashActivity))));
            float young = WeatherDiagnostics.CloudYoungSamples ?? CloudHistory.YoungSamples;
            // x rescales history when exposure changes: 2 after 1 gives 2, and a non-positive
            // previous exposure gives 1. w packs diagnostic bits 1, 2, 4 and 8, so clip off plus
            // motion view gives 10.
            _material.SetVector(HistoryId,
                new Vector4(_prevExposure > 0f ? Exposure / _prevExposure : 1f,
                    young,
                    WeatherDiagnostics.CloudHistoryBilinear ? 0f : 1f,
                    (WeatherDiagnostics.CloudNoiseSteppedPixel ? 1f : 0f)
                    + (WeatherDiagnostics.CloudClipOff ? 2f : 0f)
                    + (WeatherDiagnostics.CloudHistoryLinear ? 4f : 0f)
                    + (WeatherDiagnostics.CloudMotionView ? 8f : 0f)));
            _material.SetVector(MotionId, new Vector4(
                WeatherDiagnostics.CloudMotionLean ?? CloudHistory.MotionLean,
                WeatherDiagnostics.CloudMotionLeanPixels ?? CloudHistory.MotionLeanPixels, 0f, 0f));

            // The history this frame reads is the one the last one wrote.
            int read = 1 - _current;
            _material.SetTexture(TraceId, _trace);
            _material.SetTexture(HistoryLightId, _light[read]);
            _material.SetTexture(HistoryDataId, _data[read]);
            _material.SetTexture(LightId, _light[_current]);
            _material.SetTexture(DataId, _data[_current]);

            _cb.Clear();

            // When the history can't be used, the textures read as history are cleared to
            // transparent so nothing stale feeds the blend. This includes the first frame after
            // Allocate or Show.
            if (weight <= 0f)
            {
                _cb.SetRenderTarget(_light[read]);
                _cb.ClearRenderTarget(false, true, Color.clear);
                _cb.SetRenderTarget(_data[read]);
                _cb.ClearRenderTarget(false, true, Color.clear);
            }

            _cb.SetRenderTarget(_trace);
            // Material pass 1 draws a three-vertex procedural triangle into the trace texture once
            // per repeat, at least once.
            for (int repeat = 0; repeat < Mathf.Max(1, TraceRepeats); repeat++)
                _cb.DrawProcedural(Matrix4x4.identity, _material, 1, MeshTopology.Triangles, 3);

            _mrt[0] = _light[_current];
            _mrt[1] = _data[_current];
            // Pass 2 writes light and data together. The light texture is given as depth because
            // only the light textures were created with a depth buffer.
            _cb.SetRenderTarget(_mrt, _light[_current]);
            _cb.DrawProcedural(Matrix4x4.identity, _material, 2, MeshTopology.Triangles, 3);
            // Published globally so readers outside this material see the data written this frame.
            _cb.SetGlobalTexture(DataLatestId, _data[_current]);

            bool showTree = TreeBehind && Yggdrasil != null && Yggdrasil.Count > 0;
            // The mask is cleared every frame even with no tree, so the global mask never keeps an
            // old tree. The flag is 1 only when a tree is drawn and neither the haze diagnostic
            // nor TreeAirHaze is on.
            _cb.SetRenderTarget(_treeMask);
            _cb.ClearRenderTarget(false, true, Color.clear);
            if (showTree) Yggdrasil.DrawMask(_cb, _material, 4);
            _cb.SetGlobalTexture(TreeMaskId, _treeMask);
            _cb.SetGlobalFloat(TreeShowId, showTree && !WeatherDiagnostics.YggdrasilHazeOn && !TreeAirHaze ? 1f : 0f);

            _cb.SetRenderTarget(BuiltinRenderTextureType.CameraTarget);
            // The tree is drawn into the camera target before the composite pass 3.
            if (TreeBehind && Yggdrasil != null)
            {
                bool reuse = !WeatherDiagnostics.YggdrasilHazeOn && EnvManFogPatch.Have;
                // Read now, at recording time, not when the buffer runs. The swap to the game's
                // sun fog around the tree draw restores the value seen at pre-cull.
                var staged = Shader.GetGlobalVector(SunFogColorId);
                if (reuse) _cb.SetGlobalVector(SunFogColorId, YggdrasilBehindClouds.GameSunFog());
                Yggdrasil.DrawInto(_cb, WeatherDiagnostics.YggdrasilFogScale ?? TreeFog);
                if (reuse) _cb.SetGlobalVector(SunFogColorId, staged);
            }
            _cb.DrawProcedural(Matrix4x4.identity, _material, 3, MeshTopology.Triangles, 3);

            // Stored for the next frame's validity test and reprojection. The swap makes this
            // frame's targets next frame's history.
            _prevViewProj = viewProj;
            _prevCameraPos = camera;
            _prevLightDir = LightDir;
            _prevExposure = Exposure;
            _historyValid = true;
            _current = read;
        }

        // Returns whether the textures were recreated.
        private bool Allocate(Camera cam)
        {
            // Sizes are floored at 1 pixel. Nothing is rebuilt unless the camera size or quarter
            // mode changed or the targets were released.
            int fullW = Mathf.Max(1, cam.pixelWidth), fullH = Mathf.Max(1, cam.pixelHeight);
            bool quarter = Quality.QuarterResolution;
            if (_trace != null && fullW == _fullW && fullH == _fullH && quarter == _quarter) return false;

            ReleaseTargets();
            _fullW = fullW; _fullH = fullH; _quarter = quarter;
            // Rounds up at each halving: 1921×1080 in quarter mode gives inter 961×540 and trace
            // 481×270.
            _interW = quarter ? (fullW + 1) / 2 : fullW;
            _interH = quarter ? (fullH + 1) / 2 : fullH;
            _traceW = (_interW + 1) / 2;
            _traceH = (_interH + 1) / 2;

            // The trace is float and point-filtered at the smallest size, the tree mask is
            // full-size single-channel, and light and data are half-float and bilinear at inter
            // size.
            _trace = Create(_traceW, _traceH, 0, RenderTextureFormat.ARGBFloat, FilterMode.Point, "trace");
            _treeMask = Create(fullW, fullH, 0, RenderTextureFormat.R8, FilterMode.Point, "tree mask");
            WeatherDiagnostics.CloudTraceTexture = _trace;
            for (int p = 0; p < 2; p++)
            {
                _light[p] = Create(_interW, _interH, 16, RenderTextureFormat.ARGBHalf, FilterMode.Bilinear, "light " + p);
                _data[p] = Create(_interW, _interH, 0, RenderTextureFormat.ARGBHalf, FilterMode.Bilinear, "data " + p);
            }
            // New textures hold no history, so the next weight is 0 and they are cleared first.
            _historyValid = false;
            return true;
        }

        private static RenderTexture Create(int w, int h, int depth, RenderTextureFormat format, FilterMode filter, string name)
        {
            // Linear colour, clamped, no mips, hidden and not saved; Create allocates it at once.
            var rt = new RenderTexture(w, h, depth, format, RenderTextureReadWrite.Linear)
            {
                name = "WeatherOverhaul clouds " + name,
                wrapMode = TextureWrapMode.Clamp,
                filterMode = filter,
                useMipMap = false,
                hideFlags = HideFlags.HideAndDontSave
            };
            rt.Create();
            return rt;
        }

        private void ReleaseTargets()
        {
            // Skips null slots, so it works before the first Allocate. Nulling every field
            // afterwards makes Allocate rebuild on the next pre-cull.
            foreach (var rt in new[] { _trace, _treeMask, _light[0], _light[1], _data[0], _data[1] })
            {
                if (rt == null) continue;
                rt.Release(); Object.Destroy(rt);
            }
            _trace = _treeMask = _light[0] = _light[1] = _data[0] = _data[1] = null;
        }
    }
}
