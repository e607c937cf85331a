/*
 * Binds the General and Lighting settings for the mod as a whole through ConfigLayout.BindListed,
 * which places each entry in the settings layout.
 */
using BepInEx.Configuration;

namespace WeatherOverhaul;

internal sealed class CoreConfig
{
	/// <summary>
	/// The three entries are set once, in the constructor.
	/// </summary>
	public readonly ConfigEntry<bool> Enabled;
	public readonly ConfigEntry<ProfileSetting> Profile;
	public readonly ConfigEntry<float> NightAmbientBoost;

	public CoreConfig(ConfigFile cfg)
	{
		Enabled = cfg.BindListed("General", "Enabled", true,
			"Weather Overhaul as a whole. Off, the game's own weather, sky, fog and light come back, " +
			"the main menu's too, as without the mod; each part's own switch and every setting are kept. " +
			"Changes apply live.");
		// AcceptableValueRange keeps the value between 0 and 1. ConfigDefaults.Adopt moves a file
		// that still holds the old default of 0.25 to 0.
		NightAmbientBoost = cfg.BindListed("Lighting", "NightAmbientBoost", 0f,
			new ConfigDescription(
				"Lighten the ground and objects at night independently of sky brightness. 0 keeps the " +
				"game's ambient light; 1 lifts it to this weather's daytime ambient level. Fades with the " +
				"night and does not affect dungeons. Changes apply live.",
				new AcceptableValueRange<float>(0f, 1f)));
		// General/Profile is one of ConfigLayout's Machine entries, so it shows in the machine
		// tuning group with its warning.
		Profile = cfg.BindListed("General", "Profile", ProfileSetting.Auto,
			"Quality profile. Auto picks one from the video card, memory and processor; Low, Medium, High " +
			"and Ultra force one; Custom behaves like Auto and marks that settings are tuned by hand. A " +
			"module setting at -1 follows the profile; any other value replaces the profile's value for " +
			"that setting only. " +
			"Cost measured at a large base in clear weather (2560x1440, RTX 4070 SUPER): Ultra, all " +
			"modules, about 2.4-3 ms of GPU and 0.6 ms of main thread, most of it the sky's clouds.");
	}
}
