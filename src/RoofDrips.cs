using System;
using System.Collections.Generic;
using UnityEngine;

namespace WeatherOverhaul
{
     //Roof water.
     //
     //Rain that has met a roof comes off it: drops form at the eaves and fall to the ground
     //below, with a few droplets thrown up where they land. How much falls follows the rain,
     //rising while it falls and fading away after it stops.
     //
     //The lips are found from the eaves ShelterMap reports, a few raycasts each, spread over
     //ticks and looked for again at most once a second.
     internal sealed class RoofDrips : IDisposable
     {
          /// <summary>
          /// Counts every particle alive, splash droplets as well as drops.
          /// </summary>
          public int Live => system.particleCount;
          /// <summary>
          /// Lips of the last finished look; a look in progress does not count until it is swapped
          /// in.
          /// </summary>
          public int LipCount => lips.Count;

          //How much the roof it forms under is shedding right now: 0-1.
          public float Runoff => runoff;

          internal const string RootName = "WeatherOverhaul roof drips";
          //Lips found per look.
          internal const int MaxLips = 64;
          //Drops falling together, splashes included.
          internal const int MaxLive = 260;
          /// <summary>
          /// Eaves are asked for within this many metres of the camera, measured flat.
          /// </summary>
          internal const float Radius = 24f;
          //Drops a second for one lip that is wet, before runoff.
          internal const float RatePerLip = 1.2f;
          //Seconds to wet up, and the time constant of the fade once the rain stops.
          internal const float RunoffRise = 3f, RunoffFall = 10f;
          //Candidate eaves the map is asked about, raycasts a tick may spend on finding lips, and
          //steps a walk down a roof may take.
          private const int Candidates = 160, RaysPerTick = 32, WalkSteps = 40;
          //Seconds two looks are kept apart.
          private const float LookSeconds = 1f;
          /// <summary>
          /// Step is one stride of the walk down a roof, and MinRoof the depth of roof wanted
          /// inside a lip. Spread is at once the sideways scatter of a drop, the height band of
          /// most probes and the shortest fall shown.
          /// </summary>
          private const float Step = 0.15f, Spacing = 0.45f, Spread = 0.3f, MinRoof = 0.6f;

          private readonly GameObject root;
          private readonly ParticleSystem system;
          private readonly Material material;
          private readonly Mesh quad;
          private readonly int builtMask, fallMask;
          private readonly List<ShelterMap.Eave> eaves = new List<ShelterMap.Eave>();
          /// <summary>
          /// Index of the next eave to examine. Reaching eaves.Count means the current look is
          /// done.
          /// </summary>
          private int next;
          /// <summary>
          /// Raycasts spent this tick, reset at the start of Tick.
          /// </summary>
          private int rays;
          /// <summary>
          /// Fractional drops carried from tick to tick, so a low rate still emits now and then.
          /// </summary>
          private float owed;
          private float clock;
          /// <summary>
          /// Minus infinity so the very first Find starts a look at once.
          /// </summary>
          private float looked = float.NegativeInfinity;
          private float runoff;
          /// <summary>
          /// lips is what drips now and finding is the look in progress; the two lists are swapped
          /// when a look ends.
          /// </summary>
          private List<Lip> lips = new List<Lip>(), finding = new List<Lip>();
          /// <summary>
          /// When each drop reaches the ground, and where, so its splash can be thrown then.
          /// </summary>
          private readonly List<(float at, Vector3 where)> landings = new List<(float, Vector3)>();
          private static readonly int VelocityId = Shader.PropertyToID("_WO_RainVelocity");
          private static readonly int DropClampId = Shader.PropertyToID("_WO_DropClamp");
          //Position, colour and velocity per particle; the rest is constant.
          private static readonly List<ParticleSystemVertexStream> Streams =
               new List<ParticleSystemVertexStream>
          {
               ParticleSystemVertexStream.Position,
               ParticleSystemVertexStream.Color,
               ParticleSystemVertexStream.Velocity,
          };

          private struct Lip
          {
               /// <summary>
               /// Out is the unit, level, downhill direction off the lip, and Along the level
               /// direction across it.
               /// </summary>
               public Vector3 Point, Out, Along;
               //Metres of fall below the lip, from the raycast that found it.
               public float Drop;
          }

          public RoofDrips(Shader streaks, int builtMask, int fallMask)
          {
               this.builtMask = builtMask;
               this.fallMask = fallMask;
               // Thrown before anything is created, so a failed construction leaves nothing to
               // destroy.
               if (!streaks || !streaks.isSupported) throw new InvalidOperationException("RoofDrips shader unsupported");

               root = new GameObject(RootName);
               material = new Material(streaks) { name = RootName };
               material.EnableKeyword("WO_OWN_VELOCITY");
               material.SetVector(DropClampId, new Vector4(1.25f, 0.012f));
               material.SetVector(VelocityId, new Vector4(0f, -4f, 0f, 0f));
               material.SetFloat("_Shutter", 0.04f);
               //Every drop is drawn in full.
               material.SetFloat("_Opacity", 1f);

               quad = new Mesh
               {
                    name = "WeatherOverhaul drip quad",
                    vertices = new[]
                    {
                         new Vector3(-0.5f, -0.5f, 0f), new Vector3(0.5f, -0.5f, 0f), new Vector3(0.5f, 0.5f, 0f), new Vector3(-0.5f, 0.5f, 0f),
                    },
                    uv = new[] { new Vector2(0f, 0f), new Vector2(1f, 0f), new Vector2(1f, 1f), new Vector2(0f, 1f) },
                    triangles = new[] { 0, 1, 2, 0, 2, 3 },
               };
               quad.RecalculateBounds();

               system = root.AddComponent<ParticleSystem>();
               // Kept stopped while it is set up; Play at the end starts it.
               system.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
               var main = system.main;
               main.loop = true;
               main.playOnAwake = false;
               main.simulationSpace = ParticleSystemSimulationSpace.World;
               // Drops keep falling off screen, so they stay in step with the landings timed on
               // clock.
               main.cullingMode = ParticleSystemCullingMode.AlwaysSimulate;
               main.maxParticles = MaxLive;
               // Drops start at rest under full Physics.gravity, which is what the lifetime set in
               // Tick assumes.
               main.startSpeed = 0f;
               main.gravityModifier = 1f;
               main.startLifetime = 1f;
               main.startSize = 0.014f;
               var emission = system.emission;
               // Every particle comes from Emit in Tick or Splash.
               emission.enabled = false;
               var shape = system.shape;
               shape.enabled = false;
               //No collision module: ours lands where the raycast said.
               var collision = system.collision;
               collision.enabled = false;

               var rend = root.GetComponent<ParticleSystemRenderer>();
               rend.sharedMaterial = material;
               rend.renderMode = ParticleSystemRenderMode.Mesh;
               rend.mesh = quad;
               rend.alignment = ParticleSystemRenderSpace.World;
               rend.enableGPUInstancing = true;
               rend.SetActiveVertexStreams(Streams);
               rend.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
               rend.receiveShadows = false;
               rend.minParticleSize = 0f;
               rend.maxParticleSize = 1f;

               system.Play(false);
          }

          //Once a tick. rain is the weather's own falling amount.
          public void Tick(Vector3 camera, ShelterMap map, float rain, float dt)
          {
               // Time is kept by summing dt; landings and looks are timed on this clock.
               clock += dt;
               rays = 0;

               //Landings first: a drop whose time is up has been falling for its whole lifetime
               //already.
               Splash();
               // Finding runs before emitting. The emit probes are then counted after the lip
               // search, so they never eat into this tick's RaysPerTick.
               Find(camera, map);

               //Runoff tracks the rain: up towards it while it falls, exponentially down once it
               //has stopped.
               rain = Mathf.Clamp01(rain);
               // Rising at 1/RunoffRise a second, runoff goes from 0 to 1 in 3 s. Falling, it
               // keeps 37% after 10 s.
               runoff = rain > runoff
                    ? Mathf.MoveTowards(runoff, rain, dt / RunoffRise)
                    : runoff * Mathf.Exp(-dt / RunoffFall);
               // Without this the exponential never reaches 0. From 1 it falls below 0.03 in about
               // 35 s.
               if (runoff < 0.03f && rain <= 0f) runoff = 0f;

               // Drops owed are dropped here, so lips coming back do not bring a burst with them.
               if (lips.Count == 0 || runoff <= 0f) { owed = 0f; return; }

               // For example, 64 lips at full runoff owe 76.8 drops a second, 1.28 a tick at 60
               // per second.
               owed += lips.Count * RatePerLip * runoff * dt;
               var p = new ParticleSystem.EmitParams { velocity = Vector3.zero };
               // Floored at 1 so the lifetime stays finite when gravity is zero or points up. At H
               // = 3 m and g = 9.81 a drop lives 0.78 s.
               float g = Mathf.Max(1f, -Physics.gravity.y);
               while (owed >= 1f)
               {
                    owed -= 1f;
                    // At the cap the rest of the debt is forgiven rather than kept for later.
                    if (system.particleCount >= MaxLive) { owed = 0f; return; }

                    var lip = lips[UnityEngine.Random.Range(0, lips.Count)];
                    var from = lip.Point + lip.Along * UnityEngine.Random.Range(-Spread, Spread);
                    //Probe just within the lip: where there is no roof, there is no drop.
                    if (!Top(from - lip.Out * 0.1f, 0.35f, 0.25f, out RaycastHit hit)) continue;

                    p.position = from;
                    //sqrt(2H/g) is the time the drop takes to reach the ground.
                    p.startLifetime = Mathf.Sqrt(2f * lip.Drop / g);
                    // Red carries a random 0-1 for each drop and alpha a random strength; this
                    // colour is not a tint.
                    p.startColor = new Color(UnityEngine.Random.value, 0f, 0f,
                         UnityEngine.Random.Range(0.6f, 1f));
                    p.startSize = UnityEngine.Random.Range(0.016f, 0.026f);
                    system.Emit(p, 1);
                    // Beyond 400 pending landings a drop still falls, but it makes no splash.
                    if (landings.Count < 400)
                         landings.Add((clock + p.startLifetime, from + Vector3.down * lip.Drop));
               }
          }

          private void Find(Vector3 camera, ShelterMap map)
          {
               // Only when a look has ended, and no sooner than LookSeconds after the last, are
               // its lips put live and a new look begun. Drops keep coming from the old lips
               // meanwhile.
               if (next >= eaves.Count)
               {
                    if (clock - looked < LookSeconds) return;
                    looked = clock;
                    (lips, finding) = (finding, lips);
                    finding.Clear();
                    map.Eaves(camera, Radius, eaves, Candidates);
                    next = 0;
                    // With no eaves the lips just put live are emptied, so dripping stops now.
                    if (eaves.Count == 0) { lips.Clear(); return; }
               }

               // A look may span many ticks. It resumes at next until the rays, the eaves or the
               // room for lips run out.
               while (next < eaves.Count && rays < RaysPerTick && finding.Count < MaxLips)
               {
                    if (FindLip(eaves[next], out var lip))
                    {
                         //Overlapping shelters report the same eave, and a lip found twice would
                         //pour every drop of it double.
                         bool dup = false;
                         // Lips closer than 0.45 m count as the same one.
                         foreach (var old in finding) dup |= (old.Point - lip.Point).sqrMagnitude < 0.45f * 0.45f;
                         if (!dup) finding.Add(lip);
                    }
                    next++;
               }

               // With all the room taken the look ends now, so it can be put live.
               if (finding.Count >= MaxLips) next = eaves.Count;
          }

          private bool Top(Vector3 at, float above, float below, out RaycastHit hit)
          {
               rays++;
               // The ray covers only surfaces from below under at up to above over it.
               return Physics.Raycast(
                    at + Vector3.up * above, Vector3.down, out hit, above + below, builtMask, QueryTriggerInteraction.Ignore)
                    && hit.normal.y > 0.5f;  //steeper than 60 deg and it is a wall, not a roof
          }

          //The surface's own falling direction, else the given one.
          private static Vector3 Downhill(Vector3 normal, Vector3 open)
          {
               var down = new Vector3(normal.x, 0f, normal.z);
               // A normal.y above 0.97, a slope under about 14°, counts as flat and keeps the
               // given direction. The length check guards the normalise.
               return normal.y <= 0.97f && down.sqrMagnitude >= 1e-6f ? down.normalized : open;
          }

          private bool FindLip(ShelterMap.Eave e, out Lip lip)
          {
               lip = default;
               // Starts 0.375 m inside the eave, half a 0.75 m square, which is the middle of the
               // built square. It looks from 0.3 m above down to 0.6 m below.
               if (!Top(e.Point - e.Out * 0.375f, Spread, MinRoof, out var hit)) return false;

               var at = hit.point;
               var fall = Downhill(hit.normal, e.Out);

               //Down the slope a step at a time until the roof ends; no end in reach, no lip.
               for (int i = 0; ; i++)
               {
                    // 40 steps of 0.15 m: a roof longer than 6 m down its slope gives no lip.
                    if (i == WalkSteps) return false;
                    if (!Top(at + fall * Step, Spread, Spread, out var next)) break;
                    if (next.point.y > at.y + 0.05f) return false;  //the roof rises again: a ridge, not an eave
                    at = next.point;
                    fall = Downhill(next.normal, fall);
               }

               //The lip itself: halve the last step three times to find where the roof ends.
               var prev = at;
               // Three halvings fix the edge to within 0.15/8, about 2 cm. at keeps the farthest
               // point still on the roof.
               float low = 0f, high = Step;
               for (int k = 0; k < 3; k++)
               {
                    float mid = (low + high) * 0.5f;
                    if (Top(prev + fall * mid, Spread, Spread, out var test) && test.point.y <= prev.y + 0.05f)
                    {
                         low = mid;
                         at = test.point;
                    }
                    else high = mid;
               }

               //The roof must carry on behind the lip without falling away below it.
               if (!Top(at - fall * MinRoof, 1f, Spread, out var under) || under.point.y < at.y - 0.05f) return false;

               //A few centimetres out past the lip and below it.
               var point = at + fall * 0.03f + Vector3.down * 0.03f;
               // This ray does not go through Top, so it is counted by hand.
               rays++;
               // A miss counts as the full 12 m, the same as ShelterMap.MaxDrop.
               float drop = Physics.Raycast(point, Vector3.down, out var ground, 12f, fallMask, QueryTriggerInteraction.Ignore)
                    ? ground.distance : 12f;
               //Too short a fall to show.
               if (drop < Spread) return false;

               lip = new Lip
               {
                    Point = point,
                    Out = fall,
                    Along = new Vector3(-fall.z, 0f, fall.x),
                    Drop = drop,
               };
               return true;
          }

          //A few droplets thrown up where each drip landed.
          private void Splash()
          {
               // Backwards, so RemoveAt does not skip the entry after a removed one.
               for (int i = landings.Count - 1; i >= 0; i--)
               {
                    if (landings[i].at > clock) continue;
                    var at = landings[i].where;
                    landings.RemoveAt(i);
                    // A landing is used up even when the cap leaves no room for its droplets.
                    for (int k = 0; k < 3 && system.particleCount < MaxLive; k++)
                    {
                         var p = new ParticleSystem.EmitParams
                         {
                              position = at + Vector3.up * 0.02f,
                              velocity = new Vector3(
                                   UnityEngine.Random.Range(-0.7f, 0.7f),
                                   UnityEngine.Random.Range(1.3f, 2.4f),
                                   UnityEngine.Random.Range(-0.7f, 0.7f)),
                              startLifetime = UnityEngine.Random.Range(0.22f, 0.34f),
                              startColor = new Color(
                                   UnityEngine.Random.value, 0f, 0f,
                                   UnityEngine.Random.Range(0.5f, 0.9f)),
                              startSize = UnityEngine.Random.Range(0.007f, 0.011f),
                         };
                         system.Emit(p, 1);
                    }
               }
          }

          public void Dispose()
          {
               if (root)
               {
                    // Deactivated first so it stops drawing at once, since Destroy only takes
                    // effect later. Outside play mode Destroy is not allowed, hence
                    // DestroyImmediate.
                    root.SetActive(false);
                    if (Application.isPlaying) UnityEngine.Object.Destroy(root);
                    else UnityEngine.Object.DestroyImmediate(root);
               }
               if (material)
               {
                    if (Application.isPlaying) UnityEngine.Object.Destroy(material);
                    else UnityEngine.Object.DestroyImmediate(material);
               }
               if (quad)
               {
                    if (Application.isPlaying) UnityEngine.Object.Destroy(quad);
                    else UnityEngine.Object.DestroyImmediate(quad);
               }
          }
     }
}
