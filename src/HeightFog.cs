using System;
using BepInEx;
using BepInEx.Bootstrap;
using HarmonyLib;
using UnityEngine;
using UnityEngine.PostProcessing;

namespace WeatherOverhaul;

/// <summary>
/// Lends the camera's post-processing fog switch while our fog draws: off unless the diagnostics
/// setting forces it on, and given back on release.
/// </summary>
internal sealed class VanillaAir
{
    private sealed class ProfileFog : IFogSwitch
    {
        public readonly PostProcessingProfile Profile;
        public ProfileFog(PostProcessingProfile profile) => Profile = profile;
        public bool FogEnabled { get => Profile.fog.enabled; set => Profile.fog.enabled = value; }
        public object Key => Profile;
    }

    private readonly PostFogKeeper _keeper = new();
    private ProfileFog _fog;

    /// <summary>
    /// True while the profile's fog is off although we hold it.
    /// </summary>
    public bool PostFogOff => _keeper.Off;

    /// <param name="cam">Rig or main camera: decides the profile whose fog is lent.</param>
    public void Engage(Camera cam)
    {
        var behaviour = cam != null ? cam.GetComponent<PostProcessingBehaviour>() : null;
        PostProcessingProfile profile = behaviour != null ? behaviour.profile : null;
        if (profile == null) _fog = null;
        else if (_fog == null || _fog.Profile != profile) _fog = new ProfileFog(profile);
        bool force = WeatherDiagnostics.AirForcePostFogOn;
        // The force flag is one-shot: it is cleared on being read.
        WeatherDiagnostics.AirForcePostFogOn = false;
        _keeper.Engage(_fog, force);
    }

    /// <summary>
    /// Our fog fell away: the profile's fog switch is given back.
    /// </summary>
    public void Release()
    {
        _keeper.Release();
        _fog = null;
    }
}

/// <summary>
/// Tenure of one profile's fog switch: the standing the profile had before this mod's takeover is the
/// value given back, in every order of the keepers.
/// </summary>
internal sealed class PostFogKeeper
{
    private IFogSwitch _current;
    private bool _was;
    private bool _engaged;

    /// <summary>
    /// Someone else disabled the fog while we lend it.
    /// </summary>
    public bool Off => _engaged && _current != null && !_current.FogEnabled;

    /// <param name="profile">Vanilla profile's switch, null while sharing.</param>
    /// <param name="forceOn">The caller forces the vanilla fog on: wins over the claim.</param>
    public void Engage(IFogSwitch profile, bool forceOn)
    {
        if (!ReferenceEquals(profile, _current))
        {
            // A previous holding still in force counts the fog as on, so the recorded state does
            // not become our own "off".
            var abandoned = _engaged && _current != null && PostFogClaims.Found(_current.Key, _was);
            Release();
            _current = profile;
            if (profile == null) return;
            // Claim returns the first holder's record, which may differ from what the switch shows
            // now.
            _was = PostFogClaims.Claim(profile.Key, profile.FogEnabled || abandoned);
            _engaged = true;
        }
        if (_current == null) return;
        if (forceOn) _current.FogEnabled = true;
        else if (_current.FogEnabled) _current.FogEnabled = false;
    }

    /// <summary>
    /// Standing given back: the last holder takes the record's state, an unregistered one the
    /// keeper's own.
    /// </summary>
    public void Release()
    {
        // Only the holder whose release ends the record writes the switch back; others leave it.
        if (_engaged && _current != null && PostFogClaims.Release(_current.Key, _was, out var found)) _current.FogEnabled = found;
        _engaged = false;
        _current = null;
    }
}

/// <summary>
/// Coefficients of a slice depth coding.
/// </summary>
internal struct DepthCoding
{
    public float X;
    public float Y;
    public float Z;

    public DepthCoding(float x, float y, float z)
    {
        X = x;
        Y = y;
        Z = z;
    }
}

/// <summary>
/// Log-depth math the volume and the GPU code share, kept free of Unity so tests can stand on it.
/// </summary>
internal static class VolumeGrid
{
    /// <summary>
    /// Screen tile edge of a slice voxel.
    /// </summary>
    public const int VoxelPixels = 8;

    public const float Uniformity = 0.75f;

    /// <summary>
    /// The maximum with 0.5 makes C always 0.5, since 0.001 * 0.75 is far below it.
    /// </summary>
    private static float C => Math.Max(0.5f, 0.001f * Uniformity);
    private static float Log2(float v) => (float)(Math.Log(v) / Math.Log(2));

    /// <summary>
    /// Coding: d = x + y * log2(z - Z).
    /// </summary>
    public static DepthCoding Encoding(float near, float far)
    {
        var c = C;
        // The scale is set so that far encodes to 1 and near to 0. Example: near 0 and far 1000
        // give y = 1 / log2(501), about 0.1115.
        float y = 1f / Log2(c * (far - near) + 1f);
        return new DepthCoding(Log2(c) * y, y, near - 1f / c);
    }

    /// <summary>
    /// Inverse coding: z = x * 2^(y * d) + Z.
    /// </summary>
    public static DepthCoding Decoding(float near, float far)
    {
        var c = C;
        return new DepthCoding(1f / c, Log2(c * (far - near) + 1f), near - 1f / c);
    }

    /// <summary>
    /// Encoded slice depth of distance z.
    /// </summary>
    public static float Encode(float z, DepthCoding e) => e.X + e.Y * Log2(Math.Max(1e-30f, z - e.Z));

    /// <summary>
    /// Distance of an encoded slice depth d.
    /// </summary>
    public static float Decode(float d, DepthCoding p) => p.X * (float)Math.Pow(2.0, d * p.Y) + p.Z;

    /// <summary>
    /// Slice-centre distance of the last slice: the reach, for texture reach tests.
    /// </summary>
    public static float LastSliceDistance(DepthCoding decoding, int slices) => Decode(1f - 0.5f / Math.Max(1, slices), decoding);

    /// <summary>
    /// Screen tile grid sizing.
    /// </summary>
    public static void Size(int screenW, int screenH, out int w, out int h)
    {
        // Ceiling division covers partial tiles: 1920 by 1080 gives 240 by 135.
        w = Math.Max(1, (screenW + VoxelPixels - 1) / VoxelPixels);
        h = Math.Max(1, (screenH + VoxelPixels - 1) / VoxelPixels);
    }
}

/// <summary>
/// The volume's sun constants: share and fade.
/// </summary>
internal static class VolumeLight
{
    /// <summary>
    /// Daytime share of the sun's intensity.
    /// </summary>
    public const float DayShare = 0.30f;

    /// <summary>
    /// Night share of the light's intensity.
    /// </summary>
    public const float NightShare = 0.15f;

    public const float Glow = 1.5f;

    /// <summary>
    /// Where the sun shaft starts fading: full strength till four fifths of the shaft range.
    /// </summary>
    public const float FadeFrom = 0.8f;

    /// <summary>
    /// Density variation of the shaft fog: strength 0.3 over cells of 180 metres, drifting with the wind.
    /// </summary>
    public const float NoiseStrength = 0.3f;
    public const float NoiseScale = 1f / 180f;
    public const float DriftSpeed = 2f;

    /// <summary>
    /// Moves the noise offset along the wind's direction at the drift speed.
    /// </summary>
    public static void Drift(ref double x, ref double z, float windX, float windZ, float dt)
    {
        if (!(dt > 0f) || float.IsNaN(windX) || float.IsNaN(windZ) || float.IsInfinity(dt)) return;
        // Only the wind's direction matters: drift is always DriftSpeed metres per second.
        double len = Math.Sqrt(windX * (double)windX + windZ * (double)windZ);
        if (len < 1e-6) return;
        x += windX / len * DriftSpeed * dt;
        z += windZ / len * DriftSpeed * dt;
    }

    /// <summary>
    /// The fog's share of the light's intensity, by the part of day.
    /// </summary>
    public static float SunShare(float lightIntensity, bool night)
    {
        if (!(lightIntensity > 0f)) return 0f;
        var daily = night ? NightShare : DayShare;
        // A hotter light must not reach past the intended share.
        return daily * Math.Min(1f, lightIntensity);
    }

    /// <summary>
    /// Example: a 500 m range fades from 400 to 500.
    /// </summary>
    public static void Fade(float range, out float start, out float end)
    {
        start = FadeFrom * range;
        end = range;
    }
}
