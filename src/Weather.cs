/*
 * Holds the published weather snapshot along with helpers that reduce an environment to 0-or-1
 * weather amounts, blend them, and carry multiplicative tuning. WeatherTune stores each factor as
 * an offset from 1, so its default value is neutral, with every factor 1 and cloud cover 0.
 */
using System;
using BrateRix.Shared;
using Unity.Mathematics;

namespace WeatherOverhaul;

public static class Weather
{
    /// <summary>
    /// Only this assembly can set it, and readers get a copy of the struct on each access.
    /// </summary>
    public static WeatherState Current { get; internal set; }
}

public struct WeatherState
{
    public bool InWorld;
    public bool HasPlayer;
    public bool MainMenu;
    public string Environment;
    public bool Forced;
    public bool CameraUnderWater;
    public float Transition;
    public float Rain;
    public float Wetness;
    public float SnowFall;
    public float Snowiness;
    public float Fog;
    public float Lightning;
    public float SnowBuildup;
    public float WindX;
    public float WindZ;
    public float WindStrength;
    public int WorldSeed;
    public int Day;
    public double WorldSeconds;
    public long Period;
    public float DayFraction;
    public float SunDirX;
    public float SunDirY;
    public float SunDirZ;
    public float SunR;
    public float SunG;
    public float SunB;
    public float SkySunDirX;
    public float SkySunDirY;
    public float SkySunDirZ;
    public int Biome;
    public float PlayerX;
    public float PlayerY;
    public float PlayerZ;
    public DayVariation Variation;
    public float TargetRain;
    public float TargetSnowFall;
    public float TargetFog;
    public float TargetLightning;
    public float TargetSnowBuildup;
    public float TargetGameClouds;
    public string FromEnvironment;
    public float FromRain;
    public float FromSnowFall;
    public WeatherTune Tune;

    /// <summary>
    /// True when the game's light points away from the sky's sun, which is a negative dot product
    /// of the two directions.
    /// </summary>
    public bool GameLightIsMoon => SunDirX * SkySunDirX + SunDirY * SkySunDirY + SunDirZ * SkySunDirZ < 0f;
}

internal static class WeatherBlend
{
    public static float RainOf(in EnvDescriptor e)
    {
        // A wet environment that also counts as snowy gives no rain, so it is treated as all snow.
        return e.IsWet && SnowOf(e) == 0f ? 1f : 0f;
    }

    public static float SnowOf(in EnvDescriptor e)
    {
        // Snowy with any buildup, or when particles are present and it is either freezing or has
        // snow particles; && binds tighter than ||.
        return e.SnowBuildup > 0f || e.HasParticles && (e.IsFreezing || e.HasSnowParticles) ? 1f : 0f;
    }

    public static float FreezingOf(in EnvDescriptor e)
    {
        return e.IsFreezing ? 1f : 0f;
    }

    public static float LightningOf(in EnvDescriptor e)
    {
        return e.HasLightning ? 1f : 0f;
    }

    public static bool IsBlending(bool forced, bool hasPrev, bool hasNext)
    {
        // Uses non-short-circuit &, so all three flags are evaluated. Blending needs both
        // environments and no forced weather.
        return !forced & hasPrev & hasNext;
    }

    public static float Blend(float from, float to, float t)
    {
        // Only t is clamped, so progress outside [0, 1] holds at one end: Blend(0.2, 1, 1.5) is 1.
        return from + (to - from) * Math.Min(1f, Math.Max(0f, t));
    }

    /// <summary>
    /// Each side falls at its amount times its particle density against the game's own Rain or Snow,
    /// and the two blend by t, so a heavy weather turning to a light one thins out as it turns.
    /// </summary>
    public static float Fall(float fromAmount, float fromDensity, float toAmount, float toDensity, float t)
    {
        // Amounts are clamped to [0, 1] but densities are not. From 1 * 0.8 and to 0.5 * 0.4 = 0.2
        // at t 0.5 gives 0.5.
        return Blend(Math.Min(1f, Math.Max(0f, fromAmount)) * fromDensity, Math.Min(1f, Math.Max(0f, toAmount)) * toDensity, t);
    }
}

public struct WeatherTune
{
    public float CloudCover;
    private float _cloudBrightness;
    private float _skyBrightness;
    private float _visibility;
    private float _light;
    private float _tintR;
    private float _tintG;
    private float _tintB;

    /// <summary>
    /// The setters do no clamping; only Of, and through it Combine and Lerp, sanitises values.
    /// </summary>
    public float CloudBrightness
    {
        get => 1f + _cloudBrightness;
        set => _cloudBrightness = value - 1f;
    }

    public float SkyBrightness
    {
        get => 1f + _skyBrightness;
        set => _skyBrightness = value - 1f;
    }

    public float Visibility
    {
        get => 1f + _visibility;
        set => _visibility = value - 1f;
    }

    public float Light
    {
        get => 1f + _light;
        set => _light = value - 1f;
    }

    public float TintR
    {
        get => 1f + _tintR;
        set => _tintR = value - 1f;
    }

    public float TintG
    {
        get => 1f + _tintG;
        set => _tintG = value - 1f;
    }

    public float TintB
    {
        get => 1f + _tintB;
        set => _tintB = value - 1f;
    }

    /// <summary>
    /// Neutral means cloud cover 0 and every factor exactly 1.
    /// </summary>
    public bool IsNeutral => Same(default);

    /// <summary>
    /// Looks only at the light and tint factors, ignoring cover and brightness.
    /// </summary>
    public bool LightNeutral => _light == 0f && _tintR == 0f && _tintG == 0f && _tintB == 0f;

    /// <summary>
    /// Compares the stored offsets exactly, with no tolerance.
    /// </summary>
    public bool Same(in WeatherTune o)
    {
        return CloudCover == o.CloudCover
            && _cloudBrightness == o._cloudBrightness && _skyBrightness == o._skyBrightness
            && _visibility == o._visibility && _light == o._light
            && _tintR == o._tintR && _tintG == o._tintG && _tintB == o._tintB;
    }

    /// <summary>
    /// Cover is clamped to [-1, 1], and NaN becomes 0. Each factor turns NaN or infinity into 1 and
    /// negatives into 0, with no upper bound.
    /// </summary>
    public static WeatherTune Of(float cloudCover, float cloudBrightness = 1f, float skyBrightness = 1f, float visibility = 1f,
        float light = 1f, float tintR = 1f, float tintG = 1f, float tintB = 1f)
    {
        return new WeatherTune
        {
            CloudCover = float.IsNaN(cloudCover) ? 0f : Math.Min(1f, Math.Max(-1f, cloudCover)),
            CloudBrightness = Factor(cloudBrightness),
            SkyBrightness = Factor(skyBrightness),
            Visibility = Factor(visibility),
            Light = Factor(light),
            TintR = Factor(tintR),
            TintG = Factor(tintG),
            TintB = Factor(tintB),
        };
    }

    /// <summary>
    /// Covers add and factors multiply, then Of clamps again: covers 0.7 and 0.6 give 1, and
    /// brightness 1.2 and 0.5 give 0.6.
    /// </summary>
    public static WeatherTune Combine(in WeatherTune a, in WeatherTune b)
    {
        return Of(a.CloudCover + b.CloudCover,
            a.CloudBrightness * b.CloudBrightness,
            a.SkyBrightness * b.SkyBrightness,
            a.Visibility * b.Visibility,
            a.Light * b.Light,
            a.TintR * b.TintR, a.TintG * b.TintG, a.TintB * b.TintB);
    }

    public static WeatherTune Lerp(in WeatherTune a, in WeatherTune b, float t)
    {
        // A NaN t counts as 1, which jumps straight to b.
        t = float.IsNaN(t) ? 1f : Math.Min(1f, Math.Max(0f, t));
        return Of(L(a.CloudCover, b.CloudCover, t), L(a.CloudBrightness, b.CloudBrightness, t), L(a.SkyBrightness, b.SkyBrightness, t), L(a.Visibility, b.Visibility, t),
            L(a.Light, b.Light, t),
            L(a.TintR, b.TintR, t), L(a.TintG, b.TintG, t), L(a.TintB, b.TintB, t));
    }

    private static float Factor(float v)
    {
        return float.IsNaN(v) || float.IsInfinity(v) ? 1f : Math.Max(0f, v);
    }

    private static float L(float a, float b, float t)
    {
        return a + (b - a) * t;
    }
}
