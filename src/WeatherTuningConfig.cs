/*
 * Binds the settings for each sky type and for each loaded weather and carries their values into
 * WeatherTunes and CloudRegimes. The constructor binds the broken-days share and one group per
 * Types entry, applies values saved in the file for weathers not yet loaded (Saved), pushes
 * everything, and pushes again on every setting change in the file. Discover binds a group for
 * each weather name it has not seen before, with per-set saving suspended and a single save
 * afterwards, then pushes again. Push sets the broken share first, then the sky-type tunes, then
 * the per-weather tunes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace WeatherOverhaul;

/// Per-weather tuning knobs and the broken-days setting: the settings file's living weather sections and what they set.
internal sealed class WeatherTuningConfig
{
    public const string TypesSection = "Sky types";
    public const string WeathersSection = "Weathers";
    const string CoverKey = "Cloud cover", CloudsKey = "Cloud brightness", SkyKey = "Sky brightness",
                 ViewKey = "Visibility", LightKey = "Light", TintKey = "Light tint";
    /// <summary>
    /// The order of Knobs must match the default array in Saved and the parameter order of Of
    /// (cover, clouds, sky, view, light, tint): Saved stores a parsed value at the index of the
    /// knob it matched.
    /// </summary>
    static readonly string[] Knobs = { CoverKey, CloudsKey, SkyKey, ViewKey, LightKey, TintKey };

    /// <summary>
    /// Each regime gets one settings group in TypesSection; Key names the group and Words goes into
    /// each description.
    /// </summary>
    static readonly (CloudRegime Regime, string Key, string Words)[] Types =
    {
        (CloudRegime.Fair, "Fair", "the clear weathers on their fair days, from a clear sky to scattered cumulus"),
        (CloudRegime.Broken, "Broken", "the clear weathers on their broken days (Broken days): cumulus under a thin high layer"),
        (CloudRegime.Fog, "Fog", "foggy weathers without rain or snow"),
        (CloudRegime.Rain, "Rain", "rain without lightning"),
        (CloudRegime.Storm, "Storm", "rain with lightning (the game's thunderstorms and Lightning's storms of the Plains and the Swamp)"),
        (CloudRegime.Snow, "Snow", "snowfall"),
        (CloudRegime.Blizzard, "Blizzard", "snowfall in dense fog"),
        (CloudRegime.PolarClear, "Polar clear", "the Deep North's clear weather (ice crystals from a thin high layer)"),
        (CloudRegime.Ash, "Ash", "the Ashlands' weathers without lightning"),
        (CloudRegime.AshStorm, "Ash storm", "the Ashlands' weathers with lightning"),
    };

    public readonly ConfigEntry<float> BrokenDays;
    readonly ConfigFile _cfg;
    readonly ILog _log;
    readonly List<(CloudRegime Regime, Knob Knob)> _types = new();
    readonly Dictionary<string, Knob> _weathers = new(StringComparer.Ordinal);
    /// <summary>
    /// Discover rescans only when the EnvMan instance or the total number of environment entries
    /// differs from these; with _seen starting null, the first call with a non-null EnvMan always
    /// scans.
    /// </summary>
    EnvMan _seen;
    int _seenCount = -1;

    public WeatherTuningConfig(ConfigFile cfg, ILog log)
    {
        _cfg = cfg;
        _log = log;
        BrokenDays = ConfigLayout.BindListed(cfg, TypesSection, "Broken days", 0.5f,
            new ConfigDescription("How many days of the clear weathers have broken clouds (Broken) instead of fair ones (Fair): 0 none, 0.5 half, 1 all. The same days for every player with the same setting.",
                new AcceptableValueRange<float>(0f, 1f)));
        foreach (var (regime, key, words) in Types)
            _types.Add((regime, Bind(TypesSection, key, $"{key} ({words})",
                "; a weather's own setting (Weathers) adds to it", "; a weather's own multiplies it")));
        // Saved runs before Push, so at this point Push sets only the sky-type tunes, because
        // _weathers is still empty.
        Saved();
        Push();
        cfg.SettingChanged += (_, _) => Push();
    }

    /// One group of settings per weather the game has loaded, described by the biomes it appears in.
    /// Called when the weathers are read; new settings are saved at once.
    public void Discover(EnvMan env)
    {
        if (env == null || env.m_biomes == null)
            return;
        var count = 0;
        // Null biomes and null environment lists count as zero, and they are skipped again in the
        // loop below.
        foreach (var biome in env.m_biomes) count += biome?.m_environments?.Count ?? 0;
        if (env == _seen && count == _seenCount)
            return;
        _seen = env;
        _seenCount = count;
        var names = new List<string>();
        var biomes = new Dictionary<string, List<string>>(StringComparer.Ordinal);
        foreach (var biome in env.m_biomes)
        {
            if (biome?.m_environments == null) continue;
            foreach (var entry in biome.m_environments)
            {
                var name = entry?.m_environment;
                // A name made up only of characters Key strips would give an empty settings key,
                // so it gets no group.
                if (string.IsNullOrEmpty(name) || Key(name).Length == 0) continue;
                // The name is recorded on its first sighting, in scan order, even if that entry is
                // an override, so the weather still gets a group.
                if (!biomes.TryGetValue(name, out var seen)) { biomes[name] = seen = new List<string>(); names.Add(name); }
                // Override entries add no biome to the description; a weather seen only through
                // overrides is described as "the game's weather" with no biome list.
                if (entry.m_ashlandsOverride || entry.m_deepnorthOverride) continue;
                var word = ConfigLayout.Words(biome.m_biome.ToString());
                if (!seen.Contains(word)) seen.Add(word);
            }
        }
        var fresh = names.Where(n => !_weathers.ContainsKey(n)).ToList();
        if (fresh.Count == 0) return;
        // Automatic saving is switched off while many entries are bound and restored in finally
        // even if a Bind throws; the file is then written once, only if saving was on.
        var save = _cfg.SaveOnConfigSet;
        _cfg.SaveOnConfigSet = false;
        try
        {
            foreach (var name in fresh)
            {
                var what = biomes[name].Count > 0
                    ? $"{name} (the game's weather in {string.Join(", ", biomes[name])})"
                    : $"{name} (the game's weather)";
                _weathers[name] = Bind(WeathersSection, Key(name), what, "; adds to its sky type's (Sky types)", "; times its sky type's");
            }
        }
        finally { _cfg.SaveOnConfigSet = save; }
        if (save) _cfg.Save();
        _log.Info($"[core] per-weather settings for {fresh.Count} weathers: {string.Join(", ", fresh)}");
        Push();
    }

    /// <summary>
    /// Each knob's default means "as it is": cover 0, the other multipliers 1, tint white. The
    /// range is clamped by AcceptableValueRange (cover -1 to 1, visibility 0.1 to 10, the rest 0.2
    /// to 3).
    /// </summary>
    Knob Bind(string section, string name, string what, string adds, string times) => new()
    {
        Cover = ConfigLayout.BindListed(_cfg, section, name + " - " + CoverKey, 0f,
            new ConfigDescription(what + ": more clouds (up to 1: a shut sky) or fewer (down to -1: none); 0 as the weather makes them" + adds + ".",
                new AcceptableValueRange<float>(-1f, 1f))),
        Clouds = ConfigLayout.BindListed(_cfg, section, name + " - " + CloudsKey, 1f,
            new ConfigDescription(what + ": the clouds' brightness, times Sky's CloudBrightness (1 as it is)" + times + ".",
                new AcceptableValueRange<float>(0.2f, 3f))),
        Sky = ConfigLayout.BindListed(_cfg, section, name + " - " + SkyKey, 1f,
            new ConfigDescription(what + ": the sky's brightness by day and by night, times Sky's SkyBrightness and NightBrightness (1 as it is)" + times + ". The land's light follows it only under the clear part of the sky: under a closed deck (rain) it hardly changes, see Light. With the sky on.",
                new AcceptableValueRange<float>(0.2f, 3f))),
        View = ConfigLayout.BindListed(_cfg, section, name + " - " + ViewKey, 1f,
            new ConfigDescription(what + ": how far one sees, times Air's VisibilityScale (below 1 thicker air, above 1 clearer)" + times + ". With the air on.",
                new AcceptableValueRange<float>(0.1f, 10f))),
        Light = ConfigLayout.BindListed(_cfg, section, name + " - " + LightKey, 1f,
            new ConfigDescription(what + ": the light on the land, from the sun or the moon and from the whole sky, by day and by night (1 as it is)" + times + ". The sky, the clouds and the fog keep their brightness (Sky brightness, Cloud brightness).",
                new AcceptableValueRange<float>(0.2f, 3f))),
        Tint = ConfigLayout.BindListed(_cfg, section, name + " - " + TintKey, Color.white,
            new ConfigDescription(what + ": the colour the light on the land is multiplied by (white as it is)" + times + "; the clouds and the fog take on some of it.")),
    };

    /// <summary>
    /// Only the tint's r, g and b are passed on; its alpha is dropped.
    /// </summary>
    static WeatherTune Of(float cover, float clouds, float sky, float view, float light, Color tint)
        => WeatherTune.Of(cover, clouds, sky, view, light, tint.r, tint.g, tint.b);

    /// Values saved in the settings file for weathers that are not loaded yet, applied so they take effect
    /// until their weather is loaded again.
    void Saved()
    {
        // Keys take the form "<name> - <knob>". For example "Rain - Light" matches the tail " -
        // Light" at index 4, which gives the name "Rain", and the parsed value goes into
        // values[4].
        var saved = new Dictionary<string, object[]>(StringComparer.Ordinal);
        foreach (var (definition, text) in ConfigLayout.Saved(_cfg))
        {
            if (definition.Section != WeathersSection) continue;
            for (int i = 0; i < Knobs.Length; i++)
            {
                var tail = " - " + Knobs[i];
                if (!definition.Key.EndsWith(tail, StringComparison.Ordinal)) continue;
                var name = definition.Key.Substring(0, definition.Key.Length - tail.Length);
                // A weather starts from the same defaults that Bind uses, so knobs missing from
                // the file keep "as it is".
                if (!saved.TryGetValue(name, out var values))
                    saved[name] = values = new object[] { 0f, 1f, 1f, 1f, 1f, Color.white };
                // A value that cannot be converted, or that converts to null, leaves the default
                // in place.
                try { values[i] = TomlTypeConverter.ConvertToValue(text, values[i].GetType()) ?? values[i]; }
                catch (Exception) { }
                // A key matches at most one knob tail, so the search stops at the first match.
                break;
            }
        }
        foreach (var (name, v) in saved)
            WeatherTunes.Set(name, Of((float)v[0], (float)v[1], (float)v[2], (float)v[3], (float)v[4], (Color)v[5]));
    }

    /// The settings into the running game; what matters to what is out on the land follows soon after.
    void Push()
    {
        // The share is written, and dependents told, only when it differs from the current value.
        if (CloudRegimes.BrokenShare != BrokenDays.Value)
        {
            CloudRegimes.BrokenShare = BrokenDays.Value;
            WeatherTunes.Changed(); // Clear days may just have become Fair or Broken.
        }
        // The tunes are read fresh from their entries on each push, so the latest values from the
        // file apply.
        foreach (var (regime, knob) in _types) WeatherTunes.Set(regime, knob.Tune);
        foreach (var pair in _weathers) WeatherTunes.Set(pair.Key, pair.Value.Tune);
    }

    /// What BepInEx would write for a section or key: the characters the settings file cannot take removed.
    internal static string Key(string name) => new string(name.Where(c =>
        !char.IsControl(c) && c != '=' && c != '\\' && c != '"' && c != '\'' && c != '[' && c != ']').ToArray()).Trim();

    /// <summary>
    /// Holds the six entries of one settings group. Tune builds a WeatherTune from their current
    /// values on every access.
    /// </summary>
    sealed class Knob
    {
        public ConfigEntry<float> Cover, Clouds, Sky, View, Light;
        public ConfigEntry<Color> Tint;
        public WeatherTune Tune => Of(Cover.Value, Clouds.Value, Sky.Value, View.Value, Light.Value, Tint.Value);
    }
}
