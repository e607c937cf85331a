/*
 * Turns a world seed, period and environment into a SkyLook by reading one seeded random sequence
 * in a fixed order, and Apply folds that look into CloudParams according to the weather flags.
 * Reordering or adding draws in For shifts every later value for the same seed.
 */
namespace WeatherOverhaul;

using System;

internal static class SkyLooks
{
    /// <summary>
    /// Only kinds 2 to 9 map, to 0 to 7; every other kind gives -1.
    /// </summary>
    public static int LayerMap(int kind) =>
        kind < 2 || kind >= HighShares.Length ? -1 : kind - 2;
    public const float MinBrightness = 0.2f, MaxBrightness = 3f, MaxBaseBand = 1000f;
    public const float WideBandFrom = 450f, MaxWideBandScale = 3.2f;
    public const float MinSnowBaseShape = 0.85f;
    public const float DenseDarkFrom = 0.6f, DenseDarkKept = 0.33333334f;
    public const float MaxDeckShape = 0.55f, MaxDeckErosion = 0.6f,
                       MinDeckDensity = 0.3f, MinDeckDarkness = 1f, MaxDeckDarkness = 2f;
    public const float MinVariety = 0.6f;
    private const float OursShare = 0.4f, SparseShare = 0.2f, CloudyShare = 0.2f;

    public static readonly string[] HighNames = [
        "none",
        "cirrus",
        "cirrus swirls",
        "cirrocumulus patch",
        "cirrus with cirrocumulus",
        "cirrocumulus",
        "altocumulus",
        "cirrus with altocumulus",
        "cirrus wisps",
        "cirrocumulus field",
    ];
    /// <summary>
    /// Shares sum to 1, and For walks their running total to pick a kind.
    /// </summary>
    public static readonly float[] HighShares = [.20f, .30f, .0625f, .0625f, .0625f, .0625f, .0625f, .0625f, .0625f, .0625f];
    public static readonly float[] HighMin = [0f, .2f, .6f, .6f, .6f, .6f, .6f, .6f, .6f, .6f];
    public static readonly float[] HighMax = [0f, .7f, 1f, 1f, 1f, 1f, 1f, 1f, 1f, 1f];
    public const int HighNone = 0, HighCirrus = 1, FirstSkyMap = 2;

    /// <summary>
    /// NaN counts as 0 and picks are clamped to 0..1, so cirrus with pick 0.5 gives 0.2 + 0.5 × 0.5
    /// = 0.45.
    /// </summary>
    public static float HighAmount(int kind, float pick) =>
        kind >= 0 && kind < HighMin.Length
            ? HighMin[kind] + (HighMax[kind] - HighMin[kind]) * Math.Min(1, Math.Max(0, float.IsNaN(pick) ? 0f : pick))
            : 0;
    public static string HighName(int kind) =>
        kind >= 0 && kind < HighNames.Length ? HighNames[kind] : "the regime's";
    /// <summary>
    /// Slot 0 holds HighOwn, so each name sits one index above its kind.
    /// </summary>
    public static string[] HighChoices()
    {
        var choices = new string[HighNames.Length + 1];
        choices[0] = HighOwn;
        HighNames.CopyTo(choices, 1);
        return choices;
    }
    /// <summary>
    /// HighOwn and unknown text give null.
    /// </summary>
    public static int? HighKindNamed(string choice)
    {
        var i = Array.IndexOf(HighNames, choice);
        return i < 0 ? null : i;
    }
    public const string HighOwn = "the period's own";

    public static SkyLook For(int worldSeed, long period, string environment)
    {
        var r = DayVariations.Draws(worldSeed, period, environment, DayVariations.Use.Look);
        var look = new SkyLook
        {
            Brightness = MinBrightness + (MaxBrightness - MinBrightness) * r.NextFloat(),
            Density = MinSnowBaseShape + MinDeckDensity * r.NextFloat(),
            Shape = -.1f + .2f * r.NextFloat(),
            BaseBand = MaxBaseBand * r.NextFloat(),
            BaseShape = r.NextFloat(),
            DeckShape = MaxDeckShape * r.NextFloat(),
            DeckErosion = MaxDeckErosion * r.NextFloat(),
            DeckDensity = MinDeckDensity + (1f - MinDeckDensity) * r.NextFloat(),
            DeckDarkness = MinDeckDarkness + (MaxDeckDarkness - MinDeckDarkness) * r.NextFloat(),
            Variety = MinVariety + (1 - MinVariety) * r.NextFloat(),
        };
        look.BaseScalePick = r.NextFloat();
        look.BaseScale = BaseScaleFor(look.BaseBand, look.BaseScalePick);
        float preset = r.NextFloat();
        // Draws below 0.4 give 0, below 0.6 give 1, below 0.8 give 2, and the rest give 4.
        look.Preset = preset < OursShare ? 0 : preset < .6f ? 1 : preset < .8f ? 2 : 4;
        look.VariantPick = r.NextFloat();
        look.CumulusPick = r.NextFloat();
        look.BottomPick = r.NextFloat();
        look.ThicknessPick = r.NextFloat();
        look.AltostratusPick = r.NextFloat();
        // Both values are rescaled to 0..1; if each exceeds 0.6 and the draw is at least 1/3,
        // darkness is mirrored, so 1.9 becomes 1.1. The draw is read first in the condition, so it
        // is always consumed.
        var density = (look.DeckDensity - MinDeckDensity) / (1 - MinDeckDensity);
        var darkness = (look.DeckDarkness - MinDeckDarkness) / (MaxDeckDarkness - MinDeckDarkness);
        if (r.NextFloat() >= DenseDarkKept && density > DenseDarkFrom && darkness > DenseDarkFrom)
            look.DeckDarkness = MinDeckDarkness + (MaxDeckDarkness - MinDeckDarkness) * (1 - darkness);
        var pick = r.NextFloat();
        look.HighKind = SkyLooks.HighNone;
        // Pick 0.55 passes kind 0 (total 0.2) and cirrus (total 0.5), then stops at kind 2; the
        // length check caps the walk at the last kind.
        for (var h = 0f; look.HighKind < SkyLooks.HighShares.Length - 1 && pick >= h + SkyLooks.HighShares[look.HighKind]; look.HighKind++)
            h += SkyLooks.HighShares[look.HighKind];
        look.HighAmount = SkyLooks.HighAmount(look.HighKind, r.NextFloat());
        // C# evaluates arguments left to right, so the turn is drawn before the mirror flag.
        look.HighTurn = SkyLooks.HighTurn(r.NextFloat(), r.NextFloat() < .5f);
        return look;
    }

    public static float BaseScaleFor(float band, float pick)
    {
        // Band 500 with pick 0.5 gives 0.1 + 3.1 × 0.5 = 1.65; a NaN pick returns the cap.
        var top = band < WideBandFrom ? 8f : MaxWideBandScale;
        return float.IsNaN(pick) ? top : 0.1f + (top - 0.1f) * Math.Min(1f, Math.Max(0f, pick));
    }

    public static float HighTurn(float turn, bool mirrored)
    {
        // Out-of-range or NaN turns become 0, and mirroring adds 1, giving results in [0, 2).
        turn = turn < 0 || turn >= 1 || float.IsNaN(turn) ? 0f : turn;
        return mirrored ? 1f + turn : turn;
    }

    public static void Apply(in SkyLook look, ref CloudParams p, bool fairWeather, bool rainWeather, bool microDetails, bool presets)
    {
        p.Brightness = look.Brightness;
        p.BaseBand = look.BaseBand;
        // Outside rain, 0.5 becomes 0.85 + 0.15 × 0.5 = 0.925.
        p.BaseShape = rainWeather ? look.BaseShape : SkyLooks.MinSnowBaseShape + (1 - SkyLooks.MinSnowBaseShape) * look.BaseShape;
        p.BaseScale = look.BaseScale;
        p.Variety = look.Variety;
        p.DensityMultiplier = Math.Min(1f, Math.Max(0f, p.DensityMultiplier * look.Density));
        // Storminess of 0.5 or more skips the shape offset.
        if (p.Storminess < .5f)
            p.ShapeFactor = Math.Min(1f, Math.Max(0f, p.ShapeFactor + look.Shape));
        if (rainWeather)
            CloudLook.ApplyDeck(ref p, look.DeckShape, look.DeckErosion, look.DeckDensity, look.DeckDarkness);
        if (fairWeather && presets && p.Storminess <= 0 && look.Preset > 0)
            HdrpPresetModels.Apply(look.Preset, microDetails, ref p);
        // A negative kind, as in Neutral, keeps p's own values; kind 0 zeroes both, cirrus sets
        // only Cirrus, and kinds 2 to 9 set only Layer.
        if (fairWeather && look.HighKind >= SkyLooks.HighNone)
        {
            var a = Math.Min(1f, Math.Max(0f, look.HighAmount));
            p.Cirrus = look.HighKind == SkyLooks.HighCirrus ? a : 0f;
            p.Layer = SkyLooks.LayerMap(look.HighKind) >= 0 ? a : 0f;
        }
    }

    /// <summary>
    /// Preset 0 and HighKind -1 make Apply skip the presets and the high layer.
    /// </summary>
    public static readonly SkyLook Neutral = new()
    {
        Brightness = 1f, Density = 1f, BaseBand = 600f, BaseShape = .9f,
        BaseScale = 1f, BaseScalePick = float.NaN, Variety = 1f,
        DeckShape = -1f, DeckErosion = -1f, DeckDensity = -1f, DeckDarkness = 2f,
        CumulusPick = .5f, BottomPick = .5f, ThicknessPick = .5f,
        AltostratusPick = .85f, HighKind = -1,
    };
}
