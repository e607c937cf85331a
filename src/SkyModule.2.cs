using System;
using BepInEx.Logging;
using UnityEngine;
using UnityEngine.Rendering;

namespace WeatherOverhaul;

/// <summary>
/// The sky pass: the vanilla sky layer is taken over and an aerial-perspective
/// atmosphere is rendered in its place, with the clouds composited onto it. A sky
/// meter compares the vanilla sky with ours, and its readings drive the exposure,
/// the sky and cloud tints and the cloud brightness match. The module also feeds
/// the horizon fog, the fog sky for a foreign owner, the sun shafts and the night
/// layer. Shutdown steps are isolated so one failure does not stop the rest.
/// </summary>
internal sealed class SkyModule : IWeatherModule
{
    private const string AtmosphereShader = "Hidden/WeatherOverhaul/Atmosphere";
    private const string CompositeShader = "Hidden/WeatherOverhaul/SkyComposite";
    // Quiet time after a lightning flash before the cloud match re-measures.
    private const float FlashQuietSeconds = 3f;
    // The main menu dims the sky.
    private const float MenuBrightness = 0.6f;
    private static readonly int SkyTintId = Shader.PropertyToID("_WO_SkyTint");
    private static readonly int SkyTintAwayId = Shader.PropertyToID("_WO_SkyTintAway");
    private static readonly int SkyTintDirId = Shader.PropertyToID("_WO_SkyTintDir");
    private static readonly int CloudTintId = Shader.PropertyToID("_WO_CloudSkyTint");
    private static readonly int CloudTintAwayId = Shader.PropertyToID("_WO_CloudSkyTintAway");
    // Dims the vanilla night layer under overcast.
    private static readonly int NightLayerId = Shader.PropertyToID("_WO_NightLayer");

    private readonly SkyConfig _cfg;
    private readonly ShaderLibrary _shaders;
    private readonly FramePipeline _pipeline;
    private readonly ILog _log;

    private AtmosphereLuts? _luts;
    private SkyComposite? _composite;
    private VanillaSkyLayer? _layer;
    private HorizonFog? _fog;
    private SkyMeter? _meter;
    private FogSky? _fogSky;
    private HardwareTier _tier;
    public string[] ShadersRequired { get; } = { AtmosphereShader, CompositeShader };

    private readonly CloudSystem _clouds;
    private readonly AtmosphereBlender _blender = new();
    private readonly SkyExposure _exposure = new();
    private readonly SkyExposure _cloudMatch = new(0.05f, 400f);
    private float _settings = 1f;

    // The sky and cloud colourings, each eased toward its own aim; the cloud pair
    // is asymmetric. Enable() puts both back to identity.
    private readonly SkyTintPair _tints = new SkyTintPair(false);
    private readonly SkyTintPair _cloudTints = new SkyTintPair(true);

    // How much of the tints' hue is kept: eased toward neutral in twilight.
    private float _dayHue = 1f;

    public SkyModule(SkyConfig cfg, ShaderLibrary shaders, FramePipeline pipeline, ILog log)
    {
        _cfg = cfg;
        _shaders = shaders;
        _pipeline = pipeline;
        _log = log;
        _clouds = new CloudSystem(shaders, pipeline, cfg, log);
    }

    public string Name => "Sky";
    public bool ConfigEnabled => _cfg.Enabled.Value;
    public OwnershipFlags Owns => _clouds.Active ? OwnershipFlags.Sky | OwnershipFlags.Clouds : OwnershipFlags.Sky;

    // Whether the sky composite is what the player is looking at.
    public bool SkyDrawn => _layer is { Active: true, GivenWay: false };
    // Mie phase g of the world's sky right now, for the shafts' phase term;
    // zero whenever the sky is not drawn.
    public float MiePhaseG => SkyDrawn ? _blender.Current.MieG : 0f;

    public bool FogSkyWanted { get; set; }
    public Texture? FogSkyTexture => _fogSky?.Texture;
    public Vector4 FogSkyParams => _fogSky?.Params ?? Vector4.zero;
    public Texture? FogSkyRing => _fogSky?.Ring;
    public bool LightningExternal { get => _clouds.LightningExternal; set => _clouds.LightningExternal = value; }

    public bool LightningState(out float cloudBaseY, out float cloudThickness)
    {
        return _clouds.LightningState(out cloudBaseY, out cloudThickness);
    }

    // A foreign lightning flash lighting the clouds.
    public void FlashClouds(float x, float y, float z, float radius, float peak, int strokes, float gap, bool bolt)
    {
        _clouds.FlashClouds(x, y, z, radius, peak, strokes, gap, bolt);
    }

    // The fog sky's rim colours, when it has any.
    public bool FogSkyRim(out Rgb[]? rim)
    {
        rim = null;
        return _fogSky is not null && _fogSky.Rim(out rim);
    }

    public void Enable()
    {
        _blender.Reset();
        _exposure.Reset();
        _tints.Reset();
        _cloudTints.Reset();
        _cloudMatch.Reset();
        _dayHue = 1f;
        // Neutral tints before anything renders.
        Shader.SetGlobalVector(SkyTintId, Vector4.one);
        Shader.SetGlobalVector(SkyTintAwayId, Vector4.one);
        Shader.SetGlobalVector(CloudTintId, Vector4.one);
        Shader.SetGlobalVector(CloudTintAwayId, Vector4.one);
        Shader.SetGlobalVector(NightLayerId, Vector4.one);
        _luts = new AtmosphereLuts(_shaders.Find(AtmosphereShader));
        _composite = new SkyComposite(_shaders.Find(CompositeShader), _pipeline);
        _fog = new HorizonFog(_log);
        _meter = new SkyMeter(_pipeline);
        _fogSky = new FogSky(_shaders.Find(CompositeShader));
        _layer = new VanillaSkyLayer(_log);
        _layer.Engage();
        // The cloud pass, torn down with the module.
        _clouds.Enable();
    }

    public void Disable()
    {
        // A handler that throws is caught here by design: a failure in one
        // component must not stop the rest of shutdown.
        Safely("clouds", () => _clouds.Disable());
        Safely("fog", () => _fog?.Dispose());
        Safely("sky meter", () => _meter?.Destroy());
        Safely("fog sky", () => _fogSky?.Destroy());
        Safely("sky pass", () => _composite?.Destroy());
        Safely("vanilla sky", () => _layer?.Release());
        Safely("moon", MoonPhases.Off);
        Safely("sun shafts", () => GameSunShafts.Stop());
        Safely("tables", () => _luts?.Release());
        _fog = null;
        _meter = null;
        _fogSky = null;
        _composite = null;
        _layer = null;
        _luts = null;
        WeatherDiagnostics.SkyLayerActive = false;
        WeatherDiagnostics.SkyFogApplied = false;
        SkyLightingPatch.SkyScale = 1f;
        // Off the globals too, or the lit surface keeps whatever they were last.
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

    public void ApplyProfile(HardwareTier tier)
    {
        // Read through the profile lookup each Tick runs.
        _tier = tier;
    }

    /// <summary>
    /// Once a frame, the order is fixed: the layer is ticked before anything reads Active or
    /// GivenWay, the meter's earlier reading is used before this frame's exposure advances, and the
    /// new measurement is taken only after the tints and exposure have been published.
    /// </summary>
    public void Tick(in WeatherState s)
    {
        // The exposure that would have made our luminance match vanilla: the exposure at the
        // reading times vanilla over ours. For example, at exposure 2 with vanilla 0.3 and ours
        // 0.6 it gives 1. It is NaN when either luminance is not positive.
        float Match(float ly, float lz)
            => lz > 0f && ly > 0f ? _meter!.ExposureAtReading * ly / lz : float.NaN;
        // Passes on a failure from the horizon fog, so it surfaces here instead of being lost.
        _fog!.ThrowIfFailed();
        _layer!.Tick(s.CameraUnderWater);
        MoonPhases.Tick(_layer, _cfg.MoonPhases.Value);
        bool active = _layer.Active;
        bool drawn = active && !_layer.GivenWay;
        _composite!.Show(drawn);
        GameSunShafts.Feed(_shaders.Find(CompositeShader), _pipeline.Camera,
            drawn && !s.Forced && !s.MainMenu, _clouds.CameraCloudsShown);

        // A diagnostics override takes the place of the resolved biome. The ashlands test runs
        // only when there is a player.
        int biome = WeatherDiagnostics.SkyBiomeOverride
            ?? SkyBiomes.Resolve(s.Biome, s.HasPlayer && WorldGenerator.IsAshlands(s.PlayerX, s.PlayerZ));
        // Day-to-day air variation, unless turned off or overridden.
        float dayAir = WeatherDiagnostics.DayAirOff ? float.NaN
            : (WeatherDiagnostics.DayAirOverride
                ?? DayVariations.Air(s.WorldSeed, s.Day));
        // Published only for biomes whose air varies day to day. The preset below still receives
        // dayAir either way.
        WeatherDiagnostics.DayAir = AtmospherePresets.DayAirVaries(biome) ? dayAir : float.NaN;
        AtmosphereParams target = AtmospherePresets.For(biome, s.Rain, s.SnowFall, s.Fog,
            AirShared.Style, dayAir);
        if (WeatherDiagnostics.SkyHazeScale is { } hs)
        {
            target.MieScattering *= hs;
            target.MieAbsorption *= hs;
        }

        if (WeatherDiagnostics.SkyOzoneScale is { } os)
            target.Ozone *= os;
        if (WeatherDiagnostics.SkyHazeAngstrom is { } angstrom)
            target.MieScattering = AtmospherePresets.Angstrom(target.MieScattering, angstrom);
        // With snapping on, any real difference resets the blender, so the sky jumps to the target
        // instead of easing toward it.
        if (WeatherDiagnostics.SnapTransitions &&
            AtmosphereParams.Difference(target, _blender.Current) > 0.005f)
            _blender.Reset();
        bool dirty = _blender.Step(target, Time.deltaTime);

        var q = SkyProfile.With(SkyProfile.For(_tier), _cfg.SkyViewSteps.Value);
        // A forced state or a frozen exposure stops both retargeting and advancing, and the
        // current values are held.
        bool adapting = !s.Forced && !WeatherDiagnostics.SkyExposureFreeze;

        // The sky meter's reading from an earlier frame: the exposure, the tints and
        // the cloud match aim at it, then it is published and marked taken.
        if (_meter.Fresh)
        {
            float now = Time.unscaledTime;
            if (adapting)
            {
                // The sun side caps the exposure aim where the day air varies.
                float towardAim = _meter.HasColour
                    ? Match(SkyExposure.Luminance(_meter.VanillaToward),
                        SkyExposure.Luminance(_meter.OursToward))
                    : float.NaN;
                float cap = AtmospherePresets.DayAirVaries(biome)
                    && !WeatherDiagnostics.SunSideCapOff && towardAim > 0f
                    ? 1.5f * towardAim : float.PositiveInfinity;
                _exposure.Aim(_meter.Vanilla, _meter.Ours, _meter.ExposureAtReading, cap);
                // Divergence gauge: the whole match, toward the light and away from it.
                if (_meter.HasColour)
                    WeatherDiagnostics.SkyExposureViews = new Vector3(
                        Match(_meter.Vanilla, _meter.Ours), towardAim,
                        Match(SkyExposure.Luminance(_meter.VanillaAway),
                            SkyExposure.Luminance(_meter.OursAway)));
                if (_meter.HasColour)
                {
                    Vector3 l = _meter.LightAtReading;
                    SkyTint.Aims(l.x, l.y, l.z, out float tx, out float ty, out float tz,
                        out float ax, out float ay, out float az);
                    // How much each aim faces the light at the reading.
                    float towardW = SkyTint.ViewWeight(tx, ty, tz, l.x, l.y, l.z);
                    float awayW = SkyTint.ViewWeight(ax, ay, az, l.x, l.y, l.z);
                    // Biome 32 always aims the sky tints at neutral, whatever the meter reads.
                    if (biome == 32)
                    {
                        _tints.AimNeutral();
                    }
                    else _tints.Aim(_meter.VanillaToward, _meter.OursToward,
                        _meter.VanillaAway, _meter.OursAway,
                        _meter.TintTowardAtReading, _meter.TintAwayAtReading,
                        towardW, awayW);
                    if (_meter.HasCloudColour)
                        _cloudTints.Aim(_meter.VanillaCloudToward, _meter.OursCloudToward,
                            _meter.VanillaCloudAway, _meter.OursCloudAway,
                            _meter.CloudTintTowardAtReading, _meter.CloudTintAwayAtReading,
                            towardW, awayW);
                    else _cloudTints.AimNeutral();
                    // The lit-cloud match retargets only with clouds in the reading,
                    // and not until a lightning flash has been quiet long enough.
                    if (!_meter.HasCloudColour)
                        _cloudMatch.AimNeutral();
                    else if (now - _clouds.LastFlashLit > FlashQuietSeconds)
                        _cloudMatch.Aim(_meter.VanillaCloudLit, _meter.OursCloudLit,
                            _settings, float.PositiveInfinity);
                }
            }
            WeatherDiagnostics.SkyMeterVanilla = _meter.Vanilla;
            WeatherDiagnostics.SkyMeterOurs = _meter.Ours;
            WeatherDiagnostics.SkyMeterColours = string.Format(
                    "sky towards {0} / {1}, away {2} / {3}; ",
                    _meter.VanillaToward, _meter.OursToward, _meter.VanillaAway,
                    _meter.OursAway)
                + string.Format(
                    "clouds ({0}) towards {1} / {2}, away {3} / {4}; ",
                    _meter.HasCloudColour, _meter.VanillaCloudToward,
                    _meter.OursCloudToward, _meter.VanillaCloudAway, _meter.OursCloudAway)
                + string.Format(
                    "clouds where cloudy {0:G3} (over black {1:G3}) / {2:G3}, match {3:G3}",
                    _meter.VanillaCloudLit, _meter.VanillaCloudLitOverBlack,
                    _meter.OursCloudLit, _cloudMatch.Exposure);
            // Marks the reading used so it is not aimed at again on a later frame.
            _meter.Take();
        }

        // The easing uses unscaled time, so it keeps moving while the game is paused or slowed.
        float dt = Time.unscaledDeltaTime;
        if (adapting)
        {
            _exposure.Advance(dt);
            _tints.Advance(dt);
            _cloudTints.Advance(dt);
            _cloudMatch.Advance(dt);
        }

        // The tints at the configured strength, then pulled toward neutral in
        // twilight where the day air varies.
        Rgb skyTint = SkyTint.Strength(_tints.Toward, _cfg.VanillaSkyColour.Value);
        Rgb skyTintAway = SkyTint.Strength(_tints.Away, _cfg.VanillaSkyColour.Value);
        Rgb cloudSkyTint = SkyTint.Strength(_cloudTints.Toward, _cfg.VanillaSkyColour.Value);
        Rgb cloudSkyTintAway = SkyTint.Strength(_cloudTints.Away, _cfg.VanillaSkyColour.Value);
        float dayHue = AtmospherePresets.DayAirVaries(biome) && !float.IsNaN(dayAir)
            ? SkyTint.TwilightHue(s.SkySunDirY) : 1f;
        // Eased with a 6 s time constant on scaled time. For example, after one 6 s step it has
        // covered about 63% of the way to the target.
        _dayHue = WeatherDiagnostics.SnapTransitions
            ? dayHue : Mathf.Lerp(_dayHue, dayHue, 1f - Mathf.Exp(-Time.deltaTime / 6f));
        WeatherDiagnostics.DayHue = _dayHue;
        skyTint = SkyTint.WithHue(skyTint, _dayHue);
        skyTintAway = SkyTint.WithHue(skyTintAway, _dayHue);
        cloudSkyTint = SkyTint.WithHue(cloudSkyTint, _dayHue);
        cloudSkyTintAway = SkyTint.WithHue(cloudSkyTintAway, _dayHue);

        // The tint direction follows the sun, straight up when there is none.
        var sun = new Vector3(s.SkySunDirX, s.SkySunDirY, s.SkySunDirZ);
        // The negated test also treats a NaN length as having no sun.
        if (!(sun.sqrMagnitude > 1e-6f))
            sun = Vector3.up;
        sun.Normalize();
        Shader.SetGlobalVector(SkyTintId, new Vector4(skyTint.R, skyTint.G, skyTint.B, 1f));
        Shader.SetGlobalVector(SkyTintAwayId,
            new Vector4(skyTintAway.R, skyTintAway.G, skyTintAway.B, 1f));
        Shader.SetGlobalVector(SkyTintDirId, new Vector4(sun.x, sun.y, sun.z, 0f));
        WeatherDiagnostics.SkyTint = new Color(skyTint.R, skyTint.G, skyTint.B, 1f);
        WeatherDiagnostics.SkyTintAway = new Color(skyTintAway.R, skyTintAway.G, skyTintAway.B, 1f);
        Shader.SetGlobalVector(CloudTintId,
            new Vector4(cloudSkyTint.R, cloudSkyTint.G, cloudSkyTint.B, 1f));
        Shader.SetGlobalVector(CloudTintAwayId,
            new Vector4(cloudSkyTintAway.R, cloudSkyTintAway.G, cloudSkyTintAway.B, 1f));
        WeatherDiagnostics.CloudSkyTint = new Color(cloudSkyTint.R, cloudSkyTint.G, cloudSkyTint.B, 1f);
        WeatherDiagnostics.CloudSkyTintAway = new Color(cloudSkyTintAway.R, cloudSkyTintAway.G, cloudSkyTintAway.B, 1f);

        float brightness = _cfg.SkyBrightness.Value * (s.MainMenu ? MenuBrightness : 1f)
            * s.Tune.SkyBrightness;
        float nightBrightness = _cfg.NightBrightness.Value * s.Tune.SkyBrightness;
        SkyLight light = SkyLights.For(s.SkySunDirY, brightness, nightBrightness);
        // The exposure scales the sun and moon only after the settings factor has been taken from
        // the unscaled plain light, so the adaptation does not feed into that factor.
        light.Sun *= _exposure.Exposure;  // the adaptation multiplies the whole sky's light
        light.Moon *= _exposure.Exposure;
        // The settings factor: the configured brightness against plain light.
        SkyLight plain = SkyLights.For(s.SkySunDirY, 1f, 1f);
        float settings = SettingsFactor(plain, brightness, nightBrightness);
        _settings = settings;
        // The same at the default dials, for the clouds.
        _clouds.SettingsAtDefaults = SettingsFactor(plain, 0.8f, 1f) * 0.7f;
        // The game's cloud lighting scaled by the settings while the sky is on.
        SkyLightingPatch.SkyScale = active && !s.Forced ? settings : 1f;

        Camera cam = _pipeline.Camera;
        // The atmosphere's height from the camera above the water level
        // (30 m without a zone system).
        float water = ZoneSystem.instance != null ? ZoneSystem.instance.m_waterLevel : 30f;
        // With no camera, the water level itself is used as the height, which puts the view at the
        // water level.
        float heightKm = SkyLights.AltitudeKm(cam != null
            ? cam.transform.position.y : water, water);

        var lightDir = new Vector3(s.SkySunDirX, s.SkySunDirY, s.SkySunDirZ);
        // The tables are rendered before the clouds tick, since the clouds receive the same light
        // and exposure.
        _luts!.Render(_blender.Current, dirty, heightKm, lightDir, q, light);
        _clouds.BrightnessMatch = _cloudMatch.Exposure;
        _clouds.Tick(s, biome, light, _exposure.Exposure, _tier, active, drawn);

        // The vanilla night layer dims with the overcast while clouds run;
        // unity otherwise.
        float nightLayer = _clouds.Active
            ? CloudParams.NightLayerVisibility(_clouds.Overcast)
            : 1f;
        Shader.SetGlobalVector(NightLayerId, new Vector4(nightLayer, 0f, 0f, 0f));

        // The measurement for the next readings.
        if (drawn && !s.Forced && cam != null)
        {
            _clouds.MeterClouds(out var mlo, out var mc);
            _meter.Tick(cam.transform.position, _layer.Original, _layer.Layer,
                _composite!.Buffer, _exposure.Exposure * settings,
                skyTint, skyTintAway, cloudSkyTint, cloudSkyTintAway, sun, mlo, mc);
            WeatherDiagnostics.SkyMeterColourLayer = _meter.ColourLayer;
        }

        // The fog sky for a foreign owner, off whenever the sky is not drawn.
        if (FogSkyWanted && drawn && !s.Forced && cam != null)
        {
            // The return value and the first out argument are not the same values. Only the return
            // value feeds the fog sky.
            var flo = _clouds.MeterClouds(out var flc, out _);
            _fogSky.Tick(flo);
        }
        else
        {
            _fogSky.Off();
        }

        // Horizon fog, off in the menu, under water, under another fog owner
        // or where the game lights the haze fully.
        _fog.Set(light, SkyExposure.Luminance(VanillaFog()), _clouds.Overcast);
        _fog.Active = active && !s.Forced && !s.MainMenu && !s.CameraUnderWater
            && _cfg.HorizonFog.Value && !Ownership.Owns(OwnershipFlags.Fog)
            && HeightFog.GameLightShare(biome) < 1f;
        if (active)
            _fog.Request(_luts.Horizon);

        WeatherDiagnostics.SkyLayerActive = active;
        WeatherDiagnostics.SkyLutRebuilds = _blender.Rebuilds;
        WeatherDiagnostics.SkySunIlluminance = light.Sun;
        WeatherDiagnostics.SkyMoonIlluminance = light.Moon;
        WeatherDiagnostics.SkyFogColor = _fog.Ring;
        WeatherDiagnostics.SkySunFogColor = _fog.TowardLight;
        WeatherDiagnostics.SkyFogApplied = _fog.Applied;
        WeatherDiagnostics.SkyMaxSamplesInUse = q.MaxSamples;
        WeatherDiagnostics.SkyExposure = _exposure.Exposure;
    }

    // The sun and moon brightness, each weighted by its plain light and the fog
    // ring's luminance toward it; 1 when there is no light at all.
    private float SettingsFactor(SkyLight plain, float sky, float night)
    {
        float sunW = plain.Sun * (_fog!.Have ? SkyExposure.Luminance(_fog.RingSun) : 1f);
        float moonW = plain.Moon * (_fog.Have ? SkyExposure.Luminance(_fog.RingMoon) : 1f);
        float total = sunW + moonW;
        // This covers the case where both lights are zero, for example in darkness with fog rings
        // of zero luminance, and avoids dividing by zero.
        if (total <= 1e-12f)
            return 1f;
        // Negative brightness dials count as 0.
        return (sunW * Math.Max(0f, sky) + moonW * Math.Max(0f, night)) / total;
    }

    // The game's current fog colour: the patched vanilla fog when present, else the render settings.
    private static Rgb VanillaFog()
    {
        var fog = EnvManFogPatch.Have ? EnvManFogPatch.VanillaFog : RenderSettings.fogColor;
        // The fog colour is converted to linear so that it compares with the linear-space sky when
        // the project renders in linear.
        if (QualitySettings.activeColorSpace == ColorSpace.Linear)
            fog = fog.linear;
        WeatherDiagnostics.SkyVanillaFog = fog;
        return new Rgb(fog.r, fog.g, fog.b);
    }

    // Shutdown steps are isolated so one failed cleanup cannot stop the rest.
    private void Safely(string what, Action action)
    {
        try
        {
            action();
        }
        catch (Exception e)
        {
            _log.Warn($"[sky] {what} failed while shutting down: {e.GetType().Name}: {e.Message}");
        }
    }

    void IWeatherModule.Tick(in WeatherState state) => Tick(in state);
}

internal static class SkyProfile
{
    // Sample counts per hardware tier.
    public static SkyQuality For(HardwareTier tier) => tier switch
    {
        HardwareTier.Low => new SkyQuality { MinSamples = 4, MaxSamples = 12 },
        HardwareTier.Medium => new SkyQuality { MinSamples = 4, MaxSamples = 14 },
        HardwareTier.High => new SkyQuality { MinSamples = 6, MaxSamples = 20 },
        _ => new SkyQuality { MinSamples = 8, MaxSamples = 32 },
    };

    // The per-ray step cap from the config, at least 2.
    public static SkyQuality With(SkyQuality q, int configuredSteps)
    {
        // The configured step count is picked against the tier's value, and the result has a floor
        // of 2.
        q.MaxSamples = Math.Max(2, HardwareTiers.Pick(configuredSteps, q.MaxSamples));
        // This keeps the minimum from exceeding a lowered maximum. For example, with a tier of 8
        // to 32 and a configured 6 steps, the range becomes 6 to 6.
        q.MinSamples = Math.Min(q.MinSamples, q.MaxSamples);
        return q;
    }
}
