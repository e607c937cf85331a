/*
 * Builds a snow-cover mesh from a sampled terrain heightmap, so that snow fills hollows and thins
 * over ridges. Ground, Exposure and Biome are public arrays that this class only resets. Reset
 * re-seeds them for a new region, and Prepare derives per-sample normals and a Gaussian-blurred
 * envelope; Surface and SourceNormalY throw until Prepare has finished. Build runs as a
 * main-thread coroutine: it hands Compute to the Workspace's background thread and, once that
 * thread is idle, copies the resulting buffers into a Unity Mesh. Compute samples a finer grid
 * over one chunk into a Tile, then uses either a cached full-resolution topology or patch
 * topologies that Adaptive picks by measured error and stitches together.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Linq;
using System.Reflection;
using System.Runtime;
using System.Runtime.CompilerServices;
using System.Runtime.ExceptionServices;
using System.Security.Cryptography;
using System.Text.RegularExpressions;
using System.Threading;
using BepInEx;
using HarmonyLib;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.Rendering.PostProcessing;
using UnityEngine.SceneManagement;
using ValueType = System.ValueType;
using MonoArray = System.Array;
using UnityObject = UnityEngine.Object;
using Mathf = UnityEngine.Mathf;

namespace WeatherOverhaul
{
    /// <summary>
    /// Holds one region's heightmap and its derived data, and keeps a Workspace, either passed in
    /// or created, for building chunks.
    /// </summary>
    sealed class TerrainSnowGeometry
    {
        // Source heightmap allocations are reused across regions; each sample is
        // initialized before being read for the smaller active region.
        public readonly float[] Ground;
        /// <summary>
        /// Per-sample snow exposure, 0 after construction or Reset; Surface leaves the ground bare
        /// where its bilinear blend is zero or below.
        /// </summary>
        public readonly float[] Exposure;
        /// <summary>
        /// Per-sample weight, reset to 1, interpolated by BiomeWeight and written into the mesh
        /// colour's green channel.
        /// </summary>
        public readonly float[] Biome;
        /// <summary>
        /// Active region size, which may be smaller than the arrays; their length stays the
        /// constructor's width * height.
        /// </summary>
        public int Width { get; private set; }
        public int Height { get; private set; }
        /// <summary>
        /// World spacing between samples; Origin is the world x and z of sample (0, 0).
        /// </summary>
        public float Step { get; private set; }
        public Vector2 Origin { get; private set; }
        /// <summary>
        /// Cap on how far Surface lifts snow above the ground, applied through a smooth minimum.
        /// </summary>
        public const float MaxDepth = 0.34f;
        /// <summary>
        /// World half-width of the blur; Prepare turns it into ceil(3 / Step) samples per side, so
        /// Step 1 gives a 7-tap kernel.
        /// </summary>
        public const float FilterRadius = 3f;
        /// <summary>
        /// Blurred Ground read by Surface; NaN within the filter radius of the region edge and
        /// around missing ground.
        /// </summary>
        float[] envelope;
        float[] horizontal;
        /// <summary>
        /// Per-sample unit normals of the unblurred ground, zero where any stencil neighbour is
        /// NaN.
        /// </summary>
        Vector3[] sourceNormals;
        /// <summary>
        /// Cleared by Reset and at the start of Prepare, set only when Prepare completes; the
        /// samplers throw while it is false.
        /// </summary>
        bool prepared;
        readonly Workspace workspace;

        /// <summary>
        /// Maps a normal's y to how much snow a slope holds: 0 at 0.82 or below, 1 at 0.87 or
        /// above, and 0.845 gives 0.5 after the smoothstep.
        /// </summary>
        public static float Coverage(float normalY)
        {
            return Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(0.82f, 0.87f, normalY));
        }

        /// <summary>
        /// Allocates every array once at full size; Ground starts as NaN so unwritten samples read
        /// as missing, Biome starts as 1 and Exposure as 0.
        /// </summary>
        public TerrainSnowGeometry(int width, int height, float step, Vector2 origin,
            Workspace workspace = null)
        {
            this.workspace = workspace ?? new Workspace();
            Width = width;
            Height = height;
            Step = step;
            Origin = origin;
            Ground = new float[width * height];
            Exposure = new float[Ground.Length];
            Biome = new float[Ground.Length];
            for (int index = 0; index < Ground.Length; index++)
            {
                Ground[index] = float.NaN;
                Biome[index] = 1f;
            }
        }

        /// <summary>
        /// Clamps the indices, so reads outside the active region repeat the edge sample; the
        /// neighbour stencils and Surface's 4x4 spline window rely on this at the first and last
        /// rows.
        /// </summary>
        float At(float[] values, int x, int z)
        {
            return values[Mathf.Clamp(z, 0, Height - 1) * Width +
                Mathf.Clamp(x, 0, Width - 1)];
        }

        /// <summary>
        /// Re-targets the existing arrays to a new region without reallocating, yielding once per
        /// row; Prepare must run again before any sampling.
        /// </summary>
        public IEnumerator Reset(int width, int height, float step, Vector2 origin)
        {
            // A region larger than the constructor's width * height would index past the arrays.
            if (width <= 0 || height <= 0 || width * height > Ground.Length)
            {
                throw new ArgumentOutOfRangeException("width");
            }

            prepared = false;
            Width = width;
            Height = height;
            Step = step;
            Origin = origin;
            for (int z = 0; z < height; z++)
            {
                for (int x = 0; x < width; x++)
                {
                    // Uses the new width, matching how At addresses the arrays afterwards.
                    int index = z * width + x;
                    Ground[index] = float.NaN;
                    Exposure[index] = 0f;
                    Biome[index] = 1f;
                }

                yield return null;
            }
        }

        /// <summary>
        /// Coroutine that builds a normalized Gaussian kernel, allocates scratch arrays on first
        /// use, computes the source normals and then blurs Ground into the envelope, yielding once
        /// per row so the work spreads over frames.
        /// </summary>
        public IEnumerator Prepare()
        {
            prepared = false;
            // Example with Step 0.5: radius is ceil(6) = 6, giving 13 weights over offsets -6..6,
            // each exp(-0.5 * (offset * 0.5 / 1.2)^2).
            int radius = Mathf.CeilToInt(FilterRadius / Step);
            float[] weights = new float[radius * 2 + 1];
            float total = 0f;
            float spatialScale = 1.2f;
            for (int offset = -radius; offset <= radius; offset++)
            {
                float value = offset * Step / spatialScale;
                weights[offset + radius] = Mathf.Exp(-0.5f * value * value);
                total += weights[offset + radius];
            }

            // Dividing by the sum makes the weights add to 1, so flat ground keeps its height
            // after blurring.
            for (int index = 0; index < weights.Length; index++)
            {
                weights[index] /= total;
            }

            // Sized to Ground's full capacity, so any later region that fits reuses them.
            if (horizontal == null)
            {
                horizontal = new float[Ground.Length];
                yield return null;
            }
            if (envelope == null)
            {
                envelope = new float[Ground.Length];
                yield return null;
            }
            if (sourceNormals == null)
            {
                sourceNormals = new Vector3[Ground.Length];
                yield return null;
            }

            for (int z = 0; z < Height; z++)
            {
                for (int x = 0; x < Width; x++)
                {
                    // Normals describe the actual patch rather than the gentle envelope.
                    float e = At(Ground, x + 1, z);
                    float w = At(Ground, x - 1, z);
                    float n = At(Ground, x, z + 1);
                    float s = At(Ground, x, z - 1);
                    float se = At(Ground, x - 1, z + 1);
                    float nw = At(Ground, x + 1, z - 1);

                    // r sums x-differences over the six neighbours of the triangulated grid: e - w
                    // spans two steps and counts twice, and the two diagonal pairs span one step
                    // each, so r covers six steps and pairs with 6 * Step in y; f does the same
                    // along z.
                    float r = 2f * (e - w) + n - se + nw - s;
                    float f = 2f * (n - s) + se - w + e - nw;
                    // A NaN anywhere in the stencil gives a zero normal, which adds nothing when
                    // SourceNormalY interpolates.
                    sourceNormals[z * Width + x] = float.IsNaN(r + f)
                        ? Vector3.zero
                        : new Vector3(-r, 6f * Step, -f).normalized;
                }

                yield return null;
            }

            // The second pass writes straight into envelope.
            float[] smooth = envelope;
            // A separable Gaussian: horizontal footprints first, then a vertical pass.
            for (int pass = 0; pass < 2; pass++)
            for (int z = 0; z < Height; z++)
            {
                for (int x = 0; x < Width; x++)
                {
                    float value = 0f;
                    bool support = true;
                    for (int offset = -radius; offset <= radius; offset++)
                    {
                        // Pass 0 slides the window along x over Ground; pass 1 slides it along z
                        // over the horizontal result.
                        int sx = pass == 0 ? x + offset : x;
                        int sz = pass == 0 ? z : z + offset;

                        // A filter window that leaves the grid has no support,
                        // so the sample is marked missing.
                        if (sx < 0 || sz < 0 || sx >= Width || sz >= Height)
                        {
                            support = false;
                            break;
                        }

                        // A NaN inside the window makes the result NaN, so missing ground widens
                        // by the radius in the envelope.
                        value += (pass == 0 ? Ground : horizontal)[sz * Width + sx] * weights[offset + radius];
                    }

                    (pass == 0 ? horizontal : smooth)[z * Width + x] = support ? value : float.NaN;
                }

                yield return null;
            }

            // Set only after both passes, so Surface cannot read a half-filled envelope.
            prepared = true;
        }

        /// <summary>
        /// Quintic fade 6t^5 - 15t^4 + 10t^3: 0 at t = 0 and 1 at t = 1, with zero first and second
        /// derivatives at both ends, so noise cells join smoothly.
        /// </summary>
        static float Ease(float t)
        {
            return t * t * t * (t * (t * 6f - 15f) + 10f);
        }

        /// <summary>
        /// Mixes the lattice coordinates with multiplies, xors and shifts, keeps the low 24 bits
        /// and divides by 16777215; the result lies in [0, 1] and is the same on every call for the
        /// same point.
        /// </summary>
        static float Corner(int x, int z)
        {
            uint value = unchecked((uint)(x * unchecked((int)0x8DA6B343) ^ z * unchecked((int)0xD8163841) ^ unchecked((int)0xCB1AB31F)));
            value = (value ^ (value >> 16)) * 0x7FEB352Du;
            value = (value ^ (value >> 15)) * 0x846CA68Bu;
            return (float)((value ^ (value >> 16)) & 0xFFFFFF) / 16777215f;
        }

        /// <summary>
        /// Value noise: an eased bilinear blend of the four lattice corners around the point, so it
        /// stays in [0, 1] and is continuous across cell borders.
        /// </summary>
        static float Field(float x, float z)
        {
            int cellX = Mathf.FloorToInt(x);
            int cellZ = Mathf.FloorToInt(z);
            float fx = Ease(x - cellX);
            float fz = Ease(z - cellZ);
            return Mathf.Lerp(
                Mathf.Lerp(Corner(cellX, cellZ), Corner(cellX + 1, cellZ), fx),
                Mathf.Lerp(Corner(cellX, cellZ + 1), Corner(cellX + 1, cellZ + 1), fx),
                fz);
        }

        /// <summary>
        /// Small irregular relief added to the snow top; it lies between 0.06 and 0.24, since both
        /// noise terms are in [0, 1] and are mixed 0.8 / 0.2.
        /// </summary>
        static float Profile(float wx, float wz)
        {
            // Directional axes avoid the ordered look of distance + perpendicular.
            float along = 0.940f * wx + 0.342f * wz;
            float across = 0.940f * wz - 0.342f * wx;
            // The squares of 0.940 and 0.342 sum to about 1, so along and across rotate world x
            // and z without scaling; the main noise cells are then 11 units along by 8 across.
            return 0.06f +
                0.18f * (0.8f * Field(along / 11f, across / 8f) +
                    0.2f * Field(along / 4.3f + 71f, across / 6.7f - 29f));
        }

        /// <summary>
        /// Polynomial smooth maximum: it equals max(a, b) once a and b differ by width or more, and
        /// bulges above it nearer; with a = b it gives a + width / 4, e.g. 0.015 for width 0.06.
        /// Negating inputs and output turns it into a smooth minimum.
        /// </summary>
        static float SmoothMax(float a, float b, float width)
        {
            float h = Mathf.Max(width - Mathf.Abs(a - b), 0f) / width;
            return Mathf.Max(a, b) + h * h * width * 0.25f;
        }

        /// <summary>
        /// Uniform cubic B-spline basis for tap i of four at fraction t; the four weights sum to 1,
        /// e.g. t = 0 gives 1/6, 4/6, 1/6 and 0.
        /// </summary>
        static float Weight(int i, float t)
        {
            float u = 1f - t;
            if (i == 0) return u * u * u / 6f;
            if (i == 1) return (3f * t * t * t - 6f * t * t + 4f) / 6f;
            if (i == 2) return (-3f * t * t * t + 3f * t * t + 3f * t + 1f) / 6f;
            return t * t * t / 6f;
        }

        /// <summary>
        /// Drops a corner whose weight is under 1e-6, so a point on an edge ignores the opposite
        /// corner and a NaN there cannot leak into the result.
        /// </summary>
        static float Weighted(float height, float weight)
        {
            return weight < 0.000001f ? 0f : height * weight;
        }

        /// <summary>
        /// Ground height at a world point, interpolated linearly over the grid triangle that holds
        /// it; NaN when any corner with real weight is NaN.
        /// </summary>
        public float Source(float wx, float wz)
        {
            // Cell coordinates: x and z pick the cell, and u and v in [0, 1) place the point
            // inside it.
            float cx = (wx - Origin.x) / Step;
            float cz = (wz - Origin.y) / Step;
            int x = Mathf.FloorToInt(cx);
            int z = Mathf.FloorToInt(cz);
            float u = cx - x;
            float v = cz - z;

            // Example u = 0.25, v = 0.5: u + v = 0.75 ≤ 1, so the lower triangle gives 0.25 * h00
            // + 0.25 * h10 + 0.5 * h01; the split runs along the diagonal from (x + 1, z) to (x, z
            // + 1).
            float h00 = At(Ground, x, z);
            float h10 = At(Ground, x + 1, z);
            float h01 = At(Ground, x, z + 1);
            float h11 = At(Ground, x + 1, z + 1);

            // Sample the triangle that contains the point, rather than a bilinear
            // square that cuts the mesh diagonal and creates a false bump.
            return (u + v <= 1f)
                ? Weighted(h00, 1f - u - v) + Weighted(h10, u) + Weighted(h01, v)
                : Weighted(h11, u + v - 1f) + Weighted(h01, 1f - u) + Weighted(h10, 1f - v);
        }

        /// <summary>
        /// Interpolates Biome over the same triangles as Source, without the small-weight guard.
        /// </summary>
        public float BiomeWeight(float wx, float wz)
        {
            float cx = (wx - Origin.x) / Step;
            float cz = (wz - Origin.y) / Step;
            int x = Mathf.FloorToInt(cx);
            int z = Mathf.FloorToInt(cz);
            float u = cx - x;
            float v = cz - z;
            float h00 = At(Biome, x, z);
            float h10 = At(Biome, x + 1, z);
            float h01 = At(Biome, x, z + 1);
            float h11 = At(Biome, x + 1, z + 1);
            return u + v <= 1f
                ? h00 * (1f - u - v) + h10 * u + h01 * v
                : h11 * (u + v - 1f) + h01 * (1f - u) + h10 * (1f - v);
        }

        // The cover is a surface-following crust: a thin layer at first blooming,
        // reaching its full depth in the interior.
        public static float Thickness(float coverage)
        {
            // Coverage of 0.5 or less gives 0, 1 gives 1, and 0.75 gives 0.5.
            return Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(0.5f, 1f, coverage));
        }

        /// <summary>
        /// Starts from the triangle-sampled ground and returns it unchanged wherever exposure,
        /// missing ground, missing envelope or slope rules snow out. Otherwise it lifts the ground
        /// toward the blurred envelope plus Profile, up to MaxDepth, scaled by coverage. The
        /// blurred envelope lies above the ground in hollows, which fill, and below it on ridges,
        /// where only about the 0.015 base remains.
        /// </summary>
        public float Surface(float wx, float wz)
        {
            if (!prepared)
            {
                throw new InvalidOperationException("Prepare terrain snow before sampling its surface");
            }

            float original = Source(wx, wz);
            float cx = (wx - Origin.x) / Step;
            float cz = (wz - Origin.y) / Step;
            int x = Mathf.FloorToInt(cx);
            int z = Mathf.FloorToInt(cz);
            float u = cx - x;
            float v = cz - z;
            // Exposure is blended bilinearly over the square cell, unlike the triangle blend used
            // for heights.
            float weightedExposure =
                Mathf.Lerp(
                    Mathf.Lerp(At(Exposure, x, z), At(Exposure, x + 1, z), u),
                    Mathf.Lerp(At(Exposure, x, z + 1), At(Exposure, x + 1, z + 1), u),
                    v);
            // NaN ground is returned as is, so Compute can detect the missing sample.
            if (weightedExposure <= 0f || float.IsNaN(original))
            {
                return original;
            }

            // Cubic B-spline reconstruction of the filtered envelope.
            float geometry = 0f;
            // Taps run from x - 1 to x + 2 and from z - 1 to z + 2 around the cell; any NaN tap,
            // as near the region edge, leaves bare ground.
            for (int j = 0; j < 4; j++)
            for (int i = 0; i < 4; i++)
            {
                float height = At(envelope, x + i - 1, z + j - 1);
                if (float.IsNaN(height)) return original;
                geometry += height * Weight(i, u) * Weight(j, v);
            }

            // Slope coverage and exposure multiply before Thickness; for example, full slope
            // coverage with exposure 0.6 gives Thickness(0.6) ≈ 0.104.
            float coverage = Thickness(Coverage(SourceNormalY(wx, wz)) * weightedExposure);
            if (coverage <= 0f)
            {
                return original;
            }

            const float mesh = 0.06f;
            const float filter = 0.08f;
            // A smooth minimum of the crust top and original + MaxDepth. Example: original 10,
            // geometry 10.1, Profile 0.1. The inner max of 10.015 and 10.2 is 10.2, since they
            // differ by more than 0.06. The cap of 10.34 is more than 0.08 away, so rise is 0.2,
            // and coverage 0.5 returns 10.1.
            float body = -SmoothMax(-SmoothMax(original + 0.015f, geometry + Profile(wx, wz), mesh),
                -original - MaxDepth, filter);
            // Clamping at zero keeps the result from dipping below the ground.
            float rise = Mathf.Max(0f, body - original);

            return original + rise * coverage;
        }

        // Interpolates the source normals over the same triangles as Source, so
        // adjacent chunk vertices resolve identically.
        public float SourceNormalY(float wx, float wz)
        {
            if (!prepared)
            {
                throw new InvalidOperationException("Prepare terrain before sampling source normals");
            }

            float cx = (wx - Origin.x) / Step, cz = (wz - Origin.y) / Step;
            int x = Mathf.FloorToInt(cx), z = Mathf.FloorToInt(cz);
            float u = cx - x, v = cz - z;
            // Cells touching the last row or column, or lying outside the region, report 0, which
            // Coverage turns into no snow.
            if (x < 0 || z < 0 || x + 1 >= Width || z + 1 >= Height)
            {
                return 0f;
            }

            // Zero normals from NaN stencils add nothing; if all four corners are zero, normalized
            // stays zero and y is 0.
            Vector3 a = sourceNormals[z * Width + x];
            Vector3 b = sourceNormals[z * Width + x + 1];
            Vector3 c = sourceNormals[(z + 1) * Width + x];
            Vector3 d = sourceNormals[(z + 1) * Width + x + 1];
            Vector3 normal = u + v <= 1f
                ? a * (1f - u - v) + b * u + c * v
                : d * (u + v - 1f) + c * (1f - u) + b * (1f - v);
            return normal.normalized.y;
        }

        /// <summary>
        /// Vertex and index arrays for one topology; X and Z hold each vertex's fine-grid position,
        /// and the arrays may be longer than UsedVertices and UsedIndices, which give the live
        /// counts.
        /// </summary>
        internal sealed class MeshBuffers
        {
            public Vector3[] Vertices;
            public Vector3[] Normals;
            public Vector2[] UV;
            public Vector4[] Tangents;
            public Color[] Colors;
            public int[] Triangles;
            public int[] X, Z;
            /// <summary>
            /// Set once the topology is filled; cached buffers with Ready set are not rebuilt.
            /// </summary>
            public bool Ready;
            public int UsedVertices;
            public int UsedIndices;
        }

        /// <summary>
        /// Builds the topology of a block fineCells wide at a given stride as a grid of
        /// stride-sized squares. Each square on the block's rim is instead fanned around a centre
        /// vertex, so its outer edges carry every fine vertex. Fine creates vertices on first use,
        /// so shared corners appear once; allocations and rows are spread over yields.
        /// </summary>
        static IEnumerator Initialize(MeshBuffers b, int fineCells, int stride)
        {
            int across = fineCells / stride;
            // border counts the rim squares, each of which gets one centre vertex; a single square
            // is all rim.
            int border = across == 1 ? 1 : 4 * across - 4;
            // Example fineCells 16, stride 2: across is 8 and border 28, giving 81 grid vertices +
            // 32 extra edge points + 28 centres = 141. Triangles come to 36 interior squares * 2 +
            // 24 edge squares * 5 + 4 corner squares * 6 = 216, which matches 128 + 96 - 8.
            int vertices = (across + 1) * (across + 1) +
                (stride == 1 ? 0 : 4 * across * (stride - 1) + border);
            int triangles = stride == 1
                ? across * across * 2
                : (across == 1 ? 4 * stride : across * across * 2 + 4 * across * (stride + 1) - 8);
            b.Vertices = new Vector3[vertices]; yield return null;
            b.Normals = new Vector3[vertices]; yield return null;
            b.Tangents = new Vector4[vertices]; yield return null;
            b.UV = new Vector2[vertices]; yield return null;
            b.Colors = new Color[vertices]; yield return null;
            b.Triangles = new int[triangles * 3]; yield return null;
            b.X = new int[vertices];
            b.Z = new int[vertices];
            yield return null;

            // A full regular grid at this stride.
            var map = new int[(fineCells + 1) * (fineCells + 1)];
            int used = 0, index = 0;
            // Creating the grid points row by row first gives them the lowest indices in row
            // order; fan vertices follow.
            for (int z = 0; z <= fineCells; z += stride)
            {
                for (int x = 0; x <= fineCells; x += stride)
                {
                    Fine(x, z);
                }

                yield return null;
            }
            for (int z = 0; z < fineCells; z += stride)
            {
                for (int x = 0; x < fineCells; x += stride)
                {
                    // With stride 1 every square counts as interior; otherwise a square is
                    // interior only if none of its sides lies on the block edge. Interior squares
                    // split along the diagonal from (x + stride, z) to (x, z + stride), the same
                    // split Source and SourceNormalY use for u + v ≤ 1.
                    if (stride == 1 || (x > 0 && z > 0 && x + stride < fineCells && z + stride < fineCells))
                    {
                        // Interior coarse squares use the same diagonal as a fine
                        // LOD-0 block.
                        Tri(Fine(x, z), Fine(x, z + stride), Fine(x + stride, z));
                        Tri(Fine(x + stride, z), Fine(x, z + stride), Fine(x + stride, z + stride));
                        continue;
                    }

                    // Conform this square to its neighbouring level: outer edges
                    // keep the finer level's vertices, split into a fan around a centre.
                    int center = Fine(x + stride / 2, z + stride / 2);
                    // The fans walk the edges in one rotational order and wind the same way as the
                    // interior triangles.
                    Fan(center, x, z, x, z + stride, x == 0);
                    Fan(center, x, z + stride, x + stride, z + stride, z + stride == fineCells);
                    Fan(center, x + stride, z + stride, x + stride, z, x + stride == fineCells);
                    Fan(center, x + stride, z, x, z, z == 0);
                }

                yield return null;
            }

            // Counts predicted above must match what the loops produced; a mismatch throws before
            // the topology is marked Ready.
            if (used != vertices || index != b.Triangles.Length)
            {
                throw new InvalidOperationException("Incorrect terrain LOD topology size");
            }

            b.UsedVertices = vertices; b.UsedIndices = index; b.Ready = true;

            // Returns the vertex for a fine grid point, creating it with its grid position, a UV
            // in [0, 1] and a default colour on first request.
            int Fine(int x, int z)
            {
                int key = z * (fineCells + 1) + x;
                if (map[key] != 0) return map[key] - 1;
                int item = used++;
                map[key] = item + 1;
                b.X[item] = x; b.Z[item] = z;
                b.UV[item] = new Vector2((float)x / fineCells, (float)z / fineCells);
                b.Colors[item] = Color.green;
                return item;
            }
            void Tri(int a, int c, int d)
            {
                b.Triangles[index++] = a;
                b.Triangles[index++] = c;
                b.Triangles[index++] = d;
            }
            // Adds triangles from the centre to the edge (ax, az)-(bx, bz); the integer steps
            // divide exactly, because the edge spans stride fine cells.
            void Fan(int center, int ax, int az, int bx, int bz, bool outer)
            {
                // Outer edges are split at every fine vertex so they match the
                // neighbouring finer level; inner edges stay whole.
                int pieces = outer ? stride : 1;
                int previous = Fine(ax, az);
                for (int i = 1; i <= pieces; i++)
                {
                    int next = Fine(
                        ax + (bx - ax) * i / pieces,
                        az + (bz - az) * i / pieces);
                    Tri(center, previous, next);
                    previous = next;
                }
            }
        }

        /// <summary>
        /// Measures how far a topology placed at (ox, oz) in the tile departs from the sampled
        /// heights. For each triangle it walks the fine samples in its bounding box and keeps those
        /// that pass a barycentric inside test. It compares the planar height from the three
        /// corners with each kept sample, writes the largest gap to errors[slot] and yields every
        /// 256 triangles.
        /// </summary>
        static IEnumerator MeasureError(Tile tile, MeshBuffers b, float[] errors,
            int slot, int ox = 0, int oz = 0)
        {
            int padded = tile.Count + 2;
            float worst = 0f;
            for (int t = 0; t < b.Triangles.Length; t += 3)
            {
                int a = b.Triangles[t], c = b.Triangles[t + 1], d = b.Triangles[t + 2];
                int ax = b.X[a], az = b.Z[a], bxx = b.X[c], bz = b.Z[c], cx = b.X[d], cz = b.Z[d];
                // Twice the signed triangle area in grid units; p and q divide by it to give the
                // barycentric weights of the first two corners.
                float area = (bz - cz) * (ax - cx) + (cx - bxx) * (az - cz);
                float ha = H(ax, az), hb = H(bxx, bz), hc = H(cx, cz);
                for (int z = Mathf.Min(az, Mathf.Min(bz, cz)); z <= Mathf.Max(az, Mathf.Max(bz, cz)); z++)
                for (int x = Mathf.Min(ax, Mathf.Min(bxx, cx)); x <= Mathf.Max(ax, Mathf.Max(bxx, cx)); x++)
                {
                    float p = ((bz - cz) * (x - cx) + (cx - bxx) * (z - cz)) / area;
                    float q = ((cz - az) * (x - cx) + (ax - cx) * (z - cz)) / area;
                    // The 1e-4 slack keeps samples on edges and corners, whose weights are exactly
                    // 0 or 1.
                    if (p < -0.0001f || q < -0.0001f || p + q > 1.0001f) continue;
                    worst = Mathf.Max(worst, Mathf.Abs(p * ha + q * hb + (1f - p - q) * hc - H(x, z)));
                }

                if (t % 768 == 0) yield return null;
            }

            errors[slot] = worst;

            // The +1 skips the tile's one-sample border.
            float H(int x, int z) { return tile.Heights[(z + oz + 1) * padded + x + ox + 1]; }
        }

        /// <summary>
        /// Per-chunk cache of fine samples on a padded grid Count + 2 wide, plus per-patch error
        /// measurements; a caller's tile reused with the same count, origin and step skips
        /// resampling. Detail is the smallest level any patch used, and Error the largest accepted
        /// patch error.
        /// </summary>
        public sealed class Tile
        {
            internal float[] Heights, NativeSlope, Biome;
            internal Vector3 Origin;
            internal int Count;
            internal float Step;
            internal bool Ready;
            /// <summary>
            /// Three slots per patch, indexed by detail level; NaN means not yet measured, and slot
            /// 0 is never filled because level 0 needs no check.
            /// </summary>
            internal float[] PatchErrors;
            internal int PatchCells;
            public int Detail { get; internal set; }
            public float Error { get; internal set; }
        }

        /// <summary>
        /// A distinct object that Build yields while waiting on the worker, unlike the null yields
        /// of its other steps.
        /// </summary>
        internal static readonly object WaitForWorker = new object();

        // Mesh connectivity is independent of the source chunk, so stride
        // topologies are built once and retained, and chunks are computed on a
        // persistent background worker.
        public sealed class Workspace
        {
            /// <summary>
            /// Cached topologies keyed by samples per side and detail level; the stride built is 1
            /// &lt;&lt; detail.
            /// </summary>
            internal readonly Dictionary<(int Size, int Stride), MeshBuffers> Meshes = new Dictionary<(int, int), MeshBuffers>();
            internal readonly int PatchCells;
            /// <summary>
            /// Set by Build for its whole run; a second Build on the same workspace throws while it
            /// is set.
            /// </summary>
            internal bool Busy;
            /// <summary>
            /// Tile used when Build is given none; it is resampled on every call.
            /// </summary>
            internal Tile Scratch = new Tile();
            internal MeshBuffers Adaptive;
            internal int[] VertexMap;
            Thread worker;
            /// <summary>
            /// Guards job, stopping, generation, failure and worker; running is volatile and is
            /// read without the lock by Idle.
            /// </summary>
            readonly object gate = new object();
            IEnumerator job;
            bool stopping;
            /// <summary>
            /// Each new thread takes the next number; a thread whose number is no longer current
            /// exits when it next checks.
            /// </summary>
            int generation;
            Exception failure;
            internal MeshBuffers Result;
            volatile bool running;
            /// <summary>
            /// patchCells must be a power of two of at least 4, e.g. 16; Adaptive halves it until
            /// it divides the tile.
            /// </summary>
            public Workspace(int patchCells = 16)
            {
                if (patchCells < 4 || (patchCells & (patchCells - 1)) != 0)
                {
                    throw new ArgumentOutOfRangeException("patchCells");
                }
                PatchCells = patchCells;
            }

            internal bool Idle { get { return !running; } }

            /// <summary>
            /// Queues one enumerator for the worker, starting a thread if none exists or the old
            /// one was told to stop; the pulse wakes a waiting thread to take the job.
            /// </summary>
            internal void Start(IEnumerator compute)
            {
                lock (gate)
                {
                    if (job != null)
                    {
                        throw new InvalidOperationException("A chunk is still being computed");
                    }
                    job = compute;
                    failure = null;
                    running = true;
                    // Bumping generation makes a stopping thread that has not yet exited leave its
                    // loop instead of taking this job.
                    if (worker == null || stopping)
                    {
                        stopping = false;
                        int mine = ++generation;
                        worker = new Thread(() => Work(mine)) { IsBackground = true, Name = "WeatherOverhaul snow cover" };
                        worker.Start();
                    }
                    Monitor.PulseAll(gate);
                }
            }

            internal Exception Failure { get { lock (gate) { return failure; } } }

            /// <summary>
            /// Waits under the lock for a job, then runs the whole enumerator outside the lock, so
            /// Compute's yields return at once here. It records any exception and then clears the
            /// job.
            /// </summary>
            void Work(int mine)
            {
                for (;;)
                {
                    IEnumerator item;
                    lock (gate)
                    {
                        while (job == null && !stopping && mine == generation)
                        {
                            Monitor.Wait(gate);
                        }
                        // Leaves when woken with no job after Stop, or when a newer thread has
                        // replaced this one.
                        if (job == null || mine != generation)
                        {
                            break;
                        }
                        item = job;
                    }
                    Exception raised = null;
                    try
                    {
                        while (item.MoveNext()) { }
                    }
                    catch (Exception error)
                    {
                        raised = error;
                    }
                    lock (gate)
                    {
                        failure = raised;
                        job = null;
                    }
                    // running is cleared after failure and job are written, and Compute sets
                    // Result before finishing, so a caller that sees Idle reads Failure and Result
                    // from a finished run.
                    running = false;
                }
            }

            /// <summary>
            /// Asks the worker to exit once it has no job; a job already queued still runs first.
            /// </summary>
            internal void Stop()
            {
                lock (gate)
                {
                    stopping = true;
                    Monitor.PulseAll(gate);
                }
            }
        }

        /// <summary>
        /// Main-thread coroutine that computes one chunk on the worker and passes the finished Mesh
        /// to complete, which then owns it. A given tile keeps its samples and patch errors between
        /// calls, and detail requests coarser patches, up to 2. Waiting yields WaitForWorker, and
        /// the mesh upload is spread over several null yields.
        /// </summary>
        public IEnumerator Build(Vector3 chunkOrigin, int cells, float nativeStep,
            Action<Mesh> complete, int detail = 0, Tile tile = null)
        {
            if (workspace.Busy)
            {
                throw new InvalidOperationException("Build terrain chunks sequentially within their workspace");
            }

            // A job from an earlier Build may still be running on the worker; it must finish
            // before Start accepts a new one.
            while (!workspace.Idle)
            {
                yield return WaitForWorker;
            }

            workspace.Busy = true;
            Mesh mesh = null;
            MeshBuffers b = null;
            try
            {
                workspace.Result = null;
                IEnumerator work = Compute(chunkOrigin, cells, nativeStep, detail, tile);
                workspace.Start(work);
                while (!workspace.Idle)
                {
                    yield return WaitForWorker;
                }
                // Rethrowing through ExceptionDispatchInfo keeps the worker's stack trace.
                Exception computeFailure = workspace.Failure;
                if (computeFailure != null)
                {
                    ExceptionDispatchInfo.Capture(computeFailure).Throw();
                }

                b = workspace.Result;
                mesh = new Mesh
                {
                    name = "WeatherOverhaul snow cover",
                    indexFormat = b.UsedVertices > 65535
                        ? IndexFormat.UInt32
                        : IndexFormat.UInt16
                };

                mesh.SetVertices(b.Vertices, 0, b.UsedVertices);
                yield return null;
                mesh.SetNormals(b.Normals, 0, b.UsedVertices);
                yield return null;
                mesh.SetTangents(b.Tangents, 0, b.UsedVertices);
                yield return null;
                mesh.SetUVs(0, b.UV, 0, b.UsedVertices);
                mesh.SetColors(b.Colors, 0, b.UsedVertices);
                yield return null;
                // Bounds are not calculated here and are recomputed once on the next line.
                mesh.SetTriangles(b.Triangles, 0, b.UsedIndices, 0, false);
                mesh.RecalculateBounds();
                complete(mesh);
                // Clearing the locals hands the mesh to complete; the finally block destroys only
                // a mesh that was never delivered, such as after an exception or when the
                // coroutine is disposed midway.
                mesh = null;
                b = null;
            }
            finally
            {
                workspace.Busy = false;
                if (mesh)
                {
                    // Destroy is deferred and meant for play mode; outside it the mesh is
                    // destroyed at once.
                    if (Application.isPlaying) UnityObject.Destroy(mesh);
                    else UnityObject.DestroyImmediate(mesh);
                }
            }
        }

        /// <summary>
        /// Runs on the worker: it resamples the chunk into the tile at a spacing of at most 0.25
        /// and picks a topology. It then writes positions centred on the chunk, normals, tangents
        /// and colours, and publishes the buffers as Result.
        /// </summary>
        IEnumerator Compute(Vector3 chunkOrigin, int cells, float nativeStep, int detail, Tile tile)
        {
            // Example nativeStep 1, cells 16: subdiv is 4, count 65 samples per side, padded 67
            // and step 0.25.
            int subdiv = Mathf.Max(1, Mathf.CeilToInt(nativeStep / 0.25f));
            int count = cells * subdiv + 1;
            int padded = count + 2;
            float step = nativeStep / subdiv;

            bool owned = tile != null;
            tile = tile ?? workspace.Scratch;
            // The scratch tile is always resampled; only a caller's tile with unchanged count,
            // origin and step keeps its samples.
            if (tile.Count != count || tile.Origin != chunkOrigin || tile.Step != step || !owned)
            {
                tile.Ready = false;
                tile.Count = count;
                tile.Origin = chunkOrigin;
                tile.Step = step;
            }
            if (tile.Heights == null || tile.Heights.Length != padded * padded)
            {
                tile.Heights = new float[padded * padded];
                yield return null;
            }
            if (tile.NativeSlope == null || tile.NativeSlope.Length != padded * padded)
            {
                tile.NativeSlope = new float[padded * padded];
                tile.Ready = false;
                yield return null;
            }
            if (tile.Biome == null || tile.Biome.Length != padded * padded)
            {
                tile.Biome = new float[padded * padded];
                tile.Ready = false;
                yield return null;
            }

            // Sample the chunk with a one-sample border so the normals below
            // can read every neighbour.
            if (!tile.Ready)
            {
                // New samples invalidate any measured patch errors.
                tile.PatchErrors = null;
                for (int z = -1; z <= count; z++)
                {
                    for (int x = -1; x <= count; x++)
                    {
                        // x and z run from -1 to count, so the pad ring is sampled too.
                        tile.Heights[(z + 1) * padded + x + 1] = Surface(
                            chunkOrigin.x + x * step,
                            chunkOrigin.z + z * step);
                        tile.NativeSlope[(z + 1) * padded + x + 1] = SourceNormalY(
                            chunkOrigin.x + x * step,
                            chunkOrigin.z + z * step);
                        tile.Biome[(z + 1) * padded + x + 1] = BiomeWeight(
                            chunkOrigin.x + x * step,
                            chunkOrigin.z + z * step);
                        if (((z + 1) * padded + x + 1) % 128 == 0) yield return null;
                    }
                }
                tile.Ready = true;
            }

            detail = Mathf.Clamp(detail, 0, 2);
            // Level d uses stride 2^d, which must divide the fine cell count and not exceed
            // subdiv, keeping vertices no sparser than the native grid; with subdiv 2 and count
            // 33, level 2 fails (4 > 2) and drops to 1.
            while (detail > 0 && ((count - 1) % (1 << detail) != 0 || (1 << detail) > subdiv))
            {
                detail--;
            }
            MeshBuffers b;
            if (detail == 0)
            {
                // Keyed by sample count like Adaptive's patch keys, so a patch of the same size
                // shares this entry.
                var key = (count, 0);
                MeshBuffers cached;
                if (!workspace.Meshes.TryGetValue(key, out cached))
                {
                    cached = new MeshBuffers();
                    workspace.Meshes.Add(key, cached);
                }
                if (!cached.Ready)
                {
                    IEnumerator init = Initialize(cached, count - 1, 1);
                    while (init.MoveNext()) yield return null;
                }
                b = cached;
                tile.Detail = 0;
                tile.Error = 0f;
            }
            else
            {
                b = workspace.Adaptive;
                // Sized by a full fine-grid build, whose vertex and index counts bound any mix of
                // patch levels; Adaptive overwrites the contents on each call.
                if (b == null || b.Vertices == null || b.Vertices.Length != count * count)
                {
                    b = new MeshBuffers();
                    workspace.Adaptive = b;
                }
                if (!b.Ready)
                {
                    IEnumerator init = Initialize(b, count - 1, 1);
                    while (init.MoveNext()) yield return null;
                }
                IEnumerator adaptive = Adaptive(tile, detail, b);
                while (adaptive.MoveNext()) yield return null;
            }

            float[] heights = tile.Heights;
            for (int used = 0; used < b.UsedVertices; used++)
            {
                int x = b.X[used];
                int z = b.Z[used];
                int index = (z + 1) * padded + x + 1;
                float height = heights[index];
                if (float.IsNaN(height))
                {
                    throw new InvalidOperationException("Missing terrain support inside snow mesh");
                }

                // Positions are relative to the chunk centre in x and z and to chunkOrigin.y in
                // height; with cells 16 and nativeStep 1, x runs from -8 to 8.
                b.Vertices[used] = new Vector3(
                    x * step - cells * nativeStep * 0.5f,
                    height - chunkOrigin.y,
                    z * step - cells * nativeStep * 0.5f);

                float west = heights[index - 1], east = heights[index + 1];
                float south = heights[index - padded], north = heights[index + padded];
                // Absent pad/neighbour samples mean this triangle had no source
                // terrain support; treating them as zero creates artificial cliffs.
                if (float.IsNaN(west)) west = height;
                if (float.IsNaN(east)) east = height;
                if (float.IsNaN(south)) south = height;
                if (float.IsNaN(north)) north = height;
                // Central differences over two steps; flat ground gives (0, 2 * step, 0), which
                // normalizes to straight up.
                b.Normals[used] = new Vector3(west - east, 2f * step, south - north).normalized;
                // Green carries the biome weight and alpha the unblurred ground's normal y.
                b.Colors[used] = new Color(0f, tile.Biome[index], 0f, tile.NativeSlope[index]);

                // Crossing with +z gives a tangent along +x on flat ground; w = 1 sets the
                // bitangent sign.
                Vector3 tangent = Vector3.Cross(b.Normals[used], Vector3.forward);
                tangent.Normalize();
                b.Tangents[used] = new Vector4(tangent.x, tangent.y, tangent.z, 1f);
                if (used % 256 == 0) yield return null;
            }

            workspace.Result = b;
        }

        sealed class PatchLevel
        {
            public float[] Heights, NativeSlope, Biome;
            public bool Ready;
        }

        // Picks for each patch the coarsest stride whose measured error stays
        // within tolerance, caching errors on the tile, and stitches the patch
        // topologies into one mesh.
        IEnumerator Adaptive(Tile tile, int requested, MeshBuffers output)
        {
            int count = tile.Count;
            int fineCells = count - 1;
            // Example PatchCells 16: fineCells 64 keeps patch 16 with across 4, while fineCells 24
            // halves it to 8 with across 3.
            int patch = Math.Min(workspace.PatchCells, fineCells);
            while (fineCells % patch != 0) patch /= 2;
            int across = fineCells / patch;
            // A new patch size changes the slot layout, so all measurements restart as NaN.
            if (tile.PatchErrors == null || tile.PatchCells != patch)
            {
                tile.PatchCells = patch;
                tile.PatchErrors = new float[across * across * 3];
                for (int i = 0; i < tile.PatchErrors.Length; i++)
                {
                    tile.PatchErrors[i] = float.NaN;
                }
            }

            var topology = new MeshBuffers[requested + 1];
            for (int detail = 0; detail <= requested; detail++)
            {
                // Key (patch + 1, detail) counts samples, matching Compute's full-grid key.
                var key = (patch + 1, detail);
                MeshBuffers cached;
                if (!workspace.Meshes.TryGetValue(key, out cached))
                {
                    cached = new MeshBuffers();
                    workspace.Meshes.Add(key, cached);
                }
                if (!cached.Ready)
                {
                    IEnumerator init = Initialize(cached, patch, 1 << detail);
                    while (init.MoveNext()) yield return null;
                }
                topology[detail] = cached;
            }

            // The vertex map is reused between tiles and cleared; entries hold
            // the output index + 1, so zero means unused.
            if (workspace.VertexMap == null || workspace.VertexMap.Length != count * count)
            {
                workspace.VertexMap = new int[count * count];
            }
            int[] map = workspace.VertexMap;
            Array.Clear(map, 0, map.Length);

            int used = 0, index = 0;
            tile.Detail = requested;
            float maximum = 0f;

            for (int y = 0; y < across; y++)
            for (int x = 0; x < across; x++)
            {
                int errorBase = (y * across + x) * 3;

                // Only levels that are about to be used are measured.
                int level = requested;
                // Starts at the requested level and steps finer until the measured error fits:
                // 0.015 for level 1 and 0.03 for level 2; level 0 needs no test.
                while (level > 0)
                {
                    int slot = errorBase + level;
                    if (float.IsNaN(tile.PatchErrors[slot]))
                    {
                        IEnumerator measure = MeasureError(tile,
                            topology[level], tile.PatchErrors, slot, x * patch, y * patch);
                        while (measure.MoveNext()) yield return null;
                    }
                    if (tile.PatchErrors[slot] <= (level == 1 ? 0.015f : 0.03f)) break;
                    level--;
                }

                tile.Detail = Math.Min(tile.Detail, level);
                if (level > 0)
                {
                    maximum = Mathf.Max(maximum, tile.PatchErrors[errorBase + level]);
                }

                MeshBuffers p = topology[level];
                // Maps patch vertices to tile positions. A point on a shared patch edge reuses the
                // index the neighbour already assigned, and every level keeps all fine vertices on
                // its outer edges, so neighbouring patches at any levels meet without gaps.
                for (int i = 0; i < p.UsedVertices; i++)
                {
                    int lx = x * patch + p.X[i];
                    int lz = y * patch + p.Z[i];
                    int key = lz * count + lx;
                    if (map[key] == 0)
                    {
                        int item = used++;
                        map[key] = item + 1;
                        output.X[item] = lx;
                        output.Z[item] = lz;
                        output.UV[item] = new Vector2((float)lx / fineCells, (float)lz / fineCells);
                        output.Colors[item] = Color.green;
                    }
                }
                // Triangle indices are rewritten through the same map into output indices.
                for (int i = 0; i < p.UsedIndices; i++)
                {
                    int v = p.Triangles[i];
                    output.Triangles[index++] = map[(y * patch + p.Z[v]) * count + x * patch + p.X[v]] - 1;
                }

                yield return null;
            }

            // The largest accepted coarse-patch error, 0 when every patch stayed at level 0.
            tile.Error = maximum;
            output.UsedVertices = used;
            output.UsedIndices = index;
        }
    }
}
