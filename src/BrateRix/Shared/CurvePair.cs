using System;
using BepInEx.Configuration;

namespace BrateRix.Shared
{
    /// <summary>
    /// Low and High curve entries that make one pair: a key ending in Low
    /// has its partner in the same key ending in High, and back.
    /// </summary>
    internal static class CurvePair
    {
        public static string Partner(string key)
        {
            if (key == null) return null;
            // The length checks leave a bare "Low" or "High" without a partner, since there would
            // be no stem to share.
            if (key.Length > 3 && key.EndsWith("Low", StringComparison.Ordinal))
                return key.Substring(0, key.Length - 3) + "High";
            if (key.Length > 4 && key.EndsWith("High", StringComparison.Ordinal))
                return key.Substring(0, key.Length - 4) + "Low";
            return null;
        }

        /// <summary>
        /// The heading the two titles share, cut back to a separator, with what
        /// is left of each as its own label. Where nothing is shared, or the two
        /// are the same, the low title is the heading and each keeps its whole title.
        /// </summary>
        public static string Title(string low, string high, out string lowOwn, out string highOwn)
        {
            low = low ?? "";
            high = high ?? "";
            int at = 0;
            while (at < low.Length && at < high.Length && low[at] == high[at])
                at++;
            bool same = at == low.Length && at == high.Length;
            if (!same)
                while (at > 0 && !Gap(low[at - 1]))
                    at--;
            string title = low.Substring(0, at).TrimEnd(' ', ':', '-', '—', ',');
            // An empty heading would leave the row untitled, and identical titles would leave both
            // own labels empty.
            if (title.Length == 0 || same)
            {
                lowOwn = low;
                highOwn = high;
                return low;
            }
            lowOwn = low.Substring(at).Trim();
            highOwn = high.Substring(at).Trim();
            return title;
        }

        private static bool Gap(char c) => c == ' ' || c == ':' || c == '-' || c == '—' || c == ',';

        /// <summary>
        /// Whether the two curves have the same limits on both axes.
        /// </summary>
        public static bool SameLimits(CurveLimits a, CurveLimits b) =>
            a.MinX == b.MinX && a.MaxX == b.MaxX && a.MinY == b.MinY && a.MaxY == b.MaxY;
    }
}
