/*
 * Drives the game's fog each frame from eased weather targets. Tick turns visibility, mist and
 * sea-mist targets into three AirLayer values and passes them, with terrain reach and colors, to
 * the fog pass, the volumetric buffer and a global cloud vector. WriteGameFog is subscribed in
 * Enable and runs after the game writes its fog. It replaces the built-in density, and the colors
 * only when the sky rim supplied them. Tick uses _fog without a null check, so Enable must run
 * before it; Disable restores the captured game fog. AirPresets and AirProfile supply atmosphere
 * parameters and volumetric quality.
 */
using System;
using UnityEngine;

namespace WeatherOverhaul
{
    sealed class AirModule : IWeatherModule
    {
        const string AirShader = "Hidden/WeatherOverhaul/Air";
        const string AirWaterShader = "Hidden/WeatherOverhaul/AirWater";
        /// <summary>
        /// Packed for the clouds: x is the haze at camera height, y the LOD hide distance, z the
        /// far-lands share, w zero; it is all zero whenever the module is not active.
        /// </summary>
        static readonly int CloudAirId = Shader.PropertyToID("_WO_CloudAir");
        static readonly int GameLightId = Shader.PropertyToID("_SunDir");
        static readonly int SunFogId = Shader.PropertyToID("_SunFogColor");
        static readonly int FogHeightMinId = Shader.PropertyToID("_FogHeightMin");
        static readonly int FogHeightMaxId = Shader.PropertyToID("_FogHeightMax");

        readonly AirConfig _cfg;
        readonly ShaderLibrary _shaders;
        readonly FramePipeline _pipeline;
        readonly ILog _log;
        readonly SkyModule _sky;
        AirFog _fog;
        const string VolumeCompute = "Volumetric";
        SunShadowCapture _capture;
        VolumetricBuffer _volume;
        HardwareTier _tier;
        bool _computeWarned;
        float _near;
        double _driftX, _driftZ;                    // the volumetric noise walks the world, not the screen
        AirLayer _haze, _mist, _sea;                // what the fog pass does: height haze, morning mist and the cool layer over the sea
        /// <summary>
        /// Fraction of the 32 ring samples that hit sea, 0..1; it keeps its last value between
        /// samples.
        /// </summary>
        float _seaShare;
        float _nearReach = 200f;
        /// <summary>
        /// Negative infinity makes the first SeaTarget call sample at once.
        /// </summary>
        float _seaSampled = float.NegativeInfinity;
        const float SeaSampleSeconds = 0.25f;
        bool _builtInFromSky;                       // the built-in fog is already the sky handler's average
        float _gameLight, _gameSky;                 // how much of the game's fog color and desaturation is let through
        float _water = 30f;
        /// <summary>
        /// Set true only at the end of a full Tick; it gates WriteGameFog and the Fog ownership
        /// flag.
        /// </summary>
        bool _active;
        /// <summary>
        /// Gamma-space colors kept across frames so that they can ease toward the sky-derived
        /// target.
        /// </summary>
        Color _builtInFog, _builtInSunFog;
        const float BuiltInFogSeconds = 0.25f;

        /// <summary>
        /// The guarded delegate is stored once so that the same instance is both added to and
        /// removed from the event.
        /// </summary>
        readonly Action _writeGameFog;
        readonly HandlerFailure _fogFailure = new HandlerFailure();

        // The terrain's reach: the game's own, or the Far Lands mod's where it is present.
        readonly TerrainReach _reach = new TerrainReach();
        readonly VanillaAir _vanilla = new VanillaAir();
        readonly AirEase _ease = new AirEase();

        public string Name { get { return "Air"; } }
        public bool ConfigEnabled { get { return _cfg.Enabled.Value; } }
        public string[] ShadersRequired { get; } = { AirShader, AirWaterShader };
        public OwnershipFlags Owns { get { return _active ? OwnershipFlags.Fog : OwnershipFlags.None; } }

        public AirModule(AirConfig cfg, ShaderLibrary shaders, FramePipeline pipeline, ILog log, SkyModule sky)
        {
            _cfg = cfg;
            _shaders = shaders;
            _pipeline = pipeline;
            _log = log;
            _sky = sky;
            _writeGameFog = _fogFailure.Guard(WriteGameFog);
        }

        public void Enable()
        {
            _ease.Reset();
            _fog = new AirFog(_shaders.Find(AirShader), _shaders.Find(AirWaterShader), _pipeline);
            _fogFailure.Clear();
            // From here the game's fog capture calls WriteGameFog, which does nothing until Tick
            // sets _active.
            EnvManFogPatch.Captured += _writeGameFog;
            AirShared.Style = _cfg.Style.Value;
            var compute = _shaders.FindCompute(VolumeCompute);
            var noise = _shaders.FindTexture("PerlinNoise32RGB");
            // Light shafts need compute support, the compute shader and the noise texture; without
            // all three only the analytic fog runs, and the warning is logged at most once per
            // module.
            if (SystemInfo.supportsComputeShaders && compute != null && noise != null)
            {
                _capture = new SunShadowCapture(compute);
                _volume = new VolumetricBuffer(compute, noise, _pipeline, _capture);
                // Null-conditional because Disable clears _fog while the buffer may still raise
                // the event.
                _volume.Prepared += v => _fog?.SetVolume(v);
            }
            else if (!_computeWarned)
            {
                _computeWarned = true;
                _log.Warn("[air] no compute shaders (or no volumetric shader in the bundle): light shafts are off, the analytic air stays.");
            }
            BuiltInFog.Air = _cfg;
        }

        public void Disable()
        {
            // Unsubscribing before tearing down stops the handler from writing fog from layers
            // that are being abandoned.
            BuiltInFog.Air = null;
            EnvManFogPatch.Captured -= _writeGameFog;
            _active = false;
            Shader.SetGlobalVector(CloudAirId, Vector4.zero);
            _sky.FogSkyWanted = false;
            _builtInFromSky = false;
            AirShared.Style = AirStyle.Earth;
            // Each teardown step runs through Safely, so one failure is logged and the remaining
            // steps still run.
            Safely("fog pass", () => { _fog?.Destroy(); });
            Safely("volumetric light", () => { _volume?.Destroy(); _capture?.Release(); });
            _volume = null;
            _capture = null;
            WeatherDiagnostics.AirVolumetric = false;
            Safely("post-processing fog", () => _vanilla.Release());
            Safely("built-in fog", () =>
            {
                // The game's values are restored only if the fog patch has captured them.
                if (!EnvManFogPatch.Have) return;
                RenderSettings.fogDensity = EnvManFogPatch.VanillaDensity;
                RenderSettings.fogColor = EnvManFogPatch.VanillaFog;
                Shader.SetGlobalColor(SunFogId, EnvManFogPatch.VanillaSunFog);
            });
            _fog = null;
            WeatherDiagnostics.AirActive = false;
            WeatherDiagnostics.AirPostFogOff = false;
        }

        public void ApplyProfile(HardwareTier tier) { _tier = tier; }

        public void Tick(in WeatherState s)
        {
            // A failure recorded by the guarded fog handler surfaces here, on the next tick.
            _fogFailure.ThrowIfFailed("the game's fog handler");
            AirShared.Style = _cfg.Style.Value;
            var cam = _pipeline.Camera;
            // Forced weather, an underwater camera or no camera hands everything back to the game
            // and clears shafts, volume and diagnostics.
            if (s.Forced || s.CameraUnderWater || cam == null)
            {
                _active = false;                      // the game's fog is right in both
                Shader.SetGlobalVector(CloudAirId, Vector4.zero);
                _sky.FogSkyWanted = false;
                _builtInFromSky = false;
                _fog.Show(false);
                _fog.SetShafts(null);
                _fog.SetVolume((RenderTexture)null, Vector4.zero, Vector4.zero, 0f, 0, false);
                _volume?.Show(false);
                _capture?.Tick(null);
                _vanilla.Release();
                WeatherDiagnostics.AirVolumetric = false;
                WeatherDiagnostics.AirActive = false;
                WeatherDiagnostics.AirPostFogOff = false;
                return;
            }
            // With no ZoneSystem the water line falls back to 30 m.
            _water = ZoneSystem.instance != null ? ZoneSystem.instance.m_waterLevel : 30f;
            float wantHeight = s.Fog;
            float view = Visibility.Of(wantHeight, _cfg.VisibilityScale.Value * s.Tune.Visibility, s.Environment);
            float wantMist = HeightFog.MistAmount(s.DayFraction, WeatherDiagnostics.AirMistOverride ?? s.Variation.MorningMist, s.Rain, s.SnowFall);
            // Resetting before the step lets the easing start again from the new targets.
            if (WeatherDiagnostics.SnapTransitions) _ease.Reset();
            _ease.Step(view,
                       Visibility.HeightOf(s.Rain, s.SnowFall, wantHeight),
                       wantMist,
                       Time.deltaTime,
                       SeaTarget(cam.transform.position, s.Rain, s.SnowFall));
            // From here view and wantMist hold the eased values, which the layers and diagnostics
            // use.
            view = _ease.View;
            wantMist = _ease.Mist;
            _haze = HeightFog.Haze(view, _ease.Height);                 // the slow part: what fills the valleys
            _mist = HeightFog.Mist(wantMist);                           // the morning mist: a thin ground layer over the whole terrain
            _sea = HeightFog.SeaMist(_ease.Sea, _cfg.SeaMistVisibility.Value, _cfg.SeaMistHeight.Value);  // the cool layer over the sea
            _reach.Tick();
            float vanillaTerrain = _reach.TerrainSize;
            float vanillaUpdateStep = _reach.UpdateStep;
            // Example: a 2400 m terrain with a 256 m step gives half 1200 and safe 944; safe never
            // drops below 200.
            DrawDistance.Safe(vanillaTerrain, vanillaUpdateStep, out float half, out float safe);
            // Without the network or zone system: two zones of 64 m, 2 × √(2·64²) ≈ 181 m.
            float lodHide = ZNet.instance != null && ZoneSystem.instance != null
                ? DrawDistance.LodHideDistance(ZNet.instance.GetSyncedSimulationDistance().NearSimulationDistance, ZoneSystem.instance.m_zoneSize)
                : DrawDistance.LodHideDistance(2, 64f);

            bool drawThreeD = _sky.SkyDrawn && !WeatherDiagnostics.AirSkyHazeOff;
            _sky.FogSkyWanted = drawThreeD && !WeatherDiagnostics.FogSkyOff;
            // The captured game fog is preferred over RenderSettings, which WriteGameFog itself
            // overwrites; the sun fog falls back to the fog color.
            Color gameFog = EnvManFogPatch.Have ? EnvManFogPatch.VanillaFog : RenderSettings.fogColor;
            Color gameSun = EnvManFogPatch.Have ? EnvManFogPatch.VanillaSunFog : gameFog;
            // Converted to linear for the shaders; Gamma converts the built-in colors back before
            // they reach RenderSettings.
            if (QualitySettings.activeColorSpace == ColorSpace.Linear) { gameFog = gameFog.linear; gameSun = gameSun.linear; }

            int biome = SkyBiomes.Resolve(s.Biome, s.HasPlayer && WorldGenerator.IsAshlands(s.PlayerX, s.PlayerZ));
            float wantGameLight = HeightFog.GameLightShare(biome);
            // Both shares ease over a few seconds toward the biome's value.
            _gameLight = WeatherDiagnostics.SnapTransitions ? wantGameLight
                       : Mathf.Lerp(_gameLight, wantGameLight, 1f - Mathf.Exp(-Time.deltaTime / 3f));
            float wantGameSky = WeatherDiagnostics.AirGameSkyFog ?? HeightFog.GameSkyFogShare(biome);
            _gameSky = WeatherDiagnostics.SnapTransitions ? wantGameSky
                     : Mathf.Lerp(_gameSky, wantGameSky, 1f - Mathf.Exp(-Time.deltaTime / 3f));

            // The skybox's fog heights, or the defaults where it has none.
            var skybox = RenderSettings.skybox;
            // Both properties must exist, or both defaults are used together.
            bool hasMaterial = skybox != null && skybox.HasProperty(FogHeightMinId) && skybox.HasProperty(FogHeightMaxId);
            float fogHeightMin = hasMaterial ? skybox.GetFloat(FogHeightMinId) : 0.05f;
            float fogHeightMax = hasMaterial ? skybox.GetFloat(FogHeightMaxId) : 0.6f;

            // Whether last frame's color came from the sky decides between easing and jumping.
            bool builtInWasFromSky = _builtInFromSky;
            // Cleared every frame; it becomes true again only if the rim yields a color with
            // nonzero luminance.
            _builtInFromSky = false;
            if (drawThreeD && !WeatherDiagnostics.FogSkyOff && !WeatherDiagnostics.BuiltInFogSkyOff && _sky.FogSkyRim(out var rim))
            {
                // The built-in fog color taken from the sky's rim, toward the sun direction, mixed with the game's own.
                Vector4 dir = Shader.GetGlobalVector(GameLightId);
                HeightFog.SkyRimFog(rim, dir.x, dir.z, SkyExposure.Luminance(new Rgb(gameFog.r, gameFog.g, gameFog.b)),
                                    out var fogColor, out var fogSunColor, !WeatherDiagnostics.BuiltInFogGameLevel);
                // A black result is rejected, so WriteGameFog leaves the game's colors alone that
                // frame.
                if (SkyExposure.Luminance(fogColor) > 0f)
                {
                    fogColor = Mix(fogColor, gameFog, _gameLight);
                    fogSunColor = Mix(fogSunColor, gameSun, _gameLight);
                    // Eased on unscaled time while the color already came from the sky; taken at once otherwise.
                    float ease = builtInWasFromSky ? 1f - Mathf.Exp(-Time.unscaledDeltaTime / BuiltInFogSeconds) : 1f;
                    // Example: with a 0.25 s unscaled frame the ease is 1 − e^(−1) ≈ 0.63 of the
                    // gap.
                    _builtInFog = Color.Lerp(_builtInFog, Gamma(new Color(fogColor.R, fogColor.G, fogColor.B, 1f)), ease);
                    _builtInSunFog = Color.Lerp(_builtInSunFog, Gamma(new Color(fogSunColor.R, fogSunColor.G, fogSunColor.B, 1f)), ease);
                    _builtInFromSky = true;
                }
            }

            HeightFog.GlowDirection(s.SkySunDirX, s.SkySunDirY, s.SkySunDirZ, out var gx, out var gy, out var gz);
            var glow = new Vector3(gx, gy, gz);
            // The LOD haze is the hide distance itself; both the fog pass and the cloud vector
            // receive it.
            float lodHaze = lodHide;
            float farRate = HeightFog.FarRateFor(s.Rain, s.SnowFall, wantHeight, _cfg.FarLandsHaze.Value);
            float mistCap = WeatherDiagnostics.AirMistCap ?? _cfg.MistLimit.Value;
            _fog.Set(_water, _haze, _mist, _sea, mistCap, _reach.CenterX, _reach.CenterZ, half, safe, lodHide, drawThreeD && !WeatherDiagnostics.AirSkyPixelsOff, gameFog, gameSun, glow, _reach.FarLands, lodHaze, farRate, _gameLight, _gameSky, fogHeightMin, fogHeightMax);

            // The near haze: the game's fog density, capped, scaled by the setting.
            float vanillaDensity = EnvManFogPatch.Have ? EnvManFogPatch.VanillaDensity : RenderSettings.fogDensity;
            // Example: a game density of 0.01 is capped to 0.006, and NearHaze 0.6 gives 0.0036; a
            // negative setting gives zero.
            _near = Mathf.Min(vanillaDensity, 0.006f) * Mathf.Max(0f, _cfg.NearHaze.Value);
            // At least 1 m, so the near reach is never zero or negative.
            _nearReach = Mathf.Max(1f, _cfg.NearHazeDistance.Value);
            _fog.SetNear(_near, _nearReach);

            _fog.Show(true, _cfg.HazeInReflections.Value && !WeatherDiagnostics.AirReflectionsOff);
            _vanilla.Engage(cam);

            // The god rays.
            var quality = AirProfile.With(AirProfile.For(_tier),
                _cfg.VolumetricLight.Value, _cfg.FogDistance.Value, _cfg.FogSlices.Value);
            // The profile may allow volumetrics, but the buffer exists only if Enable found
            // compute support.
            bool volumetric = quality.On && _volume != null;
            var light = EnvMan.instance != null ? EnvMan.instance.m_dirLight : null;
            if (volumetric)
            {
                VolumeLight.Drift(ref _driftX, ref _driftZ, s.WindX, s.WindZ, Time.deltaTime);
                _driftX %= 5760d;       // keeps the drift small enough for float precision
                _driftZ %= 5760d;
                _capture.Tick(light);
                // A near-zero glow falls back to straight up, and a near-zero sun direction falls
                // back to the glow.
                var glowDir = glow.sqrMagnitude > 1e-6f ? glow.normalized : Vector3.up;
                var sun = new Vector3(s.SunDirX, s.SunDirY, s.SunDirZ);
                sun = sun.sqrMagnitude > 1e-6f ? sun.normalized : glowDir;
                float shafts = VolumeLight.SunShare(light != null ? light.intensity : 0f, s.GameLightIsMoon);
                _volume.Set(quality, new VolumeInputs
                {
                    Haze = _haze, Mist = _mist, Sea = _sea, MistCap = mistCap,
                    Water = _water, FogLinear = gameFog, SunFogLinear = gameSun,
                    GameLight = _gameLight, Near = _near, NearReach = _nearReach,
                    Glow = glowDir, Light = sun, Share = shafts,
                    ShadowsOn = _capture.ShadowsOn,
                    Shafts = !WeatherDiagnostics.AirShaftsOff && _cfg.ShaftStrength.Value > 0f,
                    SunLinear = light != null ? (light.color * light.intensity).linear : Color.black,
                    PhaseG = _sky.MiePhaseG, ShaftStrength = _cfg.ShaftStrength.Value,
                    Cookie = light != null ? light.cookie : null,
                    CookieMatrix = light != null ? light.transform.worldToLocalMatrix : Matrix4x4.identity,
                    CookieSize = light != null ? light.cookieSize : 1f,
                    Wind = new Vector2((float)_driftX, (float)_driftZ),
                    FogSky = _sky.FogSkyTexture, FogSkyRing = _sky.FogSkyRing, FogSkyParams = _sky.FogSkyParams
                });
                WeatherDiagnostics.AirVolumeShare = shafts;
                WeatherDiagnostics.AirVolumeShadows = _capture.ShadowsOn;
            }
            else
            {
                // The capture still ticks, given no light, while shafts are off.
                _capture?.Tick(null);
            }
            _volume?.Show(volumetric);
            // Clears the shafts and volume the fog pass held, so nothing stale is drawn.
            if (!volumetric)
            {
                _fog.SetShafts(null);
                _fog.SetVolume((RenderTexture)null, Vector4.zero, Vector4.zero, 0f, 0, false);
            }
            WeatherDiagnostics.AirVolumetric = volumetric;
            WeatherDiagnostics.AirVolumeRange = volumetric ? _volume.Range : 0f;
            WeatherDiagnostics.AirVolumeSlices = volumetric ? _volume.Slices : 0;
            // Reached only after every step above has run; from here WriteGameFog overrides the
            // game's fog.
            _active = true;

            // The clouds pick up the haze at the camera's height, the far-terrain haze and the far-lands rate.
            float cloudY = cam.transform.position.y - _water;
            // Example: camera at 130 m with water at 30 gives 100 m; a haze layer of height 100
            // then gives Density·e^(−1) ≈ 0.37·Density.
            float cloudHaze = _haze.At(cloudY) + (WeatherDiagnostics.CloudAirWithMist ? _mist.At(cloudY) : 0f);
            // z is 1 − farRate clamped to 0..1, and only with the far lands present.
            Shader.SetGlobalVector(CloudAirId, WeatherDiagnostics.CloudAirOff ? Vector4.zero
                : new Vector4(cloudHaze, Mathf.Max(0f, lodHaze), _reach.FarLands ? Mathf.Clamp01(1f - farRate) : 0f, 0f));

            var eye = cam.transform.position;
            var fwd = cam.transform.forward;
            // Example: camera at the centre looking along +x with half 1200 gives 1200; a camera
            // outside the square gets the safe distance.
            float edge = DrawDistance.Edge(_reach.CenterX, _reach.CenterZ, half, eye.x, eye.z, fwd.x, fwd.z, safe);
            WeatherDiagnostics.AirActive = true;
            WeatherDiagnostics.AirSkyDrawn = drawThreeD;
            WeatherDiagnostics.AirPostFogOff = _vanilla.PostFogOff;
            WeatherDiagnostics.AirVisibility = view;
            WeatherDiagnostics.AirHeight = _haze.Height;
            WeatherDiagnostics.AirMist = wantMist;
            WeatherDiagnostics.AirSea = _ease.Sea;
            WeatherDiagnostics.AirDensityAtCamera = _haze.At(cloudY) + _mist.At(cloudY) + _sea.At(cloudY);
            // The fade runs from 75% to 97% of the edge, the same fractions DrawDistance declares.
            WeatherDiagnostics.AirFadeStart = 0.75f * edge;
            WeatherDiagnostics.AirFadeEnd = 0.97f * edge;
            WeatherDiagnostics.AirTerrainSize = _reach.TerrainSize;
            WeatherDiagnostics.AirLodHide = lodHide;
            WeatherDiagnostics.AirGameFog = EnvManFogPatch.VanillaDensity;
        }

        // After the game has written its fog: put the haze density over it, and the sky-derived colors where there are any.
        void WriteGameFog()
        {
            // Nothing is written before the first full Tick, after an early return in Tick, or
            // after Disable.
            if (!_active) return;
            var cam = _pipeline.Camera;
            if (cam == null) return;
            float aboveSea = cam.transform.position.y - _water;
            // The density depends on camera height above the water, so it follows both the layers
            // and the camera.
            RenderSettings.fogDensity = HeightFog.SeaViewDensity(_haze, _mist, _sea, _near, _nearReach, aboveSea);

            // The colors are replaced only on frames whose color came from the sky rim; otherwise
            // the game's stay.
            if (!_builtInFromSky) return;
            RenderSettings.fogColor = _builtInFog;        // gamma-space: what the game's own fog settings hold
            Shader.SetGlobalColor(SunFogId, _builtInSunFog);
        }

        // The sea mist's target: off by config, faded by rain and snow and, where limited to the sea, scaled by how much
        // of the surroundings is open water, sampled four times a second.
        float SeaTarget(Vector3 eye, float rain, float snow)
        {
            if (!_cfg.SeaMist.Value) return 0f;
            // Example: rain 0.5 and no snow gives 0.5; rain or snow at full strength gives zero.
            float weather = (1f - Mathf.Clamp01(rain)) * (1f - Mathf.Clamp01(snow));
            if (!_cfg.SeaMistOnlyAtSea.Value) return weather;
            // A clock that reads earlier than the last sample also forces a fresh sample.
            if (Time.unscaledTime - _seaSampled >= SeaSampleSeconds || Time.unscaledTime < _seaSampled)
            {
                _seaSampled = Time.unscaledTime;
                var world = WorldGenerator.instance;
                // Without a world generator the previous share stands.
                if (world != null)
                {
                    // Sixteen directions around the camera, each sampled at two distances.
                    int sea = 0;
                    for (int i = 0; i < 16; i++)
                    {
                        float ang = i * (2f * Mathf.PI / 16f);
                        float cos = Mathf.Cos(ang), sin = Mathf.Sin(ang);
                        if (IsSea(world, eye.x + cos * 60f,  eye.z + sin * 60f))  sea++;
                        if (IsSea(world, eye.x + cos * 150f, eye.z + sin * 150f)) sea++;
                    }
                    // Example: 8 sea hits out of 32 give a share of 0.25.
                    _seaShare = sea / 32f;
                }
            }
            return HeightFog.SeaMistAmount(_seaShare) * weather;
        }

        // Ocean, or ashlands ground more than a metre below the water line.
        bool IsSea(WorldGenerator world, float x, float z)
        {
            var biome = world.GetBiome(x, z, 0.02f, false);
            // The sampled height is compared against the water line set in the same Tick, 1 m
            // below it.
            return biome == Heightmap.Biome.Ocean || (biome == Heightmap.Biome.AshLands && world.GetHeight(x, z) < _water - 1f);
        }

        static Rgb Mix(Rgb sky, Color game, float share)     // game-space RGB toward the game's own value by `share`
        {
            // Example: share 0 keeps the sky value, 1 gives the game's, and 0.5 the midpoint.
            return new Rgb(sky.R + (game.r - sky.R) * share, sky.G + (game.g - sky.G) * share, sky.B + (game.b - sky.B) * share);
        }

        static Color Gamma(Color linear)
        {
            // In gamma color space the value is returned unchanged.
            return QualitySettings.activeColorSpace == ColorSpace.Linear ? linear.gamma : linear;
        }

        void Safely(string what, Action action)
        {
            // Exceptions are only logged, so shutdown continues; this is used only by Disable.
            try { action(); }
            catch (Exception e) { _log.Warn("[air] " + what + " failed while shutting down: " + e.GetType().Name + ": " + e.Message); }
        }
    }

    static class AirPresets
    {
        // The northern style strengthens ozone and weakens Mie scattering and absorption.
        public const float NorthOzone = 1.3f;
        public const float NorthMie = 0.6f;

        /// <summary>
        /// The Earth style returns the Earth preset unchanged; Northern scales ozone by 1.3 and
        /// both Mie terms by 0.6.
        /// </summary>
        public static AtmosphereParams Base(AirStyle style)
        {
            var p = AtmospherePresets.Earth;
            if (style == AirStyle.Northern)
            {
                p.Ozone *= NorthOzone;
                p.MieScattering *= NorthMie;
                p.MieAbsorption *= NorthMie;
            }
            return p;
        }
    }

    static class AirProfile
    {
        // The medium's range in metres (16..1024) and slice count (16..128).
        public const float MinRange = 16f, MaxRange = 1024f;
        public const int MinSlices = 16, MaxSlices = 128;

        public static VolumeQuality For(HardwareTier tier)
        {
            if (tier == HardwareTier.Medium) return new VolumeQuality { On = true, Range = 128f, Slices = 48 };
            if (tier == HardwareTier.High)   return new VolumeQuality { On = true, Range = 256f, Slices = 64 };
            if (tier == HardwareTier.Ultra)  return new VolumeQuality { On = true, Range = 512f, Slices = 96 };
            // Tiers other than Medium, High and Ultra are off but keep Medium's range and slices,
            // which With can turn on.
            return new VolumeQuality { On = false, Range = 128f, Slices = 48 };
        }

        // Layered on top of the tier's quality: the switch gates it, and a nonzero distance or slice count opts the
        // volumetrics in even where the tier has them off. Distance and slices are clamped to their ranges.
        public static VolumeQuality With(VolumeQuality q, bool enabled, float distance, int slices)
        {
            // A NaN or nonpositive distance counts as unset and leaves the tier's range.
            bool reachSet = distance > 0f && !float.IsNaN(distance);
            bool sliceSet = slices > 0;
            // Example: an off tier with distance 2000 turns on with range clamped to 1024, while
            // enabled false keeps it off whatever else is set.
            q.On = enabled && (q.On || reachSet || sliceSet);
            if (reachSet) q.Range = Math.Min(MaxRange, Math.Max(MinRange, distance));
            if (sliceSet) q.Slices = Math.Min(MaxSlices, Math.Max(MinSlices, slices));
            return q;
        }
    }
}
