/*
 * Drives a custom sky each frame: it blends atmosphere parameters toward a target set by biome and
 * weather, renders lookup tables from them, and feeds clouds, horizon fog, a fog sky texture and
 * sun shafts. Enable must run before Tick, because Tick uses the helper objects that Enable
 * creates without checking them for null. Disable tears those helpers down one step at a time and
 * puts the shader globals back to neutral. Each Tick reads a fresh sky meter reading that compares
 * the vanilla sky with this one. It aims exposure, colour tints and a cloud brightness match from
 * that reading, eases them over unscaled time, and publishes the results to shader globals, the
 * diagnostics and the next meter pass.
 */
using System;
using BepInEx.Configuration;
using UnityEngine;
using UnityEngine.Rendering;
using BrateRix.Shared;

namespace WeatherOverhaul;

/// <summary>
/// A weather module that owns the sky, and owns the clouds too while the cloud system is active.
/// Its helper fields are null between Disable and the next Enable.
/// </summary>
internal sealed class SkyModule : IWeatherModule
{
    private const string AtmosphereShader = "Hidden/WeatherOverhaul/Atmosphere";
    private const string CompositeShader = "Hidden/WeatherOverhaul/SkyComposite";
    // The cloud brightness match does not aim this long after a flash lit the clouds.
    private const float FlashQuietSeconds = 3f;
    // Day brightness factor on the title screen.
    private const float MenuBrightness = 0.6f;

    /// <summary>
    /// Global shader property IDs are looked up once. Enable and Disable set all five tint and
    /// night-layer globals to one, which is neutral.
    /// </summary>
    private static readonly int SkyTintId = Shader.PropertyToID("_WO_SkyTint");
    private static readonly int SkyTintAwayId = Shader.PropertyToID("_WO_SkyTintAway");
    private static readonly int SkyTintDirId = Shader.PropertyToID("_WO_SkyTintDir");
    private static readonly int CloudTintId = Shader.PropertyToID("_WO_CloudSkyTint");
    private static readonly int CloudTintAwayId = Shader.PropertyToID("_WO_CloudSkyTintAway");
    private static readonly int NightLayerId = Shader.PropertyToID("_WO_NightLayer");

    /// <summary>
    /// These are injected dependencies. The cloud system built from them lives as long as the
    /// module does, while the helpers below are rebuilt on each Enable.
    /// </summary>
    private readonly SkyConfig _cfg;
    private readonly ConfigEntry<float> _vanillaFog;
    private readonly ShaderLibrary _shaders;
    private readonly FramePipeline _pipeline;
    private readonly ILog _log;

    private AtmosphereLuts _luts;
    private SkyComposite _composite;
    private VanillaSkyLayer _layer;
    private HorizonFog _fog;
    private SkyMeter _meter;
    private FogSky _fogSky;
    private readonly CloudSystem _clouds;
    /// <summary>
    /// Blends toward the full weather target, and its Current value drives the lookup tables.
    /// _ownAir blends toward the biome-only preset that sun shafts receive.
    /// </summary>
    private readonly AtmosphereBlender _blender = new AtmosphereBlender();
    private HardwareTier _tier;
    private readonly AtmosphereBlender _ownAir = new AtmosphereBlender();
    private readonly SkyExposure _exposure = new SkyExposure();
    /// <summary>
    /// The cloud brightness match is bounded by the range 0.05 to 400 set here, unlike the default
    /// sky exposure.
    /// </summary>
    private readonly SkyExposure _cloudMatch = new SkyExposure(min: 0.05f, max: 400f);
    /// <summary>
    /// Holds the settings factor that the previous Tick computed. The cloud match Aim reads it
    /// before this Tick overwrites it further down.
    /// </summary>
    private float _settings = 1f;
    private readonly SkyTintPair _tints = new SkyTintPair(smooth: false);
    private readonly SkyTintPair _cloudTints = new SkyTintPair(smooth: true);
    private float _dayHue = 1f;

    public SkyModule(
        SkyConfig cfg,
        ConfigEntry<float> vanillaFog,
        ShaderLibrary shaders,
        FramePipeline pipeline,
        ILog log)
    {
        _cfg = cfg;
        _vanillaFog = vanillaFog;
        _shaders = shaders;
        _pipeline = pipeline;
        _log = log;
        _clouds = new CloudSystem(shaders, pipeline, cfg, log);
    }

    public string Name => "Sky";
    public string[] ShadersRequired { get; } = { AtmosphereShader, CompositeShader };
    public bool ConfigEnabled => _cfg.Enabled.Value;
    // The sky and its clouds are one switch and one claim.
    public OwnershipFlags Owns => _clouds.Active
        ? OwnershipFlags.Sky | OwnershipFlags.Clouds
        : OwnershipFlags.Sky;
    /// <summary>
    /// True only while the vanilla sky layer exists, is active, and has not given way. MiePhaseG
    /// and DayHue fall back to neutral values otherwise.
    /// </summary>
    public bool SkyDrawn => _layer != null && _layer.Active && !_layer.GivenWay;
    public bool CameraCloudsShown => _clouds.CameraCloudsShown;
    public Texture CameraCloudData => _clouds.CameraCloudData;
    public float MiePhaseG => SkyDrawn ? _blender.Current.MieG : 0f;
    public float DayHue => SkyDrawn ? _dayHue : 1f;
    // The fog sky is fed only while this is set.
    public bool FogSkyWanted { get; set; }
    public Texture FogSkyTexture => _fogSky?.Texture;
    public Vector4 FogSkyParams => _fogSky?.Params ?? Vector4.zero;
    public Texture FogSkyRing => _fogSky?.Ring;
    public Texture FogSkyLit => _fogSky?.Lit;
    public Texture AirTable => _fogSky?.AirTable;
    public Texture AirHorizon => _fogSky?.AirHorizon;
    public Vector4 AirTableParams => _fogSky?.AirTableParams ?? Vector4.zero;
    public bool LightningExternal
    {
        get => _clouds.LightningExternal;
        set => _clouds.LightningExternal = value;
    }
    public bool LightningState(out float cloudBaseY, out float cloudThickness) =>
        _clouds.LightningState(out cloudBaseY, out cloudThickness);
    public void FlashClouds(float x, float y, float z, float radius, float peak, int strokes, float gap, bool bolt) =>
        _clouds.FlashClouds(x, y, z, radius, peak, strokes, gap, bolt);
    /// <summary>
    /// The assignment inside the condition gives the out parameter null before the short-circuit
    /// test, so rim is assigned even when there is no fog sky.
    /// </summary>
    public bool FogSkyRim(out Rgb[] rim) => (rim = null) == null && _fogSky != null && _fogSky.Rim(out rim);

    // ---- lifecycle -----------------------------------------------------------

    public void Enable()
    {
        // Blended, exposure and tint state starts over, so a re-enable does not ease from values
        // left by the last session.
        _blender.Reset();
        _ownAir.Reset();
        _exposure.Reset();
        _tints.Reset();
        _cloudTints.Reset();
        _cloudMatch.Reset();
        _dayHue = 1f;
        // Neutral until the meter has taken its readings.
        Shader.SetGlobalVector(SkyTintId, Vector4.one);
        Shader.SetGlobalVector(SkyTintAwayId, Vector4.one);
        Shader.SetGlobalVector(CloudTintId, Vector4.one);
        Shader.SetGlobalVector(CloudTintAwayId, Vector4.one);
        Shader.SetGlobalVector(NightLayerId, Vector4.one);

        // The composite shader serves the sky pass, the fog sky and sun shafts alike. It is looked
        // up by name again in each Tick.
        var atmoShader = _shaders.Find(AtmosphereShader);
        _luts = new AtmosphereLuts(atmoShader);
        _composite = new SkyComposite(_shaders.Find(CompositeShader), _pipeline);
        _fog = new HorizonFog(_log);
        _meter = new SkyMeter(_pipeline);
        _fogSky = new FogSky(_shaders.Find(CompositeShader));
        _layer = new VanillaSkyLayer(_log);
        // The vanilla sky layer is engaged before the clouds are enabled.
        _layer.Engage();
        _clouds.Enable();
    }

    public void Disable()
    {
        // Each teardown step runs through Safely, so a throw in one step is logged and the
        // remaining steps still run. The null-conditional calls let Disable follow an Enable that
        // stopped partway.
        Safely("clouds", _clouds.Disable);
        Safely("fog", () => _fog?.Dispose());
        Safely("sky meter", () => _meter?.Destroy());
        Safely("fog sky", () => _fogSky?.Destroy());
        Safely("sky pass", () => _composite?.Destroy());
        Safely("vanilla sky", () => _layer?.Release());
        Safely("moon", MoonPhases.Off);
        Safely("sun shafts", GameSunShafts.Stop);
        Safely("tables", () => _luts?.Release());
        // The fields are nulled only after every release has been attempted.
        _fog = null;
        _meter = null;
        _fogSky = null;
        _composite = null;
        _layer = null;
        _luts = null;
        WeatherDiagnostics.SkyLayerActive = false;
        WeatherDiagnostics.SkyFogApplied = false;
        // Sky light scaling returns to 1, the value Tick also uses when the layer is inactive or
        // the weather is forced.
        SkyLightingPatch.SkyScale = 1f;
        // Back to neutral shader bindings.
        Shader.SetGlobalVector(SkyTintId, Vector4.one);
        Shader.SetGlobalVector(SkyTintAwayId, Vector4.one);
        Shader.SetGlobalVector(CloudTintId, Vector4.one);
        Shader.SetGlobalVector(CloudTintAwayId, Vector4.one);
        Shader.SetGlobalVector(NightLayerId, Vector4.one);
        WeatherDiagnostics.CloudSkyTint = Color.white;
        WeatherDiagnostics.CloudSkyTintAway = Color.white;
        WeatherDiagnostics.SkyTint = Color.white;
        WeatherDiagnostics.SkyTintAway = Color.white;
    }

    /// <summary>
    /// The tier is read on the next Tick for sky quality and passed to the clouds there.
    /// </summary>
    public void ApplyProfile(HardwareTier tier) => _tier = tier;

    // Finishes the previous frame's meter readings.
    public void FrameEnded() => _meter?.FrameEnded();

    public void Tick(in WeatherState s)
    {
        // Faults from the fog and the meter are surfaced here, at the start of the frame, before
        // anything else is drawn from them.
        _fog.ThrowIfFailed();
        _meter.ThrowIfFailed();
        _layer.Tick(s.CameraUnderWater);
        MoonPhases.Tick(_layer, _cfg.MoonPhases.Value);

        bool layerActive = _layer.Active;
        // The layer can be active yet have given way. In that case the composite pass and sun
        // shafts stay off, while lookup tables, clouds and fog still use layerActive.
        bool show = layerActive && !_layer.GivenWay;
        _composite.Show(show);
        GameSunShafts.Feed(
            _shaders.Find(CompositeShader),
            _pipeline.Camera,
            show && !s.Forced && !s.MainMenu,
            _clouds.CameraCloudsShown);

        // A diagnostic override wins. Otherwise the Ashlands check is made only when a player
        // position exists.
        int biome = WeatherDiagnostics.SkyBiomeOverride ?? SkyBiomes.Resolve(
            s.Biome, s.HasPlayer && WorldGenerator.IsAshlands(s.PlayerX, s.PlayerZ));
        // NaN marks the day-to-day air variation as off. Further down, a NaN here keeps the
        // twilight hue at 1.
        float dayAir = WeatherDiagnostics.DayAirOff
            ? float.NaN
            : WeatherDiagnostics.DayAirOverride ?? BrateRix.Shared.DayVariations.Air(s.WorldSeed, s.Day);
        float daySun = AtmospherePresets.DayAirShare(s.SkySunDirY);
        WeatherDiagnostics.DayAir = AtmospherePresets.DayAirVaries(biome) ? dayAir : float.NaN;
        WeatherDiagnostics.DayAirShare = daySun;
        float strat = WeatherDiagnostics.StratosphereOverride
            ?? AtmospherePresets.Stratosphere(s.WorldSeed, s.Day + (double)s.DayFraction);
        WeatherDiagnostics.Stratosphere = strat;
        float newColours = WeatherDiagnostics.SkyNewColours
            ?? AtmospherePresets.NewColours(s.WorldSeed, s.Day);
        WeatherDiagnostics.NewColours = newColours;
        var target = AtmospherePresets.For(
            biome, s.Rain, s.SnowFall, s.Fog,
            AirShared.Style, dayAir, strat, daySun);
        // With newColours at 0.25, the target is passed on with a three-wavelength share of 0.75.
        // At 1 or above it is left as it is.
        if (newColours < 1f)
            target = AtmospherePresets.ThreeWavelengths(target, 1f - newColours);

        if (WeatherDiagnostics.SkyHazeScale is float hz)
        {
            // Both haze components, proportionally, so any Angstrom variation survives.
            target.MieScattering *= hz;
            target.MieAbsorption *= hz;
        }
        if (WeatherDiagnostics.SkyOzoneScale is float ozs)
            target.Ozone *= ozs;
        if (WeatherDiagnostics.SkyHazeAngstrom is float ang)
            target.MieScattering = AtmospherePresets.Angstrom(target.MieScattering, ang);
        // Under snapped transitions, any target more than 0.005 away from the current blend resets
        // the blender instead of easing toward it.
        if (WeatherDiagnostics.SnapTransitions)
        {
            var cur = _blender.Current;
            if (AtmosphereParams.Difference(target, cur) > 0.005f)
                _blender.Reset();
        }
        // The returned flag tells the lookup tables further down whether to rebuild.
        bool rebuild = _blender.Step(target, Time.deltaTime);
        WeatherDiagnostics.StratosphereDrawn = _blender.Current.Strat.G * 4f *
                                               Mathf.Sqrt(Mathf.PI);
        // The biome preset without rain, snow or fog is blended on its own track for sun shafts.
        var own = AtmospherePresets.ForBiome(biome, AirShared.Style);
        if (WeatherDiagnostics.SnapTransitions)
        {
            var oc = _ownAir.Current;
            if (AtmosphereParams.Difference(own, oc) > 0.005f) _ownAir.Reset();
        }
        _ownAir.Step(own, Time.deltaTime);
        GameSunShafts.OwnAir(_ownAir.Current);
        var quality = SkyProfile.For(_tier);
        quality = SkyProfile.With(quality, _cfg.SkyViewSteps.Value);

        // Forced weather or a frozen exposure stops both the aiming and the easing below, so
        // exposure, tints and the cloud match hold their last values.
        bool metering = !s.Forced && !WeatherDiagnostics.SkyExposureFreeze;
        if (_meter.Fresh)
        {
            // This scales the exposure used at the reading by the vanilla-to-ours luminance ratio.
            // Example: an exposure at reading of 2 with luminances 0.3 and 0.6 gives 1. A
            // non-positive luminance gives NaN.
            float Match(float na, float nt) =>
                nt > 0f && na > 0f ? _meter.ExposureAtReading * na / nt : float.NaN;
            float now = Time.unscaledTime;

            if (metering)
            {
                float exposure = _meter.HasColour
                    ? Match(
                        SkyExposure.Luminance(_meter.VanillaToward),
                        SkyExposure.Luminance(_meter.OursToward))
                    : float.NaN;
                // The cap is 1.5 times the toward-light match, so a match of 1 gives a cap of 1.5.
                // A NaN or non-positive match fails the test and leaves the cap unbounded.
                float sunSideCap =
                    AtmospherePresets.DayAirVaries(biome) &&
                    !WeatherDiagnostics.SunSideCapOff && exposure > 0f
                        ? 1.5f * exposure
                        : float.PositiveInfinity;
                _exposure.Aim(_meter.Vanilla, _meter.Ours, _meter.ExposureAtReading, sunSideCap);

                if (_meter.HasColour)
                    WeatherDiagnostics.SkyExposureViews = new Vector3(
                        Match(_meter.Vanilla, _meter.Ours),
                        exposure,
                        Match(
                            SkyExposure.Luminance(_meter.VanillaAway),
                            SkyExposure.Luminance(_meter.OursAway)));

                if (_meter.HasColour)
                {
                    var lv = _meter.LightAtReading;
                    SkyTint.Aims(lv.x, lv.y, lv.z, out float atx, out float aty, out float atz,
                        out float axx, out float axy, out float axz);
                    float viewToward = SkyTint.ViewWeight(atx, aty, atz, lv.x, lv.y, lv.z);
                    float viewAway = SkyTint.ViewWeight(axx, axy, axz, lv.x, lv.y, lv.z);

                    // This biome aims neutral sky tints, and cloud tints are still aimed from the
                    // readings below.
                    if (biome == 32)
                        _tints.AimNeutral();
                    else
                    {
                        _tints.Aim(_meter.VanillaToward,
                            _meter.OursToward,
                            _meter.VanillaAway,
                            _meter.OursAway,
                            _meter.TintTowardAtReading,
                            _meter.TintAwayAtReading,
                            viewToward, viewAway);
                    }

                    if (_meter.HasCloudColour)
                    {
                        _cloudTints.Aim(
                            _meter.VanillaCloudToward,
                            _meter.OursCloudToward,
                            _meter.VanillaCloudAway,
                            _meter.OursCloudAway,
                            _meter.CloudTintTowardAtReading,
                            _meter.CloudTintAwayAtReading,
                            viewToward,
                            viewAway);
                    }
                    else
                        _cloudTints.AimNeutral();

                    // The cloud match is not re-aimed within FlashQuietSeconds of the last flash
                    // and keeps its previous aim. With no cloud colour it aims neutral at once.
                    if (!_meter.HasCloudColour)
                        _cloudMatch.AimNeutral();
                    else if (now - _clouds.LastFlashLit > FlashQuietSeconds)
                        _cloudMatch.Aim(_meter.VanillaCloudLit, _meter.OursCloudLit,
                            _settings, float.PositiveInfinity);
                }
            }
            // Diagnostics are written whenever the reading is fresh, even while metering is off.
            WeatherDiagnostics.SkyMeterVanilla = _meter.Vanilla;
            WeatherDiagnostics.SkyMeterOurs = _meter.Ours;
            WeatherDiagnostics.SkyMeterColours =
                $"sky towards {_meter.VanillaToward} / {_meter.OursToward}, away {_meter.VanillaAway} / {_meter.OursAway}; " +
                $"clouds ({_meter.HasCloudColour}) towards {_meter.VanillaCloudToward} / {_meter.OursCloudToward}, " +
                $"away {_meter.VanillaCloudAway} / {_meter.OursCloudAway}; " +
                $"clouds where cloudy {_meter.VanillaCloudLit:G3} (over black {_meter.VanillaCloudLitOverBlack:G3}) / " +
                $"{_meter.OursCloudLit:G3}, match {_cloudMatch.Exposure:G3}";
            // Take marks the reading as used, so a later Tick does not aim from it again.
            _meter.Take();
        }

        if (metering)
        {
            // Easing uses unscaled time, so pausing or scaling game time does not freeze the
            // exposure or the tints.
            float dt = Time.unscaledDeltaTime;
            _exposure.Advance(dt);
            _tints.Advance(dt);
            _cloudTints.Advance(dt);
            _cloudMatch.Advance(dt);
        }

        // The configured vanilla sky colour strength raises each measured tint to that power,
        // where 0 is neutral. The twilight hue weight is applied after that.
        Rgb skyTint = SkyTint.Strength(_tints.Toward, _cfg.VanillaSkyColour.Value);
        Rgb skyAway = SkyTint.Strength(_tints.Away, _cfg.VanillaSkyColour.Value);
        Rgb cloudTint = SkyTint.Strength(_cloudTints.Toward, _cfg.VanillaSkyColour.Value);
        Rgb cloudAway = SkyTint.Strength(_cloudTints.Away, _cfg.VanillaSkyColour.Value);
        float hue = AtmospherePresets.DayAirVaries(biome) && !float.IsNaN(dayAir)
            ? SkyTint.TwilightHue(s.SkySunDirY)
            : 1f;
        // The hue eases with a 6-second time constant. At 60 frames per second, each frame moves
        // it by about 1 − e^(−1/360), close to 0.0028 of the gap.
        _dayHue = WeatherDiagnostics.SnapTransitions
            ? hue
            : Mathf.Lerp(_dayHue, hue, 1f - Mathf.Exp(-Time.deltaTime / 6f));
        WeatherDiagnostics.DayHue = _dayHue;
        skyTint = SkyTint.WithHue(skyTint, _dayHue);
        skyAway = SkyTint.WithHue(skyAway, _dayHue);
        cloudTint = SkyTint.WithHue(cloudTint, _dayHue);
        cloudAway = SkyTint.WithHue(cloudAway, _dayHue);
        var sunDir = new Vector3(s.SkySunDirX, s.SkySunDirY, s.SkySunDirZ);
        // A zero, tiny or NaN sun direction fails this test, and straight up is used instead.
        if (!(sunDir.sqrMagnitude > 1e-6f)) sunDir = Vector3.up;
        sunDir.Normalize();
        Shader.SetGlobalVector(SkyTintId, new Vector4(skyTint.R, skyTint.G, skyTint.B, 1f));
        Shader.SetGlobalVector(SkyTintAwayId, new Vector4(skyAway.R, skyAway.G, skyAway.B, 1f));
        Shader.SetGlobalVector(SkyTintDirId, new Vector4(sunDir.x, sunDir.y, sunDir.z, 0f));
        WeatherDiagnostics.SkyTint = new Color(skyTint.R, skyTint.G, skyTint.B, 1f);
        WeatherDiagnostics.SkyTintAway = new Color(skyAway.R, skyAway.G, skyAway.B, 1f);
        Shader.SetGlobalVector(CloudTintId, new Vector4(cloudTint.R, cloudTint.G, cloudTint.B, 1f));
        Shader.SetGlobalVector(CloudTintAwayId, new Vector4(cloudAway.R, cloudAway.G, cloudAway.B, 1f));
        WeatherDiagnostics.CloudSkyTint = new Color(cloudTint.R, cloudTint.G, cloudTint.B, 1f);
        WeatherDiagnostics.CloudSkyTintAway = new Color(cloudAway.R, cloudAway.G, cloudAway.B, 1f);
        // The menu scales day brightness by MenuBrightness. With config and tune both at 1, the
        // title screen gets 0.6.
        float day = _cfg.SkyBrightness.Value * (s.MainMenu ? MenuBrightness : 1f) * s.Tune.SkyBrightness;
        float night = _cfg.NightBrightness.Value * s.Tune.SkyBrightness;
        var lights = SkyLights.For(s.SkySunDirY, day, night);
        // Both lights are scaled by the eased exposure, and the meter further down is given this
        // same exposure.
        lights.Sun *= _exposure.Exposure;
        lights.Moon *= _exposure.Exposure;
        // Unit brightness factors give the plain sun and moon shares that SettingsFactor weights.
        var plain = SkyLights.For(s.SkySunDirY, 1f, 1f);
        float settingsAtDefaults = SettingsFactor(plain, day, night);
        _settings = settingsAtDefaults;
        _clouds.SettingsAtDefaults = SettingsFactor(plain, 0.8f, 1f) * 0.7f;
        // In-game lighting follows the settings factor only while the layer is active and the
        // weather is not forced.
        SkyLightingPatch.SkyScale = layerActive && !s.Forced ? settingsAtDefaults : 1f;
        var cam = _pipeline.Camera;
        // Without a zone system the sea level is 30, and without a camera the altitude is measured
        // at sea level.
        float sea = ZoneSystem.instance != null ? ZoneSystem.instance.m_waterLevel : 30f;
        float altitude = SkyLights.AltitudeKm(cam != null ? cam.transform.position.y : sea, sea);
        var sun = new Vector3(s.SkySunDirX, s.SkySunDirY, s.SkySunDirZ);
        _luts.Render(_blender.Current, rebuild, altitude, sun, quality, lights);
        _clouds.BrightnessMatch = _cloudMatch.Exposure;
        _clouds.Tick(s, biome, lights, _exposure.Exposure, _tier, layerActive, show);

        // With clouds inactive, the night layer is fully visible.
        float nightLayer = _clouds.Active
            ? CloudParams.NightLayerVisibility(_clouds.Overcast) : 1f;
        Shader.SetGlobalVector(NightLayerId, new Vector4(nightLayer, 0f, 0f, 0f));

        // The meter is fed only while this sky is shown to a real camera under unforced weather.
        // The reading exposure it gets includes the settings factor.
        if (show && !s.Forced && cam != null)
        {
            _clouds.MeterClouds(out var meterRenderers, out var meterPrep);
            _meter.Tick(cam.transform.position, _layer.Original, _layer.Layer,
                _composite.Buffer, _exposure.Exposure * settingsAtDefaults,
                skyTint, skyAway, cloudTint, cloudAway, sunDir,
                meterRenderers, meterPrep);
            WeatherDiagnostics.SkyMeterColourLayer = _meter.ColourLayer;
        }

        // The fog sky runs only when requested and shown. Clouds are included only if metering
        // them succeeds and the diagnostics do not exclude them. Otherwise it is switched off.
        if (FogSkyWanted && show && !s.Forced && cam != null)
        {
            _fogSky.Tick(_clouds.MeterClouds(out var r, out var p) &&
                         !WeatherDiagnostics.FogSkyNoClouds);
        }
        else
        {
            _fogSky.Off();
        }

        // A game light share of 1 or more keeps the horizon fog inactive.
        float gameShare = BrateRix.Shared.HeightFog.GameLightShare(
            biome, BrateRix.Shared.HeightFog.TwilightVanillaFog(_vanillaFog.Value, DayHue));
        _fog.Set(lights, SkyExposure.Luminance(VanillaFog()), _clouds.Overcast, gameShare);
        _fog.Active = layerActive && !s.Forced && !s.MainMenu && !s.CameraUnderWater &&
                      _cfg.HorizonFog.Value && !Ownership.Owns(OwnershipFlags.Fog) && gameShare < 1f;
        // The horizon table is requested whenever the layer is active, even while the fog itself
        // is inactive.
        if (layerActive) _fog.Request(_luts.Horizon);

        WeatherDiagnostics.SkyLayerActive = layerActive;
        WeatherDiagnostics.SkyLutRebuilds = _blender.Rebuilds;
        WeatherDiagnostics.SkySunIlluminance = lights.Sun;
        WeatherDiagnostics.SkyMoonIlluminance = lights.Moon;
        WeatherDiagnostics.SkyFogColor = _fog.Ring;
        WeatherDiagnostics.SkySunFogColor = _fog.TowardLight;
        WeatherDiagnostics.SkyFogApplied = _fog.Applied;
        WeatherDiagnostics.SkyMaxSamplesInUse = quality.MaxSamples;
        WeatherDiagnostics.SkyExposure = _exposure.Exposure;
    }

    // The sun's and the moon's shares of the light, weighted by the fog ring's colour where it is
    // known, blend the day and night factors.
    private float SettingsFactor(SkyLight plain, float sky, float night)
    {
        // Where the fog ring is known, each light's share is weighted by the ring colour's
        // luminance. Example: plain shares of 0.5 each, with sky 0.8 and night 1, give (0.4 + 0.5)
        // / 1 = 0.9. Negative factors count as 0, and a zero total returns 1.
        float sun = plain.Sun * (_fog.Have ? SkyExposure.Luminance(_fog.RingSun) : 1f);
        float moon = plain.Moon * (_fog.Have ? SkyExposure.Luminance(_fog.RingMoon) : 1f);
        float total = sun + moon;
        if (total <= 1e-12f) return 1f;
        return (sun * Math.Max(0f, sky) + moon * Math.Max(0f, night)) / total;
    }

    private static Rgb VanillaFog()
    {
        // The fog colour captured by the patch is preferred over the render settings. In a linear
        // colour space it is converted to linear, so it can be compared with the linear sky
        // readings.
        Color c = EnvManFogPatch.Have ? EnvManFogPatch.VanillaFog : RenderSettings.fogColor;
        if (QualitySettings.activeColorSpace == ColorSpace.Linear) c = c.linear;
        WeatherDiagnostics.SkyVanillaFog = c;
        return new Rgb(c.r, c.g, c.b);
    }

    private void Safely(string what, Action action)
    {
        // Only used for teardown. A failure is logged as a warning with its type and message, and
        // is not rethrown.
        try { action(); }
        catch (Exception ex) { _log.Warn($"[sky] {what} failed while shutting down: {ex.GetType().Name}: {ex.Message}"); }
    }
}

/// <summary>
/// Sample ranges for sky rendering by hardware tier. Any tier not listed gets 8 to 32.
/// </summary>
internal static class SkyProfile
{
    public static SkyQuality For(HardwareTier tier) => tier switch
    {
        HardwareTier.Low => new SkyQuality { MinSamples = 4, MaxSamples = 12 },
        HardwareTier.Medium => new SkyQuality { MinSamples = 4, MaxSamples = 14 },
        HardwareTier.High => new SkyQuality { MinSamples = 6, MaxSamples = 20 },
        _ => new SkyQuality { MinSamples = 8, MaxSamples = 32 },
    };

    public static SkyQuality With(SkyQuality q, int configuredSteps)
    {
        // The configured step count, resolved against the tier maximum, has a floor of 2, and the
        // minimum is lowered to match. Example: a Low tier (4 to 12) where Pick yields 1 becomes 2
        // to 2.
        q.MaxSamples = Math.Max(2, HardwareTiers.Pick(configuredSteps, q.MaxSamples));
        q.MinSamples = Math.Min(q.MinSamples, q.MaxSamples);
        return q;
    }
}
