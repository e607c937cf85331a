using System;
using System.Reflection;

namespace WeatherOverhaul
{
    static class DrawDistance
    {
        // The game's default terrain size and update step.
        public const float DefaultTerrainSize = 2400f;
        public const float DefaultUpdateStep = 256f;

        // The fade's start and end as fractions of the edge.
        public const float StartFraction = 0.75f, EndFraction = 0.97f;
        public const float MinEdge = 200f;
        public const float LodDepth = 1f;

        // The distance past which the simulated zones end: the near simulation distance in zone diagonals.
        public static float LodHideDistance(int nearSimulationDistance, float zoneSize)
        {
            // A zone diagonal is zoneSize·√2; with 2 zones of 64 m this gives about 181 m.
            // Distances below 1 count as 1.
            return Math.Max(1, nearSimulationDistance) * (float)Math.Sqrt(2.0 * zoneSize * zoneSize);
        }

        // A ramp from the hide distance to the edge, by horizontal distance.
        public static float LodHaze(float horizontal, float lodHide, float edge)
        {
            // A ramp shorter than LodDepth, or NaN input, gives no haze rather than a division by
            // a tiny span.
            if (!(edge > lodHide + LodDepth) || float.IsNaN(horizontal)) return 0f;
            return LodDepth * Math.Min(1f, Math.Max(0f, (horizontal - lodHide) / (edge - lodHide)));
        }

        // Half the terrain size, and the safe distance one update step short of it (never under MinEdge);
        // invalid sizes and steps fall back to the defaults.
        public static void Safe(float terrainSize, float updateStep, out float half, out float safe)
        {
            // The negated compare also sends NaN to the default.
            if (!(terrainSize > 0f) || float.IsInfinity(terrainSize)) terrainSize = DefaultTerrainSize;
            if (!(updateStep >= 0f) || float.IsInfinity(updateStep)) updateStep = DefaultUpdateStep;
            half = terrainSize * 0.5f;
            // With the defaults: half 1200, safe 1200 − 256 = 944 m.
            safe = Math.Max(MinEdge, half - updateStep);
        }

        // The meters from the camera to the far edge along its horizontal direction. Inside the square the ray is
        // clipped to the nearest side it crosses; outside it, the fixed safe distance.
        public static float Edge(float centerX, float centerZ, float half, float camX, float camZ, float dirX, float dirZ, float safe)
        {
            // Summing the inputs catches a NaN in any of them with one test.
            if (float.IsNaN(centerX + centerZ + half + camX + camZ) || !(half > 0f)) return safe;
            float x = camX - centerX, z = camZ - centerZ;
            if (Math.Abs(x) >= half || Math.Abs(z) >= half) return safe;
            float len = (float)Math.Sqrt(dirX * dirX + dirZ * dirZ);
            // Looking straight up or down gives no horizontal direction, so the half size stands
            // in.
            if (!(len > 1e-4f)) return half;
            float dx = dirX / len, dz = dirZ / len;
            float t = float.MaxValue;
            // t is the distance along the unit ray to the side it exits; the smaller of the two is
            // the first side hit.
            if (Math.Abs(dx) > 1e-6f) t = Math.Min(t, ((dx > 0f ? half : -half) - x) / dx);
            if (Math.Abs(dz) > 1e-6f) t = Math.Min(t, ((dz > 0f ? half : -half) - z) / dz);
            return t;
        }
    }

    // Read-only reflection access to the Far Lands mod's wider reach when it is present: static properties of
    // its FarLandsReach type, found once by scanning the loaded assemblies. Without the mod the reads are false.
    static class FarLandsBridge
    {
        static bool _probed;
        static Func<bool> _active;
        static Func<float> _centerX, _centerZ, _size, _step;
        static string _mismatch;                                  // reported once

        // The mod's reach: center, size and update step. Returns false while the mod is absent or inactive; a type that
        // lacks a requested member returns false with the name of what is missing, once.
        internal static bool TryRead(out float centerX, out float centerZ, out float size, out float step, out string error)
        {
            centerX = centerZ = size = step = 0f;
            error = null;
            Probe();
            // The mismatch is handed out once and cleared so the caller logs it one time only.
            if (_mismatch != null) { error = _mismatch; _mismatch = null; }     // reported once
            if (_active == null) return false;
            try
            {
                if (!_active()) return false;
                centerX = _centerX();
                centerZ = _centerZ();
                size = _size();
                step = _step();
                // A nonpositive size or a NaN or infinite value is not applied.
                return size > 0f && !float.IsNaN(centerX + centerZ + size + step) && !float.IsInfinity(centerX + centerZ + size + step);
            }
            catch (Exception e)
            {
                // After any throw the mod is treated as absent until Reset.
                _active = null;                                   // never ask again
                error = e.GetType().Name + ": " + e.Message;
                return false;
            }
        }

        // Forgets the probe, so the next read scans again.
        internal static void Reset()
        {
            _probed = false;
            _active = null;
            _mismatch = null;
        }

        static void Probe()
        {
            if (_probed) return;
            _probed = true;
            foreach (var assembly in AppDomain.CurrentDomain.GetAssemblies())
            {
                Type type;
                try { type = assembly.GetType("FarLands.FarLandsReach"); }
                catch { continue; }                               // an assembly may refuse GetType
                if (type == null) continue;
                var active = Getter<bool>(type, "Active");
                var cx = Getter<float>(type, "CenterX");
                var cz = Getter<float>(type, "CenterZ");
                var size = Getter<float>(type, "Size");
                var step = Getter<float>(type, "UpdateStep");
                if (active == null || cx == null || cz == null || size == null || step == null)
                {
                    _mismatch = assembly.GetName().Name + "'s FarLandsReach lacks Active, CenterX, CenterZ, Size or UpdateStep";
                }
                else { _centerX = cx; _centerZ = cz; _size = size; _step = step; _active = active; }
                return;                                           // only the first one found
            }
        }

        static Func<T> Getter<T>(Type type, string name)
        {
            var getter = type.GetProperty(name, BindingFlags.Public | BindingFlags.Static)?.GetGetMethod();
            // A property of the wrong type is treated as missing, so the delegate cast cannot
            // fail.
            if (getter == null || getter.ReturnType != typeof(T)) return null;
            return (Func<T>)Delegate.CreateDelegate(typeof(Func<T>), getter);
        }
    }
}
