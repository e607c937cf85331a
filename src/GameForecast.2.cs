using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using Random = UnityEngine.Random;

namespace WeatherOverhaul;

// What the game will pick for the next environment period, replayed through EnvMan's own
// private choice methods under the period's seed. The result is cached per period, biome
// and storm shares.
internal sealed class GameForecast
{
    private readonly ILog _log;
    private BiomeSector _cachedBiome;
    private EnvDescriptor _cached;
    private bool _cachedOk;
    private bool _warned;
    /// <summary>
    /// MinValue never equals a real period, so the first TryNext always computes.
    /// </summary>
    private long _cachedPeriod = long.MinValue;
    // The storm thresholds the cache is keyed on.
    private float _cachedPlains = float.NaN;
    private float _cachedSwamp = float.NaN;

    private static T Bind<T>(string method) where T : Delegate
    {
        try
        {
            MethodInfo method1 = typeof(EnvMan).GetMethod(method,
                BindingFlags.Instance | BindingFlags.NonPublic);

            // An open-instance delegate over the private method: the EnvMan instance is passed as
            // the first argument.
            return method1 != null ? AccessTools.MethodDelegate<T>(method1, null) : null; // a missing method binds to null
        }
        catch (Exception)
        {
            return null; // an incompatible game version
        }
    }

    /// <summary>
    /// Bound once per type load; a null delegate here makes every TryNext return false.
    /// </summary>
    private static readonly Func<EnvMan, BiomeSector> GetBiome = Bind<Func<EnvMan, BiomeSector>>("GetBiome");
    private static readonly Func<EnvMan, List<EnvEntry>, EnvSetup> Select =
        Bind<Func<EnvMan, List<EnvEntry>, EnvSetup>>("SelectWeightedEnvironment");
    private static readonly Func<EnvMan, string> Override = Bind<Func<EnvMan, string>>("GetEnvironmentOverride");

    public GameForecast(ILog log) => _log = log;

    // The environment the game will pick for the period after the current one. False when
    // the game's choice methods are missing, no world is running, or an environment
    // override is active.
    public bool TryNext(out EnvDescriptor next, out long period, out long duration, out double seconds)
    {
        next = null;
        var envMan = EnvMan.instance;
        // A diagnostic time override replaces the server time, so the forecast can be tested at
        // any moment.
        seconds = WeatherDiagnostics.ForecastTimeOverride 
            ?? (ZNet.instance != null ? ZNet.instance.GetTimeSeconds() : 0);
        duration = envMan != null ? envMan.m_environmentDuration : 0;
        period = WeatherForecast.Period(seconds, duration);

        // A zero or negative duration would make Period meaningless, so the forecast gives up
        // before using it.
        if (envMan == null || duration <= 0L || ZNet.instance == null)
            return false;
        if (GetBiome == null || Select == null || Override == null)
        {
            // The warning is logged once per instance, not on every call.
            if (!_warned)
                _log.Warn("[sky] the game's weather choice could not be found; fronts are off and weather changes blend over the sky.");
            _warned = true;
            return false;
        }
        if (!string.IsNullOrEmpty(Override(envMan)))
            return false; // an environment override outranks the forecast
        var biome = GetBiome(envMan);
        // Equals instead of == so a null biome compares without throwing and a value-type biome
        // compares by value.
        if (period == _cachedPeriod && Equals(biome, _cachedBiome)
                                    && BiomeStorms.PlainsShare == _cachedPlains
                                    && BiomeStorms.SwampShare == _cachedSwamp)
        {
            next = _cached;
            return _cachedOk;
        }
        _cachedPeriod = period;
        _cachedBiome = biome;
        _cachedPlains = BiomeStorms.PlainsShare;
        _cachedSwamp = BiomeStorms.SwampShare;
        // The forecast is for the period after the current one, so the seed is period + 1.
        _cachedOk = Pick(envMan, biome, period + 1, out _cached);
        next = _cached;
        return _cachedOk;
    }

    // The game's pick under the period's seed: the environments the biome offers and the
    // weighted draw among them, with the Ashlands and Deep North overrides at the camera's
    // position taking precedence, then the overhaul's storm shares applied.
    private static bool Pick(EnvMan env, BiomeSector biome, long period, out EnvDescriptor next)
    {
        next = null;
        // The random state is borrowed for the draw and restored afterwards.
        var saved = Random.state;
        try
        {
            // Seeding the same way as the game's own draw makes Select return what the game will
            // choose.
            Random.InitState((int)period); // the period truncated to int seeds the draw
            var available = env.GetAvailableEnvironments(biome);
            if (available == null || available.Count == 0)
                return false;
            var queued = Select.Invoke(env, available);
            var main = Utils.GetMainCamera();
            if (main != null)
            {
                var position = main.transform.position;
                var ashlands = WorldGenerator.IsAshlands(position.x, position.z);
                var deepnorth = WorldGenerator.IsDeepnorth(position.x, position.y);
                // Later entries win: if several entries override, the last matching one is queued.
                foreach (var entry in available)
                {
                    if (entry.m_ashlandsOverride && ashlands)
                        queued = entry.m_env;
                    if (entry.m_deepnorthOverride && deepnorth)
                        queued = entry.m_env;
                }
            }
            if (queued == null)
                return false;

            // With no world loaded the seed falls back to 0 for the storm shares.
            next = BiomeStorms.Apply(ZNet.World != null ? ZNet.World.m_seed : 0, period,
                (int)biome.Biome, WeatherStateSource.Describe(queued));
            return true;
        }
        finally
        {
            // Runs even when the draw throws or returns early, so the random state is always
            // restored.
            Random.state = saved;
        }
    }
}
