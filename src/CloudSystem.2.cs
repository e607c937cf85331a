/*
 * Builds and drives a ray-marched cloud layer each frame and publishes its settings as global
 * shader values. Enable checks the shader assets, binds the noise textures once and creates the
 * map, camera, dome and shadow passes. Tick classifies the current weather into a regime and
 * builds target parameters from it, a seeded per-period look and console knobs. It eases toward
 * that target, merges in a front built from the forecast's next weather, and redraws the cloud map
 * only when cover, position, evolution or the front has moved enough. Lightning strikes become
 * flash events and shader lights. Disable tears the passes down in reverse and zeroes the globals;
 * Tick does nothing useful until Enable has created the camera pass.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;

namespace WeatherOverhaul
{
    // The volumetric cloud deck: which weather it is built from, the front
    // the forecast brings in, the lightning flashes inside it, and the
    // shader values every pass reads.
    internal sealed class CloudSystem
    {
        /// <summary>
        /// Of these four shaders only the main cloud shader is required by Available; when the dome
        /// or shadow shader is unsupported, Enable just leaves that pass null and logs a warning.
        /// </summary>
        private const string ShaderName = "Hidden/WeatherOverhaul/Clouds";
        private const string DomeShaderName = "Hidden/WeatherOverhaul/CloudDome";
        private const string CompositeShaderName = "Hidden/WeatherOverhaul/SkyComposite";
        private const string ShadowShaderName = "Hidden/WeatherOverhaul/CloudShadows";
        /// <summary>
        /// Scales each lit flash's brightness before it multiplies FlashColor: a flash at
        /// brightness 1 sends 0.6 × (0.85, 0.9, 1) = (0.51, 0.54, 0.6) as its light.
        /// </summary>
        private const float FlashPeak = 0.6f;
        /// <summary>
        /// Altitudes are stored above the water level and turned into radii from the planet centre
        /// by adding this. A layer bottom of 1500 m gives an inner radius of 6 361 500 m.
        /// </summary>
        private const float PlanetRadius = 6360000f;
        // Below this sun height the moon lights the clouds instead.
        private const float SunSwapY = -0.06f;
        /// <summary>
        /// The sun's light fades in over -0.06 to -0.02 and the moon's over -0.06 to -0.1, so both
        /// are zero at SunSwapY and the switch of light direction shows no jump in brightness.
        /// </summary>
        private const float SunFadeY = -0.02f;
        private const float MoonFadeY = -0.1f;

        /// <summary>
        /// Collaborators handed in by the constructor; the class never replaces them.
        /// </summary>
        private readonly ShaderLibrary _shaders;
        private readonly FramePipeline _pipeline;
        private readonly SkyConfig _cfg;
        private readonly ILog _log;

        /// <summary>
        /// Environment that the current look was last logged for. Null forces the next Tick to log
        /// the look again; Enable and every knob change set it to null.
        /// </summary>
        private string _lookEnvironment;
        /// <summary>
        /// Shift and variation-off state the current look was built with; Tick compares them with
        /// the live values each frame and starts the look over when they differ.
        /// </summary>
        private int _lookShift;
        private bool _lookOff;
        /// <summary>
        /// Last WeatherTunes.Version seen; a different version restarts the blender so the retuned
        /// target takes over.
        /// </summary>
        private int _tunesVersion;
        /// <summary>
        /// Eases the layer's bottom altitude and thickness on its own; its values replace the
        /// blended ones before the front is modelled on them.
        /// </summary>
        private CloudLayerEase _layer;
        /// <summary>
        /// The map, camera, dome and shadow passes exist only between Enable and Disable. Dome and
        /// shadows stay null when their shader is unsupported, so every use checks for null.
        /// </summary>
        private CloudMap _map;
        private CameraClouds _camera;
        private CloudDome _dome;
        private CloudShadows _shadows;
        /// <summary>
        /// Created in the constructor; each Tick asks it for the next environment, its period and
        /// the time left until the change.
        /// </summary>
        private readonly GameForecast _forecast;

        // The rain cover the map was last drawn with, and where the player
        // stood then: a move farther than CoverStep redraws it.
        private float _coverDrawn;
        /// <summary>
        /// Map centre at the last redraw; the distance moved since then is tested against
        /// CoverStep.
        /// </summary>
        private float _coverX;
        private float _coverZ;
        /// <summary>
        /// Fine evolution phase at the last redraw, reused while evolution is frozen.
        /// </summary>
        private float _evolveFineDrawn;
        /// <summary>
        /// Evolution phases advance Evolution × rate cycles per world day. At rate 1 the pattern
        /// wraps every 1 / 0.15 ≈ 6.7 days, and at rate 1.7 every ≈ 3.9 days.
        /// </summary>
        private const double Evolution = 0.15;
        /// <summary>
        /// Compared as a squared distance: with rain cover, a move from (0, 0) to (200, 160) is
        /// about 256 m, which is over 250, so the map redraws.
        /// </summary>
        private const float CoverStep = 250f;
        /// <summary>
        /// The front edge has to travel this many metres since the last draw before the map is
        /// redrawn for it.
        /// </summary>
        private const float FrontStep = 25f;

        // The front as the map was last drawn with it.
        private bool _frontDrawn;
        /// <summary>
        /// Compared each Tick with the live front; a change in stage, more than FrontStep of edge
        /// travel, 0.005 of strength or a turn of direction forces a redraw.
        /// </summary>
        private FrontStage _frontStageDrawn;
        private float _frontEdgeDrawn;
        private float _frontStrengthDrawn;
        private float _frontDirXDrawn;
        private float _frontDirZDrawn;

        /// <summary>
        /// Cloud base height in world space and deck thickness from the last active Tick, handed
        /// out by LightningState and used to place flashes.
        /// </summary>
        private float _lightningBaseY;
        private float _lightningThickness;
        /// <summary>
        /// Environment last seen by Tick; a change restarts the dome. Cleared when the clouds go
        /// inactive so the next active frame restarts it too.
        /// </summary>
        private string _lastEnvironment;
        /// <summary>
        /// Regime of the previous Tick, used only when snap transitions are on. Null after Enable
        /// so the first regime counts as a change.
        /// </summary>
        private CloudRegime? _lastRegime;
        /// <summary>
        /// Keeps Enable from repeating the missing-asset warning on every attempt.
        /// </summary>
        private bool _warned;

        // The console knobs the current look was built with.
        private int? _lookRainVariant;
        private int? _lookHighLayer;
        private float? _lookHighLayerAmount;
        private float? _lookBaseShape;
        private float? _lookBaseScale;
        private float? _lookCloudBottom;
        private float? _lookVariety;
        private Vector4? _lookBiomeClouds;
        private long? _lookPeriodKnob;

        /// <summary>
        /// Last published forecast environment and quality, kept so that diagnostics strings are
        /// built only when something changed.
        /// </summary>
        private string _forecastEnvShown;
        private CloudQuality _qualityShown;
        private bool _haveQualityShown;
        /// <summary>
        /// Seconds added to the game clock in WorldDays, set each Tick to LookShift × the
        /// environment duration. Drifts and evolution phases then follow the shifted look. It is
        /// static, so every instance shares it.
        /// </summary>
        private static double s_shiftSeconds;
        /// <summary>
        /// Light presence and cookie seen at the last CookieName call, so the name string is
        /// rebuilt only on a change.
        /// </summary>
        private Texture _cookieSeen;
        private bool _cookieLight;

        public bool CameraCloudsShown
        {
            // False before Enable or after Disable, because the camera pass is null then.
            get { return _camera != null && _camera.Shown; }
        }

        /// <summary>
        /// Keeps only the fractional part of world days × Evolution × rate. For example, 10 days at
        /// rate 1 gives 1.5, which yields 0.5. The result always lies in [0, 1).
        /// </summary>
        private static float EvolvePhase(double rate)
        {
            double phase = WorldDays() * Evolution * rate;
            return (float)(phase - Math.Floor(phase));
        }

        /// <summary>
        /// When true, Tick still drains the thunder strikes but drops them and runs the flash
        /// planner with storm off; flashes then come only through FlashClouds.
        /// </summary>
        public bool LightningExternal { get; set; }

        /// <summary>
        /// Set at the very end of a full Tick and cleared whenever Tick bails out or Disable runs.
        /// </summary>
        public bool Active { get; private set; }

        /// <summary>
        /// Returns the base and thickness from the last active Tick. While inactive these values go
        /// stale, and the false result is the only sign of it.
        /// </summary>
        public bool LightningState(out float cloudBaseY, out float cloudThickness)
        {
            cloudBaseY = _lightningBaseY;
            cloudThickness = _lightningThickness;
            return Active;
        }

        /// <summary>
        /// Ignored while the clouds are inactive or storm flashes are turned off; the bolt flag
        /// picks between a bolt and a sheet flash for the planner.
        /// </summary>
        public void FlashClouds(float x, float y, float z, float radius, float peak, int strokes, float gap, bool bolt)
        {
            if (!Active || !_cfg.StormFlashes.Value)
                return;
            _flashes.Bolt(Time.time, x, y, z, radius, peak, strokes, gap, bolt ? FlashSource.Bolt : FlashSource.Sheet);
        }

        /// <summary>
        /// Both out values are null whenever the dome is missing or not yet ready, so callers must
        /// check the result before using them.
        /// </summary>
        public bool MeterClouds(out IReadOnlyList<Renderer> vanilla, out CommandBuffer dome)
        {
            bool ready = Active && _dome != null && _dome.Ready;
            vanilla = ready ? _vanilla.HiddenRenderers : null;
            dome = ready ? _dome.MeterBuffer : null;
            return ready;
        }

        /// <summary>
        /// Overcast of the drawn parameters from the last active Tick; it is zero while inactive.
        /// </summary>
        public float Overcast { get; private set; }

        public float Storminess { get; private set; }

        /// <summary>
        /// Eases the current parameters toward each Tick's target; its Step result starts the
        /// frame's redraw flag.
        /// </summary>
        private readonly CloudBlender _blender = new CloudBlender();
        /// <summary>
        /// Cross-fades between base noise scales: the shader receives the From and To scales and
        /// the mix between them.
        /// </summary>
        private readonly NoiseScaleFade _baseScaleFade = new NoiseScaleFade();
        /// <summary>
        /// Fades a value that packs the high layer's map index and turn as index × 2 + turn; Tick
        /// unpacks it for the shader.
        /// </summary>
        private readonly NoiseScaleFade _highTurnFade = new NoiseScaleFade();
        /// <summary>
        /// These sentinels never equal a real period or variant, so the first Tick logs the look.
        /// </summary>
        private long _lookPeriod = long.MinValue;
        private int _lookVariant = -1;
        private readonly CloudWind _wind = new CloudWind();
        /// <summary>
        /// NaN until the first drawn frame; they record the last altitude shown and seed the layer
        /// ease when a front swaps the weather.
        /// </summary>
        private float _shownBottom = float.NaN;
        private float _shownRange = float.NaN;

        /// <summary>
        /// Hides the game's own clouds while ours are shown and puts them back otherwise.
        /// </summary>
        private readonly VanillaClouds _vanilla = new VanillaClouds();
        private readonly YggdrasilBehindClouds _yggdrasil = new YggdrasilBehindClouds();
        private readonly CloudFront _front = new CloudFront();
        /// <summary>
        /// -1 marks the map as never drawn. The first phase, which lies in [0, 1), then always
        /// differs enough to redraw, and evolution freezing only applies after that first draw.
        /// </summary>
        private float _evolveDrawn = -1f;
        /// <summary>
        /// Seeded randomly per instance, so the flash pattern differs between runs.
        /// </summary>
        private readonly FlashPlanner _flashes = new FlashPlanner(UnityEngine.Random.Range(int.MinValue, int.MaxValue));
        /// <summary>
        /// Work lists reused across frames; each is cleared right after use in Tick.
        /// </summary>
        private readonly List<Flash> _flashStarted = new List<Flash>();
        private readonly List<Vector3> _strikes = new List<Vector3>();
        /// <summary>
        /// Two flash slots, matching the two-element vector arrays sent to the shader; the
        /// brightest flashes fill them first.
        /// </summary>
        private readonly Flash[] _lit = new Flash[2];
        private readonly float[] _litBrightness = new float[2];
        private readonly Vector4[] _flashPos = new Vector4[2];
        private readonly Vector4[] _flashLight = new Vector4[2];
        /// <summary>
        /// Starts true so that the first shown frame restarts the dome only if the environment
        /// changed.
        /// </summary>
        private bool _wasShown = true;

        /// <summary>
        /// Passed to CloudLook.For as the brightness match of the cloud look values.
        /// </summary>
        public float BrightnessMatch { get; set; } = 1f;

        /// <summary>
        /// Divides the cloud share scale in Tick; values below 0.001 are treated as 0.001 so the
        /// division stays finite.
        /// </summary>
        public float SettingsAtDefaults { get; set; } = 1f;

        // Unscaled seconds of the last frame with a flash on screen.
        public float LastFlashLit { get; private set; } = float.NegativeInfinity;

        /// <summary>
        /// -1 never matches a real code and -2 stands for "none", so the first Tick publishes every
        /// diagnostics string.
        /// </summary>
        private int _stageShown = -1;
        private int _frontShown = -1;
        private int _regimeShown = -1;
        private int _forecastShown = -1;
        // The name last published for the sun's cookie.
        private string _cookieName = "no light";

        /// <summary>
        /// Only stores its collaborators and creates the forecast; no passes exist until Enable.
        /// </summary>
        public CloudSystem(ShaderLibrary shaders, FramePipeline pipeline, SkyConfig cfg, ILog log)
        {
            _shaders = shaders;
            _pipeline = pipeline;
            _cfg = cfg;
            _log = log;
            _forecast = new GameForecast(log);
        }

        // Every asset the pass reads is checked up front: a missing file
        // leaves the existing sky rather than a pass that cannot draw.
        private bool Available()
        {
            if (!_shaders.IsSupported(ShaderName)) return false;
            foreach (string n in TextureNames)
                if (_shaders.FindTexture(n) == null) return false;
            return true;
        }

        /// <summary>
        /// After the checks it binds the textures, builds the passes and resets every easing and
        /// shown-state field, so the next Tick starts from a fresh look. When the main shader or a
        /// texture is missing, it only logs a warning once and returns with the camera pass left
        /// null.
        /// </summary>
        public void Enable()
        {
            if (!Available())
            {
                // A missing asset is reported once, not every frame.
                if (!_warned)
                    _log.Warn("[sky] the cloud shader or its textures are missing or unsupported here; the sky runs with the game's clouds.");
                _warned = true;
                return;
            }
            // The maps and noises need no per-frame work: bound once.
            for (int i = 0; i < TextureNames.Length; i++)
                Shader.SetGlobalTexture(TextureIds[i], _shaders.FindTexture(TextureNames[i]));
            var shader = _shaders.Find(ShaderName);
            _map = new CloudMap(shader);
            _camera = new CameraClouds(shader, _pipeline);
            if (_shaders.IsSupported(DomeShaderName))
                _dome = new CloudDome(
                    _shaders.Find(DomeShaderName),
                    _shaders.Find(CompositeShaderName),
                    _pipeline);
            else
                _log.Warn("[sky] the cloud dome shader is missing or unsupported here; reflections show the clear sky.");
            if (_shaders.IsSupported(ShadowShaderName))
                _shadows = new CloudShadows(_shaders.Find(ShadowShaderName));
            else
                _log.Warn("[sky] the cloud shadow shader is missing or unsupported here; clouds cast no shadows.");
            // Easing state is cleared so the first Tick after enabling starts from scratch instead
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
            // -1 forces the stage, front, regime and forecast strings to be published again.
            _stageShown = _frontShown = _regimeShown = _forecastShown = -1;
            _forecastEnvShown = null;
        }

        // Structures have to be released in the reverse order they were created in.
        public void Disable()
        {
            Safely("cloud shadows", () => _shadows?.Destroy());
            Safely("cloud dome", () => _dome?.Destroy());
            Safely("camera clouds", () => _camera?.Destroy());
            Safely("cloud map", () => _map?.Release());
            Safely("the game's clouds", () => _vanilla.Restore());
            Safely("the world tree", _yggdrasil.Plain);
            Safely("HDRP's presets", HdrpCloudPresets.Release);
            // Nulling the camera makes Tick take its inactive branch until Enable runs again.
            _camera = null;
            _dome = null;
            _shadows = null;
            WeatherDiagnostics.CloudShadowsActive = false;
            _map = null;
            // -1 never equals a drawn rain cover, so the first redraw test after re-enabling sees
            // a change.
            _coverDrawn = -1f;
            Active = false;
            Overcast = 0f;
            SkyLightingPatch.Deck = 0f;
            Storminess = 0f;
            ResetLook();
            // Zeroing the cirrus and flash-count globals leaves no clouds or flashes from the last
            // frame in the shader.
            Shader.SetGlobalVector(CirrusId, Vector4.zero);
            Shader.SetGlobalVector(FlashInfoId, Vector4.zero);
            _flashes.Reset();
            ThunderPatch.Clear();
            WeatherDiagnostics.CloudsActive = false;
        }

        private int LookShift
        {
            // The config variant plus the console shift; it offsets the look period and, through
            // s_shiftSeconds, world time.
            get { return _cfg.CloudVariant.Value + WeatherDiagnostics.SkyLookShift; }
        }

        /// <summary>
        /// When variation is off the neutral look is used; otherwise the console period knob, when
        /// set, replaces period + shift entirely. The high-layer knobs are applied in both cases.
        /// </summary>
        private SkyLook Look(int worldSeed, long period, string environment)
        {
            SkyLook look = WeatherDiagnostics.SkyVariationOff
                ? SkyLooks.Neutral
                : SkyLooks.For(worldSeed, WeatherDiagnostics.SkyLookPeriod ?? (period + LookShift), environment);
            return WithHighKnobs(look);
        }

        private int? HighLayerKnob
        {
            get { return WeatherDiagnostics.SkyHighLayer ?? SkyLooks.HighKindNamed(_cfg.HighLayer.Value); }
        }

        // A forced high layer keeps the look's amount at the same place
        // within the new kind's range.
        private SkyLook WithHighKnobs(SkyLook l)
        {
            int? kind = HighLayerKnob;
            if (kind.HasValue && kind.Value >= 0 && l.HighKind != kind.Value)
            {
                float position = l.HighKind > 0 && SkyLooks.HighMax[l.HighKind] > SkyLooks.HighMin[l.HighKind]
                    ? (l.HighAmount - SkyLooks.HighMin[l.HighKind]) / (SkyLooks.HighMax[l.HighKind] - SkyLooks.HighMin[l.HighKind])
                    : 0.5f;
                l.HighKind = kind.Value;
                l.HighAmount = SkyLooks.HighAmount(l.HighKind, position);
            }
            float? amount = WeatherDiagnostics.SkyHighLayerAmount;
            if (amount.HasValue && amount.Value >= 0f && l.HighKind >= 0)
                l.HighAmount = amount.Value;
            return l;
        }

        /// <summary>
        /// Builds only the text for logs and diagnostics; it changes nothing.
        /// </summary>
        private static string Describe(in SkyLook l, in CloudParams p)
        {
            return string.Format("preset {0}, brightness {1:F2}, cumulus {2:F2} altostratus {3:F2} cells {4:F2} ",
                       HdrpPresetModels.Name(l.Preset), p.Brightness, p.Cumulus, p.Altostratus, p.Cumulonimbus)
                 + string.Format("rain {0:F2} veil {1:F2}, layer {2:F0} m up {3:F0} m thick, base band {4:F0} m shape {5:F2} scale {6:F2}, ",
                       p.Rain, p.Veil, p.BottomAltitude, p.AltitudeRange, p.BaseBand, p.BaseShape, p.BaseScale)
                 + string.Format("deck shape {0:F2} erosion {1:F2} density {2:F2} darkness {3:F2}, variety {4:F2}, ",
                       l.DeckShape, l.DeckErosion, l.DeckDensity, l.DeckDarkness, p.Variety)
                 + string.Format("cumulus shape {0:+0.00;-0.00}, density x{1:F2}, high layer {2} ",
                       l.Shape, l.Density, SkyLooks.HighName(l.HighKind))
                 + string.Format("(cirrus {0:F2} layer {1:F2}) turn {2:F2}", p.Cirrus, p.Layer, l.HighTurn);
        }

        /// <summary>
        /// The rain variant chosen by CloudWeather.Build comes back through variant, and Tick uses
        /// it to tell when the look changed. The console knobs are applied on top of the built
        /// values afterwards.
        /// </summary>
        private static CloudParams Build(CloudRegime regime, in DayVariation variation, in SkyLook look, int biome, bool microDetails, string environment, out int variant, float cumulusScale = 1f, float congestusScale = 1f)
        {
            CloudParams p = CloudWeather.Build(regime, in variation, in look, biome, microDetails, WeatherDiagnostics.SkyRainVariant, out variant, cumulusScale, congestusScale, environment);
            if (WeatherDiagnostics.SkyBaseShape.HasValue)
                p.BaseShape = WeatherDiagnostics.SkyBaseShape.Value;
            if (WeatherDiagnostics.SkyBaseScale.HasValue)
                p.BaseScale = WeatherDiagnostics.SkyBaseScale.Value;
            if (WeatherDiagnostics.SkyCloudBottom.HasValue)
                p.BottomAltitude = WeatherDiagnostics.SkyCloudBottom.Value;
            if (WeatherDiagnostics.SkyVariety.HasValue)
                p.Variety = WeatherDiagnostics.SkyVariety.Value;
            // Per-biome overrides for the misty and the ash lands; NaN keeps
            // the built value.
            Vector4? biomeClouds = WeatherDiagnostics.SkyBiomeClouds;
            if (biomeClouds.HasValue)
            {
                Vector4 o = biomeClouds.Value;
                // Other biomes ignore the override even when it is set.
                if (biome == (int)Heightmap.Biome.Mistlands || biome == (int)Heightmap.Biome.AshLands)
                {
                    if (!float.IsNaN(o.x)) p.Storminess = o.x;
                    if (!float.IsNaN(o.y)) p.ShapeFactor = o.y;
                    if (!float.IsNaN(o.z)) p.Cumulus = o.z;
                    if (!float.IsNaN(o.w)) p.Altostratus = o.w;
                }
            }
            return p;
        }

        private bool KnobsChanged()
        {
            // These are nullable comparisons, so a knob that was unset and is still unset compares
            // equal. The biome vector is compared with Equals because Vector4? equality has to
            // include the null case.
            return WeatherDiagnostics.SkyRainVariant != _lookRainVariant
                || HighLayerKnob != _lookHighLayer
                || WeatherDiagnostics.SkyHighLayerAmount != _lookHighLayerAmount
                || WeatherDiagnostics.SkyBaseShape != _lookBaseShape
                || WeatherDiagnostics.SkyBaseScale != _lookBaseScale
                || WeatherDiagnostics.SkyCloudBottom != _lookCloudBottom
                || WeatherDiagnostics.SkyVariety != _lookVariety
                || WeatherDiagnostics.SkyLookPeriod != _lookPeriodKnob
                || !WeatherDiagnostics.SkyBiomeClouds.Equals(_lookBiomeClouds);
        }

        private static double WorldDays()
        {
            // Returns 0 without the network or environment managers, or with a day length of zero
            // or less; this also keeps the division below from dividing by zero.
            if (ZNet.instance == null || EnvMan.instance == null || EnvMan.instance.m_dayLengthSec <= 0L)
                return 0d;
            // Example: 3000 game seconds with no shift and a 1800-second day give about 1.667
            // days.
            return (ZNet.instance.GetTimeSeconds() + s_shiftSeconds) / EnvMan.instance.m_dayLengthSec;
        }

        /// <summary>
        /// A smoothstep of where y lies between none (0) and full (1), which also works when full
        /// is below none. Fade(-0.08, -0.06, -0.1) gives t = 0.5 and the result 0.5.
        /// </summary>
        private static float Fade(float y, float none, float full)
        {
            float t = Mathf.Clamp01((y - none) / (full - none));
            return t * t * (3f - 2f * t);
        }

        // A slow random scale, eased between four draws a day.
        private static float Drift(double days, DayVariations.Use use)
        {
            double quarters = days * 4d;
            long step = (long)Math.Floor(quarters);
            float t = (float)(quarters - step);
            t = t * t * (3f - 2f * t);
            float from = DayVariations.Draws(0, step, null, use).NextFloat();
            float to = DayVariations.Draws(0, step + 1L, null, use).NextFloat();
            return 0.4f + (from + (to - from) * t);
        }

        private static void SetExtraCloudLayers(in CloudParams p, float sunY, bool on)
        {
            // The layer count is used as bit flags: bit 1 enables altocumulus and bit 2 congestus.
            // With no console value the default is 3 (both) when the option is on and 0 when it is
            // off.
            int layers = WeatherDiagnostics.ExtraLayers ?? (on ? 3 : 0);
            float altocumulus = (layers & 1) == 0
                ? 0f
                : Mathf.Clamp01(WeatherDiagnostics.AltocumulusOverride ?? p.Altocumulus);
            float blend = Mathf.Clamp01(WeatherDiagnostics.AltostratusBlendOverride ?? p.AltostratusBlend);
            float congestus = (layers & 2) == 0
                ? 0f
                : Mathf.Clamp01(WeatherDiagnostics.CongestusOverride ?? p.Congestus);
            // Altocumulus 0.4 with blend 0 gives low 0.2 and high 0.6; with blend 1 both are 0.4.
            float low = Mathf.Clamp01(Mathf.Lerp(0.5f * altocumulus, altocumulus, blend));
            float high = Mathf.Clamp01(Mathf.Lerp(1.5f * altocumulus, altocumulus, blend));
            // Example: bottom 1500, range 3000 and deck top 0.8 put the deck top at 3900 m, so the
            // layer sits at 4100 m. It never sits below 3200 m.
            float deckTop = p.BottomAltitude + p.AltitudeRange * Mathf.Clamp01(p.DeckTop);
            float altitude = Mathf.Max(3200f, deckTop + 200f);
            Shader.SetGlobalVector(AltocumulusId, new Vector4(low, high, blend, PlanetRadius + altitude));
            Shader.SetGlobalVector(Altocumulus2Id, new Vector4(480.00003f, 0.1f, 0.5235988f, 0f));
            Shader.SetGlobalVector(CongestusId, new Vector4(congestus, 6360400f, 12800f, 0f));
            Shader.SetGlobalVector(CongestusDriftId, new Vector4(EvolvePhase(0.61), EvolvePhase(0.29), 0f, 0f));
            // Day is 0 at sun height -0.05 or lower and 1 at 0.25 or higher. Twilight is 1 with
            // the sun on the horizon, falls to 0 at a height of ±0.3, and is 0 whenever the sun is
            // at MoonFadeY or lower.
            float day = Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(-0.05f, 0.25f, sunY));
            float twilight = sunY > MoonFadeY
                ? 1f - Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(0f, 0.3f, Mathf.Abs(sunY)))
                : 0f;
            Shader.SetGlobalVector(ExtraCloudDayId, new Vector4(day, twilight, Mathf.Clamp01(p.Rain), 0f));
        }

        /// <summary>
        /// Puts the look-related globals and diagnostics back to the values the shader gets with no
        /// look applied, and restarts the look's easing.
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
        /// Per-frame driver. It runs in this order: world-tree handling, the inactive bail-out, the
        /// regime and target, look bookkeeping, easing and wind, the forecast front, the map redraw
        /// test, the drawn parameters, lighting and flashes, shader globals, the passes, and
        /// diagnostics. Each frame must call it once; the easing uses Time.deltaTime.
        /// </summary>
        public void Tick(in WeatherState s, int biome, SkyLight light, float exposure, HardwareTier tier, bool skyActive, bool shown)
        {
            // The world-tree handling runs before the bail-out, so it continues even while our
            // clouds are off.
            _yggdrasil.Restore();
            _yggdrasil.Find();
            _yggdrasil.Look(WeatherDiagnostics.YggdrasilFogScale ?? _cfg.YggdrasilFog.Value, !WeatherDiagnostics.YggdrasilHazeOn);

            // The clouds go inactive without a camera pass, while the sky is inactive, when clouds
            // are turned off, or under forced weather. Under forced weather the game's clouds are
            // not restored.
            if (_camera == null || !skyActive || !_cfg.Clouds.Value || s.Forced)
            {
                _front.Reset();
                WeatherDiagnostics.FrontStage = "None";
                _stageShown = -1;
                _flashes.Reset();
                ThunderPatch.Clear();
                Shader.SetGlobalVector(FlashInfoId, Vector4.zero);
                WeatherDiagnostics.FlashesLit = 0;
                _dome?.Show(false);
                _shadows?.Release();
                WeatherDiagnostics.CloudShadowsActive = false;
                WeatherDiagnostics.CloudCookie = CookieName();
                _camera?.Show(false);
                if (!s.Forced)
                    _vanilla.Restore();
                _lastEnvironment = null;
                Active = false;
                Overcast = 0f;
                SkyLightingPatch.Deck = 0f;
                Storminess = 0f;
                ResetLook();
                Shader.SetGlobalVector(CirrusId, Vector4.zero);
                WeatherDiagnostics.CloudsActive = false;
                return;
            }

            // The console regime override skips classification entirely and also keeps the front
            // from acting, as the front tick below shows.
            CloudRegime regime = WeatherDiagnostics.CloudRegimeOverride.HasValue
                ? (CloudRegime)WeatherDiagnostics.CloudRegimeOverride.Value
                : CloudRegimes.Classify(s.Environment, s.TargetRain, s.TargetSnowFall, s.TargetFog, in s.Variation, biome, s.TargetLightning, s.TargetSnowBuildup);

            // Must be set before any WorldDays call in this Tick. Example: a shift of 2 with a
            // 666-second environment duration moves the clock by 1332 seconds.
            s_shiftSeconds = EnvMan.instance != null ? (double)LookShift * EnvMan.instance.m_environmentDuration : 0d;
            // Only a nonzero shift recomputes the day variation, for the shifted day; otherwise
            // the state's own variation is used.
            DayVariation variation = s_shiftSeconds != 0d
                ? DayVariations.For(s.WorldSeed, (int)Math.Floor(WorldDays()), s.Environment)
                : s.Variation;
            float? cover = WeatherDiagnostics.DayCoverOverride;
            if (cover.HasValue)
                variation.CloudCover = cover.Value;
            float? cloudType = WeatherDiagnostics.DayCloudTypeOverride;
            if (cloudType.HasValue)
                variation.CloudType = cloudType.Value;

            float cumulusScale = 1f;
            float congestusScale = 1f;
            // The slow cumulus and congestus drift applies only to the default and Broken regimes,
            // and not while evolution is frozen; every other case keeps both scales at 1.
            if ((regime == default(CloudRegime) || regime == CloudRegime.Broken) && !WeatherDiagnostics.CloudEvolveFreeze)
            {
                double days = WorldDays();
                cumulusScale = Drift(days, DayVariations.Use.CumulusDrift);
                congestusScale = Drift(days, DayVariations.Use.CongestusDrift);
            }

            SkyLook look = Look(s.WorldSeed, s.Period, s.Environment);
            // Tier defaults are overridden by the step and resolution settings, then by the dome
            // and shadow map sizes. The same quality feeds the build, the camera, the dome and the
            // shadows.
            CloudQuality quality = CloudProfile.WithMaps(
                CloudProfile.With(CloudProfile.For(tier), _cfg.CloudSteps.Value, _cfg.CloudResolution.Value),
                _cfg.DomeResolution.Value, _cfg.ShadowResolution.Value);
            bool microDetails = quality.MicroErosion;
            CloudParams target = Build(regime, in variation, in look, biome, microDetails, s.Environment, out int variant, cumulusScale, congestusScale);

            // A console change to a look knob starts the look over.
            if (LookShift != _lookShift || WeatherDiagnostics.SkyVariationOff != _lookOff || KnobsChanged())
            {
                // Storing every knob here makes the next frame compare equal. Clearing the
                // environment forces the look log, and the four resets restart all easing from the
                // new target.
                _lookShift = LookShift;
                _lookOff = WeatherDiagnostics.SkyVariationOff;
                _lookRainVariant = WeatherDiagnostics.SkyRainVariant;
                _lookHighLayer = HighLayerKnob;
                _lookHighLayerAmount = WeatherDiagnostics.SkyHighLayerAmount;
                _lookBaseShape = WeatherDiagnostics.SkyBaseShape;
                _lookBaseScale = WeatherDiagnostics.SkyBaseScale;
                _lookCloudBottom = WeatherDiagnostics.SkyCloudBottom;
                _lookVariety = WeatherDiagnostics.SkyVariety;
                _lookBiomeClouds = WeatherDiagnostics.SkyBiomeClouds;
                _lookPeriodKnob = WeatherDiagnostics.SkyLookPeriod;
                _lookEnvironment = null;
                _blender.Reset();
                _layer.Reset();
                _highTurnFade.Reset();
                _baseScaleFade.Reset();
            }
            if (WeatherTunes.Version != _tunesVersion)
            {
                _tunesVersion = WeatherTunes.Version;
                _blender.Reset();
            }
            // Logs the look once for each change of environment, period or rain variant, not every
            // frame.
            if (s.Environment != _lookEnvironment || s.Period != _lookPeriod || variant != _lookVariant)
            {
                _lookEnvironment = s.Environment;
                _lookPeriod = s.Period;
                _lookVariant = variant;
                WeatherDiagnostics.SkyLookName = RainVariants.Name(variant) + ", " + Describe(in look, in target);
                _log.Info(string.Format("[sky] look of period {0}{1}{2} ({3}): {4}",
                    s.Period,
                    _lookShift != 0 ? string.Format(" + {0}", _lookShift) : "",
                    _lookOff ? " (variation off)" : "",
                    s.Environment,
                    WeatherDiagnostics.SkyLookName));
            }

            // With snap transitions on, a regime change restarts the blender and the layer so the
            // new regime shows at once.
            if (WeatherDiagnostics.SnapTransitions && regime != _lastRegime)
            {
                _blender.Reset();
                _layer.Reset();
            }
            // Recorded every active frame, so snapping reacts only to the frame the regime
            // changes.
            _lastRegime = regime;

            // The blender steps before the front tick, which may then reset it; the Step result
            // starts the redraw flag.
            bool redraw = _blender.Step(in target, Time.deltaTime);
            _layer.Step(target.BottomAltitude, target.AltitudeRange, Time.deltaTime);
            CloudParams current = _blender.Current;
            float windSpeed = CloudRegimes.WindSpeed(in current, s.WindStrength);
            // While the console holds the wind, wind state is frozen but still published below.
            if (!WeatherDiagnostics.CloudWindHold)
                _wind.Step(Time.deltaTime, s.WindX, s.WindZ, windSpeed);
            WeatherDiagnostics.CloudWind = new Vector4(_wind.DirectionX, _wind.DirectionZ, _wind.Speed * 3f, (float)_wind.Travel);

            // Falls back to a water level of 30 when the zone system is missing; every world
            // height below is measured from it.
            float water = ZoneSystem.instance != null ? ZoneSystem.instance.m_waterLevel : 30f;
            Camera camera = _pipeline.Camera;

            // The weather the forecast brings next, built the same way.
            bool haveForecast = _forecast.TryNext(out EnvDescriptor next, out long period, out long periodLength, out double forecastTime);
            // Without a forecast the next regime equals the current one and the next parameters
            // stay default.
            CloudRegime nextRegime = regime;
            CloudParams nextParams = default(CloudParams);
            if (haveForecast)
            {
                // The day of the next period is its start time divided by the day length. Example:
                // period 9, period length 1200 and day length 2400 give 10 × 1200 / 2400 = day 5.
                int nextDay = EnvMan.instance != null && EnvMan.instance.m_dayLengthSec > 0L
                    ? (int)((period + 1L) * periodLength / EnvMan.instance.m_dayLengthSec)
                    : s.Day;
                DayVariation nextVariation = DayVariations.For(s.WorldSeed, nextDay, next.Name);
                nextRegime = CloudRegimes.Classify(next.Name, WeatherBlend.RainOf(in next), WeatherBlend.SnowOf(in next), next.FogDensity, in nextVariation, biome, WeatherBlend.LightningOf(in next), next.SnowBuildup);
                SkyLook nextLook = Look(s.WorldSeed, period + 1L, next.Name);
                // The next weather's drift scales are fixed at 1 and its variant is discarded.
                nextParams = Build(nextRegime, in nextVariation, in nextLook, biome, microDetails, next.Name, out _, 1f, 1f);
            }

            float lead = WeatherDiagnostics.FrontLeadOverride ?? _cfg.FrontLeadSeconds.Value;
            current = _blender.Current;
            // A true result means the front has handed over to the new weather. The blender is
            // restarted on the new target and the layer is seeded from the last shown altitude, so
            // the layer eases from what was on screen.
            if (_front.Tick(WeatherForecast.SecondsToChange(forecastTime, periodLength), lead,
                    haveForecast && !WeatherDiagnostics.CloudRegimeOverride.HasValue,
                    regime, nextRegime, in nextParams, period, Time.deltaTime, in current))
            {
                _blender.Reset();
                _blender.Step(in target, Time.deltaTime);
                _layer.Seed(_shownBottom, _shownRange);
            }
            FrontState front = _front.State;
            bool fronting = _front.Fronting;
            bool passing = _front.Passing;
            current = _blender.Current;
            // Parameters beyond the front edge, derived from the current blended ones; the map
            // shades between these and the current ones across the edge.
            CloudParams beyond = _front.BeyondEdge(in current);

            float parallax = Mathf.Clamp01(_cfg.CloudParallax.Value);
            Vector3 cameraPos = camera != null ? camera.transform.position : Vector3.zero;
            Vector3 eye = CameraClouds.CloudEye(cameraPos, parallax);
            // The map centre follows the eye and half of the wind offset, so wind drift alone can
            // carry the player past CoverStep.
            float mapX = eye.x + _wind.OffsetX * 0.5f;
            float mapZ = eye.z + _wind.OffsetZ * 0.5f;
            // Precipitation clamped to [0, 1] times the deck's rain share, then adjusted for the
            // veil. Rain 0.8 with a rain deck of 0.5 gives 0.4 before the veil.
            float rainCover = CloudParams.RainCoverUnderVeil(
                Mathf.Clamp01(s.Rain + s.SnowFall) * Mathf.Clamp01(_blender.Current.RainDeck),
                _blender.Current.Veil);
            float moveX = mapX - _coverX;
            float moveZ = mapZ - _coverZ;
            Vector2 coverRadii = new Vector2(3000f, 6000f);
            // Rain cover forces a redraw when the player moves more than CoverStep while it is on,
            // when it changes by more than 0.001, and once when it drops to zero after having been
            // drawn.
            if ((rainCover > 0f && moveX * moveX + moveZ * moveZ > CoverStep * CoverStep)
                || Mathf.Abs(rainCover - _coverDrawn) > 0.001f
                || (rainCover <= 0f && _coverDrawn > 0f))
                redraw = true;

            // Freezing needs a first draw, since the stored phases are meaningless before one.
            bool frozen = WeatherDiagnostics.CloudEvolveFreeze && _evolveDrawn >= 0f;
            float evolve = frozen ? _evolveDrawn : EvolvePhase(1d);
            float evolveFine = frozen ? _evolveFineDrawn : EvolvePhase(1.7);
            // A phase change above 2e-05 redraws; at rate 1 this happens about every 0.00013 world
            // days.
            if (Mathf.Abs(evolve - _evolveDrawn) > 2e-05f)
                redraw = true;

            // A passing front moves away from the wind, an arriving one with it.
            float frontDirX = passing ? -_wind.DirectionX : _wind.DirectionX;
            float frontDirZ = passing ? -_wind.DirectionZ : _wind.DirectionZ;
            // A dot product below 0.99995 means the front direction turned by more than about 0.57
            // degrees since the last draw.
            if (fronting != _frontDrawn
                || (fronting && (front.Stage != _frontStageDrawn
                    || Mathf.Abs(front.Edge - _frontEdgeDrawn) >= FrontStep
                    || Mathf.Abs(front.Strength - _frontStrengthDrawn) >= 0.005f
                    || frontDirX * _frontDirXDrawn + frontDirZ * _frontDirZDrawn < 0.99995f)))
                redraw = true;

            // Everything the redraw tests read is stored here, so the next frame measures its
            // changes from this draw.
            if (redraw)
            {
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
                var input = new WeatherMapInput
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
                    CoverInner = coverRadii.x,
                    CoverOuter = coverRadii.y,
                    Evolve = evolve,
                    EvolveFine = evolveFine,
                };
                _map.Render(in input);
            }

            // The drawn parameters are the blended ones with the layer ease's altitude, then
            // reshaped by the front.
            CloudParams drawn = _blender.Current;
            drawn.BottomAltitude = _layer.Bottom;
            drawn.AltitudeRange = _layer.Range;
            drawn = _front.Model(in drawn);
            // Recorded after the front model and before the deck and preset knobs; these are the
            // values that seed the layer on the next swap.
            _shownBottom = drawn.BottomAltitude;
            _shownRange = drawn.AltitudeRange;
            WeatherDiagnostics.CloudLayer = new Vector2(drawn.BottomAltitude, drawn.AltitudeRange);
            // -1 marks a deck knob as unset.
            CloudLook.ApplyDeck(ref drawn,
                WeatherDiagnostics.SkyDeckShape.GetValueOrDefault(-1f),
                WeatherDiagnostics.SkyDeckErosion.GetValueOrDefault(-1f),
                WeatherDiagnostics.SkyDeckDensity.GetValueOrDefault(-1f),
                WeatherDiagnostics.SkyDeckDarkness.GetValueOrDefault(-1f));
            int preset = WeatherDiagnostics.CloudPresetOverride.GetValueOrDefault(-1);
            // Only preset numbers above 0 are applied; -1 and 0 leave the parameters as they are.
            if (preset > 0)
                HdrpPresetModels.Apply(preset, quality.MicroErosion, ref drawn);
            float presetWeight = drawn.PresetWeight;
            // The blended lookup texture is bound only when the preset weight exceeds 0.001;
            // otherwise the shader receives a weight of 0.
            if (presetWeight > 0.001f)
                Shader.SetGlobalTexture(PresetLutId, HdrpCloudPresets.Blended(drawn.PresetSparse, drawn.PresetCloudy, drawn.PresetOvercast, drawn.PresetStormy));
            Shader.SetGlobalVector(PresetId, new Vector4(presetWeight > 0.001f ? presetWeight : 0f, 0f, 0f, 0f));

            WeatherDiagnostics.ForecastAvailable = haveForecast;
            // -2 stands for "no forecast", so losing the forecast also republishes the string.
            int forecastCode = haveForecast ? (int)nextRegime : -2;
            if (forecastCode != _forecastShown || (haveForecast && next.Name != _forecastEnvShown))
            {
                _forecastShown = forecastCode;
                _forecastEnvShown = haveForecast ? next.Name : null;
                WeatherDiagnostics.ForecastNext = haveForecast ? string.Format("{0} ({1})", next.Name, nextRegime) : "none";
            }
            if ((int)front.Stage != _stageShown)
            {
                _stageShown = (int)front.Stage;
                WeatherDiagnostics.FrontStage = front.Stage.ToString();
            }
            int frontCode = fronting ? (int)_front.NextRegime : -2;
            if (frontCode != _frontShown)
            {
                _frontShown = frontCode;
                WeatherDiagnostics.FrontWeather = fronting ? _front.NextRegime.ToString() : "none";
            }
            WeatherDiagnostics.FrontEdge = front.Edge;
            WeatherDiagnostics.FrontStrength = front.Strength;

            // Hiding or restoring the game's clouds follows the shown flag on every active frame.
            if (shown)
                _vanilla.Hide();
            else
                _vanilla.Restore();
            // The dome restarts when the environment changes, or when the clouds become shown
            // again after being hidden.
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

            // The sun lights the clouds until it is well below the horizon,
            // then the moon does.
            Vector3 sunDir = new Vector3(s.SkySunDirX, s.SkySunDirY, s.SkySunDirZ);
            bool sunUp = s.SkySunDirY > SunSwapY;
            // Below SunSwapY the light comes from the opposite direction and its strength comes
            // from the moon.
            Vector3 lightDir = sunUp ? sunDir : -sunDir;
            float lightStrength = sunUp
                ? light.Sun * Fade(s.SkySunDirY, SunSwapY, SunFadeY)
                : light.Moon * Fade(s.SkySunDirY, SunSwapY, MoonFadeY);
            // The w component is the camera height above water, kept at 1 m or more.
            Shader.SetGlobalVector(CameraId, new Vector4(eye.x, eye.y, eye.z, Mathf.Max(1f, cameraPos.y - water)));

            float now = Time.time;
            // Fills the strike list with the thunder strikes collected since the last Tick; the
            // list is cleared once the flashes have used it.
            ThunderPatch.Take(_strikes);
            float baseY = water + drawn.BottomAltitude;
            _lightningBaseY = baseY;
            // The thickness uses the deck top share, never less than 0.1. Range 3000 with deck top
            // 0.05 gives 300 m.
            _lightningThickness = drawn.AltitudeRange * Mathf.Max(drawn.DeckTop, 0.1f);
            if (_cfg.StormFlashes.Value)
            {
                if (!LightningExternal)
                {
                    foreach (Vector3 strike in _strikes)
                        _flashes.Strike(now, strike.x, strike.z, baseY, _lightningThickness);
                    // Only the Storm and AshStorm regimes let the planner make storm flashes of
                    // its own.
                    bool storm = regime == CloudRegime.Storm || regime == CloudRegime.AshStorm;
                    _flashes.Tick(now, s.WorldSeed, s.WorldSeconds, storm, cameraPos.x, cameraPos.z, baseY, _lightningThickness);
                }
                else
                {
                    _flashes.Tick(now, s.WorldSeed, s.WorldSeconds, false, cameraPos.x, cameraPos.z, baseY, _lightningThickness);
                }
            }
            else
            {
                // With storm flashes off the planner is reset each frame, so no flash starts or
                // stays lit.
                _flashes.Reset();
            }
            _strikes.Clear();
            // Each newly started flash is raised once as an event with its duration from
            // FlashShape, and then counted in the diagnostics.
            _flashes.TakeStarted(_flashStarted);
            foreach (Flash flash in _flashStarted)
            {
                StormFlashes.Raise(new StormFlash
                {
                    Position = new Vector3(flash.X, flash.Y, flash.Z),
                    Radius = flash.Radius,
                    Peak = flash.Peak,
                    Duration = FlashShape.Duration(in flash),
                    Strokes = flash.Strokes,
                    Source = (StormFlashSource)flash.Source,
                });
            }
            WeatherDiagnostics.FlashesStarted += _flashStarted.Count;
            _flashStarted.Clear();

            // Returns how many of the two slots were filled, brightest first, with their
            // brightness in the matching slots.
            int lit = _flashes.Brightest(now, _lit, _litBrightness);
            Vector4? hold = WeatherDiagnostics.FlashHold;
            // A held console flash takes the first slot with a 2500 m radius and counts as the
            // only lit flash.
            if (hold.HasValue)
            {
                Vector4 held = hold.Value;
                lit = 1;
                _lit[0] = new Flash { X = held.x, Y = held.y, Z = held.z, Radius = 2500f };
                _litBrightness[0] = held.w;
            }
            for (int i = 0; i < 2; i++)
            {
                bool on = i < lit;
                float strength = on ? _litBrightness[i] * FlashPeak : 0f;
                // Flash positions are moved into the eye's frame horizontally. A flash at x = 1000
                // with the camera at 400 and the eye at 0 is sent at x = 600, while its height
                // stays in world space.
                _flashPos[i] = on
                    ? new Vector4(_lit[i].X - cameraPos.x + eye.x, _lit[i].Y, _lit[i].Z - cameraPos.z + eye.z, _lit[i].Radius)
                    : Vector4.zero;
                // Unlit slots get zero light, so a stale position has no effect in the shader.
                _flashLight[i] = new Vector4(FlashColor.x * strength, FlashColor.y * strength, FlashColor.z * strength, 0f);
            }
            Shader.SetGlobalVectorArray(FlashId, _flashPos);
            Shader.SetGlobalVectorArray(FlashLightId, _flashLight);
            Shader.SetGlobalVector(FlashInfoId, new Vector4(lit, 0f, 0f, 0f));
            // Unscaled time, so pausing or slowing game time doesn't age the last flash.
            if (lit > 0)
                LastFlashLit = Time.unscaledTime;
            WeatherDiagnostics.FlashesLit = lit;

            // The fade values depend on the camera height above water; without a camera, height 0
            // is used.
            CloudParams.FadeIn(drawn.BottomAltitude, drawn.AltitudeRange, camera != null ? cameraPos.y - water : 0f, out float fadeIn, out float fadeEdge);
            float innerRadius = PlanetRadius + drawn.BottomAltitude;
            float outerRadius = innerRadius + drawn.AltitudeRange;
            Shader.SetGlobalVector(RadiiId, new Vector4(innerRadius, outerRadius, PlanetRadius, 0f));
            // The third component is an eighth of the layer thickness: 3000 m gives 375 m.
            Shader.SetGlobalVector(StepsId, new Vector4(quality.PrimarySteps, quality.LightSteps, drawn.AltitudeRange / 8f, fadeIn));
            Shader.SetGlobalVector(WindId, new Vector4(_wind.OffsetX, _wind.OffsetZ, _wind.DirectionX, _wind.DirectionZ));
            Shader.SetGlobalVector(WindSpeedsId, new Vector4(0.5f, 1f, 0.25f, WeatherDiagnostics.CloudAltitudeDistortion.GetValueOrDefault(0.0625f)));
            Shader.SetGlobalVector(VerticalId, new Vector4(_wind.VerticalShape, _wind.VerticalErosion, fadeEdge, 128000f));
            // The density sent is twice its square: 0.8 gives 1.28. Showing only the extra layers
            // sends 0, so the main deck vanishes.
            Shader.SetGlobalVector(ModelId, new Vector4(
                WeatherDiagnostics.ExtraLayersOnly ? 0f : drawn.DensityMultiplier * drawn.DensityMultiplier * 2f,
                drawn.ShapeFactor, drawn.ShapeScale, drawn.ErosionFactor));
            Shader.SetGlobalVector(Model2Id, new Vector4(drawn.ErosionScale, drawn.MicroErosionFactor, drawn.MicroErosionScale, 0.1f));
            // A multi-scattering setting of 0.5 gives 1 − 0.475 = 0.525. Micro erosion is on only
            // when the quality allows it and the console hasn't turned it off.
            Shader.SetGlobalVector(LightId, new Vector4(
                1f - WeatherDiagnostics.CloudMultiScattering.GetValueOrDefault(0.5f) * 0.95f,
                0.25f,
                quality.MicroErosion && !WeatherDiagnostics.CloudMicroErosionOff ? 1f : 0f,
                drawn.Overcast));
            Shader.SetGlobalVector(LightDirId, new Vector4(lightDir.x, lightDir.y, lightDir.z, lightStrength));
            Shader.SetGlobalVector(ShadeId, new Vector4(drawn.Darkness, 0f, 0f, 0f));
            SetExtraCloudLayers(in drawn, s.SkySunDirY, _cfg.ExtraCloudLayers.Value);

            if (WeatherDiagnostics.CloudGameFloor.HasValue)
                drawn.GameFloor = WeatherDiagnostics.CloudGameFloor.Value;
            // The share scale is divided by SettingsAtDefaults, floored at 0.001 so the division
            // stays finite.
            CloudLookValues values = CloudLook.For(in drawn, BrightnessMatch, 2f,
                WeatherDiagnostics.CloudMinAgainstGame.GetValueOrDefault(0.3f),
                WeatherDiagnostics.CloudShareScale.GetValueOrDefault(1f) / Math.Max(SettingsAtDefaults, 0.001f));
            // The fade eases toward the new base scale, and the shader gets From, To and Mix to
            // blend both.
            _baseScaleFade.Step(values.BaseScale, Time.deltaTime);
            Shader.SetGlobalVector(LookId, new Vector4(values.BaseBand, values.BaseShape, _baseScaleFade.To, values.BaseErosion));
            Shader.SetGlobalVector(Look2Id, new Vector4(_baseScaleFade.From, _baseScaleFade.Mix, 0f, 0f));

            // Example: bottom 1500, range 3000 and deck top 0.8 give 3.9 km. The veil receives at
            // least 0.3 km.
            float deckTopKm = (drawn.BottomAltitude + drawn.AltitudeRange * Mathf.Clamp01(drawn.DeckTop)) * 0.001f;
            float veil = Mathf.Clamp01(WeatherDiagnostics.SkyVeil ?? drawn.Veil);
            // Without a console value, the veil's brightness is 1 plus any positive veil lift.
            float veilBrightness = WeatherDiagnostics.SkyVeilBrightness ?? (1f + Mathf.Max(0f, drawn.VeilLift));
            Shader.SetGlobalVector(VeilId, new Vector4(veil, veilBrightness, Mathf.Max(0.3f, deckTopKm), WeatherDiagnostics.SkyVeilStructure.GetValueOrDefault(0.7f)));
            Shader.SetGlobalVector(ReliefId, new Vector4(values.ReliefBase, values.ReliefTop, values.ReliefInverseSize, values.ReliefSoftBase));
            float gainScale = WeatherDiagnostics.CloudGainScale ?? _cfg.CloudBrightness.Value;
            // The final gain multiplies the look's gain, the brightness setting or its console
            // override, and the drawn brightness scale; a negative scale counts as 0.
            Shader.SetGlobalVector(GainId, new Vector4(values.Gain * gainScale * Mathf.Max(0f, drawn.BrightnessScale), 0f, 0f, 0f));
            Shader.SetGlobalVector(GlareId, new Vector4(CloudLook.GlareLimit(1f), 0f, 0f, 0f));
            WeatherDiagnostics.CloudGain = values.Gain;
            Shader.SetGlobalVector(TintId, new Vector4(drawn.Tint.R, drawn.Tint.G, drawn.Tint.B, 0f));
            Shader.SetGlobalVector(GlowId, new Vector4(drawn.Glow.R, drawn.Glow.G, drawn.Glow.B, 0f));
            Shader.SetGlobalVector(ShaftsId, new Vector4(
                WeatherDiagnostics.RainShaftsOff ? 0f : WeatherDiagnostics.RainShaftsDensity.GetValueOrDefault(0.00012f), 0f, 0f, 0f));
            Shader.SetGlobalVector(DebugId, new Vector4((float)WeatherDiagnostics.CloudDebugView, (float)WeatherDiagnostics.CongestusBits, 0f, 0f));
            // The second component is the fractional part of wind travel / 3e6, so the cirrus
            // offset always stays in [0, 1).
            Shader.SetGlobalVector(CirrusId, new Vector4(
                WeatherDiagnostics.CirrusOverride ?? drawn.Cirrus,
                (float)(_wind.Travel / 3e6 % 1d),
                drawn.Layer,
                0f));

            // The high layer's map and turn fade together: the map index is
            // the whole part of half the faded value.
            int highMap = SkyLooks.LayerMap(look.HighKind);
            if (highMap < 0)
                highMap = Mathf.FloorToInt(_highTurnFade.To / 2f);
            _highTurnFade.Step(highMap * 2f + look.HighTurn, Time.deltaTime);
            float fromMap = Mathf.Floor(_highTurnFade.From / 2f);
            float toMap = Mathf.Floor(_highTurnFade.To / 2f);
            Shader.SetGlobalVector(HighTurnId, new Vector4(_highTurnFade.From - 2f * fromMap, _highTurnFade.To - 2f * toMap, _highTurnFade.Mix, 0f));
            Shader.SetGlobalVector(HighMapsId, new Vector4(fromMap, toMap, 0f, 0f));

            // Camera pass settings are written every frame before Show, so the pass draws with
            // this frame's quality, light and flash state.
            _camera.Quality = quality;
            _camera.Exposure = exposure;
            _camera.LightDir = lightDir;
            _camera.TraceRepeats = WeatherDiagnostics.CloudTraceRepeats;
            _camera.Parallax = parallax;
            _camera.WaterLevel = water;
            // Flash activity is the first slot's brightness clamped to [0, 1], or 0 with nothing
            // lit.
            _camera.FlashActivity = lit > 0 ? Mathf.Clamp01(_litBrightness[0]) : 0f;
            _camera.Yggdrasil = _yggdrasil;
            _camera.TreeFog = _cfg.YggdrasilFog.Value;
            _camera.TreeAirHaze = _cfg.YggdrasilAirHaze.Value;
            _camera.TreeBehind = _cfg.YggdrasilBehind.Value && !WeatherDiagnostics.YggdrasilBehindCloudsOff;
            WeatherDiagnostics.YggdrasilBehindClouds = _yggdrasil.Count;
            WeatherDiagnostics.YggdrasilDrawn = _yggdrasil.Drawn;
            WeatherDiagnostics.YggdrasilRestores = _yggdrasil.Restores;
            WeatherDiagnostics.YggdrasilSearches = _yggdrasil.Searches;
            _camera.Show(shown);

            if (_dome != null)
            {
                // The dome renders only while the clouds are shown and the console hasn't turned
                // it off; the camera uses it only once it is ready.
                bool domeShown = shown && !WeatherDiagnostics.CloudDomeOff;
                _dome.Show(domeShown);
                if (domeShown)
                    _dome.Render(in quality);
                _camera.DomeReady = domeShown && _dome.Ready;
                WeatherDiagnostics.CloudDomeSize = _dome.Size;
                WeatherDiagnostics.CloudDomeRenders = _dome.Renders;
            }
            if (_shadows != null)
            {
                // Shadows need the shadow setting and the game's directional light; lacking
                // either, the shadow map is released.
                Light sun = EnvMan.instance != null ? EnvMan.instance.m_dirLight : null;
                if (_cfg.CloudShadows.Value && sun != null)
                    _shadows.Apply(sun, in quality, drawn.Overcast, water);
                else
                    _shadows.Release();
                WeatherDiagnostics.CloudShadowsActive = _shadows.Applied;
                WeatherDiagnostics.CloudShadowSize = quality.ShadowSize;
            }
            WeatherDiagnostics.CloudCookie = CookieName();

            // Set only after every pass has its values, so readers never see an active state that
            // is half built.
            Active = true;
            Overcast = drawn.Overcast;
            WeatherDiagnostics.CloudOvercast = drawn.Overcast;
            // The deck value for sky lighting is the larger of rain and veil; in the Mistlands the
            // veil counts as 0.
            SkyLightingPatch.Deck = Math.Max(drawn.Rain, biome == (int)Heightmap.Biome.Mistlands ? 0f : drawn.Veil);
            Storminess = drawn.Storminess;
            WeatherDiagnostics.CloudStorminess = drawn.Storminess;
            WeatherDiagnostics.CloudsActive = true;
            if ((int)regime != _regimeShown)
            {
                _regimeShown = (int)regime;
                WeatherDiagnostics.CloudRegimeName = regime.ToString();
            }
            WeatherDiagnostics.CloudAmounts = new Vector4(drawn.Cumulus, drawn.Altostratus, drawn.Cumulonimbus, drawn.Rain);
            WeatherDiagnostics.CloudMapRenders = _map.Renders;
            WeatherDiagnostics.VanillaCloudsHidden = _vanilla.Hidden;
            // The quality string is rebuilt only on the first frame or when a shown field changes;
            // the map sizes are not compared.
            if (!_haveQualityShown
                || quality.QuarterResolution != _qualityShown.QuarterResolution
                || quality.PrimarySteps != _qualityShown.PrimarySteps
                || quality.LightSteps != _qualityShown.LightSteps
                || quality.MicroErosion != _qualityShown.MicroErosion)
            {
                _qualityShown = quality;
                _haveQualityShown = true;
                WeatherDiagnostics.CloudQualityInUse = string.Format("{0}, {1}/{2} steps{3}",
                    quality.QuarterResolution ? "quarter" : "half",
                    quality.PrimarySteps,
                    quality.LightSteps,
                    quality.MicroErosion ? ", micro erosion" : "");
            }
        }

        /// <summary>
        /// Returns the cached name unless the light's presence or its cookie changed. Otherwise the
        /// name is "no light" without a light, "none" without a cookie, or else the cookie's name.
        /// </summary>
        private string CookieName()
        {
            Light light = EnvMan.instance != null ? EnvMan.instance.m_dirLight : null;
            Texture cookie = light != null ? light.cookie : null;
            if ((light != null) == _cookieLight && cookie == _cookieSeen)
                return _cookieName;
            _cookieLight = light != null;
            _cookieSeen = cookie;
            _cookieName = light == null ? "no light" : cookie != null ? cookie.name : "none";
            return _cookieName;
        }

        /// <summary>
        /// Turns an exception from one teardown step into a logged warning naming the step, so
        /// Disable carries on.
        /// </summary>
        private void Safely(string what, Action action)
        {
            try
            {
                action();
            }
            catch (Exception e)
            {
                _log.Warn("[sky] " + what + " failed while shutting down: " + e.GetType().Name + ": " + e.Message);
            }
        }

        /// <summary>
        /// Property IDs are looked up once per type load; every Tick sends values through these
        /// IDs.
        /// </summary>
        private static readonly int CameraId = Shader.PropertyToID("_WO_CloudCamera");
        /// <summary>
        /// Textures checked by Available and bound by Enable, in the same order as TextureIds.
        /// </summary>
        private static readonly string[] TextureNames =
        {
            "WorleyNoise128RGBA", "WorleyNoise32RGB", "PerlinNoise32RGB", "CloudLutRainAOSoft", "DefaultCloudMap",
            "HighCloudMapA", "HighCloudMapB", "ExtraCloudNoise", "ExtraCloudSwirley64", "CloudBlueNoise64",
        };
        private static readonly int[] TextureIds =
        {
            Shader.PropertyToID("_WO_Worley128"),
            Shader.PropertyToID("_WO_Erosion32"),
            Shader.PropertyToID("_WO_Perlin32"),
            Shader.PropertyToID("_WO_CloudLut"),
            Shader.PropertyToID("_WO_CirrusMap"),
            Shader.PropertyToID("_WO_HighMapA"),
            Shader.PropertyToID("_WO_HighMapB"),
            Shader.PropertyToID("_WO_ExtraCloudNoise"),
            Shader.PropertyToID("_WO_ExtraCloudSwirley"),
            Shader.PropertyToID("_WO_BlueNoise"),
        };
        /// <summary>
        /// Global vector properties written by Tick, SetExtraCloudLayers, ResetLook and Disable.
        /// </summary>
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
        /// <summary>
        /// The flash light colour, scaled by brightness × FlashPeak for each lit slot.
        /// </summary>
        private static readonly Vector3 FlashColor = new Vector3(0.85f, 0.9f, 1f);
    }
}
