using System.Collections.Generic;
using UnityEngine;
namespace WeatherOverhaul
{
    // Sets one global key a night naming the moon's phase, so other plugins can listen for it.
    internal sealed class MoonKeys
    {
        // Prefix of the phase keys.
        public const string DefaultPrefix = "moon_";
        private const float Interval = 2f;
        private const float Settle = 10f;
        private const double NoonMarginSeconds = 30d;

        private readonly ILog _log;
        private float _next;
        private string _prefix;
        private float _enteredAt = -1f;
        private readonly HashSet<string> _asked = new HashSet<string>();
        private long _night = long.MinValue;

        public MoonKeys(ILog log)
        {
            _log = log;
        }

        /// <summary>
        /// The settle delay runs again and set or removed keys are forgotten; the night and prefix
        /// stay.
        /// </summary>
        public void Reset()
        {
            _enteredAt = -1f;
            _asked.Clear();
        }

        public void Tick(bool on, string prefix)
        {
            var z = ZoneSystem.instance;
            var env = EnvMan.instance;
            if (!on || z == null || env == null || ZNet.instance == null || env.m_dayLengthSec <= 0L) return;
            float now = Time.unscaledTime;
            if (_enteredAt < 0f) { _enteredAt = now; _next = now + Settle; }     // first tick in this world: let it settle
            if (now < _next) return;
            // Checks every 2 seconds of unscaled time.
            _next = now + Interval;
            double day = ZNet.instance.GetTimeSeconds() / env.m_dayLengthSec;
            if (MoonCycle.DaysFromNoon(day) * env.m_dayLengthSec < NoonMarginSeconds) return;    // too close to noon
            long night = MoonCycle.Night(day);
            if (night != _night) { _night = night; _asked.Clear(); }             // a new night
            // For example, " Moon Phase " becomes "moon_phase".
            prefix = (prefix ?? "").Trim().Replace(' ', '_').ToLowerInvariant();
            if (_prefix != null && _prefix != prefix) Clear(z, _prefix, -1);     // the config changed while the game was up
            _prefix = prefix;
            int here = MoonCycle.NightPhase(day);
            Clear(z, prefix, here);                                              // every phase but the one we want this night
            string want = prefix + MoonCycle.PhaseNames[here];
            // Ask lets the key be set only once a night, so if something else removes it, it stays
            // off until the next night.
            if (!z.GetGlobalKey(want) && Ask(want, true)) { z.SetGlobalKey(want); _log.Info($"[sky] moon key {want} (day {day:F2})"); }
        }
        void Clear(ZoneSystem z, string prefix, int keep)
        {
            for (int i = 0; i < MoonCycle.PhaseNames.Length; i++)
            {
                string key = prefix + MoonCycle.PhaseNames[i];
                // Likewise, a stale phase key is removed at most once a night.
                if (i != keep && z.GetGlobalKey(key) && Ask(key, false)) z.RemoveGlobalKey(key);
            }
        }
        // True only the first time a key is asked to be set, or removed, since the opposite request.
        private bool Ask(string key, bool set)
        {
            _asked.Remove((set ? "-" : "+") + key);
            return _asked.Add((set ? "+" : "-") + key);
        }
    }
}
