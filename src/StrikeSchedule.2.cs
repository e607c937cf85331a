using System;
using System.Collections.Generic;
using Unity.Mathematics;

namespace WeatherOverhaul
{
    /// <summary>
    /// All the strikes: far ones over a field around the player, near ones over a
    /// field around each known player, drawn from the world seed so every machine
    /// sees the same storm.
    /// </summary>
    internal sealed class StrikeSchedule
    {
        //  Mean interval of the whole storm, at strength 1.
        public const float FullStormMeanSeconds = 5.5f;
        //  Closest a strike can be to any player.
        public const float MinDistance = 20f;
        //  Farthest a near strike can be from its nearest player.
        public const float NearDistance = 300f;
        public const float MaxDistance = 10000f;
        public const float NearShare = 0.06f;

        /// <summary>
        /// One strike per 5.5 s at full strength.
        /// </summary>
        private const double FullRate = 1.0 / StrikeSchedule.FullStormMeanSeconds;
        private const double NearOfAll = 0.02f;

        //  Shares of the far strikes: ground, then cloud to cloud, the rest in
        //  the cloud.
        private const float FarGround = 0.3197279f;
        private const float FarCloudToCloud = 0.34013605f;

        //  Far strikes: cell 2000.  Near strikes: cell 300.  Densities are the
        //  full rate's share of each field spread over its disc or ring.
        internal static readonly WorldEventStream Far =
            new WorldEventStream(DayVariations.Use.StrikesFar, 2000f, 30d, 5.671703429134736e-10);
        /// <summary>
        /// The near field uses the smaller cell so only cells within 300 m of a player are visited.
        /// </summary>
        internal static readonly WorldEventStream Near =
            new WorldEventStream(DayVariations.Use.StrikesNear, 300f, 30d, 1.2918420416761783e-08);

        private WorldTimeWindow _window;

        private float _nearBoost = 1f;
        private WorldEventStream _near = Near;

        //  The near field's density times the value.
        public float NearBoost
        {
            get => _nearBoost;
            set
            {
                // Non-positive and NaN values are ignored and the last boost kept.
                if (value == _nearBoost || !(value > 0f))
                {
                    return;
                }
                _nearBoost = value;
                // A boost of 1 reuses the shared stream; any other value builds a stream with the
                // density scaled.
                _near = value == 1f ? Near : new WorldEventStream(
                    DayVariations.Use.StrikesNear, Near.Cell, Near.Slot, Near.Density * value);
            }
        }

        private readonly List<WorldEvent> _events = new List<WorldEvent>();
        private readonly List<long> _nearCells = new List<long>();

        private sealed class ByTime : IComparer<Strike>
        {
            public static readonly ByTime Instance = new ByTime();
            public int Compare(Strike a, Strike b) => a.Time.CompareTo(b.Time);
        }

        public void Tick(int worldSeed, double now, float strength, float x, float z,
            IReadOnlyList<float2> players, List<Strike> into)
        {
            // Only the span of world time not yet covered is drawn, so each strike is produced
            // once.
            if (!_window.Advance(now, out double from, out double to))
            {
                return;
            }
            if (!(strength > 0f) || float.IsNaN(x) || float.IsNaN(z)
                || float.IsInfinity(x) || float.IsInfinity(z) || players == null)
            {
                return;
            }
            //  A strength over 1 does not raise the rate.
            strength = Math.Min(strength, 1f);

            _events.Clear();
            Far.Collect(worldSeed, from, to, x, z, MaxDistance, _events);
            // Events before this index are far, the rest near; the kind and near test below depend
            // on that order.
            int far = _events.Count;

            //  Each distinct cell around each player, once, in the player order.
            _nearCells.Clear();
            for (int i = 0; i < players.Count; i++)
            {
                float2 p = players[i];
                if (!math.all(math.isfinite(p)))
                {
                    continue;
                }
                // Example: a player at x = 450 covers x from 150 to 750, cells 0 to 2 at 300 m.
                int xlo = (int)Math.Floor((p.x - StrikeSchedule.NearDistance) / _near.Cell);
                int xhi = (int)Math.Floor((p.x + StrikeSchedule.NearDistance) / _near.Cell);
                int zlo = (int)Math.Floor((p.y - StrikeSchedule.NearDistance) / _near.Cell);
                int zhi = (int)Math.Floor((p.y + StrikeSchedule.NearDistance) / _near.Cell);
                for (int cx = xlo; cx <= xhi; cx++)
                {
                    for (int cz = zlo; cz <= zhi; cz++)
                    {
                        // Column in the high 32 bits, row in the low, so each cell has one key and
                        // is collected once even when players overlap.
                        long key = ((long)cx << 32) | (uint)cz;
                        if (_nearCells.Contains(key))
                        {
                            continue;
                        }
                        _nearCells.Add(key);
                        _near.CollectCell(worldSeed, cx, cz, from, to, x, z,
                            StrikeSchedule.MaxDistance, _events);
                    }
                }
            }

            int begun = into.Count;
            for (int i = 0; i < _events.Count; i++)
            {
                WorldEvent ev = _events[i];
                bool near = i >= far;
                float nearest = Nearest(players, ev.X, ev.Z);
                // No strike within 20 m of any player; a near strike more than 300 m from every
                // player is dropped.
                if (nearest < StrikeSchedule.MinDistance || near && nearest > StrikeSchedule.NearDistance)
                {
                    continue;
                }
                // Draws come from the event itself, so every machine makes the same choices in the
                // same order.
                Unity.Mathematics.Random draws = ev.Draws();
                // Strength thins the events: at 0.5 about half survive.
                if (draws.NextFloat() >= strength)
                {
                    continue;
                }
                var s = new Strike { Time = ev.Time, X = ev.X, Z = ev.Z };
                float kind = draws.NextFloat();
                // Near strikes are always to ground; far ones are ground below 0.32, cloud to
                // cloud below 0.66, in cloud otherwise.
                s.Kind = near || kind < StrikeSchedule.FarGround ? StrikeKind.Ground
                    : kind < StrikeSchedule.FarGround + StrikeSchedule.FarCloudToCloud
                        ? StrikeKind.CloudToCloud : StrikeKind.InCloud;
                s.Heading = draws.NextFloat() * 2f * (float)Math.PI;
                s.Length = 3000f + 7000f * draws.NextFloat();
                s.Seed = draws.NextInt();
                // Two to four strokes.
                s.Strokes = 2 + draws.NextInt(3);
                s.Gap = 0.04f + 0.06f * draws.NextFloat();
                float dx = ev.X - x;
                float dz = ev.Z - z;
                s.Distance = (float)Math.Sqrt(dx * dx + dz * dz);
                into.Add(s);
            }
            //  Chronological for whoever consumes this.
            if (into.Count - begun > 1)
            {
                // Only the strikes added in this call are sorted; earlier entries in the list are
                // left in place.
                into.Sort(begun, into.Count - begun, ByTime.Instance);
            }
        }

        public void Reset() => _window.Reset();

        private static float Nearest(IReadOnlyList<float2> players, float x, float z)
        {
            float best = float.PositiveInfinity;
            for (int i = 0; i < players.Count; i++)
            {
                float dx = players[i].x - x;
                float dz = players[i].y - z;
                float d = dx * dx + dz * dz;
                if (d < best)
                {
                    best = d;
                }
            }
            // Squared distances are compared and one root taken at the end; with no players this
            // gives infinity.
            return (float)Math.Sqrt(best);
        }
    }
}
