/*
 * Runs our snowfall in place of the game's as an IWeatherModule. Enable must precede Tick, which
 * uses _native without a check. Each tick decides whether snow may play, eases an intensity toward
 * the weather's snowfall times NativeSnow's density ratio, creates the Snowfall when needed, and
 * drives it with camera and wind. It also hides the game's snow and publishes counters to
 * WeatherDiagnostics. Stop discards the Snowfall and restores the game's renderers.
 * PrecipitationPatches feeds world-change bounds to Refresh, Added and Removed.
 */
using UnityEngine;

namespace WeatherOverhaul;

// ---------------------------------------------------------------------------
// Precipitation: our flakes and the ground veil in place of the game's snow,
// wherever snow falls. While it runs, the game's snow particle sets are
// hidden; stopped, everything is the game's again.
// ---------------------------------------------------------------------------
internal sealed class PrecipitationModule : IWeatherModule
{
    private const string FlakesShader = "Hidden/WeatherOverhaul/SnowFlakes";
    private const string VolumeShader = "Hidden/WeatherOverhaul/GroundSnowVolume";
    private const string HalfVolumeShader = "Hidden/WeatherOverhaul/GroundSnowVolumeHalf";
    private readonly PrecipitationConfig _cfg;
    private readonly ShaderLibrary _shaders;
    private readonly ILog _log;
    private NativeSnow _native;
    private Snowfall _snowfall;
    private Snowfall.Buffers _buffers;   // per activation, not per Snowfall
    private UnityEngine.Camera _camera;
    /// <summary>
    /// The camera position seen last tick, used to detect jumps.
    /// </summary>
    private Vector3 _lastPosition;
    private float _intensity;
    private float _flakeScale = 1f;

    public PrecipitationModule(PrecipitationConfig cfg, ShaderLibrary shaders, ILog log)
    {
        _cfg = cfg;
        _shaders = shaders;
        _log = log;
    }

    public string Name => "Precipitation";
    public bool ConfigEnabled => _cfg.Enabled.Value;
    public OwnershipFlags Owns => OwnershipFlags.Precipitation;
    public string[] ShadersRequired { get; } = { FlakesShader, VolumeShader };

    /// <summary>
    /// Tick dereferences _native, so this must run before it.
    /// </summary>
    public void Enable()
    {
        _native = new NativeSnow();
        PrecipitationSurface.Log = _log;
        PrecipitationPatches.Attach(this);
    }

    /// <summary>
    /// Detaching first keeps handlers from reaching a half-stopped module. The buffers outlive Stop
    /// so a restart reuses them, and are only released here.
    /// </summary>
    public void Disable()
    {
        PrecipitationPatches.Detach();
        Stop();
        _buffers?.Dispose();
        _buffers = null;
        _native = null;
        WeatherDiagnostics.PrecipitationParticles = 0;
    }

    public void ApplyProfile(HardwareTier tier)
    {
        // Example: on Medium a full intensity of 1 becomes 0.75 flakes.
        _flakeScale = tier switch { HardwareTier.Medium => 0.75f, HardwareTier.Low => 0.5f, _ => 1f };
        _volumeAllowed = tier != HardwareTier.Low;
    }

    private bool _volumeAllowed = true;

    public void Tick(in WeatherState s)
    {
        // Rethrows here any failure a guarded world-change handler recorded.
        PrecipitationPatches.Failure.ThrowIfFailed("a world change handler");
        UnityEngine.Camera camera = UnityEngine.Camera.main;
        Player player = Player.m_localPlayer;
        // Snow stops outside the world, under forced weather, without a camera, and while the
        // player teleports or is indoors.
        if (!s.InWorld || s.Forced || camera == null ||
            (player != null && (player.IsTeleporting() || player.InInterior() ||
                                Character.InInterior(camera.transform.position))))
        {
            Stop();
            return;
        }

        // A short walk renews nothing; a new camera or a jump of more than
        // 70 units (teleport, death) starts the snowfall afresh.
        if (camera != _camera || (camera.transform.position - _lastPosition).sqrMagnitude > 70f * 70f)
        {
            DisposeSnowfall();
            _intensity = 0f;
        }
        _camera = camera;
        _lastPosition = camera.transform.position;

        // The weather's snowfall, scaled by its particle density against the
        // snow environment's, eased in and out over 0.6 s.
        float target = Mathf.Clamp01(s.SnowFall) * _native.DensityFor(s.Environment);
        _intensity = Mathf.MoveTowards(_intensity, target, Time.deltaTime / 0.6f);
        WeatherDiagnostics.PrecipitationDensity = target;
        // Near zero, flakes already in the air keep falling at intensity 0 until none are left,
        // and only then does Stop run.
        bool fading = _intensity <= 0.001f;
        // Not snowing and nothing left in the air: nothing to keep.
        if (fading && (_snowfall == null || _snowfall.Count == 0))
        { Stop(); return; }

        // Created only when needed. Without a ZoneSystem the water level is negative infinity, so
        // the sea stops nothing.
        if (_snowfall == null)
            _snowfall = new Snowfall(_shaders.Find(FlakesShader), _camera.transform.position,
                _shaders.Find(VolumeShader),
                PrecipitationSurface.At, _shaders.Find(HalfVolumeShader), _buffers ??= new Snowfall.Buffers())
                { WaterLevel = ZoneSystem.instance != null ? ZoneSystem.instance.m_waterLevel : float.NegativeInfinity, HalfResolutionVolume = true };
        SunShadowMap.PreferredSun = EnvMan.instance != null ? EnvMan.instance.m_dirLight : null;
        _snowfall.GroundDrift = _cfg.GroundDrift.Value;
        _snowfall.VolumeAllowed = _volumeAllowed;
        _snowfall.SetIntensity(fading ? 0f : _intensity * _flakeScale);

        Vector3 windDirection = EnvMan.instance != null ? EnvMan.instance.GetWindDir() : Vector3.zero;
        float windIntensity = EnvMan.instance != null ? EnvMan.instance.GetWindIntensity() : 0f;
        _snowfall.Move(camera.transform.position, windDirection, windIntensity, -1f);
        _snowfall.Play();
        // Runs every tick, so systems that appear later are also found and hidden.
        _native.Hide();
        WeatherDiagnostics.PrecipitationParticles = _snowfall.Count;
        WeatherDiagnostics.SnowUnseenKills = _snowfall.UnseenKills;
        WeatherDiagnostics.SnowSupportKills = _snowfall.SupportKills;
        WeatherDiagnostics.SnowGroundWraps = _snowfall.GroundWraps;
        WeatherDiagnostics.SnowPlainWraps = _snowfall.PlainWraps;
        WeatherDiagnostics.GroundDriftVolume = _snowfall.VolumeDrawn;
        WeatherDiagnostics.NativeSnowHidden = _native.Count;
    }

    internal void Refresh(Bounds? area)
    {
        if (_snowfall == null) return;
        if (area.HasValue) _snowfall.RefreshOcclusion(area.Value);
        else _snowfall.RefreshOcclusion();
    }

    internal void Added(Bounds area) => _snowfall?.InvalidateOcclusion(area);

    internal void Removed(Bounds area) => _snowfall?.RemovedSupport(area);

    /// <summary>
    /// Restores the game's renderers and zeroes the diagnostics, but keeps the buffers.
    /// </summary>
    private void Stop()
    {
        DisposeSnowfall();
        _native?.Dispose();
        _intensity = 0f;
        WeatherDiagnostics.PrecipitationParticles = 0;
        WeatherDiagnostics.NativeSnowHidden = 0;
        WeatherDiagnostics.GroundDriftVolume = false;
    }

    private void DisposeSnowfall()
    {
        _snowfall?.Dispose();
        _snowfall = null;
    }
}
