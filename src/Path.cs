namespace WeatherOverhaul {
/*
 * Bolt geometry as plain data (these files hold no Unity types): renderers turn a path into
 * whatever they draw - BoltRenderer a mesh. Every shape is drawn from a seed with System.Random,
 * so the same seed always gives the same bolt.
 */
using System;
using System.Collections.Generic;

/// <summary>
/// A struct: Clamp has to write each changed copy back into the list.
/// </summary>
struct BoltPoint {
    public float X, Y, Z;
    public BoltPoint(float x, float y, float z) { X = x; Y = y; Z = z; }
}

// A stroke of a bolt - its points and its weight: the main stroke keeps its width to the end,
// the branches taper off to nothing.
sealed class BoltPath {
    public readonly List<BoltPoint> Points = new List<BoltPoint>();
    public float Width;               // the stroke's width at its start
    public float Brightness;          // its brightness at that end
    public float TaperEnd = 1f;       // the fraction of both left at the far end
    public int Depth;                 // split depth: 0 the main stroke, 1 a branch, 2 a last split
}

static class BoltShape {
    /// <summary>
    /// Eight rounds turn one piece into 256, so the trunk has 257 points.
    /// </summary>
    public const int TrunkLevels = 8;   // displacement rounds of the main stroke
    public const int BranchLevels = 6;  // its splits
    public const int SubBranchLevels = 4; // the last splits, a couple of pieces each
    public const int MinBranches = 3, MaxBranches = 8; // branches off a main stroke
    public const float Roughness = 0.35f; // fraction of a piece's length a kink displaces by
    public const float MaxLean = 0.3f;
    public const float Reach = 0.6f;
    public const float MinHeight = 100f;
    public const float CloudToCloudDrop = 300f;
    public const float CloudToCloudSegment = 8f;
    public const int CloudToCloudMaxLevels = 11;

    // Enough displacement rounds - at least least, at most CloudToCloudMaxLevels - that a piece of
    // this length comes out no longer than CloudToCloudSegment.
    public static int LevelsFor(float length, int least) {
        int levels = least;
        while (levels < CloudToCloudMaxLevels && length / (1 << levels) > CloudToCloudSegment) levels++;
        return levels;
    }

    // A bolt from the cloud's base down to a point on the ground, seeded: the same seed draws the
    // same bolt. Empty when the input is not finite or the cloud is lower than MinHeight above it.
    public static List<BoltPath> Ground(int seed, float x, float z, float groundY, float baseY) {
        List<BoltPath> paths = new List<BoltPath>();
        // The height test also rejects a cloud base below the ground.
        if (Bad(x) || Bad(z) || Bad(groundY) || Bad(baseY) || baseY - groundY < MinHeight) return paths;
        Random random = new Random(seed);
        float range = baseY - groundY;
        float reach = Reach * range;                  // how far from the strike point the bolt may stray
        double heading = random.NextDouble() * Math.PI * 2;
        float lean = MaxLean * range * (float)random.NextDouble();
        // The trunk starts up to MaxLean of the height off the strike point and ends on it.
        BoltPath trunk = new BoltPath { Width = 1, Brightness = 1 };
        // A random heading and a lean of up to MaxLean of the height put the top off the strike
        // point; the bottom is always on it.
        Displace(random, new BoltPoint(x + (float)Math.Cos(heading) * lean, baseY,
                 z + (float)Math.Sin(heading) * lean), new BoltPoint(x, groundY, z), TrunkLevels, trunk.Points);
        Clamp(trunk.Points, x, z, reach, groundY, baseY);
        paths.Add(trunk);
        int levels = MinBranches + random.Next(MaxBranches - MinBranches + 1);
        // The trunk has 257 points, so from is 179 and branches leave at points 1 to 179, never
        // the top or the strike point.
        int from = Math.Max(2, (int)(trunk.Points.Count * 0.7f)); // the splits off the upper seven tenths
        for (int n = 0; n < levels; n++) {
            // i + 1 is at most from, still inside the trunk.
            int i = 1 + random.Next(from - 1);
            BoltPoint p = trunk.Points[i], q = trunk.Points[i + 1];
            float dx = q.X - p.X, dy = q.Y - p.Y, dz = q.Z - p.Z;
            float length = Len(dx, dy, dz);
            double away = random.NextDouble() * Math.PI * 2;
            // The branch follows the trunk's direction at Reach weight, pushed sideways by 0.8 and
            // a little further down by the 0.2.
            float ox = dx / length * Reach + (float)Math.Cos(away) * 0.8f;
            float oy = dy / length * Reach - 0.2f;
            float oz = dz / length * Reach + (float)Math.Sin(away) * 0.8f;
            float outLength = Len(ox, oy, oz);
            float split = range * (0.15f + 0.25f * (float)random.NextDouble()); // 15 to 40 percent of the height long
            BoltPath branch = new BoltPath {
                Width = Roughness + 0.25f * (float)random.NextDouble(), Brightness = 0.5f, TaperEnd = 0,
                Depth = 1,
            };
            Displace(random, p, new BoltPoint(p.X + ox / outLength * split, p.Y + oy / outLength * split,
                     p.Z + oz / outLength * split), 6, branch.Points);
            Clamp(branch.Points, x, z, reach, groundY, baseY);
            paths.Add(branch);
            SubBranches(random, branch, split * 0.4f, x, z, reach, groundY, baseY, paths);
        }
        return paths;
    }

    // The last splits off a branch - one or two pieces, each off the branch's first half.
    static void SubBranches(Random r, BoltPath branch, float length, float cx, float cz, float reach,
                            float low, float high, List<BoltPath> into,
                            float layer = float.PositiveInfinity, bool fine = false) {
        int pieces = 1 + r.Next(2);
        for (int n = 0; n < pieces; n++) {
            // Starts from point 1 up to half the branch; the Min on the next index only matters
            // for very short branches.
            int i = 1 + r.Next(Math.Max(1, branch.Points.Count / 2));
            BoltPoint p = branch.Points[i], q = branch.Points[Math.Min(i + 1, branch.Points.Count - 1)];
            double a = r.NextDouble() * Math.PI * 2;
            float dx = q.X - p.X, dy = q.Y - p.Y, dz = q.Z - p.Z;
            float dl = Len(dx, dy, dz);
            float ox = dx / dl * 0.5f + (float)Math.Cos(a) * 0.9f;
            float oy = dy / dl * 0.5f - 0.2f;
            float oz = dz / dl * 0.5f + (float)Math.Sin(a) * 0.9f;
            float outLength = Len(ox, oy, oz);
            float sub = length * (0.5f + 0.5f * (float)r.NextDouble());
            BoltPath last = new BoltPath {
                Width = branch.Width * Reach, Brightness = branch.Brightness * Reach, TaperEnd = 0,
                Depth = 2,
            };
            Displace(r, p, new BoltPoint(p.X + ox / outLength * sub, p.Y + oy / outLength * sub,
                     p.Z + oz / outLength * sub), fine ? LevelsFor(sub, 4) : 4, last.Points, Roughness, layer);
            Clamp(last.Points, cx, cz, reach, low, high);
            into.Add(last);
        }
    }

    // A bolt between the clouds, seeded: a main stroke of the given length and heading across the
    // middle of the layer below the cloud height y, with three to eight branches off it, each with
    // a couple of last splits. Vertical kinks are held to CloudToCloudDrop, and every point stays
    // within that layer and within reach of the centre.
    public static List<BoltPath> CloudToCloud(int seed, float x, float y, float z, float heading, float length) {
        List<BoltPath> paths = new List<BoltPath>();
        // The negated test also rejects a NaN length, which fails every comparison.
        if (Bad(x) || Bad(y) || Bad(z) || Bad(heading) || !(length > 0) || float.IsInfinity(length)) return paths;
        Random random = new Random(seed);
        float dx = (float)Math.Cos(heading) * length * 0.5f, dz = (float)Math.Sin(heading) * length * 0.5f;
        // The strokes run 150 under the cloud height and are held between CloudToCloudDrop below
        // it and the height itself.
        float top = y - CloudToCloudDrop, bottom = y - 150f, reach = Reach * length;
        BoltPath main = new BoltPath { Width = 1, Brightness = 1 };
        Displace(random, new BoltPoint(x - dx, bottom, z - dz), new BoltPoint(x + dx, bottom, z + dz),
                 LevelsFor(length, TrunkLevels), main.Points, Roughness, CloudToCloudDrop);
        Clamp(main.Points, x, z, reach, top, y);
        paths.Add(main);
        int branches = 3 + random.Next(6);
        for (int n = 0; n < branches; n++) {
            // The branch start leaves out the stroke's two end points.
            BoltPoint start = main.Points[1 + random.Next(main.Points.Count - 2)];
            // A branch turns 0.5 to 1.4 radians off the heading, to either side.
            double a = heading + (random.Next(2) == 0 ? 1 : -1) * (0.5 + random.NextDouble() * 0.9);
            float split = length * (0.1f + 0.2f * (float)random.NextDouble()); // a tenth to three tenths of the length
            BoltPath branch = new BoltPath {
                Width = Roughness + 0.25f * (float)random.NextDouble(), Brightness = 0.5f, TaperEnd = 0,
                Depth = 1,
            };
            Displace(random, start, new BoltPoint(start.X + (float)Math.Cos(a) * split,
                     start.Y - (float)random.NextDouble() * MinHeight,
                     start.Z + (float)Math.Sin(a) * split), LevelsFor(split, BranchLevels), branch.Points,
                     Roughness, CloudToCloudDrop);
            Clamp(branch.Points, x, z, reach, top, y);
            paths.Add(branch);
            SubBranches(random, branch, split * 0.4f, x, z, reach, top, y, paths, CloudToCloudDrop, true);
        }
        return paths;
    }

    // One round per level: every piece gets a new point at its middle, shifted at random by up to
    // half the roughness of its length; vertically the piece's length counts for no more than layer.
    // Infinity: no such cap.
    static void Displace(Random r, BoltPoint a, BoltPoint b, int levels, List<BoltPoint> into,
                         float roughness = 0.35f, float layer = float.PositiveInfinity) {
        List<BoltPoint> points = new List<BoltPoint> { a, b };
        for (int n = 0; n < levels; n++) {
            // Each round nearly doubles the points: n points give 2n - 1.
            List<BoltPoint> next = new List<BoltPoint>(points.Count * 2);
            for (int i = 0; i < points.Count - 1; i++) {
                BoltPoint p = points[i], q = points[i + 1];
                float d = Len(q.X - p.X, q.Y - p.Y, q.Z - p.Z);
                float wide = d * roughness * 0.5f;   // sideways
                // The layer cap keeps a long horizontal stroke from kinking vertically in
                // proportion to its full length.
                float down = Math.Min(d, layer) * roughness * 0.5f; // and vertically at most that of the layer
                next.Add(p);
                next.Add(new BoltPoint((p.X + q.X) * 0.5f + Sym(r) * wide,
                        (p.Y + q.Y) * 0.5f + Sym(r) * down,
                        (p.Z + q.Z) * 0.5f + Sym(r) * wide));
            }
            // The end point is added once, after the loop, so the pieces' shared ends are never
            // doubled.
            next.Add(points[points.Count - 1]);
            points = next;
        }
        into.AddRange(points);
    }

    // Keeps every point between low and high and no further than reach from (cx, cz) across the ground.
    static void Clamp(List<BoltPoint> points, float cx, float cz, float reach, float low, float high) {
        for (int i = 0; i < points.Count; i++) {
            BoltPoint p = points[i];
            p.Y = Math.Min(high, Math.Max(low, p.Y));
            float dx = p.X - cx, dz = p.Z - cz;
            float d = (float)Math.Sqrt(dx * dx + dz * dz);
            if (d > reach) {
                // Pulled straight back toward the centre onto the reach circle; its height was
                // already clamped.
                p.X = cx + dx / d * reach;
                p.Z = cz + dz / d * reach;
            }
            points[i] = p;
        }
    }

    static float Sym(Random r) { return (float)(r.NextDouble() * 2 - 1); }
    /// <summary>
    /// The floor of 1e-4 keeps the divisions by length finite when two points coincide.
    /// </summary>
    static float Len(float x, float y, float z) { return Math.Max(1e-4f, (float)Math.Sqrt(x * x + y * y + z * z)); }

    // A bolt needs finite coordinates.
    static bool Bad(float v) { return float.IsNaN(v) || float.IsInfinity(v); }
}
}
