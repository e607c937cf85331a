using System;
using BepInEx.Configuration;
using UnityEngine;

namespace BrateRix.Shared
{
    /// <summary>
    /// Steps for number sliders, found from a setting's range.
    /// </summary>
    internal static class ValueStep
    {
        /// <summary>A step for a range: the power of ten at or below a tenth of it;
        /// 0.1 where the range is empty.</summary>
        public static float Of(float range)
        {
            // Zero, negative and NaN ranges all fall back to 0.1.
            if (!(range > 0f)) return 0.1f;
            // The 1e-06 nudge stops an exact power of ten from flooring one step too low. A range
            // of 100 gives a step of 10, and a range of 50 gives 1.
            return (float)Math.Pow(10, Math.Floor(Math.Log10(range / 10d) + 1e-06));
        }

        /// <summary>The nearest step to v, the way a slider snaps.</summary>
        public static float Snap(float v, float step) =>
            !(step > 0f) ? v : (float)Math.Round(Math.Round((double)(v / step)) * step, 6);

        /// <summary>
        /// The step a slider uses over a range: the range's own step, or a tenth of it
        /// where the default lies only on the finer one.
        /// </summary>
        public static float Slider(float min, float max, float def)
        {
            float step = Of(max - min);
            // Only whole steps are refined. For a range of 0 to 100 with default 5, step 10 misses
            // 5 but step 1 hits it, so the slider uses 1.
            if (step >= 1 && !On(def, min, max, step) && On(def, min, max, step / 10))
                step /= 10;
            return step;
        }

        /// <summary>A raw value snapped to a step and kept in range; an end nearer than
        /// the snapped value is taken instead.</summary>
        public static float Place(float min, float max, float step, float raw)
        {
            // With min 0.05, step 0.1 and raw 0.06, the value snaps to 0.1, but 0.05 is nearer, so
            // the end wins.
            float v = Math.Min(max, Math.Max(min, Snap(raw, step)));
            foreach (float endpoint in new[] { min, max })
                if (Math.Abs(raw - endpoint) < Math.Abs(raw - v)) v = endpoint;
            return v;
        }

        private static bool On(float v, float min, float max, float step) =>
            v == min || v == max || Math.Abs(v / step - Math.Round(v / step)) < 0.0001;
    }
}
