using System;
using UnityEngine;

namespace WeatherOverhaul
{
    // The thunder's numbers. Kept apart from ThunderSound so that what is loud, late and heard from where is checked with no
    // game loaded.
    internal static class ThunderCalc
    {
        public const float SpeedOfSound = 340f;
        public const float CrackBelow = 300f;
        public const float ClapBelow = 3000f;
        public const float LoudWithin = 600f;
        public const float LateLimit = 2f;
        public const int MaxVoices = 5;

        // The farther off a strike is, the less of its highs come through.
        public const float DullingDistance = 5000f;
        public const float IndoorLowPassHz = 8156f;

        public const float PitchJitter = 0.08f;
        public const float GainJitter = 0.15f;
        // A boosted thunder is compressed rather than clipped
        public const float MaxBoost = 3f;
        public const float SoftClipKnee = 0.7f;
        public const float UndimmedWithin = 100000f;
        public const float WidestSpread = 180f;

        // [0.92, 1.08] for u in [0, 1]; 1 when u is NaN.
        public static float Pitch(double u)
        {
            // With u = 0.25 the pitch is 0.96.
            return double.IsNaN(u) ? 1f : 1f + PitchJitter * (float)(2 * Math.Min(1, Math.Max(0, u)) - 1);
        }

        // [0.85, 1.15]
        public static float Gain(double u)
        {
            return double.IsNaN(u) ? 1f : 1f + GainJitter * (float)(2 * Math.Min(1, Math.Max(0, u)) - 1);
        }

        // [1, MaxBoost]
        public static float Boost(double u)
        {
            double x = double.IsNaN(u) ? 0 : Math.Min(1, Math.Max(0, u));
            // The cube keeps most boosts near 1. With u = 0.5 the boost is 1.25.
            return 1f + (MaxBoost - 1f) * (float)(x * x * x);
        }

        // Passes what is below the knee and bends what is above it smoothly towards 1.
        public static float SoftClip(float x)
        {
            float level = Math.Abs(x);
            if (!(level > SoftClipKnee))
                return x;
            // The headroom is 1 minus the knee, so the output nears 1 but never passes it. An
            // input of 2.1 gives about 0.9997.
            float headroom = 0.3f;
            return Math.Sign(x) * (SoftClipKnee + headroom * (float)Math.Tanh((level - SoftClipKnee) / headroom));
        }

        // How much of a bolt is played from the loud copy: 0 when it is not boosted, 1 at MaxBoost.
        public static float LoudShare(float boost)
        {
            // A boost of 2 plays half from the loud copy.
            return !(boost > 1.0001f) ? 0f : Math.Min(1f, (boost - 1f) / (MaxBoost - 1f));
        }

        // Makes the samples MaxBoost times louder, soft clipped.
        public static void LoudSamples(float[] samples)
        {
            for (int i = 0; i < samples.Length; i++)
                samples[i] = SoftClip(samples[i] * MaxBoost);
        }

        // Seconds the sound takes to cover the distance.
        public static float Delay(float distance)
        {
            // 340 m gives 1 s. Zero, negative, NaN and infinite distances give no delay.
            return !(distance > 0f) || float.IsInfinity(distance) ? 0f : distance / SpeedOfSound;
        }

        // The share of the way from the first end to the second, by the distances to each; one half when that is not known.
        public static float HeardShare(float toFirst, float toSecond)
        {
            if (!(toFirst >= 0f) || !(toSecond >= 0f) || float.IsInfinity(toFirst) || float.IsInfinity(toSecond))
                return 0.5f;
            if (!(toFirst + toSecond > 0.001f))
                return 0.5f;
            return toFirst / (toFirst + toSecond);
        }

        // The angle in degrees a strike covers as seen by the listener: the angle between its two ends plus the angle of the flash
        // around its middle, at most WidestSpread.
        public static float Spread(float toFirst, float toSecond, float length, float radius, float toMiddle)
        {
            double between = 0;
            if (toFirst > 0.001f && toSecond > 0.001f && length > 0f && !float.IsInfinity(length))
            {
                // The law of cosines for the angle at the listener, clamped against rounding.
                double cos = ((double)toFirst * toFirst + (double)toSecond * toSecond - (double)length * length) / (2.0 * toFirst * toSecond);
                if (!double.IsNaN(cos))
                    between = Math.Acos(Math.Min(1.0, Math.Max(-1.0, cos)));
            }
            double flash = radius > 0f && !float.IsInfinity(radius)
                ? 2.0 * Math.Atan2(radius, Math.Max(0.001f, float.IsNaN(toMiddle) ? 0f : toMiddle))
                : 0.0;
            double degrees = (between + flash) * 180.0 / Math.PI;
            return (float)Math.Min(WidestSpread, double.IsNaN(degrees) ? 0.0 : degrees);
        }

        public static ThunderClip ClipFor(StrikeKind kind, float distance)
        {
            if (kind == StrikeKind.Ground && distance < CrackBelow)
                return ThunderClip.Crack;
            return distance < ClapBelow ? ThunderClip.Clap : ThunderClip.Rumble;
        }

        // Full volume within LoudWithin, falling off slowly beyond.
        public static float Volume(float distance)
        {
            // At 9600 m the volume is (1/16)^0.25 = 0.5.
            return distance > LoudWithin ? (float)Math.Pow(LoudWithin / distance, 0.25) : 1f;
        }

        public static float LowPassHz(float distance)
        {
            float d = float.IsNaN(distance) ? 0f : Math.Max(0f, distance);
            // At 5000 m the cutoff is 22000/e, about 8093 Hz. It never drops below 500 Hz.
            return Math.Max(500f, 22000f * (float)Math.Exp(-d / DullingDistance));
        }

        public static bool StillOnTime(float now, float due)
        {
            // True for any time before the due time, and up to LateLimit seconds after it.
            return now - due <= LateLimit;
        }

        // The slot for a new voice: a free one if there is one, else the busy one with the farthest thunder if that is farther off
        // than this one, else -1.
        public static int Voice(bool[] busy, float[] distances, float distance)
        {
            // On a tie the first busy slot is taken. A voice is stolen only from a strictly
            // farther thunder.
            int farthest = -1;
            for (int i = 0; i < busy.Length; i++)
            {
                if (!busy[i])
                    return i;
                if (farthest < 0 || distances[i] > distances[farthest])
                    farthest = i;
            }
            return farthest >= 0 && distances[farthest] > distance ? farthest : -1;
        }
    }
}
