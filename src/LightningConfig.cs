/*
 * Binds the lightning settings into the BepInEx config file when the class is constructed, and
 * keeps each bound entry in a readonly field for other code to read.
 */
using BepInEx.Configuration;

namespace WeatherOverhaul {
sealed class LightningConfig {
    /// <summary>
    /// The one section name shared by all three entries, so they appear together in the config
    /// file.
    /// </summary>
    const string S = "Lightning";
    public readonly ConfigEntry<bool> Enabled;
    public readonly ConfigEntry<float> PlainsStorms, SwampStorms;
    public LightningConfig(ConfigFile cfg) {
        Enabled = ConfigLayout.BindListed(cfg, S, "Enabled", true,
            "Our lightning instead of the game's in thunderstorms: bolts to the ground and " +
            "between the clouds and flashes inside them, near and far, lighting the land and " +
            "the clouds, with thunder arriving at the speed of sound. Off: the game's own " +
            "lightning.");
        // Both storm shares are held to 0 through 1 by AcceptableValueRange; 0 turns no rainy
        // weather into storms.
        PlainsStorms = ConfigLayout.BindListed(cfg, S, "PlainsStorms", 0.3f,
            new ConfigDescription("Share of the Plains' rainy weather that turns into " +
            "thunderstorms (the game has none there): storm clouds, lightning and thunder drawn by this mod over the game's own " +
            "rain, its light, fog and gameplay unchanged. 0 none. Players with the same setting see the same storms; without " +
            "the mod they see the rain. The lightning needs Enabled above.",
            new AcceptableValueRange<float>(0f, 1f)));
        SwampStorms = ConfigLayout.BindListed(cfg, S, "SwampStorms", 0.1f,
            new ConfigDescription("Share of the Swamp's rainy weather that turns into " +
            "thunderstorms, as PlainsStorms.", new AcceptableValueRange<float>(0f, 1f)));
    }
}
}
