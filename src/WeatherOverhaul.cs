using System;
using BepInEx;
using HarmonyLib;
using UnityEngine;
using UnityEngine.Rendering;

namespace WeatherOverhaul;

/// <summary>
/// Air layers of the height fog: haze, morning mist and sea mist densities and optical depths, the
/// near haze, and the sky-rim fog tint read from the sky capture.
/// </summary>
internal static class HeightFog
{
    /// <summary>
    /// Visibility of a full morning mist.
    /// </summary>
    public const float MistVisibility = 400f;

    /// <summary>
    /// Scale height of the morning mist.
    /// </summary>
    public const float MistHeight = 25f;

    public const float NearHazeMaxGameFog = 0.006f;

    /// <summary>
    /// Default share of optical depth kept beyond the knee.
    /// </summary>
    public const float FarRate = 0.17f;

    /// <summary>
    /// Visibility of a full sea mist.
    /// </summary>
    public const float SeaMistView = 1500f;

    public const float SeaMistLayerHeight = 150f;

    public const float SeaSampleNear = 60f;

    public const float SeaSampleFar = 150f;

    public const int SeaSamples = 16;

    public const float MistMaxDepth = 0.8f;

    /// <summary>
    /// Light elevation below which the glow direction turns to the opposite side of the sky.
    /// </summary>
    public const float MoonGlowBelow = -0.15f;

    /// <summary>
    /// Power of the sky haze's falloff toward the light.
    /// </summary>
    public const float SkyClearPower = 16f;

    /// <summary>
    /// Distance at which the sky fog reads its sharpest mip.
    /// </summary>
    public const float SkyFogFar = 1000f;

    public const float SkyFogMaxMip = 0.5f;

    public const float GameLightSeconds = 3f;

    public const float GameSkyFogMin = 0.05f;
    public const float GameSkyFogMax = 0.6f;

    /// <summary>
    /// Last mip of the sky capture's chain.
    /// </summary>
    public const int SkyFogLastMip = 6;

    /// <summary>
    /// Default grey share of the haze colour: 0 keeps the sky's own colour, 1 its luminance grey.
    /// </summary>
    public const float HazeGrey = 0.0f;

    /// <summary>
    /// Optical depth of an exponential layer along a ray from the given height above the sea.
    /// </summary>
    public static double OpticalDepth(in AirLayer layer, float aboveSea, float dirY, float distance)
    {
        // Zero, negative or NaN distance and density give no depth; an infinite distance also
        // gives zero rather than an unbounded sum.
        if (!(distance > 0f) || !(layer.Density > 0f) || float.IsInfinity(distance)) return 0d;
        double height = Math.Max(layer.Height, 1f);
        // The rise is the ray's climb in scale heights; the floor of -40 keeps Exp(-rise) finite
        // on long downward rays, since e^40 is about 2.4e17.
        double rise = Math.Max(-40d, distance * (double)(float.IsNaN(dirY) ? 0f : dirY) / height);
        // Near zero rise the path factor (1 - e^-r)/r loses precision, so its series 1 - r/2
        // stands in; for a level ray the depth is density times distance. Example: rise 1 gives
        // 0.632.
        double path = Math.Abs(rise) < 1e-4 ? 1d - 0.5 * rise : (1d - Math.Exp(-rise)) / rise;
        return layer.At(aboveSea) * distance * path;
    }

    /// <summary>
    /// Far thinning rate: rain, snow and dense fog pull it toward one.
    /// </summary>
    public static float FarRateFor(float rain, float snow, float fog, float rate = FarRate)
    {
        // The thickest of dense fog, rain and snow decides. Example: rate 0.17 with rain 0.5 gives
        // 0.17 + 0.83 * 0.5 = 0.585.
        float thick = Math.Max(Visibility.DenseShare(fog), Math.Max(Clamp01(rain), Clamp01(snow)));
        rate = Clamp01(rate);
        return rate + (1f - rate) * thick;
    }

    /// <summary>
    /// Optical depth with the part beyond the knee thinned by the rate.
    /// </summary>
    public static double FarThinned(double toKnee, double total, float rate)
    {
        // Only the depth past the knee is scaled; a rate of one or more, or a total not past the
        // knee, leaves the total as it is.
        if (total > toKnee && rate < 1f) return toKnee + Math.Max(0f, rate) * (total - toKnee);
        return total;
    }

    /// <summary>
    /// Optical depth of the near haze, which fades out over its reach.
    /// </summary>
    public static double NearOpticalDepth(float density, float reach, float distance)
    {
        if (!(density > 0f) || !(reach > 0f) || !(distance > 0f) || float.IsInfinity(density)) return 0d;
        // An infinite distance takes the limit of the fade, density times reach.
        if (float.IsInfinity(distance)) return (double)density * reach;
        // Example: at a distance equal to the reach, 63.2% of density * reach is reached.
        return (double)density * reach * (1d - Math.Exp(-distance / (double)reach));
    }

    /// <summary>
    /// Mean density of the near haze over twice its reach.
    /// </summary>
    public static double NearEquivalentDensity(float density, float reach)
    {
        if (!(reach > 0f)) return 0d;
        // Over twice the reach the depth is density * reach * (1 - e^-2), so the mean is about
        // 0.432 of the density.
        return NearOpticalDepth(density, reach, 2f * reach) / (2d * reach);
    }

    public static AirLayer Haze(float view, float height)
        => new AirLayer { Density = Visibility.Koschmieder(view), Height = height };

    public static AirLayer Mist(float amount)
        => new AirLayer { Density = Visibility.Koschmieder(MistVisibility) * amount, Height = MistHeight };

    public static AirLayer SeaMist(float amount, float view = SeaMistView, float height = SeaMistLayerHeight)
        => new AirLayer { Density = Visibility.Koschmieder(view) * Clamp01(amount), Height = height };

    /// <summary>
    /// Optical depth eased toward the cap.
    /// </summary>
    public static double MistDepth(double raw, float cap)
    {
        // A soft cap: small depths pass nearly unchanged and large ones approach the cap without
        // reaching it. Example: cap 0.8 and raw 0.8 give 0.506.
        if (cap > 0f && raw > 0d) return cap * (1d - Math.Exp(-raw / cap));
        // Without a positive cap the raw depth passes through, floored at zero.
        return Math.Max(raw, 0d);
    }

    /// <summary>
    /// Summed density of the layers at the given height, with the near haze's mean density.
    /// </summary>
    public static float BuiltInDensity(in AirLayer haze, in AirLayer mist, float near, float nearReach, float aboveSea, in AirLayer sea = default)
        => haze.At(aboveSea) + mist.At(aboveSea) + sea.At(aboveSea) + (float)NearEquivalentDensity(near, nearReach);

    /// <summary>
    /// Summed mean density of the layers down to the sea, with the near haze's mean density.
    /// </summary>
    public static float SeaViewDensity(in AirLayer haze, in AirLayer mist, in AirLayer sea, float near, float nearReach, float aboveSea)
        => haze.MeanToSea(aboveSea) + mist.MeanToSea(aboveSea) + sea.MeanToSea(aboveSea) + (float)NearEquivalentDensity(near, nearReach);

    /// <summary>
    /// Unit direction of the glow: toward the light, or away from it once the light sinks below
    /// <see cref="MoonGlowBelow"/>; straight up for a zero vector.
    /// </summary>
    public static void GlowDirection(float sx, float sy, float sz, out float x, out float y, out float z)
    {
        float length = (float)Math.Sqrt(sx * sx + sy * sy + sz * sz);
        // A zero-length or NaN light vector fails this test and falls back to straight up.
        if (!(length > 1e-5f))
        {
            x = 0f;
            y = 1f;
            z = 0f;
            return;
        }
        // Once the light sits lower than -0.15 of its unit elevation, the glow points at the
        // opposite side of the sky.
        float sign = sy / length < MoonGlowBelow ? -1f : 1f;
        x = sign * sx / length;
        y = sign * sy / length;
        z = sign * sz / length;
    }

    /// <summary>
    /// Share of the sky haze kept at the given cosine to the light.
    /// </summary>
    public static float SkyHazeKept(float cosToLight)
    {
        // Haze away from the light (cosine zero or less, or NaN) is kept whole.
        if (!(cosToLight > 0f)) return 1f;
        // With power 16 the clearing is narrow: at cosine 0.9 it keeps 1 - 0.185 = 0.815.
        return 1f - (float)Math.Pow(Math.Min(1f, cosToLight), SkyClearPower);
    }

    /// <summary>
    /// Share of the game's own light kept per biome: full in the Mistlands, half in the Ashlands.
    /// </summary>
    public static float GameLightShare(int biome)
    {
        switch (biome)
        {
            case (int)Heightmap.Biome.Mistlands:
                return 1f;
            case (int)Heightmap.Biome.AshLands:
                return 0.5f;
        }
        return 0f;
    }

    /// <summary>
    /// Share of the game's sky fog kept per biome: only the Mistlands.
    /// </summary>
    public static float GameSkyFogShare(int biome)
        => biome == (int)Heightmap.Biome.Mistlands ? 1f : 0f;

    /// <summary>
    /// Game sky fog by view height: full below the minimum, none above the maximum.
    /// </summary>
    public static float GameSkyFog(float viewY, float min, float max)
    {
        if (float.IsNaN(viewY)) return 0f;
        // An empty or inverted range becomes a step at the minimum. Otherwise smoothstep gives a
        // value that returns as full fog below min and none above max.
        float t = max > min ? Math.Min(1f, Math.Max(0f, (viewY - min) / (max - min))) : viewY < min ? 0f : 1f;
        return 1f - t * t * (3f - 2f * t);
    }

    /// <summary>
    /// Sky capture mip read at a distance: the last mip up close, sharper out to <see cref="SkyFogFar"/>.
    /// </summary>
    public static float SkyFogMip(float distance)
    {
        float t = distance > 0f ? Math.Min(1f, distance / SkyFogFar) : 0f;
        // Example: at 500 m the mip is (1 - 0.25) * 6 = 4.5, and from 1000 m on it is 3.
        return (1f - SkyFogMaxMip * t) * SkyFogLastMip;
    }

    /// <summary>
    /// Scale of the rim fog: the game's luminance over the rim's, at most one.
    /// </summary>
    public static float SkyFogScale(float ringLum, float gameLum)
    {
        // A non-positive, NaN or infinite luminance on either side means no rim fog.
        if (!(ringLum > 0f) || !(gameLum > 0f) || float.IsInfinity(gameLum) || float.IsInfinity(ringLum)) return 0f;
        return Math.Min(1f, gameLum / ringLum);
    }

    /// <summary>
    /// Horizon luminance over the mip ring's, clamped to 0.25..4; one when either is unusable.
    /// </summary>
    public static float HorizonLevel(float horizonLum, float mipRingLum)
    {
        // Unusable input gives the neutral level; the clamp bounds the ratio to four times either
        // way.
        if (!(horizonLum > 0f) || !(mipRingLum > 0f) || float.IsInfinity(horizonLum) || float.IsInfinity(mipRingLum)) return 1f;
        return Math.Min(4f, Math.Max(0.25f, horizonLum / mipRingLum));
    }

    /// <summary>
    /// The haze of a sky colour: the colour blended toward its luminance grey by the grey share.
    /// </summary>
    public static Rgb HazeColour(Rgb sky, float grey = HazeGrey)
    {
        float luminance = SkyExposure.Luminance(sky);
        grey = Clamp01(grey);
        return sky * (1f - grey) + new Rgb(luminance, luminance, luminance) * grey;
    }

    /// <remarks>Side of the sky rim map.</remarks>
    public const int RimMipSize = 16;

    /// <summary>
    /// Unit direction of a rim map texel: x runs round the azimuth, y up from the horizon to the zenith.
    /// </summary>
    public static void RimDirection(int x, int y, out float dx, out float dy, out float dz)
        => Direction(x, y, RimMipSize, out dx, out dy, out dz);

    /// <summary>
    /// Fog tint of the sky rim from the sky capture's mip: the mean over the azimuth bins, and the
    /// tint of the bins toward the light.
    /// </summary>
    public static void SkyRimFog(Rgb[] mip, float lightX, float lightZ, float gameLum,
        out Rgb fog, out Rgb sunFog, bool skyLevel = false, float grey = HazeGrey)
    {
        fog = default;
        sunFog = default;
        const int size = RimMipSize;
        // With a null or short mip both tints stay zero.
        if (mip == null || mip.Length < size * size) return;
        // The first row's mean luminance sets the scale.
        double sum = 0d;
        for (int i = 0; i < size; i++) sum += SkyExposure.Luminance(mip[i]);
        // In sky-level mode any lit first row gives full scale; otherwise the game's luminance
        // over the row mean, at most one, sets it.
        float scale = skyLevel ? (sum > 0d ? 1f : 0f) : SkyFogScale((float)(sum / size), gameLum);
        if (scale <= 0f) return;
        // Sky level keeps the whole first row; otherwise the first four rows are averaged into
        // four azimuth bins.
        Rgb[] row;
        if (skyLevel)
        {
            Rgb[] sky;
            // The cached rows are reused across calls to spare allocation, so callers share them
            // and calls are not reentrant.
            if (SkyRow.Length != size)
            {
                sky = new Rgb[size];
                SkyRow = sky;
            }
            else sky = SkyRow;
            row = sky;
            System.Array.Copy(mip, row, size);
        }
        else
        {
            Rgb[] blurred;
            if (BlurredRow.Length != size / 4)
            {
                blurred = new Rgb[size / 4];
                BlurredRow = blurred;
            }
            else blurred = BlurredRow;
            row = blurred;
            System.Array.Clear(row, 0, row.Length);
            // Each of the four bins sums 4 rows by 4 columns, 16 texels, hence the weight of one
            // sixteenth.
            for (int b = 0; b < 4; b++)
            {
                // Bin i / 4 groups columns 0-3, 4-7 and so on; row b reads the texels at b * size.
                for (int i = 0; i < size; i++)
                    row[i / 4] += mip[b * size + i] * (1f / 16f);
            }
        }
        int levels = row.Length;
        for (int i = 0; i < levels; i++) row[i] = HazeColour(row[i], grey);
        Rgb flood = default;
        for (int i = 0; i < levels; i++) flood += row[i];
        // The flood tint is the mean of the bins, so both modes land on the same scale.
        fog = flood * (scale / levels);
        sunFog = fog;
        // Sun tint: interpolated between the two bins around the light's azimuth.
        if (lightX * lightX + lightZ * lightZ > 1e-8f)
        {
            // The azimuth maps from -pi..pi to 0..levels, shifted half a bin so bin centres sit on
            // whole numbers, matching the texel centres in Direction.
            double pos = (Math.Atan2(lightZ, lightX) / (2 * Math.PI) + 0.5) * levels - 0.5;
            int lower = (int)Math.Floor(pos);
            float frac = (float)(pos - lower);
            // The double modulo wraps negative indices so the first and last bins blend across the
            // seam.
            int a = (lower % levels + levels) % levels;
            int c = (a + 1) % levels;
            sunFog = (row[a] * (1f - frac) + row[c] * frac) * scale;
        }
    }

    private static void Direction(int x, int y, int size, out float dx, out float dy, out float dz)
    {
        // The texel-centre azimuth runs -pi..pi across x; the elevation runs from just above the
        // horizon to just below the zenith across y.
        double theta = ((x + 0.5) / size - 0.5) * 2.0 * Math.PI;
        double phi = (y + 0.5) / size * 0.5 * Math.PI;
        dx = (float)(Math.Cos(theta) * Math.Cos(phi));
        dy = (float)Math.Sin(phi);
        dz = (float)(Math.Sin(theta) * Math.Cos(phi));
    }

    /// <summary>
    /// Morning mist strength: ramps in after dawn, fades out by mid-morning, and is taken away by
    /// rain and snow.
    /// </summary>
    public static float MistAmount(float dayFraction, float morningMist, float rain, float snow)
    {
        float rise = Smooth(0.20f, 0.25f, dayFraction);
        // Mist is full between 0.25 and 0.32 of the day and gone by 0.42.
        float shar = 1f - Smooth(0.32f, 0.42f, dayFraction);
        return Clamp01(morningMist) * rise * shar
             * (1f - Clamp01(rain)) * (1f - Clamp01(snow));
    }

    /// <summary>
    /// Sea mist strength from the share of water around the camera.
    /// </summary>
    public static float SeaMistAmount(float waterShare)
        => Smooth(0.40f, 0.85f, waterShare);

    private static float Smooth(float a, float b, float x)
    {
        // The callers pass b greater than a; equal bounds would divide by zero.
        float t = Clamp01((x - a) / (b - a));
        return t * t * (3f - 2f * t);
    }

    private static float Clamp01(float v) => float.IsNaN(v) ? 0f : Math.Max(0f, Math.Min(1f, v));

    private static Rgb[] SkyRow = new Rgb[RimMipSize];
    private static Rgb[] BlurredRow = new Rgb[RimMipSize / 4];
}

/// <summary>
/// Switch of a post-processing profile's fog, keyed by its profile.
/// </summary>
internal interface IFogSwitch
{
    bool FogEnabled { get; set; }
    object Key { get; }
}

/// <summary>
/// Tenure of the fog switches: one shared record per profile for the whole game process, kept in the
/// application domain's data so every loaded copy of the mod sees it. The reference count settles the
/// ending: later holders keep the state the first holder recorded, and the last holder's release takes
/// back what the profile had before.
/// </summary>
internal static class PostFogClaims
{
    private const string Slot = "ValheimPostFog.Claims.v1";

    private static System.Collections.Hashtable Table
    {
        get
        {
            // A record is shared through the AppDomain so that several loaded copies of the mod,
            // which do not share statics, meet one table.
            if (AppDomain.CurrentDomain.GetData(Slot) is System.Collections.Hashtable table) return table;
            var fresh = new System.Collections.Hashtable();
            AppDomain.CurrentDomain.SetData(Slot, fresh);
            return fresh;
        }
    }

    private static object[] Entry(System.Collections.Hashtable table, object key, out int holders, out bool found)
    {
        holders = 0;
        found = false;
        // Entries of any other shape are treated as absent.
        if (table[key] is object[] { Length: 2 } entry && entry[0] is int n && entry[1] is bool f)
        {
            holders = n;
            found = f;
            return entry;
        }
        return null;
    }

    /// <summary>
    /// Registers a holder and returns the state recorded for the profile.
    /// </summary>
    public static bool Claim(object key, bool found)
    {
        var table = Table;
        if (Entry(table, key, out int holders, out bool was) is { } entry)
        {
            entry[0] = holders + 1;
            // Later holders take the first holder's recorded state, not their own reading, since
            // by then the switch may already be off.
            return was;
        }
        // The first holder records what the profile shows now.
        table[key] = new object[] { 1, found };
        return found;
    }

    /// <summary>
    /// The state recorded for the profile, or the fallback without a record.
    /// </summary>
    public static bool Found(object key, bool fallback)
        => Entry(Table, key, out _, out bool found) is null ? fallback : found;

    /// <summary>
    /// Drops a holder: true for the holder that removes the record, with the state it recorded, and
    /// true with the fallback when no record exists.
    /// </summary>
    public static bool Release(object key, bool fallback, out bool found)
    {
        var table = Table;
        if (Entry(table, key, out int holders, out found) is not { } entry)
        {
            // Without a record the caller restores its own fallback.
            found = fallback;
            return true;
        }
        if (holders > 1)
        {
            entry[0] = holders - 1;
            return false;
        }
        // The last holder removes the record and restores the state it held.
        table.Remove(key);
        return true;
    }
}

/// <summary>
/// Captures the sun's shadow constants into a buffer before the light's screen-space shadow mask,
/// on the sun light picked by the shared sun shadow map.
/// </summary>
internal sealed class SunShadowCapture
{
    private static readonly int OutId = Shader.PropertyToID("_WO_ShadowOut");
    private readonly SunShadowMap _map;
    private readonly CommandBuffer _beforeMask = new() { name = "WeatherOverhaul sun shadow constants" };
    private Light _light;

    /// <summary>
    /// The captured shadow constants, zeroed at construction.
    /// </summary>
    public ComputeBuffer Constants { get; }

    /// <summary>
    /// True while the capture is attached to a sun light whose map casts shadows.
    /// </summary>
    public bool ShadowsOn { get; private set; }

    /// <param name="cs">Shader with the CaptureShadows kernel.</param>
    public SunShadowCapture(ComputeShader cs)
    {
        int mask = cs.FindKernel("CaptureShadows");
        Constants = new ComputeBuffer(21, 4 * sizeof(float));
        // The buffer starts zeroed, so readers before the first dispatch see zero constants.
        Constants.SetData(new Vector4[21]);
        _beforeMask.SetComputeBufferParam(cs, mask, OutId, Constants);
        _beforeMask.DispatchCompute(cs, mask, 1, 1, 1);
        _map = SunShadowMap.Acquire();
    }

    /// <summary>
    /// Follows the light the shared map picks for the sun and attaches the capture to it.
    /// </summary>
    public void Tick(Light sun)
    {
        Light light = null;
        if (sun != null)
        {
            // The shared map picks the light; the capture follows whichever light it reports.
            SunShadowMap.PreferredSun = sun;
            _map.Update();
            light = _map.Light;
        }
        if (light != _light)
        {
            // The buffer is moved off the old light before it is attached to the new one, so it is
            // never on two lights.
            Detach();
            _light = light;
            if (_light != null) _light.AddCommandBuffer(LightEvent.BeforeScreenspaceMask, _beforeMask);
        }
        ShadowsOn = _light != null && _map.Casting;
    }

    /// <summary>
    /// Detaches the capture and frees the map and the buffers.
    /// </summary>
    public void Release()
    {
        Detach();
        _map.Release();
        _beforeMask.Release();
        Constants.Release();
    }

    private void Detach()
    {
        if (_light != null) _light.RemoveCommandBuffer(LightEvent.BeforeScreenspaceMask, _beforeMask);
        _light = null;
        ShadowsOn = false;
    }
}

/// <summary>
/// Reach of the loaded distant terrain: read from FarLands when present, else from the game's terrain LOD.
/// </summary>
internal sealed class TerrainReach
{
    private static readonly AccessTools.FieldRef<TerrainLod, float> SizeField = GameFields.Ref<TerrainLod, float>("m_terrainSize");
    private static readonly AccessTools.FieldRef<TerrainLod, float> StepField = GameFields.Ref<TerrainLod, float>("m_updateStepDistance");
    private static readonly AccessTools.FieldRef<TerrainLod, Vector3> PointField = GameFields.Ref<TerrainLod, Vector3>("m_lastPoint");
    private static readonly AccessTools.FieldRef<TerrainLod, int> StateField = GameFields.Ref<TerrainLod, int>("m_heightmapState");
    /// <summary>
    /// Null when the game has no such enum member; then the centre is read regardless of heightmap
    /// state.
    /// </summary>
    private static readonly int? Done = GameFields.EnumValue<TerrainLod>("m_heightmapState", "Done");

    private TerrainLod _lod;
    private float _nextLook;

    public bool FarLands { get; private set; }

    public float TerrainSize { get; private set; } = 2400f;

    public float UpdateStep { get; private set; } = 256f;

    /// <summary>
    /// The far-off default centre stands until real data arrives.
    /// </summary>
    public float CenterX { get; private set; } = 99999f;

    public float CenterZ { get; private set; } = 99999f;

    public void Tick()
    {
        FarLands = FarLandsBridge.TryRead(out float x, out float z, out float size, out float step, out string error);
        if (FarLands)
        {
            TerrainSize = size;
            UpdateStep = step;
            CenterX = x;
            CenterZ = z;
            return;
        }
        if (error != null)
            WeatherOverhaulPlugin.Log?.LogWarning("FarLands' land could not be read (" + error + "); the air fades the land at the game's distant terrain.");
        // The scene search runs at most once every five seconds while no LOD has been found.
        if (_lod == null && Time.unscaledTime >= _nextLook)
        {
            _lod = UnityEngine.Object.FindFirstObjectByType<TerrainLod>();
            _nextLook = Time.unscaledTime + 5f;
        }
        if (_lod == null) return;
        if (SizeField != null) TerrainSize = SizeField(_lod);
        if (StepField != null) UpdateStep = StepField(_lod);
        // The centre is taken only once the heightmap is done, so it moves with loaded terrain.
        if ((StateField == null || !Done.HasValue || StateField(_lod) == Done.Value) && PointField != null)
        {
            Vector3 point = PointField(_lod);
            CenterX = point.x;
            CenterZ = point.z;
        }
    }
}
