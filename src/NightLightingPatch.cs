using System;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace WeatherOverhaul
{
    // Lifts the night ambient after SetEnv has written it. It runs outdoors only, when the night
    // interpolation is above zero and a boost is set. The first failure switches it off until a new
    // world is entered.

    internal static class NightLightingPatch
    {
        internal static ConfigEntry<float> Boost;

        private static readonly int AmbientId = Shader.PropertyToID("_AmbientColor");
        internal static ILog Log;

        private static bool _failed;
        private static NightPlace _place;

        /// <summary>
        /// Zero whenever the entry is missing, a failure has occurred or the mod is off, so the
        /// single boost check in Apply covers all three cases.
        /// </summary>
        internal static float CurrentBoost =>
            Boost == null || _failed || !WeatherOverhaulPlugin.On ? 0f : Boost.Value;

        internal static void Apply(EnvSetup env, float nightInt)
        {
            // Stays off after a failure until LeaveWorld clears the flag.
            if (_failed)
            {
                return;
            }

            try
            {
                Player player = Player.m_localPlayer;
                if (!_place.Outdoors(player != null, player != null && player.InInterior()) ||
                    nightInt <= 0f || CurrentBoost <= 0f)
                {
                    return;
                }

                Color ambient = NightLighting.Ambient(RenderSettings.ambientLight, env.m_ambColorDay, nightInt);
                // Both the render setting and the shader global get the same colour so they stay
                // in step.
                RenderSettings.ambientLight = ambient;
                Shader.SetGlobalColor(AmbientId, ambient);
            }
            catch (Exception e)
            {
                // Latching the failure logs the error once rather than on every SetEnv call.
                _failed = true;
                Log?.Error("[lighting] the night ambient boost failed and is off until a new world is entered: " +
                           e.GetType().Name + ": " + e.Message);
            }
        }

        internal static void LeaveWorld()
        {
            _place.Reset();
            _failed = false;
        }
    }
}
