using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using UnityEngine;

namespace WeatherOverhaul
{
    // Louder copies of thunder clips, made on a worker thread the first time each one is wanted, one at a time. Finished copies
    // are picked up between frames.
    internal sealed class ThunderCopies
    {
        private readonly ILog _log;
        private readonly Dictionary<AudioClip, AudioClip> _made = new Dictionary<AudioClip, AudioClip>();
        private readonly List<AudioClip> _wanted = new List<AudioClip>();
        private AudioClip _making;
        private Task<float[]> _task;

        public ThunderCopies(ILog log)
        {
            _log = log;
        }

        public void Want(AudioClip clip)
        {
            // The clip being made counts as wanted, so it is not queued a second time.
            if (clip != null && clip != _making && !_made.ContainsKey(clip) && !_wanted.Contains(clip))
                _wanted.Add(clip);
        }

        // The loud copy of the clip, or null while there is none: not made yet, failed, or never wanted.
        public AudioClip Get(AudioClip clip)
        {
            AudioClip result;
            // Failed clips are stored as null. Want then sees them as present and never queues
            // them again.
            return _made.TryGetValue(clip, out result) ? result : null;
        }

        // A worker is not waited for, what it made is picked up on a later call.
        public void Tick()
        {
            if (_task != null)
            {
                if (!_task.IsCompleted)
                    return;
                Finish();
            }
            // At most one copy is started per call.
            for (int i = 0; i < _wanted.Count; i++)
            {
                AudioClip a = _wanted[i];
                if (a == null || a.loadState == AudioDataLoadState.Failed)
                {
                    _wanted.RemoveAt(i--);
                    continue;
                }
                // A clip still loading stays queued for a later call.
                if (a.loadState != AudioDataLoadState.Loaded)
                    continue;

                _wanted.RemoveAt(i);
                float[] samples = new float[a.samples * a.channels];
                if (!a.GetData(samples, 0))
                {
                    _log.Warn("[lightning] the samples of " + a.name + " could not be read: its thunders are not made louder.");
                    _made[a] = null;
                    return;
                }
                _making = a;
                // The samples array belongs to the worker alone until Finish reads the result.
                _task = Task.Run(() =>
                {
                    ThunderCalc.LoudSamples(samples);
                    return samples;
                });
                return;
            }
        }

        // The clip is created here because a clip cannot be created off the main thread.
        private void Finish()
        {
            AudioClip from = _making;
            Task<float[]> task = _task;
            _making = null;
            _task = null;
            if (from == null)
                return;
            if (task.IsFaulted)
            {
                _log.Warn("[lightning] the loud copy of " + from.name + " failed: " + (task.Exception != null ? task.Exception.GetBaseException().Message : "") + "; its thunders are not made louder.");
                _made[from] = null;
                return;
            }
            AudioClip copy = AudioClip.Create(from.name + " loud", from.samples, from.channels, from.frequency, false);
            // Unity does not unload a clip flagged like this, so Destroy must release it.
            copy.hideFlags = HideFlags.HideAndDontSave;
            copy.SetData(task.Result, 0);
            _made[from] = copy;
        }

        public void Destroy()
        {
            foreach (AudioClip c in _made.Values)
                if (c != null)
                    UnityEngine.Object.Destroy(c);
            _made.Clear();
            _wanted.Clear();
            _making = null;
            // A copy still being made is dropped, and its result is never read.
            _task = null;
        }
    }
}
