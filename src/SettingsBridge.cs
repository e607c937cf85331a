using System;
using BepInEx.Configuration;
using UnityEngine;

namespace WeatherOverhaul
{
    // Describes the mod's settings to the settings manager: identity, config sections, pages,
    // binding check, translations, defaults and accent colours.

    internal static class SettingsBridge
    {
        /// <summary>
        /// Entries are positional, so their order is fixed and the null keeps later entries at
        /// their index.
        /// </summary>
        internal static object[] Describe(ConfigFile cfg, WeatherTuningConfig tuning, AirConfig air)
        {
            // Descriptor shape 3.
            return new object[]
            {
                3, "ru.renvitia.weatheroverhaul", "Weather Overhaul", "1.2.0",
                cfg, ConfigLayout.Sections,
                new object[] { tuning.Page() },
                (Func<string, string, bool, bool>)tuning.EnsureBound,
                null,
                SettingsRussian.Words(tuning),
                (Func<string, string, string>)air.Defaults.Of,
                new[] { 0x7D8FB0, 0x5F8297 },
                20,
                "clouds"
            };
        }
    }
}
