using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;
using BrateRix.Shared;
using Object = UnityEngine.Object;

namespace WeatherOverhaul;

internal sealed class WeatherStateSource
{
    private readonly ILog _log;
    private readonly LightningConfig _lightning;
    private string _lastEnvironment;
    private EnvSetup _toEnv;
    private bool _toStorms;
    private bool _fromStorms;

    /// <summary>
    /// The -1 and long.MinValue start values mean storms have not been decided yet; Reset puts them
    /// back so the next Build decides again.
    /// </summary>
    private long _toPeriod = long.MinValue;
    private int _toBiome = -1;
    private float _plainsShare = -1, _swampShare = -1;
    private bool _underWater;

    public WeatherStateSource(ILog log, LightningConfig lightning)
    {
        _log = log;
        _lightning = lightning;
    }

    private static readonly int WetId = Shader.PropertyToID("_Wet");
    private static readonly int SunDirId = Shader.PropertyToID("_SunDir");
    private static readonly int SunColorId = Shader.PropertyToID("_SunColor");
    private static readonly int SkyboxSunDirId = Shader.PropertyToID("_SkyboxSunDir");

    private static readonly AccessTools.FieldRef<EnvMan, EnvSetup> PrevEnv = Ref<EnvSetup>("m_prevEnv");
    private static readonly AccessTools.FieldRef<EnvMan, EnvSetup> NextEnv = Ref<EnvSetup>("m_nextEnv");
    private static readonly AccessTools.FieldRef<EnvMan, float> TransitionTimer = Ref<float>("m_transitionTimer");
    private static readonly AccessTools.FieldRef<EnvMan, EnvSetup> CurrentEnv = Ref<EnvSetup>("m_currentEnv");

    private static AccessTools.FieldRef<EnvMan, T> Ref<T>(string field) => GameFields.Ref<EnvMan, T>(field);

    public void Reset()
    {
        _lastEnvironment = null;
        _toEnv = null;
        _toPeriod = long.MinValue;
        _toBiome = -1;
        _toStorms = _fromStorms = false;
        _plainsShare = _swampShare = -1;
        _underWater = false;
        Lightning.Clear();
    }

    // Once under, the camera stays under until it is this far above the liquid level.
    private const float SurfacedMargin = 0.1f;

    private static bool UnderWater(Vector3 camera, bool wasUnder)
    {
        float level = Floating.GetLiquidLevel(camera, 1f, LiquidType.All);
        // A level this low is read as no liquid at the camera, so the camera counts as dry, even
        // just after being under.
        if (level <= -10_000f) return false;
        // Hysteresis, so the flag does not flicker at the surface. With the liquid at 30, the
        // camera goes under below 30 but only comes out at 30.1 or above.
        return camera.y < level + (wasUnder ? SurfacedMargin : 0f);
    }

    /// <summary>What the main menu shows: a clear day under broken clouds, without any player there.</summary>
    public WeatherState BuildMenu()
    {
        // Transition 1 means no blend is in progress. The fixed wind, fog and day fraction give
        // the menu the same look every time.
        var s = new WeatherState
        {
            InWorld = true, HasPlayer = false, MainMenu = true,
            Environment = "Clear", Biome = (int)Heightmap.Biome.Meadows, Transition = 1f,
            Fog = 0.001f, TargetFog = 0.001f, WindX = 1f, WindZ = 0.3f,
            WindStrength = 0.3f, DayFraction = 0.75f,
        };
        var dir = Shader.GetGlobalVector(SunDirId);
        var color = Shader.GetGlobalColor(SunColorId);
        s.SunDirX = dir.x; s.SunDirY = dir.y; s.SunDirZ = dir.z;
        s.SunR = color.r; s.SunG = color.g; s.SunB = color.b;
        var skyDir = Shader.GetGlobalVector(SkyboxSunDirId);
        s.SkySunDirX = skyDir.x; s.SkySunDirY = skyDir.y; s.SkySunDirZ = skyDir.z;
        var variation = DayVariations.For(s.WorldSeed, s.Day, s.Environment);
        // These override the day's own variation, so the menu's cover does not depend on the seed
        // or the day.
        variation.CloudType = 1f; variation.CloudCover = 0.75f;
        s.Variation = variation;
        s.Tune = WeatherTunes.For(CloudRegime.Broken, s.Environment);
        return s;
    }

    /// <summary>Reads the game's weather state and layers this mod's rules on top of it, once per frame.</summary>
    public WeatherState Build(Player player)
    {
        var s = new WeatherState { InWorld = true, HasPlayer = player != null };
        var env = EnvMan.instance;
        if (env == null) return s;

        var current = env.GetCurrentEnvironment();
        // Each field reference may be null. A missing one reads as no previous or next weather,
        // which turns blending off.
        var prev = PrevEnv?.Invoke(env);
        var next = NextEnv?.Invoke(env);
        // The weather is taken as forced when the current environment is not the one held in
        // m_currentEnv. If that field could not be reached, nothing counts as forced.
        bool forced = CurrentEnv != null && !ReferenceEquals(current, CurrentEnv.Invoke(env));
        bool blending = WeatherBlend.IsBlending(forced, prev != null, next != null);

        float blend = 1f;
        // The Max keeps a zero duration from dividing by zero. A timer of 3 over a duration of 12
        // gives 0.25 of the way from source to target.
        if (blending && TransitionTimer != null)
            blend = Mathf.Clamp01(TransitionTimer.Invoke(env) / Mathf.Max(env.m_transitionDuration, 0.001f));

        var target = Describe(blending ? next : current);
        var source = blending ? Describe(prev) : target;

        // · The world, its time and the weather period we are in.
        s.WorldSeed = ZNet.World != null ? ZNet.World.m_seed : 0;
        s.WorldSeconds = ZNet.instance != null ? ZNet.instance.GetTimeSeconds() : 0;
        // The period comes from the world clock and the game's environment duration, so every
        // player in the same world at the same time gets the same period.
        s.Period = WeatherForecast.Period(s.WorldSeconds, env.m_environmentDuration);
        s.Biome = (int)env.GetCurrentBiome();

        // · How many periods of the Plains and the Swamp bring storms.
        BiomeStorms.PlainsShare = _lightning.PlainsStorms.Value;
        BiomeStorms.SwampShare = _lightning.SwampStorms.Value;

        // Whether the weather we are heading for storms is decided again whenever the weather, the
        // period, the biome or a storm share changes; a forced weather never gets extra storms.
        var toward = blending ? next : current;
        if (!ReferenceEquals(toward, _toEnv) || s.Period != _toPeriod || s.Biome != _toBiome ||
            BiomeStorms.PlainsShare != _plainsShare || BiomeStorms.SwampShare != _swampShare)
        {
            _plainsShare = BiomeStorms.PlainsShare;
            _swampShare = BiomeStorms.SwampShare;
            // This must run before _toStorms is overwritten. It keeps the storms of the weather
            // being left so that its fade-out can still flash. A change of period or biome alone
            // leaves it untouched.
            if (!ReferenceEquals(toward, _toEnv)) _fromStorms = _toEnv != null && _toStorms;
            _toEnv = toward;
            _toPeriod = s.Period;
            _toBiome = s.Biome;
            // Storms are decided again only on the changes tested above, not every frame, so a
            // period's verdict stays fixed.
            _toStorms = !forced && BiomeStorms.Adds(s.WorldSeed, s.Period, s.Biome, target);
            if (_toStorms) _log.Info($"[weather] {target.Name} storms here this period (biome {s.Biome}, period {s.Period})");
        }
        if (_toStorms) target.HasLightning = true;

        // Reassigned after the storms are added, so that without a blend the source carries the
        // same lightning as the target.
        if (!blending) source = target;
        else if (_fromStorms) source.HasLightning = true;   // fading out of storms still flashes the while

        s.Environment = target.Name; s.Forced = forced;

        // · Whether the camera is below the game's liquid level (Floating).
        var camera = Camera.main;
        // With no camera the flag drops to false, which also clears the hysteresis.
        _underWater = camera != null && UnderWater(camera.transform.position, _underWater);
        s.CameraUnderWater = _underWater;

        // · Precipitation, lightning and snow, blended from the weather we leave to the one we head for.
        s.Transition = blend;
        s.Rain = WeatherBlend.Blend(WeatherBlend.RainOf(source), WeatherBlend.RainOf(target), blend);
        s.SnowFall = WeatherBlend.Blend(WeatherBlend.SnowOf(source), WeatherBlend.SnowOf(target), blend);
        s.Snowiness = WeatherBlend.Blend(WeatherBlend.FreezingOf(source), WeatherBlend.FreezingOf(target), blend);

        s.Lightning = WeatherBlend.Blend(WeatherBlend.LightningOf(source), WeatherBlend.LightningOf(target), blend);
        s.SnowBuildup = WeatherBlend.Blend(source.SnowBuildup, target.SnowBuildup, blend);
        s.TargetRain = WeatherBlend.RainOf(target); s.TargetSnowFall = WeatherBlend.SnowOf(target);
        s.TargetLightning = WeatherBlend.LightningOf(target);
        s.TargetSnowBuildup = target.SnowBuildup;
        s.TargetGameClouds = target.GameClouds;
        s.FromEnvironment = source.Name;
        s.FromRain = WeatherBlend.RainOf(source); s.FromSnowFall = WeatherBlend.SnowOf(source);
        s.TargetFog = target.FogDensity;
        // Fog is 0 when the game's fog is off. Otherwise the density from before this mod changed
        // it is used, when EnvManFogPatch has it.
        s.Fog = RenderSettings.fog ? (EnvManFogPatch.Have ? EnvManFogPatch.VanillaDensity : RenderSettings.fogDensity) : 0f;
        s.Wetness = Shader.GetGlobalFloat(WetId);

        s.WindX = env.GetWindDir().x; s.WindZ = env.GetWindDir().z;
        s.WindStrength = env.GetWindIntensity();
        s.DayFraction = env.GetDayFraction();
        s.Day = env.GetDay();

        // · The game's sun for the same moment. The sun colour is the one before this mod's sky
        // lighting replaced it (SkyLightingPatch), when that is known.
        var sun = Shader.GetGlobalVector(SunDirId);
        var sunColor = SkyLightingPatch.HaveSunColorBefore ? SkyLightingPatch.SunColorBefore : Shader.GetGlobalColor(SunColorId);
        s.SunDirX = sun.x; s.SunDirY = sun.y; s.SunDirZ = sun.z;
        s.SunR = sunColor.r; s.SunG = sunColor.g; s.SunB = sunColor.b;
        var sky = Shader.GetGlobalVector(SkyboxSunDirId);
        s.SkySunDirX = sky.x; s.SkySunDirY = sky.y; s.SkySunDirZ = sky.z;

        // · The day's own cloud deck and the cloud mood that goes with these weathers.
        if (player != null)
        {
            var p = player.transform.position;
            s.PlayerX = p.x; s.PlayerY = p.y; s.PlayerZ = p.z;
        }
        s.Variation = DayVariations.For(s.WorldSeed, s.Day, s.Environment);
        var regime = CloudRegime.Fair;
        if (!forced)
        {
            // The Ashlands test needs the player's position. Without a player it is never made,
            // since PlayerX and PlayerZ stay 0.
            int skyBiome = SkyBiomes.Resolve(s.Biome, player != null && WorldGenerator.IsAshlands(s.PlayerX, s.PlayerZ));
            var tune = TuneOf(target, s, skyBiome, out regime);
            // During a blend the tune is lerped from the source weather's to the target's by the
            // same fraction as the rain. A forced weather leaves Tune unset.
            s.Tune = blending ? WeatherTune.Lerp(TuneOf(source, s, skyBiome, out _), tune, blend) : tune;
        }

        // This logs only when the weather's name changes, not every frame.
        if (s.Environment != _lastEnvironment)   // · once per change, carrying enough to explain what the layers did
        {
            _lastEnvironment = s.Environment;
            _log.Info($"[weather] {target.Name}: wet {target.IsWet}, freezing {target.IsFreezing}, snow buildup {target.SnowBuildup:F2}, " +
                      $"particles {target.HasParticles}, game clouds {target.GameClouds:F2} -> rain {WeatherBlend.RainOf(target)}, " +
                      $"snowfall {WeatherBlend.SnowOf(target)}; day {s.Day}, cover {s.Variation.CloudCover:F2}, type {s.Variation.CloudType:F2}, " +
                      $"warmth {s.Variation.SunsetWarmth:F2}, precipitation x{s.Variation.PrecipitationScale:F2}" + (forced ? "" : $"; sky type {regime}"));
        }
        return s;
    }

    /// <summary>One weather's cloud tune: its sky type's plus its own (Weathers), and what the mood named it.</summary>
    private static WeatherTune TuneOf(EnvDescriptor e, WeatherState s, int skyBiome, out CloudRegime regime)
    {
        var variation = DayVariations.For(s.WorldSeed, s.Day, e.Name);
        regime = CloudRegimes.Classify(e.Name, WeatherBlend.RainOf(e), WeatherBlend.SnowOf(e), e.FogDensity,
                                       variation, skyBiome, WeatherBlend.LightningOf(e), e.SnowBuildup, e.GameClouds);
        return WeatherTunes.For(regime, e.Name);
    }

    /// <summary>The game's EnvSetup reduced to what the weather work reads; a missing one is an inert clear day.</summary>
    internal static EnvDescriptor Describe(EnvSetup e) => e == null ? default : new EnvDescriptor
    {
        Name = e.m_name,
        IsWet = e.m_isWet,
        IsFreezing = e.m_isFreezing,
        SnowBuildup = e.m_snowBuildup,
        HasParticles = e.m_psystems is { Length: > 0 },
        HasSnowParticles = NativeSnow.HasSnow(e),
        HasLightning = Throws(e.m_envObject),
        FogDensity = e.m_fogDensityDay, WindMin = e.m_windMin, WindMax = e.m_windMax,
        GameClouds = e.m_rainCloudAlpha,
    };

    // Which environment objects strike: a Thunder anywhere in the hierarchy, looked up once per object.
    private static readonly Dictionary<GameObject, bool> Lightning = new();

    private static bool Throws(GameObject o)
    {
        if (o == null) return false;
        // The lookup includes inactive children and runs once per object. Reset empties the cache
        // so objects from before are not kept.
        if (!Lightning.TryGetValue(o, out bool v)) Lightning[o] = v = o.GetComponentInChildren<Thunder>(true) != null;
        return v;
    }
}

// ───────────────────────────── a player's say: per-weather cloud tuning ─────────────────────────────
/// <summary>
///     The cloud mood a player can have a say in, two levels: per sky type, shared by every weather
///     of it (Types), and on top of that each weather's own setting (Weathers). The one global
///     (BrokenDays) decides how many days of the clear weathers have broken clouds.
/// </summary>
internal sealed class WeatherTuningConfig
{
    private const string CoverKey = "Cloud cover";
    private const string CloudsKey = "Cloud brightness";
    private const string SkyKey = "Sky brightness";
    private const string ViewKey = "Visibility";
    private const string LightKey = "Light";
    private const string TintKey = "Light tint";
    /// <summary>
    /// This order must match the combine list in Page ("add" for cover, "mul" for the rest) and the
    /// fields of Knob.
    /// </summary>
    private static readonly string[] Knobs = { CoverKey, CloudsKey, SkyKey, ViewKey, LightKey, TintKey };

    private sealed class Knob
    {
        public ConfigEntry<float> Cover, Clouds, Sky, View, Light;
        public ConfigEntry<Color> Tint;
        /// <summary>
        /// Read live from the entries, so every Push carries the current values.
        /// </summary>
        public WeatherTune Tune => Of(Cover.Value, Clouds.Value, Sky.Value, View.Value, Light.Value, Tint.Value);
    }

    public const string TypesSection = "Sky types";
    public const string WeathersSection = "Weathers";

    private static readonly (CloudRegime Regime, string Name, string What)[] Types =
    {
        (CloudRegime.Fair, "Fair", "the clear weathers on their fair days, from a clear sky to scattered cumulus"),
        (CloudRegime.Broken, "Broken", "the clear weathers on their broken days (Broken days): cumulus under a thin high layer"),
        (CloudRegime.Fog, "Fog", "foggy weathers without rain or snow"),
        (CloudRegime.Rain, "Rain", "rain without lightning"),
        (CloudRegime.Storm, "Storm", "rain with lightning (the game's thunderstorms and Lightning's storms of the Plains and the Swamp)"),
        (CloudRegime.Snow, "Snow", "snowfall"),
        (CloudRegime.Blizzard, "Blizzard", "snowfall in dense fog"),
        (CloudRegime.PolarClear, "Polar clear", "the Deep North's clear weather (ice crystals from a thin high layer)"),
        (CloudRegime.Ash, "Ash", "the Ashlands' weathers without lightning"),
        (CloudRegime.AshStorm, "Ash storm", "the Ashlands' weathers with lightning"),
    };

    private readonly ConfigFile _cfg;
    private readonly List<(CloudRegime Regime, Knob Knob)> _types = new();
    private readonly Dictionary<string, Knob> _weathers = new(StringComparer.Ordinal);
    private readonly ILog _log;
    public readonly ConfigEntry<float> BrokenDays;
    private EnvMan _seen;
    private int _seenCount = -1;
    private readonly List<string> _worldOrder = new();
    private readonly Dictionary<string, (List<string> Biomes, CloudRegime Mood)> _about = new(StringComparer.Ordinal);

    public WeatherTuningConfig(ConfigFile cfg, ILog log)
    {
        _cfg = cfg; _log = log;
        BrokenDays = cfg.BindListed(TypesSection, "Broken days", 0.5f,
            new ConfigDescription("How many days of the clear weathers have broken clouds (Broken) instead of fair ones (Fair): 0 none, 0.5 half, 1 all. The same days for every player with the same setting.",
                new AcceptableValueRange<float>(0f, 1f)));
        // Sky-type cover adds to a weather's own and the other knobs multiply, so both levels
        // combine.
        foreach (var (regime, name, what) in Types)
            _types.Add((regime, Bind(TypesSection, name, $"{name} ({what})",
                "; a weather's own setting (Weathers) adds to it", "; a weather's own multiplies it")));
        // Weathers saved in the file are bound before the first Push, so their tunes are in force
        // before Discover has run.
        Saved();
        Push();
        // Any change anywhere in the file pushes every tune again.
        cfg.SettingChanged += (_, _) => Push();
    }

    /// <summary>The weathers this world offers settings for: the game's list, the first call and whenever it changes.</summary>
    public void Discover(EnvMan env)
    {
        if (env == null || env.m_biomes == null) return;
        // Discover runs again only for a new EnvMan or a different total of entries. A swap that
        // keeps the count goes unnoticed.
        int count = env.m_biomes.Sum(b => b?.m_environments?.Count ?? 0);
        if (ReferenceEquals(env, _seen) && count == _seenCount) return;
        _seen = env; _seenCount = count;
        var order = new List<string>();
        var biomes = new Dictionary<string, List<string>>(StringComparer.Ordinal);
        foreach (var b in env.m_biomes)
            foreach (var e in b?.m_environments ?? new List<EnvEntry>())
            {
                var name = e?.m_environment;
                // Names that Key empties are skipped, since they could not form a config key.
                if (string.IsNullOrEmpty(name) || Key(name).Length == 0) continue;
                // A name is registered before the override test. A weather only ever forced by the
                // Ashlands or the Deep North is still listed, with no biomes.
                if (!biomes.TryGetValue(name, out var homes)) { biomes[name] = homes = new(); order.Add(name); }
                if (e.m_ashlandsOverride || e.m_deepnorthOverride) continue;   // forced by the Ashlands/Deep North, not by these biomes
                var label = ConfigLayout.Words(b.m_biome.ToString());
                if (!homes.Contains(label)) homes.Add(label);
            }
        _worldOrder.Clear(); _worldOrder.AddRange(order);
        // The base sky type uses a day without variation, so it is the same for every day and
        // seed.
        foreach (var name in order) _about[name] = (biomes[name], BaseOf(env, name, biomes[name]));
        var fresh = order.Where(n => !_weathers.ContainsKey(n)).ToList();
        if (fresh.Count == 0) return;
        BindWeathers(fresh, n => biomes[n].Count > 0
            ? $"{n} (the game's weather in {string.Join(", ", biomes[n])})"
            : $"{n} (the game's weather)");
        // Saving is off inside BindWeathers, so the file is written once here for the whole batch.
        if (_cfg.SaveOnConfigSet) _cfg.Save();
        _log.Info($"[core] per-weather settings for {fresh.Count} weathers: {string.Join(", ", fresh)}");
        Push();
    }

    /// <summary>The sky type a weather reads as on a day without variation, in the first biome that lists it.</summary>
    private static CloudRegime BaseOf(EnvMan env, string name, List<string> biomes)
    {
        // A weather missing from m_environments is described as the default, inert clear day. With
        // no listing biome, the biome is 0.
        var e = WeatherStateSource.Describe(env.m_environments?.FirstOrDefault(v => v != null && v.m_name == name));
        int biome = 0;
        foreach (var b in env.m_biomes)
            if (b?.m_environments != null && b.m_environments.Any(v => v?.m_environment == name)) { biome = (int)b.m_biome; break; }
        return CloudRegimes.Classify(name, WeatherBlend.RainOf(e), WeatherBlend.SnowOf(e), e.FogDensity,
            default, biome, WeatherBlend.LightningOf(e), e.SnowBuildup, e.GameClouds);
    }

    /// <summary>
    ///     The settings page: its section, its items, the knobs and how each combines, the current
    ///     weather, and a way to force one.
    /// </summary>
    internal object[] Page() => new object[]
    {
        WeathersSection, (Func<object[]>)PageItems,
        Knobs, new[] { "add", "mul", "mul", "mul", "mul", "mul" },
        ((Func<string>)(() => EnvMan.instance?.GetCurrentEnvironment()?.m_name)),
        ((Action<string>)(id => { if (EnvMan.instance != null) EnvMan.instance.m_debugEnv = id ?? ""; })),
    };

    internal static string TypeWhat(string name) => Types.FirstOrDefault(t => t.Name == name).What;
    internal List<string> BiomesOf(string name) => _about.TryGetValue(name, out var a) ? a.Biomes : null;

    private static string TypeId(CloudRegime r) => "Sky type: " + Types.First(t => t.Regime == r).Name;

    private object[] PageItems()
    {
        var page = new List<object>();
        foreach (var (regime, name, what) in Types)
            page.Add(new object[] { TypeId(regime), TypesSection, name, what, null, TypesSection, name, false });
        // This puts the world's weathers first, in the game's order, then those known only from
        // the file.
        var names = _worldOrder.Where(_weathers.ContainsKey).ToList();
        names.AddRange(_weathers.Keys.Where(n => !names.Contains(n)));
        foreach (var name in names)
        {
            bool seen = _about.TryGetValue(name, out var about);
            // This is the grouping label. Weathers this world lists under no biome go to
            // "Elsewhere", and weathers only saved go to "Saved weathers".
            string biome = seen && about.Biomes.Count > 0 ? about.Biomes[0] : seen ? "Elsewhere" : "Saved weathers";
            string what = seen && about.Biomes.Count > 0 ? $"the game's weather in {string.Join(", ", about.Biomes)}" : "the game's weather";
            page.Add(new object[] { name, biome, name,
                what, seen ? TypeId(about.Mood) : null,
                WeathersSection, Key(name), true });
        }
        return page.ToArray();
    }

    private Knob Bind(string section, string name, string what, string adds, string times) => new()
    {
        Cover = _cfg.BindListed(section, $"{name} - {CoverKey}", 0f,
            new ConfigDescription($"{what}: more clouds (up to 1: a shut sky) or fewer (down to -1: none); 0 as the weather makes them{adds}.",
                new AcceptableValueRange<float>(-1f, 1f))),
        Clouds = _cfg.BindListed(section, $"{name} - {CloudsKey}", 1f,
            new ConfigDescription($"{what}: the clouds' brightness, times Sky's CloudBrightness (1 as it is){times}.",
                new AcceptableValueRange<float>(0.2f, 3f))),
        Sky = _cfg.BindListed(section, $"{name} - {SkyKey}", 1f,
            new ConfigDescription($"{what}: the sky's brightness by day and by night, times Sky's SkyBrightness and NightBrightness (1 as it is){times}. The land's light follows it only under the clear part of the sky: under a closed deck (rain) it hardly changes, see Light. With the sky on.",
                new AcceptableValueRange<float>(0.2f, 3f))),
        View = _cfg.BindListed(section, $"{name} - {ViewKey}", 1f,
            new ConfigDescription($"{what}: how far one sees, times Air's VisibilityScale (below 1 thicker air, above 1 clearer){times}. With the air on.",
                new AcceptableValueRange<float>(0.1f, 10f))),
        Light = _cfg.BindListed(section, $"{name} - {LightKey}", 1f,
            new ConfigDescription($"{what}: the light on the land, from the sun or the moon and from the whole sky, by day and by night (1 as it is){times}. The sky, the clouds and the fog keep their brightness (Sky brightness, Cloud brightness).",
                new AcceptableValueRange<float>(0.2f, 3f))),
        Tint = _cfg.BindListed(section, $"{name} - {TintKey}", Color.white,
            new ConfigDescription($"{what}: the colour the light on the land is multiplied by (white as it is){times}; the clouds and the fog take on some of it.")),
    };

    private static WeatherTune Of(float cover, float clouds, float sky, float view, float light, Color tint)
        => WeatherTune.Of(cover, clouds, sky, view, light, tint.r, tint.g, tint.b);

    /// <summary>Knobs written on disk: the weathers of them bind now, so their entries are in the file and on their page.</summary>
    private void Saved()
    {
        var names = new List<string>();
        foreach (var (definition, _) in ConfigLayout.Saved(_cfg))
        {
            var name = definition.Section == WeathersSection ? WeatherOf(definition.Key) : null;
            if (name != null && !names.Contains(name)) names.Add(name);
        }
        BindWeathers(names, n => $"{n} (the game's weather)");
    }

    /// <summary>The weather a knob's key belongs to: before Discover has run, settings chosen earlier still read from the file.</summary>
    private static string WeatherOf(string key)
    {
        foreach (var knob in Knobs)
        {
            var suffix = $" - {knob}";
            // The length test keeps a bare suffix from yielding an empty name. "Rain - Light tint"
            // gives "Rain".
            if (key.Length > suffix.Length && key.EndsWith(suffix, StringComparison.Ordinal)) return key.Substring(0, key.Length - suffix.Length);
        }
        return null;
    }

    /// <summary>Puts a weather's settings up for whatever asked: a saved knob, or the shared page's entries before Discover has run.</summary>
    public bool EnsureBound(string section, string key, bool doBind)
    {
        var name = section == WeathersSection ? WeatherOf(key) : null;
        // A name that Key would alter is refused, because its knobs would be bound under a
        // different key than the one asked for.
        if (name == null || Key(name) != name) return false;   // not a weather's knob, or not a name safe for a key
        if (doBind && !_weathers.ContainsKey(name))
        {
            BindWeathers(new List<string> { name }, n => $"{n} (the game's weather)");
            Push();
        }
        return true;
    }

    // SaveOnConfigSet is switched off for the whole of it, not rung by rung: with it on every Bind
    // writes the file and then reads it, so binding a hundred weathers is that many times a file the
    // size of the weathers, and a stall.
    private void BindWeathers(List<string> names, Func<string, string> what)
    {
        if (names.Count == 0) return;
        // The previous setting is restored in finally, so a failing Bind does not leave saving
        // switched off.
        bool saving = _cfg.SaveOnConfigSet;
        _cfg.SaveOnConfigSet = false;
        try
        {
            foreach (var name in names)
                if (!_weathers.ContainsKey(name))
                    _weathers[name] = Bind(WeathersSection, Key(name), what(name),
                        "; adds to its sky type's (Sky types)", "; times its sky type's");
        }
        finally { _cfg.SaveOnConfigSet = saving; }
    }

    /// <summary>Hands the broken-days share and every sky type's and weather's tune to WeatherTunes.</summary>
    private void Push()
    {
        // WeatherTunes.Changed is only signalled when the share really moved, not on every push.
        if (CloudRegimes.BrokenShare != BrokenDays.Value) { CloudRegimes.BrokenShare = BrokenDays.Value; WeatherTunes.Changed(); }
        foreach (var (regime, knob) in _types) WeatherTunes.Set(regime, knob.Tune);
        foreach (var (name, knob) in _weathers) WeatherTunes.Set(name, knob.Tune);
    }

    /// <summary>A weather's name reduced to what is safe inside a config section name.</summary>
    internal static string Key(string name) =>
        new string(name.Where(c => !char.IsControl(c) && c != '=' && c != '\\' && c != '"' && c != '\'' && c != '[' && c != ']').ToArray())
            .Trim();
}

/// <summary>A terrain chunk that changed, and whether its heights did.</summary>
internal readonly struct TerrainChange
{
    /// <summary>The chunk that covers the touched middle, what its mesh is rebuilt from.</summary>
    public readonly Heightmap Chunk;

    /// <summary>The ground's heights changed: the chunk's mesh is dirty, not just its paint.</summary>
    public readonly bool Heights;

    public TerrainChange(Heightmap chunk, bool heights) { Chunk = chunk; Heights = heights; }
}
