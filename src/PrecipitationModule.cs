using System;
using System.Collections.Generic;
using UnityEngine;
using Object = UnityEngine.Object;

namespace WeatherOverhaul;

/// <summary>
/// Snow and rain of our own in place of the game's: a camera-following field
/// of flakes and one of rain streaks, each drifting with the wind, plus the
/// lamps' glow in the rain and steam over fires. The game's own particles are
/// hidden while ours run and handed back when they stop.
/// </summary>
internal sealed class PrecipitationModule : IWeatherModule
{
    /// <summary>
    /// The rain and steam shaders are not in ShadersRequired. Enable checks each one on its own, so
    /// a device that lacks one turns off only that part.
    /// </summary>
    const string FlakesShader = "Hidden/WeatherOverhaul/SnowFlakes";
    const string VolumeShader = "Hidden/WeatherOverhaul/GroundSnowVolume";
    const string HalfVolumeShader = "Hidden/WeatherOverhaul/GroundSnowVolumeHalf";
    const string RainShader = "Hidden/WeatherOverhaul/RainStreaks";
    const string SteamShader = "Hidden/WeatherOverhaul/FireSteam";

    readonly PrecipitationConfig _cfg;
    readonly ShaderLibrary _shaders;
    readonly ILog _log;
    NativeSnow _native;
    NativeRain _nativeRain;
    Snowfall _snowfall;
    Rainfall _rainfall;
    float _rainIntensity;
    RainLights _lights;
    // Which lights have a shadow map of their own: decided once per frame, not once per light.
    readonly RainLampShade _lampShade;
    FireSteam _steam;
    FireWatch _fires;
    Snowfall.Buffers _buffers;
    Camera _camera;
    Vector3 _lastPosition;
    float _intensity;
    bool _rainOff, _glowOff, _steamOff;
    float _flakeScale = 1f;
    bool _volumeAllowed = true;

    /// <summary>
    /// Only the flakes and the ground volume are required. The other shaders are tested one by one
    /// in Enable.
    /// </summary>
    public string[] ShadersRequired { get; } =
        { FlakesShader, VolumeShader };

    public PrecipitationModule(PrecipitationConfig cfg, ShaderLibrary shaders, ILog log)
    {
        _cfg = cfg;
        _shaders = shaders;
        _lampShade = new RainLampShade(shaders);
        _log = log;
    }

    public string Name => "Precipitation";
    public bool ConfigEnabled => _cfg.Enabled.Value;
    public OwnershipFlags Owns => OwnershipFlags.Precipitation;

    /// <summary>
    /// Resets the rain, glow and steam flags, so a part turned off by a failure comes back on the
    /// next Enable.
    /// </summary>
    public void Enable()
    {
        _native = new NativeSnow();
        _nativeRain = new NativeRain();
        // The surface the flakes rest on is the colliders' unless another mod publishes a
        // height of its own through PrecipitationSurface. Static: the provider is nothing
        // this one module owns.
        PrecipitationSurface.Log = _log;
        _rainOff = !Supported(RainShader, "rain");
        _steamOff = !Supported(SteamShader, "steam over fires");
        _glowOff = false;
        // Attach comes last, once the natives and flags exist. It detaches any earlier hookup
        // first, so enabling twice never listens twice.
        PrecipitationPatches.Attach(this);
    }

    /// <summary>
    /// A part whose shader the graphics device cannot run stays off, and the game's own
    /// effect stays in its place.
    /// </summary>
    bool Supported(string shader, string what)
    {
        if (_shaders.IsSupported(shader)) return true;
        _log.Warn($"[precipitation] {shader} is not supported on this graphics device: no {what} of ours (the game's stays).");
        return false;
    }

    public void Disable()
    {
        // Detached first: from here on the world change handlers see no module and call nothing in
        // it while it is torn down.
        PrecipitationPatches.Detach();
        Stop();
        // The buffers outlive any single snowfall, which is rebuilt on a jump or a stop. They are
        // released only here.
        _buffers?.Dispose();
        _buffers = null;
        _native = null;
        _nativeRain = null;
        WeatherDiagnostics.PrecipitationParticles = 0;
    }

    public void ApplyProfile(HardwareTier tier)
    {
        // Low gives 0.5, Medium 0.75 and anything else 1. This scales the intensity handed to both
        // fields, and Low also drops the ground volume.
        _flakeScale = tier == HardwareTier.Low ? 0.5f : tier == HardwareTier.Medium ? 0.75f : 1f;
        _volumeAllowed = tier != HardwareTier.Low;
    }

    public void Tick(in WeatherState s)
    {
        // A handler's failure is raised here, at the start of the module's own tick, not inside
        // the game code that raised the event.
        PrecipitationPatches.Failure.ThrowIfFailed("a world change handler");

        Camera cam = Camera.main;
        Player player = Player.m_localPlayer;
        if (!s.InWorld || s.Forced || cam == null
            || (player != null && (player.IsTeleporting() || player.InInterior()))
            || Character.InInterior(cam.transform.position))
        {
            Stop();
            return;
        }

        // The camera was swapped or jumped more than 70 m (4900 squared) since the last frame, as
        // on a teleport. Both fields are rebuilt at the new spot and fade in again from zero.
        if (cam != _camera || (cam.transform.position - _lastPosition).sqrMagnitude > 70 * 70)
        {
            DisposeSnowfall();
            DisposeRainfall();
            _intensity = 0f;
            _rainIntensity = 0f;
        }

        _camera = cam;
        _lastPosition = cam.transform.position;

        // Snow runs unguarded, so a throw there ends the whole tick. Rain runs before glow and
        // steam because both read whether a rain field exists this frame.
        TickSnow(s, cam);
        if (!_rainOff)
        {
            try { TickRain(s, cam); }
            catch (Exception e) { _rainOff = PartFailed("rain", e, StopRain); }
        }
        if (!_glowOff)
        {
            try { TickGlow(cam); }
            catch (Exception e) { _glowOff = PartFailed("the drops' glow", e, StopGlow); }
        }
        if (!_steamOff)
        {
            try { TickSteam(cam); }
            catch (Exception e) { _steamOff = PartFailed("steam over fires", e, StopSteam); }
        }
    }

    /// <summary>
    /// Only the failed part stops; the others keep running. The failure is logged as it is,
    /// and a failure while stopping is logged too.
    /// </summary>
    bool PartFailed(string part, Exception e, Action stop)
    {
        _log.Error($"[precipitation] the {part} failed and is off until Precipitation is turned off and on again or a new world is entered: {e.GetType().Name}: {e.Message}");
        try { stop(); }
        catch (Exception s)
        {
            _log.Warn($"[precipitation] the {part} also failed while stopping: {s.GetType().Name}: {s.Message}");
        }
        // Always true; the caller stores it as that part's off flag.
        return true;
    }

    /// <summary>
    /// Steam over the fires near the camera while it rains or the world is still wet;
    /// once it is no longer wanted and none is left rising, all of it is released.
    /// </summary>
    void TickSteam(Camera cam)
    {
        float wet = WeatherDiagnostics.WorldWetness;
        // A wetness above 0.02 keeps the steam going after the rain has stopped.
        bool wanted = _cfg.FireSteam.Value && (_rainfall != null || wet > 0.02f);

        // Once steam is no longer wanted, it is kept ticking with no fires and zero wetness until
        // the last puff has risen. Only then is it released.
        if (!wanted && (_steam == null || _steam.Live == 0))
        {
            StopSteam();
            return;
        }
        if (_steam == null)
        {
            _steam = new FireSteam(_shaders.Find(SteamShader));
            _fires = new FireWatch();
        }

        if (wanted) _fires.Tick(cam.transform.position, Time.deltaTime);
        else _fires.Clear();

        _steam.Tick(_fires.Flames, wanted ? wet : 0, Time.deltaTime);
        WeatherDiagnostics.FireSteamLive = _steam.Live;
        WeatherDiagnostics.FlamesWatched = _fires.Flames.Count;
    }

    void StopSteam()
    {
        _steam?.Dispose();
        _steam = null;
        _fires?.Dispose();
        _fires = null;
        WeatherDiagnostics.FireSteamLive = 0;
        WeatherDiagnostics.FlamesWatched = 0;
    }

    /// <summary>
    /// While it rains, or while drips fall from roofs, the lamps near the camera
    /// light up the drops. Otherwise the game's light is all that stands there.
    /// </summary>
    void TickGlow(Camera cam)
    {
        if (_cfg.RainGlow.Value && (_rainfall != null
            || WeatherDiagnostics.RoofDripsLive > 0))
        {
            _lights ??= new RainLights();
            // Which lamps have a map is asked once for all of them this frame.
            _lampShade.Begin(cam.transform.position);
            _lights.Tick(cam.transform.position, _lampShade.Of);
            WeatherDiagnostics.RainLightsLive = _lights.Count;
            WeatherDiagnostics.RainLightsMapped = _lights.Mapped;
            WeatherDiagnostics.RainLightsHidden = _lights.Hidden;
        }
        else StopGlow();
    }

    void StopGlow()
    {
        _lights?.Dispose();
        _lights = null;
        _lampShade.Destroy();
        WeatherDiagnostics.RainLightsHidden = 0;
        WeatherDiagnostics.RainLightsMapped = 0;
        WeatherDiagnostics.RainLightsLive = 0;
    }

    void TickSnow(in WeatherState s, Camera cam)
    {
        // Blends the transition's source and target snowfall. The target rate is 1 per 0.6 s, so
        // going from 0 to 1 takes 0.6 s (about 0.028 a frame at 60 fps).
        float density = WeatherBlend.Fall(s.FromSnowFall, _native.DensityFor(s.FromEnvironment),
            s.TargetSnowFall, _native.DensityFor(s.Environment), s.Transition);
        _intensity = Mathf.MoveTowards(_intensity, density, Time.deltaTime / 0.6f);
        WeatherDiagnostics.PrecipitationDensity = density;

        // Below 0.001 no new flakes are wanted. An existing field keeps running at zero until its
        // last flake is gone, and only then is the game's snow handed back.
        bool offRender = _intensity <= 0.001f;
        if (offRender)
        {
            if (_snowfall == null || _snowfall.Count == 0) { StopSnow(); return; }
        }
        else
        {
            // Built lazily at the camera. Without a ZoneSystem the water level is negative
            // infinity.
            _snowfall ??= new Snowfall(_shaders.Find(FlakesShader), cam.transform.position,
                _shaders.Find(VolumeShader), PrecipitationSurface.At, _shaders.Find(HalfVolumeShader),
                _buffers ??= new Snowfall.Buffers())
            {
                WaterLevel = ZoneSystem.instance != null ? ZoneSystem.instance.m_waterLevel : float.NegativeInfinity,
                HalfResolutionVolume = true,
            };
        }
        // Set every frame, before the field is advanced.
        SunShadowMap.PreferredSun = EnvMan.instance != null ? EnvMan.instance.m_dirLight : null;
        _snowfall.GroundDrift = _cfg.GroundDrift.Value;
        _snowfall.VolumeAllowed = _volumeAllowed;
        _snowfall.SetIntensity(offRender ? 0f : _intensity * _flakeScale);

        Vector3 dir = EnvMan.instance != null ? EnvMan.instance.GetWindDir() : Vector3.zero;
        float strength = EnvMan.instance != null ? EnvMan.instance.GetWindIntensity() : 0f;
        _snowfall.Move(cam.transform.position, dir, strength);
        _snowfall.Play();
        _native.Hide();
        WeatherDiagnostics.PrecipitationParticles = _snowfall.Count;
        WeatherDiagnostics.SnowUnseenKills = _snowfall.UnseenKills;
        WeatherDiagnostics.SnowSupportKills = _snowfall.SupportKills;
        WeatherDiagnostics.SnowGroundWraps = _snowfall.GroundWraps;
        WeatherDiagnostics.SnowPlainWraps = _snowfall.PlainWraps;
        WeatherDiagnostics.GroundDriftVolume = _snowfall.VolumeDrawn;
        WeatherDiagnostics.NativeSnowHidden = _native.Count;
    }

    void TickRain(in WeatherState s, Camera cam)
    {
        // With rain turned off in the config, the density goes to 0 and the streaks fade out over
        // 0.6 s instead of vanishing.
        float density = _cfg.Rain.Value
            ? WeatherBlend.Fall(s.FromRain, _nativeRain.DensityFor(s.FromEnvironment),
                    s.TargetRain, _nativeRain.DensityFor(s.Environment), s.Transition)
              * _cfg.RainIntensity.Value
            : 0f;
        _rainIntensity = Mathf.MoveTowards(_rainIntensity, density, Time.deltaTime / 0.6f);
        WeatherDiagnostics.RainDensity = density;

        bool offRender = _rainIntensity <= 0.001f;
        if (offRender)
        {
            // Both the streaks and the haze must be gone before the field is released.
            if (_rainfall == null || _rainfall.Count + _rainfall.HazeCount == 0) { StopRain(); return; }
        }
        else
        {
            _rainfall ??= new Rainfall(_shaders.Find(RainShader), cam.transform.position)
            {
                WaterLevel = ZoneSystem.instance != null ? ZoneSystem.instance.m_waterLevel : float.NegativeInfinity,
            };
        }
        // Rain is scaled by the same hardware factor as the flakes.
        _rainfall.SetIntensity(offRender ? 0f : _rainIntensity * _flakeScale);

        Vector3 dir = EnvMan.instance != null ? EnvMan.instance.GetWindDir() : Vector3.zero;
        float strength = EnvMan.instance != null ? EnvMan.instance.GetWindIntensity() : 0f;
        _rainfall.Move(cam.transform.position, dir, strength);
        _rainfall.Play();
        _nativeRain.Hide();
        WeatherDiagnostics.RainParticles = _rainfall.Count;
        WeatherDiagnostics.NativeRainHidden = _nativeRain.Count;
    }

    // Redoes the occlusion in an area, or everywhere when none is given, and passes
    // the change on to whoever listens for shelter changes.
    internal void Refresh(Bounds? area)
    {
        // The fields are redone before the listeners are told, so a listener that reads them sees
        // the new state.
        if (area is Bounds b)
        {
            _snowfall?.RefreshOcclusion(b);
            _rainfall?.RefreshOcclusion(b);
        }
        else
        {
            _snowfall?.RefreshOcclusion();
            _rainfall?.RefreshOcclusion();
        }
        PrecipitationPatches.NotifyShelter(area);
    }

    /// <summary>
    /// A new shelter invalidates the occlusion. A removed one also drops whatever rested on it,
    /// which Removed handles.
    /// </summary>
    internal void Added(Bounds area)
    {
        _snowfall?.InvalidateOcclusion(area);
        _rainfall?.InvalidateOcclusion(area);
        PrecipitationPatches.NotifyShelter(area);
    }

    internal void Removed(Bounds area)
    {
        _snowfall?.RemovedSupport(area);
        _rainfall?.RemovedSupport(area);
        PrecipitationPatches.NotifyShelter(area);
    }

    void Stop()
    {
        // Every part is stopped, whatever its off flag says, so nothing of ours stays on screen
        // and every native effect is handed back.
        StopSnow();
        StopRain();
        StopGlow();
        StopSteam();
    }

    void StopRain()
    {
        DisposeRainfall();
        // Disposed but not nulled: the next rain tick uses the same object again to read densities
        // and hide the streaks.
        _nativeRain?.Dispose();
        _rainIntensity = 0f;
        WeatherDiagnostics.RainParticles = 0;
        // The native streaks are handed back to the game right away.
        WeatherDiagnostics.NativeRainHidden = 0;
    }

    void DisposeRainfall()
    {
        _rainfall?.Dispose();
        _rainfall = null;
    }

    void StopSnow()
    {
        DisposeSnowfall();
        // Kept, not nulled, like the native rain: TickSnow reads it again on the next frame.
        _native?.Dispose();
        _intensity = 0f;
        WeatherDiagnostics.PrecipitationParticles = 0;
        // The native field is handed back to the game right away.
        WeatherDiagnostics.NativeSnowHidden = 0;
        WeatherDiagnostics.GroundDriftVolume = false;
    }

    void DisposeSnowfall()
    {
        _snowfall?.Dispose();
        _snowfall = null;
    }
}

/// <summary>
/// Listens to the world changes that move what snow and rain are cut against,
/// only while the module runs: Attach at Enable, Detach at Disable.
/// </summary>
internal static class PrecipitationPatches
{
    /// <summary>
    /// Half the side of a square around the camera in x and z. Height is ignored, so a piece 50 m
    /// above the camera still counts.
    /// </summary>
    const float Reach = 72f;
    /// <summary>
    /// Half-size of the 16 m box redone around a piece whose bounds were never measured.
    /// </summary>
    const float UnknownExtent = 16f;

    /// <summary>
    /// Bounds measured when a piece is added, so its removal clears the same area that was added.
    /// </summary>
    static readonly Dictionary<Piece, Bounds> Shelters = new();

    /// <summary>
    /// A failure in one of the world change handlers; the module throws it on its next tick.
    /// </summary>
    internal static readonly HandlerFailure Failure = new();

    /// <summary>
    /// Raised with the area where shelter changed – a piece placed or removed, terrain
    /// rebuilt – or with none when everything was redone.
    /// </summary>
    internal static event Action<Bounds?> ShelterChanged;

    internal static void NotifyShelter(Bounds? area)
        => ShelterChanged?.Invoke(area);

    /// <summary>
    /// Only changes within reach of the camera matter; without a camera everything counts.
    /// </summary>
    static bool Near(Vector3 position)
    {
        Camera cam = Camera.main;
        // Unity's null test, which also treats a destroyed camera as none.
        if (!cam) return true;
        Vector3 c = cam.transform.position;
        return Mathf.Abs(position.x - c.x) < Reach && Mathf.Abs(position.z - c.z) < Reach;
    }

    /// <summary>
    /// Each handler is wrapped once and kept, so the same delegate instance is added and removed.
    /// The guard records a throw in Failure instead of letting it escape.
    /// </summary>
    static readonly System.Action<TerrainChange> OnTerrainRebuilt =
        Failure.Guard<TerrainChange>(TerrainRebuilt);

    static readonly System.Action<Heightmap> OnTerrainUnloading =
        Failure.Guard<Heightmap>(TerrainUnloading);

    static readonly System.Action<MineRock5> OnRockRebuilding =
        Failure.Guard<MineRock5>(RockRebuilding);

    static readonly System.Action<Piece> OnShelterAdded =
        Failure.Guard<Piece>(ShelterAdded);

    static readonly System.Action<Piece> OnShelterRemoved =
        Failure.Guard<Piece>(ShelterRemoved);

    static readonly List<Collider> ColliderScratch = new();
    static readonly List<Renderer> RendererScratch = new();
    internal static PrecipitationModule Module { get; private set; }

    public static void Attach(PrecipitationModule module)
    {
        Detach();
        Module = module;
        Failure.Clear();
        Listen();
    }

    public static void Detach()
    {
        if (Module == null) return;
        Module = null;
        Unlisten();
    }

    static int _listeners;

    // Counted: the handlers are added with the first listener and removed with the last.
    internal static void Listen()
    {
        // Counted: the handlers are added only on the first Listen and removed only on the last
        // Unlisten.
        if (_listeners++ > 0) return;
        WorldChanges.TerrainRebuilt += OnTerrainRebuilt;
        WorldChanges.TerrainUnloading += OnTerrainUnloading;
        WorldChanges.RockRebuilding += OnRockRebuilding;
        WorldChanges.PieceAdded += OnShelterAdded;
        WorldChanges.PieceRemoving += OnShelterRemoved;
    }

    internal static void Unlisten()
    {
        // An Unlisten with no listener left does nothing, so the count never goes below zero.
        if (_listeners == 0 || --_listeners > 0) return;
        WorldChanges.TerrainRebuilt -= OnTerrainRebuilt;
        WorldChanges.TerrainUnloading -= OnTerrainUnloading;
        WorldChanges.RockRebuilding -= OnRockRebuilding;
        WorldChanges.PieceAdded -= OnShelterAdded;
        WorldChanges.PieceRemoving -= OnShelterRemoved;
        Shelters.Clear();
    }

    /// <summary>
    /// With no module attached, listeners are still told about the area.
    /// </summary>
    static void Refreshed(Bounds b)
    {
        if (Module != null) Module.Refresh(b);
        else NotifyShelter(b);
    }

    static void Added(Bounds b)
    {
        if (Module != null) Module.Added(b);
        else NotifyShelter(b);
    }

    static void Removed(Bounds b)
    {
        if (Module != null) Module.Removed(b);
        else NotifyShelter(b);
    }

    public static void Clear() => Shelters.Clear();

    static void TerrainRebuilt(TerrainChange change)
    {
        // Only a change of heights moves the surface that snow and rain are cut against.
        if (!change.Heights) return;
        MeshRenderer r = change.Chunk.GetComponent<MeshRenderer>();
        if (r) Refreshed(r.bounds);
    }

    static void TerrainUnloading(Heightmap chunk)
    {
        MeshRenderer r = chunk.GetComponent<MeshRenderer>();
        if (r) Removed(r.bounds);
    }

    static void RockRebuilding(MineRock5 rock)
    {
        MeshRenderer r = rock.GetComponent<MeshRenderer>();
        if (r) Removed(r.bounds);
    }

    static void ShelterAdded(Piece piece)
    {
        // A far piece is not recorded. Its removal then takes the unmeasured branch, which skips
        // it again if it is still far.
        if (!Near(piece.transform.position)) return;
        // The piece's area is its colliders' world bounds together with its renderers'.
        Bounds b = new Bounds(piece.transform.position, Vector3.one);
        piece.GetComponentsInChildren(ColliderScratch);
        foreach (Collider c in ColliderScratch)
        {
            // Triggers and disabled colliders shelter nothing.
            if (c && !c.isTrigger && c.enabled) b.Encapsulate(c.bounds);
        }
        // A piece's renderers are often children beside the collider, so their bounds count too.
        piece.GetComponentsInChildren(RendererScratch);
        foreach (Renderer r in RendererScratch) b.Encapsulate(r.bounds);
        // The scratch lists are shared and static. They are cleared so they hold no references
        // between calls.
        ColliderScratch.Clear();
        RendererScratch.Clear();
        // A piece added twice keeps its latest bounds.
        Shelters[piece] = b;
        Added(b);
    }

    static void ShelterRemoved(Piece piece)
    {
        if (Shelters.TryGetValue(piece, out Bounds b))
        {
            Shelters.Remove(piece);
            Removed(b);
        }
        // A piece ShelterAdded never measured: the area around it is redone, if it is near.
        else if (piece && Near(piece.transform.position))
        {
            Refreshed(new Bounds(piece.transform.position, Vector3.one * UnknownExtent));
        }
    }
}

/// <summary>
/// What the flakes rest on, by the mod that knows it: where ground has grown past the collider
/// floor (a structure's ramp, a placed floor), that mod sets Height and the flakes read their
/// surface from it. Where it is unset the surface is the collider height. The default pays nothing.
/// </summary>
public static class PrecipitationSurface
{
    /// <summary>
    /// Given a position and the collider height there, returns the height of the surface the
    /// snow rests on. A provider that throws is dropped.
    /// </summary>
    public static System.Func<UnityEngine.Vector3, float, float> Height;

    internal static ILog Log;

    internal static float At(UnityEngine.Vector3 position, float colliderHeight)
    {
        // Read once into a local, so the check and the call use the same provider.
        System.Func<UnityEngine.Vector3, float, float> provider = Height;
        if (provider == null) return colliderHeight;
        try { return provider(position, colliderHeight); }
        catch (System.Exception e)
        {
            // Dropped: from here on the colliders stand.
            Height = null;
            Log?.Warn($"[precipitation] the surface height provider ({provider.Method.DeclaringType?.FullName}) threw {e.GetType().Name}: {e.Message}; the drift lies on the colliders.");
            return colliderHeight;
        }
    }
}
