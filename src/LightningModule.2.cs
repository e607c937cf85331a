/*
 * Turns the storm's strikes into bolts, cloud flashes, a ground glow sent to the shaders, and
 * delayed thunder. Enable builds the schedule, bolt renderer and thunder sound and raises the
 * flags read by ThunderPatch and the sky module. Disable lowers those flags and destroys the
 * parts, so Tick may run only between the two. Each Tick finds the cloud base, takes any one-off
 * strike asked for through the diagnostics, gathers the known players and asks the schedule for
 * the strikes now due. Begin turns each strike into a shape, a cloud flash and a queued thunder;
 * then the bolts advance, their glows are published and due thunder plays.
 */
using System.Collections.Generic;
using HarmonyLib;
using Unity.Mathematics;
using UnityEngine;

namespace WeatherOverhaul
{
    /// <summary>
    /// Forked lightning: bolts, cloud flashes, ground glow and thunder for the
    /// strikes of the storm.
    /// </summary>
    internal sealed class LightningModule : IWeatherModule
    {
        /// <summary>
        /// Enable looks this shader up in the library, and ShadersRequired lists it.
        /// </summary>
        private const string BoltShader = "Hidden/WeatherOverhaul/Bolt";

        /// <summary>
        /// Height above the ground of a ground stroke's impact point, and also the depth under the
        /// cloud base at which a cloud-to-cloud bolt is laid.
        /// </summary>
        private const float ImpactHeight = 50f;

        /// <summary>
        /// Peak handed to the bolt renderer for a ground impact, unless the diagnostics supply
        /// their own.
        /// </summary>
        private const float ImpactPeak = 4f;

        /// <summary>
        /// Default strength, core and dimming of the ground glow, sent as the y, z and w of the
        /// params vector unless the diagnostics override them.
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
        /// Four glow vectors refilled by the bolt renderer each frame and always sent whole; the
        /// published count says how many of them are live.
        /// </summary>
        private readonly Vector4[] _glows = new Vector4[4];
        //  Reused every frame, so nothing is allocated while a storm runs.
        private readonly List<Strike> _strikes = new List<Strike>();
        /// <summary>
        /// Horizontal positions (x, z) of the known players, rebuilt by KnownPlayers each Tick just
        /// before the schedule reads them.
        /// </summary>
        private readonly List<float2> _players = new List<float2>();

        public string[] ShadersRequired { get; } =
            { BoltShader };

        public LightningModule(LightningConfig cfg, ShaderLibrary shaders, ILog log, SkyModule sky)
        {
            _cfg = cfg;
            _shaders = shaders;
            _log = log;
            _sky = sky;
        }

        public string Name => "Lightning";
        public bool ConfigEnabled => _cfg.Enabled.Value;
        public OwnershipFlags Owns => OwnershipFlags.None;
        /// <summary>
        /// Creates fresh working parts on every enable, so nothing from a previous run is carried
        /// over.
        /// </summary>
        public void Enable()
        {
            _schedule = new StrikeSchedule();
            _bolts = new BoltRenderer(_shaders.Find(BoltShader));
            _thunder = new ThunderSound(_shaders, _log);
            ThunderPatch.Suppress = true;
            _sky.LightningExternal = true;
        }
        /// <summary>
        /// The null checks let Disable run before any Enable; PublishGlows(0) zeroes the shader
        /// array so no glow stays on the terrain.
        /// </summary>
        public void Disable()
        {
            ThunderPatch.Suppress = false;
            _sky.LightningExternal = false;
            PublishGlows(0);
            _bolts?.Destroy();
            _thunder?.Destroy();
            _bolts = null;
            _thunder = null;
        }
        public void ApplyProfile(HardwareTier tier) { }

        public void Tick(in WeatherState s)
        {
            float now = Time.time;
            Camera cam = Camera.main;
            // Outside a world, without a player, under forced weather or with no main camera, all
            // strokes and queued thunder are dropped, the schedule's window is reset and the glows
            // are cleared.
            if (!s.InWorld || !s.HasPlayer || s.Forced || cam == null)
            {
                _bolts.Clear();
                _thunder.Clear();
                _schedule.Reset();
                PublishGlows(0);
                return;
            }

            // With no cloud layer from the sky, the base sits 1500 m over the water level (30 m
            // with no zone system) and is 2000 m thick; water at 30 gives a base of 1530.
            float water = ZoneSystem.instance != null ? ZoneSystem.instance.m_waterLevel : 30f;
            if (!_sky.LightningState(out float baseY, out float thickness))
            {
                baseY = water + 1500f;
                thickness = 2000f;
            }
            WeatherDiagnostics.LightningBaseY = baseY;

            // A requested strike is taken once, then cleared, and drawn at once with three strokes
            // 0.07 s apart; its distance is measured horizontally from the player.
            if (WeatherDiagnostics.LightningStrike is { } ox)
            {
                WeatherDiagnostics.LightningStrike = null;
                Begin(new Strike
                {
                    Kind = (StrikeKind)ox.Item1,
                    X = ox.Item2,
                    Z = ox.Item3,
                    Heading = ox.Item4,
                    Length = ox.Item5,
                    Seed = ox.Item6,
                    Strokes = 3,
                    Gap = 0.07f,
                    Distance = Mathf.Sqrt(
                        (ox.Item2 - s.PlayerX) * (ox.Item2 - s.PlayerX)
                        + (ox.Item3 - s.PlayerZ) * (ox.Item3 - s.PlayerZ)),
                }, now, baseY, thickness, cam);
            }

            KnownPlayers(in s);
            _strikes.Clear();
            // With no override the near boost stays at 1; a diagnostics rate, when set, replaces
            // the weather's lightning strength.
            _schedule.NearBoost = WeatherDiagnostics.LightningNearBoost ?? 1f;
            _schedule.Tick(s.WorldSeed, s.WorldSeconds,
                WeatherDiagnostics.LightningRate ?? s.Lightning,
                s.PlayerX, s.PlayerZ, _players, _strikes);
            // Each strike is reported to the diagnostics hook before it is drawn.
            foreach (var st in _strikes)
            {
                WeatherDiagnostics.RecordStrike?.Invoke(st.Time, (int)st.Kind, st.X, st.Z, st.Seed, st.Distance);
                Begin(st, now, baseY, thickness, cam);
            }

            _bolts.Tick(now);
            PublishGlows(_bolts.Glows(_glows));
            _thunder.Tick(now, cam.transform.position);
        }

        //  Globals, so the terrain gets the array whatever camera renders it.
        private static readonly int GlowId =
            Shader.PropertyToID("_WO_StrikeGlow");
        private static readonly int GlowParamsId =
            Shader.PropertyToID("_WO_StrikeGlowParams");
        /// <summary>
        /// With count 0 the array is zeroed first; otherwise the renderer's values stand. The
        /// params carry the count in x (0 when the switch w is 0.5 or less), the strength, a core
        /// of at least 1 and a dimming clamped to 0..1. The defaults give (count, 4000, 80, 0.05).
        /// </summary>
        private void PublishGlows(int count)
        {
            if (count == 0)
            {
                for (int i = 0; i < _glows.Length; i++)
                {
                    _glows[i] = Vector4.zero;
                }
            }
            Shader.SetGlobalVectorArray(GlowId, _glows);
            Vector4 p = WeatherDiagnostics.LightningGlow
                ?? new Vector4(GlowStrength, GlowCore, GlowDimming, 1f);
            //  w = 0 switches the glow off.
            Shader.SetGlobalVector(GlowParamsId,
                new Vector4(p.w > 0.5f ? count : 0, p.x, Mathf.Max(1f, p.y), Mathf.Clamp01(p.z)));
        }

        //  Every player we know of: the loaded characters, then the others from
        //  the player list.
        private void KnownPlayers(in WeatherState s)
        {
            // Players come from the loaded characters, then from the network list. Nearest takes a
            // minimum, so the same player listed twice changes nothing.
            _players.Clear();
            bool self = false;
            foreach (Player p in Player.GetAllPlayers())
            {
                if (p == null)
                {
                    continue;
                }
                Vector3 at = p.transform.position;
                _players.Add(new float2(at.x, at.z));
                // Records whether the local character was among the loaded ones, so its position
                // from s is added only when it was not.
                self |= p == Player.m_localPlayer;
            }
            //  The local player, if its character was not among them.
            if (!self)
            {
                _players.Add(new float2(s.PlayerX, s.PlayerZ));
            }

            //  And the others who share their position, the local one excepted.
            if (ZNet.instance == null)
            {
                return;
            }
            ZDOID own = Player.m_localPlayer != null
                ? Player.m_localPlayer.GetZDOID()
                : ZDOID.None;
            foreach (ZNet.PlayerInfo info in ZNet.instance.GetPlayerList())
            {
                // Entries that hide their position are skipped, and so is the local character,
                // matched by its ZDOID.
                if (!info.m_publicPosition || info.m_characterID == own)
                {
                    continue;
                }
                _players.Add(new float2(info.m_position.x, info.m_position.z));
            }
        }

        /// <summary>
        /// Samples the solid height from 1800 m and never returns less than the water level. A
        /// seabed at 10 under water at 30 gives 30, so a strike over the sea ends at the surface.
        /// </summary>
        private static float GroundHeight(float x, float z, float baseY)
        {
            ZoneSystem zs = ZoneSystem.instance;
            float water = zs != null ? zs.m_waterLevel : 30f;
            if (zs != null && zs.GetSolidHeight(new Vector3(x, 1800f, z), out float solid, 0))
            {
                return Mathf.Max(solid, water);
            }
            //  No generator loaded: the ground is taken 1000 m below the cloud base.
            WorldGenerator g = WorldGenerator.instance;
            // With no generator either, the ground is placed 1000 m under the given cloud base.
            return g == null ? baseY - 1000f : Mathf.Max(g.GetHeight(x, z), water);
        }


        //  Draws a stroke, places the sound.  A ground stroke with less than
        //  100 m under the cloud base stays in the cloud.
        private void Begin(Strike st, float now, float baseY, float thickness, Camera cam)
        {
            Vector3 listener = cam.transform.position;
            StrikeKind kind = st.Kind;
            float ground = GroundHeight(st.X, st.Z, baseY);
            // With a base of 1530 and ground at 1450 the gap is 80 m, so the ground stroke becomes
            // an in-cloud flash, with the thunder to match.
            if (kind == StrikeKind.Ground && baseY - ground < 100f)
            {
                kind = StrikeKind.InCloud;
            }
            Vector3 at;
            switch (kind)
            {
                case StrikeKind.Ground:
                {
                    var shape = BoltShape.Ground(st.Seed, st.X, st.Z, ground, baseY);
                    // Passes a point 30% of the way from ground to base and a weight of 8 that
                    // falls linearly to 0 at 2000 m (4 at 1000 m). The impact point sits
                    // ImpactHeight above the ground.
                    _bolts.Show(shape, now, st.Strokes, st.Gap,
                        new Vector3(st.X, ground + (baseY - ground) * 0.3f, st.Z),
                        8f * Mathf.Clamp01(1f - st.Distance / 2000f),
                        new Vector3(st.X, ground + ImpactHeight, st.Z),
                        WeatherDiagnostics.LightningImpactPeak ?? ImpactPeak);
                    _sky.FlashClouds(st.X, baseY + 0.25f * thickness, st.Z, 2500f, 1f, st.Strokes, st.Gap, true);
                    at = new Vector3(st.X, ground, st.Z);
                    WeatherDiagnostics.LightningGround++;
                    break;
                }
                case StrikeKind.CloudToCloud:
                {
                    // Laid ImpactHeight under the base along the strike's heading. Its weight is 3
                    // and falls to 0 at 3000 m, and it has no impact point.
                    var shape = BoltShape.CloudToCloud(st.Seed, st.X, baseY - ImpactHeight, st.Z, st.Heading, st.Length);
                    _bolts.Show(shape, now, st.Strokes, st.Gap,
                        new Vector3(st.X, baseY - 100f, st.Z),
                        3f * Mathf.Clamp01(1f - st.Distance / 3000f),
                        Vector3.zero, 0f);
                    _sky.FlashClouds(st.X, baseY + 0.2f * thickness, st.Z, st.Length * 0.5f,
                        0.8f, st.Strokes, st.Gap, true);
                    at = new Vector3(st.X, baseY, st.Z);
                    WeatherDiagnostics.LightningCloudToCloud++;
                    break;
                }
                default:
                    // In-cloud strikes draw no bolt. The seed's low ten bits set the flash radius
                    // between 1500 and 3000, and the next ten bits set its strength between 0.4
                    // and 1; low bits of 1023 give 3000.
                    _sky.FlashClouds(st.X, baseY + 0.4f * thickness, st.Z,
                        1500f + 1500f * ((st.Seed & 1023) / 1023f),
                        0.4f + 0.6f * (((st.Seed >> 10) & 1023) / 1023f),
                        st.Strokes, st.Gap, false);
                    at = new Vector3(st.X, baseY + 0.4f * thickness, st.Z);
                    WeatherDiagnostics.LightningInCloud++;
                    break;
            }

            // Thunder is timed by the camera's straight-line distance to the stroke point, so a
            // strike 3400 m away is due 10 s later; the clip uses the kind after any demotion.
            float heard = Vector3.Distance(listener, at);
            _thunder.Schedule(ThunderCalc.ClipFor(kind, heard), at, heard,
                now + ThunderCalc.Delay(heard), st.Seed);
        }
    }
}
