namespace BrateRix.Shared;

using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Configuration;

/// <summary>
/// The language the window's own text is picked in.
/// </summary>
internal static class SettingsLanguage
{
    public static bool Russian;

    /// <summary>Takes the right one of two words off the language the window reads in.</summary>
    public static string Pick(string english, string russian)
    {
        return Russian ? russian : english;
    }
}

/// <summary>
/// The declaration calls a mod's settings class makes instead of bare Config.Bind: tabs and the rest of the metadata come out once a mod declares them.
/// </summary>
internal sealed class SettingsLayout
{
    /// <summary>The sections in order, numbered in their categories; null leaves every section unnumbered.</summary>
    public string[] Sections;

    /// <summary>
    /// The categories a mod's settings list under, each with its id, its name, its tip and the ids of its settings in order; only the settings they name get a category. Null lists every setting under its section.
    /// </summary>
    public (string Id, string Name, string Tip, string[] Keys)[] Categories;

    /// <summary>
    /// The sections that list under another section's category, each with the section it lists under.
    /// </summary>
    public (string Section, string Host)[] Within = [];

    /// <summary>Identifies the settings that bind to the world's host rather than to each client.</summary>
    public HashSet<string> Machine = [];

    /// <summary>Identifies the bound settings a mod's own interface keeps off its window.</summary>
    public HashSet<string> Hidden = [];

    /// <summary>Identifies the settings whose change needs a restart.</summary>
    public HashSet<string> Restart = [];

    /// <summary>Identifies the settings the mod's own menu chooses for, tagged with their range's least value.</summary>
    public HashSet<string> Auto = [];

    /// <summary>
    /// The what-it-needs wording per identifier.
    /// </summary>
    public Dictionary<string, string> Needs = [];

    /// <summary>The governing wording per identifier.</summary>
    public Dictionary<string, string> Switches = [];

    /// <summary>The label per identifier.</summary>
    public Dictionary<string, string> Names = [];

    /// <summary>
    /// How many settings each section has bound so far; this gives their order within the section.
    /// </summary>
    private readonly Dictionary<string, int> _bound = [];
    private readonly Dictionary<string, string> _groups = [];

    /// <summary>The words a key's own spelling loses, written out as they should read.</summary>
    private static readonly Dictionary<string, string> Acronyms = new()
    {
        { "Ao", "AO" }, { "Taa", "TAA" }, { "Ssr", "SSR" }, { "Lod", "LOD" }, { "Gtao", "GTAO" }, { "Fxaa", "FXAA" }, { "Cas", "CAS" }, { "Ssao", "SSAO" },
        { "Do", "DoF" }, { "Aniso", "Anisotropic" }
    };

    /// <summary>Gives a section a header of its own.</summary>
    public void Group(string section, string title)
    {
        _groups[section] = title;
    }

    /// <summary>
    /// Binds a setting through the layout: its name off <see cref="Names"/> or its key's words, its category and order off the <see cref="Categories"/>, or else off its section (a section <see cref="Within"/> another under that one's category), and the window's own tags unless it is <see cref="Hidden"/>; the description given keeps the value range.
    /// </summary>
    public ConfigEntry<T> Bind<T>(ConfigFile cfg, string section, string key, T value, ConfigDescription description)
    {
        string id = section + "/" + key;
        var surface = new ConfigurationManagerAttributes { DispName = Names.TryGetValue(id, out var label) ? label : Words(key) };
        if (Hidden.Contains(id))
        {
            surface.Browsable = false;
        }

        string header = null, needs = null;

        if (Categories != null)
        {
            /*
            Only a setting a category names gets that category, its order, the category's name as its header and its tip.
            */
            if (Listed().TryGetValue(id, out var shown))
            {
                surface.Category = shown.Category;
                surface.Order = shown.Order;
                header = shown.Name;
                // A tip equal to the key or its identifier counts as no tip.
                if (shown.Tip != key && shown.Tip != id)
                {
                    needs = shown.Tip;
                }
            }
        }
        else
        {
            _bound.TryGetValue(section, out int seen);
            // seen is the count before this setting, so a section's first setting gets 0.
            _bound[section] = seen + 1;

            /*
            A section listed within another takes that section's category and follows its settings.
            */
            int down = Array.FindIndex(Within, w => w.Section == section);
            string host = down < 0 ? section : Within[down].Host;
            // 0 for the host section itself; a listed-within section gets 1 plus the earlier
            // Within entries with the same host. With Within = [(A, H), (B, H)], H is 0, A 1, B 2.
            int into = down < 0 ? 0 : 1 + Within.Take(down).Count(w => w.Host == host);

            surface.Category = Category(host);

            // Each section within a host a hundred places further down, its settings in binding order.
            surface.Order = 1000 - 100 * into - seen;

            // A declared group header comes first; a listed-within section falls back to its own
            // words; a host section with neither has no header.
            if (!_groups.TryGetValue(section, out header) && down >= 0)
            {
                header = Words(section);
            }
        }

        // A declared wording overrides the category's tip.
        if (Needs.TryGetValue(id, out string wording))
        {
            needs = wording;
        }

        // The configuration manager's attributes after the mod's own tags, then the window's own tags unless the setting is hidden.
        ConfigDescription tagged = new(description.Description, description.AcceptableValues, [.. description.Tags ?? Array.Empty<object>(), surface]);
        // A hidden setting carries no window tags at all, only the attributes that keep it
        // unbrowsable.
        if (!Hidden.Contains(id))
        {
            tagged = new ConfigDescription(description.Description, description.AcceptableValues, [.. tagged.Tags, new SettingTags
                                                                                                                    {
                                                                                                                        Group = header, Machine = Machine.Contains(id), Needs = needs, Switch = Switch(section, key),
                                                                                                                        Restart = Restart.Contains(id), Auto = Auto.Contains(id) ? Least(description.AcceptableValues, typeof(T)) : null
                                                                                                                    }]);
        }

        return cfg.Bind(section, key, value, tagged);
    }

    /// <summary>Binds a key with its description only, no range: a free field.</summary>
    public ConfigEntry<T> Bind<T>(ConfigFile cfg, string section, string key, T value, string description)
    {
        return Bind(cfg, section, key, value, new ConfigDescription(description));
    }

    /// <summary>
    /// The acceptable value's own minimum, read reflectively off its "MinValue" property, or null where there is no least to name.
    /// </summary>
    private static string Least(AcceptableValueBase acceptable, Type type)
    {
        // Read reflectively because AcceptableValueRange<T> is generic. A value list has no
        // MinValue, so it gives null, as does a missing range.
        object low = acceptable?.GetType().GetProperty("MinValue")?.GetValue(acceptable);
        // Converted with the setting's own type, so the text matches how the value is written to
        // the config file.
        return low == null ? null : TomlTypeConverter.ConvertToString(low, type);
    }

    /// <summary>
    /// The switch a setting follows: the declared one, or else its listed "Use" sibling, or none.
    /// </summary>
    private string Switch(string section, string key)
    {
        if (Switches.TryGetValue(section + "/" + key, out string wording))
        {
            return wording;
        }

        // Only with categories: "Bloom" follows "UseBloom" when that is listed; a "Use" key never
        // follows another.
        return Categories != null && !key.StartsWith("Use") && Listed().ContainsKey(section + "/Use" + key) ? "Use" + key : null;
    }

    /// <summary>The categories' settings by identifier, with their category, its name and tip, and their order, built once.</summary>
    private Dictionary<string, (string Category, string Name, string Tip, int Order)> Listed()
    {
        // Built on first use, so Categories set after a first Bind are not seen.
        if (_listed != null)
        {
            return _listed;
        }

        _listed = [];
        var seen = new Dictionary<string, int>();
        foreach ((string id, string name, string tip, string[] keys) in Categories)
        {
            foreach (string key in keys)
            {
                // Counted per category id, so each category's keys order 1000, 999, 998 … A key
                // named in two categories takes the later one.
                seen.TryGetValue(id, out int into);
                seen[id] = into + 1;
                _listed[key] = (id, name, tip, 1000 - into);
            }
        }

        return _listed;
    }

    private Dictionary<string, (string, string, string, int)> _listed;

    /// <summary>A section's category: its place among the <see cref="Sections"/> and its words, or its words alone.</summary>
    public string Category(string section)
    {
        int place = Sections == null ? -1 : Array.IndexOf(Sections, section);
        // With Sections = ["Main", "Extra"], "Extra" becomes "2 - Extra"; a section not listed
        // gets no number.
        return place < 0 ? Words(section) : (place + 1) + " - " + Words(section);
    }

    /// <summary>Spells a key out in words, the acronyms and shortenings written in full and later words in lower case ("BackgroundMask20" as "Background mask 20", "TaaMode" as "TAA mode"); a key with a space stays as it is.</summary>
    public static string Words(string key)
    {
        if (key.Contains(" "))
        {
            return key;
        }

        var words = new List<string>();
        var current = new System.Text.StringBuilder();
        for (int n = 0; n < key.Length; n++)
        {
            char c = key[n];
            // A split comes before a capital after a non-capital, or a digit after a non-digit; a
            // run of capitals stays one word, so "SSRMode" is a single word.
            if (n > 0 && (char.IsUpper(c) && !char.IsUpper(key[n - 1]) || char.IsDigit(c) && !char.IsDigit(key[n - 1])))
            {
                words.Add(current.ToString());
                current.Clear();
            }

            current.Append(c);
        }

        words.Add(current.ToString());
        for (int n = 0; n < words.Count; n++)
        {
            if (Acronyms.TryGetValue(words[n], out string full))
            {
                words[n] = full;
            }
            else if (n > 0 && words[n].Length > 1 && !words[n].All(char.IsUpper))
            {
                words[n] = char.ToLowerInvariant(words[n][0]) + words[n].Substring(1);
            }
        }

        return string.Join(" ", words);
    }
}
