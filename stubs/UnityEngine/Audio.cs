// Stand-in for the Unity engine's audio (UnityEngine, UnityEngine.Audio): AudioSource, AudioClip,
// AudioLowPassFilter, AudioSettings, AudioMixer and AudioMixerGroup, for building and running WeatherOverhaul off
// the engine. Nothing is heard: clips keep their samples, sources keep their settings and play for the clip's
// length on the clock of AudioSettings.dspTime (the frame loop's unscaled time), mixers keep their values.
using System;
using System.Collections.Generic;
using UnityEngine.Audio;

namespace UnityEngine
{
    public enum AudioRolloffMode
    {
        Logarithmic = 0,
        Linear = 1,
        Custom = 2,
    }

    public enum AudioDataLoadState
    {
        Unloaded = 0,
        Loaded = 2,
        Failed = 3,
    }

    public static class AudioSettings
    {
        public static double dspTime => Time.unscaledTime;
    }

    public sealed class AudioClip : Object
    {
        private float[] data;

        private AudioClip(string name, int lengthSamples, int channels, int frequency)
        {
            this.name = name;
            samples = lengthSamples;
            this.channels = channels;
            this.frequency = frequency;
            data = new float[lengthSamples * channels];
        }

        public int samples { get; }
        public int channels { get; }
        public int frequency { get; }
        public float length => frequency > 0 ? (float)samples / frequency : 0f;
        public AudioDataLoadState loadState { get; private set; } = AudioDataLoadState.Loaded;

        public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream) =>
            new AudioClip(name, lengthSamples, channels, frequency);

        internal override void OnCloned(Object original)
        {
            data = (float[])data.Clone();
        }

        public bool LoadAudioData()
        {
            loadState = AudioDataLoadState.Loaded;
            return true;
        }

        // offsetSamples counts sample frames; the data is interleaved by channel.
        public bool GetData(float[] data, int offsetSamples)
        {
            var start = offsetSamples * channels;
            if (loadState != AudioDataLoadState.Loaded || start < 0 || start > this.data.Length)
                return false;
            Array.Copy(this.data, start, data, 0, Math.Min(data.Length, this.data.Length - start));
            return true;
        }

        public bool SetData(float[] data, int offsetSamples)
        {
            var start = offsetSamples * channels;
            if (start < 0 || start > this.data.Length)
                return false;
            Array.Copy(data, 0, this.data, start, Math.Min(data.Length, this.data.Length - start));
            return true;
        }
    }

    public sealed class AudioSource : Behaviour
    {
        private double startAt;
        private bool started;

        public AudioClip clip { get; set; }
        public float volume { get; set; } = 1f;
        public float pitch { get; set; } = 1f;
        public bool loop { get; set; }
        public bool playOnAwake { get; set; } = true;
        public float spatialBlend { get; set; }
        public float spread { get; set; }
        public float dopplerLevel { get; set; } = 1f;
        public float minDistance { get; set; } = 1f;
        public float maxDistance { get; set; } = 500f;
        public AudioRolloffMode rolloffMode { get; set; }
        public AudioMixerGroup outputAudioMixerGroup { get; set; }

        // Playing from its start (scheduled or not) until the clip has run through at this pitch.
        public bool isPlaying
        {
            get
            {
                if (!started || clip == null)
                    return false;
                if (loop)
                    return true;
                var rate = Math.Abs(pitch);
                if (rate <= 0f)
                    return true;
                return AudioSettings.dspTime < startAt + clip.length / rate;
            }
        }

        private void Awake()
        {
            if (playOnAwake && clip != null)
                Play();
        }

        public void Play() => PlayScheduled(AudioSettings.dspTime);

        public void PlayScheduled(double time)
        {
            startAt = time;
            started = true;
        }

        public void Stop() => started = false;
    }

    public sealed class AudioLowPassFilter : Behaviour
    {
        public float cutoffFrequency { get; set; } = 5000f;
    }
}

namespace UnityEngine.Audio
{
    public class AudioMixer : Object
    {
        private List<AudioMixerGroup> groups = new();
        private Dictionary<string, float> values = new();

        // The stand-in's way to build a mixer: a group of this name is added under it.
        public AudioMixerGroup AddGroup(string name)
        {
            var group = new AudioMixerGroup { name = name };
            groups.Add(group);
            return group;
        }

        internal override void OnCloned(Object original)
        {
            groups = new List<AudioMixerGroup>(groups);
            values = new Dictionary<string, float>(values);
        }

        // Groups whose name contains the sub-path; an empty one matches all.
        public AudioMixerGroup[] FindMatchingGroups(string subPath)
        {
            var found = new List<AudioMixerGroup>();
            foreach (var group in groups)
                if (group != null && group.name.IndexOf(subPath ?? "", StringComparison.OrdinalIgnoreCase) >= 0)
                    found.Add(group);
            return found.ToArray();
        }

        public bool SetFloat(string name, float value)
        {
            values[name] = value;
            return true;
        }

        public bool GetFloat(string name, out float value) => values.TryGetValue(name, out value);
    }

    public class AudioMixerGroup : Object
    {
    }
}
