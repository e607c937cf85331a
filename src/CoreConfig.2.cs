/*
 * Binds the two core settings that other code reads: the night ambient boost and the quality
 * profile. Both go through BindListed, so each gets its Configuration Manager category, display
 * name and declaration order.
 */
using BepInEx.Configuration;

namespace WeatherOverhaul
{
    internal sealed class CoreConfig
    {
        public readonly ConfigEntry<float> NightAmbientBoost;

        public readonly ConfigEntry<ProfileSetting> Profile;

        public CoreConfig(ConfigFile cfg)
        {
            // The range keeps the value between 0 and 1 for every reader, whether it comes from
            // the file or from the Configuration Manager.
            NightAmbientBoost = cfg.BindListed("Lighting", "NightAmbientBoost", 0.25f, new ConfigDescription(
                "Lighten the ground and objects at night independently of sky brightness. 0 keeps the game's " +
                "ambient light; 1 lifts it to this weather's daytime ambient level. Fades with the night and " +
                "does not affect dungeons. Changes apply live.",
                new AcceptableValueRange<float>(0f, 1f)));

            Profile = cfg.BindListed("General", "Profile", ProfileSetting.Auto,
                "Quality profile. Auto picks one from the video card, memory and processor; Low, Medium, High and " +
                "Ultra force one; Custom behaves like Auto and marks that settings are tuned by hand. A module " +
                "setting at -1 follows the profile; any other value replaces the profile's value for that setting " +
                "only. Cost measured at a large base in clear weather (2560x1440, RTX 4070 SUPER): Ultra, all " +
                "modules, about 2.4-3 ms of GPU and 0.6 ms of main thread, most of it the sky's clouds.");
        }
    }
}
