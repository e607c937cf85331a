using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using BepInEx.Configuration;

namespace WeatherOverhaul
{
    // How this mod's settings read in the Configuration Manager: every setting gets a category
    // (numbered for the known sections), a display name in words and an order of 1000 minus its
    // position within its section, so settings list in declaration order.
    internal sealed class ConfigurationManagerAttributes
    {
        public int? Order;
        public string Category;
        public string DispName;
        public bool? Browsable;
    }

    internal static class ConfigLayout
    {
        internal static ConfigEntry<T> BindListed<T>(this ConfigFile cfg, string section, string key, T value, string description)
            => BindListed(cfg, section, key, value, new ConfigDescription(description));

        internal static ConfigEntry<T> BindListed<T>(this ConfigFile cfg, string section, string key, T value,
            ConfigDescription description)
            => cfg.Bind(section, key, value, new ConfigDescription(description.Description,
                description.AcceptableValues, description.Tags.Append(Attributes(section, key)).ToArray()));

        // Settings bound so far, per section: the first gets order 1000, the next 999, and so on.
        private static readonly Dictionary<string, int> Bound = new Dictionary<string, int>();

        private static ConfigurationManagerAttributes Attributes(string section, string key)
        {
            // A section not yet seen reads as 0, so its first setting gets order 1000.
            Bound.TryGetValue(section, out var n);
            Bound[section] = n + 1;
            return new ConfigurationManagerAttributes
            {
                Category = Category(section),
                Order = 1000 - n,
                DispName = Words(key),
            };
        }

        // The entries saved in the file that no setting has bound.
        internal static IReadOnlyDictionary<ConfigDefinition, string> Saved(ConfigFile cfg)
            => HarmonyLib.AccessTools.Property(typeof(ConfigFile), "OrphanedEntries")?.GetValue(cfg)
                   as Dictionary<ConfigDefinition, string>
               ?? new Dictionary<ConfigDefinition, string>();

        // Known sections are numbered in this order; any other section keeps its own name.
        private static readonly string[] Sections =
            { "General", "Sky", "Air", "Lighting", "Lightning", "Precipitation", "SnowCover", "Puddles", "Fireflies" };

        internal static string Category(string section)
        {
            int n = System.Array.IndexOf(Sections, section);
            // Known sections are numbered from 1, so Sky reads "2 - Sky".
            return n >= 0 ? $"{n + 1} - {Words(section)}" : Words(section);
        }

        // Splits a key written in PascalCase into words, keeping known acronyms.
        private static readonly Dictionary<string, string> Acronyms = new Dictionary<string, string>
        {
            { "Ao", "AO" }, { "Taa", "TAA" }, { "Ssr", "SSR" }, { "Lod", "LOD" },
            { "Gtao", "GTAO" }, { "Fxaa", "FXAA" }, { "Do", "DoF" }, { "Aniso", "Anisotropic" },
        };

        internal static string Words(string key)
        {
            // A key that already has spaces is left as it is.
            if (key.Contains(" ")) return key;
            var words = new List<string>();
            var word = new StringBuilder();
            for (int i = 0; i < key.Length; i++)
            {
                var c = key[i];
                // A break comes before an uppercase letter following a non-uppercase one, or a
                // digit following a non-digit: "MoonPhaseKeys2" gives "Moon", "Phase", "Keys",
                // "2".
                if (i > 0 && (char.IsUpper(c) && !char.IsUpper(key[i - 1]) || char.IsDigit(c) && !char.IsDigit(key[i - 1])))
                { words.Add(word.ToString()); word.Clear(); }
                word.Append(c);
            }
            words.Add(word.ToString());
            for (int i = 0; i < words.Count; i++)
            {
                if (Acronyms.TryGetValue(words[i], out var acronym)) words[i] = acronym;
                else if (i > 0 && words[i].Length > 1 && !words[i].All(char.IsUpper))
                    words[i] = char.ToLowerInvariant(words[i][0]) + words[i].Substring(1);
            }
            return string.Join(" ", words);
        }
    }
}
