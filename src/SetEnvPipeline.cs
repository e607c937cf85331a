using HarmonyLib;
using UnityEngine;

namespace WeatherOverhaul
{
    // The single hook for the lighting refinements. The prefix lets the front lighting adjust the
    // environment before the game applies it; the postfix runs after the game's SetEnv body, captures
    // the ambient the game wrote, lets the refinements run and records whether they changed it, so
    // leaving the world can put the game's own values back.

    [HarmonyPatch(typeof(EnvMan), "SetEnv")]
    internal static class SetEnvPipeline
    {
        private static readonly int AmbientId = Shader.PropertyToID("_AmbientColor");

        private static Color _freshAmbient;
        private static Color _freshAmbientGlobal;
        private static Color _appliedAmbient;
        private static bool _changed;

        [HarmonyPriority(Priority.Last)]
        private static void Prefix(EnvMan __instance, ref EnvSetup env)
        {
            FrontLightingPatch.Apply(__instance, ref env);
        }

        /// <summary>
        /// Last priority makes the capture see the ambient after every higher-priority postfix has
        /// run.
        /// </summary>
        [HarmonyPriority(Priority.Last)]
        private static void Postfix(EnvMan __instance, EnvSetup env, float nightInt)
        {
            // No camera: a world still loading, or the time between leaving one world and starting
            // the next. Nothing is captured then.
            if (Utils.GetMainCamera() == null)
            {
                SkyLightingPatch.HaveSunColorBefore = false;
                return;
            }

            // SetEnv has finished and the game's writes stand; what is seen now is the game's plus
            // whatever the refinements add.
            _freshAmbient = RenderSettings.ambientLight;
            // The shader global is saved separately, because it is restored separately and may
            // differ from the render setting.
            _freshAmbientGlobal = Shader.GetGlobalColor(AmbientId);
            // Fog is captured before the refinements change anything and announced only after they
            // finish.
            EnvManFogPatch.Capture(__instance);
            NightLightingPatch.Apply(env, nightInt);
            SkyLightingPatch.Apply(__instance);
            _appliedAmbient = RenderSettings.ambientLight;
            _changed = _appliedAmbient != _freshAmbient;
            EnvManFogPatch.RaiseCaptured();
        }

        internal static void LeaveWorld()
        {
            // Restores only if the ambient still holds the refined value, so a colour written by
            // something else afterwards is kept.
            if (_changed && RenderSettings.ambientLight == _appliedAmbient)
            {
                RenderSettings.ambientLight = _freshAmbient;
                Shader.SetGlobalColor(AmbientId, _freshAmbientGlobal);
            }

            // Cleared so a repeated leave does not restore twice.
            _changed = false;
            FrontLightingPatch.LeaveWorld();
            NightLightingPatch.LeaveWorld();
            SkyLightingPatch.LeaveWorld();
            EnvManFogPatch.LeaveWorld();
        }
    }
}
