/*
 * Turns the storm strength and the world clock into lightning the player sees and hears. Each Tick
 * finds the cloud base and thickness from the sky module, or falls back to water level plus 1500
 * with 2000 of thickness. It then takes any one-off strike asked for through WeatherDiagnostics
 * and collects every known player position. Next it asks the schedule for the strikes of the time
 * since the last call, and Begin turns each one into a bolt, a cloud flash and a queued thunder.
 * Enable must run before Tick, because Tick uses the bolt renderer, thunder and schedule without
 * null checks. Enable and Disable set and clear the shared flags ThunderPatch.Suppress and the
 * sky's LightningExternal.
 */
using System;
using System.Collections.Generic;
using BrateRix.Shared;
using static BrateRix.Shared.DayVariations;
using Unity.Mathematics;
using UnityEngine;
using Random = Unity.Mathematics.Random;
using Object = UnityEngine.Object;

namespace WeatherOverhaul
{
    // Lightning: strikes drawn from the world clock so every client sees the same ones, shown as bolts and cloud flashes,
    // with thunder that takes the place of the game's own.
    internal sealed class LightningModule : IWeatherModule
    {
        /// <summary>
        /// Listed in ShadersRequired and looked up in Enable to build the bolt renderer.
        /// </summary>
        private const string BoltShader = "Hidden/WeatherOverhaul/Bolt";
        /// <summary>
        /// For a ground bolt, the height above the ground of its impact point; for a cloud-to-cloud
        /// bolt, how far below the cloud base it is drawn.
        /// </summary>
        private const float ImpactHeight = 50f;
        private const float ImpactPeak = 4f;
        /// <summary>
        /// The default glow parameters. PublishGlows keeps the core at 1 or more and clamps the
        /// dimming to [0, 1].
        /// </summary>
        private const float GlowStrength = 4000f;
        private const float GlowCore = 80f;
        private const float GlowDimming = 0.05f;

        private readonly LightningConfig _cfg;
        private readonly ShaderLibrary _shaders;
        private readonly ILog _log;
        private readonly SkyModule _sky;

        private StrikeSchedule _schedule;
        private BoltRenderer _bolts;
        private ThunderSound _thunder;
        /// <summary>
        /// Filled by the bolt renderer each tick; only the first count entries it returns are live.
        /// </summary>
        private readonly Vector4[] _glows = new Vector4[4];
        private readonly List<Strike> _strikes = new List<Strike>();
        /// <summary>
        /// Ground positions, with x in x and world z in y.
        /// </summary>
        private readonly List<float2> _players = new List<float2>();

        public string[] ShadersRequired { get; } = { BoltShader };

        public LightningModule(LightningConfig cfg, ShaderLibrary shaders, ILog log, SkyModule sky)
        {
            _cfg = cfg;
            _shaders = shaders;
            _log = log;
            _sky = sky;
        }

        public string Name { get { return "Lightning"; } }
        public bool ConfigEnabled { get { return _cfg.Enabled.Value; } }
        public OwnershipFlags Owns { get { return OwnershipFlags.None; } }

        public void Enable()
        {
            // A new schedule on each Enable starts with a fresh time window.
            _schedule = new StrikeSchedule();
            _bolts = new BoltRenderer(_shaders.Find(BoltShader));
            _thunder = new ThunderSound(_shaders, _log);
            // Set only while this module is enabled and cleared again in Disable.
            ThunderPatch.Suppress = true;
            _sky.LightningExternal = true;
        }

        public void Disable()
        {
            ThunderPatch.Suppress = false;
            _sky.LightningExternal = false;
            // Zeroes the global glow array and count so that no shader stays lit once the module
            // is off.
            PublishGlows(0);
            // Null checks let Disable run even when Enable never did.
            if (_bolts != null)
                _bolts.Destroy();
            if (_thunder != null)
                _thunder.Destroy();
            _bolts = null;
            _thunder = null;
        }

        public void ApplyProfile(HardwareTier tier)
        {
        }

        public void Tick(in WeatherState s)
        {
            float now = Time.time;
            Camera cam = Camera.main;
            // Reset drops pending bolts and thunder and restarts the schedule's time window, so
            // nothing queued before a pause plays after it.
            if (!s.InWorld || !s.HasPlayer || s.Forced || cam == null)
            {
                _bolts.Clear();
                _thunder.Clear();
                _schedule.Reset();
                PublishGlows(0);
                return;
            }

            float water = ZoneSystem.instance != null ? ZoneSystem.instance.m_waterLevel : 30f;
            float baseY;
            float thickness;
            // With no sky state and water at 30, the base is 1530 and the thickness 2000.
            if (!_sky.LightningState(out baseY, out thickness))
            {
                baseY = water + 1500f;
                thickness = 2000f;
            }
            WeatherDiagnostics.LightningBaseY = baseY;

            // Requested strikes
            var requested = WeatherDiagnostics.LightningStrike;
            if (requested != null)
            {
                // Cleared before use, so a request plays once. Stroke count and gap are fixed, and
                // the distance is horizontal from the player.
                WeatherDiagnostics.LightningStrike = null;
                var r = requested.Value;
                var st = new Strike
                {
                    Kind = (StrikeKind)r.Item1,
                    X = r.Item2,
                    Z = r.Item3,
                    Heading = r.Item4,
                    Length = r.Item5,
                    Seed = r.Item6,
                    Strokes = 3,
                    Gap = 0.07f,
                    Distance = Mathf.Sqrt((r.Item2 - s.PlayerX) * (r.Item2 - s.PlayerX) + (r.Item3 - s.PlayerZ) * (r.Item3 - s.PlayerZ)),
                };
                Begin(st, now, baseY, thickness, cam);
            }

            // Players
            KnownPlayers(in s);

            // The world
            _strikes.Clear();
            // Diagnostic overrides: with none set, the near boost is 1 and the rate is the
            // weather's lightning strength.
            _schedule.NearBoost = WeatherDiagnostics.LightningNearBoost ?? 1f;
            _schedule.Tick(s.WorldSeed, s.WorldSeconds, WeatherDiagnostics.LightningRate ?? s.Lightning, s.PlayerX, s.PlayerZ, _players, _strikes);
            foreach (var st in _strikes)
            {
                // Only scheduled strikes are recorded; a requested strike is not.
                if (WeatherDiagnostics.RecordStrike != null)
                    WeatherDiagnostics.RecordStrike(st.Time, (int)st.Kind, st.X, st.Z, st.Seed, st.Distance);
                Begin(st, now, baseY, thickness, cam);
            }

            // The bolts advance before their glows are read, so the published glows match this
            // frame.
            _bolts.Tick(now);
            PublishGlows(_bolts.Glows(_glows));
            _thunder.Tick(now, cam.transform.position);
        }

        private static readonly int GlowId = Shader.PropertyToID("_WO_StrikeGlow");
        private static readonly int GlowParamsId = Shader.PropertyToID("_WO_StrikeGlowParams");

        // The glows of the current strikes go to every shader. The count goes along with them so that nothing is lit by a strike
        // that is over.
        private void PublishGlows(int count)
        {
            if (count == 0)
                for (int i = 0; i < _glows.Length; i++)
                    _glows[i] = Vector4.zero;
            Shader.SetGlobalVectorArray(GlowId, _glows);
            // Its w is an on/off switch; the default gives (count, 4000, 80, 0.05).
            Vector4 p = WeatherDiagnostics.LightningGlow ?? new Vector4(GlowStrength, GlowCore, GlowDimming, 1f);
            // Enabled off freezes the shader at zero.
            Shader.SetGlobalVector(GlowParamsId, new Vector4(p.w > 0.5f ? count : 0f, p.x, Mathf.Max(1f, p.y), Mathf.Clamp01(p.z)));
        }

        // Where the players are, from the game and from the server's list. The local player always counts, whether the game lists
        // it or not.
        private void KnownPlayers(in WeatherState s)
        {
            _players.Clear();
            bool local = false;
            foreach (Player p in Player.GetAllPlayers())
            {
                if (p == null) continue;
                Vector3 o = p.transform.position;
                _players.Add(new float2(o.x, o.z));
                // Tracks whether the local player was listed, so its position is not added twice.
                local = local || p == Player.m_localPlayer;
            }
            if (!local)
                _players.Add(new float2(s.PlayerX, s.PlayerZ));
            if (ZNet.instance == null)
                return;
            // The local character's id, used to skip its own entry in the server list.
            ZDOID self = Player.m_localPlayer != null ? Player.m_localPlayer.GetZDOID() : ZDOID.None;
            foreach (ZNet.PlayerInfo o in ZNet.instance.GetPlayerList())
                if (o.m_publicPosition && o.m_characterID != self)
                    _players.Add(new float2(o.m_position.x, o.m_position.z));
        }

        /// <summary>
        /// Probes down from 1800 for solid ground and never returns less than the water level.
        /// Without a ZoneSystem it uses the world generator; with neither it uses 1000 below the
        /// cloud base.
        /// </summary>
        private static float GroundHeight(float x, float z, float baseY)
        {
            ZoneSystem z2 = ZoneSystem.instance;
            float water = z2 != null ? z2.m_waterLevel : 30f;
            float height;
            if (z2 != null && z2.GetSolidHeight(new Vector3(x, 1800f, z), out height, 0))
                return Mathf.Max(height, water);
            WorldGenerator gen = WorldGenerator.instance;
            return gen != null ? Mathf.Max(gen.GetHeight(x, z), water) : baseY - 1000f;
        }

        private void Begin(Strike st, float now, float baseY, float thickness, Camera cam)
        {
            // Distances for sound are taken from the camera, not from the player character.
            Vector3 player = cam.transform.position;
            StrikeKind kind = st.Kind;
            float ground = GroundHeight(st.X, st.Z, baseY);

            // Under a cloud base this close to the ground no bolt is drawn, the cloud lights up instead
            if (kind == StrikeKind.Ground && (baseY - ground) < 100f)
                kind = StrikeKind.InCloud;

            Vector3 soundSource, middle, impact;
            float flashRadius = 0f;
            switch (kind)
            {
                case StrikeKind.Ground:
                    // The light sits 30% of the way up from the ground. Its strength is 8, fading
                    // to 0 at 2000; at 500 it is 8 × 0.75 = 6.
                    _bolts.Show(BoltShape.Ground(st.Seed, st.X, st.Z, ground, baseY), now, st.Strokes, st.Gap, new Vector3(st.X, ground + (baseY - ground) * 0.3f, st.Z),
                        8f * Mathf.Clamp01(1f - st.Distance / 2000f),
                        new Vector3(st.X, ground + ImpactHeight, st.Z),
                        WeatherDiagnostics.LightningImpactPeak ?? ImpactPeak);
                    _sky.FlashClouds(st.X, baseY + 0.25f * thickness, st.Z, 2500f, 1f, st.Strokes, st.Gap, true);
                    // The sound starts at the ground point and its far end is the cloud base.
                    soundSource = middle = new Vector3(st.X, ground, st.Z);
                    impact = new Vector3(st.X, baseY, st.Z);
                    WeatherDiagnostics.LightningGround++;
                    break;
                case StrikeKind.CloudToCloud:
                    // Drawn 50 below the base along the heading. Its strength is 3, fading to 0 at
                    // 3000, with no impact glow.
                    _bolts.Show(BoltShape.CloudToCloud(st.Seed, st.X, baseY - ImpactHeight, st.Z, st.Heading, st.Length), now, st.Strokes, st.Gap, new Vector3(st.X, baseY - 100f, st.Z),
                        3f * Mathf.Clamp01(1f - st.Distance / 3000f), Vector3.zero, 0f);
                    _sky.FlashClouds(st.X, baseY + 0.2f * thickness, st.Z, st.Length * 0.5f, 0.8f, st.Strokes, st.Gap, true);
                    middle = new Vector3(st.X, baseY, st.Z);
                    // The two ends lie half the length either side of the centre, and the thunder
                    // runs from one to the other.
                    Vector3 half = new Vector3(Mathf.Cos(st.Heading), 0f, Mathf.Sin(st.Heading)) * (st.Length * 0.5f);
                    soundSource = new Vector3(st.X, baseY - ImpactHeight, st.Z) - half;
                    impact = new Vector3(st.X, baseY - ImpactHeight, st.Z) + half;
                    WeatherDiagnostics.LightningCloudToCloud++;
                    break;
                default: // InCloud, or a Ground under a cloud base too low
                    // The low 10 bits of the seed set a radius from 1500 to 3000, and the next 10
                    // bits a brightness from 0.4 to 1.
                    flashRadius = 1500f + 1500f * ((st.Seed & 1023) / 1023f);
                    _sky.FlashClouds(st.X, baseY + 0.4f * thickness, st.Z, flashRadius, 0.4f + 0.6f * (((st.Seed >> 10) & 1023) / 1023f), st.Strokes, st.Gap, false);
                    soundSource = middle = new Vector3(st.X, baseY + 0.4f * thickness, st.Z);
                    impact = soundSource;
                    WeatherDiagnostics.LightningInCloud++;
                    break;
            }

            // At 680 the thunder is due 2 seconds later and plays a Clap; a Ground strike under
            // 300 plays a Crack.
            float toStrike = Vector3.Distance(player, middle);
            _thunder.Schedule(ThunderCalc.ClipFor(kind, toStrike), soundSource, impact, flashRadius, toStrike, now + ThunderCalc.Delay(toStrike), st.Seed);
        }
    }
}
