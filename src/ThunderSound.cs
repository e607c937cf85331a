using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;
using UnityEngine.Audio;

namespace WeatherOverhaul;

// The thunder, played on voices of its own. Every sound waits in a list
// until the moment its delay has passed, and is then put into one of five
// voices. A bright stroke keeps both: the quiet copy of the clip and the
// bright one, over each other, with the share the stroke's boost gives the
// bright one.
internal sealed class ThunderSound
{
    /// <summary>
    /// Both voices of a stroke are scheduled for the same DSP time this far ahead, so the quiet and
    /// bright copies start together.
    /// </summary>
    private const double Lead = 0.1;

    private static readonly AccessTools.FieldRef<AudioMan, bool> Indoor =
        GameFields.Ref<AudioMan, bool>("m_indoor");

    private readonly GameObject _root;
    private readonly ThunderCopies _copies;
    private readonly ILog _log;
    /// <summary>
    /// These five-slot arrays run in parallel, indexed by voice number.
    /// </summary>
    private readonly AudioSource[] _voices = new AudioSource[5];
    private readonly AudioSource[] _loud = new AudioSource[5];
    private readonly AudioLowPassFilter[] _filters = new AudioLowPassFilter[5];
    private readonly AudioLowPassFilter[] _loudFilters = new AudioLowPassFilter[5];
    /// <summary>
    /// Voices taken this tick are marked here as well, because isPlaying stays false until a
    /// scheduled start arrives. Without that, two sounds due in one tick could share a voice.
    /// </summary>
    private readonly bool[] _busy = new bool[5];
    private readonly float[] _distances = new float[5];
    private readonly float[] _cutoffs = new float[5];
    private readonly List<AudioClip>[] _clips = new List<AudioClip>[3];
    private readonly List<Pending> _pending = [];
    private bool _mixerSet;

    public ThunderSound(ShaderLibrary library, ILog log)
    {
        _log = log;
        _copies = new ThunderCopies(log);
        _clips[(int)ThunderClip.Crack] = library.FindAudio("thunder_crack_");
        _clips[(int)ThunderClip.Clap] = library.FindAudio("thunder_clap_");
        _clips[(int)ThunderClip.Rumble] = library.FindAudio("thunder_rumble_");
        // The rumble pool also draws from the claps. The clap list itself keeps only its own
        // clips.
        _clips[(int)ThunderClip.Rumble].AddRange(_clips[(int)ThunderClip.Clap]);
        if (_clips[0].Count + _clips[1].Count + _clips[2].Count == 0)
            log.Warn("[lightning] no thunder sounds in the bundle: the lightning stays silent.");
        // The sound has to be brought in by hand, and is not played
        // before it is.
        foreach (var clips in _clips)
            foreach (var clip in clips)
                if (clip != null && clip.loadState == AudioDataLoadState.Unloaded)
                    clip.LoadAudioData();

        _root = new GameObject("WeatherOverhaul thunder") { hideFlags = HideFlags.HideAndDontSave };
        for (var i = 0; i < _voices.Length; i++)
        {
            _voices[i] = Voice(_root.transform, out _filters[i]);
            // The bright voice is a child of the quiet one, so it follows the position set on the
            // quiet voice alone.
            _loud[i] = Voice(_voices[i].transform, out _loudFilters[i]);
        }
    }

    private static AudioSource Voice(Transform parent, out AudioLowPassFilter filter)
    {
        var holder = new GameObject("voice") { hideFlags = HideFlags.HideAndDontSave };
        holder.transform.SetParent(parent, false);
        var source = holder.AddComponent<AudioSource>();
        source.playOnAwake = false;
        source.spatialBlend = 1f;
        source.rolloffMode = AudioRolloffMode.Linear;
        // With linear rolloff starting at 100000, no listener distance in play attenuates.
        // Loudness comes only from the distance passed to Schedule.
        source.maxDistance = 200000f;
        source.minDistance = 100000f;
        // Voices jump to each new strike, and with doppler on that jump would bend the pitch.
        source.dopplerLevel = 0f;
        // Thunder heard from indoors is darker.
        filter = holder.AddComponent<AudioLowPassFilter>();
        return source;
    }

    public void Schedule(ThunderClip kind, Vector3 from, Vector3 to, float radius,
        float distance, float due, int seed)
    {
        var pool = _clips[(int)kind];
        if (pool.Count == 0) return;
        // The same seed always gives the same clip, gain, pitch and boost, as long as the draws
        // keep this order.
        var draw = Unity.Mathematics.Random.CreateFromIndex((uint)seed);
        // Everything the rolls say, taken now.
        var pending = new Pending
        {
            From = from, To = to, Radius = radius,
            Distance = distance, Due = due, Seed = seed
        };
        pending.Clip = pool[draw.NextInt(pool.Count)];
        // Loudness is capped at 1 however large the gain roll is.
        pending.Volume = Mathf.Min(1f, ThunderCalc.Volume(distance) * ThunderCalc.Gain(draw.NextDouble()));
        pending.Pitch = ThunderCalc.Pitch(draw.NextDouble());
        pending.Boost = ThunderCalc.Boost(draw.NextDouble());
        // The bright copy is asked for at schedule time, so it has until the due time to become
        // ready.
        if (ThunderCalc.LoudShare(pending.Boost) > 0f) _copies.Want(pending.Clip);
        _pending.Add(pending);
    }

    public void Tick(float now, Vector3 listener)
    {
        var am = AudioMan.instance;
        // The mixer route is set once, on the first tick after the game's audio manager exists.
        if (!_mixerSet && am != null)
        {
            AudioMixerGroup group = null;
            foreach (var candidate in am.m_masterMixer.FindMatchingGroups(string.Empty))
                if (candidate.name == "SFX_LARGE") group = candidate;
            if (group == null)
                _log.Warn("[lightning] no SFX_LARGE mixer group: the thunder plays through the ambience.");
            for (var i = 0; i < _voices.Length; i++)
            {
                var voice = _voices[i];
                var loud = _loud[i];
                var mixer = group ?? am.m_ambientMixer;
                loud.outputAudioMixerGroup = mixer;
                voice.outputAudioMixerGroup = mixer;
            }
            _mixerSet = true;
        }
        _copies.Tick();
        // An unresolved field ref counts as outdoors.
        var indoor = am != null && Indoor != null && Indoor(am);
        for (var i = 0; i < _voices.Length; i++)
        {
            _busy[i] = _voices[i].isPlaying;
            // This is refreshed every tick, so walking under a roof darkens thunder that is
            // already playing.
            _filters[i].cutoffFrequency = _loudFilters[i].cutoffFrequency = Cutoff(i, indoor);
        }
        // The loop runs backwards so RemoveAt never skips an entry.
        for (var i = _pending.Count - 1; i >= 0; i--)
        {
            var p = _pending[i];
            if (now < p.Due) continue;
            _pending.RemoveAt(i);
            // A sound found past its moment is dropped, not played late.
            if (!ThunderCalc.StillOnTime(now, p.Due)) continue;
            var voice = ThunderCalc.Voice(_busy, _distances, p.Distance);
            // With no voice handed out, the sound is lost.
            if (voice < 0) continue;
            var source = _voices[voice];
            var loud = _loud[voice];
            var dA = Vector3.Distance(listener, p.From);
            var dB = Vector3.Distance(listener, p.To);
            // The sound goes to a point along the crack as heard from the
            // listener, so the stereo pan is the direction the bolt is
            // coming from.
            var position = Vector3.Lerp(p.From, p.To, ThunderCalc.HeardShare(dA, dB));
            source.transform.position = position;
            source.spread = loud.spread = ThunderCalc.Spread(dA, dB, Vector3.Distance(p.From, p.To),
                p.Radius, Vector3.Distance(listener, position));
            // The air between decides what of it comes through, and the
            // cut belongs to the distance the crack has gone.
            _cutoffs[voice] = ThunderCalc.LowPassHz(p.Distance);
            _filters[voice].cutoffFrequency = _loudFilters[voice].cutoffFrequency =
                Cutoff(voice, indoor);
            var dspAt = AudioSettings.dspTime + Lead;
            var share = ThunderCalc.LoudShare(p.Boost);
            // The copy is what is played bright, and only if it is ready.
            var bright = share > 0f ? _copies.Get(p.Clip) : null;
            // Stopped before it is played: the bright copy must not be heard
            // again from the voice it has just been taken off.
            loud.Stop();
            if (bright != null)
            {
                loud.clip = bright;
                loud.volume = p.Volume * share;
                loud.pitch = p.Pitch;
                loud.PlayScheduled(dspAt);
                // Volume is split by share. For example, with volume 0.8 and share 0.25, bright
                // gets 0.2 and quiet gets 0.6, together 0.8.
                source.volume = p.Volume * (1f - share);
            }
            else
            {
                // Without a copy, the boost becomes plain gain on the quiet voice, capped at 1.
                source.volume = Mathf.Min(1f, p.Volume * p.Boost);
            }
            source.clip = p.Clip;
            source.pitch = p.Pitch;
            source.PlayScheduled(dspAt);
            WeatherDiagnostics.RecordThunder?.Invoke(p.Seed, p.Clip.name, p.Pitch, p.Volume,
                p.Distance);
            _busy[voice] = true;
            // This voice's distance is kept for the next voice choice.
            _distances[voice] = p.Distance;
            WeatherDiagnostics.ThunderStarted++;
            if (bright != null) WeatherDiagnostics.ThunderLoud++;
        }
    }

    // In the open the voices carry the cut from the distance the crack has
    // gone; under a roof it is capped lower. Both the quiet voice and the
    // bright one are cut to the same.
    private float Cutoff(int voice, bool indoor)
    {
        if (!indoor) return _cutoffs[voice];
        var inside = _cutoffs[voice];
        // Indoors the cut never rises above 8156 Hz. A lower cut from distance stays.
        return Mathf.Min(inside, 8156f);
    }

    // A world with no storm in it any more forgets its thunder too.
    public void Clear()
    {
        _pending.Clear();
        foreach (var source in _voices) source.Stop();
        foreach (var source in _loud) source.Stop();
    }

    public void Destroy()
    {
        Clear();
        _copies.Destroy();
        // This also destroys every voice, since they are all children of the root.
        Object.Destroy(_root);
    }

    private struct Pending
    {
        public AudioClip Clip;
        public Vector3 From;
        public Vector3 To;
        public float Radius;
        public float Distance;
        public float Due;
        public float Volume;
        public float Pitch;
        public float Boost;
        public int Seed;
    }
}
