/*
 * Describes a sky as a flat CloudParams value and builds it from the weather.
 * CloudRegimes.Classify picks a CloudRegime from precipitation, fog, biome, lightning and game
 * cloudiness. CloudRegimes.For then fills that regime's CloudParams from the Base defaults and the
 * day's variation. CloudBlender hands CloudParams.Lerp and MapDifference to its base for easing
 * between values. CloudProfile maps a hardware tier to a CloudQuality and applies configured
 * overrides, and CloudDomeSchedule hands out the fraction of the dome to redraw on each call.
 * CloudRegimes.BrokenShare is mutable static state and moves the fair/broken split used by both
 * Classify and FairType.
 */
using System;
using BepInEx;
using UnityEngine;

namespace WeatherOverhaul;

/// <summary>
/// One full cloud description. Every field is a plain float or Rgb, so the whole set can be
/// interpolated field by field.
/// </summary>
internal struct CloudParams
{
    public float Cumulus;
    public float Altostratus;
    public float Cumulonimbus;
    public float Rain;
    public float Cirrus;
    public float Layer;
    public float DensityMultiplier;
    public float ShapeFactor;
    public float ShapeScale;
    public float ErosionFactor;
    public float ErosionScale;
    public float MicroErosionFactor;
    public float MicroErosionScale;
    public float BottomAltitude;
    public float AltitudeRange;
    public float WindSpeed;
    public float Darkness;
    public float DeckTop;
    public Rgb Tint;
    public Rgb Glow;
    public float Storminess;
    public float Brightness;
    public float GameAnchor;
    public float GameShare;
    public float GameFloor;
    public float BaseBand;
    public float BaseShape;
    public float BaseScale;
    public float Variety;
    public float Towers;
    public float PresetSparse;
    public float PresetCloudy;
    public float PresetOvercast;
    public float PresetStormy;

    public float Veil;
    public float VeilLift;
    public float Altocumulus;
    public float AltostratusBlend;
    public float Congestus;
    public float BrightnessScale;
    public float RainDeck;

    /// <summary>
    /// Thins rain cover by the veil clamped to 0..1. Veil 1 removes the cover, and a NaN veil
    /// leaves it as is.
    /// </summary>
    public static float RainCoverUnderVeil(float cover, float veil) => cover * (1f - Math.Clamp(float.IsNaN(veil) ? 0f : veil, 0f, 1f));

    public float PresetWeight => Math.Min(1f, PresetSparse + PresetCloudy + PresetOvercast + PresetStormy);
    /// <summary>
    /// The heaviest single contributor, with Cumulus counted at 60%. Cumulus 1 alone reads 0.6, and
    /// Altostratus 0.8 alone reads 0.8.
    /// </summary>
    public float Overcast => Math.Min(1f, Math.Max(Math.Max(Math.Max(Altostratus, Rain), Math.Max(Cumulus * 0.6f, Cumulonimbus)), Veil));

    /// <summary>
    /// What a sky is allowed to show of the night map and stars, by how overcast it is: clear sky shows them
    /// at full strength, overcast sky hides them entirely (smooth off over the last tenth, so the evening
    /// clouding over does not switch them off suddenly).
    /// </summary>
    public static float NightLayerVisibility(float overcast)
    {
        if (float.IsNaN(overcast))
        {
            return 1f;
        }

        // Stays 1 up to 0.9 and reaches 0 at 1 by smoothstep, so 0.95 gives 0.5. NaN counts as
        // clear.
        float t = Math.Min(1f, Math.Max(0f, (overcast - 0.9f) / 0.1f));
        return 1f - (t * t * (3f - 2f * t));
    }

    /// <summary>
    /// Clamps t to 0..1 and interpolates every field linearly except BaseScale, which takes b's
    /// value at any t.
    /// </summary>
    public static CloudParams Lerp(in CloudParams a, in CloudParams b, float t)
    {
        t = Math.Min(1f, Math.Max(0f, t));
        return new CloudParams
        {
            Cumulus = L(a.Cumulus, b.Cumulus, t),
            Altostratus = L(a.Altostratus, b.Altostratus, t),
            Cumulonimbus = L(a.Cumulonimbus, b.Cumulonimbus, t),
            Rain = L(a.Rain, b.Rain, t),
            Cirrus = L(a.Cirrus, b.Cirrus, t),
            Layer = L(a.Layer, b.Layer, t),
            DensityMultiplier = L(a.DensityMultiplier, b.DensityMultiplier, t),
            ShapeFactor = L(a.ShapeFactor, b.ShapeFactor, t),
            ShapeScale = L(a.ShapeScale, b.ShapeScale, t),
            ErosionFactor = L(a.ErosionFactor, b.ErosionFactor, t),
            ErosionScale = L(a.ErosionScale, b.ErosionScale, t),
            MicroErosionFactor = L(a.MicroErosionFactor, b.MicroErosionFactor, t),
            MicroErosionScale = L(a.MicroErosionScale, b.MicroErosionScale, t),
            BottomAltitude = L(a.BottomAltitude, b.BottomAltitude, t),
            AltitudeRange = L(a.AltitudeRange, b.AltitudeRange, t),
            WindSpeed = L(a.WindSpeed, b.WindSpeed, t),
            Darkness = L(a.Darkness, b.Darkness, t),
            DeckTop = L(a.DeckTop, b.DeckTop, t),
            Tint = L(a.Tint, b.Tint, t),
            Glow = L(a.Glow, b.Glow, t),
            Storminess = L(a.Storminess, b.Storminess, t),
            Brightness = L(a.Brightness, b.Brightness, t),
            GameAnchor = L(a.GameAnchor, b.GameAnchor, t),
            GameShare = L(a.GameShare, b.GameShare, t),
            GameFloor = L(a.GameFloor, b.GameFloor, t),
            BaseBand = L(a.BaseBand, b.BaseBand, t),
            BaseShape = L(a.BaseShape, b.BaseShape, t),
            BaseScale = b.BaseScale,
            Variety = L(a.Variety, b.Variety, t),
            Towers = L(a.Towers, b.Towers, t),
            PresetSparse = L(a.PresetSparse, b.PresetSparse, t),
            PresetCloudy = L(a.PresetCloudy, b.PresetCloudy, t),
            PresetOvercast = L(a.PresetOvercast, b.PresetOvercast, t),
            PresetStormy = L(a.PresetStormy, b.PresetStormy, t),
            Veil = L(a.Veil, b.Veil, t),
            VeilLift = L(a.VeilLift, b.VeilLift, t),
            Altocumulus = L(a.Altocumulus, b.Altocumulus, t),
            AltostratusBlend = L(a.AltostratusBlend, b.AltostratusBlend, t),
            Congestus = L(a.Congestus, b.Congestus, t),
            BrightnessScale = L(a.BrightnessScale, b.BrightnessScale, t),
            RainDeck = L(a.RainDeck, b.RainDeck, t)
        };
    }

    static float L(float a, float b, float t) => a + ((b - a) * t);
    static Rgb L(Rgb a, Rgb b, float t) => new(L(a.R, b.R, t), L(a.G, b.G, t), L(a.B, b.B, t));

    /// <summary>
    /// The largest absolute change among Cumulus, Altostratus, Cumulonimbus, Rain and Towers. Other
    /// fields do not count, so two values that differ only elsewhere score 0.
    /// </summary>
    public static float MapDifference(in CloudParams a, in CloudParams b) =>
        Math.Max(Math.Max(Math.Abs(a.Cumulus - b.Cumulus), Math.Abs(a.Altostratus - b.Altostratus)),
            Math.Max(Math.Max(Math.Abs(a.Cumulonimbus - b.Cumulonimbus), Math.Abs(a.Rain - b.Rain)), Math.Abs(a.Towers - b.Towers)));

    // The volume's density ramps in below the cloud bottom over a distance that grows with how far below the
    // clouds the camera is.
    public static void FadeIn(float bottomAltitude, float altitudeRange, float cameraAltitude, out float start, out float distance)
    {
        // The camera's height below the bottom is floored at 50, so a camera inside or above the
        // clouds still gets a short ramp: start 10, distance 25 for large ranges. Example: bottom
        // 1200, camera 200, range 2000 give height 1000, start min(400, 200) = 200 and distance
        // min(600, 500) = 500.
        float height = Math.Max(bottomAltitude - cameraAltitude, 50f);
        start = Math.Max(0.3f, Math.Min(altitudeRange * 0.2f, height * 0.2f));
        distance = Math.Min(altitudeRange * 0.3f, height * 0.5f);
    }
}

internal static class CloudRegimes
{
    /// <summary>The share of the cloud-type scale that belongs to the broken decks.</summary>
    public static float BrokenShare = 0.5f;
    /// <summary>
    /// The game cloudiness range over which a broken day's game cover ramps from none to full.
    /// </summary>
    public const float GameCloudsFrom = 0.5f;
    public const float GameCloudsShut = 2f;
    public const float BrokenShareDefault = 0.5f;

    /// <summary>The value below which the fair type strip ends.</summary>
    static float FairBelow => 1f - (float.IsNaN(BrokenShare) ? BrokenShareDefault : Clamp01(BrokenShare));
    /// <summary>Rescales a type value in the fair strip, so the type variation survives a narrowed strip.</summary>
    public static float FairType(float type) { float below = FairBelow; return below > 0f ? Clamp01(type * 0.5f / below) : type; }

    /// <summary>
    /// Checks in a fixed order. Snow of 0.5 or more comes first (Blizzard when fog also reaches
    /// 0.04). Next is rain of 0.5 or more: Storm when the environment name contains "thunder" in
    /// any case, otherwise Rain, including for a null name. Then fog of 0.015 or more, and only
    /// after that the day's cloud type.
    /// </summary>
    public static CloudRegime Classify(string environment, float rain, float snow, float fog, in BrateRix.Shared.DayVariation v)
    {
        if (snow >= 0.5f)
        {
            return fog >= 0.04f ? CloudRegime.Blizzard : CloudRegime.Snow;
        }

        if (rain >= 0.5f)
        {
            return environment?.IndexOf("thunder", System.StringComparison.OrdinalIgnoreCase) >= 0 ? CloudRegime.Storm : CloudRegime.Rain;
        }

        if (fog >= 0.015f)
        {
            return CloudRegime.Fog;
        }

        // The fair type strip is only part of the day-type scale: the rest belongs to the broken decks.
        return v.CloudType < FairBelow ? CloudRegime.Fair : CloudRegime.Broken;
    }

    /// <summary>
    /// The biome-aware overload: the ash lands wear the ash deck (the ash storm under lightning), a snowfall
    /// in the polar biome without buildup stays clear, rain with lightning is a storm, and otherwise the core
    /// precedence applies, with game clouds turning a fair day broken.
    /// </summary>
    /// <param name="gameClouds">The game's cloud coverage.</param>
    public static CloudRegime Classify(string environment, float rain, float snow, float fog, in BrateRix.Shared.DayVariation v, int biome, float lightning, float snowBuildup, float gameClouds)
    {
        // Biome 32 wins over every other input, snow included, and chooses by lightning alone.
        if (biome == 32)
        {
            return lightning >= 0.5f ? CloudRegime.AshStorm : CloudRegime.Ash;
        }

        // Only snowfall with no buildup in biome 64 is caught here; with buildup it falls through
        // to Snow or Blizzard.
        if (biome == 64 && snow >= 0.5f && snowBuildup <= 0f)
        {
            return CloudRegime.PolarClear;
        }

        // Rain with lightning is a Storm whatever the environment name says, but only when snow
        // would not take precedence.
        if (snow < 0.5f && rain >= 0.5f && lightning >= 0.5f)
        {
            return CloudRegime.Storm;
        }

        CloudRegime regime = Classify(environment, rain, snow, fog, in v);
        // The cutoff is GameCloudsFrom, so a promoted day's GameCover starts at exactly zero.
        if (regime == CloudRegime.Fair && gameClouds >= GameCloudsFrom)
        {
            return CloudRegime.Broken;
        }

        return regime;
    }

    /// <summary>
    /// The game cover of a broken day: none at GameCloudsFrom, full at GameCloudsShut.
    /// </summary>
    public static float GameCover(CloudRegime regime, float gameClouds) =>
        regime == CloudRegime.Broken ? Clamp01((gameClouds - GameCloudsFrom) / (GameCloudsShut - GameCloudsFrom)) : 0f;

    /// <summary>
    /// Starts from Base and overwrites only the fields each regime sets, so an enum value with no
    /// case returns Base unchanged. main maps CloudCover 0.25..0.75 to 0..1 and rain maps
    /// PrecipitationScale 0.7..1.3 to 0..1, both clamped; CloudCover 0.5 gives main 0.5.
    /// </summary>
    public static CloudParams For(CloudRegime regime, in BrateRix.Shared.DayVariation v)
    {
        float main = Clamp01((v.CloudCover - 0.25f) / 0.5f);
        float rain = Clamp01((v.PrecipitationScale - 0.7f) / 0.6f);
        CloudParams p = Base();

        switch (regime)
        {
            case CloudRegime.Fair:
                {
                    // FairType stretches the fair strip to 0..0.5 whatever BrokenShare is. With
                    // BrokenShare 0.7 the strip ends at 0.3, and type 0.15 becomes 0.25. If the
                    // strip is empty, the type passes through unchanged.
                    float fair = FairType(v.CloudType);
                    // Cumulus stays 0 until main passes 0.25, that is CloudCover 0.375, then rises
                    // to 0.55 at full cover.
                    p.Cumulus = 0.55f * Clamp01((main - 0.25f) / 0.75f);
                    // Cirrus climbs from 0.2 to 0.7 as fair goes from 0 to 0.5.
                    p.Cirrus = 0.2f + (0.5f * Clamp01(fair * 2f));
                    p.WindSpeed = 10f;
                    // Altocumulus steps from 0 to 0.3 as fair crosses 0.275, then climbs to 0.4 at
                    // 0.425.
                    p.Altocumulus = fair * 2f > 0.55f ? 0.3f + ((0.1f * Clamp01((fair * 2f - 0.55f) / 0.3f))) : 0f;
                    // Congestus is full for fair up to 0.3 and gone at 0.5, and it fades again as
                    // main goes from 0.3 to 0.5. Fair 0.4 with main 0.4 gives 0.5·0.5 = 0.25.
                    p.Congestus = Clamp01((0.5f - fair) / 0.2f) * (1f - Clamp01((main - 0.3f) / 0.2f));
                    p.Towers = 1f;
                    p.DensityMultiplier = 0.7f;
                    break;
                }

            case CloudRegime.Broken:
                // Broken decks scale with main: Cumulus runs 0.55 to 0.8 and Altostratus 0.15 to
                // 0.4.
                p.Cumulus = 0.55f + (0.25f * main);
                p.Altostratus = 0.15f + (0.25f * main);
                p.Cirrus = 0.3f;
                p.Altocumulus = 0.3f + (0.1f * main);
                p.AltostratusBlend = 0.3f;
                p.DensityMultiplier = 0.78f;
                p.ShapeFactor = 0.85f;
                p.WindSpeed = 12f;
                break;

            // Rain and Storm set GameAnchor 1, which drops the brightness term in CloudLook.For
            // and leaves the gain to GameShare.
            case CloudRegime.Rain:
                p.Altostratus = 0.85f + (0.1f * main);
                p.Rain = 0.5f + (0.4f * rain);
                p.Storminess = 1f;
                p.DensityMultiplier = 0.5f;
                p.ShapeFactor = 0.5f;
                p.ErosionFactor = 0.6f;
                p.WindSpeed = 15f;
                p.Darkness = 2f;
                p.GameAnchor = 1f;
                p.GameShare = 0.9f;
                break;

            case CloudRegime.Storm:
                p.Altostratus = 0.85f + (0.1f * main);
                p.Cumulonimbus = 0.4f + (0.4f * main);
                p.Rain = 0.7f + (0.3f * rain);
                p.Storminess = 1f;
                p.DensityMultiplier = 0.5f;
                p.ShapeFactor = 0.5f;
                p.ErosionFactor = 0.85f;
                // Storm and AshStorm use a 10000 range and DeckTop 0.35. In CloudLook.For the
                // larger range shrinks ReliefBase to 500/10000 = 0.05 of variety.
                p.AltitudeRange = 10000f;
                p.WindSpeed = 22f;
                p.Darkness = 16f;
                p.DeckTop = 0.35f;
                p.GameAnchor = 1f;
                p.GameShare = 0.6f;
                break;

            case CloudRegime.Snow:
                p.Cumulus = 0.55f + (0.15f * main);
                p.Altostratus = 0.35f + (0.2f * main);
                p.Rain = 0.2f;
                p.DensityMultiplier = 0.45f;
                p.ShapeFactor = 0.6f;
                p.BottomAltitude = 600f;
                p.AltitudeRange = 2000f;
                p.WindSpeed = 14f;
                p.Darkness = 1.4f;
                p.Storminess = 0.7f;
                break;

            // Only Blizzard sets Veil, which makes Overcast 1 and would zero any cover passed
            // through RainCoverUnderVeil with it.
            case CloudRegime.Blizzard:
                p.Cumulus = 0.7f;
                p.Altostratus = 0.8f + (0.1f * main);
                p.Veil = 1f;
                p.Rain = 0.55f;
                p.DensityMultiplier = 0.5f;
                p.ShapeFactor = 0.45f;
                p.BottomAltitude = 500f;
                p.AltitudeRange = 2200f;
                p.WindSpeed = 18f;
                p.Darkness = 1.8f;
                p.Storminess = 1f;
                break;

            case CloudRegime.Fog:
                p.Cumulus = 0.2f;
                p.Altostratus = 0.6f + (0.3f * main);
                p.DensityMultiplier = 0.35f;
                p.ShapeFactor = 0.6f;
                p.BottomAltitude = 400f;
                p.AltitudeRange = 1200f;
                p.WindSpeed = 6f;
                break;

            case CloudRegime.Ash:
                p.Cumulus = 0.45f;
                p.Altostratus = 1f;
                p.Rain = 0.3f;
                p.DensityMultiplier = 0.5f;
                p.ShapeFactor = 0.4f;
                p.BottomAltitude = 1000f;
                p.AltitudeRange = 3000f;
                p.WindSpeed = 12f;
                p.Darkness = 6f;
                p.Storminess = 0.5f;
                break;

            case CloudRegime.AshStorm:
                p.Cumulus = 0.5f;
                p.Altostratus = 1f;
                p.Cumulonimbus = 0.6f;
                p.Rain = 0.6f;
                p.DensityMultiplier = 0.5f;
                p.ShapeFactor = 0.6f;
                p.BottomAltitude = 900f;
                p.AltitudeRange = 10000f;
                p.WindSpeed = 22f;
                p.Darkness = 12f;
                p.DeckTop = 0.35f;
                p.Storminess = 1f;
                break;

            case CloudRegime.PolarClear:
                p.Cumulus = 0.05f;
                p.Altostratus = 0.3f + (0.2f * main);
                p.Cirrus = 0.6f;
                p.DensityMultiplier = 0.25f;
                p.BottomAltitude = 3000f;
                p.AltitudeRange = 1000f;
                p.WindSpeed = 8f;
                break;

        }

        return p;
    }

    /// <summary>
    /// The clouds' wind speed, scaled by the wind strength.
    /// </summary>
    public static float WindSpeed(in CloudParams p, float windStrength) => p.WindSpeed * (0.6f + (0.8f * Clamp01(windStrength)));

    /// <summary>
    /// Shared defaults for every regime. Fields left out, such as the cloud amounts, Storminess and
    /// GameAnchor, start at 0.
    /// </summary>
    static CloudParams Base() => new()
    {
        DensityMultiplier = 0.4f,
        ShapeFactor = 0.9f,
        ShapeScale = 5f,
        ErosionFactor = 0.8f,
        ErosionScale = 107f,
        MicroErosionFactor = 0.5f,
        MicroErosionScale = 200f,
        BottomAltitude = 1200f,
        AltitudeRange = 2000f,
        WindSpeed = 10f,
        Darkness = 1f,
        DeckTop = 1f,
        Tint = new Rgb(1f, 1f, 1f),
        Brightness = 1f,
        BaseBand = 600f,
        BaseShape = 0.9f,
        BaseScale = 1f,
        Variety = 1f,
        BrightnessScale = 1f,
        RainDeck = 1f
    };

    /// <summary>
    /// NaN fails both comparisons and reaches the final check, so it maps to 0.
    /// </summary>
    static float Clamp01(float v) => v < 0f ? 0f : (v > 1f ? 1f : (float.IsNaN(v) ? 0f : v));
}

/// <summary>
/// Hands its Eased base CloudParams.Lerp, MapDifference, Seconds (10) and Threshold (0.0005). Under
/// MapDifference, 0.0005 is a change of that size in any one of its five fields.
/// </summary>
internal sealed class CloudBlender : Eased<CloudParams>
{
    public CloudBlender() : base(
        (a, b, t) => CloudParams.Lerp(in a, in b, t),
        (a, b) => CloudParams.MapDifference(in a, in b),
        Seconds,
        Threshold)
    {
    }

    public const float Seconds = 10f;
    public const float Threshold = 0.0005f;
}

public enum CloudRegime : byte
{
    Fair,
    Broken,
    Rain,
    Storm,
    Snow,
    Blizzard,
    Fog,
    Ash,
    AshStorm,
    PolarClear
}

/// <summary>
/// Per-tier render budget: step counts, dome and shadow map sizes, the dome slice count and a
/// shadow refresh interval.
/// </summary>
public struct CloudQuality
{
    public int PrimarySteps;
    public int LightSteps;
    public bool MicroErosion;
    public int DomeSlices;
    public int DomeSteps;
    public int DomeLightSteps;
    public int DomeSize;
    public int ShadowSize;
    public int ShadowInterval;
}

internal static class CloudProfile
{
    /// <summary>
    /// Low, Medium and High have their own presets, and any other tier gets the largest one (96
    /// primary steps, 1024 shadow map). Low splits the dome into 16 slices where the others use 8.
    /// </summary>
    public static CloudQuality For(HardwareTier tier)
    {
        switch (tier)
        {
            case HardwareTier.Low:
                return new CloudQuality
                {
                    PrimarySteps = 32,
                    LightSteps = 4,
                    MicroErosion = false,
                    DomeSize = 128,
                    DomeSlices = 16,
                    DomeSteps = 24,
                    DomeLightSteps = 3,
                    ShadowSize = 256,
                    ShadowInterval = 8
                };
            case HardwareTier.Medium:
                return new CloudQuality
                {
                    PrimarySteps = 48,
                    LightSteps = 6,
                    MicroErosion = false,
                    DomeSize = 256,
                    DomeSlices = 8,
                    DomeSteps = 32,
                    DomeLightSteps = 4,
                    ShadowSize = 512,
                    ShadowInterval = 4
                };
            case HardwareTier.High:
                return new CloudQuality
                {
                    PrimarySteps = 64,
                    LightSteps = 6,
                    MicroErosion = true,
                    DomeSize = 256,
                    DomeSlices = 8,
                    DomeSteps = 32,
                    DomeLightSteps = 4,
                    ShadowSize = 512,
                    ShadowInterval = 2
                };
            default:
                return new CloudQuality
                {
                    PrimarySteps = 96,
                    LightSteps = 8,
                    MicroErosion = true,
                    DomeSize = 512,
                    DomeSlices = 8,
                    DomeSteps = 48,
                    DomeLightSteps = 6,
                    ShadowSize = 1024,
                    ShadowInterval = 2
                };
        }
    }

    /// <summary>
    /// A negative configuredSteps keeps the tier's value. Zero or more is clamped to 16..256, so 0
    /// becomes 16 and 1000 becomes 256.
    /// </summary>
    public static CloudQuality With(CloudQuality q, int configuredSteps)
    {
        if (configuredSteps >= 0)
        {
            q.PrimarySteps = Math.Min(256, Math.Max(16, configuredSteps));
        }

        return q;
    }

    /// <summary>
    /// Non-positive sizes keep the tier's values. Others snap to a power of two within the dome
    /// range 128..512 or the shadow range 256..1024.
    /// </summary>
    public static CloudQuality WithMaps(CloudQuality q, int domeSize, int shadowSize)
    {
        if (domeSize > 0)
        {
            q.DomeSize = NearestPowerOfTwo(domeSize, 128, 512);
        }

        if (shadowSize > 0)
        {
            q.ShadowSize = NearestPowerOfTwo(shadowSize, 256, 1024);
        }

        return q;
    }

    /// <summary>
    /// Walks powers of two from min to max, so min must itself be one, and keeps the closest. A tie
    /// keeps the smaller one because the test is strict. Example: 384 in 128..512 is 128 away from
    /// both 256 and 512, so it gives 256. Any value above max gives max.
    /// </summary>
    static int NearestPowerOfTwo(int value, int min, int max)
    {
        int best = min;
        for (int p = min; p <= max; p *= 2)
        {
            if (Math.Abs(p - value) < Math.Abs(best - value))
            {
                best = p;
            }
        }
        return best;
    }
}

/// <summary>
/// Splits the dome redraw over calls. The first call after construction or Restart covers 0..1 in
/// full, then calls cycle through equal slices. With 8 slices the next calls give 0..0.125,
/// 0.125..0.25 and so on, wrapping after 0.875..1.
/// </summary>
internal sealed class CloudDomeSchedule
{
    bool _full = true;
    int _next;

    public void Restart() => _full = true;

    public void Next(int slices, out float start, out float end)
    {
        // One slice or fewer always means a full redraw, and it also clears the pending full flag.
        if (_full || slices <= 1)
        {
            _full = false;
            _next = 0;
            start = 0f;
            end = 1f;
            return;
        }

        // Capped at 64. Taking _next modulo slices keeps the cycle in range when the slice count
        // changes between calls.
        slices = Math.Min(slices, 64);
        int slice = _next % slices;
        _next = (slice + 1) % slices;
        start = (float)slice / slices;
        end = (float)(slice + 1) / slices;
    }
}
