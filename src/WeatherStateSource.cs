using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace WeatherOverhaul;

// Everything the weather modules read about the world: the in-world state off the game's own
// fields, and the menu's fixed stand-in. Logs the environment on change, so a player can work
// out what the sky is reacting to.
internal sealed class WeatherStateSource
{
    private static readonly HarmonyLib.AccessTools.FieldRef<EnvMan, EnvSetup> PrevEnv = Ref<EnvSetup>("m_prevEnv");
    private static readonly HarmonyLib.AccessTools.FieldRef<EnvMan, EnvSetup> NextEnv = Ref<EnvSetup>("m_nextEnv");
    private static readonly HarmonyLib.AccessTools.FieldRef<EnvMan, float> TransitionTimer = Ref<float>("m_transitionTimer");
    private static readonly HarmonyLib.AccessTools.FieldRef<EnvMan, EnvSetup> CurrentEnv = Ref<EnvSetup>("m_currentEnv");
    private static readonly int WetId = Shader.PropertyToID("_Wet");
    private static readonly int SunDirId = Shader.PropertyToID("_SunDir");
    private static readonly int SunColorId = Shader.PropertyToID("_SunColor");
    private static readonly int SkyboxSunDirId = Shader.PropertyToID("_SkyboxSunDir");
    /// <summary>
    /// Keyed by environment object and only cleared on Reset, so each object's children are
    /// searched once per world.
    /// </summary>
    private static readonly Dictionary<GameObject, bool> Lightning = new Dictionary<GameObject, bool>();

    private readonly ILog _log;
    private readonly LightningConfig _lightning;
    private string _lastEnvironment;
    private EnvSetup _toEnv;
    private bool _toStorms;
    /// <summary>
    /// Kept so that during a blend the state being left keeps its lightning after the target
    /// changes.
    /// </summary>
    private bool _fromStorms; // whether the state the blend is leaving had storms
    // Storms are decided again when the target, the period, the biome or either share changes.
    private long _toPeriod = long.MinValue;
    private int _toBiome = -1;
    /// <summary>
    /// -1 matches no setting, so the first Build reads both shares.
    /// </summary>
    private float _plainsShare = -1f, _swampShare = -1f;
    private bool _underWater; // holds the mark for the surfacing margin

    private const float SurfacedMargin = 0.1f;

    public WeatherStateSource(ILog log, LightningConfig lightning)
    {
        _log = log;
        _lightning = lightning;
    }

    private static AccessTools.FieldRef<EnvMan, T> Ref<T>(string field) => GameFields.Ref<EnvMan, T>(field);

    // A new world must not inherit the last one's storms.
    public void Reset()
    {
        _lastEnvironment = null;
        _toEnv = null;
        _toPeriod = long.MinValue;
        _toBiome = -1;
        _toStorms = _fromStorms = false;
        _plainsShare = _swampShare = -1f;
        _underWater = false;
        Lightning.Clear();
    }

    // Below the liquid surface at the camera; once under, rising needs a small margin clear
    // above it first, so bobbing at the surface doesn't flicker.
    private static bool UnderWater(Vector3 camera, bool wasUnder)
    {
        float level = Floating.GetLiquidLevel(camera, 1f, LiquidType.All);
        // A level this low means no liquid here, counted as above water.
        if (level <= -10000f) return false;
        // Once under, the camera has to rise 0.1 past the surface to count as above, so bobbing at
        // it holds steady.
        return camera.y < level + (wasUnder ? SurfacedMargin : 0f);
    }

    // Fixed stand-ins until a world is entered.
    public WeatherState BuildMenu()
    {
        // InWorld is set even for the menu so the modules run, with MainMenu and no player telling
        // them apart.
        var s = new WeatherState
        {
            InWorld = true, HasPlayer = false, MainMenu = true,
            Environment = "Clear", Biome = (int)Heightmap.Biome.Meadows, Transition = 1f,
            Fog = 0.001f, TargetFog = 0.001f,
            WindX = 1f, WindZ = 0.3f, WindStrength = 0.3f, DayFraction = 0.75f,
        };

        // the sun as the shader globals currently hold it
        var sd = Shader.GetGlobalVector(SunDirId);
        var sc = Shader.GetGlobalColor(SunColorId);
        s.SunDirX = sd.x; s.SunDirY = sd.y; s.SunDirZ = sd.z;
        s.SunR = sc.r; s.SunG = sc.g; s.SunB = sc.b;
        var ssd = Shader.GetGlobalVector(SkyboxSunDirId);
        s.SkySunDirX = ssd.x; s.SkySunDirY = ssd.y; s.SkySunDirZ = ssd.z;

        // WorldSeed and Day stay at their defaults here, so the menu always gets the same
        // variation, before cover and type are fixed over it.
        var v = DayVariations.For(s.WorldSeed, s.Day, s.Environment);
        v.CloudType = 1f;       // fixed for the menu
        v.CloudCover = 0.75f;
        s.Variation = v;
        s.Tune = WeatherTunes.For(CloudRegime.Broken, s.Environment);
        return s;
    }

    // A fresh state from the game's environment, the player and the shader globals.
    public WeatherState Build(Player player)
    {
        var s = new WeatherState
        {
            InWorld = true,
            HasPlayer = player != null,
        };

        var env = EnvMan.instance;
        if (env == null) return s;

        var cur = env.GetCurrentEnvironment();
        var prev = PrevEnv != null ? PrevEnv(env) : null;
        var next = NextEnv != null ? NextEnv(env) : null;
        // A current environment that differs from the game's own is one forced over it.
        bool forced = CurrentEnv != null && !ReferenceEquals(cur, CurrentEnv(env));
        bool blending = WeatherBlend.IsBlending(forced, prev != null, next != null);

        float transition = 1f;
        if (blending && TransitionTimer != null)
        {
            // The duration is kept above 0.001 so a zero duration divides cleanly; the result is
            // clamped to 0..1.
            transition = Mathf.Clamp01(TransitionTimer(env) / Mathf.Max(env.m_transitionDuration, 0.001f));
        }

        var target = Describe(blending ? next : cur);
        var from = blending ? Describe(prev) : target;

        s.WorldSeed = ZNet.World != null ? ZNet.World.m_seed : 0;
        s.WorldSeconds = ZNet.instance != null ? ZNet.instance.GetTimeSeconds() : 0;
        s.Period = WeatherForecast.Period(s.WorldSeconds, env.m_environmentDuration);
        s.Biome = (int)env.GetCurrentBiome();
        BiomeStorms.PlainsShare = _lightning.PlainsStorms.Value;
        BiomeStorms.SwampShare = _lightning.SwampStorms.Value;
        // During a blend storms are decided for the environment being blended toward, otherwise
        // for the current one.
        var streamSubject = blending ? next : cur;
        if (!ReferenceEquals(streamSubject, _toEnv) || s.Period != _toPeriod || s.Biome != _toBiome
            || BiomeStorms.PlainsShare != _plainsShare || BiomeStorms.SwampShare != _swampShare)
        {
            _plainsShare = BiomeStorms.PlainsShare;
            _swampShare = BiomeStorms.SwampShare;
            // A new target carries the storm of the one it replaces into the blend.
            if (!ReferenceEquals(streamSubject, _toEnv)) _fromStorms = _toEnv != null && _toStorms;
            _toEnv = streamSubject;
            _toPeriod = s.Period;
            _toBiome = s.Biome;
            // A forced environment starts no storm of its own.
            _toStorms = !forced && BiomeStorms.Adds(s.WorldSeed, s.Period, s.Biome, in target);
            if (_toStorms)
                _log.Info($"[weather] {target.Name} storms here this period " +
                          $"(biome {s.Biome}, period {s.Period})");
        }
        // A storm added here overrides a target that carries no thunder of its own.
        if (_toStorms) target.HasLightning = true;
        // Outside a blend the source is the target with any added storm; inside, it keeps the
        // storm decided before the target changed.
        if (!blending) from = target; else if (_fromStorms) from.HasLightning = true;

        s.Environment = target.Name;
        s.Forced = forced;

        // whether the camera is under water, with the margin held while it stays under
        var cam = Camera.main;
        // Without a camera the mark resets, so the margin is held only while the camera is seen to
        // stay under.
        _underWater = cam != null && UnderWater(cam.transform.position, _underWater);
        s.CameraUnderWater = _underWater;

        s.Transition = transition;
        s.Rain = WeatherBlend.Blend(WeatherBlend.RainOf(in from), WeatherBlend.RainOf(in target), transition);
        s.SnowFall = WeatherBlend.Blend(WeatherBlend.SnowOf(in from), WeatherBlend.SnowOf(in target), transition);
        s.Snowiness = WeatherBlend.Blend(WeatherBlend.FreezingOf(in from), WeatherBlend.FreezingOf(in target), transition);
        s.Lightning = WeatherBlend.Blend(WeatherBlend.LightningOf(in from), WeatherBlend.LightningOf(in target), transition);
        s.SnowBuildup = WeatherBlend.Blend(from.SnowBuildup, target.SnowBuildup, transition);
        s.TargetRain = WeatherBlend.RainOf(in target);
        s.TargetSnowFall = WeatherBlend.SnowOf(in target);
        s.TargetLightning = WeatherBlend.LightningOf(in target);
        s.TargetSnowBuildup = target.SnowBuildup;
        s.TargetFog = target.FogDensity;
        // EnvMan's own read when the patch is in
        s.Fog = RenderSettings.fog
            ? (EnvManFogPatch.Have ? EnvManFogPatch.VanillaDensity : RenderSettings.fogDensity)
            : 0f;
        s.Wetness = Shader.GetGlobalFloat(WetId);

        Vector3 wind = env.GetWindDir();
        s.WindX = wind.x;
        s.WindZ = wind.z;
        s.WindStrength = env.GetWindIntensity();
        s.DayFraction = env.GetDayFraction();

        s.Day = env.GetDay(); // the day the cloud variation is fixed for
        // the shader's own sun; its colour as it was before the sky's lighting changed it,
        // when that is known
        var sunDir = Shader.GetGlobalVector(SunDirId);
        // The sun colour from before this frame's dimming where the lighting patch saved one, so
        // the modules never read their own dimming back.
        var sunColor = SkyLightingPatch.HaveSunColorBefore ? SkyLightingPatch.SunColorBefore : Shader.GetGlobalColor(SunColorId);
        s.SunDirX = sunDir.x;
        s.SunDirY = sunDir.y;
        s.SunDirZ = sunDir.z;
        s.SunR = sunColor.r;
        s.SunG = sunColor.g;
        s.SunB = sunColor.b;
        var skySunDir = Shader.GetGlobalVector(SkyboxSunDirId);
        s.SkySunDirX = skySunDir.x;
        s.SkySunDirY = skySunDir.y;
        s.SkySunDirZ = skySunDir.z;

        if (player != null)
        {
            var p = player.transform.position;
            s.PlayerX = p.x;
            s.PlayerY = p.y;
            s.PlayerZ = p.z;
        }

        s.Variation = DayVariations.For(s.WorldSeed, s.Day, s.Environment);

        var regime = CloudRegime.Fair;
        // A forced environment keeps the default tune.
        if (!forced)
        {
            int skyBiome = SkyBiomes.Resolve(s.Biome,
                player != null && WorldGenerator.IsAshlands(s.PlayerX, s.PlayerZ));
            var tune = TuneOf(in target, in s, skyBiome, out regime);
            if (blending)
            {
                var fromTune = TuneOf(in from, in s, skyBiome, out _);
                // Blended by the same transition fraction as rain and snow.
                tune = WeatherTune.Lerp(in fromTune, in tune, transition);
            }
            s.Tune = tune;
        }

        // Logged only when the name changes, not every frame.
        if (s.Environment != _lastEnvironment)
        {
            _lastEnvironment = s.Environment;
            _log.Info($"[weather] {target.Name}: wet {target.IsWet}, freezing {target.IsFreezing}, " +
                      $"snow buildup {target.SnowBuildup:F2}, particles {target.HasParticles} -> rain {WeatherBlend.RainOf(in target)}, " +
                      $"snowfall {WeatherBlend.SnowOf(in target)}; day {s.Day}, cover {s.Variation.CloudCover:F2}, type {s.Variation.CloudType:F2}, " +
                      $"warmth {s.Variation.SunsetWarmth:F2}, precipitation x{s.Variation.PrecipitationScale:F2}" +
                      (forced ? "" : $"; sky type {regime}"));
        }

        return s;
    }

    // One environment's answer: its cloud regime, classified off the descriptor, and the tune
    // that regime gives.
    private static WeatherTune TuneOf(in EnvDescriptor e, in WeatherState s, int skyBiome, out CloudRegime regime)
    {
        var v = DayVariations.For(s.WorldSeed, s.Day, e.Name);
        regime = CloudRegimes.Classify(e.Name, WeatherBlend.RainOf(in e), WeatherBlend.SnowOf(in e),
            e.FogDensity, in v, skyBiome, WeatherBlend.LightningOf(in e), e.SnowBuildup);
        return WeatherTunes.For(regime, e.Name);
    }

    // What the weather modules read off an environment setup, in one place.
    internal static EnvDescriptor Describe(EnvSetup e)
    {
        // A null setup describes as the default: no name, no rain, no lightning.
        if (e == null) return default;
        return new EnvDescriptor
        {
            Name = e.m_name,
            IsWet = e.m_isWet,
            IsFreezing = e.m_isFreezing,
            SnowBuildup = e.m_snowBuildup,
            HasParticles = e.m_psystems != null && e.m_psystems.Length > 0,
            HasSnowParticles = NativeSnow.HasSnow(e),
            HasLightning = Throws(e.m_envObject),
            FogDensity = e.m_fogDensityDay,
            WindMin = e.m_windMin,
            WindMax = e.m_windMax,
        };
    }

    // Whether an environment object carries the game's thunder, cached per object.
    private static bool Throws(GameObject o)
    {
        if (o == null) return false;
        // The thunder search includes inactive children.
        if (!Lightning.TryGetValue(o, out var found))
            Lightning[o] = found = o.GetComponentInChildren<Thunder>(true) != null;
        return found;
    }
}
