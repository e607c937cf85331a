/*
 * Binds the Puddles settings section and derives two values from it. BiomeMask is parsed from
 * ExcludedBiomes, and Version is a counter that rises whenever a setting deciding which pits
 * qualify changes. Area, depth and biome edits bump Version, and PuddlesModule compares it with
 * the version its last scan finished under to decide whether to search again. Settings that only
 * shape the look or the timing (tint, turbidity, ripples, darkening, fill and dry seconds,
 * reflection steps) are read live by their users and do not bump it.
 */
using System.Collections.Generic;
using BepInEx.Configuration;
using UnityEngine;

namespace WeatherOverhaul
{
    internal sealed class PuddlesConfig
    {
        private const string S = "Puddles";

        public readonly ConfigEntry<bool> Enabled;
        public readonly ConfigEntry<float> MinArea;
        public readonly ConfigEntry<float> MaxArea;
        public readonly ConfigEntry<float> MinDepth;
        public readonly ConfigEntry<float> MaxDepth;
        public readonly ConfigEntry<float> FillSeconds;
        public readonly ConfigEntry<float> DrySeconds;
        public readonly ConfigEntry<int> ReflectionSteps;
        public readonly ConfigEntry<Color> WaterTint;
        public readonly ConfigEntry<float> Turbidity;
        public readonly ConfigEntry<float> RippleStrength;
        public readonly ConfigEntry<float> WetDarkening;
        public readonly ConfigEntry<string> ExcludedBiomes;
        /// <summary>
        /// Bit mask of the excluded biomes. The module ANDs a pit's biome with it and drops the pit
        /// on any nonzero result.
        /// </summary>
        public int BiomeMask { get; private set; }

        /// <summary>Bumped when a pit setting changes, so the module rescans the pits.</summary>
        public int Version { get; private set; } = 1;

        public PuddlesConfig(ConfigFile cfg)
        {
            Enabled = ConfigLayout.BindListed(cfg, S, "Enabled", true,
                "Puddles in terrain pits while it rains. Turning it off and on again restarts the module after a failure.");
            ReflectionSteps = ConfigLayout.BindListed(cfg, S, "ReflectionSteps", -1,
                new ConfigDescription("Ray steps of the puddles' own screen-space reflection. -1 follows the " +
                                      "profile (Low 0, Medium 12, High 24, Ultra 32); 0 uses only the game's cubemap: " +
                                      "cheapest, blurry.", new AcceptableValueRange<int>(-1, 64)));
            // The ranges overlap (MinArea up to 100, MaxArea from 1), so MinArea can be set above
            // MaxArea; the module swaps the two when that happens.
            MinArea = ConfigLayout.BindListed(cfg, S, "MinArea", 1.0f,
                new ConfigDescription("Smallest pit that holds a puddle, m2. Above MaxArea the two are taken the other way round.",
                    new AcceptableValueRange<float>(0.25f, 100f)));
            MaxArea = ConfigLayout.BindListed(cfg, S, "MaxArea", 60f,
                new ConfigDescription("Largest pit that holds a puddle, m2. Bigger basins would read as ponds.",
                    new AcceptableValueRange<float>(1f, 400f)));
            MinDepth = ConfigLayout.BindListed(cfg, S, "MinDepth", 0.02f,
                new ConfigDescription("Shallowest pit that holds a puddle, metres.", new AcceptableValueRange<float>(0.02f, 1f)));
            MaxDepth = ConfigLayout.BindListed(cfg, S, "MaxDepth", 0.3f,
                new ConfigDescription("Deepest a full puddle gets, metres: a deeper pit holds a puddle at its " +
                                      "bottom instead of filling to the rim.", new AcceptableValueRange<float>(0.02f, 10f)));
            // WaterLevel raises the level by frame time divided by this value. At 180 s, a 0.02 s
            // frame adds about 0.00011, and about 9000 such frames fill an empty pit.
            FillSeconds = ConfigLayout.BindListed(cfg, S, "FillSeconds", 180f,
                new ConfigDescription("Seconds of rain to fill a puddle full (to the rim, or MaxDepth deep).",
                    new AcceptableValueRange<float>(1f, 3600f)));
            // Drying uses the same rule. The default 600 s empties a full pit about 3.3 times
            // slower than 180 s fills it.
            DrySeconds = ConfigLayout.BindListed(cfg, S, "DrySeconds", 600f,
                new ConfigDescription("Seconds without rain to dry a full pit.", new AcceptableValueRange<float>(1f, 7200f)));
            WaterTint = ConfigLayout.BindListed(cfg, S, "WaterTint", new Color(0.18f, 0.16f, 0.11f),
                "Colour of the murk deep water fades into.");
            Turbidity = ConfigLayout.BindListed(cfg, S, "Turbidity", 0.30f,
                new ConfigDescription("How fast the bottom fades into murk, per metre of water.",
                    new AcceptableValueRange<float>(0f, 50f)));
            WetDarkening = ConfigLayout.BindListed(cfg, S, "WetDarkening", 0.30f,
                new ConfigDescription("How much darker the wet bottom is than the dry ground around the puddle.",
                    new AcceptableValueRange<float>(0f, 0.9f)));
            RippleStrength = ConfigLayout.BindListed(cfg, S, "RippleStrength", 0.6f,
                new ConfigDescription("Strength of raindrop rings.", new AcceptableValueRange<float>(0f, 2f)));
            // Names are matched by BiomeList.Parse; any it cannot place are reported by
            // ParseBiomes.
            ExcludedBiomes = ConfigLayout.BindListed(cfg, S, "ExcludedBiomes", "Mountain,DeepNorth,AshLands",
                "Comma-separated biomes without puddles (frozen or too hot).");

            // Parsed once here so BiomeMask is valid from construction, before any change event.
            ParseBiomes();

            // Each pit-shaping change bumps Version; the next Search sees the new number and
            // starts a rescan.
            MinArea.SettingChanged += (_, __) => Version++;
            MaxArea.SettingChanged += (_, __) => Version++;
            MinDepth.SettingChanged += (_, __) => Version++;
            MaxDepth.SettingChanged += (_, __) => Version++;
            // The mask is re-parsed before Version rises, so a rescan triggered by the new version
            // filters with the new biomes.
            ExcludedBiomes.SettingChanged += (_, __) => { ParseBiomes(); Version++; };
        }

        private void ParseBiomes()
        {
            // Names Parse could not match are collected and reported together in one warning; the
            // mask comes from the names it did match.
            var unknown = new List<string>();
            BiomeMask = BiomeList.Parse(ExcludedBiomes.Value, unknown);
            if (unknown.Count > 0)
                WeatherOverhaulPlugin.Log.LogWarning("[puddles] unknown biomes in ExcludedBiomes ignored: " + string.Join(", ", unknown));
        }
    }
}
