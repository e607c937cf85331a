using UnityEngine;
using BrateRix.Shared;

namespace WeatherOverhaul;

/// <summary>
/// The air: height fog, mist and sea mist eased toward the weather. It drives the fog pass,
/// rewrites the game's built-in fog after the game has set it, and runs the volumetric light
/// shafts where compute shaders are available.
/// </summary>
internal sealed class AirModule : IWeatherModule
{
    private const string AirShader = "Hidden/WeatherOverhaul/Air";
    private const string AirWaterShader = "Hidden/WeatherOverhaul/AirWater";

    // Globals shared with the cloud deck and the game's shaders.
    private static readonly int CloudAirId = Shader.PropertyToID("_WO_CloudAir");
    private static readonly int GameLightId = Shader.PropertyToID("_SunDir");
    private static readonly int SunFogId = Shader.PropertyToID("_SunFogColor");

    // Skybox properties read by name, so any skybox that has them is honoured.
    private static readonly int FogHeightMinId = Shader.PropertyToID("_FogHeightMin");
    private static readonly int FogHeightMaxId = Shader.PropertyToID("_FogHeightMax");

    // The built-in fog colour taken from the sky's rim, eased so it never jumps.
    private Color _builtInFog;
    private Color _builtInSunFog;
    private const float BuiltInFogSeconds = 0.25f;
    private bool _builtInFromSky;

    // The game light's share of the fog colour, eased.
    private float _gameLight;
    private float _gameLightOwn;

    // The fog colour's own level, eased.
    private float _gameLevel = 1f;
    private float _gameSky;
    private float _gameSkyBehind;

    private readonly AirConfig _cfg;
    private readonly ShaderLibrary _shaders;
    private readonly FramePipeline _pipeline;
    private readonly ILog _log;
    private readonly SkyModule _sky;
    private readonly TerrainReach _reach = new();
    private AirFog _fog;
    private readonly VanillaAir _vanilla = new();
    private readonly AirEase _ease = new();
    private readonly WetnessModel _afterRain = new();
    private readonly System.Action _writeGameFog;

    // The light shafts, built only where the volumetric compute shader is available.
    private const string VolumeCompute = "Volumetric";
    private SunShadowCapture _capture;
    private VolumetricBuffer _volume;
    private HardwareTier _tier;
    private bool _computeWarned;

    // The near haze taken from the game's own fog density, and its reach.
    private float _near;
    private float _nearReach = 200f;

    // The wind drift of the shaft pattern.
    private double _driftX;
    private double _driftZ;

    // The current air layers and the share of sea around the eye.
    private AirLayer _haze;
    private AirLayer _mist;
    private AirLayer _sea;
    private float _seaSampled = float.NegativeInfinity;
    private float _seaShare;
    private const float SeaSampleSeconds = 0.25f;

    // Whether the camera is under a roof, sampled rather than checked every frame.
    private bool _roofed;
    private float _roofAt = float.NegativeInfinity;
    private const float RoofSeconds = 0.25f;

    // Whether the fog is drawn this frame.
    private bool _active;

    // The water level, read from the game each tick.
    private float _water = 30f;

    // A failure in the game's fog handler, held until the next tick.
    private readonly HandlerFailure _fogFailure = new();

    public AirModule(AirConfig cfg, ShaderLibrary shaders, FramePipeline pipeline, ILog log, SkyModule sky)
    {
        _cfg = cfg;
        _shaders = shaders;
        _pipeline = pipeline;
        _log = log;
        _sky = sky;
        // The guarded delegate is kept in a field so Disable can unsubscribe the same instance. A
        // throw inside the game's fog call is held here, not raised there.
        _writeGameFog = _fogFailure.Guard(WriteGameFog);
    }

    public string Name => "Air";

    // It holds the fog while it is drawing.
    public OwnershipFlags Owns => _active ? OwnershipFlags.Fog : OwnershipFlags.None;

    public bool ConfigEnabled => _cfg.Enabled.Value;
    public string[] ShadersRequired { get; } = { AirShader, AirWaterShader };

    public void Enable()
    {
        _ease.Reset();
        _fog = new AirFog(_shaders.Find(AirShader), _shaders.Find(AirWaterShader), _pipeline);
        _fogFailure.Clear();
        // The game raises this after it has set its fog, so whatever WriteGameFog writes is what
        // gets drawn.
        EnvManFogPatch.Captured += _writeGameFog;
        AirShared.Style = _cfg.Style.Value;
        var compute = _shaders.FindCompute(VolumeCompute);
        var noise = _shaders.FindTexture("PerlinNoise32RGB");
        if (SystemInfo.supportsComputeShaders && compute != null && noise != null)
        {
            _capture = new SunShadowCapture(compute);
            _volume = new VolumetricBuffer(compute, noise, _shaders.FindTexture("CloudBlueNoise64"), _pipeline, _capture, _shaders.Find("Hidden/WeatherOverhaul/LampDepth"));
            // _fog is null after Disable, so a late callback must not reach a destroyed fog pass.
            _volume.Prepared += v => _fog?.SetVolume(v);
        }
        else if (!_computeWarned)
        {
            // The warning is logged once for the module's lifetime, not on every re-enable.
            _computeWarned = true;
            _log.Warn("[air] no compute shaders (or no volumetric shader in the bundle): light shafts are off, the analytic air stays.");
        }
        // The air settings, offered to the built-in fog while the module is on.
        BuiltInFog.Air = _cfg;
    }

    public void Disable()
    {
        // The built-in fog is handed back and the handler unsubscribed before the vanilla values
        // are restored, so the handler cannot overwrite them afterwards.
        BuiltInFog.Air = null;
        EnvManFogPatch.Captured -= _writeGameFog;
        _active = false;
        Shader.SetGlobalVector(CloudAirId, Vector4.zero);
        _sky.FogSkyWanted = false;
        _builtInFromSky = false;
        AirShared.Style = AirStyle.Earth;
        // Each teardown step runs on its own, so one throwing does not leave the later steps
        // undone.
        Safely("fog pass", () => _fog?.Destroy());
        Safely("volumetric light", () => { _volume?.Destroy(); _capture?.Release(); });
        _volume = null;
        _capture = null;
        WeatherDiagnostics.AirVolumetric = false;
        Safely("post-processing fog", () => _vanilla.Release());
        Safely("built-in fog", () =>
        {
            // Only the values the patch captured are restored. Without them the current built-in
            // fog is left as it is.
            if (!EnvManFogPatch.Have) return;
            RenderSettings.fogDensity = EnvManFogPatch.VanillaDensity;
            RenderSettings.fogColor = EnvManFogPatch.VanillaFog;
            Shader.SetGlobalColor(SunFogId, EnvManFogPatch.VanillaSunFog);
        });
        _fog = null;
        WeatherDiagnostics.AirActive = false;
        WeatherDiagnostics.AirPostFogOff = false;
    }

    public void ApplyProfile(HardwareTier tier)
    {
        _tier = tier;
    }

    // A failure in the fog handler is held there and thrown here, outside the game's own call.
    public void Tick(in WeatherState s)
    {
        // A failure held from the fog handler is raised here, once per tick, where the module's
        // own caller sees it.
        _fogFailure.ThrowIfFailed("the game's fog handler");
        AirShared.Style = _cfg.Style.Value;
        var cam = _pipeline.Camera;
        // Outside the world the after-rain memory is cleared, so a new world starts dry.
        if (!s.InWorld) _afterRain.Reset();
        _afterRain.Step(Time.deltaTime, (s.InWorld && !s.Forced) ? Mathf.Clamp01(s.Rain) : 0f,
            _cfg.Shafts.AfterRainFillSeconds, _cfg.Shafts.AfterRainMinutes);
        WeatherDiagnostics.AirAfterRain = _afterRain.Value;
        // Forced weather, an underwater camera or no camera turns all air output off this tick.
        // _active false also stops WriteGameFog.
        if (s.Forced || s.CameraUnderWater || cam == null)
        {
            _active = false;
            Shader.SetGlobalVector(CloudAirId, Vector4.zero);
            _sky.FogSkyWanted = false;
            _builtInFromSky = false;
            _fog.Show(false, false);
            _fog.SetShafts(null);
            _fog.SetVolume(null, Vector4.zero, Vector4.zero, 0f, 0, false);
            _volume?.Show(false);
            _capture?.Tick(null);
            _vanilla.Release();
            WeatherDiagnostics.AirVolumetric = false;
            WeatherDiagnostics.AirActive = false;
            WeatherDiagnostics.AirPostFogOff = false;
            return;
        }

        // 30 is used when no zone system exists, for example in menus.
        _water = ZoneSystem.instance != null ? ZoneSystem.instance.m_waterLevel : 30f;

        // The visibility the weather asks for, scaled by the setting and the weather's tuning.
        float visibility = s.Fog;
        float sky = visibility;
        float scale = _cfg.VisibilityScale.Value;
        float near = Visibility.Of(sky, scale * s.Tune.Visibility, s.Environment);
        // Morning and evening mist, from the day's variation unless overridden.
        float mist = HeightFog.MistAmount(s.DayFraction,
            WeatherDiagnostics.AirMistOverride ?? s.Variation.MorningMist, s.Rain, s.SnowFall);
        // Snapping clears the eased state, so this tick lands on the targets.
        if (WeatherDiagnostics.SnapTransitions) _ease.Reset();
        _ease.Step(near, Visibility.HeightOf(s.Rain, s.SnowFall, visibility), mist, Time.deltaTime,
            SeaTarget(cam.transform.position, s.Rain, s.SnowFall));
        float view = _ease.View;
        mist = _ease.Mist;
        _haze = HeightFog.Haze(view, _ease.Height);
        _mist = HeightFog.Mist(mist);
        _sea = HeightFog.SeaMist(_ease.Sea, _cfg.SeaMistVisibility.Value, _cfg.SeaMistHeight.Value);

        // The terrain's drawn reach and its safe edge.
        _reach.Tick();
        DrawDistance.Safe(_reach.TerrainSize, _reach.UpdateStep, out float half, out float safe);

        // The distance past which the game shows only its low-detail terrain.
        float lodHide = ZNet.instance != null && ZoneSystem.instance != null
            ? DrawDistance.LodHideDistance(
                ZNet.instance.GetSyncedSimulationDistance().NearSimulationDistance,
                ZoneSystem.instance.m_zoneSize)
            : DrawDistance.LodHideDistance(2, 64f);

        bool skyDrawn = _sky.SkyDrawn && !WeatherDiagnostics.AirSkyHazeOff;
        _sky.FogSkyWanted = skyDrawn && !WeatherDiagnostics.FogSkyOff;

        // The game's fog colours, in linear where the project renders in linear.
        var fogLinear = EnvManFogPatch.Have ? EnvManFogPatch.VanillaFog : RenderSettings.fogColor;
        var sunFogLinear = EnvManFogPatch.Have ? EnvManFogPatch.VanillaSunFog : fogLinear;
        // The vanilla colours are gamma encoded. They are converted so the levels and mixes below
        // work in linear.
        if (QualitySettings.activeColorSpace == ColorSpace.Linear)
        {
            fogLinear = fogLinear.linear;
            sunFogLinear = sunFogLinear.linear;
        }
        int biome = SkyBiomes.Resolve(s.Biome, s.HasPlayer && WorldGenerator.IsAshlands(s.PlayerX, s.PlayerZ));
        float fogWeight = HeightFog.TwilightVanillaFog(_cfg.VanillaFogColour.Value, _sky.DayHue);
        float light = HeightFog.GameLightShare(biome, fogWeight);
        // The shares below ease over three seconds.
        const float FadeSeconds = 3f;
        // The ease factor is 1 − e^(−dt/3), which does not depend on frame rate. At 60 fps that is
        // about 0.0055 per frame, and about 63 % of the gap closes in 3 s.
        _gameLight = WeatherDiagnostics.SnapTransitions ? light
            : Mathf.Lerp(_gameLight, light, 1f - Mathf.Exp(-Time.deltaTime / FadeSeconds));
        float referOwn = HeightFog.GameLightOwn(biome);
        _gameLightOwn = WeatherDiagnostics.SnapTransitions ? referOwn
            : Mathf.Lerp(_gameLightOwn, referOwn, 1f - Mathf.Exp(-Time.deltaTime / FadeSeconds));

        // The fog colour's level, matched to the sky's rim where the sky reports one.
        Rgb[] rim = null;
        bool hasRim = skyDrawn && !WeatherDiagnostics.FogSkyOff && _sky.FogSkyRim(out rim);
        float level = hasRim
            ? HeightFog.GameLightLevel(SkyExposure.Luminance(new Rgb(fogLinear.r, fogLinear.g, fogLinear.b)),
                HeightFog.RimLuminance(rim), _gameLight, _gameLightOwn)
            : 1f;
        _gameLevel = WeatherDiagnostics.SnapTransitions ? level
            : Mathf.Lerp(_gameLevel, level, 1f - Mathf.Exp(-Time.unscaledDeltaTime / BuiltInFogSeconds));
        fogLinear = new Color(fogLinear.r * _gameLevel, fogLinear.g * _gameLevel,
            fogLinear.b * _gameLevel, fogLinear.a);
        sunFogLinear = new Color(sunFogLinear.r * _gameLevel, sunFogLinear.g * _gameLevel,
            sunFogLinear.b * _gameLevel, sunFogLinear.a);

        // The sky's share of the fog, and its share behind the clouds where they are shown.
        float share = WeatherDiagnostics.AirGameSkyFog ?? HeightFog.GameSkyFogShare(biome, fogWeight);
        _gameSky = WeatherDiagnostics.SnapTransitions ? share
            : Mathf.Lerp(_gameSky, share, 1f - Mathf.Exp(-Time.deltaTime / FadeSeconds));
        float behind = _sky.CameraCloudsShown
            ? HeightFog.GameSkyFogBehindClouds(biome, fogWeight) : 0f;
        _gameSkyBehind = WeatherDiagnostics.SnapTransitions ? behind
            : Mathf.Lerp(_gameSkyBehind, behind, 1f - Mathf.Exp(-Time.deltaTime / FadeSeconds));

        // The blend between the skybox's rim and its fog, read from the skybox where it has
        // the properties, otherwise fixed defaults.
        var skybox = RenderSettings.skybox;
        bool hasKeys = skybox != null && skybox.HasProperty(FogHeightMinId) && skybox.HasProperty(FogHeightMaxId);
        // These defaults apply only when the skybox lacks either property.
        float heightMin = hasKeys ? skybox.GetFloat(FogHeightMinId) : 0.05f;
        float heightMax = hasKeys ? skybox.GetFloat(FogHeightMaxId) : 0.6f;

        // The built-in fog colour taken from the sky's rim, while the sky reports one.
        bool fromSky = _builtInFromSky;
        _builtInFromSky = false;

        if (hasRim && !WeatherDiagnostics.BuiltInFogSkyOff)
        {
            var gameLight = Shader.GetGlobalVector(GameLightId);
            HeightFog.SkyRimFog(rim, gameLight.x, gameLight.z,
                SkyExposure.Luminance(new Rgb(fogLinear.r, fogLinear.g, fogLinear.b)),
                out var builtInFog, out var builtInSun, !WeatherDiagnostics.BuiltInFogGameLevel, 0f);
            // A black rim result is not used, so the held colours stay as they were and are not
            // written this tick.
            if (SkyExposure.Luminance(builtInFog) > 0f)
            {
                builtInFog = Mix(builtInFog, fogLinear, _gameLight);
                builtInSun = Mix(builtInSun, sunFogLinear, _gameLight);
                // Eased once it is held, so the first frame cannot jump.
                float blend = fromSky ? 1f - Mathf.Exp(-Time.unscaledDeltaTime / BuiltInFogSeconds) : 1f;
                _builtInFog = Color.Lerp(_builtInFog, Gamma(new Color(builtInFog.R, builtInFog.G, builtInFog.B, 1f)), blend);
                _builtInSunFog = Color.Lerp(_builtInSunFog, Gamma(new Color(builtInSun.R, builtInSun.G, builtInSun.B, 1f)), blend);
                _builtInFromSky = true;
            }
        }

        // Where the fog glows toward the sun.
        HeightFog.GlowDirection(s.SkySunDirX, s.SkySunDirY, s.SkySunDirZ, out float glowX, out float glowY, out float glowZ);
        var glow = new Vector3(glowX, glowY, glowZ);

        float farRate = HeightFog.FarRateFor(s.Rain, s.SnowFall, visibility, _cfg.FarLandsHaze.Value);
        float limit = WeatherDiagnostics.AirMistCap ?? _cfg.MistLimit.Value;
        _fog.Set(_water, _haze, _mist, _sea, limit, _reach.CenterX, _reach.CenterZ,
            half, safe, lodHide, skyDrawn && !WeatherDiagnostics.AirSkyPixelsOff, fogLinear, sunFogLinear,
            glow, _reach.FarLands, lodHide, farRate, _gameLight, _gameSky, _gameSkyBehind,
            heightMin, heightMax);

        // The near haze from the game's own fog density, capped.
        float gameFog = EnvManFogPatch.Have ? EnvManFogPatch.VanillaDensity : RenderSettings.fogDensity;
        // The game's density is capped at 0.006, and a negative setting gives no haze. For
        // example, game 0.01 with setting 1 gives 0.006.
        _near = Mathf.Min(gameFog, 0.006f) * Mathf.Max(0f, _cfg.NearHaze.Value);
        // The reach is at least 1.
        _nearReach = Mathf.Max(1f, _cfg.NearHazeDistance.Value);
        _fog.SetNear(_near, _nearReach);
        _fog.Show(true, _cfg.HazeInReflections.Value && !WeatherDiagnostics.AirReflectionsOff);

        _vanilla.Engage(cam);
        var q = AirProfile.With(AirProfile.For(_tier), _cfg.VolumetricLight.Value, _cfg.FogDistance.Value, _cfg.FogSlices.Value);
        bool volumetric = q.On && _volume != null;
        var dir = EnvMan.instance != null ? EnvMan.instance.m_dirLight : null;
        if (volumetric)
        {
            // The shaft pattern drifts with the wind, wrapped so it stays precise.
            VolumeLight.Drift(ref _driftX, ref _driftZ, s.WindX, s.WindZ, Time.deltaTime);
            // C# % keeps the sign. Wrapping bounds the doubles so the float cast for Wind keeps
            // its precision.
            _driftX %= 5_760.0; _driftZ %= 5_760.0;
            _capture.Tick(dir); // the shadows of this frame, before anything draws shafts from them
            // The glow is zero-length when no glow direction is given, so it falls back to
            // straight up.
            var glowDir = glow.sqrMagnitude > 1e-6f ? glow.normalized : Vector3.up;
            var lightDir = new Vector3(s.SunDirX, s.SunDirY, s.SunDirZ);
            // NaN marks the day's air as switched off. A negative ShaftDay setting means the
            // seed-based day value is used.
            float day = WeatherDiagnostics.DayAirOff ? float.NaN
                : WeatherDiagnostics.DayAirOverride ?? (_cfg.ShaftDay.Value >= 0f
                    ? _cfg.ShaftDay.Value : DayVariations.Air(s.WorldSeed, s.Day));
            // The day's air, raised after rain.
            float air = VolumeLight.ShaftAir(day, WeatherDiagnostics.AirAfterRainOverride ?? _afterRain.Value, _cfg.Shafts);
            float band = WeatherDiagnostics.DayAirOff ? float.NaN
                : VolumeLight.ShaftBand(s.WorldSeed, s.Day);
            // A zero sun vector falls back to the glow direction.
            lightDir = lightDir.sqrMagnitude > 1e-6f ? lightDir.normalized : glowDir;
            float dirIntensity = dir != null ? dir.intensity : 0f;
            float sunShare = VolumeLight.SunShare(dirIntensity, s.GameLightIsMoon, _cfg.Shafts);
            // The cloud shadow map where one was made this frame, otherwise the light's own cookie.
            var cookie = CloudShadows.Map != null ? CloudShadows.Map
                : dir != null ? dir.cookie : null;
            float cookieSize = CloudShadows.Map != null ? 4000f
                : dir != null ? dir.cookieSize : 1f;
            var sun = dir != null ? (dir.color * dir.intensity).linear : Color.black;
            float time = Time.unscaledTime;
            // The roof is resampled every 0.25 s, or at once if the clock reads earlier than the
            // last sample.
            if (time - _roofAt >= RoofSeconds || time < _roofAt)
            {
                _roofAt = time;
                _roofed = Cover.IsUnderRoof(cam.transform.position);
            }
            _volume.Set(q, new VolumeInputs
            {
                Haze = _haze, Mist = _mist, Sea = _sea, MistCap = limit,
                Water = _water, FogLinear = fogLinear, SunFogLinear = sunFogLinear, GameLight = _gameLight,
                Near = _near, NearReach = _nearReach,
                GameSky = _gameSky, GameSkyMin = heightMin, GameSkyMax = heightMax,
                GameSkyBehind = _gameSkyBehind,
                CloudData = _sky.CameraCloudData,
                Glow = glowDir, Light = lightDir, Share = sunShare,
                ShadowsOn = _capture.ShadowsOn,
                Shafts = !WeatherDiagnostics.AirShaftsOff && _cfg.ShaftStrength.Value > 0f && sun.maxColorComponent > 0f,
                SunLinear = sun, PhaseG = _sky.MiePhaseG, ShaftStrength = _cfg.ShaftStrength.Value,
                Night = s.GameLightIsMoon,
                Cookie = cookie,
                CookieMatrix = dir != null ? dir.transform.worldToLocalMatrix : Matrix4x4.identity,
                CookieSize = cookieSize,
                Wind = new Vector2((float)_driftX, (float)_driftZ),
                FogSky = _sky.FogSkyTexture, FogSkyRing = _sky.FogSkyRing, FogSkyLit = _sky.FogSkyLit, FogSkyParams = _sky.FogSkyParams,
                AirTable = _sky.AirTable, AirHorizon = _sky.AirHorizon, AirTableParams = _sky.AirTableParams,
                LampGlow = _cfg.LampGlow.Value,
                // The dust in the air and the gaps of light on the ground.
                Dust = VolumeLight.Dust(air, _ease.Mist, _cfg.Shafts),
                GapShare = _cfg.ShaftPlaces.Value >= 0f ? _cfg.ShaftPlaces.Value
                    : VolumeLight.GapShare(air, band, _cfg.Shafts),
                GapLowLight = VolumeLight.LowLight(air, _cfg.Shafts), Tuning = _cfg.Shafts,
                GapShade = _cfg.ShaftGapShade.Value,
                // Under a roof no ground shafts are cast.
                Roofed = _roofed,
                // The ground under the camera, never below the water.
                Ground = Mathf.Max(ZoneSystem.instance != null
                    ? ZoneSystem.instance.GetGroundHeight(cam.transform.position)
                    : cam.transform.position.y - 2f, _water),
            });
            WeatherDiagnostics.AirVolumeShare = sunShare;
            WeatherDiagnostics.AirVolumeShadows = _capture.ShadowsOn;
        }
        else _capture?.Tick(null);
        _volume?.Show(volumetric);
        if (!volumetric)
        {
            _fog.SetShafts(null);
            _fog.SetVolume(null, Vector4.zero, Vector4.zero, 0f, 0, false);
        }
        WeatherDiagnostics.AirVolumetric = volumetric;
        WeatherDiagnostics.AirVolumeRange = volumetric ? _volume.Range : 0f;
        WeatherDiagnostics.AirVolumeSlices = volumetric ? _volume.Slices : 0;
        WeatherDiagnostics.AirLamps = volumetric ? _volume.Lamps : 0;
        WeatherDiagnostics.AirLampShadows = volumetric ? _volume.LampShadows : 0;
        // A delegate is passed, so the count is read when diagnostics ask, not now.
        WeatherDiagnostics.AirLampMapsDrawn = volumetric ? new System.Func<int>(_volume.LampMapsDrawnNow) : null;

        // This is set only after every layer and colour above is set, because WriteGameFog reads
        // them once it is true.
        _active = true;
        // The air at the eye, handed to the cloud deck.
        float atEye = cam.transform.position.y - _water;
        float mistAt = _haze.At(atEye) + (WeatherDiagnostics.CloudAirWithMist ? _mist.At(atEye) : 0f);
        Shader.SetGlobalVector(CloudAirId, WeatherDiagnostics.CloudAirOff ? Vector4.zero
            : new Vector4(mistAt,
                Mathf.Max(0f, lodHide),
                _reach.FarLands ? Mathf.Clamp01(1f - farRate) : 0f,
                WeatherDiagnostics.CloudAirOverhead ? 1f : 0f));

        // Diagnostics: the terrain's edge measured along the view.
        var camPos = cam.transform.position;
        var camFwd = cam.transform.forward;
        float edge = DrawDistance.Edge(_reach.CenterX, _reach.CenterZ, half, camPos.x, camPos.z, camFwd.x, camFwd.z, safe);
        WeatherDiagnostics.AirActive = true;
        WeatherDiagnostics.AirSkyDrawn = skyDrawn;
        WeatherDiagnostics.AirPostFogOff = _vanilla.PostFogOff;
        WeatherDiagnostics.AirVisibility = view;
        WeatherDiagnostics.AirHeight = _haze.Height;
        WeatherDiagnostics.AirMist = mist;
        WeatherDiagnostics.AirSea = _ease.Sea;
        WeatherDiagnostics.AirDensityAtCamera = _haze.At(atEye) + _mist.At(atEye) + _sea.At(atEye);
        WeatherDiagnostics.AirFadeStart = DrawDistance.StartFraction * edge;
        WeatherDiagnostics.AirFadeEnd = DrawDistance.EndFraction * edge;
        WeatherDiagnostics.AirTerrainSize = _reach.TerrainSize;
        WeatherDiagnostics.AirLodHide = lodHide;
        WeatherDiagnostics.AirGameFog = EnvManFogPatch.VanillaDensity;
    }

    /// <summary>Runs after the game has set its fog: writes the built-in fog density from the
    /// air at the camera's height over the water, and the colours taken from the sky's rim
    /// where they are held.</summary>
    private void WriteGameFog()
    {
        // While inactive, the game's own fog is left unchanged.
        if (!_active) return;
        var cam = _pipeline.Camera;
        if (cam == null) return;
        // The density is for the camera's height above the water.
        float level = cam.transform.position.y - _water;
        RenderSettings.fogDensity = HeightFog.SeaViewDensity(_haze, _mist, _sea, _near, _nearReach, level);

        // Colours are written only while this tick took them from the sky's rim.
        if (!_builtInFromSky) return;
        RenderSettings.fogColor = _builtInFog;
        Shader.SetGlobalColor(SunFogId, _builtInSunFog);
    }

    // The sea mist's target: clear weather only, and where set, only where the eye is at sea.
    private float SeaTarget(Vector3 eye, float rain, float snow)
    {
        if (!_cfg.SeaMist.Value) return 0f;
        // Rain or snow thins the sea mist. For example, rain 0.5 with no snow halves it.
        float clear = (1f - Mathf.Clamp01(rain)) * (1f - Mathf.Clamp01(snow));
        if (!_cfg.SeaMistOnlyAtSea.Value) return clear;
        // 16 directions at 60 and 150 m around the eye, re-counted at most every quarter second.
        if (Time.unscaledTime - _seaSampled >= SeaSampleSeconds || Time.unscaledTime < _seaSampled)
        {
            _seaSampled = Time.unscaledTime;
            var world = WorldGenerator.instance;
            // Without a world generator the last share is kept.
            if (world != null)
            {
                const int Samples = 16;
                int sea = 0;
                for (int i = 0; i < Samples; i++)
                {
                    float angle = i * (2f * Mathf.PI / Samples);
                    float cos = Mathf.Cos(angle), sin = Mathf.Sin(angle);
                    if (IsSea(world, eye.x + cos * 60f, eye.z + sin * 60f)) sea++;
                    if (IsSea(world, eye.x + cos * 150f, eye.z + sin * 150f)) sea++;
                }
                // There are 32 samples in all. For example, 8 at sea gives 0.25.
                _seaShare = (float)sea / (Samples * 2);
            }
        }
        return HeightFog.SeaMistAmount(_seaShare) * clear;
    }

    // Ocean, or Ashlands ground that lies below the water.
    private bool IsSea(WorldGenerator world, float x, float z)
    {
        var biome = world.GetBiome(x, z, 0.02f, false);
        return biome == Heightmap.Biome.Ocean
            || (biome == Heightmap.Biome.AshLands && world.GetHeight(x, z) < _water - 1f);
    }

    /// <summary>The sky's colour moved toward the game's fog colour by the given share.</summary>
    private static Rgb Mix(Rgb sky, Color game, float share)
        => new(sky.R + (game.r - sky.R) * share,
               sky.G + (game.g - sky.G) * share,
               sky.B + (game.b - sky.B) * share);

    /// <summary>Back to gamma encoding where the project renders in linear, as the built-in
    /// fog colour is stored that way.</summary>
    private static Color Gamma(Color linear)
        => QualitySettings.activeColorSpace == ColorSpace.Linear ? linear.gamma : linear;

    /// <summary>Runs one step of shutdown and keeps the rest reachable if it throws.</summary>
    private void Safely(string what, System.Action action)
    {
        // The failure is logged as a warning and not rethrown.
        try { action(); }
        catch (System.Exception e)
        {
            _log.Warn($"[air] {what} failed while shutting down: {e.GetType().Name}: {e.Message}");
        }
    }
}
