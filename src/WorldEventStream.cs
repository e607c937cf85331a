/*
 * Generates repeatable random events over space and time. The plane is split into square cells of
 * size Cell and time into slots of length Slot, and each cell-slot pair gets a Poisson-distributed
 * number of events seeded by a hash of the world seed, cell, purpose and slot. The same inputs
 * always rebuild the same events, so queries over overlapping windows agree without storing
 * anything. Collect gathers the events inside a circle and a time range.
 */
using System;
using System.Collections.Generic;
using BrateRix.Shared;
using Unity.Mathematics;
using Random = Unity.Mathematics.Random;

namespace WeatherOverhaul;

internal sealed class WorldEventStream
{
    /// <summary>
    /// Caps the events per cell and slot so that a very small limit cannot keep the loop running
    /// long.
    /// </summary>
    private const int MaxPerCell = 64;

    private readonly uint _use;
    private readonly double _limit;

    public readonly float Cell;
    public readonly double Slot;
    public readonly double Density;

    public WorldEventStream(DayVariations.Use use, float cell, double slot, double density)
    {
        _use = (uint)use;
        Cell = cell;
        Slot = slot;
        Density = density;
        // The value is e^(-λ), where λ = density × cell² × slot is the mean number of events per
        // cell-slot; density 1e-6, cell 100 and slot 60 give λ = 0.6.
        _limit = Math.Exp(-density * cell * cell * slot);
    }

    /// <summary>
    /// Events are spread evenly across the slot's time and the cell's area and are appended to
    /// into, which is never cleared.
    /// </summary>
    public void CellEvents(int worldSeed, int ix, int iz, long k, List<WorldEvent> into)
    {
        var cell = math.hash(new uint3(math.hash(new int4(worldSeed, ix, iz, (int)_use)), (uint)k, (uint)(k >> 32)));
        var r = Random.CreateFromIndex(cell);
        var count = Poisson(ref r, _limit);
        for (var i = 0; i < count; i++)
        {
            into.Add(new WorldEvent
            {
                Time = (k + r.NextDouble()) * Slot,
                X = (ix + r.NextFloat()) * Cell,
                Z = (iz + r.NextFloat()) * Cell,
                Key = r.NextUInt(),
            });
        }
    }

    public void Collect(int worldSeed, double from, double to, float x, float z, float radius, List<WorldEvent> into)
    {
        // An empty or reversed time range, a radius that is not positive, or a position that is
        // not finite yields nothing.
        if (!(to > from) || !(radius > 0f) || float.IsNaN(x) || float.IsNaN(z) || float.IsInfinity(x) || float.IsInfinity(z))
        {
            return;
        }

        // Visits every cell that touches the circle's bounding square.
        var x0 = (int)Math.Floor((x - radius) / Cell);
        var x1 = (int)Math.Floor((x + radius) / Cell);
        var z0 = (int)Math.Floor((z - radius) / Cell);
        var z1 = (int)Math.Floor((z + radius) / Cell);
        for (var ix = x0; ix <= x1; ix++)
        {
            for (var iz = z0; iz <= z1; iz++)
            {
                CollectCell(worldSeed, ix, iz, from, to, x, z, radius, into);
            }
        }
    }

    public void CollectCell(int worldSeed, int ix, int iz, double from, double to, float x, float z, float radius, List<WorldEvent> into)
    {
        // Uses the cell's nearest point to the query position, so a cell lying wholly outside the
        // radius is skipped.
        var dx = Math.Max(ix * Cell, Math.Min(x, (ix + 1) * Cell)) - x;
        var dz = Math.Max(iz * Cell, Math.Min(z, (iz + 1) * Cell)) - z;
        if (dx * dx + dz * dz > radius * radius)
        {
            return;
        }

        var first = (long)Math.Floor(from / Slot);
        var last = (long)Math.Floor(to / Slot);
        for (var k = first; k <= last; k++)
        {
            // Each slot is generated past mark and then compacted in place, so events already in
            // into are left alone.
            var mark = into.Count;
            CellEvents(worldSeed, ix, iz, k, into);
            var keep = mark;
            for (var i = mark; i < into.Count; i++)
            {
                var e = into[i];
                var ex = e.X - x;
                var ez = e.Z - z;
                // The time window is open at from and closed at to, so back-to-back windows
                // sharing an edge never count an event twice.
                if (e.Time > from && e.Time <= to && ex * ex + ez * ez <= radius * radius)
                {
                    into[keep++] = e;
                }
            }

            into.RemoveRange(keep, into.Count - keep);
        }
    }

    /// <summary>
    /// Multiplies uniform draws until the product falls to limit or below, and the number of
    /// multiplications is Poisson with mean -ln(limit). A limit of 1 or more, as from zero or
    /// negative density, or a NaN limit yields 0.
    /// </summary>
    private static int Poisson(ref Random r, double limit)
    {
        if (!(limit < 1d))
        {
            return 0;
        }

        var p = r.NextDouble();
        var n = 0;
        for (; p > limit && n < MaxPerCell; n++)
        {
            p *= r.NextDouble();
        }

        return n;
    }
}
