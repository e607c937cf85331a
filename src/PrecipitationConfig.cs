/*
 * Binds the precipitation settings to a BepInEx config file, all in one section, each through
 * ConfigLayout.BindListed with its default and the description the player reads.
 */
using BepInEx.Configuration;

namespace WeatherOverhaul;

// The precipitation settings.
internal sealed class PrecipitationConfig
{
    /// <summary>
    /// Section every entry here is filed under; BepInEx looks saved values up by section and key,
    /// so renaming this leaves saved values behind.
    /// </summary>
    const string S = "Precipitation";

    /// <summary>
    /// Each field is set once in the constructor; the entry itself carries the live value.
    /// </summary>
    public readonly ConfigEntry<bool> Enabled, GroundDrift, Rain, RainGlow, FireSteam;
    public readonly ConfigEntry<float> RainIntensity;

    public PrecipitationConfig(ConfigFile cfg)
    {
        // The description makes this the switch for snow, not for all precipitation; rain has its
        // own entry below.
        Enabled = ConfigLayout.BindListed(
            cfg, S, "Enabled", true,
            "Our falling snow instead of the game's: soft irregular flakes around you, as dense as the game's " +
            "weather, carried by the wind, stopped by roofs, rock and the sea. The blizzard's own haze stays. " +
            "Off: the game's snow.");
        GroundDrift = ConfigLayout.BindListed(
            cfg, S, "GroundDrift", true,
            "Snow carried along the ground by strong wind while it snows: fine grains and a low drifting veil in " +
            "patches that move with the wind. Off on the Low profile.");
        Rain = ConfigLayout.BindListed(
            cfg, S, "Rain", true,
            "Our falling rain instead of the game's: thin drops around you and a soft haze of rain further off, as " +
            "dense as the game's weather, slanted by the wind, stopped by roofs, rock and the sea. The game's " +
            "splashes and mist stay. Off: the game's rain.");
        RainGlow = ConfigLayout.BindListed(
            cfg, S, "RainGlow", true,
            "Drops of our rain (and the drips from roofs) near a lamp, torch, brazier or fire take its colour and " +
            "show brighter, most when the light is behind them. The eight lights that matter near you. Off: the " +
            "drops stay lit by the sky alone.");
        FireSteam = ConfigLayout.BindListed(
            cfg, S, "FireSteam", true,
            "Steam rising from a burning fire the rain reaches, and a faint mist round it lit by the flame, while " +
            "it rains and as things dry. Only real flames (fire pits, hearths, braziers, torches), none under a " +
            "roof, none from a lantern. Off: no steam.");
        // The only entry with a range: BepInEx clamps values outside 0.25 to 2 to the nearer end,
        // so 3 is read as 2.
        RainIntensity = ConfigLayout.BindListed(
            cfg, S, "RainIntensity", 1f,
            new ConfigDescription(
                "How dense our rain is against the game's weather: 1 as the weather says, 2 twice as many drops.",
                new AcceptableValueRange<float>(0.25f, 2f)));
    }
}
