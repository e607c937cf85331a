using System;
using System.Collections.Generic;
using BepInEx.Configuration;
using UnityEngine;
using BrateRix.Shared;

namespace WeatherOverhaul;

/// <summary>
/// Own defaults moves, and nothing else. A default adopts its new value only where the file still holds
/// the one that left; a value set by hand matches no default and is never touched. The step the file took
/// last lives in a service entry above the lists, hidden from the game's manager.
/// </summary>
internal static class ConfigDefaults
{
	/// <summary>
	/// Raise this with each new step below; files already at it skip every step.
	/// </summary>
	internal const int Version = 6;

	internal static void Adopt(ConfigFile cfg, CoreConfig core, PuddlesConfig puddles, SkyConfig sky,
		AirConfig air, ILog log)
	{
		try
		{
			// Bound with 0 as its default, so a file that never held the entry runs every step.
			var taken = cfg.Bind("General", "DefaultsVersion", 0, new ConfigDescription(
				$"Service: the defaults this file has taken ({Version} in this build). Not a setting.", null,
				new ConfigurationManagerAttributes { Browsable = false }));
			int step = taken.Value;
			var moved = new List<string>();
			// A step runs only if the file is below it and the value still equals the old default.
			if (step < 1
				&& Mathf.Approximately(puddles.Turbidity.Value, 6f))
			{
				puddles.Turbidity.Value = 0.3f;
				moved.Add("puddle turbidity 0.3");
			}
			if (step < 2
				&& Mathf.Approximately(core.NightAmbientBoost.Value, 0.25f))
			{
				core.NightAmbientBoost.Value = 0f;
				moved.Add("night ambient boost 0");
			}
			if (step < 4 && Mathf.Approximately(sky.MainMenuSun.Value, 2.5f))
			{
				sky.MainMenuSun.Value = 3.6f;
				moved.Add($"main menu sun {3.6f}");
			}
			float shafts = air.ShaftStrength.Value;
			// Any strength in (0, 1] counts as the old default; 0, which is off, is kept.
			if (step < 5 && shafts > 0f && shafts <= 1f)
			{
				air.ShaftStrength.Value = 2f;
				moved.Add($"shaft strength {2f}");
			}
			if (step < 6 && Mathf.Approximately(sky.CloudParallax.Value, 0.5f))
			{
				sky.CloudParallax.Value = 1f;
				moved.Add($"cloud parallax {1f}");
			}
			// Written after all steps, so later starts skip them.
			if (step != Version)
				taken.Value = Version;
			if (moved.Count > 0)
				log.Info("[config] new defaults taken where the old ones stood: " + string.Join(", ", moved)
					+ ".");
		}
		catch (Exception e)
		{
			// Values moved before the throw keep their new values.
			log.Warn("[config] could not take the new defaults: " + e.Message);
		}
	}
}
