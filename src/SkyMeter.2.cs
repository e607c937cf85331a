/*
 * Tick is called once per frame and advances a step counter. Each step draws one or two fixed
 * views through Render or RenderWithGameClouds, then queues GPU readbacks whose callbacks fill a
 * per-set Readings object. Done counts those callbacks down and copies the finished set into the
 * public fields, raising Fresh until the caller clears it with Take. Each Tick temporarily
 * rewrites shared global state (the skybox, fog settings, several global shader vectors and the
 * cloud renderers' layers) and restores it in finally blocks before returning. Destroy releases
 * the twelve render targets and the camera object.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;

namespace WeatherOverhaul;

// Measures the vanilla sky and ours with an offscreen camera, one step a frame, and reads the
// results back asynchronously so the main thread never waits. A new set is started every half
// second once the previous one has fully arrived.
//
// Colours are taken straight up and along two axes, toward the light and away from it. When the
// game's clouds are present, they are also measured over black and over the vanilla sky, and our
// clouds are measured over black through the dome pass.
internal sealed class SkyMeter
{
    /// <summary>
    /// Seconds of unscaled time between the starts of two sets; a set still waiting on readbacks
    /// delays the next one beyond this.
    /// </summary>
    private const float Interval = 0.5f;
    /// <summary>
    /// Edge length of each square render target, so each readback holds 32 × 32 = 1024 pixels.
    /// </summary>
    private const int Size = 32;
    private readonly GameObject _go;
    private readonly Camera _cam;
    private readonly RenderTexture _vanillaRt, _oursRt;
    private readonly RenderTexture _vanillaTowardRt, _vanillaAwayRt, _oursTowardRt, _oursAwayRt;
    private readonly RenderTexture _vanillaCloudTowardRt, _vanillaCloudAwayRt, _oursCloudTowardRt, _oursCloudAwayRt;
    private readonly RenderTexture _vanillaSeenTowardRt, _vanillaSeenAwayRt;
    private readonly List<int> _layers = new();
    private readonly FramePipeline _pipeline;
    private float _next;
    /// <summary>
    /// _pending counts the readbacks still expected for the current set; _step is the next step
    /// Tick will run, or -1 when no set is in progress.
    /// </summary>
    private int _pending, _step = -1;
    /// <summary>
    /// The set being filled; callbacks compare against it, so a set that was replaced or abandoned
    /// (set to null) is ignored.
    /// </summary>
    private Readings _set;
    private Quaternion _toward, _away;
    /// <summary>
    /// Layer chosen for this set by FreeLitLayer, or -1 when the set is taken without clouds.
    /// </summary>
    private int _cloudLayer;
    private Rgb _vanilla, _ours;
    private Rgb _vanillaToward, _oursToward, _vanillaAway, _oursAway;
    private Rgb _tintToward, _tintAway;
    private Rgb _vanillaCloudToward, _oursCloudToward, _vanillaCloudAway, _oursCloudAway;
    private Rgb _cloudTintToward, _cloudTintAway;
    private float _vanillaCloudLit, _oursCloudLit;
    private float _exposure;
    private bool _hasColour, _hasCloudColour;
    /// <summary>
    /// Stays straight up until the first set is published.
    /// </summary>
    private Vector3 _light = Vector3.up;

    private static readonly int CirrusId = Shader.PropertyToID("_WO_Cirrus");
    private static readonly int VeilId = Shader.PropertyToID("_WO_Veil");
    private static readonly int NightLayerId = Shader.PropertyToID("_WO_NightLayer");
    private static readonly int SunFogId = Shader.PropertyToID("_SunFogColor");
    private static readonly int CloudGainId = Shader.PropertyToID("_WO_CloudGain");

    /// <summary>
    /// Becomes true each time a set is published and stays true until Take.
    /// </summary>
    public bool Fresh { get; private set; }
    public float Vanilla => SkyExposure.Luminance(_vanilla);
    public float Ours => SkyExposure.Luminance(_ours);

    public bool HasColour => _hasColour;
    public Rgb VanillaToward => _vanillaToward;
    public Rgb OursToward => _oursToward;
    public Rgb VanillaAway => _vanillaAway;
    public Rgb OursAway => _oursAway;

    // Set only when the set was taken with the game's clouds present.
    public bool HasCloudColour => _hasCloudColour;
    public Rgb VanillaCloudToward => _vanillaCloudToward;
    public Rgb OursCloudToward => _oursCloudToward;
    public Rgb VanillaCloudAway => _vanillaCloudAway;
    public Rgb OursCloudAway => _oursCloudAway;

    // The vanilla clouds' lighting as seen over the vanilla sky, where they cover it; falls back
    // to the reading over black where no cloud was found.
    public float VanillaCloudLit => _vanillaCloudLit;

    // The vanilla clouds measured against black, mean of both axes.
    public float VanillaCloudLitOverBlack { get; private set; }

    public float OursCloudLit => _oursCloudLit;

    // The inputs the last published set was taken with.
    public Rgb CloudTintTowardAtReading => _cloudTintToward;
    public Rgb CloudTintAwayAtReading => _cloudTintAway;
    public float ExposureAtReading => _exposure;
    public Rgb TintTowardAtReading => _tintToward;
    public Rgb TintAwayAtReading => _tintAway;
    public Vector3 LightAtReading => _light;

    // The layer the game's clouds are moved onto while they are measured, or -1.
    public int ColourLayer { get; private set; } = -1;

    /// <summary>
    /// Creates the disabled camera and all render targets once; the camera is only drawn through
    /// explicit Render calls made from Tick.
    /// </summary>
    public SkyMeter(FramePipeline pipeline)
    {
        _go = new GameObject("WeatherOverhaul sky meter");
        _go.hideFlags = HideFlags.HideAndDontSave;
        _cam = _go.AddComponent<Camera>();
        _cam.enabled = false;
        // With an empty culling mask the camera draws no scene geometry, only the clear (skybox or
        // colour) and any attached command buffers; RenderWithGameClouds widens it to a single
        // layer for one render.
        _cam.cullingMask = 0;
        _cam.clearFlags = CameraClearFlags.Skybox;
        // Transparent black is the fill used when Render clears with a solid colour for the
        // over-black readings.
        _cam.backgroundColor = Color.clear;
        _cam.fieldOfView = 120f;
        _cam.nearClipPlane = 0.1f;
        _cam.farClipPlane = 5000f;
        _cam.allowHDR = true;
        _cam.allowMSAA = false;
        _cam.renderingPath = RenderingPath.Forward;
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
        // The pipeline is told to ignore this camera here and told to stop in Destroy.
        pipeline.Ignore(_cam);
    }

    // Steps 0 to 4 take the sky colours; with clouds, steps 5 to 10 take the cloud readings too.
    public void Tick(Vector3 position, Material vanilla, Material layer, CommandBuffer skyPass, float exposure, Rgb tintToward, Rgb tintAway, Rgb cloudTintToward, Rgb cloudTintAway, Vector3 light, IReadOnlyList<Renderer> vanillaClouds, CommandBuffer dome)
    {
        // A missing material, or a platform without async readback, drops the set in progress so
        // its callbacks cannot publish.
        if (vanilla == null || layer == null || !SystemInfo.supportsAsyncGPUReadback)
        {
            Abandon();
            return;
        }
        if (_step < 0)
        {
            // A new set waits for the interval and for every readback of the previous set. Failed
            // readbacks still count, since each callback calls Done.
            if (_pending > 0 || Time.unscaledTime < _next) return;
            _next = Time.unscaledTime + Interval;
            // The toward and away directions come from SkyTint.Aims and are fixed as rotations for
            // the whole set, so every axis step uses them even if the light moves meanwhile.
            SkyTint.Aims(light.x, light.y, light.z, out float tx, out float ty, out float tz, out float ax, out float ay, out float az);
            _toward = Quaternion.LookRotation(new Vector3(tx, ty, tz), Vector3.up);
            _away = Quaternion.LookRotation(new Vector3(ax, ay, az), Vector3.up);
            // Clouds are measured only if clouds, a dome buffer and a free layer are all
            // available; otherwise the set runs only the sky steps.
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
                Light = light
            };
            // Readbacks expected: with clouds, steps 0 to 10 are eleven steps and step 0 issues
            // two requests, giving 12; without clouds, steps 0 to 4 are five steps, giving 6.
            _pending = _set.Clouds ? 12 : 6;
            _step = 0;
        }
        // A set started with clouds is dropped if the clouds or the dome disappear before it
        // finishes, since steps 5 to 10 need them.
        if (_set.Clouds && (vanillaClouds == null || vanillaClouds.Count == 0 || dome == null))
        {
            Abandon();
            return;
        }

        // Looking along world up, with forward as the up hint, points the camera at the zenith;
        // the axis steps replace this rotation.
        _go.transform.SetPositionAndRotation(position, Quaternion.LookRotation(Vector3.up, Vector3.forward));
        _cam.fieldOfView = 120f;
        int cloudLayer = _cloudLayer;
        int step = _step;
        Quaternion toward = _toward, away = _away;
        bool clouds = _set.Clouds;
        Readings readings = _set;
        // The skybox, global vectors and fog are saved here so the finally block can restore them
        // whichever step runs, even one that throws.
        Material skybox = RenderSettings.skybox;
        Vector4 cirrus = Shader.GetGlobalVector(CirrusId);
        Vector4 veil = Shader.GetGlobalVector(VeilId);
        Vector4 cloudGain = Shader.GetGlobalVector(CloudGainId);
        // Cirrus and veil are zeroed and the night layer set to one for every step's render; steps
        // 7 and 8 put the night layer back to its saved value.
        Shader.SetGlobalVector(CirrusId, Vector4.zero);
        Shader.SetGlobalVector(VeilId, Vector4.zero);
        Vector4 nightLayer = Shader.GetGlobalVector(NightLayerId);
        Shader.SetGlobalVector(NightLayerId, Vector4.one);
        Color fog = RenderSettings.fogColor;
        Color sunFog = Shader.GetGlobalColor(SunFogId);
        float density = RenderSettings.fogDensity;
        try
        {
            switch (step)
            {
                // The zenith step takes both skies. Vanilla is drawn under the game's fog, then
                // the fog is restored before ours is drawn with the sky pass, so the second render
                // sees the current fog.
                case 0:
                    GameFog(true);
                    Render(vanilla, _vanillaRt, null, null);
                    GameFog(false, fog, sunFog, density);
                    Render(layer, _oursRt, skyPass, null);
                    break;
                case 1:
                case 2:
                    // Axis views use a 90° field of view, against 120° for the zenith view.
                    _cam.fieldOfView = 90f;
                    _go.transform.rotation = step == 1 ? toward : away;
                    GameFog(true);
                    Render(vanilla, step == 1 ? _vanillaTowardRt : _vanillaAwayRt, null, null);
                    GameFog(false, fog, sunFog, density);
                    break;
                case 3:
                case 4:
                    // The tints are overwritten with this frame's values because our sky is first
                    // drawn along the axes here, three Ticks after the set began.
                    if (step == 3)
                    {
                        readings.TintToward = tintToward;
                        readings.TintAway = tintAway;
                    }
                    _cam.fieldOfView = 90f;
                    _go.transform.rotation = step == 3 ? toward : away;
                    Render(layer, step == 3 ? _oursTowardRt : _oursAwayRt, skyPass, null);
                    break;
                case 5:
                case 6:
                    _cam.fieldOfView = 90f;
                    GameFog(true);
                    // true renders the vanilla clouds over black, which CloudLit later thresholds
                    // into a cloud mask.
                    RenderWithGameClouds(vanilla, vanillaClouds, cloudLayer, step == 5 ? toward : away, step == 5 ? _vanillaCloudTowardRt : _vanillaCloudAwayRt, true);
                    GameFog(false, fog, sunFog, density);
                    break;
                case 9:
                case 10:
                    _cam.fieldOfView = 90f;
                    GameFog(true);
                    // false renders the clouds over the vanilla skybox; these luminances are
                    // averaged only over the mask found in step 5 or 6.
                    RenderWithGameClouds(vanilla, vanillaClouds, cloudLayer, step == 9 ? toward : away, step == 9 ? _vanillaSeenTowardRt : _vanillaSeenAwayRt, false);
                    GameFog(false, fog, sunFog, density);
                    break;
                // Only steps 7 and 8 reach this branch, since the step never exceeds 10. The cloud
                // tints are re-recorded at step 7, the frame our clouds are first drawn.
                default:
                    if (step == 7)
                    {
                        readings.CloudTintToward = cloudTintToward;
                        readings.CloudTintAway = cloudTintAway;
                    }
                    _cam.fieldOfView = 90f;
                    Shader.SetGlobalVector(NightLayerId, nightLayer);
                    // Cloud gain is forced to one for the measurement and restored from the saved
                    // value in finally.
                    Shader.SetGlobalVector(CloudGainId, Vector4.one);
                    _go.transform.rotation = step == 7 ? toward : away;
                    // With no skybox and a clear to transparent black, only what the dome buffer
                    // draws after opaque geometry remains; its alpha is later read as the lit
                    // value.
                    Render(null, step == 7 ? _oursCloudTowardRt : _oursCloudAwayRt, null, dome, true);
                    break;
            }
        }
        finally
        {
            // Restoring here keeps a render that throws from leaving the measurement state in
            // place for the game's own frame.
            Shader.SetGlobalVector(CirrusId, cirrus);
            Shader.SetGlobalVector(VeilId, veil);
            Shader.SetGlobalVector(NightLayerId, nightLayer);
            Shader.SetGlobalVector(CloudGainId, cloudGain);
            GameFog(false, fog, sunFog, density);
            _cam.fieldOfView = 120f;
            _cam.targetTexture = null;
            _cam.cullingMask = 0;
            RenderSettings.skybox = skybox;
        }

        // Readbacks are queued after the render and the restore. Each callback writes into this
        // set's captured Readings and reports to Done.
        switch (step)
        {
            case 0:
                // Step 0 queues two readbacks, which is why it counts twice in _pending.
                Request(_vanillaRt, r => { readings.Vanilla = Read(r); Done(readings); });
                Request(_oursRt, r => { readings.Ours = Read(r); Done(readings); });
                break;
            case 1:
                Request(_vanillaTowardRt, r => { readings.VanillaToward = Read(r); Done(readings); });
                break;
            case 2:
                Request(_vanillaAwayRt, r => { readings.VanillaAway = Read(r); Done(readings); });
                break;
            case 3:
                Request(_oursTowardRt, r => { readings.OursToward = Read(r); Done(readings); });
                break;
            case 4:
                Request(_oursAwayRt, r => { readings.OursAway = Read(r); Done(readings); });
                break;
            case 5:
                Request(_vanillaCloudTowardRt, r =>
                {
                    // The over-black vanilla readings also produce the cloud mask used later with
                    // the step 9 or 10 luminances.
                    readings.VanillaCloudToward = Read(r, out readings.VanillaCloudLitToward, out readings.VanillaCloudMaskToward, false);
                    Done(readings);
                });
                break;
            case 6:
                Request(_vanillaCloudAwayRt, r =>
                {
                    readings.VanillaCloudAway = Read(r, out readings.VanillaCloudLitAway, out readings.VanillaCloudMaskAway, false);
                    Done(readings);
                });
                break;
            case 7:
                Request(_oursCloudTowardRt, r =>
                {
                    // Our clouds' lit value comes from the alpha channel; no mask is kept for
                    // them.
                    readings.OursCloudToward = Read(r, out readings.OursCloudLitToward, out _, true);
                    Done(readings);
                });
                break;
            case 8:
                Request(_oursCloudAwayRt, r =>
                {
                    readings.OursCloudAway = Read(r, out readings.OursCloudLitAway, out _, true);
                    Done(readings);
                });
                break;
            case 9:
                // Only per-pixel luminances are kept here; Done combines them with the mask from
                // step 5.
                Request(_vanillaSeenTowardRt, r => { readings.VanillaSeenToward = Luminances(r); Done(readings); });
                break;
            case 10:
                Request(_vanillaSeenAwayRt, r => { readings.VanillaSeenAway = Luminances(r); Done(readings); });
                break;
        }
        // Advances to the next step or ends the set: without clouds after step 4, with clouds
        // after step 10. The set is published later, once Done has counted all its readbacks.
        _step = step < (clouds ? 10 : 4) ? step + 1 : -1;
    }

    /// <summary>
    /// Reads mip 0 as 32-bit float RGBA, matching the Color layout that GetData&lt;Color&gt;
    /// expects.
    /// </summary>
    private static void Request(RenderTexture target, System.Action<AsyncGPUReadbackRequest> done) =>
        AsyncGPUReadback.Request(target, 0, TextureFormat.RGBAFloat, done);

    // game puts the game's own fog back; otherwise the given fog is restored.
    private static void GameFog(bool game, Color fog = default, Color sunFog = default, float density = 0f)
    {
        if (game)
        {
            // If no vanilla fog values have been captured, the current fog is left as it is.
            if (!EnvManFogPatch.Have) return;
            RenderSettings.fogColor = EnvManFogPatch.VanillaFog;
            RenderSettings.fogDensity = EnvManFogPatch.VanillaDensity;
            Shader.SetGlobalColor(SunFogId, EnvManFogPatch.VanillaSunFog);
            return;
        }
        RenderSettings.fogColor = fog;
        RenderSettings.fogDensity = density;
        Shader.SetGlobalColor(SunFogId, sunFog);
    }

    /// <summary>
    /// Searches layers 31 down to 8 for one with no name that the game's directional light
    /// includes, so clouds moved onto it are still lit. With no light the mask is all ones and any
    /// unnamed layer qualifies; -1 means none was found.
    /// </summary>
    private static int FreeLitLayer()
    {
        var l = EnvMan.instance != null ? EnvMan.instance.m_dirLight : null;
        int drawn = l != null ? l.cullingMask : -1;
        for (int i = 31; i >= 8; i--)
            if (string.IsNullOrEmpty(LayerMask.LayerToName(i)) && (drawn & 1 << i) != 0) return i;
        return -1;
    }

    private void Abandon()
    {
        // Clearing _set makes every in-flight callback of the dropped set fail the identity check
        // in Done, and zeroing _pending lets a new set start at once.
        _set = null;
        _pending = 0;
        _step = -1;
    }

    // Readings from an abandoned set are ignored; the results are published once every readback
    // of the current set has arrived.
    private void Done(Readings s)
    {
        if (s != _set) return;
        // Only the last readback of the set publishes; earlier ones just count down.
        if (--_pending > 0) return;
        _vanilla = s.Vanilla;
        _ours = s.Ours;
        _vanillaToward = s.VanillaToward;
        _vanillaAway = s.VanillaAway;
        _oursToward = s.OursToward;
        _oursAway = s.OursAway;
        _hasColour = true;
        // Without clouds, the cloud colours and lit values are published as the set's zero
        // defaults.
        _hasCloudColour = s.Clouds;
        _vanillaCloudToward = s.VanillaCloudToward;
        _vanillaCloudAway = s.VanillaCloudAway;
        _oursCloudToward = s.OursCloudToward;
        _oursCloudAway = s.OursCloudAway;
        VanillaCloudLitOverBlack = 0.5f * (s.VanillaCloudLitToward + s.VanillaCloudLitAway);
        // Each axis's over-sky luminance is averaged over that axis's over-black cloud mask. A NaN
        // result (no cloudy pixel, a failed readback or mismatched sizes) falls back, for that
        // axis only, to the over-black lit value.
        float seenToward = MeanWhere(s.VanillaSeenToward, s.VanillaCloudMaskToward);
        float seenAway = MeanWhere(s.VanillaSeenAway, s.VanillaCloudMaskAway);
        _vanillaCloudLit = 0.5f * ((float.IsNaN(seenToward) ? s.VanillaCloudLitToward : seenToward)
                                 + (float.IsNaN(seenAway) ? s.VanillaCloudLitAway : seenAway));
        _oursCloudLit = 0.5f * (s.OursCloudLitToward + s.OursCloudLitAway);
        _cloudTintToward = s.CloudTintToward;
        _cloudTintAway = s.CloudTintAway;
        _exposure = s.Exposure;
        _tintToward = s.TintToward;
        _tintAway = s.TintAway;
        _light = s.Light;
        Fresh = true;
    }

    /// <summary>
    /// Marks the published set as consumed; its values stay readable until the next set arrives.
    /// </summary>
    public void Take() => Fresh = false;

    public void Destroy()
    {
        // Each of the twelve targets is released and destroyed before the camera's object.
        foreach (var rt in new[] { _vanillaRt, _oursRt,
                 _vanillaTowardRt, _vanillaAwayRt, _oursTowardRt, _oursAwayRt,
                 _vanillaCloudTowardRt, _vanillaCloudAwayRt, _oursCloudTowardRt, _oursCloudAwayRt,
                 _vanillaSeenTowardRt, _vanillaSeenAwayRt })
        { rt.Release(); Object.Destroy(rt); }
        _pipeline.Unignore(_cam);
        Object.Destroy(_go);
    }

    // overBlack clears to transparent black instead of drawing the skybox, and adds the passes
    // after the opaque geometry rather than after the skybox.
    private void Render(Material sky, RenderTexture target, CommandBuffer skyPass, CommandBuffer dome, bool overBlack = false)
    {
        // The skybox is set globally for this render; Tick's finally block restores the saved one.
        RenderSettings.skybox = sky;
        _cam.targetTexture = target;
        _cam.clearFlags = overBlack ? CameraClearFlags.SolidColor : CameraClearFlags.Skybox;
        // Buffers are attached only for this render and removed in finally, so they never stay on
        // the camera between calls.
        var at = overBlack ? CameraEvent.AfterForwardOpaque : CameraEvent.AfterSkybox;
        if (skyPass != null) _cam.AddCommandBuffer(at, skyPass);
        if (dome != null) _cam.AddCommandBuffer(at, dome);
        try
        {
            _cam.Render();
        }
        finally
        {
            if (skyPass != null) _cam.RemoveCommandBuffer(at, skyPass);
            if (dome != null) _cam.RemoveCommandBuffer(at, dome);
            // Clear flags go back to Skybox so the next call starts from the default.
            _cam.clearFlags = CameraClearFlags.Skybox;
        }
    }

    // Renders the vanilla skybox with the game's clouds moved onto a layer only this camera draws,
    // then puts them back on their own layers, hidden again.
    private void RenderWithGameClouds(Material vanilla, IReadOnlyList<Renderer> clouds, int cloudLayer, Quaternion rotation, RenderTexture target, bool overBlack)
    {
        // The original layers are stored by index, with 0 for null entries, so the restore loop
        // lines up with the list.
        _layers.Clear();
        for (int i = 0; i < clouds.Count; i++) _layers.Add(clouds[i] != null ? clouds[i].gameObject.layer : 0);
        try
        {
            for (int i = 0; i < clouds.Count; i++)
                if (clouds[i] != null) { clouds[i].gameObject.layer = cloudLayer; clouds[i].enabled = true; }
            // Only the borrowed layer is drawn, so just the game's clouds appear in front of the
            // skybox or the black clear.
            _cam.cullingMask = 1 << cloudLayer;
            _go.transform.rotation = rotation;
            Render(vanilla, target, null, null, overBlack);
        }
        finally
        {
            // Renderers are disabled and their layers restored even if rendering throws.
            for (int i = 0; i < clouds.Count; i++)
                if (clouds[i] != null) { clouds[i].enabled = false; clouds[i].gameObject.layer = _layers[i]; }
            _cam.cullingMask = 0;
        }
    }

    /// <summary>
    /// A failed readback reads as black (the default), and Done still counts it.
    /// </summary>
    private static Rgb Read(UnityEngine.Rendering.AsyncGPUReadbackRequest r) => r.hasError ? default : Mean(r);

    /// <summary>
    /// On error, lit is 0 and cloudy is null, which makes MeanWhere return NaN for that axis.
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
        if (r.hasError) return null;
        var data = r.GetData<Color>(0);
        var result = new float[data.Length];
        // Rec. 709 luminance per pixel, in the same pixel order as the mask from CloudLit.
        for (int i = 0; i < data.Length; i++) result[i] = Luminance(data[i]);
        return result;
    }

    // The mean luminance over the pixels marked cloudy, or NaN if there are none.
    private static float MeanWhere(float[] luminances, bool[] cloudy)
    {
        // Missing or mismatched arrays give NaN so the caller uses its fallback. Example:
        // luminances {1, 2, 3} with cloudy {true, false, true} gives (1 + 3) / 2 = 2.
        if (luminances == null || cloudy == null || luminances.Length != cloudy.Length) return float.NaN;
        double sum = 0;
        int n = 0;
        for (int i = 0; i < luminances.Length; i++)
        {
            if (!cloudy[i]) continue;
            sum += luminances[i];
            n++;
        }
        return n > 0 ? (float)(sum / n) : float.NaN;
    }

    // The mean lit value of the pixels above 2% of the brightest one; those pixels are marked
    // cloudy. litInAlpha reads the alpha channel instead of the luminance.
    private static float CloudLit(UnityEngine.Rendering.AsyncGPUReadbackRequest r, out bool[] cloudy, bool litInAlpha)
    {
        // The first pass finds the brightest lit value; the second marks and averages the pixels
        // strictly above 2% of it.
        var data = r.GetData<UnityEngine.Color>(0);
        cloudy = new bool[data.Length];
        float peak = 0;
        for (int i = 0; i < data.Length; i++) peak = Mathf.Max(peak, Lit(data[i], litInAlpha));
        // An all-black image, or a NaN peak, returns 0 with an all-false mask, so the over-sky
        // average for that axis becomes NaN.
        if (!(peak > 0)) return 0;
        double sum = 0;
        int n = 0;
        for (int i = 0; i < data.Length; i++)
        {
            float l = Lit(data[i], litInAlpha);
            // Example: with a peak of 5 the cut is 0.1, so a pixel at exactly 0.1 is left out and
            // one at 0.2 counts.
            if (l <= peak * 0.02f) continue;
            cloudy[i] = true;
            sum += l;
            n++;
        }
        return n > 0 ? (float)(sum / n) : 0;
    }

    private static Rgb Mean(UnityEngine.Rendering.AsyncGPUReadbackRequest r)
    {
        var d = r.GetData<UnityEngine.Color>(0);
        double rr = 0, gg = 0, bb = 0;
        // Sums are kept in double over the 1024 pixels; only RGB is averaged and alpha is ignored.
        for (int i = 0; i < d.Length; i++) { rr += d[i].r; gg += d[i].g; bb += d[i].b; }
        // Guards the division for an empty buffer.
        if (d.Length <= 0) return default;
        return new Rgb((float)(rr / d.Length), (float)(gg / d.Length), (float)(bb / d.Length));
    }

    /// <summary>
    /// Rec. 709 weights for linear RGB, which the targets hold since they are created with linear
    /// read/write.
    /// </summary>
    private static float Luminance(Color c) => 0.2126f * c.r + 0.7152f * c.g + 0.0722f * c.b;
    private static float Lit(Color c, bool inAlpha) => inAlpha ? c.a : Luminance(c);

    private static RenderTexture Create(string name)
    {
        // 16-bit depth and half-float colour in linear space, matching the HDR camera; no mips are
        // made, since only level 0 is read back.
        var rt = new RenderTexture(Size, Size, 16, RenderTextureFormat.ARGBHalf, RenderTextureReadWrite.Linear);
        rt.name = "WeatherOverhaul sky meter " + name;
        rt.useMipMap = false;
        rt.hideFlags = HideFlags.HideAndDontSave;
        rt.Create();
        return rt;
    }

    /// <summary>
    /// One instance per set, captured by that set's readback callbacks; Tick refreshes its tints at
    /// steps 3 and 7, and Done copies it out once complete.
    /// </summary>
    private sealed class Readings
    {
        public bool Clouds;
        public float Exposure;
        public Rgb TintToward;
        public Rgb TintAway;
        public Rgb Vanilla;
        public Rgb Ours;
        public Rgb VanillaToward;
        public Rgb VanillaAway;
        public Rgb OursToward;
        public Rgb OursAway;
        public Rgb CloudTintToward;
        public Rgb CloudTintAway;
        public Rgb VanillaCloudToward;
        public Rgb VanillaCloudAway;
        public Rgb OursCloudToward;
        public Rgb OursCloudAway;
        public float VanillaCloudLitToward;
        public float VanillaCloudLitAway;
        public float OursCloudLitToward;
        public float OursCloudLitAway;
        public bool[] VanillaCloudMaskToward;
        public bool[] VanillaCloudMaskAway;
        public float[] VanillaSeenToward;
        public float[] VanillaSeenAway;
        public Vector3 Light;
    }
}
