using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace WeatherOverhaul;

/// <summary>
/// The coming period's weather, read where the game picks it: the game's weighted choice, re-rolled with the
/// period as seed, the random state restored after. Deterministic per period, so cached per period, biome
/// and the biome storm shares.
/// </summary>
internal sealed class GameForecast
{
	static readonly Func<EnvMan, BiomeSector> GetBiome = Bind<Func<EnvMan, BiomeSector>>("GetBiome");
	static readonly Func<EnvMan, List<EnvEntry>, EnvSetup> Select =
		Bind<Func<EnvMan, List<EnvEntry>, EnvSetup>>("SelectWeightedEnvironment");
	static readonly Func<EnvMan, string> Override = Bind<Func<EnvMan, string>>("GetEnvironmentOverride");

	readonly ILog _log;
	BiomeSector _cachedBiome;
	/// <summary>
	/// No period is long.MinValue and NaN equals nothing, so the first call never hits the cache.
	/// </summary>
	long _cachedPeriod = long.MinValue;
	float _cachedPlains = float.NaN, _cachedSwamp = float.NaN;
	EnvDescriptor _cached;
	bool _cachedOk;
	bool _warned;

	public GameForecast(ILog log) => _log = log;

	/// <summary>The next period's weather, or false where the game's choice can't be read or an override pins it.</summary>
	public bool TryNext(out EnvDescriptor next, out long period, out long duration, out double seconds)
	{
		next = default;
		var env = EnvMan.instance;
		// The diagnostics may stand in for the server's time.
		seconds = WeatherDiagnostics.ForecastTimeOverride
			?? (ZNet.instance != null ? ZNet.instance.GetTimeSeconds() : 0.0);
		duration = env != null ? env.m_environmentDuration : 0L;
		period = WeatherForecast.Period(seconds, duration);
		// A period needs a positive duration.
		if (env == null || duration <= 0 || ZNet.instance == null)
			return false;
		if (GetBiome == null || Select == null || Override == null)
		{
			// Warned once; every later call returns false quietly.
			if (!_warned)
				_log.Warn("[sky] the game's weather choice could not be found; fronts are off and weather " +
					"changes blend over the sky.");
			_warned = true;
			return false;
		}
		// A console or tool override pins the weather for its session: the peek would say an entry the
		// server never picks.
		if (!string.IsNullOrEmpty(Override(env)))
			return false;
		var biome = GetBiome(env);
		// Keyed by period, biome and both storm shares; a changed share rolls again. A failed pick
		// is cached too and not retried within the period.
		if (period == _cachedPeriod && Equals(biome, _cachedBiome)
			&& BiomeStorms.PlainsShare == _cachedPlains && BiomeStorms.SwampShare == _cachedSwamp)
		{
			next = _cached;
			return _cachedOk;
		}
		_cachedPeriod = period;
		_cachedBiome = biome;
		_cachedPlains = BiomeStorms.PlainsShare;
		_cachedSwamp = BiomeStorms.SwampShare;
		// Period + 1 is the coming period, not the current one.
		_cachedOk = Pick(env, biome, period + 1, out _cached);
		next = _cached;
		return _cachedOk;
	}

	static bool Pick(EnvMan env, BiomeSector biome, long period, out EnvDescriptor next)
	{
		next = default;
		// The random state is saved and restored in finally, even on an early return or a throw,
		// so the game's own draws are not shifted by this roll.
		var rng = UnityEngine.Random.state;
		try
		{
			// The game's own seeding for a period's pick.
			UnityEngine.Random.InitState((int)period);
			var list = env.GetAvailableEnvironments(biome);
			if (list == null || list.Count == 0)
				return false;
			var selected = Select(env, list);
			var cam = Utils.GetMainCamera();
			// Without a camera, the weighted pick stands with no region override.
			if (cam != null)
			{
				var p = cam.transform.position;
				bool ashlands = WorldGenerator.IsAshlands(p.x, p.z);
				bool deepnorth = WorldGenerator.IsDeepnorth(p.x, p.z);
				// Later matching entries win, so the last override in the list decides.
				foreach (var entry in list)
				{
					if (entry.m_ashlandsOverride && ashlands)
						selected = entry.m_env;
					if (entry.m_deepnorthOverride && deepnorth)
						selected = entry.m_env;
				}
			}
			if (selected == null)
				return false;
			// Storm shares are laid over the game's pick with the world seed, which is why they
			// are part of the cache key.
			next = BiomeStorms.Apply(ZNet.World?.m_seed ?? 0, period, (int)biome.Biome, WeatherStateSource.Describe(selected));
			return true;
		}
		finally
		{
			UnityEngine.Random.state = rng;
		}
	}

	static T Bind<T>(string method) where T : Delegate
	{
		try
		{
			var m = typeof(EnvMan).GetMethod(method, BindingFlags.NonPublic | BindingFlags.Instance);
			return m != null ? AccessTools.MethodDelegate<T>(m, null, true) : null;
		}
		catch (Exception) { return null; }
	}
}
