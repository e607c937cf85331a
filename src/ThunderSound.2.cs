/*
 * Plays each strike's thunder on a fixed pool of 3D voices placed around the listener. Schedule
 * draws a clip, volume, pitch and boost from the strike's seed and queues them. Tick runs each
 * frame: it routes the voices to a mixer group once AudioMan exists, advances the loud-copy maker,
 * refreshes the low-pass cutoffs and starts every queued thunder that is due and not too late.
 * Each voice has a child twin for the louder copy, and LoudShare splits the boost between the two.
 * Clear drops the queue and stops all sound; Destroy also frees the copies and the object tree.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;
using UnityEngine.Audio;

namespace WeatherOverhaul
{
    /// <summary>
    /// The strikes' own thunder: a few 3D voices near the listener, each with a
    /// louder twin for the boosted strokes, routed through AudioMan's SFX_LARGE
    /// mixer group when there is one, else through the ambience.
    /// </summary>
    internal sealed class ThunderSound
    {
        private readonly GameObject _root;
        private readonly ThunderCopies _copies;
        private readonly ILog _log;

        /// <summary>
        /// Set after the mixer groups are assigned, so the group search runs once.
        /// </summary>
        private bool _mixerSet;

        /// <summary>
        /// Both twins start at the same DSP time this far ahead, so they begin in step.
        /// </summary>
        private const double Lead = 0.1;
        private readonly AudioSource[] _voices = new AudioSource[ThunderCalc.MaxVoices];
        private readonly AudioSource[] _loud = new AudioSource[ThunderCalc.MaxVoices];
        private readonly AudioLowPassFilter[] _filters = new AudioLowPassFilter[ThunderCalc.MaxVoices];
        private readonly AudioLowPassFilter[] _loudFilters = new AudioLowPassFilter[ThunderCalc.MaxVoices];
        private readonly bool[] _busy = new bool[ThunderCalc.MaxVoices];
        /// <summary>
        /// Distance of the thunder last started on each voice; ThunderCalc.Voice reads it to choose
        /// which busy voice to take over.
        /// </summary>
        private readonly float[] _distances = new float[ThunderCalc.MaxVoices];
        /// <summary>
        /// Distance-based cutoff of each voice, kept apart so the indoor cap can be applied or
        /// lifted each frame.
        /// </summary>
        private readonly float[] _cutoffs = new float[ThunderCalc.MaxVoices];

        //  crack, clap, rumble = clap + the rumble family.
        private readonly List<AudioClip>[] _clips = new List<AudioClip>[3];
        /// <summary>
        /// Thunders waiting for their due time, in the order they were scheduled.
        /// </summary>
        private readonly List<Pending> _pending = new List<Pending>();

        public ThunderSound(ShaderLibrary library, ILog log)
        {
            _log = log;
            _copies = new ThunderCopies(log);
            _clips[(int)ThunderClip.Crack] = library.FindAudio("thunder_crack_");
            _clips[(int)ThunderClip.Clap] = library.FindAudio("thunder_clap_");
            _clips[(int)ThunderClip.Rumble] = library.FindAudio("thunder_rumble_");
            // Rumble draws from the rumble clips plus the clap clips, so it has sound whenever
            // either set is present.
            _clips[(int)ThunderClip.Rumble].AddRange(_clips[(int)ThunderClip.Clap]);
            if (_clips[0].Count + _clips[1].Count + _clips[2].Count == 0)
            {
                log.Warn("[lightning] no thunder sounds in the bundle: the lightning stays silent.");
            }

            //  Load the clips now, so the first thunder does not wait on them.
            foreach (List<AudioClip> set in _clips)
            {
                foreach (AudioClip c in set)
                {
                    if (c != null && c.loadState == AudioDataLoadState.Unloaded)
                    {
                        c.LoadAudioData();
                    }
                }
            }

            _root = new GameObject("WeatherOverhaul thunder")
            {
                hideFlags = HideFlags.HideAndDontSave,
            };
            for (int i = 0; i < ThunderCalc.MaxVoices; i++)
            {
                _voices[i] = Voice(_root.transform, out _filters[i]);
                // The loud twin is parented to its voice, so it follows the voice's position
                // without being moved itself.
                _loud[i] = Voice(_voices[i].transform, out _loudFilters[i]);
            }
        }

        private static AudioSource Voice(Transform parent, out AudioLowPassFilter filter)
        {
            var go = new GameObject("voice")
            {
                hideFlags = HideFlags.HideAndDontSave,
            };
            go.transform.SetParent(parent, false);
            var a = go.AddComponent<AudioSource>();
            a.playOnAwake = false;
            a.spatialBlend = 1f;
            a.rolloffMode = AudioRolloffMode.Linear;
            // Voices are always placed 30 m out, inside this 1000 m minimum, so rolloff never
            // lowers them; loudness comes from the volume alone.
            a.minDistance = 1000f;
            a.maxDistance = 2000f;
            a.dopplerLevel = 0f;
            filter = go.AddComponent<AudioLowPassFilter>();
            return a;
        }

        //  Queues a thunder for its due time; its seed picks the clip, volume,
        //  pitch and boost.
        public void Schedule(ThunderClip kind, Vector3 at, float distance, float due, int seed)
        {
            List<AudioClip> set = _clips[(int)kind];
            // A kind with no clips queues nothing.
            if (set.Count == 0)
            {
                return;
            }
            // The same seed always yields the same clip, volume, pitch and boost.
            var draws = Unity.Mathematics.Random.CreateFromIndex((uint)seed);
            var p = new Pending
            {
                At = at,
                Distance = distance,
                Due = due,
                Seed = seed,
                Clip = set[draws.NextInt(set.Count)],
            };
            // At 2400 m, Volume gives (600/2400)^0.25 ≈ 0.71; the gain then moves it by up to 15%
            // each way, capped at 1.
            p.Volume = Mathf.Min(1,
                ThunderCalc.Volume(distance) * ThunderCalc.Gain(draws.NextDouble()));
            p.Pitch = ThunderCalc.Pitch(draws.NextDouble());
            p.Boost = ThunderCalc.Boost(draws.NextDouble());
            // A copy is asked for only when the thunder is boosted, and at scheduling time, so it
            // can be ready by the due time.
            if (ThunderCalc.LoudShare(p.Boost) > 0)
            {
                _copies.Want(p.Clip);
            }
            _pending.Add(p);
        }

        public void Tick(float now, Vector3 listener)
        {
            AudioMan man = AudioMan.instance;
            if (!_mixerSet && man != null)
            {
                //  Set once, on AudioMan's first frame.
                AudioMixerGroup group = null;
                foreach (AudioMixerGroup g in man.m_masterMixer.FindMatchingGroups(string.Empty))
                {
                    if (g.name == "SFX_LARGE")
                    {
                        group = g;
                    }
                }
                if (group == null)
                {
                    _log.Warn("[lightning] no SFX_LARGE mixer group: the thunder plays through the ambience.");
                }
                for (int i = 0; i < _voices.Length; i++)
                {
                    AudioSource a = _voices[i];
                    AudioSource b = _loud[i];
                    // Both twins go to SFX_LARGE, or to the ambient mixer when that group is
                    // missing.
                    AudioMixerGroup full = group ?? man.m_ambientMixer;
                    AudioMixerGroup quiet = group ?? man.m_ambientMixer;
                    b.outputAudioMixerGroup = full;
                    a.outputAudioMixerGroup = quiet;
                }
                _mixerSet = true;
            }
            _copies.Tick();

            bool indoor = man != null && Indoor != null && Indoor(man);
            for (int i = 0; i < _voices.Length; i++)
            {
                // Voices whose clip has ended count as free again this frame.
                _busy[i] = _voices[i].isPlaying;
                _filters[i].cutoffFrequency = _loudFilters[i].cutoffFrequency = Cutoff(i, indoor);
            }

            // Walked backwards so RemoveAt leaves the unvisited entries in place. A due thunder is
            // removed whether it plays, is late or finds no voice.
            for (int i = _pending.Count - 1; i >= 0; i--)
            {
                Pending p = _pending[i];
                if (now < p.Due)
                {
                    continue;
                }
                _pending.RemoveAt(i);
                if (!ThunderCalc.StillOnTime(now, p.Due))
                {
                    continue;
                }
                // A busy voice is taken only if its thunder is farther away than this one.
                int take = ThunderCalc.Voice(_busy, _distances, p.Distance);
                if (take < 0)
                {
                    continue;
                }
                Vector3 off = p.At - listener;
                off.y = Mathf.Max(off.y, 0f);     // never from below
                AudioSource a = _voices[take];
                AudioSource b = _loud[take];
                // Only the direction is kept: the voice sits 30 m from the listener toward the
                // strike, or straight forward if the two coincide.
                a.transform.position = listener + (off.sqrMagnitude > 1f ? off.normalized : Vector3.forward) * 30f;
                _cutoffs[take] = ThunderCalc.LowPassHz(p.Distance);
                _filters[take].cutoffFrequency = _loudFilters[take].cutoffFrequency = Cutoff(take, indoor);
                // A boost of 2 gives a share of 0.5: half the volume goes to the loud copy and
                // half to the plain clip. Without a ready copy, the plain voice plays Volume ×
                // Boost, capped at 1.
                float share = ThunderCalc.LoudShare(p.Boost);
                AudioClip loud = share > 0 ? _copies.Get(p.Clip) : null;
                double at = AudioSettings.dspTime + Lead;
                // The twin is stopped first, so a voice that is taken over keeps no old loud copy
                // playing.
                b.Stop();
                if (loud != null)
                {
                    b.clip = loud;
                    b.volume = p.Volume * share;
                    b.pitch = p.Pitch;
                    b.PlayScheduled(at);
                    a.volume = p.Volume * (1f - share);
                }
                else
                {
                    a.volume = Mathf.Min(1f, p.Volume * p.Boost);
                }
                a.clip = p.Clip;
                a.pitch = p.Pitch;
                a.PlayScheduled(at);
                WeatherDiagnostics.RecordThunder?.Invoke(p.Seed, p.Clip.name, p.Pitch, p.Volume, p.Distance);
                // Marked busy here so a later thunder in the same loop cannot take the voice just
                // started.
                _busy[take] = true;
                _distances[take] = p.Distance;
                WeatherDiagnostics.ThunderStarted++;
                if (loud != null)
                {
                    WeatherDiagnostics.ThunderLoud++;
                }
            }
        }

        //  Indoors no thunder comes through brighter than IndoorLowPassHz.
        private float Cutoff(int voice, bool indoor) =>
            indoor ? Mathf.Min(_cutoffs[voice], ThunderCalc.IndoorLowPassHz) : _cutoffs[voice];

        /// <summary>
        /// Keeps the clips, the copies and the voices; only the queue and the playing sound go.
        /// </summary>
        public void Clear()
        {
            _pending.Clear();
            foreach (AudioSource a in _voices)
            {
                a.Stop();
            }
            foreach (AudioSource a in _loud)
            {
                a.Stop();
            }
        }

        public void Destroy()
        {
            Clear();
            _copies.Destroy();
            UnityEngine.Object.Destroy(_root);
        }

        /// <summary>
        /// Reads AudioMan's private m_indoor field; if it is missing, Tick treats the listener as
        /// outdoors.
        /// </summary>
        private static readonly AccessTools.FieldRef<AudioMan, bool> Indoor
            = GameFields.Ref<AudioMan, bool>("m_indoor");

        /// <summary>
        /// A thunder's draws are fixed at scheduling, so only its start waits for the due time.
        /// </summary>
        private struct Pending
        {
            public AudioClip Clip;
            public Vector3 At;
            public float Distance;
            public float Due;
            public float Volume;
            public float Pitch;
            public float Boost;
            public int Seed;
        }
    }
}
