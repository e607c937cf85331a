using System;

namespace BrateRix.Shared
{
    // The pictures a mod may name as its motif, drawn as weights: w × h values from 0 to 1, row by
    // row from the bottom, as Theme.Motif lays them into a texture.
    internal static class Motifs
    {
        /// <summary>The named motif's weights; null for a name with no motif.</summary>
        public static float[] Draw(string name, int w, int h)
        {
            if (w <= 0 || h <= 0) return null;
            switch (name)
            {
                case "clouds": return Clouds(w, h);
                default: return null;
            }
        }

        // A bank of round puffs on a flat base, one after another along the strip. The rims are
        // strong and the bellies faint, so the bank reads as clouds at any tint.
        static float[] Clouds(int w, int h)
        {
            var puffs = new System.Collections.Generic.List<(float X, float Y, float R)>();
            float floor = h * 0.14f;
            uint seed = 0x9E3779B9;
            // The same puffs every time: a fixed seed through a small xorshift.
            float Next() { seed ^= seed << 13; seed ^= seed >> 17; seed ^= seed << 5; return (seed & 0xFFFFFF) / (float)0x1000000; }
            for (float x = -h * 0.2f; x < w + h * 0.4f;)
            {
                float r = h * (0.2f + 0.24f * Next());
                puffs.Add((x, floor + r * (0.35f + 0.45f * Next()), r));
                x += r * (0.9f + 0.6f * Next());
            }

            var weight = new float[w * h];
            for (int y = 0; y < h; y++)
                for (int x = 0; x < w; x++)
                {
                    float px = x + 0.5f, py = y + 0.5f, depth = float.MinValue, rim = 0f;
                    foreach (var (cx, cy, r) in puffs)
                    {
                        // How far inside the puff the pixel lies, in pixels; negative outside.
                        float d = r - MathF.Sqrt((px - cx) * (px - cx) + (py - cy) * (py - cy));
                        if (d > depth) { depth = d; rim = 1f - Math.Clamp(d / (r * 0.35f), 0f, 1f); }
                    }
                    // One pixel of soft edge round the puffs and along the base.
                    float inside = Math.Clamp(depth + 0.5f, 0f, 1f) * Math.Clamp(py - floor + 0.5f, 0f, 1f);
                    weight[y * w + x] = inside * (0.4f + 0.6f * rim);
                }
            return weight;
        }
    }
}
