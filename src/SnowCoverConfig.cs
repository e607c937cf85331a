using BepInEx.Configuration;

namespace WeatherOverhaul;

/// <summary>The snow covering the mountains: Enabled is restart-class (the module builds the
/// systems lazily, so without it enabling the config mid-session would never install them).</summary>
internal sealed class SnowCoverConfig {
    private const string S = "SnowCover";
    public readonly ConfigEntry<bool> Enabled;
    public readonly ConfigEntry<bool> RockCaps;

    /// <summary>
    /// Both settings are read live elsewhere; RockCaps is combined with the hardware tier on each
    /// tick.
    /// </summary>
    public SnowCoverConfig(ConfigFile cfg) {
        Enabled = ConfigLayout.BindListed(cfg, S, "Enabled", true, "Snow lying over the mountains' ground as a layer of its own: rounded over the terrain, thinning out to the native ground at the snow's edge pixel by pixel, cleared where the ground is dug or paved, sparkling in the sun. Off: the game's own snow.");
        RockCaps = ConfigLayout.BindListed(cfg, S, "RockCaps", true, "Snow caps on the mountains' rocks, shaped to each rock's top. Off on the Low profile.");
    }
}
