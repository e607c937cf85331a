using UnityEngine;

namespace WeatherOverhaul;

/// <summary>
/// Decides for the rain's glow what each lamp has: a shadow map of its own, or a guess from
/// whether the lamp and the camera stand under a roof. Begin runs once per frame, before any
/// light is asked about.
/// </summary>
internal sealed class RainLampShade
{
    static readonly int ShadowsId = Shader.PropertyToID("_WO_LampShadows");
    static readonly int InfoTexId = Shader.PropertyToID("_WO_LampShadowInfoTex");

    /// <summary>
    /// The number of lamp shadow maps the rain asks for each frame.
    /// </summary>
    const int Shadows = 4;

    readonly ShaderLibrary _shaders;
    readonly System.Func<Light, Vector2> _of;
    LampMaps _maps;
    bool _asked;
    Texture2DArray _noMaps;
    Texture2D _noInfo;

    // The guess, where there are no maps: whether each light and the camera stand
    // under a roof, tested again after a while.
    bool _cameraRoofed;
    readonly System.Collections.Generic.Dictionary<Light, (bool roofed, float asked)>
        _roofed = new();
    const float RoofSeconds = 1.0f;

    // The camera is tested more often than the lights.
    const float CameraRoofSeconds = 0.25f;
    float _cameraAt = float.NegativeInfinity;

    public RainLampShade(ShaderLibrary shaders) { _shaders = shaders; _of = Shade; }

    /// <summary>
    /// What each light asked about this frame gets: x is how much of it shows, y its shadow
    /// map slot, or -1 where it has none.
    /// </summary>
    public System.Func<Light, Vector2> Of => _of;

    /// <summary>
    /// Once a frame, before anything asks: this frame's maps, or, without them, empty shadow
    /// textures and the camera's roof test.
    /// </summary>
    public void Begin(Vector3 eye)
    {
        // Acquired once per use. When no maps come back, the roof guess stands until Destroy
        // resets this.
        if (!_asked)
        {
            _asked = true;
            _maps = LampMaps.Acquire(_shaders.FindCompute("Volumetric"), _shaders.Find("Hidden/WeatherOverhaul/LampDepth"));
        }
        if (_maps != null)
        {
            _maps.Tick();
            _maps.BeginWants(LampMaps.User.Rain, 32, Shadows);
            return;
        }
        // No maps: the roof guess stands for the lamps, and the shaders are given empty shadows.
        float now = Time.unscaledTime;
        // A clock that reads earlier than the last test also forces a new test.
        if (now - _cameraAt >= CameraRoofSeconds || now < _cameraAt)
        {
            _cameraAt = now;
            _cameraRoofed = Cover.IsUnderRoof(eye);
        }
        // Cleared wholesale rather than trimmed; every light is simply tested again.
        if (_roofed.Count > MaxTracked) _roofed.Clear();
        if (_noMaps == null)
        {
            _noMaps = new Texture2DArray(1, 1, 1, TextureFormat.RHalf, false, true)
            { name = "WeatherOverhaul no lamp shadows", hideFlags = HideFlags.HideAndDontSave };
            _noInfo = new Texture2D(1, 1, TextureFormat.RGBAFloat, false, true)
            { name = "WeatherOverhaul no lamp shadow info", hideFlags = HideFlags.HideAndDontSave };
            _noInfo.SetPixel(0, 0, Color.clear);
            _noInfo.Apply(false, false);
        }
        Shader.SetGlobalTexture(ShadowsId, _noMaps);
        Shader.SetGlobalTexture(InfoTexId, _noInfo);
    }

    Vector2 Shade(Light l)
    {
        if (_maps != null)
        {
            // A light of our own shows in full and asks for no map.
            if (LampScan.UnderOwnRoot(l)) return new Vector2(1f, -1f);
            _maps.Want(LampMaps.User.Rain, l);
            int slot = _maps.KeptSlot(l);
            // A lamp not kept yet falls back to the game's own shadow slot.
            if (slot < 0) slot = _maps.GameSlot(l);
            // Where the air's lamps have a visibility for this light, that one is used.
            if (AirLamps.Current != null && AirLamps.Current.TryShown(l, out float visibility))
                return new Vector2(visibility, slot);
            // Without a visibility from the air lamps, a light shows fully with a slot and not at
            // all without one.
            return new Vector2(slot >= 0 ? 1f : 0f, slot);
        }
        float now = Time.unscaledTime;
        // Each light's roof test is reused for a second, keyed by the light object.
        if (!_roofed.TryGetValue(l, out var entry) || now - entry.asked >= RoofSeconds || now < entry.asked)
            _roofed[l] = entry = (Cover.IsUnderRoof(l.transform.position), now);
        return new Vector2(VolumeLight.RoofShare(entry.roofed, _cameraRoofed), -1f);
    }

    // Past this many lights the roof tests are forgotten and asked again.
    const int MaxTracked = 256;
    public void Destroy()
    {
        if (_maps != null) { _maps.Drop(LampMaps.User.Rain); _maps.Release(); }
        _maps = null;
        _asked = false;   // the next use may be a new world, with a new volume
        if (_noMaps != null) Object.Destroy(_noMaps);
        if (_noInfo != null) Object.Destroy(_noInfo);
        _noMaps = null;
        _noInfo = null;
        _roofed.Clear();
    }
}
