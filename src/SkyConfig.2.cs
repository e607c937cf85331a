/*
 * Binds the sky module's settings to the BepInEx configuration file as read-only ConfigEntry
 * fields that the rest of the module reads. Every entry is created in the constructor through
 * ConfigLayout.BindListed, with a default and either a plain description or a ConfigDescription
 * that carries an acceptable range or list. Booleans switch features on and off, floats set
 * brightnesses, blends and timings, and integers set quality. Each quality range includes -1,
 * which the descriptions call following the profile. The fields are assigned only in the
 * constructor, so an instance must be built from a ConfigFile before any of them is read.
 */
using BepInEx.Configuration;

namespace WeatherOverhaul
{
    /// <summary>
    /// The Sky section of the configuration: the module switch, the
    /// brightnesses, the clouds and the quality settings, where -1 follows
    /// the profile.
    /// </summary>
    internal sealed class SkyConfig
    {
        /// <summary>
        /// The section name shared by every entry. BepInEx keys entries by section and key, so
        /// renaming it leaves values already saved under the old section unread.
        /// </summary>
        private const string S = "Sky";

        public readonly ConfigEntry<bool> Enabled;
        public readonly ConfigEntry<bool> HorizonFog, YggdrasilAirHaze, YggdrasilBehind, MoonPhases, MoonPhaseKeys, MainMenu;
        public readonly ConfigEntry<float> YggdrasilFog, MainMenuSun, SkyBrightness, NightBrightness, VanillaSkyColour, FrontLeadSeconds, CloudParallax, CloudBrightness;
        /// <summary>
        /// Defaults kept as constants beside the entries. SkyBrightness and CloudBrightness bind
        /// these constants, but NightBrightness binds the literal 1f, which equals
        /// NightBrightnessDefault, so changing one needs the same change to the other.
        /// </summary>
        public const float SkyBrightnessDefault = 0.8f, NightBrightnessDefault = 1f, CloudBrightnessDefault = 0.7f;
        /// <summary>
        /// The quality entries, each with a range starting at -1, so the profile sentinel is a
        /// legal value alongside the explicit counts and sizes.
        /// </summary>
        public readonly ConfigEntry<int> SkyViewSteps, CloudSteps, CloudResolution, DomeResolution, ShadowResolution;
        public readonly ConfigEntry<bool> Clouds, CloudShadows, StormFlashes, ExtraCloudLayers;
        public readonly ConfigEntry<int> CloudVariant;
        /// <summary>
        /// HighLayer is limited to a list of allowed strings. MoonPhaseKeyPrefix has no
        /// acceptable-value check, so its readers get whatever string the file holds.
        /// </summary>
        public readonly ConfigEntry<string> HighLayer, MoonPhaseKeyPrefix;

        public SkyConfig(ConfigFile cfg)
        {
            Enabled = ConfigLayout.BindListed(cfg, S, "Enabled", true,
                "Physical sky: the atmosphere scatters sunlight and moonlight into sunrises, blue days, sunsets and twilight; the game's stars, moon and northern lights stay. Turning it off and on again restarts the module after a failure.");
            SkyBrightness = ConfigLayout.BindListed(cfg, S, "SkyBrightness", SkyBrightnessDefault, new ConfigDescription(
                "Brightness of the daylight sky against the game's own sky, and of the light it casts on the land.",
                new AcceptableValueRange<float>(0f, 4f)));
            NightBrightness = ConfigLayout.BindListed(cfg, S, "NightBrightness", 1f, new ConfigDescription(
                "Brightness of the moonlit night sky against the game's own night sky, and of the light it casts on the land (the water mirrors the sky, so the two go together).",
                new AcceptableValueRange<float>(0f, 4f)));
            // A blend weight from 0 to 1 rather than a brightness multiplier like the two entries
            // above, which range up to 4.
            VanillaSkyColour = ConfigLayout.BindListed(cfg, S, "VanillaSkyColour", 1f, new ConfigDescription(
                "How much the sky and the clouds take the game's own sky colour for the biome, weather and time of day (the Mistlands' amber, the Ashlands' red) over the physical sky's gradients: 1 the game's colour, 0 the physical colours.",
                new AcceptableValueRange<float>(0f, 1f)));
            HorizonFog = ConfigLayout.BindListed(cfg, S, "HorizonFog", true,
                "Fade distant land into the colour of the sky at the horizon (the game's fog colour follows the sky). Does nothing while the Air module is on.");
            MoonPhases = ConfigLayout.BindListed(cfg, S, "MoonPhases", true,
                "The moon waxes and wanes over 30 game days, the same for every player, its dark side faintly grey; off, the game's full disk every night. The night's light stays as it is.");
            // The key names in this description are built once, at binding, from
            // MoonCycle.PhaseNames and the literal moon_. That literal matches
            // MoonPhaseKeyPrefix's default.
            MoonPhaseKeys = ConfigLayout.BindListed(cfg, S, "MoonPhaseKeys", true,
                "The moon's phase as a world key, for other mods' scripts (e.g. only at the full moon): one of " + string.Join(", ", System.Array.ConvertAll(MoonCycle.PhaseNames, (string n) => "moon_" + n)) +
                ", from noon to noon, so a night has one. Set by any player with the mod, the server needs nothing. Off, the key last set stays in the world (the game's removekey command takes it away).");
            MoonPhaseKeyPrefix = ConfigLayout.BindListed(cfg, S, "MoonPhaseKeyPrefix", "moon_",
                "The moon's keys' prefix (MoonPhaseKeys): the phase's name follows it. Lower case, no spaces.");
            MainMenu = ConfigLayout.BindListed(cfg, S, "MainMenu", true,
                "The physical sky and the clouds over the main menu's evening too (broken clouds over the Meadows; the sky module alone).");
            MainMenuSun = ConfigLayout.BindListed(cfg, S, "MainMenuSun", 2.5f, new ConfigDescription(
                "The sun's height over the main menu, in degrees: 11 the menu's own evening, higher an afternoon, below 0 the dusk after sunset (with MainMenu).",
                new AcceptableValueRange<float>(-6f, 50f)));
            Clouds = ConfigLayout.BindListed(cfg, S, "Clouds", true,
                "Volumetric clouds instead of the game's flat cloud layers: fair-weather cumulus, broken stratocumulus, rain and storm decks, snow and fog banks that follow the weather and the day, with cirrus above.");
            // The lower bound of 0.3 keeps the clouds from being dimmed to black, unlike the sky
            // brightnesses, whose ranges reach 0.
            CloudBrightness = ConfigLayout.BindListed(cfg, S, "CloudBrightness", CloudBrightnessDefault, new ConfigDescription(
                "Brightness of the clouds: 1 as lit, lower gives them grey bases and more shape against the sky.",
                new AcceptableValueRange<float>(0.3f, 1.5f)));
            ExtraCloudLayers = ConfigLayout.BindListed(cfg, S, "ExtraCloudLayers", true,
                "Altocumulus above the clouds on some fair days and towering cumulus far off on days of sparse cumulus (Shaders layers");
            CloudParallax = ConfigLayout.BindListed(cfg, S, "CloudParallax", 0.5f, new ConfigDescription(
                "How much of the player's movement the clouds show as parallax. 1 as real clouds 1-3 km up (as HDRP draws them); 0 they keep their place on the sky like the game's own clouds; in between, part of the way. The clouds' shadows on the land stay where they are.",
                new AcceptableValueRange<float>(0f, 1f)));
            // Read as a count of weather periods ahead. The range caps the look-ahead at 99, and 0
            // keeps each period's own sky.
            CloudVariant = ConfigLayout.BindListed(cfg, S, "CloudVariant", 0, new ConfigDescription(
                "To look through the clouds' variety: 0 each period of the weather has its own sky, as the world gives it; any other number shows the current weather with the sky of the period that many ahead (the layer's height, the rain sky's composition, the storm look, the high layer), at once. Set it back to 0 to play.",
                new AcceptableValueRange<int>(0, 99)));
            // The allowed strings come from SkyLooks.HighChoices(), called once when this entry is
            // bound. Choices that appear later are not in the list this entry accepts.
            HighLayer = ConfigLayout.BindListed(cfg, S, "HighLayer", "the period's own", new ConfigDescription(
                "To look through the high layers of fair weather (thin clouds far above the cumulus; most of them made from photographs of real skies): any one shown instead of the period's own, at once. Shows in plain fair weather only (not in rain, fog or the Mistlands, Ashlands and Deep North). Set it back to \"the period's own\" to play.",
                new AcceptableValueList<string>(SkyLooks.HighChoices())));
            YggdrasilFog = ConfigLayout.BindListed(cfg, S, "YggdrasilFog", 0.5f, new ConfigDescription(
                "How much of its own haze the world tree keeps, against the game's: 1 as the game has it (pale by day, a flat beige shape at dawn), 0 none (a dark cutout at dawn). With the volumetric clouds on.",
                new AcceptableValueRange<float>(0f, 1f)));
            YggdrasilAirHaze = ConfigLayout.BindListed(cfg, S, "YggdrasilAirHaze", true,
                "The air's haze over the world tree too, in the colour of the sky behind it, as over far land; off, the tree shows clear of it between the clouds. With the volumetric clouds and the air on.");
            // The field is named YggdrasilBehind, but its key in the file is
            // YggdrasilBehindClouds. Renaming the field leaves saved files alone, while changing
            // the key string would not.
            YggdrasilBehind = ConfigLayout.BindListed(cfg, S, "YggdrasilBehindClouds", true,
                "The world tree drawn behind the volumetric clouds; off, the game draws it as without them, in front of every cloud.");
            CloudShadows = ConfigLayout.BindListed(cfg, S, "CloudShadows", true,
                "Clouds cast moving shadows on the land (through the game's sunlight; strongest in fair weather).");
            StormFlashes = ConfigLayout.BindListed(cfg, S, "StormFlashes", true,
                "Lightning flashes inside the clouds: the storm deck flashes overhead, and lightning bolts light the cloud above them. Other mods can listen to WeatherOverhaul.StormFlashes.Flashed.");
            // The range runs from 0 to 600, so a front can lead a weather change by at most ten
            // minutes. The lower bound, 0, is the value that turns fronts off.
            FrontLeadSeconds = ConfigLayout.BindListed(cfg, S, "FrontLeadSeconds", 90f, new ConfigDescription(
                "Seconds before a weather change that the new weather's front appears upwind; its edge passes overhead as the game switches. 0 turns fronts off.",
                new AcceptableValueRange<float>(0f, 600f)));
            // The profile counts quoted in this and the following descriptions are only text. This
            // class binds no table of profile values.
            SkyViewSteps = ConfigLayout.BindListed(cfg, S, "SkyViewSteps", -1, new ConfigDescription(
                "Samples along the longest sky rays (near the horizon, where sunsets are). -1 follows the profile (Low 12, Medium 14, High 20, Ultra 32).",
                new AcceptableValueRange<int>(-1, 64)));
            CloudSteps = ConfigLayout.BindListed(cfg, S, "CloudSteps", -1, new ConfigDescription(
                "Ray-march steps through the clouds. -1 follows the profile (Low 32, Medium 48, High 64, Ultra 96).",
                new AcceptableValueRange<int>(-1, 256)));
            // The range runs from -1 to 2, with -1 meaning the profile, 1 a quarter and 2 half
            // resolution.
            CloudResolution = ConfigLayout.BindListed(cfg, S, "CloudResolution", -1, new ConfigDescription(
                "Cloud tracing resolution: -1 follows the profile (Low and Medium a quarter, High and Ultra half), 1 a quarter, 2 half.",
                new AcceptableValueRange<int>(-1, 2)));
            DomeResolution = ConfigLayout.BindListed(cfg, S, "DomeResolution", -1, new ConfigDescription(
                "Size of the cloud dome seen in reflections: -1 follows the profile (Low 128, Medium and High 256, Ultra 512); 128, 256 or 512.",
                new AcceptableValueRange<int>(-1, 512)));
            // As with DomeResolution, the upper bound is the largest size named in the
            // description, here 1024.
            ShadowResolution = ConfigLayout.BindListed(cfg, S, "ShadowResolution", -1, new ConfigDescription(
                "Cloud shadow map size: -1 follows the profile (Low 256, Medium and High 512, Ultra 1024); 256, 512 or 1024.",
                new AcceptableValueRange<int>(-1, 1024)));
        }
    }
}
