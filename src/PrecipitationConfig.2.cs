/*
 * Binds the two precipitation switches in the "Precipitation" section. The module reads Enabled as
 * ConfigEnabled, and GroundDrift afresh on every tick.
 */
using UnityEngine;

namespace WeatherOverhaul;

internal sealed class PrecipitationConfig
{
    /// <summary>
    /// The section name shared by both entries.
    /// </summary>
    private const string S = "Precipitation";
    public readonly BepInEx.Configuration.ConfigEntry<bool> Enabled;
    public readonly BepInEx.Configuration.ConfigEntry<bool> GroundDrift;

    public PrecipitationConfig(BepInEx.Configuration.ConfigFile cfg)
    {
        Enabled = ConfigLayout.BindListed(cfg, S, "Enabled", true,
            "Our falling snow instead of the game's: soft irregular flakes around you, as dense as the " +
            "game's weather, carried by the wind, stopped by roofs, rock and the sea. The blizzard's own " +
            "haze stays. Off: the game's snow.");
        GroundDrift = ConfigLayout.BindListed(cfg, S, "GroundDrift", true,
            "Snow carried along the ground by strong wind while it snows: fine grains and a low drifting " +
            "veil in patches that move with the wind. Off on the Low profile.");
    }
}
