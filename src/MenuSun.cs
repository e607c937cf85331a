/*
 * Tilts the main menu's directional light to a given height in degrees above the horizon, keeping
 * its compass heading, and dims it near the horizon; Restore puts back what was captured.
 */
using UnityEngine;
namespace WeatherOverhaul
{
    internal sealed class MenuSun
    {
        public const float SceneHeight = 11f;
        private Light _light;
        private Quaternion _rotation;
        private float _intensity;
        /// <summary>
        /// NaN equals no height, so the first Tick after capture always applies.
        /// </summary>
        private float _applied = float.NaN;

        public void Tick(float height)
        {
            if (_light == null)
            {
                var scene = Object.FindFirstObjectByType<MenuScene>();
                if (scene == null || scene.m_dirLight == null) return;   // not loaded yet
                _light = scene.m_dirLight;
                _rotation = _light.transform.rotation;
                _intensity = _light.intensity;
                _applied = float.NaN;
            }
            if (height == _applied) return;
            _applied = height;
            var d = _rotation * Vector3.forward;
            var flat = new Vector3(d.x, 0f, d.z).normalized;
            var a = height * Mathf.Deg2Rad;
            _light.transform.rotation = Quaternion.LookRotation(flat * Mathf.Cos(a) - Vector3.up * Mathf.Sin(a));
            // Full at 2 degrees and above, none at -2 and below; e.g. 0 gives half.
            _light.intensity = _intensity * Mathf.Clamp01((height + 2f) / 4f);
        }
        public void Restore()
        {
            if (_light != null) { _light.transform.rotation = _rotation; _light.intensity = _intensity; }
            _light = null; _applied = float.NaN;
        }
    }
}
