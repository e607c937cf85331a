using System;
using System.Collections.Generic;
using Unity.Mathematics;
using BrateRix.Shared;
using static BrateRix.Shared.DayVariations;
using Random = Unity.Mathematics.Random;

namespace WeatherOverhaul
{
    // When the clouds strike, and what kind of strike it is. Strikes are drawn from the world seed and the world clock, so every
    // client counts out the same ones.
    //
    // Two streams are laid over the world: a far one that covers the whole distance around the player, and a near one, drawn only
    // in the cells around each known player, that carries the strikes close to somebody.
    internal sealed class StrikeSchedule
    {
        public const float FullStormMeanSeconds = 5.5f;
        public const float MinDistance = 20f;
        public const float NearDistance = 300f;
        public const float MaxDistance = 10000f;
        public const float NearShare = 0.06f;

        private WorldTimeWindow _window;

        // One strike every FullStormMeanSeconds at full strength
        private const double FullRate = 1.0 / FullStormMeanSeconds;
        private const double NearOfAll = 0.02f;
        private const float FarGround = 0.3197279f;
        private const float FarCloudToCloud = 0.34013605f;

        // The far stream spreads all but NearOfAll of FullRate over MaxDistance around the player; the near stream spreads the rest
        // over the ring between MinDistance and NearDistance.
        internal static readonly WorldEventStream Far = new WorldEventStream(Use.StrikesFar, 2000f, 30d, 5.671703429134736e-10);
        internal static readonly WorldEventStream Near = new WorldEventStream(Use.StrikesNear, 300f, 30d, 1.2918420416761783e-08);

        private float _nearBoost = 1f;
        private WorldEventStream _near = Near;
        private readonly List<WorldEvent> _events = new List<WorldEvent>();
        private readonly List<long> _nearCells = new List<long>();

        public float NearBoost
        {
            get { return _nearBoost; }
            set
            {
                // Zero, negative and NaN values are ignored. A boost of 1 reuses the shared
                // stream. Any other value makes a copy with the same cell and slot, so only the
                // density changes.
                if (value == _nearBoost || !(value > 0f))
                    return;
                _nearBoost = value;
                _near = value == 1f ? Near : new WorldEventStream(Use.StrikesNear, Near.Cell, Near.Slot, Near.Density * value);
            }
        }

        // Adds the strikes of the time since the last call, in time order.
        public void Tick(int worldSeed, double now, float strength, float x, float z, IReadOnlyList<float2> players, List<Strike> into)
        {
            // The window is advanced before anything is checked. Time that passes while no strikes
            // are drawn is therefore dropped, not made up later.
            if (!_window.Advance(now, out double from, out double to))
                return;
            if (!(strength > 0f) || float.IsNaN(x) || float.IsNaN(z) || float.IsInfinity(x) || float.IsInfinity(z) || players == null)
                return;
            if (strength > 1f) strength = 1f;

            _events.Clear();
            Far.Collect(worldSeed, from, to, x, z, MaxDistance, _events);
            // Events from index n onward come from the near stream.
            int n = _events.Count;
            _nearCells.Clear();
            foreach (float2 p in players)
            {
                if (!math.all(math.isfinite(p)))
                    continue;
                // These are the cells covering a square of NearDistance around the player. With a
                // cell of 300 and x at 450, the cells run from 0 to 2.
                int x0 = (int)Math.Floor((p.x - NearDistance) / _near.Cell), x1 = (int)Math.Floor((p.x + NearDistance) / _near.Cell);
                int z0 = (int)Math.Floor((p.y - NearDistance) / _near.Cell), z1 = (int)Math.Floor((p.y + NearDistance) / _near.Cell);
                for (int a = x0; a <= x1; a++)
                    for (int b = z0; b <= z1; b++)
                    {
                        // a fills the high 32 bits and b the low 32 as unsigned. Each cell is
                        // collected once even when players' squares overlap, which keeps its
                        // strikes from being added twice.
                        long key = ((long)a << 32) | (uint)b;
                        if (!_nearCells.Contains(key))
                        {
                            _nearCells.Add(key);
                            _near.CollectCell(worldSeed, a, b, from, to, x, z, MaxDistance, _events);
                        }
                    }
            }

            int start = into.Count;
            for (int i = 0; i < _events.Count; i++)
            {
                WorldEvent e = _events[i];
                bool onlyHeardNearby = i >= n;
                float closest = Nearest(players, e.X, e.Z);
                // Nothing strikes within MinDistance of anyone. A near-stream strike must also
                // fall within NearDistance of someone.
                if (closest < MinDistance)
                    continue;
                if (onlyHeardNearby && closest > NearDistance)
                    continue;
                // Every choice below comes from the event's own draws, so all clients agree.
                // Changing the order or the number of draws changes every strike.
                Random r = e.Draws();
                // Strength thins the events. At 0.5, about half are kept.
                if (r.NextFloat() >= strength)
                    continue;
                Strike st = new Strike { Time = e.Time, X = e.X, Z = e.Z };
                float kind = r.NextFloat();
                // Strikes from the near stream always go to the ground
                st.Kind = onlyHeardNearby || kind < FarGround ? StrikeKind.Ground
                    : kind < FarGround + FarCloudToCloud ? StrikeKind.CloudToCloud : StrikeKind.InCloud;
                st.Heading = r.NextFloat() * 2f * math.PI;
                st.Length = 3000f + 7000f * r.NextFloat();
                st.Seed = r.NextInt();
                // Strokes run from 2 to 4. The gap runs from 0.04 to 0.10 s.
                st.Strokes = 2 + r.NextInt(3);
                st.Gap = 0.04f + 0.06f * r.NextFloat();
                float fx = e.X - x, fz = e.Z - z;
                // The distance is from the local position, not from the nearest player.
                st.Distance = (float)Math.Sqrt(fx * fx + fz * fz);
                into.Add(st);
            }

            // The two streams come back in no common order
            if (into.Count - start > 1)
                into.Sort(start, into.Count - start, ByTime.Instance);
        }

        public void Reset()
        {
            _window.Reset();
        }

        private static float Nearest(IReadOnlyList<float2> players, float x, float z)
        {
            float best = float.PositiveInfinity;
            for (int i = 0; i < players.Count; i++)
            {
                float dx = players[i].x - x, dz = players[i].y - z;
                float d = dx * dx + dz * dz;
                if (d < best)
                    best = d;
            }
            return (float)Math.Sqrt(best);
        }

        private sealed class ByTime : IComparer<Strike>
        {
            public static readonly ByTime Instance = new ByTime();
            public int Compare(Strike a, Strike b) { return a.Time.CompareTo(b.Time); }
        }
    }
}
