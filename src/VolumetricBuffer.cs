/*
 * Records one reusable command buffer each frame that fills a 3D volumetric lighting texture and,
 * when the inputs ask for them, a half-resolution sun-shaft texture for the pipeline's camera. Set
 * stores the quality and inputs, and Show adds the buffer to the frame pipeline or removes it.
 * OnPreCull is hooked on every camera, but it only clears and re-records the buffer for the
 * pipeline camera, and it reallocates textures when their sizes change. The shaft march carries
 * state from frame to frame (the last eye position, the time and the fade) so it can fade shafts
 * in and decide how much history to keep. After each recording the lighting texture is bound
 * globally and Prepared is raised.
 */
using UnityEngine;
using UnityEngine.Rendering;

namespace WeatherOverhaul
{
    /// <summary>
    /// Allocates and owns the 3D lighting texture the volumetric pass writes, and runs the
    /// compute pass into it as part of the frame pipeline. The recording is rebuilt before
    /// the pipeline's camera culls; the texture is reallocated whenever the grid size or
    /// the slice count changes.
    /// </summary>
    internal sealed class VolumetricBuffer
    {
        /// <summary>
        /// Passed to the shafts kernel as the first component of _WO_ShaftParams, so this count is
        /// fixed here and not taken from the quality settings.
        /// </summary>
        private const int ShaftSteps = 16;

        /// <summary>
        /// Property IDs are hashed once, when the type loads, so each re-record passes ints rather
        /// than strings; each name must match a declaration in the compute shader or the value is
        /// not bound.
        /// </summary>
        private static readonly int Size = Shader.PropertyToID("_WO_VolSize");
        private static readonly int Screen = Shader.PropertyToID("_WO_VolScreen");
        private static readonly int EncodeId = Shader.PropertyToID("_WO_VolEncode");
        private static readonly int DecodeId = Shader.PropertyToID("_WO_VolDecode");
        private static readonly int Ray00 = Shader.PropertyToID("_WO_VolRay00");
        private static readonly int Ray10 = Shader.PropertyToID("_WO_VolRay10");
        private static readonly int Ray01 = Shader.PropertyToID("_WO_VolRay01");
        private static readonly int Ray11 = Shader.PropertyToID("_WO_VolRay11");
        private static readonly int CameraId = Shader.PropertyToID("_WO_VolCamera");
        private static readonly int ForwardId = Shader.PropertyToID("_WO_VolForward");
        private static readonly int ZId = Shader.PropertyToID("_WO_VolZ");
        private static readonly int LayersId = Shader.PropertyToID("_WO_VolLayers");
        private static readonly int SeaId = Shader.PropertyToID("_WO_VolSea");
        private static readonly int NoiseParamsId = Shader.PropertyToID("_WO_VolNoiseParams");
        private static readonly int NoiseId = Shader.PropertyToID("_WO_VolNoise");
        private static readonly int FogId = Shader.PropertyToID("_WO_VolFog");
        private static readonly int SunFogId = Shader.PropertyToID("_WO_VolSunFog");
        private static readonly int LightId = Shader.PropertyToID("_WO_VolLight");
        private static readonly int FadeId = Shader.PropertyToID("_WO_VolFade");
        private static readonly int CookieId = Shader.PropertyToID("_WO_VolCookie");
        private static readonly int CookieMatrixId = Shader.PropertyToID("_WO_VolCookieMatrix");
        private static readonly int CookieParamsId = Shader.PropertyToID("_WO_VolCookieParams");
        private static readonly int ShadowId = Shader.PropertyToID("_WO_Shadow");
        private static readonly int LightingId = Shader.PropertyToID("_WO_VolLighting");
        private static readonly int NearId = Shader.PropertyToID("_WO_VolNear");
        private static readonly int GlowId = Shader.PropertyToID("_WO_VolGlow");
        private static readonly int FogSkyId = Shader.PropertyToID("_WO_FogSky");
        private static readonly int FogSkyParamsId = Shader.PropertyToID("_WO_FogSkyParams");
        private static readonly int FogSkyRingId = Shader.PropertyToID("_WO_FogSkyRing");
        private static readonly int ShaftsOutId = Shader.PropertyToID("_WO_ShaftsOut");
        private static readonly int ShaftsInId = Shader.PropertyToID("_WO_ShaftsIn");
        private static readonly int ShaftSizeId = Shader.PropertyToID("_WO_ShaftSize");
        private static readonly int ShaftParamsId = Shader.PropertyToID("_WO_ShaftParams");
        private static readonly int ShaftSunId = Shader.PropertyToID("_WO_ShaftSun");
        private static readonly int ShaftDebugId = Shader.PropertyToID("_WO_ShaftDebug");
        private static readonly int ShaftGlareId = Shader.PropertyToID("_WO_ShaftGlare");
        private static readonly int ShaftStrengthId = Shader.PropertyToID("_WO_ShaftStrength");
        private static readonly int GameLightId = Shader.PropertyToID("_WO_VolGameLight");
        private static readonly int BlueNoiseId = Shader.PropertyToID("_WO_VolBlueNoise");
        private static readonly int FogSkyLitId = Shader.PropertyToID("_WO_FogSkyLit");
        private static readonly int AirTableId = Shader.PropertyToID("_WO_AirTable");
        private static readonly int AirHorizonId = Shader.PropertyToID("_WO_AirTableHorizon");
        private static readonly int AirTableParamsId = Shader.PropertyToID("_WO_AirTableParams");
        private static readonly int CloudDataId = Shader.PropertyToID("_WO_VolCloudData");
        private static readonly int GameSkyId = Shader.PropertyToID("_WO_VolGameSky");
        private static readonly int GroundId = Shader.PropertyToID("_WO_VolGround");
        private static readonly int ShaftDustId = Shader.PropertyToID("_WO_ShaftDust");
        private static readonly int ShaftGapId = Shader.PropertyToID("_WO_ShaftGap");
        private static readonly int ShaftShadeId = Shader.PropertyToID("_WO_ShaftShade");
        private static readonly int ShaftBeamId = Shader.PropertyToID("_WO_ShaftBeam");
        private static readonly int ShaftHistoryId = Shader.PropertyToID("_WO_ShaftHistory");
        private static readonly int ShaftPatchAId = Shader.PropertyToID("_WO_ShaftPatchSizeA");
        private static readonly int ShaftPatchBId = Shader.PropertyToID("_WO_ShaftPatchSizeB");
        private static readonly int ShaftPatchStepId = Shader.PropertyToID("_WO_ShaftPatchStep");

        /// <summary>
        /// The four kernel indices below are looked up once in the constructor and reused on every
        /// re-record.
        /// </summary>
        private readonly ComputeShader _cs;
        private readonly int _kernel;
        private readonly int _shaftsKernel;
        private readonly int _blurH;
        private readonly int _blurV;
        private readonly Texture _noise;
        private readonly Texture _blueNoise;
        private readonly AirLamps _lamps;
        /// <summary>
        /// Scratch array that VolumeLight.SizeCurve fills on every shaft march; it is sent as two
        /// Vector4s, so it must hold exactly eight entries.
        /// </summary>
        private readonly float[] _patchSize = new float[8];
        private readonly FramePipeline _pipeline;
        private readonly SunShadowCapture _shadows;
        /// <summary>
        /// This one instance stays registered with the pipeline while shown; OnPreCull clears it
        /// and records it again, so the pipeline never needs it swapped.
        /// </summary>
        private readonly CommandBuffer _cb = new CommandBuffer { name = "WeatherOverhaul volumetric light" };

        /// <summary>
        /// Latest values from Set; nothing is recorded until the next pre-cull of the pipeline
        /// camera reads them.
        /// </summary>
        private VolumeQuality _q;
        private VolumeInputs _in;
        // The tuning used until the module hands its own.
        private static readonly ShaftTuning Defaults = new ShaftTuning();
        /// <summary>
        /// Grid dimensions of Lighting as last allocated; Allocate compares against them to skip
        /// reallocation.
        /// </summary>
        private int _w, _h, _slices;
        /// <summary>
        /// Half the camera's pixel size, rounded up: a 1921x1080 camera gives 961x540.
        /// </summary>
        private int _shaftW, _shaftH;
        private RenderTexture _shafts, _shaftsTemp;
        /// <summary>
        /// Mirrors whether _cb is in the pipeline, so repeated Show calls with the same value do
        /// nothing.
        /// </summary>
        private bool _shown;
        // The shafts' fade-in since they were last off, the eased shade round the eye, and the
        // place and time of the last march (for the shaft history).
        private float _shaftFade;
        private float _shade;
        /// <summary>
        /// False on the first march, after shafts were off, and after hiding; the next march then
        /// uses a dt of zero and a NaN distance, so no history is kept.
        /// </summary>
        private bool _hadShafts;
        private Vector3 _shaftEye;
        private float _shaftAt;

        /// <summary>
        /// Null until the first pre-cull while shown, and null again after Show(false) or Destroy.
        /// </summary>
        public RenderTexture Lighting { get; private set; }

        /// <summary>
        /// Null whenever the current inputs turn shafts off, even if the texture from an earlier
        /// frame still exists.
        /// </summary>
        public RenderTexture Shafts => _in.Shafts ? _shafts : null;

        /// <summary>
        /// Raised at the end of each re-record, after the global texture is set, so handlers see
        /// this frame's Range, EncodeParams and Lighting.
        /// </summary>
        public event System.Action<VolumetricBuffer> Prepared;

        /// <summary>
        /// The xyz of the depth codings from VolumeGrid, with w zero, refreshed on every pre-cull
        /// of the pipeline camera.
        /// </summary>
        public Vector4 EncodeParams { get; private set; }
        public Vector4 DecodeParams { get; private set; }
        /// <summary>
        /// Distance of the last slice, worked out from the decoding and the slice count, so it can
        /// differ from the quality's Range.
        /// </summary>
        public float Range { get; private set; }
        public int Slices => _slices;

        // The lamps lit in the volume this frame, those with a shadow map, and the maps drawn now.
        public int Lamps => _lamps.Count;
        public int LampShadows => _lamps.Shadowed;
        public int LampMapsDrawnNow() => _lamps.MapsDrawnNow();

        /// <summary>
        /// Hooks Camera.onPreCull at once, so each instance must be Destroyed to unhook; nothing is
        /// recorded until Show(true).
        /// </summary>
        public VolumetricBuffer(ComputeShader cs, Texture noise, Texture blueNoise, FramePipeline pipeline, SunShadowCapture shadows, Shader lampDepth)
        {
            _cs = cs;
            _kernel = cs.FindKernel("Lighting");
            _shaftsKernel = cs.FindKernel("Shafts");
            _blurH = cs.FindKernel("ShaftsBlurH");
            _blurV = cs.FindKernel("ShaftsBlurV");
            _noise = noise;
            _blueNoise = blueNoise;
            _pipeline = pipeline;
            _shadows = shadows;
            // The lamps of the volume; also the table the rain glow reads (AirLamps.Current).
            _lamps = new AirLamps(cs, lampDepth);
            // A static event, so it keeps this instance reachable until Destroy removes the
            // handler.
            Camera.onPreCull += OnPreCull;
        }

        /// <summary>
        /// Only stores the values; they take effect when the next pre-cull records the buffer.
        /// </summary>
        public void Set(in VolumeQuality q, in VolumeInputs inputs)
        {
            _q = q;
            _in = inputs;
        }

        /// <summary>
        /// Showing adds the buffer before opaque image effects. Hiding also clears the lamps, drops
        /// the shaft history and frees both textures, so the next pre-cull after showing again
        /// allocates fresh ones.
        /// </summary>
        public void Show(bool on)
        {
            if (on == _shown)
                return;
            if (on)
                _pipeline.Add(CameraEvent.BeforeImageEffectsOpaque, _cb);
            else
            {
                _pipeline.Remove(_cb);
                _lamps.Clear();
                _hadShafts = false;
                ReleaseTargets();
            }
            _shown = on;
        }

        /// <summary>
        /// Show(false) runs first so the buffer leaves the pipeline before it is released.
        /// </summary>
        public void Destroy()
        {
            Show(false);
            Camera.onPreCull -= OnPreCull;
            _cb.Release();
            _lamps.Destroy();
            ReleaseTargets();
        }

        /// <summary>
        /// Re-records the compute dispatch before the pipeline's camera renders: the
        /// recording changes with the camera's resolution, the quality setting and the
        /// current inputs. Other cameras are ignored.
        /// </summary>
        private void OnPreCull(Camera cam)
        {
            // Any other camera, and every camera while hidden, leaves the recording as it was.
            if (!_shown || cam == null || cam != _pipeline.Camera)
                return;
            // VolumeGrid.Size maps the pixel size to the grid size; Allocate only reallocates when
            // that size or the quality's slice count changed.
            VolumeGrid.Size(cam.pixelWidth, cam.pixelHeight, out int w, out int h);
            Allocate(w, h, _q.Slices);
            float near = cam.nearClipPlane;
            // Both codings span from the near clip plane to near plus the quality's range.
            DepthCoding encode = VolumeGrid.Encoding(near, near + _q.Range);
            DepthCoding decode = VolumeGrid.Decoding(near, near + _q.Range);
            Range = VolumeGrid.LastSliceDistance(decode, _slices);
            EncodeParams = new Vector4(encode.X, encode.Y, encode.Z, 0f);
            DecodeParams = new Vector4(decode.X, decode.Y, decode.Z, 0f);
            Vector3 eye = cam.transform.position;
            // Gives the shadow far distance and fade, which are packed into _WO_VolFade below.
            VolumeLight.Fade(Range, out float shadowFar, out float shadowFade);
            // Z-buffer parameters for linearising depth.
            float farClip = cam.farClipPlane;
            // These match Unity's _ZBufferParams z and w. With near 0.3 and far 1000 and no
            // reversed Z, ratio is 3333.3, eyeZ is -3332.3 and eyeW is 3333.3, sent as -3.3323 and
            // 3.3333 after dividing by far.
            float ratio = farClip / near;
            bool reversed = SystemInfo.usesReversedZBuffer;
            float eyeZ = reversed ? -1f + ratio : 1f - ratio;
            float eyeW = reversed ? 1f : ratio;
            // The buffer is reused, so without clearing it every frame's commands would pile up.
            _cb.Clear();
            // The w component is the inverse slice count: 64 slices give 0.015625.
            _cb.SetComputeVectorParam(_cs, Size, new Vector4(_w, _h, _slices, 1f / _slices));
            _cb.SetComputeVectorParam(_cs, Screen, new Vector4(cam.pixelWidth, cam.pixelHeight, 0, 0));
            _cb.SetComputeVectorParam(_cs, EncodeId, EncodeParams);
            _cb.SetComputeVectorParam(_cs, DecodeId, new Vector4(decode.X, decode.Y, decode.Z, 0f));
            // Four corner vectors of the camera frustum, named by their x and y screen corner.
            CameraRays.Corners(cam, out Vector3 c00, out Vector3 c10, out Vector3 c01, out Vector3 c11);
            _cb.SetComputeVectorParam(_cs, Ray00, c00);
            _cb.SetComputeVectorParam(_cs, Ray10, c10);
            _cb.SetComputeVectorParam(_cs, Ray01, c01);
            _cb.SetComputeVectorParam(_cs, Ray11, c11);
            // The water value rides in w; the shaft pass also uses it to find the eye's height
            // above water.
            _cb.SetComputeVectorParam(_cs, CameraId, new Vector4(eye.x, eye.y, eye.z, _in.Water));
            _cb.SetComputeVectorParam(_cs, ForwardId, cam.transform.forward);
            _cb.SetComputeVectorParam(_cs, ZId, new Vector4(reversed ? 1f : 0f, 0f, eyeZ / farClip, eyeW / farClip));
            _cb.SetComputeVectorParam(_cs, LayersId, new Vector4(_in.Haze.Density, _in.Haze.Height, _in.Mist.Density, _in.Mist.Height));
            // Sea height and near reach are floored at 1 and the mist cap at 0, so the kernel
            // never gets a zero or negative height or reach.
            _cb.SetComputeVectorParam(_cs, SeaId, new Vector4(_in.Sea.Density, Mathf.Max(_in.Sea.Height, 1f), 0f, 0f));
            _cb.SetComputeVectorParam(_cs, NearId, new Vector4(_in.Near, Mathf.Max(_in.NearReach, 1f), Mathf.Max(_in.MistCap, 0f), WeatherDiagnostics.AirMistLog ? 1f : 0f));
            // The glow towards the light and to its side and back, and the lamps' share.
            var t = _in.Tuning ?? Defaults;
            // LampGlow is clamped to be non-negative before it is scaled by VolumeLight.LampGain.
            _cb.SetComputeVectorParam(_cs, GlowId, new Vector4(t.Glow, t.Side, t.Back, Mathf.Max(0f, _in.LampGlow) * VolumeLight.LampGain));
            _cb.SetComputeVectorParam(_cs, NoiseParamsId, new Vector4(VolumeLight.NoiseScale, VolumeLight.NoiseStrength, _in.Wind.x, _in.Wind.y));
            // The game's sky fog and its band, the ground under the eye, night and roof.
            _cb.SetComputeVectorParam(_cs, GameSkyId, new Vector4(_in.GameSky, _in.GameSkyMin, _in.GameSkyMax, _in.GameSkyBehind));
            _cb.SetComputeVectorParam(_cs, GroundId, new Vector4(_in.Ground, _in.Night ? 1f : 0f, _in.Roofed ? 1f : 0f, 0f));
            // Game light is clamped to 0..1 into w beside the linear fog colour.
            _cb.SetComputeVectorParam(_cs, FogId, new Vector4(_in.FogLinear.r, _in.FogLinear.g, _in.FogLinear.b, Mathf.Clamp01(_in.GameLight)));
            _cb.SetComputeVectorParam(_cs, SunFogId, _in.SunFogLinear);
            // FogSkyParams.x acts as an on flag: the fog sky is used only when it is above 0.5 and
            // both textures exist.
            bool fogSky = _in.FogSky != null && _in.FogSkyRing != null && _in.FogSkyParams.x > 0.5f;
            // Without a fog sky a black stand-in is bound and the parameters are zeroed.
            _cb.SetComputeTextureParam(_cs, _kernel, FogSkyId, fogSky ? _in.FogSky : (Texture)Texture2D.blackTexture);
            _cb.SetComputeTextureParam(_cs, _kernel, FogSkyRingId, fogSky ? _in.FogSkyRing : (Texture)Texture2D.blackTexture);
            _cb.SetComputeVectorParam(_cs, FogSkyParamsId, fogSky ? _in.FogSkyParams : Vector4.zero);
            // The lit fog sky also needs its own texture; otherwise black is bound even when the
            // fog sky is on.
            _cb.SetComputeTextureParam(_cs, _kernel, FogSkyLitId, fogSky && _in.FogSkyLit != null ? _in.FogSkyLit : (Texture)Texture2D.blackTexture);
            // The air table likewise: black and zeroed parameters while the sky draws none.
            bool airTable = _in.AirTable != null && _in.AirHorizon != null;
            _cb.SetComputeTextureParam(_cs, _kernel, AirTableId, airTable ? _in.AirTable : (Texture)Texture2D.blackTexture);
            _cb.SetComputeTextureParam(_cs, _kernel, AirHorizonId, airTable ? _in.AirHorizon : (Texture)Texture2D.blackTexture);
            _cb.SetComputeVectorParam(_cs, AirTableParamsId, airTable ? _in.AirTableParams : Vector4.zero);
            // Cloud data falls back to black on its own, apart from the fog sky and air table.
            _cb.SetComputeTextureParam(_cs, _kernel, CloudDataId, _in.CloudData != null ? _in.CloudData : (Texture)Texture2D.blackTexture);
            // While shafts are on, w is zero here and the share goes to the shafts pass through
            // _WO_ShaftSun.w.
            _cb.SetComputeVectorParam(_cs, LightId, new Vector4(_in.Glow.x, _in.Glow.y, _in.Glow.z, _in.Shafts ? 0f : _in.Share));
            _cb.SetComputeVectorParam(_cs, GameLightId, _in.Light);
            // Packs the shadows-on flag, the fade, the far distance and a flag for whether a
            // cookie is bound.
            _cb.SetComputeVectorParam(_cs, FadeId, new Vector4(_in.ShadowsOn ? 1f : 0f, shadowFade, shadowFar, _in.Cookie != null ? 1f : 0f));
            _cb.SetComputeMatrixParam(_cs, CookieMatrixId, _in.CookieMatrix);
            // The cookie size is floored at 1 before it is inverted: a size of 0 gives 1, and 256
            // gives about 0.0039.
            _cb.SetComputeVectorParam(_cs, CookieParamsId, new Vector4(1f / Mathf.Max(_in.CookieSize, 1f), 0.5f, 0f, 0f));
            _cb.SetComputeBufferParam(_cs, _kernel, ShadowId, _shadows.Constants);
            _cb.SetComputeTextureParam(_cs, _kernel, NoiseId, _noise);
            // Without blue noise, the plain noise texture is bound in its place.
            _cb.SetComputeTextureParam(_cs, _kernel, BlueNoiseId, _blueNoise != null ? _blueNoise : _noise);
            // The lamps near the eye, with their shadow maps, lit in the volume.
            _lamps.Bind(_cb, _kernel, cam, _q.Lamps, _q.LampShadows, _in.LampGlow);
            // Without a cookie, white is bound.
            _cb.SetComputeTextureParam(_cs, _kernel, CookieId, _in.Cookie != null ? _in.Cookie : (Texture)Texture2D.whiteTexture);
            _cb.SetComputeTextureParam(_cs, _kernel, LightingId, Lighting);
            // Groups round up to cover the grid in 8x8 tiles: a 160-wide grid needs 20 groups and
            // a 161-wide grid needs 21. There is one group along z.
            _cb.DispatchCompute(_cs, _kernel, (_w + 7) / 8, (_h + 7) / 8, 1);
            if (_in.Shafts)
                MarchShafts(cam, fogSky, t);
            else
            {
                // Resetting these makes the next shafts fade in from zero and discard any history.
                _shaftFade = 0f;
                _hadShafts = false;
            }
            // Set now, when recording, and not inside _cb; rebinding every frame keeps the global
            // pointing at Lighting after a reallocation.
            Shader.SetGlobalTexture(LightingId, Lighting);
            Prepared?.Invoke(this);
        }

        /// <summary>
        /// Marches the sun shafts into a half-resolution texture, then smooths them with
        /// two separable blur passes.
        /// </summary>
        private void MarchShafts(Camera cam, bool fogSky, ShaftTuning t)
        {
            // Worked out before AllocateShafts, because afterwards the sizes always match. It is
            // also true on first allocation, and after Allocate freed the shafts along with the
            // lighting.
            bool resized = _shafts == null || (cam.pixelWidth + 1) / 2 != _shaftW || (cam.pixelHeight + 1) / 2 != _shaftH;
            AllocateShafts((cam.pixelWidth + 1) / 2, (cam.pixelHeight + 1) / 2);
            float now = Time.unscaledTime;
            // With no earlier march, dt is zero and the distance moved is NaN; both feed the
            // easing and history checks below.
            float dt = _hadShafts ? now - _shaftAt : 0f;
            Vector3 eye = cam.transform.position;
            float moved = _hadShafts ? Vector3.Distance(eye, _shaftEye) : float.NaN;
            // The shafts come in over FadeSeconds after they were off; the shade round the eye eases
            // over ShadeSeconds; the last frames' shafts are kept by Smoothing unless the eye jumped.
            _shaftFade = Mathf.Lerp(_shaftFade, 1f, VolumeLight.SeenEase(dt, t.FadeSeconds, false));
            // The shade is recomputed from scratch each frame; the last argument is true on the
            // first march after shafts were off.
            _shade = VolumeLight.SeenEase(dt, t.ShadeSeconds, !_hadShafts);
            // Keep is zero when VolumeLight.ShaftHistoryUsable rejects the history, given whether
            // there was a march, how far the eye moved and whether the texture was resized.
            float keep = VolumeLight.ShaftHistoryUsable(_hadShafts, moved, resized) ? VolumeLight.ShaftHistoryKeep(dt, t.Smoothing) : 0f;
            _cb.SetComputeVectorParam(_cs, ShaftHistoryId, new Vector4(keep, VolumeLight.ShaftHeld(moved, dt), _shade, _shaftFade));
            // This state is stored when the buffer is recorded, not when the GPU runs it.
            _hadShafts = true;
            _shaftEye = eye;
            _shaftAt = now;
            // The dust the shafts light, and where it collapses into ripples of mist.
            _cb.SetComputeVectorParam(_cs, ShaftDustId, new Vector4(_in.Dust, VolumeLight.DustLimit(_in.Dust, t), t.DustHeight, t.DustRange));
            // The gaps of light on the ground: their share, how closed round, and how high.
            _cb.SetComputeVectorParam(_cs, ShaftGapId, new Vector4(_in.GapShare, _in.GapLowLight,
                _in.GapShade > 0f ? _in.GapShade : VolumeLight.GapShadeDefault, t.GapAboveGround));
            _cb.SetComputeVectorParam(_cs, ShaftShadeId, new Vector4(t.ShadeRadius, t.ShadeFrom, t.ShadeFull, t.WindowGain));
            _cb.SetComputeVectorParam(_cs, ShaftBeamId, new Vector4(VolumeLight.BeamGain(_in.ShaftStrength, _in.Night, t),
                VolumeLight.GapCells, VolumeLight.GapCell, VolumeLight.GapPlaneStep));
            // SizeCurve fills the eight patch sizes and returns the step sent beside them.
            float patchStep = VolumeLight.SizeCurve(t.PatchSize, _patchSize);
            _cb.SetComputeVectorParam(_cs, ShaftPatchAId, new Vector4(_patchSize[0], _patchSize[1], _patchSize[2], _patchSize[3]));
            _cb.SetComputeVectorParam(_cs, ShaftPatchBId, new Vector4(_patchSize[4], _patchSize[5], _patchSize[6], _patchSize[7]));
            _cb.SetComputeFloatParam(_cs, ShaftPatchStepId, patchStep);
            // The size comes with its reciprocals in z and w: 960x540 gives about 0.00104 and
            // 0.00185.
            _cb.SetComputeVectorParam(_cs, ShaftSizeId, new Vector4(_shaftW, _shaftH, 1f / _shaftW, 1f / _shaftH));
            _cb.SetComputeVectorParam(_cs, ShaftParamsId,
                new Vector4(ShaftSteps, Range, _in.PhaseG, cam.transform.position.y - _in.Water));
            _cb.SetComputeFloatParam(_cs, ShaftDebugId, WeatherDiagnostics.AirShaftsLitView ? 1f : 0f);
            // Glare limit for the direct sun.
            _cb.SetComputeFloatParam(_cs, ShaftGlareId, CloudLook.GlareLimit(1f));
            // Strength is clamped to be non-negative and scaled by the fade, so shafts ramp in
            // after being off.
            _cb.SetComputeFloatParam(_cs, ShaftStrengthId, Mathf.Max(0f, _in.ShaftStrength) * _shaftFade);
            _cb.SetComputeVectorParam(_cs, ShaftSunId, new Vector4(_in.SunLinear.r, _in.SunLinear.g, _in.SunLinear.b, _in.Share));
            // Texture and buffer bindings are per kernel in Unity, so the shafts kernel needs its
            // own; vector and float params set earlier apply to every kernel of the shader.
            _cb.SetComputeTextureParam(_cs, _shaftsKernel, FogSkyId, fogSky ? _in.FogSky : (Texture)Texture2D.blackTexture);
            _cb.SetComputeTextureParam(_cs, _shaftsKernel, FogSkyRingId, fogSky ? _in.FogSkyRing : (Texture)Texture2D.blackTexture);
            _cb.SetComputeBufferParam(_cs, _shaftsKernel, ShadowId, _shadows.Constants);
            _cb.SetComputeTextureParam(_cs, _shaftsKernel, NoiseId, _noise);
            _cb.SetComputeTextureParam(_cs, _shaftsKernel, BlueNoiseId, _blueNoise != null ? _blueNoise : _noise);
            _cb.SetComputeTextureParam(_cs, _shaftsKernel, CloudDataId, _in.CloudData != null ? _in.CloudData : (Texture)Texture2D.blackTexture);
            _cb.SetComputeTextureParam(_cs, _shaftsKernel, CookieId, _in.Cookie != null ? _in.Cookie : (Texture)Texture2D.whiteTexture);
            _cb.SetComputeTextureParam(_cs, _shaftsKernel, ShaftsOutId, _shafts);
            // All three dispatches share these counts because they work on textures of the same
            // size.
            int gx = (_shaftW + 7) / 8, gy = (_shaftH + 7) / 8;
            _cb.DispatchCompute(_cs, _shaftsKernel, gx, gy, 1);
            // Horizontal blur reads the march result into the temp texture, and the vertical blur
            // writes back into _shafts, so the final result is what Shafts exposes.
            _cb.SetComputeTextureParam(_cs, _blurH, ShaftsInId, _shafts);
            _cb.SetComputeTextureParam(_cs, _blurH, ShaftsOutId, _shaftsTemp);
            _cb.DispatchCompute(_cs, _blurH, gx, gy, 1);
            _cb.SetComputeTextureParam(_cs, _blurV, ShaftsInId, _shaftsTemp);
            _cb.SetComputeTextureParam(_cs, _blurV, ShaftsOutId, _shafts);
            _cb.DispatchCompute(_cs, _blurV, gx, gy, 1);
        }

        /// <summary>
        /// Does nothing when the size is unchanged; otherwise it frees both textures and makes both
        /// anew at the new size.
        /// </summary>
        private void AllocateShafts(int w, int h)
        {
            if (_shafts != null && w == _shaftW && h == _shaftH)
                return;
            ReleaseShafts();
            _shaftW = w;
            _shaftH = h;
            _shafts = CreateFlat("WeatherOverhaul sun shafts", w, h);
            _shaftsTemp = CreateFlat("WeatherOverhaul sun shafts blur", w, h);
        }

        /// <summary>
        /// A 2D float RGBA target with random write so compute kernels can write it;
        /// HideAndDontSave leaves releasing and destroying it to this class.
        /// </summary>
        private static RenderTexture CreateFlat(string name, int w, int h)
        {
            var rt = new RenderTexture(w, h, 0, RenderTextureFormat.ARGBFloat,
                RenderTextureReadWrite.Linear);
            rt.name = name;
            rt.enableRandomWrite = true;
            rt.filterMode = FilterMode.Bilinear;
            rt.wrapMode = TextureWrapMode.Clamp;
            rt.useMipMap = false;
            rt.hideFlags = HideFlags.HideAndDontSave;
            rt.Create();
            return rt;
        }

        private void ReleaseShafts()
        {
            // Handles either or both textures being null, as after an earlier release.
            foreach (var rt in new[] { _shafts, _shaftsTemp })
            {
                if (rt == null)
                    continue;
                rt.Release();
                Object.Destroy(rt);
            }
            _shafts = _shaftsTemp = null;
        }

        /// <summary>
        /// ReleaseTargets also frees the shaft textures, so a grid change forces the next march to
        /// reallocate them and drop its history.
        /// </summary>
        private void Allocate(int w, int h, int slices)
        {
            if (Lighting != null && w == _w && h == _h && slices == _slices)
                return;
            ReleaseTargets();
            _w = w;
            _h = h;
            _slices = slices;
            Lighting = Create("WeatherOverhaul volumetric lighting");
        }

        /// <summary>
        /// Reads _w, _h and _slices, so it must be called after Allocate sets them.
        /// </summary>
        private RenderTexture Create(string name)
        {
            // Half-float 3D volume, one depth slice per volume slice, filtered bilinearly.
            var rt = new RenderTexture(_w, _h, 0, RenderTextureFormat.ARGBHalf, RenderTextureReadWrite.Linear);
            rt.name = name;
            rt.dimension = TextureDimension.Tex3D;
            rt.volumeDepth = _slices;
            rt.enableRandomWrite = true;
            rt.filterMode = FilterMode.Bilinear;
            rt.wrapMode = TextureWrapMode.Clamp;
            rt.useMipMap = false;
            rt.hideFlags = HideFlags.HideAndDontSave;
            rt.Create();
            return rt;
        }

        /// <summary>
        /// Release frees the GPU memory and Object.Destroy frees the object; nulling Lighting makes
        /// the next Allocate create a new one.
        /// </summary>
        private void ReleaseTargets()
        {
            if (Lighting != null)
            {
                Lighting.Release();
                Object.Destroy(Lighting);
            }
            Lighting = null;
            ReleaseShafts();
        }
    }
}
