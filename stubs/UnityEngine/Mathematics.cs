// Stand-in for the Unity.Mathematics package (float2, int4, uint2, uint3, bool2, math, Random), for building and
// running WeatherOverhaul off the engine. Hashes and the generator are plain integer mixers computed for real.
using System;

namespace Unity.Mathematics
{
    public struct bool2
    {
        public bool x;
        public bool y;

        public bool2(bool x, bool y)
        {
            this.x = x;
            this.y = y;
        }
    }

    public struct float2 : IEquatable<float2>
    {
        public float x;
        public float y;

        public float2(float x, float y)
        {
            this.x = x;
            this.y = y;
        }

        public static float2 operator +(float2 a, float2 b) => new float2(a.x + b.x, a.y + b.y);
        public static float2 operator -(float2 a, float2 b) => new float2(a.x - b.x, a.y - b.y);
        public static float2 operator *(float2 a, float b) => new float2(a.x * b, a.y * b);

        public bool Equals(float2 other) => x == other.x && y == other.y;
        public override bool Equals(object o) => o is float2 f && Equals(f);
        public override int GetHashCode() => (int)math.hash(this);
        public override string ToString() => $"float2({x}f, {y}f)";
    }

    public struct uint2
    {
        public uint x;
        public uint y;

        public uint2(uint x, uint y)
        {
            this.x = x;
            this.y = y;
        }
    }

    public struct uint3
    {
        public uint x;
        public uint y;
        public uint z;

        public uint3(uint x, uint y, uint z)
        {
            this.x = x;
            this.y = y;
            this.z = z;
        }
    }

    public struct int4
    {
        public int x;
        public int y;
        public int z;
        public int w;

        public int4(int x, int y, int z, int w)
        {
            this.x = x;
            this.y = y;
            this.z = z;
            this.w = w;
        }
    }

    public static class math
    {
        public const float PI = 3.14159274f;

        public static bool all(bool2 b) => b.x && b.y;

        public static bool2 isfinite(float2 v) => new bool2(float.IsFinite(v.x), float.IsFinite(v.y));

        public static uint asuint(float f) => (uint)BitConverter.SingleToInt32Bits(f);

        /// <summary>
        /// The hash overloads run their words through a mixer of their own, so their values differ
        /// from those of Unity.Mathematics' math.hash; hashes that are stored or compared with
        /// values taken from the engine will not match.
        /// </summary>
        public static uint hash(uint2 v) => Finish(Mix(Mix(0x9E3779B9u, v.x), v.y));

        public static uint hash(uint3 v) => Finish(Mix(Mix(Mix(0x9E3779B9u, v.x), v.y), v.z));

        public static uint hash(int4 v) => Finish(Mix(Mix(Mix(Mix(0x9E3779B9u, (uint)v.x), (uint)v.y), (uint)v.z), (uint)v.w));

        public static uint hash(float2 v) => hash(new uint2(asuint(v.x), asuint(v.y)));

        static uint Mix(uint h, uint v)
        {
            unchecked
            {
                h += v * 0xCC9E2D51u;
                h = (h << 15 | h >> 17) * 0x1B873593u;
                return h ^ h >> 13;
            }
        }

        static uint Finish(uint h)
        {
            unchecked
            {
                h ^= h >> 16;
                h *= 0x85EBCA6Bu;
                h ^= h >> 13;
                h *= 0xC2B2AE35u;
                return h ^ h >> 16;
            }
        }
    }

    // Xorshift32 generator; the seed must not be zero.
    public struct Random
    {
        public uint state;

        public Random(uint seed)
        {
            if (seed == 0) throw new ArgumentException("Seed must be non-zero");
            state = seed;
            NextState();
        }

        public static Random CreateFromIndex(uint index)
        {
            unchecked
            {
                uint h = index + 62u;
                h = (h ^ 61u) ^ (h >> 16);
                h *= 9u;
                h ^= h >> 4;
                h *= 0x27d4eb2du;
                h ^= h >> 15;
                return new Random(h == 0 ? 1u : h);
            }
        }

        uint NextState()
        {
            uint t = state;
            state ^= state << 13;
            state ^= state >> 17;
            state ^= state << 5;
            return t;
        }

        public uint NextUInt() => NextState() - 1u;

        public int NextInt() => (int)NextState() ^ int.MinValue;

        public int NextInt(int max) => (int)((NextState() * (ulong)max) >> 32);

        public int NextInt(int min, int max) => min + (int)((NextState() * (ulong)(uint)(max - min)) >> 32);

        public float NextFloat() => BitConverter.Int32BitsToSingle(0x3f800000 | (int)(NextState() >> 9)) - 1f;

        public float NextFloat(float min, float max) => min + NextFloat() * (max - min);

        public double NextDouble()
        {
            ulong bits = ((ulong)NextState() << 20) ^ NextState();
            return BitConverter.Int64BitsToDouble(0x3ff0000000000000L | (long)(bits & 0xFFFFFFFFFFFFFUL)) - 1.0;
        }
    }
}
