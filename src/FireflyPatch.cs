using System;
using System.Collections.Generic;
using UnityEngine;

namespace WeatherOverhaul
{
    internal sealed class FireflyPatch
    {
        internal const int Size = 12;
        private const float FlyerShare        = 0.4f;   // fraction of each patch that flies...
        private const float SyncFlyerShare    = 0.6f;   // ...and of a synchronous one

        private const float FlySpeed          = 0.25f;  // m/s, a slow walk
        private const float Wander            = 0.12f;  // direction noise scale
        private const float Hover             = 0.6f;
        private const float Turn              = 0.8f;   // how fast velocity bends towards the wander
        private const float HeightLow         = 0.3f;
        private const float HeightHigh        = 1.8f;
        private const float Wind              = 0.06f;  // m/s drift of the shared wind

        private const float LandSpeed         = 0.2f;
        private const float FlyerBase         = 0.55f;
        private const float SitterBase        = 0.30f;
        private const float BreathPeriod      = 6.0f;   // s
        private const float BreathDepth       = 0.25f;  // full swing of the breath, as a fraction of the base level
        private const float SwellEvery        = 22f;    // s, mean gap between a lone fly's flashes
        private const float SwellLength       = 2.5f;   // s, light-emitting phase of a flash
        private const float SwellShare        = 0.8f;   // how bright a peak reaches, above baseline
        private const float Courtship         = 0.4f;   // chance a flyer courts a sitter it flashes at
        private const float CourtRange        = 6f;
        private const float Relay             = 0.35f;  // chance a fly near a flash echoes it...
        private const float RelayRadius       = 2.5f;
        private const float Landing           = 0.3f;
        private const float Curiosity         = 0.5f;  // how strongly a free fly is drawn to a nearby player
        private const float CuriousAfter      = 4f;    // s. it takes this long before one will look
        private const float CuriousRange      = 10f;   // m, beyond this it ignores the player altogether
        private const float CuriousRadius     = 2.2f;  // m, the ring it orbits at rather than landing on

        private const float ScareRadius       = 2.0f;
        private const float ScareSpeed        = 5.0f;
        private const float FleeSpeed         = 0.6f;
        private const float FleeLift          = 0.25f;

        // The interburst gap is a shifted exponential: nothing under `MinInterburst`, then an
        // exponential tail with mean `MeanExtraInterburst` above it, cut off at `MaxInterburst`.
        private const float MinInterburst     = 11.3f;
        private const float MeanExtraInterburst = 50f;
        private const float MaxInterburst     = 240f;
        private const float OnsetWindow       = 0.55f; // s, how long after its start a flash counts as an onset
        // The refractory rule: for MinInterburst seconds after a burst a fly ignores the others'
        // onsets; after that each onset seen (up to MaxSeen) adds Beta to its charging rate.
        internal const float Beta            = 0.3f;
        internal const int   MaxSeen         = 20;

        // Anchors give the patches somewhere to be. A flyer orbits an anchor, and a sitter may
        // come to rest on its trunk or stem.
        private const float AnchorPull       = 0.6f;  // how strongly a flyer keeps to its tree/bush
        private const float PerchChance      = 0.6f;  // of the landings near an anchor, the share that perch on it

        internal int Flashes, Replies, Bursts, Startles, Blinks, Hops, Courts, Relays, Curious, Perches;

        // Pacing diagnostics: how often a lit, moving fly is climbing.
        internal float ClimbDuringFlash;     // how much climb a lit fly is making
        internal float FlashFrames;          // and over how much light

        // Speed over the whole run, and the single largest step any one fly took.
        internal float SpeedSum;             // m/s, summed per fly per tick
        internal float MaxSpeed;             // m/s, the largest step any one fly took in a tick
        internal int   SpeedSamples;
        internal string MaxSpeedWhat = "";   // how that step happened, to look at next

        // What the patch itself emits, apart from what ends up in the particle buffer.
        internal float MaxLevelRate;    // the largest per-fly per-frame change in brightness
        internal float MaxShownRate;    // and the largest change in the brightness actually written

        public Vector3 Center { get; private set; }
        public bool Synchronous { get; private set; }
        public int Count => _flies.Count;
        internal readonly List<float> BurstStarts = new List<float>();

        internal int AnchorCount => _anchors.Count;

        internal string AnchorKinds
        {
            get
            {
                var kinds = new List<string>();
                foreach (var anchor in _anchors)
                    kinds.Add(anchor.What.ToString());
                return string.Join("+", kinds);
            }
        }

        private readonly List<Fly> _flies = new List<Fly>(Size);
        private float _radius = 4f;
        private readonly List<FireflyAnchor> _anchors = new List<FireflyAnchor>();

        /// How many light onsets were happening just now, for the synchronous firefly's lock.
        public int Onsets
        {
            get
            {
                int n = 0;
                foreach (var fly in _flies)
                    if (!fly.SitterRole && fly.SwellT >= 0f
                        && fly.SwellT < OnsetWindow && fly.Scared <= 0f) n++;
                return n;
            }
        }

        /// Scatters the patch. Seeded positions, not a fixed formation: a grid read as
        /// ornament within a look or two. Interburst() here also gives a synchronous patch
        /// its first phase.
        ///
        /// Anchors are what this COPIES, so a later change to the caller's list does not
        /// reach into the patch.
        public void Place(Vector3 center, bool synchronous, int count, float radius,
                          List<FireflyAnchor> anchors)
        {
            Center = center;
            Synchronous = synchronous;
            _radius = radius;
            _flies.Clear();
            // _lastLevel is keyed by Fly objects, so the old flies have to be dropped here or
            // their entries would stay in the dictionary.
            _lastLevel.Clear();
            _anchors.Clear();
            if (anchors != null) _anchors.AddRange(anchors);
            for (int i = 0; i < _shown.Length; i++) _shown[i] = 0f;

            // Clamping to Size matters because _shown is allocated with Size entries and Write
            // indexes it per fly.
            count = Mathf.Clamp(count, 2, Size);
            // The share is clamped to 1..count-1, so every patch has at least one flyer and one
            // sitter; with 12 flies that is 5 flyers asynchronous (4.8 rounded) and 7 synchronous
            // (7.2 rounded).
            int flyers = Mathf.Clamp(Mathf.RoundToInt(count * (synchronous ? SyncFlyerShare : FlyerShare)), 1, count - 1);
            for (int i = 0; i < count; i++)
            {
                // An asynchronous patch needs sitters as well as flyers: most of the time
                // a firefly sits, and on a mostly-bare ground that is all the player sees.
                bool sitter = i >= flyers;
                var fl = new Fly
                {
                    SitterRole = sitter,
                    Seed = UnityEngine.Random.value * 1000f,
                    Pos = Around(center, _radius, sitter ? 0.1f : 0.3f, sitter ? 0.4f : 1.8f),
                    Mode = sitter ? Mode.Sit : Mode.Fly,
                    ModeTimer = sitter ? UnityEngine.Random.Range(40f, 120f) : UnityEngine.Random.Range(20f, 60f),
                    Breath = UnityEngine.Random.value * Mathf.PI * 2f,
                    BreathRate = (Mathf.PI * 2f / BreathPeriod) * (0.8f + 0.4f * UnityEngine.Random.value),
                    NextSwell = UnityEngine.Random.value * SwellEvery * 2f,
                    // A synchronous fly starts at a random point of its own counter and a
                    // random rate, so the patch does not come up in step.
                    Charge = UnityEngine.Random.value,
                    Rate = 1f / Interburst(),
                    BaseNow = sitter ? SitterBase : FlyerBase,
                };
                fl.Ground = GroundAt(fl.Pos, center.y);

                if (_anchors.Count > 0)
                {
                    fl.Anchor = UnityEngine.Random.Range(0, _anchors.Count);
                    fl.Orbit = UnityEngine.Random.value * Mathf.PI * 2f;
                    fl.OrbitSpeed = UnityEngine.Random.Range(0.15f, 0.3f)
                        * (UnityEngine.Random.value < 0.5f ? -1f : 1f);
                    fl.OrbitOut = UnityEngine.Random.Range(0.4f, 1f);
                    fl.OrbitUp = UnityEngine.Random.value;

                    if (sitter && UnityEngine.Random.value < 0.5f &&
                        Perch(_anchors[fl.Anchor], out var seat))
                        fl.Pos = seat;
                }
                _flies.Add(fl);
            }
        }

        public void Step(float dt, Vector3 player, float playerSpeed, bool attacking, float still, int syncOnsets)
        {
            float t = Time.time;

            // Shared wind: slow, bounded, and common to every fly so the patch drifts as one.
            float heading = Mathf.PerlinNoise(t * 0.004f, 3.1f) * Mathf.PI * 4f;
            var wind = new Vector3(Mathf.Cos(heading), 0f, Mathf.Sin(heading)) * Wind;

            float curious = still > CuriousAfter ? Curiosity : 0f;

            for (int i = 0; i < _flies.Count; i++)
            {
                var fi = _flies[i];
                fi.Breath += fi.BreathRate * dt;

                // Ease towards this fly's own level rather than jumping to it. A fly being
                // chased is allowed to be dimmer.
                fi.Dim = Mathf.MoveTowards(fi.Dim, fi.Scared > 0f ? 0.6f : 1f, 0.4f * dt);

                // Its colour comes up with how close the fly is to sitting rather than
                // flying, so it brightens when it lands instead of jumping.
                fi.BaseNow = Mathf.MoveTowards(fi.BaseNow, fi.Sitting ? SitterBase : FlyerBase, 0.1f * dt);

                fi.Cool -= dt;

                Vector3 fPrePos = fi.Pos;

                // A player that runs into a fly, or attacks next to it, scares it.
                Vector3 away = fi.Pos - player;
                if (away.sqrMagnitude < ScareRadius * ScareRadius && (playerSpeed > ScareSpeed || attacking))
                {
                    if (fi.Scared <= 0f) Startles++;
                    fi.Scared = UnityEngine.Random.Range(4f, 7f);
                    away.y = 0f;
                    // Straight up (zero horizontal distance) has no away direction, so a random
                    // one is used instead of normalizing a zero vector.
                    fi.Vel = (away.sqrMagnitude > 1e-4f ? away.normalized : UnityEngine.Random.onUnitSphere) * FleeSpeed
                             + Vector3.up * FleeLift;
                    Part(fi);
                    fi.Mode = Mode.Fly;
                    // Clearing queued relays and replies keeps a fleeing fly from flashing back or
                    // pairing the moment its fear runs out.
                    fi.RelayAt = fi.ReplyAt = -1f;
                }

                // Flashes, queued relays and replies.
                if (fi.SwellT >= 0f)
                {
                    fi.SwellT += dt;
                    if (fi.SwellT > fi.SwellLen) fi.SwellT = -1f;
                }
                if (fi.RelayAt >= 0f)
                {
                    fi.RelayAt -= dt;
                    // A relay is a short 2 s flash, counted only when the fly could actually start
                    // it.
                    if (fi.RelayAt < 0f && Swell(fi, 2f)) Relays++;
                }
                if (fi.ReplyAt >= 0f)
                {
                    fi.ReplyAt -= dt;
                    if (fi.ReplyAt < 0f)
                    {
                        var caller = fi.Caller;
                        // Pairs only if the caller is still in the air and unclaimed.
                        if (Swell(fi, RelayRadius) && caller != null && caller.Mode == Mode.Fly &&
                            caller.Partner == null && caller.Scared <= 0f)
                        {
                            caller.Partner = fi; fi.Partner = caller;
                            caller.Mode = Mode.Court; caller.CourtTime = UnityEngine.Random.Range(5f, 9f);
                            Replies++; Courts++;
                        }
                        fi.Caller = null;
                    }
                }

                if (Synchronous && !fi.SitterRole && fi.Mode == Mode.Fly)
                {
                    // Rest holds the minimum gap after a burst: while it runs, the others'
                    // onsets do not speed up the charge, and a full charge cannot fire.
                    fi.Rest -= dt;
                    // The onset boost is added only once Rest has run out, and seen onsets are
                    // capped at MaxSeen, so a crowd adds at most 0.3 * 20 = 6 per second on top of
                    // the base rate.
                    fi.Charge += dt * (fi.Rate + (fi.Rest > 0f ? 0f : Beta * Mathf.Min(syncOnsets, MaxSeen)));
                    // A full charge that cannot start a flash (cooling down, already lit or
                    // scared) stays at or above 1 and tries again next tick instead of being lost.
                    if (fi.Charge >= 1f && fi.Rest <= 0f && Swell(fi, RelayRadius))
                    {
                        fi.Charge = 0f;
                        fi.Rest = MinInterburst;
                        fi.Rate = 1f / Interburst();
                        Bursts++;
                        if (Fireflies.Measure) BurstStarts.Add(t);
                    }
                }
                else
                {
                    fi.NextSwell -= dt;
                    if (fi.NextSwell <= 0f)
                    {
                        fi.NextSwell = SwellEvery * UnityEngine.Random.Range(0.5f, 1.5f);
                        if (Swell(fi, SwellLength * UnityEngine.Random.Range(0.7f, 1.3f)))
                        {
                            if (fi.Sitting) Blinks++; else Flashes++;
                        }
                    }
                }

                if (fi.Partner != null)
                {
                    // Find the shortest way round the clock rather than going the long way.
                    float d = Mathf.DeltaAngle(fi.Breath * Mathf.Rad2Deg, fi.Partner.Breath * Mathf.Rad2Deg) * Mathf.Deg2Rad;
                    fi.Breath += d * Mathf.Min(1f, dt * 0.6f);
                }
                Move(fi, dt, t, wind, player, curious);

                if (fi.SwellT >= 0f && !fi.Sitting) { FlashFrames++; if (fi.Vel.y > 0f) ClimbDuringFlash++; }

                if (dt > 0f)
                {
                    float fSpeed = (fi.Pos - fPrePos).magnitude / dt;
                    SpeedSum += fSpeed; SpeedSamples++;
                    if (fSpeed > MaxSpeed) { MaxSpeed = fSpeed; MaxSpeedWhat = $"{fi.Mode} dt {dt:F4}"; }
                }
            }
        }

        private void Move(Fly f, float dt, float t, Vector3 wind, Vector3 player, float curious)
        {
            if (f.Scared > 0f)
            {
                f.Scared -= dt;
                f.Vel *= Mathf.Exp(-0.5f * dt);
                f.Pos += f.Vel * dt;
                // Only a sitter heads down to land once the fear ends; a flyer returns to whatever
                // mode it had.
                if (f.Scared <= 0f && f.SitterRole) { f.Mode = Mode.Land; f.Target = LandingSpot(f, 1.5f); }
                return;
            }

            f.ModeTimer -= dt;

            if (f.Mode == Mode.Sit)
            {
                if (f.ModeTimer <= 0f && f.Partner == null)
                {
                    f.Mode = Mode.Fly;
                    f.Vel = Vector3.up * 0.15f;
                    // Dividing by 0.3 stretches a sitter's flight to about 33 to 83 s, and a
                    // flyer's to about 67 to 200 s.
                    f.ModeTimer = (f.SitterRole ? UnityEngine.Random.Range(10f, 25f) : UnityEngine.Random.Range(20f, 60f)) / 0.3f;
                }
                return;
            }

            if (f.Mode == Mode.Land)
            {
                Vector3 d = f.Target - f.Pos;
                float dist = d.magnitude;
                // Within 4 cm the fly counts as arrived; the approach speed is capped at the
                // remaining distance, so it slows in rather than overshooting.
                if (dist < 0.04f)
                {
                    f.Ground = GroundAt(f.Pos, f.Ground);
                    f.Mode = Mode.Sit;
                    f.Vel = Vector3.zero;
                    f.ModeTimer = f.SitterRole ? UnityEngine.Random.Range(40f, 120f) : UnityEngine.Random.Range(8f, 25f);
                    Hops++;
                }
                else
                {
                    f.Vel = Vector3.Lerp(f.Vel, (d / dist) * Mathf.Min(LandSpeed, dist), Mathf.Min(1f, dt * 1.5f));
                    f.Pos += f.Vel * dt;
                }
                return;
            }

            // A paired flyer does not land until the pair has parted.
            if (f.Mode == Mode.Fly && f.ModeTimer <= 0f && f.Partner == null)
            {
                f.Mode = Mode.Land;
                f.Target = LandingSpot(f, 2f);
                return;
            }

            Vector3 dir;
            if (f.Mode == Mode.Court && f.Partner != null)
            {
                // Hang beside the partner and keep its rhythm.
                Vector3 to = f.Partner.Pos + new Vector3(
                    0.15f * Mathf.Sin(t * 0.7f + f.Seed), Relay + 0.08f * Mathf.Sin(t * 0.9f + f.Seed),
                    0.15f * Mathf.Cos(t * 0.6f + f.Seed)) - f.Pos;
                float reach = Mathf.Max(0.001f, to.magnitude);
                dir = to / reach * Mathf.Min(0.25f, reach * 0.6f);
                // Court time only runs down once within 0.6 m, so a pair that never closes stays
                // paired.
                if (reach < 0.6f)
                {
                    f.CourtTime -= dt;
                    // Cool of 6 s keeps the parted fly from flashing again at once.
                    if (f.CourtTime <= 0f) { Part(f); f.Mode = Mode.Fly; f.Cool = 6f; }
                }
            }
            else
            {
                if (f.Mode == Mode.Court) f.Mode = Mode.Fly;

                // Wander: a noise field, so direction shifts smoothly and never double-backs.
                float a = Mathf.PerlinNoise(f.Pos.x * Wander + f.Seed + t * 0.05f,
                                            f.Pos.z * Wander + t * 0.037f) * Mathf.PI * 4f;
                // Each fly's speed swells and eases on its own slow noise.
                float loop = Mathf.PerlinNoise(t * 0.15f + f.Seed, f.Seed * 0.37f);
                dir = new Vector3(Mathf.Cos(a), 0f, Mathf.Sin(a)) * (FlySpeed * (0.4f + 0.6f * loop * loop * 1.6f))
                      + wind;

                // A flyer leans on its tree or bush, so different shaped zones come out
                // different instead of twelve dots sharing one oval. The wander is still
                // there, so each fly describes its own loop rather than sitting on a point.
                float inAnchor = 0f;
                // The index and collider are both checked every tick because an anchor's collider
                // can be destroyed under the patch.
                if (f.Anchor >= 0 && f.Anchor < _anchors.Count && _anchors[f.Anchor].Collider != null)
                {
                    var an = _anchors[f.Anchor];
                    f.Orbit += f.OrbitSpeed * dt;
                    float ring = an.Radius + f.OrbitOut;
                    // The orbit height tops out at the anchor top plus 0.4 m or 3 m above the
                    // fly's ground, whichever is lower.
                    float canopy = Mathf.Min(an.Top + 0.4f, f.Ground + 3f);
                    Vector3 target = new Vector3(an.Center.x + Mathf.Cos(f.Orbit) * ring,
                        Mathf.Lerp(f.Ground + 0.4f, canopy, f.OrbitUp)
                        + 0.15f * Mathf.Sin(t * 0.4f + f.Seed), an.Center.z + Mathf.Sin(f.Orbit) * ring) - f.Pos;
                    float to = Mathf.Max(0.001f, target.magnitude);
                    inAnchor = AnchorPull;
                    dir = dir * (1f - inAnchor) + (target / to) * Mathf.Min(FlySpeed, to * 0.5f) * inAnchor;
                }
                else if (f.Anchor >= 0)
                {
                    // The tree or bush has gone. Let go, so this fly falls under the
                    // general field again rather than standing on a frozen point.
                    f.Anchor = -1;
                }

                // Curiosity: a fly that is free starts to look at a player who has stood still
                // near it for a while, drifting towards them on a small ring rather than landing
                // on them.
                Vector3 toPlayer = player - f.Pos;
                toPlayer.y = 0f;
                float playerDist = toPlayer.magnitude;
                float interest = 0f; // how much of the free wander this fly gives up
                if (curious > 0f && playerDist < CuriousRange)
                {
                    // Interest ramps up over the last 4 m inside CuriousRange: at 8 m away it is
                    // 0.5 * 0.5 = 0.25, from 6 m in it is the full 0.5.
                    interest = curious * Mathf.Min(1f, (CuriousRange - playerDist) / 4f);
                    // Each fly takes its own angle round the player, so a number of them approach
                    // from different sides instead of converging on one spot.
                    float round = t * Wander + f.Seed;
                    var towards = new Vector3(player.x + Mathf.Cos(round) * CuriousRadius - f.Pos.x, 0f,
                                              player.z + Mathf.Sin(round) * CuriousRadius - f.Pos.z);
                    float reach = Mathf.Max(0.001f, towards.magnitude);
                    dir = dir * (1f - interest) + (towards / reach) * Mathf.Min(FlySpeed, reach * 0.3f) * interest;
                    if (interest > 0.05f && f.ModeTimer > 0f) Curious++;
                }

                // Pull back towards the patch once outside its radius. A curious fly is pulled
                // less, and a fly held by an anchor largely answers the anchor instead.
                var toCentre = Center - f.Pos;
                toCentre.y = 0f;
                float medium = toCentre.magnitude;
                if (medium > _radius)
                    dir += (toCentre / medium) * Mathf.Min(1f, (medium - _radius) / _radius) * FlySpeed * 1.2f
                           * (1f - interest) * (1f - inAnchor);

                // This fly's own ground height, refreshed every second or so rather than each tick.
                if (t >= f.GroundAt)
                {
                    f.Ground = GroundAt(f.Pos, f.Ground);
                    // The refresh time is jittered so the flies do not all query the heightmap on
                    // the same tick.
                    f.GroundAt = t + UnityEngine.Random.Range(0.8f, 1.2f);
                }
                float targetedY = (interest > 0f ? 1.3f : 1.05f) + f.Ground;
                float followY = 0.75f;
                // A fly held by an anchor keeps the anchor's vertical aim instead of the
                // ground-following one.
                if (inAnchor <= 0f)
                {
                    dir.y = (Mathf.PerlinNoise(f.Seed, t * 0.1f + f.Pos.x * LandSpeed) - 0.5f) * 0.3f
                          + Mathf.Clamp((targetedY - f.Pos.y) / followY * 0.15f, -0.3f, 0.3f);
                }

                // A lit fly climbs a little.
                if (f.SwellT >= 0f) dir.y += 0.08f;
            }

            // Velocity eases towards the wanted direction at Turn per second, capped at a full
            // step when dt is large.
            f.Vel = Vector3.Lerp(f.Vel, dir, Mathf.Min(1f, dt * Turn));
            f.Pos += f.Vel * dt;

            // Keep every fly above ground. Rises gently rather than snapping, so nothing pops.
            if (f.Pos.y < f.Ground + 0.05f)
            {
                f.Vel.y = Mathf.Max(f.Vel.y, 0.1f);
                f.Pos.y = Mathf.MoveTowards(f.Pos.y, f.Ground + 0.05f, 0.3f * dt);
            }
        }

        private bool Swell(Fly f, float length)
        {
            // Returns false without changing anything when the fly is lit, cooling or scared;
            // callers count a flash only on true.
            if (f.SwellT >= 0f || f.Cool > 0f || f.Scared > 0f) return false;
            f.SwellT = 0f;
            f.SwellLen = length;
            // The cool-down outlasts the flash by 2 s, so a fly cannot start a new flash straight
            // off the end of the last one.
            f.Cool = length + 2f;

            // Other flies near one that has flashed are more likely to flash themselves.
            foreach (var o in _flies)
            {
                // A fly that is cooling, already lit or already has a relay queued is skipped, so
                // a relay cannot queue twice or fire on top of a flash.
                if (o == f || o.Scared > 0f || o.RelayAt >= 0f || o.SwellT >= 0f || o.Cool > 0f) continue;
                if ((o.Pos - f.Pos).sqrMagnitude < RelayRadius * RelayRadius && UnityEngine.Random.value < Relay)
                    o.RelayAt = UnityEngine.Random.Range(0.4f, 0.9f);
            }

            // A sitter near a flyer that flashes may answer it. Only one sitter is asked per flash.
            if (f.Mode == Mode.Fly && f.Partner == null)
            {
                foreach (var o in _flies)
                {
                    // Only a sitter that is unpaired and not already waiting on a reply is asked;
                    // the break means a flash asks at most one of them.
                    if (!o.Sitting || o.Partner != null || o.ReplyAt >= 0f) continue;
                    if ((o.Pos - f.Pos).sqrMagnitude < CourtRange * CourtRange &&
                        UnityEngine.Random.value < Courtship)
                    {
                        o.ReplyAt = UnityEngine.Random.Range(1.0f, 2.0f);
                        o.Caller = f;
                        break;
                    }
                }
            }
            return true;
        }

        /// <summary>
        /// Clears both sides of the pair, so neither fly is left pointing at a partner that has
        /// moved on.
        /// </summary>
        private static void Part(Fly f) { if (f.Partner != null) f.Partner.Partner = null; f.Partner = null; }

        private static float GroundAt(Vector3 p, float otherwise)
            => Heightmap.GetHeight(p, out float y) ? y : otherwise;

        private Vector3 LandingSpot(Fly f, float radius)
        {
            // Perch sometimes, so the zone also reads as something under a tree or in a bush;
            // otherwise land on the ground.
            if (f.Anchor >= 0 && f.Anchor < _anchors.Count && _anchors[f.Anchor].Collider != null &&
                UnityEngine.Random.value < PerchChance && Perch(_anchors[f.Anchor], out var seat))
            { Perches++; return seat; }
            return GroundSpot(f.Pos, radius);
        }

        /// <summary>A point on its own prop. A bush is sat in its crown by aiming down
        /// through it from above; a trunk is perched by aiming inwards at its axis from
        /// outside, since one straight down through a canopy has nothing to land on until
        /// the ground.</summary>
        private static bool Perch(FireflyAnchor an, out Vector3 on)
        {
            on = Vector3.zero;
            if (an.Collider == null) return false;
            if (an.What == FireflyAnchor.Kind.Tree)
            {
                // From the open: down through the canopy finds only a thin trunk.
                float a = UnityEngine.Random.value * Mathf.PI * 2f;
                float floor = GroundAt(an.Center, an.Center.y);
                float height = floor + UnityEngine.Random.Range(0.4f, Mathf.Max(0.5f, Mathf.Min(3f, an.Top - floor)));
                var from = new Vector3(an.Center.x + Mathf.Cos(a) * (an.Radius + 1.5f), height,
                                       an.Center.z + Mathf.Sin(a) * (an.Radius + 1.5f));
                var ray = new Ray(from, new Vector3(an.Center.x, height, an.Center.z) - from);
                // The ray starts 1.5 m outside the anchor's radius and looks up to 6 m towards the
                // axis; a miss gives no seat.
                if (!an.Collider.Raycast(ray, out var cut, 6f)) return false;
                on = cut.point + cut.normal * 0.04f;
                return true;
            }

            var o = UnityEngine.Random.insideUnitCircle * an.Radius * 0.7f;
            var ray2 = new Ray(new Vector3(an.Center.x + o.x, an.Top + 1f, an.Center.z + o.y), Vector3.down);
            // The downward ray starts 1 m above the top and reaches 6 m, so a crown deeper than
            // that gives no seat.
            if (!an.Collider.Raycast(ray2, out var b, 6f)) return false;
            // A hair off the leaves, so the firefly's own glow does not land inside
            // the very surface it is meant to cling to.
            on = b.point + b.normal * 0.04f;
            return true;
        }

        private static Vector3 GroundSpot(Vector3 near, float radius)
        {
            var o = UnityEngine.Random.insideUnitCircle * radius;
            var p = new Vector3(near.x + o.x, near.y, near.z + o.y);
            // Without a height sample the spot goes 1 m below the fly, then 0.1 m to Relay (0.35
            // m) above that.
            p.y = (Heightmap.GetHeight(p, out float y) ? y : near.y - 1f) + UnityEngine.Random.Range(0.1f, Relay);
            return p;
        }

        private static Vector3 Around(Vector3 center, float radius, float low, float high)
        {
            var o = UnityEngine.Random.insideUnitCircle * radius;
            var p = new Vector3(center.x + o.x, center.y, center.z + o.y);
            float ground = Heightmap.GetHeight(p, out float y) ? y : center.y;
            p.y = ground + UnityEngine.Random.Range(low, high);
            return p;
        }

        // The interburst gap: exponential above a `MinInterburst` floor, capped at `MaxInterburst`.
        private static float Interburst() => Mathf.Min(MaxInterburst,
            MinInterburst - MeanExtraInterburst * Mathf.Log(1f - UnityEngine.Random.value * 0.999f));

        /// <summary>
        /// Overwrites the first <c>Count</c> particles of a system's buffer, one per fly.
        /// Unlit flies are dark rather than translucent so additive blending cannot light
        /// them up. Reports where the first flyer is and how bright, for a light to follow.
        /// </summary>
        public void Write(ParticleSystem.Particle[] buffer, Color32 colour,
                          float size, float presence, bool additive,
                          out Vector3 lightAt, out float lightLevel)
        {
            lightAt = Center; lightLevel = 0f;
            bool taken = false;
            for (int i = 0; i < _flies.Count; i++)
            {
                var f = _flies[i];
                float level = Level(f);
                float presentLevel = level * presence;
                if (Time.deltaTime > 0f)
                    MaxShownRate = Mathf.Max(MaxShownRate,
                        Mathf.Abs(presentLevel - _shown[i]) / Time.deltaTime);
                _shown[i] = presentLevel;

                // The light follows the first flyer in list order; with no flyer it stays at
                // Center with level zero.
                if (!f.SitterRole && !taken)
                {
                    taken = true; lightAt = f.Pos; lightLevel = presence * level;
                }

                // With additive blending alpha stays full and the colour itself carries the level;
                // otherwise the level goes into alpha.
                byte a = additive ? (byte)255 : (byte)(presentLevel * 255f);
                buffer[i].position = f.Pos;
                buffer[i].velocity = Vector3.zero;
                buffer[i].startSize = size;
                buffer[i].startColor = new Color32(
                    (byte)(colour.r * presentLevel), (byte)(colour.g * presentLevel), (byte)(colour.b * presentLevel), a);
                // The long lifetime keeps the particle system from expiring a fly's particle while
                // it is being written each frame.
                buffer[i].startLifetime = 10000f;
                buffer[i].remainingLifetime = 10000f;
            }
        }

        /// <summary>
        /// The largest per-fly per-frame change in brightness. The breath is a sine
        /// over six seconds and a flash ramps over 2.5 s, so no legitimate input can
        /// exceed a small multiple of 1/2.5 per second. Anything an order of magnitude
        /// above that is an individual fly's flicker.
        /// </summary>
        internal void TrackLevels(float dt)
        {
            if (dt <= 0f) return;
            foreach (var f in _flies)
            {
                float now = Level(f);
                // A fly's first sample only records a level, since there is nothing to compare it
                // with yet.
                if (_lastLevel.TryGetValue(f, out float was))
                    MaxLevelRate = Mathf.Max(MaxLevelRate, Mathf.Abs(now - was) / dt);
                _lastLevel[f] = now;
            }
        }

        private readonly Dictionary<Fly, float> _lastLevel = new Dictionary<Fly, float>();
        private readonly float[] _shown = new float[Size];

        // How bright one is, as a fraction of its own strength: a breathing base level
        // with a flash that swells and fades on top of it.
        private static float Level(Fly f)
        {
            // With BreathDepth 0.25 the breath swings the base between 0.75 and 1.0 of BaseNow,
            // times Dim.
            float baseLevel = f.BaseNow * (1f - BreathDepth * 0.5f + BreathDepth * 0.5f * Mathf.Sin(f.Breath)) * f.Dim;
            float flash = 0f;
            if (f.SwellT >= 0f)
            {
                // Sin squared over the flash length rises from and falls back to zero, so a flash
                // starts and ends without a step.
                float p = Mathf.Sin(Mathf.PI * Mathf.Clamp01(f.SwellT / f.SwellLen));
                flash = p * p;
            }
            // A flash lifts the level a share of the way from the base to full; at a base of 0.5
            // the peak is 0.5 + 0.5 * 0.8 = 0.9.
            return Mathf.Clamp01(baseLevel + (1f - baseLevel) * SwellShare * flash);
        }

        private sealed class Fly
        {
            public Vector3 Pos;
            public Vector3 Vel;
            public Vector3 Target;
            public Mode Mode;
            public bool SitterRole;
            public float Seed;
            public float ModeTimer;
            public float Breath;
            public float BreathRate;
            public float NextSwell;
            public float Cool;
            public float Scared;
            public float CourtTime;
            public Fly Caller;
            public Fly Partner;
            public float Charge;
            public float Rate;
            public float Rest;
            public float Ground;
            public float GroundAt;
            public float BaseNow;
            public float Orbit;
            public float OrbitSpeed;
            public float OrbitOut;
            public float OrbitUp;
            public float Dim = 1f;
            public float SwellT = -1f;
            public float SwellLen = 1f;
            public float RelayAt = -1f;
            public float ReplyAt = -1f;
            public int Anchor = -1;

            public bool Sitting => Mode == Mode.Sit;
        }

        private enum Mode
        {
            Fly,
            Sit,
            Land,
            Court,
        }
    }
}
