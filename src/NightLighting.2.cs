using System;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;
using UnityEngine.Rendering;

namespace WeatherOverhaul
{
    public static class NightLighting
    {
        // The night boost's color: each channel of the night ambient lifted by
        // NightAmbient toward the day's, scaled by the boost and the night weight.
        public static Color Ambient(Color ambient, Color dayAmbient, float nightWeight)
        {
            var boost = NightLightingPatch.CurrentBoost;
            // The negated comparisons also reject NaN boost or weight.
            if (!(boost > 0) || !(nightWeight > 0))
                return ambient;
            return new(NightAmbient.Lift(ambient.r, dayAmbient.r, nightWeight, boost),
                       NightAmbient.Lift(ambient.g, dayAmbient.g, nightWeight, boost),
                       NightAmbient.Lift(ambient.b, dayAmbient.b, nightWeight, boost),
                       ambient.a);
        }
    }

    // Lifts the night ambient outdoors after `EnvMan.SetEnv` has set it: both
    // `RenderSettings.ambientLight` and the global `_AmbientColor`.
    internal static class NightLightingPatch
    {
        static readonly int AmbientId = Shader.PropertyToID("_AmbientColor");
        internal static BepInEx.Configuration.ConfigEntry<float> Boost;
        internal static ILog Log;
        
        static bool _failed;
        static NightPlace _place;

        internal static float CurrentBoost => Boost == null || _failed ? 0f : Boost.Value;

        // Called from the SetEnv pipeline; a failure turns the boost off until the world is left.
        internal static void Apply(EnvSetup env, float nightInt)
        {
            if (_failed)
                return;
            try
            {
                var player = Player.m_localPlayer;
                // The boost applies only where the place tracker reports outdoors, with a positive
                // night intensity and boost.
                if (!_place.Outdoors(player != null, player != null && player.InInterior())
                    || nightInt <= 0 || CurrentBoost <= 0)
                    return;
                var color = NightLighting.Ambient(RenderSettings.ambientLight, env.m_ambColorDay, nightInt);
                RenderSettings.ambientLight = color;
                // The global shader colour is kept equal to the render setting so shaders and
                // Unity's ambient agree.
                Shader.SetGlobalColor(AmbientId, color);
            }
            catch (Exception e)
            {
                // Any exception disables the boost for the rest of the world instead of failing
                // every SetEnv.
                _failed = true;
                Log?.Error("[lighting] the night ambient boost failed and is off until a new world is entered: "
                           + e.GetType().Name + ": " + e.Message);
            }
        }

        // Resets the place tracking and re-enables a failed boost for the next world.
        internal static void LeaveWorld()
        {
            _place.Reset();
            _failed = false;
        }
    }
}
