/*
 * Declares the "Sky" section of the mod's BepInEx settings and binds every entry of it in the one
 * constructor, so each entry holds its saved or default value as soon as a SkyConfig is built from
 * a ConfigFile. Every entry goes under the section name S. ConfigLayout.Group is called with a
 * heading before each run of binds, and ConfigLayout.BindListed does the binds, so the order of
 * calls here is the order the entries reach it. The entries are public readonly fields assigned
 * only here, and the public constants give the defaults without going through an entry.
 */
using System;
using BepInEx.Configuration;

namespace WeatherOverhaul;

internal sealed class SkyConfig
{
    /// <summary>
    /// Section name for every entry below; changing it moves them all to a new section, so values
    /// saved under the old one are no longer read.
    /// </summary>
    private const string S = "Sky";

    public readonly ConfigEntry<bool> Enabled;
    public readonly ConfigEntry<bool> HorizonFog;
    public readonly ConfigEntry<bool> YggdrasilAirHaze;
    /// <summary>
    /// Bound under the key YggdrasilBehindClouds, not under this field's name.
    /// </summary>
    public readonly ConfigEntry<bool> YggdrasilBehind;
    public readonly ConfigEntry<bool> MoonPhases;
    public readonly ConfigEntry<bool> MoonPhaseKeys;
    public readonly ConfigEntry<bool> MainMenu;
    public readonly ConfigEntry<float> YggdrasilFog;
    public readonly ConfigEntry<float> MainMenuSun;
    /// <summary>
    /// Default for MainMenuSun: 3.6 degrees lies inside that entry's -6 to 50 range and below the
    /// 11 degrees the description gives for the menu's own evening.
    /// </summary>
    public const float MainMenuSunDefault = 3.6f;
    /// <summary>
    /// Default for CloudParallax, the full-parallax end of its 0 to 1 range.
    /// </summary>
    public const float CloudParallaxDefault = 1.0f;
    public readonly ConfigEntry<float> SkyBrightness;
    public readonly ConfigEntry<float> NightBrightness;
    public readonly ConfigEntry<float> VanillaSkyColour;
    public readonly ConfigEntry<float> FrontLeadSeconds;
    public readonly ConfigEntry<float> CloudParallax;
    public readonly ConfigEntry<float> CloudBrightness;
    public readonly ConfigEntry<float> CloudDiffuseLight;
    /// <summary>
    /// Defaults for SkyBrightness, NightBrightness and CloudBrightness, each inside its entry's
    /// range (0 to 4, 0 to 4, 0.3 to 1.5).
    /// </summary>
    public const float SkyBrightnessDefault = 0.8f;
    public const float NightBrightnessDefault = 1.0f;
    public const float CloudBrightnessDefault = 0.7f;
    /// <summary>
    /// The quality entries (this one, CloudSteps, DomeResolution and ShadowResolution) use -1 for
    /// following the profile, which is why each of their ranges starts at -1.
    /// </summary>
    public readonly ConfigEntry<int> SkyViewSteps;
    public readonly ConfigEntry<bool> Clouds;
    public readonly ConfigEntry<bool> CloudShadows;
    public readonly ConfigEntry<bool> StormFlashes;
    public readonly ConfigEntry<bool> ExtraCloudLayers;
    public readonly ConfigEntry<int> CloudSteps;
    public readonly ConfigEntry<int> DomeResolution;
    public readonly ConfigEntry<int> ShadowResolution;
    /// <summary>
    /// 0 is the value to play with; any other number shows the sky of the period that many ahead.
    /// </summary>
    public readonly ConfigEntry<int> CloudVariant;
    /// <summary>
    /// Holds one of the strings from SkyLooks.HighChoices(): SkyLooks.HighOwn or one of
    /// SkyLooks.HighNames.
    /// </summary>
    public readonly ConfigEntry<string> HighLayer;
    public readonly ConfigEntry<string> MoonPhaseKeyPrefix;

    /// <summary>
    /// Each Group call comes before the entries it heads, so moving a bind across a Group call
    /// changes the heading it follows. Each key is its own string, apart from the field name;
    /// changing a key leaves the value saved under the old one unread.
    /// </summary>
    public SkyConfig(ConfigFile cfg)
    {
        ConfigLayout.Group(S, "Main");
        Enabled = ConfigLayout.BindListed(cfg, S, "Enabled", true,
            "Physical sky: the atmosphere scatters sunlight and moonlight into sunrises, blue days, sunsets and twilight; the game's stars, moon and northern lights stay. Turning it off and on again restarts the module after a failure.");
        // With an AcceptableValueRange, here and on the other ranged entries, BepInEx clamps a
        // value outside the range instead of keeping it.
        SkyBrightness = ConfigLayout.BindListed(cfg, S, "SkyBrightness", SkyBrightnessDefault,
            new ConfigDescription("Brightness of the daylight sky against the game's own sky, and of the light it casts on the land.",
                new AcceptableValueRange<float>(0f, 4f)));
        NightBrightness = ConfigLayout.BindListed(cfg, S, "NightBrightness", NightBrightnessDefault,
            new ConfigDescription("Brightness of the moonlit night sky against the game's own night sky, and of the light it casts on the land (the water mirrors the sky, so the two go together).",
                new AcceptableValueRange<float>(0f, 4f)));
        VanillaSkyColour = ConfigLayout.BindListed(cfg, S, "VanillaSkyColour", 1.0f,
            new ConfigDescription("How much the sky and the clouds take the game's own sky colour for the biome, weather and time of day (the Mistlands' amber, the Ashlands' red) over the physical sky's gradients: 1 the game's colour, 0 the physical colours.",
                new AcceptableValueRange<float>(0f, 1f)));
        HorizonFog = ConfigLayout.BindListed(cfg, S, "HorizonFog", true,
            "Fade distant land into the colour of the sky at the horizon (the game's fog colour follows the sky). Does nothing while the Air module is on.");

        ConfigLayout.Group(S, "Moon");
        MoonPhases = ConfigLayout.BindListed(cfg, S, "MoonPhases", true,
            "The moon waxes and wanes over 30 game days, the same for every player, its dark side faintly grey; off, the game's full disk every night. The night's light stays as it is.");
        // The list of key names in this description is built once, at construction, from
        // MoonCycle.PhaseNames with the literal "moon_" before each name.
        MoonPhaseKeys = ConfigLayout.BindListed(cfg, S, "MoonPhaseKeys", true,
            "The moon's phase as a world key, for other mods' scripts (e.g. only at the full moon): one of " + string.Join(", ", Array.ConvertAll(MoonCycle.PhaseNames, n => "moon_" + n)) + ", from noon to noon, so a night has one. Set by any player with the mod, the server needs nothing. Off, the key last set stays in the world (the game's removekey command takes it away).");
        // The description asks for lower case without spaces; the bind itself only takes a string
        // and checks neither.
        MoonPhaseKeyPrefix = ConfigLayout.BindListed(cfg, S, "MoonPhaseKeyPrefix", "moon_",
            "The moon's keys' prefix (MoonPhaseKeys): the phase's name follows it. Lower case, no spaces.");

        ConfigLayout.Group(S, "Main menu");
        MainMenu = ConfigLayout.BindListed(cfg, S, "MainMenu", true,
            "The physical sky and the clouds over the main menu's evening too (broken clouds over the Meadows; the sky module alone).");
        // Values below 0 put the sun under the horizon for a dusk menu; the range stops at -6 and
        // 50 degrees.
        MainMenuSun = ConfigLayout.BindListed(cfg, S, "MainMenuSun", MainMenuSunDefault,
            new ConfigDescription("The sun's height over the main menu, in degrees: 11 the menu's own evening, higher an afternoon, below 0 the dusk after sunset (with MainMenu).",
                new AcceptableValueRange<float>(-6f, 50f)));

        ConfigLayout.Group(S, "Clouds");
        Clouds = ConfigLayout.BindListed(cfg, S, "Clouds", true,
            "Volumetric clouds instead of the game's flat cloud layers: fair-weather cumulus, broken stratocumulus, rain and storm decks, snow and fog banks that follow the weather and the day, with cirrus above.");
        CloudBrightness = ConfigLayout.BindListed(cfg, S, "CloudBrightness", CloudBrightnessDefault,
            new ConfigDescription("Brightness of the clouds: 1 as lit, lower gives them grey bases and more shape against the sky.",
                new AcceptableValueRange<float>(0.3f, 1.5f)));
        CloudDiffuseLight = ConfigLayout.BindListed(cfg, S, "CloudDiffuseLight", 0.5f,
            new ConfigDescription("Sunlight that comes through a dense cloud scattered and lights its shaded underside: 0 none (a fair-weather cumulus' base grey-beige at noon, lit by the sky and the ground only), 1 as much as under an overcast sky (lighter, whiter clouds with less shape). An overcast sky has it in full whatever this is.",
                new AcceptableValueRange<float>(0f, 1f)));
        ExtraCloudLayers = ConfigLayout.BindListed(cfg, S, "ExtraCloudLayers", true,
            "Altocumulus above the clouds on some fair days and towering cumulus far off on days of sparse cumulus (Shaders layers");
        CloudParallax = ConfigLayout.BindListed(cfg, S, "CloudParallax", CloudParallaxDefault,
            new ConfigDescription("How much of the player's movement the clouds show as parallax. 1 as real clouds 1-3 km up (as HDRP draws them); 0 they keep their place on the sky like the game's own clouds; in between, part of the way. The clouds' shadows stay where real clouds would cast them, so under 1 they no longer lie under the clouds you see (and the sun's glint shows on the water under a cloud), the more the farther from the world's centre.",
                new AcceptableValueRange<float>(0f, 1f)));
        // Nonzero values are for browsing the periods' skies and take effect at once, per the
        // description.
        CloudVariant = ConfigLayout.BindListed(cfg, S, "CloudVariant", 0,
            new ConfigDescription("To look through the clouds' variety: 0 each period of the weather has its own sky, as the world gives it; any other number shows the current weather with the sky of the period that many ahead (the layer's height, the rain sky's composition, the storm look, the high layer), at once. Set it back to 0 to play.",
                new AcceptableValueRange<int>(0, 99)));
        // The list comes from SkyLooks.HighChoices(), whose first item is SkyLooks.HighOwn.
        // BepInEx replaces a value not in the list with that first item, so an unknown saved
        // string falls back to the period's own layer. SkyLooks.HighKindNamed gives null for
        // HighOwn, since it is not among HighNames.
        HighLayer = ConfigLayout.BindListed(cfg, S, "HighLayer", SkyLooks.HighOwn,
            new ConfigDescription("To look through the high layers of fair weather (thin clouds far above the cumulus; most of them made from photographs of real skies): any one shown instead of the period's own, at once. Shows in plain fair weather only (not in rain, fog or the Mistlands, Ashlands and Deep North). Set it back to \"the period's own\" to play.",
                new AcceptableValueList<string>(SkyLooks.HighChoices())));

        ConfigLayout.Group(S, "Yggdrasil");
        YggdrasilFog = ConfigLayout.BindListed(cfg, S, "YggdrasilFog", 0.5f,
            new ConfigDescription("How much of its own haze the world tree keeps, against the game's: 1 as the game has it (pale by day, a flat beige shape at dawn), 0 none (a dark cutout at dawn). With the volumetric clouds on.",
                new AcceptableValueRange<float>(0f, 1f)));
        YggdrasilAirHaze = ConfigLayout.BindListed(cfg, S, "YggdrasilAirHaze", true,
            "The air's haze over the world tree too, in the colour of the sky behind it, as over far land; off, the tree shows clear of it between the clouds. With the volumetric clouds and the air on.");
        // The key is YggdrasilBehindClouds while the field is YggdrasilBehind.
        YggdrasilBehind = ConfigLayout.BindListed(cfg, S, "YggdrasilBehindClouds", true,
            "The world tree drawn behind the volumetric clouds; off, the game draws it as without them, in front of every cloud.");

        ConfigLayout.Group(S, "Shadows and storms");
        CloudShadows = ConfigLayout.BindListed(cfg, S, "CloudShadows", true,
            "Clouds cast moving shadows on the land (through the game's sunlight; strongest in fair weather).");
        StormFlashes = ConfigLayout.BindListed(cfg, S, "StormFlashes", true,
            "Lightning flashes inside the clouds: the storm deck flashes overhead, and lightning bolts light the cloud above them. Other mods can listen to WeatherOverhaul.StormFlashes.Flashed.");
        // Default 90 seconds within 0 to 600; 0 turns the weather fronts off.
        FrontLeadSeconds = ConfigLayout.BindListed(cfg, S, "FrontLeadSeconds", 90f,
            new ConfigDescription("Seconds before a weather change that the new weather's front appears upwind; its edge passes overhead as the game switches. 0 turns fronts off.",
                new AcceptableValueRange<float>(0f, 600f)));

        ConfigLayout.Group(S, "Quality");
        SkyViewSteps = ConfigLayout.BindListed(cfg, S, "SkyViewSteps", -1,
            new ConfigDescription("Samples along the longest sky rays (near the horizon, where sunsets are). -1 follows the profile (Low 12, Medium 14, High 20, Ultra 32).",
                new AcceptableValueRange<int>(-1, 64)));
        CloudSteps = ConfigLayout.BindListed(cfg, S, "CloudSteps", -1,
            new ConfigDescription("Ray-march steps through the clouds. -1 follows the profile (Low 32, Medium 48, High 64, Ultra 96).",
                new AcceptableValueRange<int>(-1, 256)));
        // The range only bounds the value between -1 and 512, here and for ShadowResolution
        // between -1 and 1024. It is not a list, so any integer in between passes, not only the
        // sizes the descriptions name.
        DomeResolution = ConfigLayout.BindListed(cfg, S, "DomeResolution", -1,
            new ConfigDescription("Size of the cloud dome seen in reflections: -1 follows the profile (Low 128, Medium and High 256, Ultra 512); 128, 256 or 512.",
                new AcceptableValueRange<int>(-1, 512)));
        ShadowResolution = ConfigLayout.BindListed(cfg, S, "ShadowResolution", -1,
            new ConfigDescription("Cloud shadow map size: -1 follows the profile (Low 256, Medium and High 512, Ultra 1024); 256, 512 or 1024.",
                new AcceptableValueRange<int>(-1, 1024)));
    }
}
