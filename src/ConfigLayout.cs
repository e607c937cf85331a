using System.Collections.Generic;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;
using BrateRix.Shared;
namespace WeatherOverhaul;

/// <summary>
/// Play order for the settings: within a section, the module a value belongs to shows in that module's
/// own order. The same values the ConfigurationManager displays, since it builds its rows from the file's
/// entry list in this order. The shape lives in BrateRix.Shared.SettingsLayout; this file names the sections and
/// which module a value belongs to. The headings say which part a setting shapes and how to start, and
/// the machine tuning gets its own group with the warning. New settings file themselves: their module's
/// own section, its own position.
/// </summary>
internal static class ConfigLayout
{
	/// <summary>
	/// Forwards to the shared layout, which owns the ordering.
	/// </summary>
	internal static void Group(string section, string title) => Layout.Group(section, title);

	/// <summary>Bind with the order the entry takes from the file below (BrateRix.Shared.SettingsLayout).</summary>
	internal static ConfigEntry<T> BindListed<T>(this ConfigFile cfg, string section, string key,
		T value, string description) => Layout.Bind(cfg, section, key, value, description);

	/// <summary>
	/// Overload for descriptions that carry a value range or manager attributes.
	/// </summary>
	internal static ConfigEntry<T> BindListed<T>(this ConfigFile cfg, string section, string key,
		T value, ConfigDescription description) => Layout.Bind(cfg, section, key, value, description);

	/// <summary>Words under which the game's manager groups a setting (BrateRix.Shared.SettingsLayout).</summary>
	internal static IReadOnlyDictionary<ConfigDefinition, string> Saved(ConfigFile cfg)
		=> AccessTools.Property(typeof(ConfigFile), "OrphanedEntries")?.GetValue(cfg)
			as Dictionary<ConfigDefinition, string> ?? new Dictionary<ConfigDefinition, string>();

	internal static string Category(string section) => Layout.Category(section);
	internal static string Words(string key) => SettingsLayout.Words(key);

	/// <summary>
	/// This array's order is the order of the sections; the layout takes the same array, so a new
	/// section goes here.
	/// </summary>
	internal static readonly string[] Sections = new[]
	{
		"General", "Sky", "Air", "Lighting", "Lightning", "Precipitation", "WetSurfaces", "SnowCover",
		"Puddles", "Fireflies",
	};

	/// <summary>
	/// Keys in Machine and Auto are written "Section/Key" and must match the bound section and key
	/// exactly, or the entry is silently left out. A key may sit in both sets, as Air/FogSlices and
	/// Sky/SkyViewSteps do.
	/// </summary>
	static readonly SettingsLayout Layout = new()
	{
		Sections = Sections,
		Within = new[]
		{
			("Sky types", "Sky"), ("Lighting", "Sky"), ("Lightning", "Sky"), ("Fireflies", "Air"),
			("WetSurfaces", "Precipitation"), ("SnowCover", "Precipitation"),
		},
		Machine = new HashSet<string>
		{
			"General/Profile", "Sky/DomeResolution", "Sky/ShadowResolution", "Air/FogSlices",
			"Sky/SkyViewSteps", "Sky/CloudSteps", "Puddles/ReflectionSteps", "Sky/MoonPhaseKeys",
			"Sky/MoonPhaseKeyPrefix",
		},
		Auto = new HashSet<string>
		{
			"Air/ShaftDay", "Air/ShaftPlaces", "Air/FogDistance", "Air/FogSlices", "Sky/SkyViewSteps",
			"Sky/CloudSteps", "Sky/DomeResolution", "Sky/ShadowResolution", "Puddles/ReflectionSteps",
		},
	};

}
