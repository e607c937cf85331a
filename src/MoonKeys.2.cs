using System.Collections.Generic;
using UnityEngine;

namespace WeatherOverhaul;

// Keeps one global key set for the moon's phase tonight (prefix + phase name) and removes
// the other phases' keys. Each set or removal is asked once per night.
internal sealed class MoonKeys
{
    public const string DefaultPrefix = "moon_";
    const float Interval = 2f;             // seconds between checks
    const float Settle = 10f;              // seconds after entering a world before the first check
    const double NoonMarginSeconds = 30d;  // no changes this close to noon

    readonly ILog _log;
    float _next;
    string _prefix;
    float _enteredAt = -1f;
    readonly HashSet<string> _asked = new();
    long _night = long.MinValue;

    public MoonKeys(ILog log) => _log = log;

    public void Reset()
    {
        _enteredAt = -1f;
        _asked.Clear();
    }

    public void Tick(bool on, string prefix)
    {
        var zones = ZoneSystem.instance;
        var env = EnvMan.instance;
        if (!on || zones == null || env == null || ZNet.instance == null || env.m_dayLengthSec <= 0)
            return;
        var now = Time.unscaledTime;
        if (_enteredAt < 0f)
        {
            _enteredAt = now;
            _next = now + Settle;
        }
        if (now < _next)
            return;
        _next = now + Interval;

        var day = ZNet.instance.GetTimeSeconds() / env.m_dayLengthSec;
        // Skips checks within 30 seconds of noon, presumably where the night boundary falls, so a
        // key is not flipped back and forth there.
        if (MoonCycle.DaysFromNoon(day) * env.m_dayLengthSec < NoonMarginSeconds)
            return;
        var night = MoonCycle.Night(day);
        if (night != _night)
        {
            _night = night;
            // A new night forgets earlier asks, so each key can be set or removed once again.
            _asked.Clear();
        }

        // The prefix is normalised: " Moon X" becomes "moon_x".
        prefix = (prefix ?? "").Trim().Replace(' ', '_').ToLowerInvariant();
        if (_prefix != null && _prefix != prefix)
            Clear(zones, _prefix, -1);
        _prefix = prefix;

        var phase = MoonCycle.NightPhase(day);
        Clear(zones, prefix, phase);
        var key = prefix + MoonCycle.PhaseNames[phase];
        if (!zones.GetGlobalKey(key) && Ask(key, true))
        {
            zones.SetGlobalKey(key);
            _log.Info($"[sky] moon key {key} (day {day:F2})");
        }
    }

    // Removes every phase key under the prefix except the one at `keep`.
    void Clear(ZoneSystem zones, string prefix, int keep)
    {
        for (var i = 0; i < MoonCycle.PhaseNames.Length; i++)
        {
            var key = prefix + MoonCycle.PhaseNames[i];
            if (i != keep && zones.GetGlobalKey(key) && Ask(key, false))
                zones.RemoveGlobalKey(key);
        }
    }

    // True the first time a set (or removal) of the key is asked since its opposite.
    bool Ask(string key, bool set)
    {
        // Asking the opposite action forgets the earlier one, so a set after a removal is asked
        // again.
        _asked.Remove((set ? "-" : "+") + key);
        return _asked.Add((set ? "+" : "-") + key);
    }
}
