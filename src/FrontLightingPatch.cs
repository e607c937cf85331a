using System;
using System.Reflection;
using HarmonyLib;

namespace WeatherOverhaul;

/// <summary>
/// Under a coming front, the game's lighting blends toward the next weather's environment by the front's
/// share, so the light crosses as the sky fills instead of jumping at the weather change.
/// </summary>
internal static class FrontLightingPatch
{
	/// <summary>
	/// Bound once by name; null where the game lacks the method, after which Apply logs one warning
	/// and stays off.
	/// </summary>
	static readonly Func<EnvMan, string, EnvSetup> GetEnv = Bind<Func<EnvMan, string, EnvSetup>>("GetEnv", typeof(string));
	static readonly Func<EnvMan, EnvSetup, EnvSetup, float, EnvSetup> Interpolate =
		Bind<Func<EnvMan, EnvSetup, EnvSetup, float, EnvSetup>>("InterpolateEnvironment", typeof(EnvSetup), typeof(EnvSetup), typeof(float));

	/// <summary>The weather a running front is heading for.</summary>
	internal static string Toward;
	/// <summary>The toward weather's share of the blend.</summary>
	internal static float Share;
	/// <summary>Below this share the blend makes no visible difference.</summary>
	const float Floor = 0.5f / 256f;
	internal static ILog Log;
	static bool _failed;

	// The last blended pair is kept: the blend is a pure function of its two inputs and the share.
	static EnvSetup _from, _to, _blended;
	static float _share;

	static T Bind<T>(string method, params Type[] args) where T : Delegate
	{
		try
		{
			var m = typeof(EnvMan).GetMethod(method, BindingFlags.NonPublic | BindingFlags.Instance, null, args, null);
			return m != null ? AccessTools.MethodDelegate<T>(m, null, true) : null;
		}
		catch (Exception) { return null; }
	}

	internal static void Apply(EnvMan man, ref EnvSetup env)
	{
		// Each early return leaves the game's environment untouched.
		if (_failed || env == null || Share < Floor || string.IsNullOrEmpty(Toward)
			|| WeatherDiagnostics.FrontLightOff)
			return;
		try
		{
			if (GetEnv == null || Interpolate == null)
			{
				_failed = true;
				Log?.Warn("[lighting] the game's weather blend was not found: the light keeps the game's " +
					"weather under a coming front");
				return;
			}
			var toward = GetEnv(man, Toward);
			// Heading for the current weather: nothing to blend.
			if (toward == null || toward == env)
				return;
			// Capped at 1, so the blend never goes past the toward weather.
			float share = Math.Min(1f, Share);
			// Blended anew only when a weather changes or the share moves by at least Floor, about
			// 0.002; a slowly rising share reuses the cached blend over several frames.
			if (env != _from || toward != _to || Math.Abs(share - _share) >= Floor)
			{
				var blended = Interpolate(man, env, toward, share);
				// The current weather keeps its name, cold, darkness and ambient sound
				blended.m_name = env.m_name;
				blended.m_isFreezing = env.m_isFreezing;
				blended.m_isFreezingAtNight = env.m_isFreezingAtNight;
				blended.m_isCold = env.m_isCold;
				blended.m_isColdAtNight = env.m_isColdAtNight;
				blended.m_alwaysDark = env.m_alwaysDark;
				blended.m_ambientLoop = env.m_ambientLoop;
				blended.m_ambientVol = env.m_ambientVol;
				// The cache keys are stored only after a blend succeeds.
				_from = env;
				_to = toward;
				_share = share;
				_blended = blended;
			}
			// Every call in a run gets the same cached instance.
			env = _blended;
		}
		catch (Exception e)
		{
			// Log, and off: one throw would otherwise land on every frame update
			_failed = true;
			Log?.Error("[lighting] the light under a coming front failed and is off until a new world is " +
				$"entered: {e.GetType().Name}: {e.Message}");
		}
	}

	/// <summary>Reset at a world's edge, with the mod's other per-world state.</summary>
	internal static void LeaveWorld()
	{
		Toward = null;
		Share = 0f;
		_blended = null;
		_to = _from = null;
		// The failure flag clears per world; with _from null, the next call blends anew whatever
		// _share holds.
		_failed = false;
	}
}
