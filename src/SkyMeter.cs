using System;
using System.Collections.Generic;
using System.IO;
using BepInEx;
using HarmonyLib;
using UnityEngine;
using UnityEngine.Rendering;

namespace WeatherOverhaul;

/// <summary>
/// Measures how bright, and in what colour, the game's own sky and the mod's sky actually appear. Each is
/// rendered from a hidden camera into a small texture and read back asynchronously: the whole dome, then
/// views aimed towards and away from the light, and, where the game's clouds are present, those clouds
/// over black, the mod's clouds over black, and the game's clouds over their own sky. One step is taken
/// per request, and the readings are published together once the whole set has arrived.
/// </summary>
internal sealed class SkyMeter
{
    /// <summary>Seconds between the starts of two measurements.</summary>
    private const float Interval = 0.5f;
    /// <summary>
    /// Each frame is 32×32, so each readback averages 1024 pixels.
    /// </summary>
    private const int Size = 32;

    private readonly GameObject _go;
    private readonly Camera _cam;
    private readonly RenderTexture _vanillaRt, _oursRt, _vanillaTowardRt, _vanillaAwayRt, _oursTowardRt, _oursAwayRt,
                                   _vanillaCloudTowardRt, _vanillaCloudAwayRt, _oursCloudTowardRt, _oursCloudAwayRt,
                                   _vanillaSeenTowardRt, _vanillaSeenAwayRt;
    private readonly FramePipeline _pipeline;
    private readonly Action _frameEnded;

    public bool Fresh { get; private set; }

    public float Vanilla => SkyExposure.Luminance(_vanilla);
    public float Ours => SkyExposure.Luminance(_ours);
    public bool HasColour => _hasColour;
    public Rgb VanillaToward => _vanillaToward;
    public Rgb OursToward => _oursToward;
    public Rgb VanillaAway => _vanillaAway;
    public Rgb OursAway => _oursAway;

    private float _next;

    private int _pending;
    private Readings _set;

    private Quaternion _toward, _away;
    private int _cloudLayer;
    private Rgb _vanilla, _ours, _vanillaToward, _oursToward, _vanillaAway, _oursAway,
                _tintToward, _tintAway, _vanillaCloudToward, _oursCloudToward, _vanillaCloudAway, _oursCloudAway,
                _cloudTintToward, _cloudTintAway;
    private float _vanillaCloudLit, _oursCloudLit, _exposure;
    private bool _hasColour, _hasCloudColour;

    public bool HasCloudColour => _hasCloudColour;
    public Rgb VanillaCloudToward => _vanillaCloudToward;
    public Rgb OursCloudToward => _oursCloudToward;
    public Rgb VanillaCloudAway => _vanillaCloudAway;
    public Rgb OursCloudAway => _oursCloudAway;
    /// <summary>
    /// How bright the game's own clouds appear over their own sky: the mean luminance of that frame over
    /// the pixels the clouds cover, towards and away from the light. Where no such mean can be taken the
    /// clouds' reading over black stands in.
    /// </summary>
    public float VanillaCloudLit => _vanillaCloudLit;
    /// <summary>
    /// Those clouds over black rather than over their sky: the mean of their lit values towards and away
    /// from the light.
    /// </summary>
    public float VanillaCloudLitOverBlack { get; private set; }
    public float OursCloudLit => _oursCloudLit;

    public Rgb CloudTintTowardAtReading => _cloudTintToward;
    public Rgb CloudTintAwayAtReading => _cloudTintAway;
    public float ExposureAtReading => _exposure;
    public Rgb TintTowardAtReading => _tintToward;
    public Rgb TintAwayAtReading => _tintAway;

    private readonly List<int> _layers = new List<int>();
    private readonly HandlerFailure _failure = new HandlerFailure();
    private Request _request;
    private int _step = -1;
    private Vector3 _light = Vector3.up;

    /// <summary>The layer the game's clouds were measured in, -1 where they were not measured.</summary>
    public int ColourLayer { get; private set; } = -1;
    public Vector3 LightAtReading => _light;

    public SkyMeter(FramePipeline pipeline)
    {
        _go = new GameObject("WeatherOverhaul sky meter") { hideFlags = HideFlags.HideAndDontSave };
        _go.SetActive(false);

        _cam = _go.AddComponent<Camera>();
        // When disabled, the camera renders only when Render is called explicitly.
        _cam.enabled = false;
        _cam.stereoTargetEye = StereoTargetEyeMask.None; // in XR it would render into the eye display
        // With nothing culled in, the camera renders only the skybox and any injected passes.
        _cam.cullingMask = 0;
        _cam.clearFlags = CameraClearFlags.Skybox;
        _cam.backgroundColor = Color.clear;
        _cam.fieldOfView = 120f;
        _cam.nearClipPlane = 0.1f;
        _cam.farClipPlane = 5000f;
        _cam.allowHDR = true;
        _cam.allowMSAA = false;
        _cam.renderingPath = RenderingPath.Forward;

        _go.SetActive(true);

        _vanillaRt = Create("vanilla");
        _oursRt = Create("ours");
        _vanillaTowardRt = Create("vanilla towards the light");
        _vanillaAwayRt = Create("vanilla away from the light");
        _oursTowardRt = Create("ours towards the light");
        _oursAwayRt = Create("ours away from the light");
        _vanillaCloudTowardRt = Create("vanilla clouds towards the light");
        _vanillaCloudAwayRt = Create("vanilla clouds away from the light");
        _oursCloudTowardRt = Create("our clouds towards the light");
        _oursCloudAwayRt = Create("our clouds away from the light");
        _vanillaSeenTowardRt = Create("vanilla clouds over its sky towards the light");
        _vanillaSeenAwayRt = Create("vanilla clouds over its sky away from the light");

        _pipeline = pipeline;
        // This is paired with Unignore in Destroy.
        pipeline.Ignore(_cam);
        _frameEnded = _failure.Guard(RenderRequested);
    }

    /// <summary>Runs the step requested by <see cref="Tick"/>, if any, at the end of the frame.</summary>
    public void FrameEnded() => _frameEnded();

    public void ThrowIfFailed() => _failure.ThrowIfFailed("the sky meter's end of frame step");

    private void RenderRequested()
    {
        if (!_request.Due) return;
        // The request is cleared before Step runs, so a step that throws is not repeated on the
        // next frame-end call.
        Request due = _request;
        _request = default;
        Step(due.Position, due.Vanilla, due.Layer, due.SkyPass, due.Exposure, due.TintToward, due.TintAway,
             due.CloudTintToward, due.CloudTintAway, due.Light, due.VanillaClouds, due.Dome);
    }

    /// <summary>
    /// Requests the next step of the measurement, taken at the end of the frame. Vanilla is rendered
    /// before ours in every pair, so the ours reading that lands last is the more recent of the two.
    /// </summary>
    public void Tick(Vector3 position, Material vanilla, Material layer, CommandBuffer skyPass,
                     float exposure, Rgb tintToward, Rgb tintAway,
                     Rgb cloudTintToward, Rgb cloudTintAway, Vector3 light,
                     IReadOnlyList<Renderer> vanillaClouds, CommandBuffer dome)
    {
        _request = new Request
        {
            Due = true, Position = position, Vanilla = vanilla, Layer = layer, SkyPass = skyPass,
            Exposure = exposure, TintToward = tintToward, TintAway = tintAway,
            CloudTintToward = cloudTintToward, CloudTintAway = cloudTintAway,
            Light = light, VanillaClouds = vanillaClouds, Dome = dome,
        };
    }

    private struct Request
    {
        public bool Due;
        public Vector3 Position, Light;
        public Material Vanilla, Layer;
        public CommandBuffer SkyPass, Dome;
        public float Exposure;
        public Rgb TintToward, TintAway, CloudTintToward, CloudTintAway;
        public IReadOnlyList<Renderer> VanillaClouds;
    }

    private void Step(Vector3 position, Material vanilla, Material layer, CommandBuffer skyPass,
                      float exposure, Rgb tintToward, Rgb tintAway,
                      Rgb cloudTintToward, Rgb cloudTintAway, Vector3 light,
                      IReadOnlyList<Renderer> vanillaClouds, CommandBuffer dome)
    {
        if (vanilla == null || layer == null || !SystemInfo.supportsAsyncGPUReadback)
        {
            Abandon();
            return;
        }

        if (_step < 0)
        {
            // A new measurement begins only when every readback from the previous one has landed
            // and Interval has passed since that one began.
            if (_pending > 0 || Time.unscaledTime < _next) return;

            _next = Time.unscaledTime + Interval;
            SkyTint.Aims(light.x, light.y, light.z, out float tx, out float ty, out float tz,
                         out float ax, out float ay, out float az);
            _toward = Quaternion.LookRotation(new Vector3(tx, ty, tz), Vector3.up);
            _away = Quaternion.LookRotation(new Vector3(ax, ay, az), Vector3.up);
            // A cloud layer is chosen only when there are game clouds to move into it and a dome
            // to render the mod's clouds. Otherwise -1 means the cloud steps are skipped.
            _cloudLayer = vanillaClouds != null && vanillaClouds.Count > 0 && dome != null ? FreeLitLayer() : -1;
            ColourLayer = _cloudLayer;
            _set = new Readings
            {
                Clouds = _cloudLayer >= 0,
                Exposure = exposure,
                TintToward = tintToward,
                TintAway = tintAway,
                CloudTintToward = cloudTintToward,
                CloudTintAway = cloudTintAway,
                Light = light,
            };
            // Step 0 requests two readbacks and every later step requests one. That gives 2 + 4 =
            // 6 without clouds and 2 + 10 = 12 with them. This count must match the switch below,
            // or the set is published early or never.
            _pending = _set.Clouds ? 12 : 6;
            _step = 0;
        }

        // If the game's clouds or the dome disappear partway through a cloud measurement, the
        // whole set is dropped. This avoids publishing a mix of readings from different states.
        if (_set.Clouds && (vanillaClouds == null || vanillaClouds.Count == 0 || dome == null))
        {
            Abandon();
            return;
        }

        // The camera points straight up. LookRotation needs an up hint that is not parallel to the
        // view, so forward is used.
        _go.transform.SetPositionAndRotation(position, Quaternion.LookRotation(Vector3.up, Vector3.forward));
        // The whole-dome frames use 120 degrees and the aimed frames use 90. This line resets each
        // step to the dome width before the switch narrows it.
        _cam.fieldOfView = 120f;

        int cloudLayer = _cloudLayer;
        int step = _step;
        Quaternion toward = _toward, away = _away;
        bool reads = _set.Clouds;
        // The callbacks write into this captured Readings object, not into _set. After Abandon, a
        // late readback therefore fills a detached set, and Done drops it.
        Readings set = _set;
        Material sky = RenderSettings.skybox;
        // Cirrus and veil are zeroed and the night layer is forced to one for every render in this
        // step. The finally block restores all of them, even if a render throws.
        Vector4 cirrusIn = Shader.GetGlobalVector(CirrusId), veilIn = Shader.GetGlobalVector(VeilId);
        Vector4 cloudGain = Shader.GetGlobalVector(CloudGainId);
        Shader.SetGlobalVector(CirrusId, Vector4.zero);
        Shader.SetGlobalVector(VeilId, Vector4.zero);
        Vector4 nightLayer = Shader.GetGlobalVector(NightLayerId);
        Shader.SetGlobalVector(NightLayerId, Vector4.one);
        // The mod's fog is captured before anything changes, so it can be put back after each
        // vanilla render and again in the finally block.
        Color gameFog = RenderSettings.fogColor, gameSunFog = Shader.GetGlobalColor(SunFogId);
        float gameDensity = RenderSettings.fogDensity;
        try
        {
            switch (step)
            {
                case 0:
                    GameFog(true);
                    Render(vanilla, _vanillaRt, null, null);
                    // The mod's fog is restored before rendering the mod's sky, so each sky in the
                    // pair is seen with its own fog.
                    GameFog(false, gameFog, gameSunFog, gameDensity);
                    Render(layer, _oursRt, skyPass, null);
                    break;
                case 1:
                case 2:
                    _cam.fieldOfView = 90f;
                    _go.transform.rotation = step == 1 ? toward : away;
                    GameFog(true);
                    Render(vanilla, step == 1 ? _vanillaTowardRt : _vanillaAwayRt, null, null);
                    GameFog(false, gameFog, gameSunFog, gameDensity);
                    break;
                case 3:
                case 4:
                    // The mod's tints are recorded when the mod's sky is actually rendered, not
                    // when the measurement starts. Set is the same object as _set, so this
                    // overwrites the values taken at step 0.
                    if (step == 3) { set.TintToward = tintToward; set.TintAway = tintAway; }
                    _cam.fieldOfView = 90f;
                    _go.transform.rotation = step == 3 ? toward : away;
                    Render(layer, step == 3 ? _oursTowardRt : _oursAwayRt, skyPass, null);
                    break;
                case 5:
                case 6:
                    _cam.fieldOfView = 90f;
                    GameFog(true);
                    RenderWithGameClouds(vanilla, vanillaClouds, cloudLayer,
                                         step == 5 ? toward : away,
                                         step == 5 ? _vanillaCloudTowardRt : _vanillaCloudAwayRt, overBlack: true);
                    GameFog(false, gameFog, gameSunFog, gameDensity);
                    break;
                // The game's clouds over their own sky rather than over black.
                case 9:
                case 10:
                    _cam.fieldOfView = 90f;
                    GameFog(true);
                    RenderWithGameClouds(vanilla, vanillaClouds, cloudLayer,
                                         step == 9 ? toward : away,
                                         step == 9 ? _vanillaSeenTowardRt : _vanillaSeenAwayRt, overBlack: false);
                    GameFog(false, gameFog, gameSunFog, gameDensity);
                    break;
                default:
                    // Our clouds over black, with the frame's own night layer and no cloud gain.
                    if (step == 7) { set.CloudTintToward = cloudTintToward; set.CloudTintAway = cloudTintAway; }
                    _cam.fieldOfView = 90f;
                    // Only the mod's cloud frame uses the frame's own night layer. Its cloud gain
                    // is held at one, so the reading is independent of that gain.
                    Shader.SetGlobalVector(NightLayerId, nightLayer);
                    Shader.SetGlobalVector(CloudGainId, Vector4.one);
                    _go.transform.rotation = step == 7 ? toward : away;
                    Render(null, step == 7 ? _oursCloudTowardRt : _oursCloudAwayRt, null, dome, overBlack: true);
                    break;
            }
        }
        finally
        {
            Shader.SetGlobalVector(CirrusId, cirrusIn);
            Shader.SetGlobalVector(VeilId, veilIn);
            Shader.SetGlobalVector(NightLayerId, nightLayer);
            Shader.SetGlobalVector(CloudGainId, cloudGain);
            GameFog(false, gameFog, gameSunFog, gameDensity);
            _cam.fieldOfView = 120f;
            // The target is detached and culling cleared, so the camera holds nothing between
            // steps.
            _cam.targetTexture = null;
            _cam.cullingMask = 0;
            RenderSettings.skybox = sky;
        }

        switch (step)
        {
            case 0:
                AsyncGPUReadback.Request(_vanillaRt, 0, TextureFormat.RGBAFloat,
                    r => { set.Vanilla = Read(r); Done(set); });
                AsyncGPUReadback.Request(_oursRt, 0, TextureFormat.RGBAFloat,
                    r => { set.Ours = Read(r); Done(set); });
                break;
            case 1:
                AsyncGPUReadback.Request(_vanillaTowardRt, 0, TextureFormat.RGBAFloat,
                    r => { set.VanillaToward = Read(r); Done(set); });
                break;
            case 2:
                AsyncGPUReadback.Request(_vanillaAwayRt, 0, TextureFormat.RGBAFloat,
                    r => { set.VanillaAway = Read(r); Done(set); });
                break;
            case 3:
                AsyncGPUReadback.Request(_oursTowardRt, 0, TextureFormat.RGBAFloat,
                    r => { set.OursToward = Read(r); Done(set); });
                break;
            case 4:
                AsyncGPUReadback.Request(_oursAwayRt, 0, TextureFormat.RGBAFloat,
                    r => { set.OursAway = Read(r); Done(set); });
                break;
            case 5:
                AsyncGPUReadback.Request(_vanillaCloudTowardRt, 0, TextureFormat.RGBAFloat,
                    r => { set.VanillaCloudToward = Read(r, out set.VanillaCloudLitToward, out set.VanillaCloudMaskToward); Done(set); });
                break;
            case 6:
                AsyncGPUReadback.Request(_vanillaCloudAwayRt, 0, TextureFormat.RGBAFloat,
                    r => { set.VanillaCloudAway = Read(r, out set.VanillaCloudLitAway, out set.VanillaCloudMaskAway); Done(set); });
                break;
            case 7:
                AsyncGPUReadback.Request(_oursCloudTowardRt, 0, TextureFormat.RGBAFloat,
                    r => { set.OursCloudToward = Read(r, out set.OursCloudLitToward, out _, litInAlpha: true); Done(set); });
                break;
            case 8:
                AsyncGPUReadback.Request(_oursCloudAwayRt, 0, TextureFormat.RGBAFloat,
                    r => { set.OursCloudAway = Read(r, out set.OursCloudLitAway, out _, litInAlpha: true); Done(set); });
                break;
            case 9:
                AsyncGPUReadback.Request(_vanillaSeenTowardRt, 0, TextureFormat.RGBAFloat,
                    r => { set.VanillaSeenToward = Luminances(r); Done(set); });
                break;
            case 10:
                AsyncGPUReadback.Request(_vanillaSeenAwayRt, 0, TextureFormat.RGBAFloat,
                    r => { set.VanillaSeenAway = Luminances(r); Done(set); });
                break;
        }

        // After the last step the sequence goes back to -1, so the next request starts a new
        // measurement. With clouds the steps run 0 to 10, one per requested frame, which is eleven
        // frames. Without clouds they run 0 to 4, which is five frames.
        _step = step < (reads ? 10 : 4) ? step + 1 : -1;
    }

    /// <summary>
    /// Switches to the game's own fog, where it has been captured, or restores the given one.
    /// </summary>
    private static void GameFog(bool game, Color fog = default, Color sunFog = default, float density = 0)
    {
        if (game)
        {
            // If the game's fog has not been captured, the vanilla frames are rendered in whatever
            // fog is current.
            if (!EnvManFogPatch.Have) return;
            RenderSettings.fogColor = EnvManFogPatch.VanillaFog;
            RenderSettings.fogDensity = EnvManFogPatch.VanillaDensity;
            Shader.SetGlobalColor(SunFogId, EnvManFogPatch.VanillaSunFog);
        }
        else
        {
            RenderSettings.fogColor = fog;
            RenderSettings.fogDensity = density;
            Shader.SetGlobalColor(SunFogId, sunFog);
        }
    }

    private static Rgb Read(AsyncGPUReadbackRequest r)
    {
        if (r.hasError) return default;
        return Mean(r);
    }

    /// <summary>
    /// Reads a cloud frame's mean colour, and through <see cref="CloudLit"/> its lit mean and the pixels
    /// that mean is taken over.
    /// </summary>
    private static Rgb Read(AsyncGPUReadbackRequest r, out float lit, out bool[] cloudy, bool litInAlpha = false)
    {
        lit = 0f;
        cloudy = null;
        if (r.hasError) return default;
        lit = CloudLit(r, out cloudy, litInAlpha);
        return Mean(r);
    }

    private static float[] Luminances(AsyncGPUReadbackRequest r)
    {
        // A null here makes MeanWhere return NaN, which selects the over-black fallback.
        if (r.hasError) return null;
        var data = r.GetData<Color>();
        var values = new float[data.Length];
        for (int i = 0; i < data.Length; i++) values[i] = Luminance(data[i]);
        return values;
    }

    /// <summary>
    /// The mean of the values at pixels the cloud mask covers. NaN where either is missing, the sizes
    /// disagree or the mask covers nothing.
    /// </summary>
    private static float MeanWhere(float[] luminances, bool[] cloudy)
    {
        // The mask and the over-sky luminances come from different frames, so both must cover the
        // same 32×32 pixels.
        if (luminances == null || cloudy == null || luminances.Length != cloudy.Length) return float.NaN;
        double sum = 0;
        int count = 0;
        for (int i = 0; i < luminances.Length; i++)
            if (cloudy[i]) { sum += luminances[i]; count++; }
        return count > 0 ? (float)(sum / count) : float.NaN;
    }

    /// <summary>The standing reading whose consumers have all looked at it.</summary>
    public void Take() => Fresh = false;

    /// <summary>Teardown: releases the textures and the camera.</summary>
    public void Destroy()
    {
        // Clearing the request stops a later FrameEnded call from rendering with textures that
        // have been released.
        _request = default;
        foreach (RenderTexture rt in new[] { _vanillaRt, _oursRt, _vanillaTowardRt, _vanillaAwayRt,
                                             _oursTowardRt, _oursAwayRt, _vanillaCloudTowardRt, _vanillaCloudAwayRt,
                                             _oursCloudTowardRt, _oursCloudAwayRt,
                                             _vanillaSeenTowardRt, _vanillaSeenAwayRt })
        { rt.Release(); UnityEngine.Object.Destroy(rt); }
        _pipeline.Unignore(_cam);
        UnityEngine.Object.Destroy(_go);
    }

    private static readonly int CirrusId = Shader.PropertyToID("_WO_Cirrus"), VeilId = Shader.PropertyToID("_WO_Veil");
    private static readonly int NightLayerId = Shader.PropertyToID("_WO_NightLayer"), SunFogId = Shader.PropertyToID("_SunFogColor");
    private static readonly int CloudGainId = Shader.PropertyToID("_WO_CloudGain");
    // The sun's shade, set to constants while the mod's sky pass is measured.
    private static readonly int SunShadeId = Shader.PropertyToID("_WO_SunShade");

    private void Render(Material sky, RenderTexture target, CommandBuffer skyPass, CommandBuffer dome, bool overBlack = false)
    {
        RenderSettings.skybox = sky;
        _cam.targetTexture = target;
        // Over black the frame is cleared to the background colour and the passes go in after the opaques;
        // otherwise the skybox is drawn and the passes follow it.
        _cam.clearFlags = overBlack ? CameraClearFlags.SolidColor : CameraClearFlags.Skybox;
        // This event must match the clear flags. Over black, the passes are drawn onto the cleared
        // background after the opaques. Otherwise they are drawn over the drawn skybox.
        CameraEvent injectAt = overBlack ? CameraEvent.AfterForwardOpaque : CameraEvent.AfterSkybox;
        if (skyPass != null) _cam.AddCommandBuffer(injectAt, skyPass);
        if (dome != null) _cam.AddCommandBuffer(injectAt, dome);
        Vector4 sunShadeIn = Shader.GetGlobalVector(SunShadeId);
        // Only the first three components are set to constants. The fourth keeps its current
        // value.
        if (skyPass != null) Shader.SetGlobalVector(SunShadeId, new Vector4(0f, 1f, 0f, sunShadeIn.w));
        try
        {
            _cam.Render();
        }
        finally
        {
            if (skyPass != null) Shader.SetGlobalVector(SunShadeId, sunShadeIn);
            if (skyPass != null) _cam.RemoveCommandBuffer(injectAt, skyPass);
            if (dome != null) _cam.RemoveCommandBuffer(injectAt, dome);
            _cam.clearFlags = CameraClearFlags.Skybox;
        }
    }

    /// <summary>
    /// A frame with the game's cloud renderers moved into the given layer and enabled, and only that layer
    /// culled in. Their layers are restored and the renderers disabled again afterwards.
    /// </summary>
    private void RenderWithGameClouds(Material vanilla, IReadOnlyList<Renderer> clouds, int cloudLayer,
                                      Quaternion rotation, RenderTexture target, bool overBlack)
    {
        _layers.Clear();
        // One entry is stored per index, including null renderers, so the restore loop can use the
        // same index.
        for (int i = 0; i < clouds.Count; i++) _layers.Add(clouds[i] != null ? clouds[i].gameObject.layer : 0);
        try
        {
            for (int i = 0; i < clouds.Count; i++)
            {
                if (clouds[i] == null) continue;
                clouds[i].gameObject.layer = cloudLayer;
                clouds[i].enabled = true;
            }
            // Only the borrowed layer is culled in, so the frame shows the clouds and the sky but
            // nothing else.
            _cam.cullingMask = 1 << cloudLayer;
            _go.transform.rotation = rotation;
            Render(vanilla, target, null, null, overBlack);
        }
        finally
        {
            for (int i = 0; i < clouds.Count; i++)
            {
                if (clouds[i] == null) continue;
                clouds[i].enabled = false;
                clouds[i].gameObject.layer = _layers[i];
            }
            _cam.cullingMask = 0;
        }
    }

    /// <summary>
    /// An unnamed layer, searched from the top down to 8, that the game's directional light lights.
    /// -1 where there is none.
    /// </summary>
    private static int FreeLitLayer()
    {
        Light sun = EnvMan.instance != null ? EnvMan.instance.m_dirLight : null;
        // With no directional light, a mask of -1 lets any unnamed layer qualify.
        int mask = sun != null ? sun.cullingMask : -1;
        // The search stops at 8, so layers 0 to 7 are never chosen.
        for (int i = 31; i >= 8; i--)
            if (string.IsNullOrEmpty(LayerMask.LayerToName(i)) && (mask & (1 << i)) != 0) return i;
        return -1;
    }

    private void Abandon()
    {
        // Readbacks still in flight report to the detached set, which Done ignores.
        _set = null;
        // A new measurement may start on the next due request, even while readbacks from this one
        // are still in flight.
        _pending = 0;
        _step = -1;
    }

    private void Done(Readings s)
    {
        // A readback from an abandoned or older measurement must not count down the current one's
        // pending total.
        if (!ReferenceEquals(s, _set)) return;
        if (--_pending > 0) return;

        _vanilla = s.Vanilla;
        _ours = s.Ours;
        _vanillaToward = s.VanillaToward;
        _vanillaAway = s.VanillaAway;
        _oursToward = s.OursToward;
        _oursAway = s.OursAway;
        // This stays true once the first set has been published. Later sets only replace the
        // values.
        _hasColour = true;

        // This follows the latest set, so a measurement without clouds clears it.
        _hasCloudColour = s.Clouds;
        _vanillaCloudToward = s.VanillaCloudToward;
        _vanillaCloudAway = s.VanillaCloudAway;
        _oursCloudToward = s.OursCloudToward;
        _oursCloudAway = s.OursCloudAway;
        // For example, toward 0.8 and away 0.4 give 0.6.
        VanillaCloudLitOverBlack = 0.5f * (s.VanillaCloudLitToward + s.VanillaCloudLitAway);
        // Over their own sky where that can be read, over black where it cannot.
        float vanillaSeenToward = MeanWhere(s.VanillaSeenToward, s.VanillaCloudMaskToward);
        float vanillaSeenAway = MeanWhere(s.VanillaSeenAway, s.VanillaCloudMaskAway);
        // Each aim falls back on its own. For example, a missing away reading with towards at 0.8
        // and an away over-black value of 0.6 gives 0.5 × (0.8 + 0.6) = 0.7.
        _vanillaCloudLit = 0.5f * ((float.IsNaN(vanillaSeenToward) ? s.VanillaCloudLitToward : vanillaSeenToward)
                                + (float.IsNaN(vanillaSeenAway) ? s.VanillaCloudLitAway : vanillaSeenAway));
        _oursCloudLit = 0.5f * (s.OursCloudLitToward + s.OursCloudLitAway);
        _cloudTintToward = s.CloudTintToward;
        _cloudTintAway = s.CloudTintAway;
        _exposure = s.Exposure;
        _tintToward = s.TintToward;
        _tintAway = s.TintAway;
        _light = s.Light;
        Fresh = true;
    }

    private sealed class Readings
    {
        public bool Clouds;
        public float Exposure;
        public Rgb TintToward, TintAway, Vanilla, Ours, VanillaToward, VanillaAway, OursToward, OursAway,
                    CloudTintToward, CloudTintAway, VanillaCloudToward, VanillaCloudAway, OursCloudToward, OursCloudAway;
        public float VanillaCloudLitToward, VanillaCloudLitAway, OursCloudLitToward, OursCloudLitAway;
        public bool[] VanillaCloudMaskToward, VanillaCloudMaskAway;
        // Per-pixel luminance of the game's clouds over their own sky, for each aim.
        public float[] VanillaSeenToward, VanillaSeenAway;
        // The light the colours above were measured in.
        public Vector3 Light;
    }

    private static Rgb Mean(AsyncGPUReadbackRequest r)
    {
        var data = r.GetData<Color>();
        double rs = 0, gs = 0, bs = 0;
        for (int i = 0; i < data.Length; i++) { rs += data[i].r; gs += data[i].g; bs += data[i].b; }
        // An empty readback yields a zero colour rather than a division by zero.
        return data.Length > 0 ? new Rgb((float)(rs / data.Length), (float)(gs / data.Length), (float)(bs / data.Length)) : default;
    }

    /// <summary>
    /// The mean lit value over the pixels brighter than two per cent of the frame's brightest, which are
    /// the ones marked in <paramref name="cloudy"/>. 0 where the frame is black.
    /// </summary>
    private static float CloudLit(AsyncGPUReadbackRequest r, out bool[] cloudy, bool litInAlpha)
    {
        var data = r.GetData<Color>();
        cloudy = new bool[data.Length];

        float max = 0f;
        for (int i = 0; i < data.Length; i++) max = Mathf.Max(max, Lit(data[i], litInAlpha));
        // This is written as !(max > 0) so that a NaN maximum is also treated as a black frame.
        if (!(max > 0f)) return 0f;

        double sum = 0;
        int count = 0;
        for (int i = 0; i < data.Length; i++)
        {
            float lit = Lit(data[i], litInAlpha);
            // The threshold is relative to the brightest pixel. A maximum of 3.0 keeps only pixels
            // above 0.06. The same pixels become the mask that MeanWhere later averages the
            // over-sky frame over.
            if (lit <= max * 0.02f) continue;
            cloudy[i] = true;
            sum += lit;
            count++;
        }
        return count > 0 ? (float)(sum / count) : 0f;
    }

    /// <summary>
    /// The weights sum to 1, so a grey of 0.5 in every channel reads 0.5.
    /// </summary>
    private static float Luminance(Color c) => 0.2126f * c.r + 0.7152f * c.g + 0.0722f * c.b;

    private static float Lit(Color c, bool inAlpha) => inAlpha ? c.a : Luminance(c);

    private static RenderTexture Create(string name)
    {
        // The texture is stored as half floats in linear space and read back as RGBAFloat, so HDR
        // values above 1 survive.
        var rt = new RenderTexture(Size, Size, 16, RenderTextureFormat.ARGBHalf, RenderTextureReadWrite.Linear);
        rt.name = "WeatherOverhaul sky meter " + name;
        rt.useMipMap = false;
        rt.hideFlags = HideFlags.HideAndDontSave;
        rt.Create();
        return rt;
    }
}
