using UnityEngine;
using UnityEngine.Rendering;

namespace WeatherOverhaul;

// <summary>
// Casts the clouds' shadows from the sun: a map drawn along the sun's own axes, read either by
// the replacement deferred lighting or, where that cannot be taken, through the sun's cookie.
// </summary>
internal sealed class CloudShadows
{
    // The map's frame: the sun's axes and the window's centre.
    static readonly int OriginId     = Shader.PropertyToID("_WO_ShadowOrigin");
    static readonly int RightId      = Shader.PropertyToID("_WO_ShadowRight");
    static readonly int UpId         = Shader.PropertyToID("_WO_ShadowUp");
    static readonly int ForwardId    = Shader.PropertyToID("_WO_ShadowForward");
    static readonly int CenterId     = Shader.PropertyToID("_WO_ShadowCenter");
    static readonly int DebugId      = Shader.PropertyToID("_WO_ShadowDebug");
    // The map, for the replacement lighting.
    static readonly int MapId        = Shader.PropertyToID("_WO_CloudShadowMap");
    // World to map coordinates, set once per camera before culling.
    static readonly int WorldToUvId  = Shader.PropertyToID("_WO_CloudShadowWorldToUv");
    // The sun's direction, and whether it is on.
    static readonly int SunId        = Shader.PropertyToID("_WO_CloudShadowSun");

    // Only the game's own deferred lighting shader is replaced.
    const string GameDeferredShader = "ToonDeferredShading2017";

    readonly Material _material;
    readonly Shader _deferred;

    bool _lighting;
    bool _cookieOn;
    bool _hooked;
    bool _otherWarned;

    // The deferred lighting setting that was in place before it was taken.
    BuiltinShaderMode _deferredMode;
    Shader _deferredShader;

    RenderTexture _cookie;
    RenderTexture _waterCookie;

    // What the sun's light was given, put back when the sun is.
    Light _light;
    Texture _originalCookie;
    float _originalSize;

    // Which piece of the cookie is in hand this frame.
    int _frame;

    // A deferred lighting setting refused once is not checked again until it changes.
    bool _refusedChecked;
    BuiltinShaderMode _refusedMode;
    Shader _refusedShader;

    readonly CommandBuffer _cb = new() { name = "WeatherOverhaul cloud shadows" };
    readonly RenderTargetIdentifier[] _targets = new RenderTargetIdentifier[2];

    public static RenderTexture Map { get; private set; }
    public bool Applied => _light != null;
    public bool ViaLighting => _lighting;

    // How many times the map has been drawn.
    public int Renders { get; private set; }

    public CloudShadows(Shader shadows, Shader deferred)
    {
        _material = new Material(shadows) { hideFlags = HideFlags.HideAndDontSave };
        _deferred = deferred;
    }

    // <summary>Casts the mask from the sun itself.</summary>
    public void Apply(Light light, in CloudQuality q, float overcast, float seaLevel)
    {
        if (light == null)
        {
            Release();
            return;
        }

        // The previous light gets its cookie back before the new one is taken. The new light's own
        // cookie is recorded before any map is put on it.
        if (light != _light)
        {
            Release();
            _light = light;
            _originalCookie = light.cookie;
            _originalSize = light.cookieSize;
        }

        // The maps are made again only when their size changes.
        bool resized = _cookie == null || _cookie.width != q.ShadowSize;
        // Only width is compared, since the maps are always made square.
        if (resized)
        {
            ReleaseCookie();
            _cookie = CreateMap(q.ShadowSize, "WeatherOverhaul cloud shadows");
            _waterCookie = CreateMap(q.ShadowSize, "WeatherOverhaul cloud shadows on the water");
            _targets[0] = _cookie;
            _targets[1] = _waterCookie;
        }

        // The whole map when it is new, otherwise one band of it per frame, or the whole map
        // once per interval.
        int interval = Mathf.Max(1, q.ShadowInterval);
        // A new map has nothing from earlier frames in its other bands, so it is always drawn
        // whole.
        if (resized || WeatherDiagnostics.CloudMapsEveryFrame)
        {
            Render(light, overcast, seaLevel, 0, 1);
        }
        else if (!WeatherDiagnostics.CloudShadowFreeze)
        {
            if (WeatherDiagnostics.CloudShadowWhole)
            {
                if (CloudShadowMath.Due(_frame, interval))
                    Render(light, overcast, seaLevel, 0, 1);
            }
            else
            {
                // The double modulo keeps the band within 0 to interval-1 even if _frame wraps
                // negative. With interval 4 and frame 9, band 1 of 4 is drawn; over four frames
                // every band is drawn once.
                Render(light, overcast, seaLevel, (_frame % interval + interval) % interval, interval);
            }
        }

        _frame++;

        Map = _cookie;

        // With the game's own deferred lighting in place, the replacement reads the map and the
        // sun carries only the water's map; otherwise the sun carries the map as its cookie.
        if (!WeatherDiagnostics.CloudShadowViaCookie && TakeLighting())
        {
            // The sun's cookie is left to the water's map; the ground reads this global instead.
            Shader.SetGlobalTexture(MapId, _cookie);
            if (!_hooked)
            {
                Camera.onPreCull += OnPreCull;
                _hooked = true;
            }
            WaterCookie();
            // Returns so the main map is never also set as the sun's cookie.
            return;
        }

        // If the lighting was taken earlier, it is put back before falling back to the cookie.
        GiveLighting();
        SetCookie(light, _cookie);
    }

    // <summary>The map on the water, carried by the sun's cookie.</summary>
    void WaterCookie()
    {
        // With the water off, the sun gets its own cookie back.
        if (WeatherDiagnostics.CloudShadowWaterOff) { RestoreCookie(); return; }

        SetCookie(_light, _waterCookie);
    }

    // <summary>The sun given its cookie, over the whole window.</summary>
    void SetCookie(Light light, RenderTexture map)
    {
        light.cookie = map;
        // Must match the 4000 used in Render and OnPreCull, or the cookie and the map no longer
        // line up.
        light.cookieSize = 4000f;
        _cookieOn = true;
    }

    static RenderTexture CreateMap(int size, string name)
    {
        var t = new RenderTexture(size, size, 0, RenderTextureFormat.ARGB32, RenderTextureReadWrite.Linear)
        {
            name = name,
            wrapMode = TextureWrapMode.Repeat,
            filterMode = FilterMode.Bilinear,
            useMipMap = false,
            hideFlags = HideFlags.HideAndDontSave,
        };
        t.Create();
        return t;
    }

    // <summary>The light is back where it was.</summary>
    public void Release()
    {
        GiveLighting();
        RestoreCookie();
        // Comes after RestoreCookie, which needs _light to give the cookie back.
        _light = null;
        _originalCookie = null;
        Map = null;
    }

    // <summary>The light is back where it was, and the maps themselves are gone as well.</summary>
    public void Destroy()
    {
        Release();
        // Only Destroy releases the command buffer; after Release the object can be applied again.
        _cb.Release();
        ReleaseCookie();
        Object.Destroy(_material);
    }

    bool TakeLighting()
    {
        if (_lighting)
            return true;

        if (_deferred == null)
            return false;

        var mode = GraphicsSettings.GetShaderMode(BuiltinShaderType.DeferredShading);
        var shader = GraphicsSettings.GetCustomShader(BuiltinShaderType.DeferredShading);
        // The same mode and the same shader object as the last refusal are refused again without
        // another log or check.
        if (_refusedChecked && mode == _refusedMode && ReferenceEquals(shader, _refusedShader))
            return false;

        // Only the game's own deferred lighting is replaced; anything else is left alone.
        if (mode != BuiltinShaderMode.UseCustom || shader == null || shader.name != GameDeferredShader)
        {
            _refusedChecked = true;
            _refusedMode = mode;
            _refusedShader = shader;
            if (!_otherWarned)
            {
                WeatherOverhaulPlugin.Log.LogInfo(
                    $"[sky] the deferred lighting is not the game's own ({mode}, " +
                    $"{(shader != null ? shader.name : "no shader")}): the clouds' shadows go " +
                    $"by the sun's cookie.");
            }
            // Set even when the message was already given, so the refusal is logged at most once
            // for this object.
            _otherWarned = true;
            return false;
        }

        // A later refusal is then checked afresh rather than matched against an old one.
        _refusedChecked = false;
        _refusedShader = null;

        // The setting in force is kept before it is overwritten, so GiveLighting can put it back.
        _deferredMode = mode;
        _deferredShader = shader;
        GraphicsSettings.SetCustomShader(BuiltinShaderType.DeferredShading, _deferred);
        GraphicsSettings.SetShaderMode(BuiltinShaderType.DeferredShading, BuiltinShaderMode.UseCustom);
        _lighting = true;
        return true;
    }

    // <summary>
    // Puts the lighting back the way it was, and switches the water's map off. The cookie is
    // put back separately (RestoreCookie).
    // </summary>
    void GiveLighting()
    {
        if (_hooked)
        {
            Camera.onPreCull -= OnPreCull;
            _hooked = false;
        }
        // Clears the sun's vector to zero, w included (sun off), even when the lighting was never
        // taken.
        Shader.SetGlobalVector(SunId, Vector4.zero);

        if (!_lighting)
            return;

        // Only put back if nothing else has changed the setting meanwhile.
        var shader = GraphicsSettings.GetCustomShader(BuiltinShaderType.DeferredShading);
        // If something else has set its own shader meanwhile, that setting is left as it is; only
        // the flags are cleared.
        if (shader == _deferred)
        {
            GraphicsSettings.SetShaderMode(BuiltinShaderType.DeferredShading, _deferredMode);
            GraphicsSettings.SetCustomShader(BuiltinShaderType.DeferredShading, _deferredShader);
        }
        _lighting = false;
        _deferredShader = null;
    }

    // <summary>The sun's own cookie, given back.</summary>
    void RestoreCookie()
    {
        if (!_cookieOn)
            return;
        if (_light != null)
        {
            _light.cookie = _originalCookie;
            _light.cookieSize = _originalSize;
        }
        // Cleared even when the light is gone, so a later restore does nothing.
        _cookieOn = false;
    }

    // <summary>
    // The water's map and the map's frame, for each camera, from the sun's transform of that frame.
    // </summary>
    void OnPreCull(Camera cam)
    {
        if (_light == null || cam == null)
            return;

        if (_lighting && _waterCookie != null)
            WaterCookie();

        var t = _light.transform;
        const float size = 4000f;
        float scale = 1f / size;
        // Applied right to left: world to the sun's local space, then x and y scaled by 1/4000,
        // then moved by half. Local x = 1000 becomes u = 0.75; z stays in world units.
        var m = Matrix4x4.Translate(new Vector3(0.5f, 0.5f, 0f)) *
                Matrix4x4.Scale(new Vector3(scale, scale, 1f)) *
                t.worldToLocalMatrix;

        Shader.SetGlobalMatrix(WorldToUvId, m);

        var dir = t.forward;
        // w is 1 only while the light is active and enabled.
        Shader.SetGlobalVector(SunId, new Vector4(dir.x, dir.y, dir.z, _light.isActiveAndEnabled ? 1f : 0f));
    }

    void Render(Light light, float overcast, float seaLevel, int band, int bands)
    {
        var t = light.transform;

        // One window for the whole screen.
        const float size = 4000f;

        // The window follows the room.
        var cam = Camera.main;
        // With no main camera the window centres on the sun's own position.
        var room = cam != null ? cam.transform.position : t.position;
        var local = t.InverseTransformPoint(room);
        // Same mapping as the matrix in OnPreCull. The room at local (1000, -2000) gives centre
        // (0.75, 0).
        var centre = new Vector2(local.x / size + 0.5f, local.y / size + 0.5f);

        // The w components carry extra values for the shader: the window's size, the sea level and
        // the shadow strength.
        _material.SetVector(OriginId, new Vector4(t.position.x, t.position.y, t.position.z, size));
        _material.SetVector(RightId, new Vector4(t.right.x, t.right.y, t.right.z, seaLevel));
        _material.SetVector(UpId, new Vector4(t.up.x, t.up.y, t.up.z, CloudShadowMath.Strength(overcast)));
        _material.SetVector(ForwardId, new Vector4(t.forward.x, t.forward.y, t.forward.z, 0f));
        _material.SetVector(DebugId, new Vector4(
            WeatherDiagnostics.CloudShadowDisc,
            WeatherDiagnostics.CloudShadowDiscX,
            WeatherDiagnostics.CloudShadowDiscPlane, 0f));
        _material.SetVector(CenterId, new Vector4(centre.x, centre.y, 0.5f, 0f));

        _cb.Clear();
        // Only a band is drawn: the maps keep the others from the frames before, and a
        // whole-map render draws over all of it.
        _cb.SetRenderTarget(_targets, _cookie.depthBuffer);
        // Integer division makes the bands meet with no gap or overlap, and the last one ends at
        // the top. Height 512 in 3 bands gives rows 0-170, 170-341 and 341-512.
        int y0 = _cookie.height * band / bands;
        int y1 = _cookie.height * (band + 1) / bands;
        // A whole-map render sets no scissor.
        if (bands > 1)
            _cb.EnableScissorRect(new Rect(0f, y0, _cookie.width, y1 - y0));
        // Three vertices and no mesh; the shader makes the positions.
        _cb.DrawProcedural(Matrix4x4.identity, _material, 0, MeshTopology.Triangles, 3);
        if (bands > 1)
            _cb.DisableScissorRect();
        using (KeepActiveTarget.Begin())
            Graphics.ExecuteCommandBuffer(_cb);

        Renders++;
    }

    // <summary>The maps on their own.</summary>
    void ReleaseCookie()
    {
        if (_cookie == null)
            return;

        // The sun is given back before the maps go: nothing may point at them meanwhile.
        if (_light != null && (_light.cookie == _cookie || _light.cookie == _waterCookie))
            _light.cookie = _originalCookie;
        if (Map == _cookie)
            Map = null;

        // The two maps are always made together, so the water's map exists whenever the first
        // does.
        foreach (var t in new[] { _cookie, _waterCookie })
        {
            t.Release();
            Object.Destroy(t);
        }
        _cookie = _waterCookie = null;
    }
}
