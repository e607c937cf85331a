using HarmonyLib;
using UnityEngine;

namespace WeatherOverhaul;

// Runs the overhaul's SetEnv steps in one fixed order after every other postfix: fog
// capture, the night boost, the sky lighting, then the captured fog raised. Remembers the
// game's own ambient so leaving the world can put it back.
[HarmonyPatch(typeof(EnvMan), "SetEnv")]
internal static class SetEnvPipeline
{
    static readonly int AmbientId = Shader.PropertyToID("_AmbientColor");

    static Color _freshAmbient, _freshAmbientGlobal, _appliedAmbient;
    static bool _changed;

    /// <summary>
    /// Priority.Last places this after other SetEnv postfixes, so the values captured below are the
    /// ones they left.
    /// </summary>
    [HarmonyPriority(Priority.Last)]
    static void Postfix(EnvMan __instance, EnvSetup env, float nightInt)
    {
        if (Utils.GetMainCamera() == null)
        {
            // Without a camera no step runs and the sun colour history is invalidated.
            SkyLightingPatch.HaveSunColorBefore = false;
            return;
        }
        // The ambient is captured before the night boost and sky lighting change it, for restoring
        // on leave.
        _freshAmbient = RenderSettings.ambientLight;
        _freshAmbientGlobal = Shader.GetGlobalColor(AmbientId);
        EnvManFogPatch.Capture(__instance);
        NightLightingPatch.Apply(env, nightInt);
        SkyLightingPatch.Apply(__instance);
        _appliedAmbient = RenderSettings.ambientLight;
        _changed = _appliedAmbient != _freshAmbient;
        // The captured fog is raised last, after the lighting steps have run.
        EnvManFogPatch.RaiseCaptured();
    }

    // Restores the game's ambient when it still holds the overhaul's, then resets each step.
    internal static void LeaveWorld()
    {
        // The game's ambient is put back only if nothing else has changed it since the overhaul's
        // write.
        if (_changed && RenderSettings.ambientLight == _appliedAmbient)
        {
            RenderSettings.ambientLight = _freshAmbient;
            Shader.SetGlobalColor(AmbientId, _freshAmbientGlobal);
        }
        _changed = false;
        NightLightingPatch.LeaveWorld();
        SkyLightingPatch.LeaveWorld();
        EnvManFogPatch.LeaveWorld();
    }
}
