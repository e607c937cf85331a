using UnityEngine;

namespace WeatherOverhaul;

// The title screen's sun: the menu scene's directional light turned to the given height
// along its own heading, and dimmed as the height falls below the horizon.
internal sealed class MenuSun
{
    public const float SceneHeight = 11.0f;

    Light _light;
    Quaternion _rotation;
    float _intensity, _applied = float.NaN;

    // Idempotent; writes only when the height changed. The intensity fades from full at
    // +2 degrees to none at -2.
    public void Tick(float height)
    {
        if (_light == null)
        {
            // The light is looked up lazily, so Tick may run before the menu scene exists and
            // simply waits.
            var scene = Object.FindFirstObjectByType<MenuScene>();
            if (scene == null || scene.m_dirLight == null)
                return; // the scene's light not yet built: no stand-in
            _light = scene.m_dirLight;
            // The light's original rotation and intensity are kept once for the heading and for
            // Restore.
            _rotation = _light.transform.rotation;
            _intensity = _light.intensity;
            _applied = float.NaN;
        }

        if (height == _applied)
            return;
        _applied = height;
        var heading = _rotation * Vector3.forward;
        // Only the horizontal heading is kept; the height is rebuilt from it below.
        var heading2 = new Vector3(heading.x, 0f, heading.z).normalized;
        var theta = height * Mathf.Deg2Rad;
        // A positive height tilts the forward vector downward, so the light shines from above the
        // horizon.
        _light.transform.rotation = Quaternion.LookRotation(
            heading2 * Mathf.Cos(theta) - Vector3.up * Mathf.Sin(theta));
        // At 0 degrees the intensity is half: (0 + 2) / 4 = 0.5; clamped to full at +2 and off at
        // -2.
        _light.intensity = _intensity * Mathf.Clamp01((height + 2f) / 4f);
    }

    // Puts the light back as the scene had it.
    public void Restore()
    {
        if (_light != null)
        {
            _light.transform.rotation = _rotation;
            _light.intensity = _intensity;
        }
        _light = null;
        _applied = float.NaN;
    }
}
