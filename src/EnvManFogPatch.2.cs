/*
 * Holds the game's fog colour, fog density and sun fog colour so they can be put back later.
 * Capture reads them in a world and CaptureScene in a menu. RestoreScene writes them back, but
 * only after a capture has set Have. LeaveWorld clears Have and returns the values to their
 * starting gray and zero. Captured is raised through SafeEvents, and a handler that fails is
 * passed to Dropped.
 */
using HarmonyLib;
using UnityEngine;

namespace WeatherOverhaul
{
    internal static class EnvManFogPatch
    {
        public static Color VanillaFog = Color.gray;
        public static Color VanillaSunFog = Color.gray;
        public static float VanillaDensity;
        public static bool Have;

        private static readonly int SunFogId = Shader.PropertyToID("_SunFogColor");

        internal static ILog Log;

        public static event System.Action Captured;
        private static readonly HandlerList CapturedList = new HandlerList();

        internal static void Capture(EnvMan env)
        {
            VanillaFog = RenderSettings.fogColor;
            VanillaDensity = RenderSettings.fogDensity;
            VanillaSunFog = env.GetSunFogColor();
            Have = true;
        }

        // In a menu the sun fog colour is read from the shader global instead of EnvMan.
        internal static void CaptureScene()
        {
            VanillaFog = RenderSettings.fogColor;
            VanillaDensity = RenderSettings.fogDensity;
            VanillaSunFog = Shader.GetGlobalColor(SunFogId);
            Have = true;
        }

        // Puts back the scene's fog captured by CaptureScene.
        internal static void RestoreScene()
        {
            if (!Have) return;
            RenderSettings.fogColor = VanillaFog;
            RenderSettings.fogDensity = VanillaDensity;
            Shader.SetGlobalColor(SunFogId, VanillaSunFog);
        }

        // A handler that throws is dropped and named in the log.
        internal static void RaiseCaptured()
            => SafeEvents.Raise(Captured, Dropped, CapturedList);

        /// <summary>
        /// Unsubscribes the failing handler from Captured and logs its declaring type and method
        /// together with the exception's type and message.
        /// </summary>
        private static void Dropped(System.Delegate handler, System.Exception e)
        {
            Captured -= (System.Action)handler;
            Log?.Error($"[core] a fog handler ({handler.Method.DeclaringType?.Name}.{handler.Method.Name}) threw "
                + $"{e.GetType().Name}: {e.Message}; it is dropped until its module is turned off and on again or a "
                + "new world is entered.");
        }

        internal static void LeaveWorld()
        {
            Have = false;
            // Gray and zero match the field initializers, so the state after leaving equals the
            // state before any capture.
            VanillaFog = VanillaSunFog = Color.gray;
            VanillaDensity = 0f;
        }
    }
}
