using BepInEx.Configuration;
using UnityEngine;

namespace WeatherOverhaul
{
    // Carries an installed config file over to defaults changed later. Only a value still equal
    // to its old default is moved; a value tuned by hand stays. The hidden DefaultsVersion entry
    // records which defaults the file has already taken.
    internal static class ConfigDefaults
    {
        // Version 1: the puddle turbidity default changed.
        internal const int Version = 1;

        internal static void Adopt(ConfigFile cfg, PuddlesConfig puddles, ILog log)
        {
            try
            {
                var taken = cfg.Bind("General", "DefaultsVersion", 0, new ConfigDescription(
                    $"Service: the defaults this file has taken ({Version} in this build). Not a setting.", null,
                    new ConfigurationManagerAttributes { Browsable = false }));
                int had = taken.Value;
                var moved = new System.Collections.Generic.List<string>();
                // Only a turbidity still at the old default of 6 is moved, so a value set by hand
                // stays.
                if (had < 1 && Mathf.Approximately(puddles.Turbidity.Value, 6f))
                {
                    puddles.Turbidity.Value = 0.3f;
                    moved.Add("puddle turbidity 0.3");
                }
                // The version is stamped even when nothing moved, so a later change to 6 by hand
                // is never overwritten.
                if (had != Version) taken.Value = Version;
                if (moved.Count > 0)
                    log.Info($"[config] new defaults taken where the old ones stood: {string.Join(", ", moved)}.");
            }
            catch (System.Exception e) { log.Warn($"[config] could not take the new defaults: {e.Message}"); }
        }
    }
}
