using System;
using System.Collections.Generic;
using System.Globalization;
using UnityEngine;
using UnityEngine.Rendering;
using BrateRix.Shared;

namespace WeatherOverhaul
{
    /// <summary>
    /// The scalable cloud system: our cloud field in the engine's Cloud pass, a camera-space cloud
    /// layer that samples the field's lower parts near the player, a low-resolution cloud dome the
    /// sky render path samples in place of its flat instance so the clouds catch their own colours,
    /// and the cross-fade that eases a cloud weather into the next.
    /// </summary>
    internal sealed class CloudSystem
    {
        // ---- The fixed properties of the model ----

        private const string ShaderName = "Hidden/WeatherOverhaul/Clouds";
        private const string DomeShaderName = "Hidden/WeatherOverhaul/CloudDome";
        private const string CompositeShaderName = "Hidden/WeatherOverhaul/SkyComposite";
        private const string ShadowShaderName = "Hidden/WeatherOverhaul/CloudShadows";
        private const string DeferredShaderName = "Hidden/WeatherOverhaul/DeferredShading";
        private const string StandKeyword = "WO_CLOUD_STAND";
        private static bool _standKeyword;

        // How far into a flash's grow the cloud underside is lit, as a share of its peak.
        private const float FlashPeak = 0.6f;
        /// <summary>
        /// The radii sent to the shaders are measured from the planet's centre, in metres.
        /// </summary>
        private const float PlanetRadius = 6360000f;

        // The sun's height where the light swaps to the moon, and where each fades out.
        private const float SunSwapY = -0.06f;
        private const float SunFadeY = -0.02f;
        private const float MoonFadeY = -0.1f;

        // The cloud layer's eye: its position and its height above the water.
        private static readonly int CameraId = Shader.PropertyToID("_WO_CloudCamera");

        // ---- The inputs the cloud shader reads ----

        private static readonly string[] TextureNames =
        {
            "WorleyNoise128RGBA", "WorleyNoise32RGB", "PerlinNoise32RGB", "CloudLutRainAOSoft",
            "DefaultCloudMap", "HighCloudMap0", "HighCloudMap1", "HighCloudMap2", "HighCloudMap3",
            "ExtraCloudNoise", "ExtraCloudSwirley64", "CloudBlueNoise64"
        };

        /// <summary>
        /// Each entry pairs with the TextureNames entry at the same index.
        /// </summary>
        private static readonly int[] TextureIds =
        {
            Shader.PropertyToID("_WO_Worley128"), Shader.PropertyToID("_WO_Erosion32"),
            Shader.PropertyToID("_WO_Perlin32"), Shader.PropertyToID("_WO_CloudLut"),
            Shader.PropertyToID("_WO_CirrusMap"),
            Shader.PropertyToID("_WO_HighMap0"), Shader.PropertyToID("_WO_HighMap1"),
            Shader.PropertyToID("_WO_HighMap2"), Shader.PropertyToID("_WO_HighMap3"),
            Shader.PropertyToID("_WO_ExtraCloudNoise"), Shader.PropertyToID("_WO_ExtraCloudSwirley"),
            Shader.PropertyToID("_WO_BlueNoise")
        };

        private static readonly int AltocumulusId = Shader.PropertyToID("_WO_Altocumulus");
        private static readonly int Altocumulus2Id = Shader.PropertyToID("_WO_Altocumulus2");
        private static readonly int CongestusId = Shader.PropertyToID("_WO_Congestus");
        private static readonly int CongestusDriftId = Shader.PropertyToID("_WO_CongestusDrift");
        private static readonly int ExtraCloudDayId = Shader.PropertyToID("_WO_ExtraCloudDay");
        private static readonly int RadiiId = Shader.PropertyToID("_WO_CloudRadii");
        private static readonly int StepsId = Shader.PropertyToID("_WO_CloudSteps");
        private static readonly int WindId = Shader.PropertyToID("_WO_CloudWind");
        private static readonly int WindSpeedsId = Shader.PropertyToID("_WO_CloudWindSpeeds");
        private static readonly int VerticalId = Shader.PropertyToID("_WO_CloudVertical");
        private static readonly int ModelId = Shader.PropertyToID("_WO_CloudModel");
        private static readonly int Model2Id = Shader.PropertyToID("_WO_CloudModel2");
        private static readonly int LightId = Shader.PropertyToID("_WO_CloudLight");
        private static readonly int LightDirId = Shader.PropertyToID("_WO_CloudLightDir");
        private static readonly int CirrusId = Shader.PropertyToID("_WO_Cirrus");
        private static readonly int HighTurnId = Shader.PropertyToID("_WO_HighTurn");
        private static readonly int HighMapsId = Shader.PropertyToID("_WO_HighMaps");
        private static readonly int DebugId = Shader.PropertyToID("_WO_CloudDebug");
        private static readonly int ShadeId = Shader.PropertyToID("_WO_CloudShade");
        private static readonly int ShaftsId = Shader.PropertyToID("_WO_Shafts");
        private static readonly int TintId = Shader.PropertyToID("_WO_CloudTint");
        private static readonly int GlowId = Shader.PropertyToID("_WO_CloudGlow");
        private static readonly int LookId = Shader.PropertyToID("_WO_CloudLook");
        private static readonly int Look2Id = Shader.PropertyToID("_WO_CloudLook2");
        private static readonly int VeilId = Shader.PropertyToID("_WO_Veil");
        private static readonly int GainId = Shader.PropertyToID("_WO_CloudGain");
        private static readonly int GlareId = Shader.PropertyToID("_WO_SunGlare");
        private static readonly int PresetId = Shader.PropertyToID("_WO_CloudPreset");
        private static readonly int PresetLutId = Shader.PropertyToID("_WO_CloudPresetLut");
        private static readonly int ReliefId = Shader.PropertyToID("_WO_DeckRelief");
        private static readonly int FlashId = Shader.PropertyToID("_WO_Flash");
        private static readonly int FlashLightId = Shader.PropertyToID("_WO_FlashLight");
        private static readonly int FlashInfoId = Shader.PropertyToID("_WO_FlashInfo");

        // The light a burst of lightning puts on the cloud undersides.
        private static readonly Vector3 FlashColor = new Vector3(0.85f, 0.9f, 1f);

        // ---- The things this owns ----

        private readonly ShaderLibrary _shaders;
        private readonly FramePipeline _pipeline;
        private readonly SkyConfig _cfg;
        private readonly ILog _log;

        private CloudLayerEase _layer;
        private CloudMap _map;
        private CameraClouds _camera;
        private CloudDome _dome;
        private CloudSunView _sunView;
        private CloudShadows _shadows;
        private readonly CloudBlender _blender = new CloudBlender();

        // The look last drawn, and what it was drawn for.
        private string _lookEnvironment;
        private readonly NoiseScaleFade _baseScaleFade = new NoiseScaleFade();
        private readonly NoiseScaleFade _highTurnFade = new NoiseScaleFade();
        private long _lookPeriod = long.MinValue;
        private int _lookVariant = -1;
        private int _lookShift;
        private CloudRegime? _lookRegime;
        private bool _lookOff;
        private int _tunesVersion;

        private readonly CloudWind _wind = new CloudWind();

        // The cloud layer last drawn to the shader, eased toward where the weather wants it. NaN
        // until the first frame, when it snaps.
        private float _shownBottom = float.NaN;
        private float _shownRange = float.NaN;

        private readonly VanillaClouds _vanilla = new VanillaClouds();
        private readonly GameForecast _forecast;
        private readonly YggdrasilBehindClouds _yggdrasil = new YggdrasilBehindClouds();

        // What the map last drew, so it is redrawn only when what it shows changes.
        private float _evolveDrawn = -1f;
        private float _coverDrawn;
        private float _coverX;
        private float _coverZ;
        private float _evolveFineDrawn;

        // The front the map was last sent, by state and edge.
        private bool _frontDrawn;
        private FrontStage _frontStageDrawn;
        private float _frontEdgeDrawn;
        private float _frontStrengthDrawn;
        private float _frontDirXDrawn;
        private float _frontDirZDrawn;

        // The evolution rate, and the steps of the small movements that resend the map: the cover
        // recentres every 250 m, the front edge every 25 m.
        private const double Evolution = 0.15;
        private const float CoverStep = 250f;
        private const float FrontStep = 25f;

        private readonly CloudFront _front = new CloudFront();
        private readonly FlashPlanner _flashes = new FlashPlanner(UnityEngine.Random.Range(int.MinValue, int.MaxValue));
        private readonly List<Flash> _flashStarted = new List<Flash>();
        private readonly List<Vector3> _strikes = new List<Vector3>();
        private readonly Flash[] _lit = new Flash[2];
        private readonly float[] _litBrightness = new float[2];
        private readonly Vector4[] _flashPos = new Vector4[2];
        private readonly Vector4[] _flashLight = new Vector4[2];
        private float _lightningBaseY;
        private float _lightningThickness;

        private string _lastEnvironment;
        private bool _wasShown = true;
        private CloudRegime? _lastRegime;
        private bool _warned;
        private static double s_shiftSeconds;

        // Last values shown in the overlay, so they are set when they change rather than rebuilt
        // every frame.
        private int _stageShown = -1;
        private int _frontShown = -1;
        private int _regimeShown = -1;
        private int _forecastShown = -1;
        private string _forecastEnvShown;
        private CloudQuality _qualityShown;
        private bool _haveQualityShown;

        // The knobs the look was last drawn with, so it is rebuilt only when one of them changes.
        private int? _lookRainVariant;
        private int? _lookHighLayer;
        private float? _lookHighLayerAmount;
        private float? _lookBaseShape;
        private float? _lookBaseScale;
        private float? _lookCloudBottom;
        private float? _lookVariety;
        private float? _lookAltostratus;
        private float? _lookBaseBand;
        private Vector4? _lookBiomeClouds;
        private long? _lookPeriodKnob;

        // What was last shown in the cookie line.
        private Texture _cookieSeen;
        private bool _cookieLight;
        private bool _cookieLighting;
        private string _cookieName = "no light";

        /// <summary>Whether the camera layer drew this frame - the reflections cast no cloud shadows then.</summary>
        public bool CameraCloudsShown => _camera != null && _camera.Shown;

        /// <summary>The camera layer's latest cloud data, or null when there is no camera layer.</summary>
        public Texture CameraCloudData => _camera?.LatestData;

        /// <summary>
        /// The phase of one of the slowly evolving forms: the fractional part of the turns the world
        /// day has made at the given rate.
        /// </summary>
        private static float EvolvePhase(double rate)
        {
            // Only the fractional turn matters. For example 10 days at rate 1 give 1.5 turns, so
            // phase 0.5. Outside a world the phase is 0.
            double turns = WorldDays() * Evolution * rate;
            return (float)(turns - Math.Floor(turns));
        }

        /// <summary>Set while lightning is driven from elsewhere; the storm's own flashes are then not planned here.</summary>
        public bool LightningExternal { get; set; }

        public bool Active { get; private set; }

        /// <summary>The cloud base and thickness the lightning uses, and whether the clouds are on.</summary>
        public bool LightningState(out float cloudBaseY, out float cloudThickness)
        {
            cloudBaseY = _lightningBaseY;
            cloudThickness = _lightningThickness;
            return Active;
        }

        /// <summary>Lights the clouds with a flash at the given point, while the clouds and storm flashes are on.</summary>
        public void FlashClouds(float x, float y, float z, float radius, float peak, int strokes, float gap, bool bolt)
        {
            if (!Active || !_cfg.StormFlashes.Value)
            {
                return;
            }

            // Flashes are timed on the scaled clock, like the planner's Tick.
            _flashes.Bolt(Time.time, x, y, z, radius, peak, strokes, gap,
                bolt ? FlashSource.Bolt : FlashSource.InCloud);
        }

        /// <summary>
        /// The meter's two images of the cloud layer: the game's hidden cloud renderers, and the dome's
        /// command buffer. Null and null when the clouds or the dome are not ready.
        /// </summary>
        public bool MeterClouds(out IReadOnlyList<Renderer> vanilla, out CommandBuffer dome)
        {
            var ready = Active && _dome != null && _dome.Ready;
            vanilla = ready ? _vanilla.HiddenRenderers : null;
            dome = ready ? _dome.MeterBuffer : null;
            return ready;
        }

        /// <summary>Effective cloud cover this frame.</summary>
        public float Overcast { get; private set; }
        public float Storminess { get; private set; }

        public float BrightnessMatch { get; set; } = 1f;

        /// <summary>One at the settings' defaults - the share scales by it.</summary>
        public float SettingsAtDefaults { get; set; } = 1f;

        /// <summary>When a lightning flash was last drawn.</summary>
        public float LastFlashLit { get; private set; } = float.NegativeInfinity;

        // ---- Per-frame work ----

        public CloudSystem(ShaderLibrary shaders, FramePipeline pipeline, SkyConfig cfg, ILog log)
        {
            _shaders = shaders;
            _pipeline = pipeline;
            _cfg = cfg;
            _log = log;
            _forecast = new GameForecast(log);
        }

        private bool Available()
        {
            // Every texture is required. One missing texture leaves the game's clouds in place.
            if (!_shaders.IsSupported(ShaderName))
            {
                return false;
            }
            for (int i = 0; i < TextureNames.Length; i++)
            {
                if (_shaders.FindTexture(TextureNames[i]) == null)
                {
                    return false;
                }
            }
            return true;
        }

        // Switches the stand shader variant, touching the keyword only when it changes.
        private static void StandVariants(bool on)
        {
            if (on == _standKeyword)
            {
                return;
            }
            if (on)
            {
                Shader.EnableKeyword(StandKeyword);
            }
            else
            {
                Shader.DisableKeyword(StandKeyword);
            }
            _standKeyword = on;
        }

        public void Enable()
        {
            if (!Available())
            {
                // The warning is logged once. Later failed enables stay silent.
                if (!_warned)
                {
                    _log.Warn("[sky] the cloud shader or its textures are missing or unsupported here; the sky runs with the game's clouds.");
                }
                _warned = true;
                return;
            }

            // TextureNames and TextureIds pair up by index, so both lists must keep the same
            // length and order.
            for (int i = 0; i < TextureNames.Length; i++)
            {
                Shader.SetGlobalTexture(TextureIds[i], _shaders.FindTexture(TextureNames[i]));
            }
            Shader shader = _shaders.Find(ShaderName);
            _map = new CloudMap(shader);
            _camera = new CameraClouds(shader, _pipeline);

            // The sky-dome layer: its path needs the dome pass itself and the composite blit that
            // joins the two; where the dome shader does not compile the sky keeps its flat view.
            if (_shaders.IsSupported(DomeShaderName))
            {
                _dome = new CloudDome(_shaders.Find(DomeShaderName), _shaders.Find(CompositeShaderName), _pipeline);
                _sunView = new CloudSunView(_shaders.Find(CompositeShaderName), shader);
            }
            else
            {
                _log.Warn("[sky] the cloud dome shader is missing or unsupported here; reflections show the clear sky.");
            }

            // The cloud shadows' own pass; where its shader does not compile the clouds cast none.
            if (_shaders.IsSupported(ShadowShaderName))
            {
                // Without the lighting shader the shadows still run, but through the sun's cookie.
                bool onLighting = _shaders.IsSupported(DeferredShaderName);
                if (!onLighting)
                {
                    _log.Warn("[sky] the cloud shadows' lighting shader is missing or unsupported here; the shadows go by the sun's cookie.");
                }
                _shadows = new CloudShadows(_shaders.Find(ShadowShaderName),
                    onLighting ? _shaders.Find(DeferredShaderName) : null);
            }
            else
            {
                _log.Warn("[sky] the cloud shadow shader is missing or unsupported here; clouds cast no shadows.");
            }

            // Enabling clears everything remembered from before, so the first frame snaps instead
            // of easing from stale values.
            _blender.Reset();
            _wind.Reset();
            _front.Reset();
            _lastEnvironment = null;
            _lastRegime = null;
            _lookEnvironment = null;
            _lookPeriod = long.MinValue;
            _lookVariant = -1;
            _haveQualityShown = false;
            _stageShown = _frontShown = _regimeShown = _forecastShown = -1;
            _forecastEnvShown = null;
        }

        public void Disable()
        {
            // The keyword is switched off before the releases, so it is off even if a release
            // throws.
            StandVariants(false);

            // Every release is independent and guarded, so a failure part-way does not stop the rest.
            // <see cref="Safely"/>.
            Safely("cloud shadows", () => _shadows?.Destroy());
            Safely("cloud dome", () => _dome?.Destroy());
            Safely("the clouds' view of the light", () => _sunView?.Destroy());
            Safely("camera clouds", () => _camera?.Destroy());
            Safely("cloud map", () => _map?.Release());
            Safely("the game's clouds", () => _vanilla.Restore());
            Safely("the world tree", () => _yggdrasil.Plain());
            Safely("HDRP's presets", HdrpCloudPresets.Release);
            _camera = null;
            _dome = null;
            _sunView = null;
            _shadows = null;
            WeatherDiagnostics.CloudShadowsActive = false;
            _map = null;
            // −1 differs from any cover of zero or more, so the first frame after re-enabling
            // redraws the map.
            _coverDrawn = -1f;
            Active = false;
            Overcast = 0f;
            SkyLightingPatch.Deck = 0f;
            FrontLightingPatch.Share = 0f;
            Storminess = 0f;
            ResetLook();
            Shader.SetGlobalVector(CirrusId, Vector4.zero);
            Shader.SetGlobalVector(FlashInfoId, Vector4.zero);
            _flashes.Reset();
            ThunderPatch.Clear();
            WeatherDiagnostics.CloudsActive = false;
        }

        // ---- The day's cloud look ----

        // The periods the day look is shifted by: the setting plus the diagnostic's shift.
        private int LookShift => _cfg.CloudVariant.Value + WeatherDiagnostics.SkyLookShift;

        // The look for a period, or the neutral one while variation is off, with the high-layer knobs applied.
        private SkyLook Look(int worldSeed, long period, string environment)
        {
            // A diagnostic period replaces period + shift outright, so the shift has no effect
            // while it is set.
            SkyLook look = WeatherDiagnostics.SkyVariationOff
                ? SkyLooks.Neutral
                : SkyLooks.For(worldSeed, WeatherDiagnostics.SkyLookPeriod ?? (period + LookShift), environment);
            return WithHighKnobs(look);
        }

        // The high layer's knob: the diagnostic's pick, or else the setting's named kind.
        private int? HighLayerKnob => WeatherDiagnostics.SkyHighLayer ?? SkyLooks.HighKindNamed(_cfg.HighLayer.Value);

        // A chosen high layer replaces the look's own, keeping its amount's place within the kind's
        // range; a chosen amount replaces the look's amount.
        private SkyLook WithHighKnobs(SkyLook look)
        {
            int? kind = HighLayerKnob;
            if (kind.HasValue && kind.Value >= 0 && look.HighKind != kind.Value)
            {
                // The old amount's place in its kind's range carries over to the new kind. For
                // example min 0.2, max 0.6 and amount 0.5 give 0.75. A kind of 0 or an empty range
                // takes the middle, 0.5.
                float position = look.HighKind > 0 && SkyLooks.HighMax[look.HighKind] > SkyLooks.HighMin[look.HighKind]
                    ? (look.HighAmount - SkyLooks.HighMin[look.HighKind]) / (SkyLooks.HighMax[look.HighKind] - SkyLooks.HighMin[look.HighKind])
                    : 0.5f;
                look.HighKind = kind.Value;
                look.HighAmount = SkyLooks.HighAmount(look.HighKind, position);
            }

            float? amount = WeatherDiagnostics.SkyHighLayerAmount;
            // A chosen amount applies only while the look has a high kind of 0 or more.
            if (amount.HasValue && amount.Value >= 0f && look.HighKind >= 0)
            {
                look.HighAmount = amount.Value;
            }
            return look;
        }

        private static string Describe(in SkyLook look, in CloudParams model)
        {
            return string.Format("preset {0}, brightness {1:F2}, cumulus {2:F2} altostratus {3:F2} cells {4:F2} ",
                    HdrpPresetModels.Name(look.Preset), model.Brightness, model.Cumulus, model.Altostratus, model.Cumulonimbus)
                + string.Format("rain {0:F2} veil {1:F2}, layer {2:F0} m up {3:F0} m thick, base band {4:F0} m shape {5:F2} scale {6:F2}, ",
                    model.Rain, model.Veil, model.BottomAltitude, model.AltitudeRange, model.BaseBand, model.BaseShape, model.BaseScale)
                + string.Format("deck shape {0:F2} erosion {1:F2} density {2:F2} darkness {3:F2}, variety {4:F2}, ",
                    look.DeckShape, look.DeckErosion, look.DeckDensity, look.DeckDarkness, model.Variety)
                + string.Format("cumulus shape {0:+0.00;-0.00}, density x{1:F2}, high layer {2} ",
                    look.Shape, look.Density, SkyLooks.HighName(look.HighKind))
                + string.Format("(cirrus {0:F2} layer {1:F2}) turn {2:F2}", model.Cirrus, model.Layer, look.HighTurn);
        }

        // The weather's cloud model, with the diagnostic overrides on top.
        private static CloudParams Build(CloudRegime regime, in DayVariation variation, in SkyLook look, int biome, bool microDetails,
            string environment, float gameClouds, out int variant, float cumulusScale = 1f, float congestusScale = 1f)
        {
            CloudParams model = CloudWeather.Build(regime, in variation, in look, biome, microDetails,
                WeatherDiagnostics.SkyRainVariant, out variant, cumulusScale, congestusScale, environment, gameClouds);
            // The overrides go on after the weather's build, so they win over the weather.
            if (WeatherDiagnostics.SkyBaseBand is { } band)
            {
                model.BaseBand = band;
            }
            if (WeatherDiagnostics.SkyBaseShape is { } shape)
            {
                model.BaseShape = shape;
            }
            if (WeatherDiagnostics.SkyBaseScale is { } scale)
            {
                model.BaseScale = scale;
            }
            if (WeatherDiagnostics.SkyCloudBottom is { } bottom)
            {
                model.BottomAltitude = bottom;
            }
            if (WeatherDiagnostics.SkyVariety is { } variety)
            {
                model.Variety = variety;
            }

            // The biome override applies in the Mistlands and the Ashlands only; NaN leaves a value alone.
            if (WeatherDiagnostics.SkyBiomeClouds is { } biomeClouds
                && (biome == (int)Heightmap.Biome.Mistlands || biome == (int)Heightmap.Biome.AshLands))
            {
                if (!float.IsNaN(biomeClouds.x))
                {
                    model.Storminess = biomeClouds.x;
                }
                if (!float.IsNaN(biomeClouds.y))
                {
                    model.ShapeFactor = biomeClouds.y;
                }
                if (!float.IsNaN(biomeClouds.z))
                {
                    model.Cumulus = biomeClouds.z;
                }
                if (!float.IsNaN(biomeClouds.w))
                {
                    model.Altostratus = biomeClouds.w;
                }
            }

            if (WeatherDiagnostics.AltostratusOverride is { } altostratus)
            {
                model.Altostratus = altostratus;
            }
            if (WeatherDiagnostics.TowersOverride is { } towers)
            {
                model.Towers = towers;
            }
            return model;
        }

        // Whether any knob the look reads differs from what it was last drawn with.
        private bool KnobsChanged()
        {
            // Lifted nullable comparisons treat null against a value as a change, so clearing a
            // knob also re-rolls the look.
            return WeatherDiagnostics.SkyRainVariant != _lookRainVariant
                || HighLayerKnob != _lookHighLayer
                || WeatherDiagnostics.SkyHighLayerAmount != _lookHighLayerAmount
                || WeatherDiagnostics.SkyBaseShape != _lookBaseShape
                || WeatherDiagnostics.SkyBaseScale != _lookBaseScale
                || WeatherDiagnostics.SkyCloudBottom != _lookCloudBottom
                || WeatherDiagnostics.SkyVariety != _lookVariety
                || WeatherDiagnostics.AltostratusOverride != _lookAltostratus
                || WeatherDiagnostics.SkyBaseBand != _lookBaseBand
                || WeatherDiagnostics.SkyLookPeriod != _lookPeriodKnob
                || !WeatherDiagnostics.SkyBiomeClouds.Equals(_lookBiomeClouds);
        }

        // The world's days so far, including the look shift's seconds; zero outside a world.
        private static double WorldDays()
        {
            // Outside a world, or with no day length, this is zero, so the phases are 0 and Drift
            // draws ordinal 0.
            if (ZNet.instance == null || EnvMan.instance == null || EnvMan.instance.m_dayLengthSec <= 0)
            {
                return 0d;
            }
            return (ZNet.instance.GetTimeSeconds() + s_shiftSeconds) / EnvMan.instance.m_dayLengthSec;
        }

        // A smooth fade from nothing at `none` to full at `full`.
        private static float Fade(float y, float none, float full)
        {
            // none and full must differ. With full below none the fade rises as y falls, which is
            // how the moon's fade works.
            float t = Mathf.Clamp01((y - none) / (full - none));
            return t * t * (3f - (2f * t));
        }

        // A drifting shape's value: a draw per quarter day, eased between neighbouring draws.
        private static float Drift(double days, DayVariations.Use use)
        {
            // One draw per quarter day, smoothstepped toward the next draw. For example day 2.3 is
            // turn 9.2, so ordinal 9 with t = 0.2 eased to 0.104. The 0.4 offset is added on top.
            double turn = days * 4d;
            long ordinal = (long)Math.Floor(turn);
            float eased = (float)(turn - ordinal);
            eased = eased * eased * (3f - (2f * eased));
            float chosen = DayVariations.Draws(0, ordinal, null, use).NextFloat();
            float next = DayVariations.Draws(0, ordinal + 1L, null, use).NextFloat();
            return 0.4f + chosen + ((next - chosen) * eased);
        }

        /// <summary>The extra layers' uploads, from the full model.</summary>
        private static void SetExtraCloudLayers(in CloudParams m, float sunY, bool on)
        {
            // A diagnostic's bit set picks the layers; otherwise the setting turns both on or off.
            int? layerChoice = WeatherDiagnostics.ExtraLayers;
            // Bit 1 is altocumulus and bit 2 is congestus. The setting turns both on (3) or both
            // off (0).
            int served = layerChoice.HasValue ? layerChoice.GetValueOrDefault() : on ? 3 : 0;

            // The layers' amounts, overridable so each can be tested in isolation.
            float altocumulus;
            if ((served & 1) == 0)
            {
                altocumulus = 0f;
            }
            else
            {
                float? altocumulusChoice = WeatherDiagnostics.AltocumulusOverride;
                altocumulus = Mathf.Clamp01(altocumulusChoice.HasValue ? altocumulusChoice.GetValueOrDefault() : m.Altocumulus);
            }
            float? blendChoice = WeatherDiagnostics.AltostratusBlendOverride;
            float altostratusBlend = Mathf.Clamp01(blendChoice.HasValue ? blendChoice.GetValueOrDefault() : m.AltostratusBlend);

            float congestus;
            if ((served & 2) == 0)
            {
                congestus = 0f;
            }
            else
            {
                float? congestusChoice = WeatherDiagnostics.CongestusOverride;
                congestus = Mathf.Clamp01(congestusChoice.HasValue ? congestusChoice.GetValueOrDefault() : m.Congestus);
            }

            // At blend 0 the rows split the amount at ½ and 1½. At blend 1 both rows take the full
            // amount. For example 0.6 gives 0.3 and 0.9 at blend 0 (clamped to 1).
            float rowFirst = Mathf.Clamp01(Mathf.Lerp(0.5f * altocumulus, altocumulus, altostratusBlend));
            float rowSecond = Mathf.Clamp01(Mathf.Lerp(1.5f * altocumulus, altocumulus, altostratusBlend));

            // The layer sits above the deck's top, and never below 3200 m.
            float deckTop = m.BottomAltitude + (m.AltitudeRange * Mathf.Clamp01(m.DeckTop));
            // For example a 1,500 m bottom, a 2,000 m range and DeckTop 0.5 put the deck top at
            // 2,500 m. The layer goes to 2,700 m and is raised to the 3,200 m floor.
            float layerBase = Mathf.Max(3200f, deckTop + 200f);
            Shader.SetGlobalVector(AltocumulusId,
                new Vector4(rowFirst, rowSecond, altostratusBlend, PlanetRadius + layerBase));
            Shader.SetGlobalVector(Altocumulus2Id,
                new Vector4(480.00003f, 0.1f, Mathf.PI / 6f, 0f));
            Shader.SetGlobalVector(CongestusId,
                new Vector4(congestus, PlanetRadius + 400f, 12800f, 0f));

            Shader.SetGlobalVector(CongestusDriftId,
                new Vector4(EvolvePhase(0.61), EvolvePhase(0.29), 0f, 0f));

            // ExtraCloudDay = (dayFraction, nightFraction, rain, 0), by the sun's height.
            float sunAbove = Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(-0.05f, 0.25f, sunY));
            // The night fraction goes by |sunY|, so it is largest at the horizon. At MoonFadeY and
            // below it is zero.
            float sunBelow = sunY > MoonFadeY ? 1f - Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(0f, 0.3f, Mathf.Abs(sunY))) : 0f;
            Shader.SetGlobalVector(ExtraCloudDayId, new Vector4(sunAbove, sunBelow, Mathf.Clamp01(m.Rain), 0f));
        }

        /// <summary>
        /// Puts the look's eased channels and their shader values back to rest, all at once.
        /// </summary>
        private void ResetLook()
        {
            _layer.Reset();
            _baseScaleFade.Reset();
            _highTurnFade.Reset();
            Shader.SetGlobalVector(HighTurnId, Vector4.zero);
            Shader.SetGlobalVector(HighMapsId, Vector4.zero);
            Shader.SetGlobalVector(LookId, Vector4.zero);
            Shader.SetGlobalVector(Look2Id, new Vector4(1f, 1f, 0f, 0f));
            Shader.SetGlobalVector(VeilId, Vector4.zero);
            Shader.SetGlobalVector(ReliefId, Vector4.zero);
            Shader.SetGlobalVector(GainId, Vector4.one);
            WeatherDiagnostics.CloudStorminess = 0f;
            WeatherDiagnostics.CloudGain = 1f;
        }

        /// <summary>
        /// Runs every frame while the clouds are on: advances the day's cloud look on the world clock
        /// and the regime from the weather, eases between them, sends the cloud map to the shader,
        /// and pushes the values to the camera-space cloud layer, the dome and the shadows.
        /// </summary>
        public void Tick(in WeatherState s, int biome, SkyLight light, float exposure, HardwareTier tier, bool skyActive, bool shown)
        {
            // The world tree's fog at the set value, or the diagnostic's scale.
            _yggdrasil.Restore();
            _yggdrasil.Find();
            _yggdrasil.Look(WeatherDiagnostics.YggdrasilFogScale ?? _cfg.YggdrasilFog.Value, !WeatherDiagnostics.YggdrasilHazeOn);

            // A forced state turns the clouds off but leaves the game's own clouds as they are.
            if (_camera == null || !skyActive || !_cfg.Clouds.Value || s.Forced)
            {
                // Everything the clouds set goes back to rest.
                _front.Reset();
                WeatherDiagnostics.FrontStage = "None";
                _stageShown = -1;
                _flashes.Reset();
                ThunderPatch.Clear();
                Shader.SetGlobalVector(FlashInfoId, Vector4.zero);
                WeatherDiagnostics.FlashesLit = 0;
                _dome?.Show(false);

                _sunView?.Off();
                _shadows?.Release();
                WeatherDiagnostics.CloudShadowsActive = false;

                WeatherDiagnostics.CloudCookie = CookieName();
                _camera?.Show(false);

                // The game's own clouds come back unless the state is forced.
                if (!s.Forced)
                {
                    _vanilla.Restore();
                }

                _lastEnvironment = null;
                Active = false;
                Overcast = 0f;
                SkyLightingPatch.Deck = 0f;
                FrontLightingPatch.Share = 0f;
                Storminess = 0f;
                ResetLook();
                Shader.SetGlobalVector(CirrusId, Vector4.zero);
                WeatherDiagnostics.CloudsActive = false;
                return;
            }

            // The look shift in seconds, read by the world clock; a shifted day draws its own variation.
            s_shiftSeconds = EnvMan.instance != null ? (double)LookShift * EnvMan.instance.m_environmentDuration : 0d;
            // A shifted clock lands on another day, so the variation is drawn again for that day.
            // Unshifted, the state's own variation is used.
            DayVariation variation = s_shiftSeconds != 0d
                ? DayVariations.For(s.WorldSeed, (int)Math.Floor(WorldDays()), s.Environment)
                : s.Variation;
            CloudRegime regime = WeatherDiagnostics.CloudRegimeOverride.HasValue
                ? (CloudRegime)WeatherDiagnostics.CloudRegimeOverride.Value
                : CloudRegimes.Classify(
                    s.Environment, s.TargetRain, s.TargetSnowFall, s.TargetFog, in variation, biome,
                    s.TargetLightning, s.TargetSnowBuildup, s.TargetGameClouds);
            if (WeatherDiagnostics.DayCoverOverride is { } coverChoice)
            {
                variation.CloudCover = coverChoice;
            }
            if (WeatherDiagnostics.DayCloudTypeOverride is { } typeChoice)
            {
                variation.CloudType = typeChoice;
            }

            // The evolving forms' drift, for the cumulus regimes, unless evolution is frozen.
            float cumulusDrift = 1f;
            float congestusDrift = 1f;
            if (regime == CloudRegime.Fair || regime == CloudRegime.Broken)
            {
                if (!WeatherDiagnostics.CloudEvolveFreeze)
                {
                    double days = WorldDays();
                    cumulusDrift = Drift(days, DayVariations.Use.CumulusDrift);
                    congestusDrift = Drift(days, DayVariations.Use.CongestusDrift);
                }
            }

            SkyLook look = Look(s.WorldSeed, s.Period, s.Environment);
            CloudQuality quality = CloudProfile.With(CloudProfile.For(tier), _cfg.CloudSteps.Value);
            quality = CloudProfile.WithMaps(quality, _cfg.DomeResolution.Value, _cfg.ShadowResolution.Value);
            bool microDetails = quality.MicroErosion;
            CloudParams model = Build(regime, in variation, in look, biome, microDetails, s.Environment, s.TargetGameClouds, out int variant, cumulusDrift, congestusDrift);

            // Changing a knob re-rolls the look: forget what is showing so the blend starts over from
            // the new values rather than easing there.
            if (LookShift != _lookShift || WeatherDiagnostics.SkyVariationOff != _lookOff
                || KnobsChanged())
            {
                _lookShift = LookShift;
                _lookOff = WeatherDiagnostics.SkyVariationOff;
                _lookRainVariant = WeatherDiagnostics.SkyRainVariant;
                _lookHighLayer = HighLayerKnob;
                _lookHighLayerAmount = WeatherDiagnostics.SkyHighLayerAmount;
                _lookBaseShape = WeatherDiagnostics.SkyBaseShape;
                _lookBaseScale = WeatherDiagnostics.SkyBaseScale;
                _lookCloudBottom = WeatherDiagnostics.SkyCloudBottom;
                _lookVariety = WeatherDiagnostics.SkyVariety;
                _lookAltostratus = WeatherDiagnostics.AltostratusOverride;
                _lookBaseBand = WeatherDiagnostics.SkyBaseBand;
                _lookBiomeClouds = WeatherDiagnostics.SkyBiomeClouds;
                _lookPeriodKnob = WeatherDiagnostics.SkyLookPeriod;
                _lookEnvironment = null;
                _blender.Reset();
                _layer.Reset();
                _highTurnFade.Reset();
                _baseScaleFade.Reset();
            }

            // New tunes reset only the blend. The layer and the fades carry on.
            if (WeatherTunes.Version != _tunesVersion)
            {
                _tunesVersion = WeatherTunes.Version;
                _blender.Reset();
            }

            // Runs once per change, so the look name and the log line are not rebuilt every frame.
            if (s.Environment != _lookEnvironment || s.Period != _lookPeriod
                || variant != _lookVariant
                || regime != _lookRegime)
            {
                _lookEnvironment = s.Environment;
                _lookPeriod = s.Period;
                _lookVariant = variant;
                _lookRegime = regime;
                WeatherDiagnostics.SkyLookName = RainVariants.Name(variant) + ", " + Describe(in look, in model);

                // One line per look change.
                _log.Info(string.Format("[sky] look of period {0}{1}{2} ({3}, sky type {4}): {5}",
                    s.Period, _lookShift != 0 ? $" + {_lookShift}" : "",
                    _lookOff ? " (variation off)" : "",
                    s.Environment, regime, WeatherDiagnostics.SkyLookName));
            }

            // A regime change snaps the layout too, where asked.
            if (WeatherDiagnostics.SnapTransitions && regime != _lastRegime)
            {
                _blender.Reset();
                _layer.Reset();
            }

            _lastRegime = regime;

            // A true result from the blender also forces the map to be redrawn below.
            bool snapped = _blender.Step(in model, Time.deltaTime);

            // The cloud layer the weather wants, eased like every other value.
            _layer.Step(model.BottomAltitude, model.AltitudeRange, Time.deltaTime);

            // The wind's speed from the blended model and the weather's wind.
            float wind = CloudRegimes.WindSpeed(_blender.Current, s.WindStrength);
            double[] set = WeatherDiagnostics.CloudWindSet;
            // A wind set is used once and cleared, so the wind then runs on from it. Fewer than
            // six values are ignored.
            if (set != null && set.Length >= 6)
            {
                _wind.Set(set[0], set[1], set[2], set[3], (float)set[4], (float)set[5]);
                WeatherDiagnostics.CloudWindSet = null;
            }

            if (!WeatherDiagnostics.CloudWindHold)
            {
                _wind.Step(Time.deltaTime, s.WindX, s.WindZ, wind);
            }
            WeatherDiagnostics.CloudWind = new Vector4(_wind.DirectionX, _wind.DirectionZ, _wind.Speed * 3f, (float)_wind.Travel);

            // The sea is the zero plane of the cloud layer's heights.
            float water = ZoneSystem.instance != null ? ZoneSystem.instance.m_waterLevel : 30f;
            Camera camera = _pipeline.Camera;

            // The game's next environment and its cloud model, the front's target.
            bool havePeek = _forecast.TryNext(out EnvDescriptor nextEnv, out long nextPeriod,
                out long envDuration, out double nextTotal);
            CloudRegime nextRegime = regime;
            CloudParams nextModel = default;

            if (havePeek)
            {
                // The day the next period falls in.
                int nextDay = EnvMan.instance != null && EnvMan.instance.m_dayLengthSec > 0
                    ? (int)((nextPeriod + 1) * envDuration / EnvMan.instance.m_dayLengthSec)
                    : s.Day;
                DayVariation nextVariation = DayVariations.For(s.WorldSeed, nextDay, nextEnv.Name);
                nextRegime = CloudRegimes.Classify(
                    nextEnv.Name, WeatherBlend.RainOf(in nextEnv), WeatherBlend.SnowOf(in nextEnv), nextEnv.FogDensity, in nextVariation, biome,
                    WeatherBlend.LightningOf(in nextEnv), nextEnv.SnowBuildup, nextEnv.GameClouds);

                SkyLook nextLook = Look(s.WorldSeed, nextPeriod + 1, nextEnv.Name);
                // The forecast model is built without the drift scales, so it takes their defaults
                // of 1.
                nextModel = Build(nextRegime, in nextVariation, in nextLook, biome, microDetails,
                    nextEnv.Name, nextEnv.GameClouds, out _);
            }

            // The front's lead time, and its step; a commit starts the blend over from the new model.
            float lead = WeatherDiagnostics.FrontLeadOverride ?? _cfg.FrontLeadSeconds.Value;
            if (WeatherDiagnostics.FrontRestart)
            {
                WeatherDiagnostics.FrontRestart = false;
                _front.Reset();
            }

            // The front plans only when there is a forecast and no regime override, since an
            // override would make the forecast regime meaningless.
            if (_front.Tick(WeatherForecast.SecondsToChange(nextTotal, envDuration),
                lead, havePeek && !WeatherDiagnostics.CloudRegimeOverride.HasValue,
                regime, nextRegime, in nextModel, nextPeriod, Time.deltaTime, _blender.Current,
                havePeek ? nextEnv.Name : null))
            {
                // The blend restarts at the committed model and is stepped once, so this frame
                // already draws the new weather rather than an empty blend.
                _blender.Reset();
                _blender.Step(in model, Time.deltaTime);
                // The layer is seeded with what was last drawn, so its height eases on from there
                // instead of jumping to the new model. Before the first frame these are NaN, which
                // the layer treats as a snap.
                _layer.Seed(_shownBottom, _shownRange);
            }

            FrontState front = _front.State;
            bool fronting = _front.Fronting;
            bool passing = _front.Passing;
            FrontLightingPatch.Toward = _front.NextEnvironment;

            // The front's share of the lighting (<see cref="FrontLightingPatch"/>).
            FrontLightingPatch.Share = _front.LightShare(s.Environment);

            // The crossing's far side as its blend's state.
            var beyond = _front.BeyondEdge(_blender.Current);

            // The map is drawn around the cloud eye, carried by half the wind's drift.
            float parallax = Mathf.Clamp01(_cfg.CloudParallax.Value);
            Vector3 pos = camera != null ? camera.transform.position : Vector3.zero;
            Vector3 cloudEye = CameraClouds.CloudEye(pos, parallax);
            float mapX = cloudEye.x + (_wind.OffsetX * 0.5f);
            float mapZ = cloudEye.z + (_wind.OffsetZ * 0.5f);

            // The rain cover under the veil, off the blended model.
            float rainCover = CloudParams.RainCoverUnderVeil(
                Mathf.Clamp01(s.Rain + s.SnowFall) * Mathf.Clamp01(_blender.Current.RainDeck),
                _blender.Current.Veil);

            float dx = mapX - _coverX;
            float dz = mapZ - _coverZ;
            const float CoverInner = 3000f;
            const float CoverOuter = 6000f;
            // The map is resent in three cases: the eye moves more than 250 m (62,500 m² squared)
            // while there is rain cover, the cover moves by more than 0.001, or the cover drops to
            // zero while the map still shows some.
            if ((rainCover > 0f && dx * dx + dz * dz > CoverStep * CoverStep)
                || Mathf.Abs(rainCover - _coverDrawn) > 0.001f
                || (rainCover <= 0f && _coverDrawn > 0f))
            {
                snapped = true;
            }

            // The phases of the slowly evolving forms, held while evolution is frozen.
            bool evolveFrozen = WeatherDiagnostics.CloudEvolveFreeze && _evolveDrawn >= 0f;
            float evolve = evolveFrozen ? _evolveDrawn : EvolvePhase(1d);
            float evolveFine = evolveFrozen ? _evolveFineDrawn : EvolvePhase(1.7);
            // The threshold is in turns. At rate 1 a day is 0.15 turns, so 0.00002 turns is about
            // 11.5 s of a 1,200 s day.
            if (Mathf.Abs(evolve - _evolveDrawn) > 0.00002f || WeatherDiagnostics.CloudMapsEveryFrame)
            {
                snapped = true;
            }

            // The map's front terms resend only when its state, edge, strength or direction moves
            // enough; a passing front runs the other way.
            float frontDirX = passing ? -_wind.DirectionX : _wind.DirectionX;
            float frontDirZ = passing ? -_wind.DirectionZ : _wind.DirectionZ;
            if (fronting != _frontDrawn
                || (fronting && (front.Stage != _frontStageDrawn
                    || Mathf.Abs(front.Edge - _frontEdgeDrawn) >= FrontStep
                    || Mathf.Abs(front.Strength - _frontStrengthDrawn) >= 0.005f
                    || (frontDirX * _frontDirXDrawn) + (frontDirZ * _frontDirZDrawn) < 0.99995f)))
            {
                snapped = true;
            }

            if (snapped)
            {
                // Every value the redraw tests is recorded here, before the map renders, so the
                // next frame compares against what this map was built from.
                _coverDrawn = rainCover;
                _coverX = mapX;
                _coverZ = mapZ;
                _evolveDrawn = evolve;
                _evolveFineDrawn = evolveFine;
                _frontDrawn = fronting;
                _frontStageDrawn = front.Stage;
                _frontEdgeDrawn = front.Edge;
                _frontStrengthDrawn = front.Strength;
                _frontDirXDrawn = frontDirX;
                _frontDirZDrawn = frontDirZ;
                var mapInput = new WeatherMapInput
                {
                    A = _blender.Current,
                    B = beyond,
                    FrontDirX = frontDirX,
                    FrontDirZ = frontDirZ,
                    FrontEdge = passing ? -front.Edge : front.Edge,
                    FrontStrength = fronting ? front.Strength : 0f,
                    PlayerMapX = mapX,
                    PlayerMapZ = mapZ,
                    Shelf = FrontPlanner.Shelf(front.Stage, _front.Next.Cumulonimbus),
                    RainCover = rainCover,
                    CoverInner = CoverInner,
                    CoverOuter = CoverOuter,
                    Evolve = evolve,
                    EvolveFine = evolveFine
                };
                _map.Render(in mapInput);
            }

            // The drawn model: the blend at the eased layer, shaped by the front.
            CloudParams drawn = _blender.Current;
            drawn.BottomAltitude = _layer.Bottom;
            drawn.AltitudeRange = _layer.Range;
            drawn = _front.Model(drawn);
            // Recorded after the front shapes the layer but before the deck dials and the preset,
            // so a front commit seeds from this value.
            _shownBottom = drawn.BottomAltitude;
            _shownRange = drawn.AltitudeRange;
            WeatherDiagnostics.CloudLayer = new Vector2(drawn.BottomAltitude, drawn.AltitudeRange);

            // The deck-shape dials over the layout; -1 leaves a value alone.
            CloudLook.ApplyDeck(ref drawn,
                WeatherDiagnostics.SkyDeckShape ?? -1f, WeatherDiagnostics.SkyDeckErosion ?? -1f,
                WeatherDiagnostics.SkyDeckDensity ?? -1f, WeatherDiagnostics.SkyDeckDarkness ?? -1f);
            // The sky preset picker.
            int presetChoice = WeatherDiagnostics.CloudPresetOverride ?? -1;
            // Only picks above zero apply. 0 and −1 leave the drawn model alone.
            if (presetChoice > 0)
            {
                HdrpPresetModels.Apply(presetChoice, quality.MicroErosion, ref drawn);
            }

            // One compact capture of the cloud state, when the diagnostic asks for it.
            if (WeatherDiagnostics.CloudStateLog && _pipeline.Camera != null)
            {
                WeatherDiagnostics.CloudStateLog = false;
                Transform cam = _pipeline.Camera.transform;
                var inv = CultureInfo.InvariantCulture;
                _log.Info(string.Format(inv,
                    "[sky] state: camera {0:F1},{1:F1},{2:F1} looking {3:F4},{4:F4},{5:F4}; " +
                    "drift {6:R},{7:R},{8:R},{9:R} direction {10:F5},{11:F5} speed {12:F2}; " +
                    "world seconds {13:F1}, day {14:F4}; " +
                    "{15}, period {16} + {17}; day cover {18:F3} type {19:F3}, regime {20}; " +
                    "front {21} edge {22:F3} strength {23:F3}; layer {24:F0} up {25:F0} thick; " +
                    "altostratus {26:F3} cumulus {27:F3} rain {28:F3} veil {29:F3}, shape {30:F3} erosion {31:F3} density {32:F3}; evolve {33:F5} fine {34:F5}, rain cover {35:F3}",
                    cam.position.x, cam.position.y, cam.position.z, cam.forward.x, cam.forward.y, cam.forward.z,
                    _wind.Drift.Item1, _wind.Drift.Item2, _wind.Drift.Item3, _wind.Drift.Item4,
                    _wind.DirectionX, _wind.DirectionZ, _wind.Speed, s.WorldSeconds,
                    EnvMan.instance != null ? EnvMan.instance.GetDayFraction() : -1f,
                    s.Environment, s.Period, LookShift,
                    variation.CloudCover, variation.CloudType, regime,
                    WeatherDiagnostics.FrontStage, front.Edge, front.Strength,
                    drawn.BottomAltitude, drawn.AltitudeRange,
                    drawn.Altostratus, drawn.Cumulus, drawn.Rain, drawn.Veil,
                    drawn.ShapeFactor, drawn.ErosionFactor, drawn.DensityMultiplier,
                    evolve, evolveFine, rainCover));
            }

            // The preset blend's lookup, while it has weight.
            if (drawn.PresetWeight > 0.001f)
            {
                Shader.SetGlobalTexture(PresetLutId, HdrpCloudPresets.Blended(
                    drawn.PresetSparse, drawn.PresetCloudy, drawn.PresetOvercast, drawn.PresetStormy));
            }
            Shader.SetGlobalVector(PresetId, new Vector4(
                drawn.PresetWeight > 0.001f ? drawn.PresetWeight : 0f, 0f, 0f, 0f));

            // The forecast rows.
            WeatherDiagnostics.ForecastAvailable = havePeek;
            // −2 stands for "no forecast". It is distinct from the −1 reset value, so the "none"
            // row is written on the first frame after a reset.
            int nextEnvCode = havePeek ? (int)nextRegime : -2;
            if (nextEnvCode != _forecastShown || (havePeek && nextEnv.Name != _forecastEnvShown))
            {
                _forecastShown = nextEnvCode;
                _forecastEnvShown = havePeek ? nextEnv.Name : null;
                WeatherDiagnostics.ForecastNext = havePeek ? $"{nextEnv.Name} ({nextRegime})" : "none";
            }

            // The crossing's rows, set when the names change.
            int stageCode = (int)front.Stage;
            if (stageCode != _stageShown) { _stageShown = stageCode; WeatherDiagnostics.FrontStage = front.Stage.ToString(); }
            // −2 stands for "no front", for the same reason as the forecast code.
            int nextCode = fronting ? (int)_front.NextRegime : -2;
            if (nextCode != _frontShown) { _frontShown = nextCode; WeatherDiagnostics.FrontWeather = fronting ? _front.NextRegime.ToString() : "none"; }
            // The crossing's two scalars for the meter; set each frame.
            WeatherDiagnostics.FrontEdge = front.Edge;
            WeatherDiagnostics.FrontStrength = front.Strength;

            // The game's own clouds are hidden while ours are shown, and restored otherwise.
            if (shown)
            {
                _vanilla.Hide();
            }
            else
            {
                _vanilla.Restore();
            }

            // A new environment restarts the dome; so does the clouds being shown again.
            if (s.Environment != _lastEnvironment)
            {
                _lastEnvironment = s.Environment;
                _dome?.Restart();
            }
            else if (shown && !_wasShown)
            {
                _dome?.Restart();
            }
            _wasShown = shown;

            // The light: the sun's by day, the moon's from below the horizon, each fading near the swap.
            Vector3 dir = new Vector3(s.SkySunDirX, s.SkySunDirY, s.SkySunDirZ);
            // The light swaps at −0.06, where both fades are zero, so the swap makes no jump. The
            // sun is full by −0.02 and the moon by −0.1; for example sunY −0.04 gives the sun half
            // on.
            bool byDay = s.SkySunDirY > SunSwapY;
            Vector3 lightDir = byDay ? dir : -dir;
            float lightUp = byDay
                ? light.Sun * Fade(s.SkySunDirY, SunSwapY, SunFadeY)
                : light.Moon * Fade(s.SkySunDirY, SunSwapY, MoonFadeY);
            Shader.SetGlobalVector(CameraId,
                new Vector4(cloudEye.x, cloudEye.y, cloudEye.z, Mathf.Max(1f, pos.y - water)));

            float now = Time.time;

            // The lightning flashes: the game's strikes and the storm's own planned flashes.
            ThunderPatch.Take(_strikes);
            float cloudBase = water + drawn.BottomAltitude;
            _lightningBaseY = cloudBase;
            // Lightning sits in the deck's share of the layer, floored at 0.1 of the range. For
            // example 2,000 m at DeckTop 0.05 gives 200 m.
            _lightningThickness = drawn.AltitudeRange * Mathf.Max(drawn.DeckTop, 0.1f);
            if (_cfg.StormFlashes.Value)
            {
                if (!LightningExternal)
                {
                    foreach (Vector3 strike in _strikes)
                    {
                        _flashes.Strike(now, strike.x, strike.z, cloudBase, _lightningThickness);
                    }

                    bool stormy = regime == CloudRegime.Storm || regime == CloudRegime.AshStorm;
                    _flashes.Tick(now, s.WorldSeed, s.WorldSeconds, stormy, pos.x, pos.z, cloudBase, _lightningThickness);
                }
                else
                {
                    // With lightning driven from elsewhere the storm plans no flashes here. The
                    // planner is still ticked with stormy false.
                    _flashes.Tick(now, s.WorldSeed, s.WorldSeconds, false, pos.x, pos.z, cloudBase, _lightningThickness);
                }
            }

            else
            {
                // With flashes off the planner is reset outright, not left to decay.
                _flashes.Reset();
            }

            _strikes.Clear();

            // Each flash that began is raised, and counted.
            _flashes.TakeStarted(_flashStarted);
            foreach (Flash started in _flashStarted)
            {
                StormFlashes.Raise(new StormFlash
                {
                    Position = new Vector3(started.X, started.Y, started.Z),
                    Radius = started.Radius,
                    Peak = started.Peak,
                    Duration = FlashShape.Duration(started),
                    Strokes = started.Strokes,
                    Source = (StormFlashSource)started.Source
                });
            }
            WeatherDiagnostics.FlashesStarted += _flashStarted.Count;
            _flashStarted.Clear();

            int lit = _flashes.Brightest(now, _lit, _litBrightness);
            // A held flash replaces whatever was lit with a single 2,500 m flash, using w as its
            // brightness.
            if (WeatherDiagnostics.FlashHold is { } hold)
            {
                lit = 1;
                _lit[0] = new Flash { X = hold.x, Y = hold.y, Z = hold.z, Radius = 2500f };
                _litBrightness[0] = hold.w;
            }

            for (int index = 0; index < 2; index++)
            {
                bool any = index < lit;
                // The cloud underside takes FlashPeak of the flash's brightness. For example
                // brightness 1 gives 0.6 per channel before the colour is applied.
                float level = any ? _litBrightness[index] * FlashPeak : 0f;
                // Flash positions move from world space into the cloud eye's frame, the same frame
                // the camera uniform uses. Y stays a world height and w carries the radius.
                this._flashPos[index] = any
                    ? new Vector4(_lit[index].X - pos.x + cloudEye.x, _lit[index].Y, _lit[index].Z - pos.z + cloudEye.z, _lit[index].Radius)
                    : Vector4.zero;
                this._flashLight[index] = new Vector4(FlashColor.x * level, FlashColor.y * level, FlashColor.z * level, 0f);
            }

            Shader.SetGlobalVectorArray(FlashId, this._flashPos);
            Shader.SetGlobalVectorArray(FlashLightId, _flashLight);
            // Both slots are always written, zeroed when unlit. x tells the shader how many of
            // them count.
            Shader.SetGlobalVector(FlashInfoId, new Vector4(lit, 0f, 0f, 0f));
            if (lit > 0)
            {
                // This is on the unscaled clock, unlike the planner's Time.time, so readers must
                // compare it with unscaled time.
                LastFlashLit = Time.unscaledTime;
            }

            WeatherDiagnostics.FlashesLit = lit;

            // The marcher's near and far fades for the camera's height.
            CloudParams.FadeIn(drawn.BottomAltitude, drawn.AltitudeRange,
                camera != null ? pos.y - water : 0f, out float near, out float far);
            // For example a 1,200 m bottom and a 3,000 m range give 6,361,200 and 6,364,200.
            float radialBottom = PlanetRadius + drawn.BottomAltitude;
            float radialTop = radialBottom + drawn.AltitudeRange;
            Shader.SetGlobalVector(RadiiId, new Vector4(radialBottom, radialTop, PlanetRadius, 0f));
            float lightSteps = WeatherDiagnostics.CloudLightStepsTemp is { } lightChoice ? lightChoice : quality.LightSteps;

            // z is one eighth of the layer's thickness. For example 3,000 m gives 375 m.
            Shader.SetGlobalVector(StepsId, new Vector4(quality.PrimarySteps, lightSteps,
                drawn.AltitudeRange / 8f, near));
            Shader.SetGlobalVector(WindId, new Vector4(_wind.OffsetX, _wind.OffsetZ, _wind.DirectionX, _wind.DirectionZ));

            // As with the veil, ?? binds looser than /, so the default is 1/16 = 0.0625.
            Shader.SetGlobalVector(WindSpeedsId, new Vector4(0.5f, 1f, 0.25f,
                WeatherDiagnostics.CloudAltitudeDistortion ?? 1f / 16f));
            Shader.SetGlobalVector(VerticalId, new Vector4(_wind.VerticalShape, _wind.VerticalErosion, far, 128000f));
            float density = WeatherDiagnostics.CloudDensityOverride is { } densityChoice
                ? densityChoice
                : drawn.DensityMultiplier;
            // Density is squared and doubled, so 0.5 gives 0.5 and 1 gives 2. The
            // extra-layers-only view sends 0 so only the extra layers draw.
            Shader.SetGlobalVector(ModelId, new Vector4(WeatherDiagnostics.ExtraLayersOnly ? 0f : density * density * 2f, drawn.ShapeFactor, drawn.ShapeScale, drawn.ErosionFactor));
            Shader.SetGlobalVector(Model2Id, new Vector4(drawn.ErosionScale, drawn.MicroErosionFactor, drawn.MicroErosionScale, 0f));
            // The default multi-scattering of 0.5 gives 1 − 0.475 = 0.525.
            Shader.SetGlobalVector(LightId, new Vector4(1f - ((WeatherDiagnostics.CloudMultiScattering ?? 0.5f) * 0.95f),
                0.25f, quality.MicroErosion && !WeatherDiagnostics.CloudMicroErosionOff ? 1f : 0f, drawn.Overcast));
            Shader.SetGlobalVector(LightDirId, new Vector4(lightDir.x, lightDir.y, lightDir.z, lightUp));

            // Darkness and the diffuse light setting.
            Shader.SetGlobalVector(ShadeId, new Vector4(drawn.Darkness, _cfg.CloudDiffuseLight.Value, 0f, 0f));

            SetExtraCloudLayers(in drawn, s.SkySunDirY, _cfg.ExtraCloudLayers.Value);

            if (WeatherDiagnostics.CloudGameFloor is { } floorChoice)
            {
                drawn.GameFloor = floorChoice;
            }

            // The look's values this frame.
            var lookValues = CloudLook.For(in drawn, BrightnessMatch, 2f,
                WeatherDiagnostics.CloudMinAgainstGame ?? 0.3f,
                (WeatherDiagnostics.CloudShareScale ?? 1f) / Math.Max(SettingsAtDefaults, 1e-3f));
            // The shader gets the old scale, the new one and their mix, so a scale change
            // cross-fades instead of popping.
            _baseScaleFade.Step(lookValues.BaseScale, Time.deltaTime);

            Shader.SetGlobalVector(LookId, new Vector4(lookValues.BaseBand, lookValues.BaseShape,
                _baseScaleFade.To, lookValues.BaseErosion));
            Shader.SetGlobalVector(Look2Id, new Vector4(_baseScaleFade.From, _baseScaleFade.Mix, 0f, 0f));

            // The veil: its amount, brightness, the deck's top in kilometres and its structure.
            float deckTop = (drawn.BottomAltitude + (drawn.AltitudeRange * Mathf.Clamp01(drawn.DeckTop))) * 0.001f;
            float veilAmount = WeatherDiagnostics.SkyVeil is { } veilChoice ? veilChoice : drawn.Veil;
            // ?? binds looser than +, so the diagnostic replaces the whole 1 + lift. For example a
            // lift of 0.3 gives 1.3 when no diagnostic is set.
            float brighten = WeatherDiagnostics.SkyVeilBrightness ?? 1f + Mathf.Max(0f, drawn.VeilLift);
            Shader.SetGlobalVector(VeilId, new Vector4(Mathf.Clamp01(veilAmount), brighten, Mathf.Max(0.3f, deckTop),
                WeatherDiagnostics.SkyVeilStructure ?? 0.7f));
            Shader.SetGlobalVector(ReliefId, new Vector4(lookValues.ReliefBase, lookValues.ReliefTop,
                lookValues.ReliefInverseSize, lookValues.ReliefSoftBase));

            // The look's output gain, including the brightness setting.
            float? gainScale = WeatherDiagnostics.CloudGainScale;
            Shader.SetGlobalVector(GainId, new Vector4(lookValues.Gain * (gainScale ?? _cfg.CloudBrightness.Value) * Mathf.Max(0f, drawn.BrightnessScale), 0f, 0f, 0f));

            Shader.SetGlobalVector(GlareId, new Vector4(CloudLook.GlareLimit(1f), 0f, 0f, 0f));
            WeatherDiagnostics.CloudGain = lookValues.Gain;
            Shader.SetGlobalVector(TintId, new Vector4(drawn.Tint.R, drawn.Tint.G, drawn.Tint.B, 0f));

            // The rim glow.
            Shader.SetGlobalVector(GlowId, new Vector4(drawn.Glow.R, drawn.Glow.G, drawn.Glow.B, 0f));

            // The rain shafts' density, or none while they are off.
            Shader.SetGlobalVector(ShaftsId, new Vector4(WeatherDiagnostics.RainShaftsOff
                ? 0f : WeatherDiagnostics.RainShaftsDensity ?? 1.2e-4f, 0f, 0f, 0f));

            // The debug view and its switches; any switch, the stand shader or a high debug view
            // needs the stand variant.
            int debugBits = (WeatherDiagnostics.LightStepsSquare != false ? 1 : 0)
                | (WeatherDiagnostics.FarLightOff ? 2 : 0)
                | (WeatherDiagnostics.CloudShapeBSpline ? 4 : 0)
                | (WeatherDiagnostics.CloudMapBSpline ? 8 : 0)
                | (WeatherDiagnostics.CloudLightNear ? 16 : 0);
            Shader.SetGlobalVector(DebugId, new Vector4(
                WeatherDiagnostics.CloudDebugView, WeatherDiagnostics.CongestusBits,
                (WeatherDiagnostics.FarCloudsStraight != false ? 1 : 0)
                | (WeatherDiagnostics.FogSkyAsSky ? 2 : 0), debugBits));
            // The stand keyword is global and tracked in a static field, so every instance shares
            // one state. It is touched only when it flips.
            StandVariants(WeatherDiagnostics.CloudStandShader || WeatherDiagnostics.CloudDebugView >= 10 || debugBits != 0);

            float cirrus = WeatherDiagnostics.CirrusOverride is { } cirrusChoice ? cirrusChoice : drawn.Cirrus;
            // The cirrus scroll is the wind's travel wrapped every 3,000,000, kept as a double
            // until the modulo so the phase stays precise.
            Shader.SetGlobalVector(CirrusId, new Vector4(cirrus,
                (float)(_wind.Travel / 3e6 % 1.0), drawn.Layer, 0f));

            // The upper-level sheets: the look's own map, or the current one, eased with its turn.
            int mapChoice = SkyLooks.LayerMap(look.HighKind);
            if (mapChoice < 0)
            {
                // With no map of its own, the look keeps the map the fade is heading to, so only
                // its turn eases.
                mapChoice = Mathf.FloorToInt(_highTurnFade.To / 2f);
            }
            _highTurnFade.Step((mapChoice * 2f) + look.HighTurn, Time.deltaTime);
            float mapFrom = Mathf.Floor(_highTurnFade.From / 2f);
            float mapTo = Mathf.Floor(_highTurnFade.To / 2f);
            // The fade carries the map and the turn in one number, map × 2 + turn, so both ease
            // together. Splitting it back out holds only for turns in [0, 2). For example map 3
            // with turn 0.4 is 6.4; floor(6.4 / 2) gives map 3 and 6.4 − 6 gives turn 0.4.
            Shader.SetGlobalVector(HighTurnId, new Vector4(_highTurnFade.From - 2f * mapFrom,
                _highTurnFade.To - 2f * mapTo, _highTurnFade.Mix, 0f));
            Shader.SetGlobalVector(HighMapsId, new Vector4(mapFrom, mapTo,
                WeatherDiagnostics.LayerLowPathOff ? 1f : 0f, WeatherDiagnostics.LayerLowReach ?? 0f));

            // The camera layer's settings for this frame.
            _camera.Quality = quality;
            _camera.Exposure = exposure;
            _camera.LightDir = lightDir;
            _camera.TraceRepeats = WeatherDiagnostics.CloudTraceRepeats;
            _camera.Parallax = parallax;
            _camera.WaterLevel = water;
            // The camera layer's flash activity comes from the first lit slot only, clamped to [0,
            // 1].
            _camera.FlashActivity = lit > 0 ? Mathf.Clamp01(_litBrightness[0]) : 0f;
            _camera.Yggdrasil = _yggdrasil;
            _camera.TreeFog = _cfg.YggdrasilFog.Value;
            _camera.TreeAirHaze = _cfg.YggdrasilAirHaze.Value;

            // The world tree behind the clouds, unless its diagnostic switch is off.
            _camera.TreeBehind = _cfg.YggdrasilBehind.Value && !WeatherDiagnostics.YggdrasilBehindCloudsOff;
            WeatherDiagnostics.YggdrasilBehindClouds = _yggdrasil.Count;
            WeatherDiagnostics.YggdrasilDrawn = _yggdrasil.Drawn;
            WeatherDiagnostics.YggdrasilRestores = _yggdrasil.Restores;
            WeatherDiagnostics.YggdrasilSearches = _yggdrasil.Searches;
            _camera.Show(shown);

            // The sky-dome layer while the clouds are shown and the dome is not switched off.
            if (_dome != null)
            {
                bool domeOn = shown && !WeatherDiagnostics.CloudDomeOff;
                _dome.Show(domeOn);
                if (domeOn)
                {
                    _dome.Render(quality);
                }

                // The camera layer uses the dome only when it is shown and has finished a render.
                _camera.DomeReady = domeOn && _dome.Ready;

                // Off when the dome is hidden or not ready.
                _sunView?.Tick(domeOn && _dome.Ready, lightDir.y, Time.deltaTime);
                WeatherDiagnostics.CloudDomeSize = _dome.Size;
                WeatherDiagnostics.CloudDomeRenders = _dome.Renders;
            }

            // The clouds' shadows: applied to the game's light while the setting is on, released otherwise.
            if (_shadows != null)
            {
                Light main = EnvMan.instance != null ? EnvMan.instance.m_dirLight : null;
                // Shadows need both the setting and the game's directional light. Without either
                // they are released.
                if (_cfg.CloudShadows.Value && main != null)
                {
                    _shadows.Apply(main, quality, drawn.Overcast, water);
                }
                else
                {
                    _shadows.Release();
                }

                WeatherDiagnostics.CloudShadowsActive = _shadows.Applied;
                WeatherDiagnostics.CloudShadowSize = quality.ShadowSize;
            }

            WeatherDiagnostics.CloudCookie = CookieName();
            Active = true;
            Overcast = drawn.Overcast;
            WeatherDiagnostics.CloudOvercast = drawn.Overcast;
            // The deck term is the larger of rain and veil, except that the veil is ignored in the
            // Mistlands.
            SkyLightingPatch.Deck = Math.Max(drawn.Rain, biome == (int)Heightmap.Biome.Mistlands ? 0f : drawn.Veil);
            Storminess = drawn.Storminess;
            WeatherDiagnostics.CloudStorminess = drawn.Storminess;
            WeatherDiagnostics.CloudsActive = true;
            // The regime row changes rarely, so it is set only when it changes.
            int regimeCode = (int)regime;
            if (regimeCode != _regimeShown)
            {
                _regimeShown = regimeCode;
                WeatherDiagnostics.CloudRegimeName = regime.ToString();
            }
            WeatherDiagnostics.CloudAmounts =
                new Vector4(drawn.Cumulus, drawn.Altostratus, drawn.Cumulonimbus, drawn.Rain);
            WeatherDiagnostics.CloudMapRenders = _map.Renders;
            WeatherDiagnostics.VanillaCloudsHidden = _vanilla.Hidden;
            // The quality row is rebuilt only when the steps or micro erosion change.
            if (!_haveQualityShown
                || quality.PrimarySteps != _qualityShown.PrimarySteps
                || quality.LightSteps != _qualityShown.LightSteps
                || quality.MicroErosion != _qualityShown.MicroErosion)
            {
                _qualityShown = quality;
                _haveQualityShown = true;
                WeatherDiagnostics.CloudQualityInUse =
                    string.Format("{0}/{1} steps{2}", quality.PrimarySteps, quality.LightSteps,
                        quality.MicroErosion ? ", micro erosion" : "");
            }
        }

        /// <summary>
        /// The name is rebuilt only when the light's presence, the shown texture or the route
        /// changes. Otherwise the cached string is returned.
        /// </summary>
        private string CookieName()
        {
            Light main = EnvMan.instance != null ? EnvMan.instance.m_dirLight : null;
            bool onLighting = _shadows != null && _shadows.ViaLighting;
            Texture onNow = onLighting ? CloudShadows.Map : main != null ? main.cookie : null;
            if ((main != null) == _cookieLight && onNow == _cookieSeen
                && onLighting == _cookieLighting)
            {
                return _cookieName;
            }

            _cookieLight = main != null;
            _cookieSeen = onNow;
            _cookieLighting = onLighting;
            _cookieName = main == null ? "no light"
                : onNow == null ? "none"
                : onLighting ? $"{onNow.name} (lighting)" : onNow.name;
            return _cookieName;
        }

        /// <summary>Runs one independent release, logging a failure rather than letting it strand the rest.</summary>
        private void Safely(string what, Action action)
        {
            // Each release runs on its own, so one failure does not stop the others.
            try
            {
                action();
            }
            catch (Exception e)
            {
                _log.Warn($"[sky] {what} failed while shutting down: {e.GetType().Name}: {e.Message}");
            }
        }

    }
}
