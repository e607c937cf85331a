/*
 * Parses, checks and evaluates curves written by users in BepInEx config strings. AcceptableCurve
 * hands validation to Curve.TryParse, so a string is valid only if it parses within its
 * CurveLimits. Clamp leaves values as they are, so a bad string is rejected, not corrected.
 * TryParse splits the text into x:y points, checks each against the limits, sorts them by x and
 * rejects repeated x. The private constructor then computes monotone cubic tangents once, and At
 * evaluates a Hermite spline with them, flat beyond the end points.
 */
using System;
using System.Collections.Generic;
using System.Text;
using BepInEx.Configuration;

namespace BrateRix.Shared
{
    /// <summary>
    /// A config value that holds a curve, written as <c>x:y</c> points with
    /// a dot for decimals and the points apart by commas, e.g.
    /// <c>0:1, 0.5:0.9, 0.9:0</c>; valid when it parses within the limits.
    /// </summary>
    internal sealed class AcceptableCurve : AcceptableValueBase
    {
        /// <summary>
        /// Bounds that every parsed point must lie within; they are also printed in the description
        /// text.
        /// </summary>
        public readonly CurveLimits Limits;
        /// <summary>
        /// XMeaning and YMeaning are only placed into the description text; they do not affect
        /// validation.
        /// </summary>
        public readonly string XMeaning;
        public readonly string YMeaning;

        public AcceptableCurve(CurveLimits limits, string xMeaning, string yMeaning)
            : base(typeof(string))
        {
            Limits = limits;
            XMeaning = xMeaning;
            YMeaning = yMeaning;
        }

        /// <summary>
        /// Values pass through unchanged, so only IsValid decides whether a string is accepted.
        /// </summary>
        public override object Clamp(object value) { return value; }

        public override bool IsValid(object value)
        {
            Curve curve;
            string error;
            // A value that is not a string becomes null, which TryParse treats as empty text and
            // rejects with the no-points error.
            return Curve.TryParse(value as string, Limits, out curve, out error);
        }

        public override string ToDescriptionString()
        {
            return "# Acceptable values: points x:y apart by commas, a dot for decimals; x "
                + XMeaning + " " + Limits.MinX.ToString("0.###") + " to "
                + Limits.MaxX.ToString("0.###") + ", y " + YMeaning + " "
                + Limits.MinY.ToString("0.###") + " to "
                + Limits.MaxY.ToString("0.###")
                + "; a smooth curve through them, flat beyond the first and the last";
        }
    }

    /// <summary>
    /// The ranges a curve's points must lie in, and the steps their values
    /// are snapped to.
    /// </summary>
    internal readonly struct CurveLimits
    {
        public readonly float MinX;
        public readonly float MaxX;
        public readonly float MinY;
        public readonly float MaxY;

        public CurveLimits(float minX, float maxX, float minY, float maxY)
        {
            MinX = minX;
            MaxX = maxX;
            MinY = minY;
            MaxY = maxY;
        }

        public float StepX { get { return ValueStep.Of(MaxX - MinX); } }
        public float StepY { get { return ValueStep.Of(MaxY - MinY); } }

        public static float Snap(float v, float step) { return ValueStep.Snap(v, step); }

        /// <summary>The finest multiple of <paramref name="step"/> (1, 2, 5, 10,
        /// 20, 50 or 100 times) that divides the range into at most
        /// <paramref name="most"/> parts; the range itself when none does or
        /// either is not positive.</summary>
        public static float Grid(float range, float step, int most)
        {
            // A range or step that is zero, negative or NaN returns the range itself, i.e. a
            // single division.
            if (!(range > 0f) || !(step > 0f))
            {
                return range;
            }
            foreach (int div in new int[] { 1, 2, 5, 10, 20, 50, 100 })
            {
                // Example: range 1, step 0.01, most 10: div 1 gives 100 parts, 2 gives 50, 5 gives
                // 20, and 10 gives 10 ≤ 10.001, so 0.1 is returned. The 0.001 absorbs float error
                // in the division.
                if (range / (step * div) <= most + 0.001f)
                {
                    // Rounding to six decimals drops float noise from the product, e.g.
                    // 0.1000000015 becomes 0.1.
                    return (float)Math.Round(step * div, 6);
                }
            }
            // When even 100 steps cut the range into more than most parts, the whole range is
            // used.
            return range;
        }
    }

    /// <summary>A smooth curve through a set of points, sorted by x.</summary>
    internal sealed class Curve
    {
        /// <summary>
        /// _x is strictly increasing because TryParse sorts the points and rejects duplicates. _m
        /// holds the tangent at each point and is computed once in the constructor.
        /// </summary>
        private readonly float[] _x;
        private readonly float[] _y;
        private readonly float[] _m;

        private Curve(float[] x, float[] y)
        {
            _x = x;
            _y = y;
            _m = Tangents(x, y);
        }

        public int Count { get { return _x.Length; } }

        public float X(int i) { return _x[i]; }

        public float Y(int i) { return _y[i]; }

        /// <summary>
        /// The value at <paramref name="x"/>: cubic Hermite between the
        /// points, the end values outside them. NaN gives NaN.
        /// </summary>
        public float At(float x)
        {
            if (float.IsNaN(x)) { return float.NaN; }
            int n = _x.Length;
            // A single point gives a constant curve. Inputs at or before the first point give its
            // y.
            if (n == 1 || x <= _x[0]) { return _y[0]; }
            if (x >= _x[n - 1]) { return _y[n - 1]; }
            int i = 0;
            // Linear search for the segment with _x[i] < x ≤ _x[i+1]; the end checks above ensure
            // it stops by i = n − 2.
            while (x > _x[i + 1]) { i++; }
            // h is positive because the xs strictly increase, so t lies in (0, 1].
            float h = _x[i + 1] - _x[i];
            float t = (x - _x[i]) / h;
            float t2 = t * t;
            float t3 = t2 * t;
            // At t 0 only _y[i] counts and at t 1 only _y[i+1]. The tangents are multiplied by h
            // to turn slope per x into slope per t. Example: points 0:0 and 1:1 have both tangents
            // 1, and at x 0.5 this sums to 0.125 + 0.5 − 0.125 = 0.5.
            return (2f * t3 - 3f * t2 + 1f) * _y[i]
                 + (t3 - 2f * t2 + t) * h * _m[i]
                 + (-2f * t3 + 3f * t2) * _y[i + 1]
                 + (t3 - t2) * h * _m[i + 1];
        }

        public override string ToString()
        {
            StringBuilder sb = new StringBuilder();
            for (int i = 0; i < _x.Length; i++)
            {
                if (i > 0)
                {
                    sb.Append(", ");
                }
                sb.Append(_x[i].ToString("0.###", System.Globalization.CultureInfo.InvariantCulture));
                sb.Append(':');
                sb.Append(_y[i].ToString("0.###", System.Globalization.CultureInfo.InvariantCulture));
            }
            return sb.ToString();
        }

        public static Curve Parse(string text, CurveLimits limits)
        {
            Curve curve;
            string error;
            if (!TryParse(text, limits, out curve, out error))
            {
                // This is the throwing form of TryParse; the exception message is TryParse's
                // localised error.
                throw new FormatException(error);
            }
            return curve;
        }

        public static bool TryParse(string text, CurveLimits limits, out Curve curve, out string error)
        {
            curve = null;
            List<KeyValuePair<float, float>> points = new List<KeyValuePair<float, float>>();
            // Commas and semicolons both separate points. Empty pieces are dropped, and null text
            // is treated as empty.
            foreach (string pair in (text ?? "").Split(new[] { ',', ';' }, StringSplitOptions.RemoveEmptyEntries))
            {
                string t = pair.Trim();
                if (t.Length == 0)
                {
                    continue;
                }
                // Exactly one colon is required, so "1:2:3" and a bare number are both rejected.
                string[] xy = t.Split(':');
                float x;
                float y;
                // Numbers are read in the invariant culture, so a decimal comma is not a decimal
                // separator here.
                if (xy.Length != 2
                    || !float.TryParse(xy[0].Trim(), System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out x)
                    || !float.TryParse(xy[1].Trim(), System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out y)
                    || float.IsNaN(x) || float.IsNaN(y))
                {
                    error = string.Format(
                        SettingsLanguage.Pick("\"{0}\" is not a point: write x:y with a dot for decimals, the points apart by commas (0:0.1, 0.5:1)",
                             "«{0}» не точка: пишите x:y, дробные через точку, точки через запятую (0:0.1, 0.5:1)"), t);
                    return false;
                }
                // Points are checked as they are read, so the error names the first point that
                // fails.
                if (x < limits.MinX || x > limits.MaxX)
                {
                    error = string.Format(
                        System.Globalization.CultureInfo.InvariantCulture,
                        SettingsLanguage.Pick("\"{0}\": x must be {1:0.###} to {2:0.###}", "«{0}»: x должен быть от {1:0.###} до {2:0.###}"),
                        t, limits.MinX, limits.MaxX);
                    return false;
                }
                if (y < limits.MinY || y > limits.MaxY)
                {
                    error = string.Format(
                        System.Globalization.CultureInfo.InvariantCulture,
                        SettingsLanguage.Pick("\"{0}\": the value must be {1:0.###} to {2:0.###}", "«{0}»: значение должно быть от {1:0.###} до {2:0.###}"),
                        t, limits.MinY, limits.MaxY);
                    return false;
                }
                points.Add(new KeyValuePair<float, float>(x, y));
            }
            if (points.Count == 0)
            {
                error = SettingsLanguage.Pick("no points: write at least one x:y",
                             "нет точек: напишите хотя бы одну x:y");
                return false;
            }
            // Sorting lets points be written in any order and puts equal x values next to each
            // other for the duplicate check below.
            points.Sort(delegate (KeyValuePair<float, float> a, KeyValuePair<float, float> b)
            {
                return a.Key.CompareTo(b.Key);
            });
            for (int i = 1; i < points.Count; i++)
            {
                if (points[i].Key == points[i - 1].Key)
                {
                    error = string.Format(
                        System.Globalization.CultureInfo.InvariantCulture,
                        SettingsLanguage.Pick("two points at x {0:0.###}", "две точки при x {0:0.###}"),
                        points[i].Key);
                    return false;
                }
            }
            float[] xs = new float[points.Count];
            float[] ys = new float[points.Count];
            for (int i = 0; i < points.Count; i++)
            {
                xs[i] = points[i].Key;
                ys[i] = points[i].Value;
            }
            // The constructor keeps these arrays and derives the tangents from them.
            curve = new Curve(xs, ys);
            error = null;
            return true;
        }

        /// <summary>
        /// The tangents of a monotone cubic: inside, a weighted harmonic mean
        /// of the two neighbouring slopes, zero where the slope turns; at
        /// the ends, the three-point rule of <see cref="End"/>.
        /// </summary>
        private static float[] Tangents(float[] x, float[] y)
        {
            int n = x.Length;
            float[] m = new float[n];
            // A single point keeps tangent 0; At never reads it, because it returns _y[0] first.
            if (n < 2) { return m; }
            float[] slope = new float[n - 1];
            float[] gap = new float[n - 1];
            for (int i = 0; i < n - 1; i++)
            {
                gap[i] = x[i + 1] - x[i];
                slope[i] = (y[i + 1] - y[i]) / gap[i];
            }
            // Two points: a straight line between them.
            if (n == 2)
            {
                m[0] = m[1] = slope[0];
                return m;
            }
            for (int i = 1; i < n - 1; i++)
            {
                // Where the neighbouring slopes differ in sign or either is zero, the tangent
                // stays 0. This gives a flat turning point, so the curve does not overshoot the
                // data.
                if (!(slope[i - 1] * slope[i] <= 0f))
                {
                    float wa = 2f * gap[i] + gap[i - 1];
                    float wb = gap[i] + 2f * gap[i - 1];
                    // Example: gaps 1 and 1 and slopes 1 and 3 give wa = wb = 3, so m = 6 / (3/1 +
                    // 3/3) = 1.5, below the arithmetic mean of 2.
                    m[i] = (wa + wb) / (wa / slope[i - 1] + wb / slope[i]);
                }
            }
            int last = n - 1;
            // Here n ≥ 3, so gap[1] and slope[1] exist. The last tangent feeds the final two gaps
            // and slopes in reverse order, mirroring the first.
            m[0] = End(gap[0], gap[1], slope[0], slope[1]);
            m[last] = End(gap[last - 1], gap[last - 2], slope[last - 1], slope[last - 2]);
            return m;
        }

        /// <summary>
        /// The three-point end slope <c>((2h0 + h1)·d0 − h0·d1) / (h0 + h1)</c>:
        /// zero when it points against the end gap's slope, and held to three
        /// times that slope where the two slopes differ in sign.
        /// </summary>
        private static float End(float h0, float h1, float d0, float d1)
        {
            // Example: h0 = h1 = 1, d0 = 1, d1 = −5 gives t = (3 + 5) / 2 = 4. The slopes differ
            // in sign and 4 exceeds 3·d0, so 3 is returned.
            float t = ((2f * h0 + h1) * d0 - h0 * d1) / (h0 + h1);
            // A flat end segment (d0 = 0) always returns 0, whether t is zero or not.
            if (Math.Sign(t) != Math.Sign(d0))
            {
                return 0f;
            }
            if (Math.Sign(d0) != Math.Sign(d1) && Math.Abs(t) > Math.Abs(3f * d0))
            {
                return 3f * d0;
            }
            return t;
        }
    }
}
