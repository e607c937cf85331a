using System;
using UnityEngine;

namespace WeatherOverhaul;

// Takes the game's directional light and ambient down under cloud cover and applies the
// weather tune's light strength and tint, keeping the shader globals in step.
internal static class SkyLightingPatch
{
    private static readonly int AmbientId = Shader.PropertyToID("_AmbientColor");
    private static readonly int SunColorId = Shader.PropertyToID("_SunColor");

    // The cover fraction and the ambient scale, as the sky last wrote them.
    internal static float Deck;
    internal static float SkyScale = 1f;
    internal static Color SunColorBefore;
    internal static bool HaveSunColorBefore;
    internal static WeatherTune Tune;
    internal static ILog Log;
    private static bool _failed;

    /// <summary>
    /// NaN gives no cover, and anything else is clamped to 0..1, so 1.4 gives 1 and -0.2 gives 0.
    /// </summary>
    internal static float Cover(float deck) => float.IsNaN(deck) ? 0f : Math.Min(1f, Math.Max(0f, deck));

    /// <summary>
    /// The sky's scale fades toward 1 as cover rises: scale 1.5 at cover 0.4 gives 1 + 0.5 * 0.6 =
    /// 1.3, and full cover always gives 1. NaN gives 1 and a negative scale counts as 0.
    /// </summary>
    internal static float AmbientScale(float skyScale, float cover) =>
        float.IsNaN(skyScale) ? 1f : 1f + (Math.Max(0f, skyScale) - 1f) * (1f - cover);

    internal static void Apply(EnvMan env)
    {
        Light directional = env.m_dirLight;
        // Cleared before any early return, so a frame that leaves the light alone never hands on a
        // stale sun colour.
        HaveSunColorBefore = false;
        if (_failed || directional == null) return;
        try
        {
            // Before anything of ours: this state's own sun colour.
            SunColorBefore = Shader.GetGlobalColor(SunColorId);
            HaveSunColorBefore = true;

            // The diagnostic switches drop the cover or the sky scale on their own, leaving the
            // tune in play.
            float effective = WeatherDiagnostics.OvercastLightOff ? 0f : Cover(Deck);
            float sky = WeatherDiagnostics.SkyAmbientScaleOff ? 1f : AmbientScale(SkyScale, effective);
            float clear = 1f - effective;

            WeatherTune tune = Tune;
            // Clear sky, a unit ambient scale and a neutral tune change nothing, so the light and
            // the globals are left exactly as the game set them.
            if (clear >= 0.999f && Math.Abs(sky - 1f) < 0.001f && tune.LightNeutral) return;

            Color work;
            // The overcast bounce is taken from the light before its intensity is cut below, so it
            // follows the game's full sun.
            work = directional.color * directional.intensity;
            Color lit = work.linear;
            // Only a sun shining downward bounces; at or below the horizon the lift is 0 and so is
            // the overcast term.
            float lift = Math.Max(0f, -directional.transform.forward.y);
            Color overcast = lit * ((1f - clear) * lift);

            // The tune's own hand to the light: its strength and its tint.
            float strength = tune.LightNeutral ? 1f : tune.Light;

            Color tint = tune.LightNeutral
                ? Color.white
                : new Color(tune.TintR, tune.TintG, tune.TintB, 1f).linear;

            if (clear < 0.999f || !tune.LightNeutral)
            {
                // The cut is worked in linear space and turned back to gamma because intensity is
                // a gamma-side factor: half clear at full strength scales the intensity by about
                // 0.73, not 0.5.
                directional.intensity *= Mathf.LinearToGammaSpace(clear * strength);
            }

            if (!tune.LightNeutral)
            {
                // The tint is multiplied into the colour in linear space and the colour's own
                // alpha is kept.
                work = directional.color;
                work = work.linear * tint;
                Color c = work.gamma;
                c.a = directional.color.a;
                directional.color = c;
            }

            // The ambient, scaled by the sky plus what the cover bounces, worked in linear
            // space and handed back in gamma with the game's own alpha.
            work = RenderSettings.ambientLight;
            // With a neutral tune the tint is white and the strength 1, so only the sky scale and
            // the bounce remain.
            Color ambient = ((work.linear * sky) + overcast) * tint * strength;
            Color final = ambient.gamma;
            final.a = RenderSettings.ambientLight.a;

            RenderSettings.ambientLight = final;
            Shader.SetGlobalColor(AmbientId, final);

            // Written after the colour and intensity changes so the global matches the light as
            // finally set.
            Shader.SetGlobalColor(SunColorId, directional.color * directional.intensity);
        }
        catch (Exception e)
        {
            // Off until a new world is entered, rather than a log line every frame.
            _failed = true;
            Log?.Error($"[lighting] the sky's lighting failed and is off until a new world is entered: {e.GetType().Name}: {e.Message}");
        }
    }

    // Back to the game's clear, so the menu and the rest of the world see what they always did.
    internal static void LeaveWorld()
    {
        // The values of a clear sky, so Apply leaves the light alone until the sky writes again.
        Deck = 0f;
        SkyScale = 1f;
        Tune = default;
        HaveSunColorBefore = false;
        _failed = false;
    }
}
