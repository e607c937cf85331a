using System;
using System.Threading.Tasks;
using UnityEngine;

namespace WeatherOverhaul
{
    /// <summary>
    /// The arithmetic of a thunder: which clip, when, how loud and how dull.
    /// </summary>
    internal static class ThunderCalc
    {
        //  340 m a second.
        public const float SpeedOfSound = 340f;
        //  Under this a ground strike is a crack ...
        public const float CrackBelow = 300f;
        //  ... under this a clap, over it a rumble.
        public const float ClapBelow = 3000f;

        /// <summary>
        /// Volume falls only beyond this distance.
        /// </summary>
        public const float LoudWithin = 600f;
        /// <summary>
        /// Seconds a thunder may start after its due time.
        /// </summary>
        public const float LateLimit = 2f;
        public const int MaxVoices = 5;

        public const float DullingDistance = 5000f;
        /// <summary>
        /// Indoor cap on the low-pass cutoff, in Hz.
        /// </summary>
        public const float IndoorLowPassHz = 8156f;

        //  A little life on each voice.
        public const float PitchJitter = 0.08f;
        public const float GainJitter = 0.15f;
        public const float MaxBoost = 3f;
        public const float SoftClipKnee = 0.7f;

        //  Up and down by PitchJitter, from the strike's own draw.
        public static float Pitch(double u)
            => double.IsNaN(u) ? 1f : 1f + PitchJitter * (float)(2 * Math.Min(1, Math.Max(0, u)) - 1);

        /// <summary>
        /// Same mapping as Pitch: gain 0.85 to 1.15.
        /// </summary>
        public static float Gain(double u)
            => double.IsNaN(u) ? 1f : 1f + GainJitter * (float)(2 * Math.Min(1, Math.Max(0, u)) - 1);

        //  A stroke now and then is much louder than its neighbours; cubed, most
        //  land at their own volume.
        public static float Boost(double u)
        {
            double v = double.IsNaN(u) ? 0 : Math.Min(1, Math.Max(0, u));
            // Example: u = 0.5 gives 1.25; u = 1 gives MaxBoost, 3.
            return 1f + 2f * (float)(v * v * v);
        }

        public static float SoftClip(float x)
        {
            float a = Mathf.Abs(x);
            if (a <= SoftClipKnee)
            {
                return x;
            }
            float knee = 1f - SoftClipKnee;
            // Above the knee the excess is bent by tanh into the last 0.3, so the result stays
            // under 1 in size and the curve is continuous at 0.7.
            return Mathf.Sign(x) * (SoftClipKnee + knee * (float)Math.Tanh((a - SoftClipKnee) / knee));
        }

        //  The share of a voice put on the loud copy of its clip: all of it
        //  at MaxBoost, none at 1, straight line between.
        public static float LoudShare(float boost)
            => boost > 1.0001f ? Math.Min(1f, (boost - 1f) / (MaxBoost - 1f)) : 0f;

        public static void LoudSamples(float[] samples)
        {
            //  MaxBoost times louder, soft-clipped back under 1.
            for (int i = 0; i < samples.Length; i++)
            {
                samples[i] = ThunderCalc.SoftClip(samples[i] * ThunderCalc.MaxBoost);
            }
        }

        //  A free voice, else the farthest busy one if it is farther than this
        //  thunder; -1 if none.
        public static int Voice(bool[] busy, float[] distances, float distance)
        {
            int take = -1;
            for (int i = 0; i < busy.Length; i++)
            {
                if (!busy[i])
                {
                    return i;
                }
                // The busy voice farthest away is kept as the one to take.
                if (take < 0 || distances[i] > distances[take])
                {
                    take = i;
                }
            }
            // A nearer thunder takes over a farther voice; an equal or farther one is dropped.
            return take >= 0 && distances[take] > distance ? take : -1;
        }

        public static float Delay(float distance)
            => !(distance > 0f) || float.IsInfinity(distance) ? 0f : distance / SpeedOfSound;

        //  A near ground strike cracks; the rest clap, or rumble far off.
        public static ThunderClip ClipFor(StrikeKind kind, float distance)
        {
            if (kind == StrikeKind.Ground && distance < ThunderCalc.CrackBelow)
            {
                return ThunderClip.Crack;
            }
            return distance < ThunderCalc.ClapBelow ? ThunderClip.Clap : ThunderClip.Rumble;
        }

        //  Full within LoudWithin, then the fourth root of the inverse distance.
        public static float Volume(float distance)
            => distance > ThunderCalc.LoudWithin ? (float)Math.Pow(ThunderCalc.LoudWithin / distance, 0.25) : 1f;

        //  22 kHz falling by e every DullingDistance, never under 500 Hz.
        public static float LowPassHz(float distance)
        {
            float t = double.IsNaN(distance) ? 0 : Math.Max(0, distance);
            // Example: 5000 m gives about 8.1 kHz.
            return Math.Max(500f, 22000f * (float)Math.Exp(-t / ThunderCalc.DullingDistance));
        }

        //  A thunder more than LateLimit late is dropped.
        public static bool StillOnTime(float now, float due) => now - due <= ThunderCalc.LateLimit;
    }

    /// <summary>
    /// The louder copies of the thunder clips, made off the main thread one at a
    /// time.
    /// </summary>
    internal sealed class ThunderCopies
    {
        private readonly ILog _log;
        private AudioClip _making;
        private Task<float[]> _task;
        //  clip -> its copy, null: it would not read and keeps its own volumes.
        private readonly System.Collections.Generic.Dictionary<AudioClip, AudioClip> _made
            = new System.Collections.Generic.Dictionary<AudioClip, AudioClip>();
        private readonly System.Collections.Generic.List<AudioClip> _wanted
            = new System.Collections.Generic.List<AudioClip>();

        public ThunderCopies(ILog log)
        {
            _log = log;
        }

        public void Want(AudioClip clip)
        {
            // A clip is queued once; one being made or already done is skipped.
            if (clip != null && clip != _making && !_made.ContainsKey(clip) && !_wanted.Contains(clip))
            {
                _wanted.Add(clip);
            }
        }

        //  The copy, or null if its clip has none: it keeps its own volumes.
        public AudioClip Get(AudioClip clip) => _made.TryGetValue(clip, out AudioClip got) ? got : null;

        public void Tick()
        {
            // Only one copy is in work at a time; the next starts only after the previous has been
            // finished on the main thread.
            if (_task != null)
            {
                if (!_task.IsCompleted)
                {
                    return;
                }
                Finish();
            }
            for (int i = 0; i < _wanted.Count; i++)
            {
                AudioClip c = _wanted[i];
                if (c == null || c.loadState == AudioDataLoadState.Failed)
                {
                    // Failed and destroyed clips leave the queue; index steps back to stay on the
                    // next entry.
                    _wanted.RemoveAt(i--);
                    continue;
                }
                if (c.loadState != AudioDataLoadState.Loaded)
                {
                    // Clips still loading wait for a later tick.
                    continue;
                }
                _wanted.RemoveAt(i);
                float[] data = new float[c.samples * c.channels];
                if (!c.GetData(data, 0))
                {
                    _log.Warn("[lightning] the samples of " + c.name + " could not be read: its thunders are not made louder.");
                    // A null entry marks the clip as done, so it is not asked for again.
                    _made[c] = null;
                    return;
                }
                _making = c;
                //  No Unity API on the worker: GetData above is the boundary.
                _task = Task.Run(() => { ThunderCalc.LoudSamples(data); return data; });
                return;
            }
        }

        private void Finish()
        {
            AudioClip c = _making;
            Task<float[]> task = _task;
            _making = null;
            _task = null;
            //  The clip was destroyed meanwhile.
            if (c == null)
            {
                return;
            }
            if (task.IsFaulted)
            {
                _log.Warn("[lightning] the loud copy of " + c.name + " failed: "
                    + task.Exception?.GetBaseException().Message
                    + "; its thunders are not made louder.");
                _made[c] = null;
                return;
            }
            //  Hidden and never saved; it lives as long as this module.
            var loud = AudioClip.Create(c.name + " loud", c.samples, c.channels, c.frequency,
                stream: false);
            // Created on the main thread, since the task only returns the samples.
            loud.hideFlags = HideFlags.HideAndDontSave;
            loud.SetData(task.Result, 0);
            _made[c] = loud;
        }

        public void Destroy()
        {
            foreach (AudioClip c in _made.Values)
            {
                if (c != null)
                {
                    UnityEngine.Object.Destroy(c);
                }
            }
            _made.Clear();
            _wanted.Clear();
            _making = null;
            _task = null;
        }
    }
}
