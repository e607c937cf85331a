using System;
using System.Runtime.CompilerServices;
using Unity.Collections;
using Unity.Jobs;
using UnityEngine;
using UnityEngine.ParticleSystemJobs;

namespace WeatherOverhaul;

/// <summary>
/// A box that stays around a moving camera, for particles that need no memory.
///
/// A particle that leaves the box is wrapped back inside it: onto the recorded ground
/// where the support field has an answer for both its old and its new point, and by the
/// box's own height otherwise. A particle in a cell with no answer, or not far enough
/// above the recorded height, is killed. Cells without a fresh sample are collected and
/// asked for on the main thread.
///
/// It advances only in script, so it moves per frame not per fixed step.
/// </summary>
internal sealed class FallingField : IDisposable {
    /// <summary>
    /// How often each layer runs a pass; the second layer is offset by half an
    /// interval, so the two layers alternate.
    /// </summary>
    internal const double Interval = 1.0 / 30.0;
    /// <summary>
    /// The job stores at most this many cells per pass, as x and z pairs, so the buffer holds twice
    /// as many ints.
    /// </summary>
    private const int MaxAsks = 512;
    /// <summary>
    /// Slots in each layer's counts buffer. AskCount is the last slot, so the buffer is AskCount +
    /// 1 long.
    /// </summary>
    private const int SupportKill = 0, UnseenKill = 1, GroundWrap = 2, PlainWrap = 3, AskCount = 4;
    /// <summary>
    /// This must be a power of two, because Look masks with HashGrid - 1. Cells 128 apart share a
    /// slot, and a negative cell still lands inside it: -1 &amp; 127 = 127.
    /// </summary>
    private const int HashGrid = 128;
    /// <summary>
    /// A cell is floor(coordinate / 0.75). For example, x = 1.6 is cell 2, and Collect asks about
    /// its centre at (2 + 0.5) * 0.75 = 1.875.
    /// </summary>
    private const float CellSize = 0.75f;

    private readonly ParticleSystem[] layers;
    private readonly SupportField occlusion;
    /// <summary>
    /// Layer 1 first comes due half an interval after layer 0.
    /// </summary>
    private readonly double[] next = { 0, Interval / 2 };
    private readonly int[] slice = new int[2];
    private readonly int wholeLayer;
    private double clock;
    private int unseenKills, supportKills, groundWraps, plainWraps;

    // Per layer, and never recreated: the upkeep component and the native buffers
    // live as long as the field. The upkeep schedules the job in the layer's own
    // particle update.
    private readonly Upkeep[] upkeeps;
    private readonly Pass?[] due;
    private readonly NativeArray<int>[] counts;
    private readonly NativeArray<int>[] asks;
    private readonly NativeArray<int>[] asked;
    private readonly JobHandle[] handles;
    private int passes;

    /// <summary>
    /// The totals are running sums, and reading one settles every layer's last
    /// pass first.
    /// </summary>
    public int UnseenKills { get { Collect(); return unseenKills; } }
    public int SupportKills { get { Collect(); return supportKills; } }
    public int GroundWraps { get { Collect(); return groundWraps; } }
    public int PlainWraps { get { Collect(); return plainWraps; } }

    /// <summary>
    /// A layer with more particles than wholeLayer is handled half at a time, the two
    /// halves alternating from one pass to the next.
    /// </summary>
    public FallingField(ParticleSystem[] layers, SupportField occlusion, int wholeLayer = int.MaxValue) {
        this.layers = layers;
        this.occlusion = occlusion;
        this.wholeLayer = wholeLayer;
        upkeeps = new Upkeep[layers.Length];
        due = new Pass?[layers.Length];
        handles = new JobHandle[layers.Length];
        counts = new NativeArray<int>[layers.Length];
        asks = new NativeArray<int>[layers.Length];
        asked = new NativeArray<int>[layers.Length];
        for (int i = 0; i < layers.Length; i++) {
            counts[i] = new NativeArray<int>(AskCount + 1, Allocator.Persistent);
            asks[i] = new NativeArray<int>(MaxAsks * 2, Allocator.Persistent);
            asked[i] = new NativeArray<int>(HashGrid * HashGrid, Allocator.Persistent);
        }
    }

    /// <summary>Ticks the clock; call it exactly once per frame.</summary>
    public void Advance(float seconds) => clock += seconds;

    /// <summary>
    /// Prepares a pass around center for each layer that is due. The pass itself is
    /// scheduled the next time the layer's particle update runs. A particle lives only
    /// while it is more than reach above the recorded height under it.
    /// </summary>
    public void Maintain(Vector3 center, float reach) {
        Collect();
        for (int i = 0; i < layers.Length; i++) {
            if (clock < next[i]) continue;
            double phase = i == 1 ? Interval * 0.5 : 0;
            // The next slot on the layer's own grid after the clock. Missed slots are not made up.
            // With Interval ≈ 0.0333 and clock = 0.06, layer 0 next runs at 0.0667 and layer 1 at
            // 0.0833.
            next[i] = ((Math.Floor((clock - phase) / Interval) + 1) * Interval) + phase;
            ParticleSystem ps = layers[i];
            // The upkeep is added on the first due pass, and Unity's null test adds it again if it
            // was destroyed.
            if (!upkeeps[i]) {
                upkeeps[i] = ps.gameObject.AddComponent<Upkeep>();
                upkeeps[i].Field = this;
                upkeeps[i].Layer = i;
            }
            // The low bit of the per-layer counter alternates halves 0 and 1. -1 means the whole
            // layer.
            int part = ps.particleCount > wholeLayer ? slice[i]++ & 1 : -1;
            // Layer 0's box is 20 × 26 × 20, centred 4 above the centre; layer 1's is 46 × 42 ×
            // 46, centred 9 above.
            Vector3 half = i == 0 ? new Vector3(10, 13, 10) : new Vector3(23, 21, 23);
            // The support field's values are copied now, so the job works from one consistent
            // snapshot.
            due[i] = new Pass {
                FieldCenter = center + Vector3.up * (i == 0 ? 4 : 9),
                Half = half,
                Reach = reach,
                Part = part,
                Stamp = ++passes,
                Generation = occlusion.Generation,
                Top = occlusion.Top,
                Now = occlusion.Now,
                Lifetime = occlusion.CellLifetime,
            };
        }
    }

    private void Schedule(int i, ParticleSystem ps) {
        // due is cleared on use, so a pass runs once however often the particle update fires.
        if (due[i] is null) return;
        Pass pass = due[i].Value; due[i] = null;
        // Back-to-back upkeeps must not race each other, and this layer's record
        // and counters must be free before the job reuses them.
        handles[i].Complete();
        handles[i] = IParticleSystemJobExtensions.Schedule(new PassJob {
            Pass = pass,
            Cells = occlusion.JobCells,
            Counts = counts[i],
            Asks = asks[i],
            Asked = asked[i],
        }, ps, default);
        // The job reads the support field's cells, so the field is given its handle.
        occlusion.Reading(handles[i]);
    }

    private void Collect() {
        for (int i = 0; i < layers.Length; i++) {
            // The counts and asks are read only once the job writing them has finished.
            handles[i].Complete();
            NativeArray<int> result = counts[i];
            supportKills += result[SupportKill];
            unseenKills += result[UnseenKill];
            groundWraps += result[GroundWrap];
            plainWraps += result[PlainWrap];
            // The job counts asks past MaxAsks but stores only the first MaxAsks.
            int asking = Math.Min(result[AskCount], MaxAsks);
            // The counters are cleared after they are added, so each pass is counted once.
            for (int slot = 0; slot <= AskCount; slot++) result[slot] = 0;
            NativeArray<int> stored = asks[i];
            for (int ask = 0; ask < asking; ask++) {
                // The ask goes to the cell's centre. The returned height is not used here.
                occlusion.TryHeight(new Vector3(
                    (stored[2 * ask] + 0.5f) * CellSize, 0,
                    (stored[(2 * ask) + 1] + 0.5f) * CellSize), out _);
            }
        }
    }

    /// <summary>
    /// Not finalised: this must be disposed when the module goes. Pending jobs are
    /// completed, the upkeeps are detached, and the native buffers are freed.
    /// </summary>
    public void Dispose() {
        for (int i = 0; i < layers.Length; i++) {
            // Jobs still writing the buffers are finished before the buffers are freed.
            handles[i].Complete();
            // A detached upkeep stays on the layer but does nothing on later particle updates.
            if (upkeeps[i]) upkeeps[i].Field = null;
            if (counts[i].IsCreated) counts[i].Dispose();
            if (asks[i].IsCreated) asks[i].Dispose();
            if (asked[i].IsCreated) asked[i].Dispose();
        }
    }

    /// <summary>
    /// Each layer's own, scheduling in its particle update. It lives on the layer so
    /// it is destroyed with it.
    /// </summary>
    [ExecuteAlways]
    private sealed class Upkeep : MonoBehaviour {
        public FallingField Field;
        public int Layer;
        private ParticleSystem system;

        /// <summary>
        /// This is called by Unity while the layer schedules its particle update; the job is
        /// chained there. Field is null after Dispose.
        /// </summary>
        private void OnParticleUpdateJobScheduled() {
            if (Field is null) return;
            if (!system) system = GetComponent<ParticleSystem>();
            Field.Schedule(Layer, system);
        }
    }

    private struct Pass {
        public Vector3 FieldCenter, Half;
        public float Reach, Top, Now, Lifetime;
        public int Part, Generation, Stamp;
    }

    /// <summary>
    /// One pass over a layer's particles: wrap those outside the box, then kill those
    /// the support field does not hold up.
    /// </summary>
    private struct PassJob : IJobParticleSystem {
        public Pass Pass;
        /// <summary>
        /// Being read-only lets both layers' jobs read the same cells at once.
        /// </summary>
        [ReadOnly] public NativeArray<SupportField.Column> Cells;
        public NativeArray<int> Counts;
        /// <summary>
        /// The cells the job wants sampled, as x and z pairs, read on the main thread
        /// after the job completes.
        /// </summary>
        public NativeArray<int> Asks;
        /// <summary>
        /// The stamp of the pass that last asked about each cell, so a cell is asked
        /// for at most once per pass.
        /// </summary>
        public NativeArray<int> Asked;

        public void Execute(ParticleSystemJobData data) {
            NativeArray<float> x = data.positions.x, y = data.positions.y, z = data.positions.z;
            NativeArray<float> age = data.aliveTimePercent;
            NativeArray<Color32> color = data.startColors;
            int count = data.count;
            int first = 0, last = count;
            if (Pass.Part >= 0) {
                // An odd count gives the extra particle to the first half. With count = 7, split =
                // 4: part 0 covers 0..3 and part 1 covers 4..6.
                int split = (count + 1) / 2;
                first = Pass.Part == 0 ? 0 : split;
                last = Pass.Part == 0 ? split : count;
            }
            Vector3 center = Pass.FieldCenter, half = Pass.Half;
            for (int i = first; i < last; i++) {
                Vector3 p = new Vector3(x[i], y[i], z[i]);
                Vector3 local = p - center;
                if (local.x > half.x || local.x < -half.x
                    || local.y > half.y || local.y < -half.y
                    || local.z > half.z || local.z < -half.z) {
                    p = Recycle(p, local);
                    x[i] = p.x; y[i] = p.y; z[i] = p.z;
                }
                // A particle in a cell with no answer, or not far enough above the
                // recorded height, is killed.
                bool known = Look(p, out float height);
                // With reach 2 over a recorded height of 10, a particle at y = 12.5 lives and one
                // at y = 11.9 is killed.
                if (known && height < p.y - Pass.Reach) continue;
                // Full age puts the particle at the end of its lifetime. Zero alpha hides it until
                // it is removed.
                age[i] = 100f;
                Color32 killed = color[i];
                killed.a = 0;
                color[i] = killed;
                if (known) Counts[SupportKill]++; else Counts[UnseenKill]++;
            }
        }

        private bool Look(Vector3 p, out float height) {
            int chunkX = (int)Math.Floor(p.x / CellSize);
            int chunkZ = (int)Math.Floor(p.z / CellSize);
            int index = (chunkX & (HashGrid - 1)) + ((chunkZ & (HashGrid - 1)) * HashGrid);
            SupportField.Column column = Cells[index];
            bool holds = SupportField.Holds(column, chunkX, chunkZ, Pass.Generation, Pass.Top);
            // A cell that holds is still asked about again once its sample is older than the cell
            // lifetime.
            if (!holds || Pass.Now - column.Sampled >= Pass.Lifetime) {
                // The stamp differs every pass, so Asked never needs clearing.
                if (Asked[index] != Pass.Stamp) {
                    Asked[index] = Pass.Stamp;
                    int at = Counts[AskCount];
                    if (at < MaxAsks) {
                        Asks[2 * at] = chunkX;
                        Asks[(2 * at) + 1] = chunkZ;
                    }
                    // The count keeps rising past MaxAsks. Collect clamps it when reading.
                    Counts[AskCount] = at + 1;
                }
            }
            height = holds ? column.Height : float.NegativeInfinity;
            return holds;
        }

        // The wrap by the box's own width.
        private static float Wrap(float value, float half) {
            // Written as a negated range test, so NaN also counts as outside. With half 10, value
            // 12 becomes Repeat(22, 20) - 10 = -8: a particle leaving one side enters at the
            // other.
            bool outside = !(value >= -half && value <= half);
            return outside ? Mathf.Repeat(value + half, half * 2) - half : value;
        }

        /// <summary>
        /// x and z are wrapped inside the box. Where both the old and the new point have
        /// a recorded height, the new height keeps the particle's height above the old
        /// ground, wrapped into the span from the new ground (or the box's bottom, if
        /// higher) to the box's top - as long as that span is more than half a unit.
        /// Otherwise the height is wrapped by the box's own height.
        /// </summary>
        private Vector3 Recycle(Vector3 p, Vector3 local) {
            Vector3 c = Pass.FieldCenter, half = Pass.Half;
            Vector3 at = c + new Vector3(Wrap(local.x, half.x), 0f, Wrap(local.z, half.z));
            float low = c.y - half.y, high = c.y + half.y;
            // Look uses only x and z, so the new point's y of zero does not matter. Each look may
            // also queue an ask.
            float surface = float.NegativeInfinity;
            bool recorded = Look(p, out float under) && Look(at, out surface)
                && !float.IsNegativeInfinity(under) && !float.IsNegativeInfinity(surface);
            if (recorded) {
                // The span never starts below the box's bottom.
                float floor = Mathf.Max(surface, low);
                if (high - floor > 0.5f) {
                    // The particle keeps its height above the ground. With under = 5, p.y = 8,
                    // surface = 10, low = 0 and high = 20, the floor is 10, giving Repeat(3, 10) =
                    // 3, so at.y = 13: three above the new ground.
                    at.y = floor + Mathf.Repeat(surface + (p.y - under) - floor, high - floor);
                    Counts[GroundWrap]++;
                    return at;
                }
            }
            at.y = c.y + Wrap(local.y, half.y);
            Counts[PlainWrap]++;
            return at;
        }
    }
}
