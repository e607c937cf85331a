using System;
using UnityEngine;

namespace WeatherOverhaul
{
    /// <summary>
    /// The rain and storm variants and their bounds: a value a slider or a
    /// config file goes past is clamped in, never refused.
    /// </summary>
    internal static class RainVariants
    {
        /// <summary>The weather's own: the plain pick, nothing above.</summary>
        public const int Own = 0;
        /// <summary>
        /// These numbers index Kinds. Own (0) is an empty Kind and is never read by Apply.
        /// </summary>
        public const int Nimbostratus = 1;
        public const int Showers = 2;
        public const int SquallLine = 3;
        public const int Stratocumulus = 4;

        // the cloud bottom's and thickness's bounds, in metres
        public const float MinBottom = 200f;
        public const float MinThickness = 1000f;
        public const float MaxBottom = 3000f;
        public const float ClearBottom = 1800f;
        public const float LowBottomTo = 2400f; // picks below ClearBottom are stretched up to this

        public const float MinPeriodThickness = 3500f;
        public const float MaxPeriodThickness = 5500f;
        public const float MinCumulus = 0.3f;
        public const float MaxCumulus = 0.5f;

        /// <summary>
        /// Order matters: For cuts the pick into equal slices. For example, with four rain kinds a
        /// pick of 0.6 gives index 2, Showers.
        /// </summary>
        private static readonly int[] RainKinds = { Own, Nimbostratus, Showers, Stratocumulus };
        private static readonly int[] StormKinds = { Own, Nimbostratus, SquallLine };

        /// <summary>
        /// A NaN Altostratus is taken from the altostratus pick. A NaN StormThickness leaves the
        /// thickness to the period or the thickness pick.
        /// </summary>
        private struct Kind { public float Altostratus, Cumulonimbus, Rain; public float StormThickness, DeckTop, BaseBand, BaseShape; }

        private static readonly Kind[] Kinds =
        {
            new Kind(),
            new Kind { Altostratus = 1f, Cumulonimbus = 0f, Rain = 0.9f, StormThickness = float.NaN, DeckTop = 1f, BaseBand = 300f, BaseShape = 0.7f },
            new Kind { Altostratus = float.NaN, Cumulonimbus = 0f, Rain = 0.75f, StormThickness = float.NaN, DeckTop = 1f, BaseBand = 1000f, BaseShape = 0.7f },
            new Kind { Altostratus = float.NaN, Cumulonimbus = 0.75f, Rain = 0.9f, StormThickness = 10000f, DeckTop = 0.35f, BaseBand = 800f, BaseShape = 0.85f },
            new Kind { Altostratus = float.NaN, Cumulonimbus = 0f, Rain = 0.4f, StormThickness = float.NaN, DeckTop = 1f, BaseBand = 500f, BaseShape = 0.9f },
        };

        /// <summary>
        /// The bottom's mapping from its pick: across MinBottom to MaxBottom,
        /// with bottoms below ClearBottom stretched into ClearBottom to
        /// LowBottomTo.
        /// </summary>
        public static float BottomFor(float pick)
        {
            float bottom = MinBottom + (MaxBottom - MinBottom) * Unit(pick);
            // For example, pick 0 gives 200, which becomes 1800. Pick 0.5 gives 1600, which
            // becomes 2325. Pick 0.6 gives 1880, which is kept. The result is never below
            // ClearBottom.
            return bottom >= ClearBottom ? bottom : ClearBottom + (LowBottomTo - ClearBottom) * (bottom - MinBottom) / (ClearBottom - MinBottom);
        }

        /// <summary>The cumulus's mapping from its pick.</summary>
        public static float CumulusFor(float pick) { return MinCumulus + (MaxCumulus - MinCumulus) * Unit(pick); }

        /// <summary>The variant's name, to show (diagnostics only).</summary>
        public static string Name(int variant)
        {
            switch (variant)
            {
                case Stratocumulus: return "stratocumulus";
                case SquallLine: return "squall line";
                case Showers: return "showers";
                case Nimbostratus: return "nimbostratus";
                default: return "the weather's own";
            }
        }

        public static int For(CloudRegime regime, float pick)
        {
            // 0.9999 keeps the index below the array's length at a pick of 1. A NaN pick gives the
            // first entry, Own.
            pick = float.IsNaN(pick) ? 0f : Math.Min(0.9999f, Math.Max(0f, pick));
            if (regime == CloudRegime.Rain) return RainKinds[(int)(pick * RainKinds.Length)];
            if (regime == CloudRegime.Storm) return StormKinds[(int)(pick * StormKinds.Length)];
            return Own;
        }

        // the variant's values over the period's parameters, then the cumulus,
        // the bottom and, without cumulonimbus, the thickness from their picks
        public static void Apply(int variant, ref CloudParams p, float cumulusPick, float bottomPick, float thicknessPick, float altostratusPick, float baseScalePick)
        {
            // Own and out-of-range variants keep the period's values, but the cumulus, bottom and
            // thickness below still apply.
            if (variant > Own && variant < Kinds.Length)
            {
                Kind kind = Kinds[variant];
                p.Altostratus = float.IsNaN(kind.Altostratus) ? Unit(altostratusPick) : kind.Altostratus;
                p.Cumulonimbus = kind.Cumulonimbus;
                p.Rain = kind.Rain;
                p.DeckTop = kind.DeckTop;
                p.Veil = 1f;
                if (!float.IsNaN(kind.StormThickness)) p.AltitudeRange = kind.StormThickness;
                p.BaseBand = kind.BaseBand;
                p.BaseShape = kind.BaseShape;
                // BaseScale can only be lowered here, never raised.
                p.BaseScale = Math.Min(p.BaseScale, SkyLooks.BaseScaleFor(kind.BaseBand, baseScalePick));
            }
            p.Cumulus = CumulusFor(cumulusPick);
            p.BottomAltitude = BottomFor(bottomPick);
            // The thickness pick applies only without cumulonimbus, so the squall line keeps its
            // 10000 m.
            if (p.Cumulonimbus <= 0.01f) p.AltitudeRange = MinPeriodThickness + (MaxPeriodThickness - MinPeriodThickness) * Unit(thicknessPick);
        }

        /// <summary>
        /// The free overrides (SkyLooks.Effective): each value not below zero
        /// replaces the parameter, clamped into its range; a negative one
        /// leaves it as it is.
        /// </summary>
        public static void Override(ref CloudParams p, float cumulus, float altostratus, float cumulonimbus, float rain, float bottom, float thickness, float deckTop)
        {
            if (cumulus >= 0f) p.Cumulus = Unit(cumulus);
            if (altostratus >= 0f) p.Altostratus = Unit(altostratus);
            if (cumulonimbus >= 0f) p.Cumulonimbus = Unit(cumulonimbus);
            if (rain >= 0f) p.Rain = Unit(rain);
            // The bottom and the thickness have lower bounds only here.
            if (bottom >= 0f) p.BottomAltitude = Math.Max(MinBottom, bottom);
            if (thickness >= 0f) p.AltitudeRange = Math.Max(MinThickness, thickness);
            if (deckTop >= 0f) p.DeckTop = Math.Min(1f, Math.Max(0.05f, deckTop));
        }

        /// <summary>
        /// NaN counts as 0.
        /// </summary>
        private static float Unit(float v) { return float.IsNaN(v) ? 0f : Math.Min(1f, Math.Max(0f, v)); }
    }
}
