/*
 * Turns a world seed, a weather period and an environment name into a SkyLook of random picks for
 * that period's clouds, and writes a look into the current weather's CloudParams. For takes every
 * value from one generator in a fixed order; Apply then copies the look over the params, limited
 * by fair, rain and storm state. The high-layer tables share one index, which HighChoices and
 * HighKindNamed tie to the HighLayer setting's strings.
 */
using System;
using Unity.Mathematics;
using BrateRix.Shared;

namespace WeatherOverhaul;

internal static class SkyLooks
{
    /// <summary>
    /// A look with no variation: multipliers at 1 and HighKind -1, which Apply skips and HighName
    /// reports as "the regime's".
    /// </summary>
    public static readonly SkyLook Neutral = new SkyLook
    {
        Brightness = 1f, Density = 1f, BaseBand = 600f, BaseShape = 0.9f,
        BaseScale = 1f, BaseScalePick = float.NaN, Variety = 1f, DeckShape = -1f,
        DeckErosion = -1f, DeckDensity = -1f, DeckDarkness = 2f,
        CumulusPick = 0.5f, BottomPick = 0.5f, ThicknessPick = 0.5f,
        AltostratusPick = 0.85f, HighKind = -1,
    };

    /// <summary>The high layers, each with the share of the fair days it takes and the range of its strength.</summary>
    public static readonly float[] HighShares = { 0.2f, 0.3f, 0.5f / 7f, 0.5f / 7f, 0.5f / 7f, 0.5f / 7f, 0.5f / 7f, 0.5f / 7f, 0.5f / 7f };
    /// <summary>
    /// HighShares, HighMin, HighMax and HighNames each have nine entries indexed by kind, and the
    /// shares sum to 1 (0.2 + 0.3 + 7 × 0.5/7). Strengths run 0 for none, 0.2 to 0.7 for cirrus and
    /// 0.6 to 1 for the seven sky maps.
    /// </summary>
    public static readonly float[] HighMin = { 0f, 0.2f, 0.6f, 0.6f, 0.6f, 0.6f, 0.6f, 0.6f, 0.6f };
    public static readonly float[] HighMax = { 0f, 0.7f, 1f, 1f, 1f, 1f, 1f, 1f, 1f };
    public static readonly string[] HighNames =
    {
        "none", "cirrus", "dense cirrus swirls", "cirrocumulus patch", "cirrus with cirrocumulus", "cirrus bands", "altocumulus",
        "cirrus with altocumulus", "cirrus wisps",
    };

    public const float MinBrightness = 0.2f, MaxBrightness = 3f, MaxBaseBand = 1000f, WideBandFrom = 450f, MaxWideBandScale = 3.2f;
    public const float MinSnowBaseShape = 0.85f;
    public const float DenseDarkFrom = 0.6f, DenseDarkKept = 1f / 3f;
    public const float MaxDeckShape = 0.55f, MaxDeckErosion = 0.6f;
    public const float MinDeckDensity = 0.3f;
    public const float MinDeckDarkness = 1f, MaxDeckDarkness = 2f;
    public const float MinVariety = 0.6f;

    public const int HighNone = 0, HighCirrus = 1, FirstSkyMap = 2;

    // How a period's sky regime is drawn: the pool's own look or one of the presets.
    private const float OursShare = 0.4f, SparseShare = 0.2f, CloudyShare = 0.2f;

    public const string HighOwn = "the period's own";
    public static string[] HighChoices() { var c = new string[HighNames.Length + 1]; c[0] = HighOwn; HighNames.CopyTo(c, 1); return c; }

    public static int LayerMap(int kind) => kind < FirstSkyMap || kind >= HighShares.Length ? -1 : kind - FirstSkyMap;

    /// <summary>
    /// Example: band 300 and pick 0.5 give 0.1 + 7.9 × 0.5 = 4.05; band 500 with the same pick
    /// gives 0.1 + 3.1 × 0.5 = 1.65. A NaN pick gives the top itself.
    /// </summary>
    public static float BaseScaleFor(float band, float pick)
    {
        float top = band >= WideBandFrom ? MaxWideBandScale : 8f;
        return float.IsNaN(pick) ? top : 0.1f + (top - 0.1f) * Math.Min(1f, Math.Max(0f, pick));
    }

    public static SkyLook For(int worldSeed, long period, string environment)
    {
        // Every value below comes from this generator in textual order, and object initialisers
        // assign in order too, so adding, removing or reordering a draw shifts every later value.
        Unity.Mathematics.Random rng = DayVariations.Draws(worldSeed, period, environment, DayVariations.Use.Look);
        SkyLook look = new SkyLook
        {
            Brightness = MinBrightness + (MaxBrightness - MinBrightness) * rng.NextFloat(),
            Density = 0.85f + 0.3f * rng.NextFloat(),
            Shape = -0.1f + 0.2f * rng.NextFloat(),
            BaseBand = MaxBaseBand * rng.NextFloat(),
            BaseShape = rng.NextFloat(),
            DeckShape = MaxDeckShape * rng.NextFloat(),
            DeckErosion = MaxDeckErosion * rng.NextFloat(),
            DeckDensity = MinDeckDensity + (1f - MinDeckDensity) * rng.NextFloat(),
            DeckDarkness = MinDeckDarkness + (MaxDeckDarkness - MinDeckDarkness) * rng.NextFloat(),
            Variety = MinVariety + (1f - MinVariety) * rng.NextFloat(),
        };

        // Where the sky regime's shares break, and the presets' shared looks and variant.
        look.BaseScalePick = rng.NextFloat();
        look.BaseScale = BaseScaleFor(look.BaseBand, look.BaseScalePick);
        float whichSky = rng.NextFloat();
        // Below 0.4 gives 0 (the pool's own look), below 0.6 preset 1, below 0.8 preset 2,
        // otherwise preset 4; 3 is never chosen here.
        look.Preset = whichSky < OursShare ? 0 : whichSky < OursShare + SparseShare ? 1 : whichSky < OursShare + SparseShare + CloudyShare ? 2 : 4;
        look.VariantPick = rng.NextFloat();
        look.CumulusPick = rng.NextFloat();
        look.BottomPick = rng.NextFloat();
        look.ThicknessPick = rng.NextFloat();
        look.AltostratusPick = rng.NextFloat();

        // When the decks' thickness and darkness are both past their threshold, a draw decides whether the darkness is kept,
        // else it is mirrored down its range.
        float densityFraction = (look.DeckDensity - MinDeckDensity) / (1f - MinDeckDensity);
        float darknessFraction = (look.DeckDarkness - MinDeckDarkness) / (MaxDeckDarkness - MinDeckDarkness);
        // The draw comes first in the condition, so it is taken every time and later draws stay
        // aligned. Example: DeckDensity 0.9 and DeckDarkness 1.9 give fractions 0.857 and 0.9;
        // with a draw of 0.5 the darkness becomes 1.1.
        if (rng.NextFloat() >= DenseDarkKept && densityFraction > DenseDarkFrom && darknessFraction > DenseDarkFrom)
            look.DeckDarkness = MinDeckDarkness + (MaxDeckDarkness - MinDeckDarkness) * (1f - darknessFraction);

        // The high layer's sight: each sight with its own share, strength and turn.
        float whichHigh = rng.NextFloat();
        look.HighKind = HighNone;
        float fromShare = 0f;
        // Walks the running sum of the shares; 0.45 passes none (0.2) but not 0.5, so it picks
        // cirrus. The bound stops at the last kind if rounding leaves the sum just under 1.
        while (look.HighKind < HighShares.Length - 1 && whichHigh >= fromShare + HighShares[look.HighKind])
            fromShare += HighShares[look.HighKind++];
        look.HighAmount = HighAmount(look.HighKind, rng.NextFloat());
        look.HighTurn = HighTurn(rng.NextFloat(), rng.NextFloat() < 0.5f);
        return look;
    }

    public static float HighAmount(int kind, float pick) =>
        kind >= 0 && kind < HighMin.Length ? HighMin[kind] + (HighMax[kind] - HighMin[kind]) * Math.Min(1f, Math.Max(0f, float.IsNaN(pick) ? 0f : pick)) : 0f;
    public static string HighName(int kind) => kind < 0 || kind >= HighNames.Length ? "the regime's" : HighNames[kind];
    public static int? HighKindNamed(string choice) => Array.IndexOf(HighNames, choice) is var at && at >= 0 ? (int?)at : null;

    public static float HighTurn(float turn, bool mirrored)
    {
        // NaN and values outside [0, 1) become 0. Mirroring adds 1, so 0.3 mirrored gives 1.3.
        turn = float.IsNaN(turn) || turn < 0f || turn >= 1f ? 0f : turn;
        return mirrored ? 1f + turn : turn;
    }

    public static void Apply(in SkyLook look, ref CloudParams p, bool fairWeather, bool rainWeather, bool microDetails, bool presets)
    {
        p.Brightness = look.Brightness;
        p.BaseBand = look.BaseBand;
        // Outside rain the base shape is squeezed into 0.85 to 1, so 0.4 becomes 0.91; in rain the
        // raw draw is kept.
        p.BaseShape = rainWeather ? look.BaseShape : MinSnowBaseShape + (1f - MinSnowBaseShape) * look.BaseShape;
        p.BaseScale = look.BaseScale;
        p.Variety = look.Variety;
        p.DensityMultiplier = Math.Min(1f, Math.Max(0f, p.DensityMultiplier * look.Density));

        if (p.Storminess < 0.5f)
            p.ShapeFactor = Math.Min(1f, Math.Max(0f, p.ShapeFactor + look.Shape));

        if (rainWeather)
            CloudLook.ApplyDeck(ref p, look.DeckShape, look.DeckErosion, look.DeckDensity, look.DeckDarkness);

        if (fairWeather && presets && p.Storminess <= 0f && look.Preset > 0)
            HdrpPresetModels.Apply(look.Preset, microDetails, ref p);

        // The high layer's sight in fair weather: cirrus or a sky map, at the picked strength.
        if (fairWeather && look.HighKind >= 0)
        {
            // Kind 1 sets only Cirrus, kinds 2 to 8 only Layer, and kind 0 clears both; outside
            // fair weather both keep their incoming values.
            float amount = Math.Min(1f, Math.Max(0f, look.HighAmount));
            p.Cirrus = look.HighKind == HighCirrus ? amount : 0f;
            p.Layer = LayerMap(look.HighKind) >= 0 ? amount : 0f;
        }
    }
}
