/*
 * Binds the Wet Surfaces settings in one config section: three on/off gates and three ranged
 * numbers. The acceptable ranges hold Strength to 0.25–1.5, WetSeconds to 5–300 and DryMinutes to
 * 0.5–30. The module reads each entry's Value every tick, so a change takes effect without
 * rebuilding anything.
 */
using BepInEx.Configuration;

namespace WeatherOverhaul;

/// Wet Surfaces' gates.
internal sealed class WetSurfacesConfig
{
	/// <summary>
	/// The section name shared by every entry below.
	/// </summary>
	private const string S = "WetSurfaces";

	public readonly ConfigEntry<bool> Enabled;
	public readonly ConfigEntry<bool> Streaks;
	public readonly ConfigEntry<bool> Drips;
	public readonly ConfigEntry<float> Strength;
	public readonly ConfigEntry<float> WetSeconds;
	public readonly ConfigEntry<float> DryMinutes;

	public WetSurfacesConfig(ConfigFile cfg)
	{
		Enabled = ConfigLayout.BindListed(cfg, S, "Enabled", true, "Rain wets the world: ground, rocks and buildings under open sky darken by what they are made of and gleam while it rains; the gleam goes soon after the rain, the darkness slowly, in patches. Places with a roof over them stay dry. Needs the game's deferred rendering. Off: the game's own look.");
		Streaks = ConfigLayout.BindListed(cfg, S, "Streaks", true, "Walls under open sky wet in long streaks where the water runs down them, with thin rivulets in the rain; the streaks dry last. Off: walls wet evenly and less.");
		Drips = ConfigLayout.BindListed(cfg, S, "Drips", true, "Water drips from the edges of built roofs while it rains and stops within a minute after it.");
		Strength = ConfigLayout.BindListed(cfg, S, "Strength", 1f,
			new ConfigDescription("How dark and glossy wet surfaces get: 1 is the default look, 0.25 a hint, 1.5 soaked.", new AcceptableValueRange<float>(0.25f, 1.5f)));
		// The two timings use different units, seconds here and minutes below, and the module
		// passes both unchanged to its wetness model.
		WetSeconds = ConfigLayout.BindListed(cfg, S, "WetSeconds", 45f,
			new ConfigDescription("Seconds of full rain until everything under the open sky is wet through.", new AcceptableValueRange<float>(5f, 300f)));
		DryMinutes = ConfigLayout.BindListed(cfg, S, "DryMinutes", 5f,
			new ConfigDescription("Minutes after the rain until everything is dry again.", new AcceptableValueRange<float>(0.5f, 30f)));
	}
}
