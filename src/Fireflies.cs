using System.Collections.Generic;
using BepInEx.Configuration;
using UnityEngine;

namespace WeatherOverhaul;

// Fireflies on dry nights in the Meadows, the Black Forest and the Plains: the game's own firefly
// particles (taken from the BigRockClearing location), placed in patches around the player near bushes,
// trees and rocks, green in the Meadows and amber on the Plains, each swarm with a small point light of
// its own. Patches fade in where they are placed, fade out with distance and are dropped once far away.
// The motion of a patch is in FireflyPatch.cs.
internal static class Fireflies
{
    const string Location = "BigRockClearing";
    const string SwarmPath = "Fireflies/FireFlies/Particle System";
    // Meadows, Black Forest and Plains only.
    const Heightmap.Biome Biomes = Heightmap.Biome.Meadows | Heightmap.Biome.BlackForest | Heightmap.Biome.Plains;
    const float Near = 10f, Far = 30f;                  // patches around you while standing still
    const float AheadNear = 24f, AheadFar = 48f, AheadCone = 50f;  // half-angle; up to 48 m ahead the way you move
    const float MovingSpeed = 1.5f;                     // faster than this counts as moving
    const float FadeFrom = 50f, Leave = 58f, Gone = 90f; // fades out beyond FadeFrom, dropped past Leave once faded, dropped at once past Gone
    const float PatchFade = 3f;                          // seconds for a patch to fade in or out
    const int Candidates = 6;                            // placement tries near the player, keep the densest
    const float AnchorSearch = 8f;                       // and for a bush, tree or rock near it
    const int MaxAnchors = 3;                            // where a patch reads as its bush or tree or rock
    const float FadeSeconds = 6f;
    const float SyncRange = 30f;
    static bool _on, _failed;
    static ZoneSystem.ZoneLocation _location;
    static GameObject _template, _root;

    internal const string GlowShader = "Hidden/WeatherOverhaul/FireflyGlow";
    const float Brightness = 3f;                          // multiplier on the glow material's tint
    static Shader _glowShader;                            // handed in at Start
    static bool _glowLooked;
    static float _presence;                               // 0 by day, 1 on a dry night
    static ILog _log;                                     // written once in Start
    internal static bool Measure;                         // switches the patches' level tracking on
    internal static Vector3? TestThreat;                  // test override; null in the game
    internal static float TestThreatSpeed;
    internal static Vector3? TestMoving;
    static float _still;
    internal static float MaxLightSpeed;                  // measured only: the farthest a swarm's light jumped in a frame, metres per second
    static float _around;
    static float _aroundAt;
    static Vector3 _aroundEye;
    static int _count = 15;                                // patches at most, as set in the config
    static readonly int AnchorMask = LayerMask.GetMask("Default", "static_solid", "Default_small");
    static readonly Collider[] Found = new Collider[48];
    static readonly List<FireflyAnchor> Anchors = new List<FireflyAnchor>();
    static readonly int SolidMask = LayerMask.GetMask("Default", "static_solid", "Default_small", "piece", "vehicle");
    static readonly Color MeadowsMote = new Color(0.35f, 1f, 0.25f);
    static readonly Color MeadowsLight = new Color(0.55f, 1f, 0.45f);
    static readonly Color PlainsMote = new Color(1f, 0.8f, 0.15f);
    static readonly Color PlainsLight = new Color(1f, 0.85f, 0.45f);

    static readonly List<Swarm> Swarms = new List<Swarm>();

    internal static IEnumerable<KeyValuePair<Vector3, float>> PatchFades
    {
        get
        {
            foreach (Swarm s in Swarms)
                if (s.Placed) yield return new KeyValuePair<Vector3, float>(s.Patch.Center, s.Fade);
        }
    }

    internal static int Placed
    {
        get
        {
            int placed = 0;
            foreach (Swarm s in Swarms) if (s.Placed) placed++;
            return placed;
        }
    }

    internal static float Presence => _presence;

    internal static IEnumerable<FireflyPatch> Patches
    {
        get
        {
            foreach (Swarm s in Swarms)
                if (s.Placed) yield return s.Patch;
        }
    }

    sealed class Swarm
    {
        public GameObject Go;
        public ParticleSystem Particles;
        public Light Light;
        public float Intensity, Size;
        public Color GameMote, GameLight;
        public Color32 Mote;               // the particles' tint; white while the glow material carries the colour
        public Material Glow;
        public bool Placed;
        public float Fade;                 // fades in after placing
        public readonly FireflyPatch Patch = new FireflyPatch();
        public readonly ParticleSystem.Particle[] Buffer = new ParticleSystem.Particle[12];
    }

    public static void Start(ILog log, Shader glow)
    {
        _log = log; _glowShader = glow; _glowLooked = false;
        _on = true;
    }

    public static void Tick(int patches)
    {
        if (!_on) return;
        _count = patches;
        Camera cam = Camera.main;
        Player player = Player.m_localPlayer;
        if (cam == null || player == null || EnvMan.instance == null || ZoneSystem.instance == null) { Hide(); return; }

        // the game's night, no rain, out under the sky, and in a biome that has them
        bool dry = EnvMan.IsNight() && !EnvMan.IsWet() && !player.InInterior()
            && (EnvMan.instance.GetCurrentBiome() & Biomes) != 0;
        // At FadeSeconds 6 the presence takes 6 s to go from 0 to 1 at dusk or back to 0 when it
        // rains.
        _presence = Mathf.MoveTowards(_presence, dry ? 1f : 0f, Time.deltaTime / FadeSeconds);
        if (_presence <= 0f) { Hide(); return; }

        if (!Ensure()) return;                                   // the game's fireflies are gone; a changed game quietly gets none
        _root.SetActive(true);
        // Clamped to 1 to 64 here, whatever the config range allows.
        int want = Mathf.Clamp(_count, 1, 64);                   // the most this mod will ever run
        while (Swarms.Count < want) Swarms.Add(Make());
        while (Swarms.Count > want)                              // a lower setting takes the spares back down
        {
            Swarm gone = Swarms[Swarms.Count - 1];
            Object.Destroy(gone.Go);
            if (gone.Glow != null) Object.Destroy(gone.Glow);
            Swarms.RemoveAt(Swarms.Count - 1);
        }
        Vector3 eye = cam.transform.position, moving = TestMoving ?? (TestThreat != null ? Vector3.zero : player.GetVelocity()); moving.y = 0f;
        // how many patches belong here: the density around you, or 25 m ahead while moving; at most one
        // new patch is placed a frame
        int wanted = Mathf.RoundToInt(want * AroundDensity(moving.magnitude > MovingSpeed ? eye + moving.normalized * 25f : eye));
        int live = 0;
        foreach (Swarm s in Swarms) if (s.Placed) live++;
        // Counted before the fade pass, so patches dropped below in this same frame cannot be
        // replaced until the next one.
        bool framed = live >= wanted;
        foreach (Swarm s in Swarms)
        {
            if (s.Placed)
            {
                Vector3 away = s.Patch.Center - eye; away.y = 0f;
                float d = away.magnitude;
                // With PatchFade 3 a patch takes 3 s to fade fully in or out; it fades in from 0
                // after Place and turns back up if the player comes within FadeFrom again.
                s.Fade = Mathf.MoveTowards(s.Fade, d > FadeFrom ? 0f : 1f, Time.deltaTime / PatchFade);
                // Dropped only once fully faded between Leave and Gone, so a patch never pops out
                // in view; past Gone it goes at once whatever its fade.
                if (d > Gone || (d > Leave && s.Fade <= 0f)) { s.Placed = false; s.Go.SetActive(false); }
            }
            // framed is also set when enough patches are already up, so at most one Place call,
            // and its raycasts, runs per frame; without it a whole empty set of swarms would place
            // in a single frame.
            if (!s.Placed && !framed && live < wanted && Place(s, eye, moving)) { framed = true; live++; }
        }

        // what the swarms react to: the player (or a test stand-in), how fast it goes, whether it attacks
        // and how long it has been still
        Vector3 threat = TestThreat ?? player.transform.position + Vector3.up;
        float threatSpeed = TestThreat != null ? TestThreatSpeed : player.GetVelocity().magnitude;
        bool charging = TestThreat == null && player.InAttack();
        // The still timer resets on any speed of 0.3 m/s or more, so a brief step starts it over.
        _still = threatSpeed < 0.3f ? _still + Time.deltaTime : 0f;
        // Capped at 0.1 s so a hitch or a load does not throw the swarms' motion a long way in one
        // step.
        float dt = Mathf.Min(Time.deltaTime, 0.1f);
        foreach (Swarm s in Swarms)
        {
            if (!s.Placed) continue;
            // Only synchronous patches add up flashes, and only those within SyncRange of this one
            // (squared distances compared, 900).
            int chorus = 0;                                      // flashes of the synchronous patches in range, this one included
            if (s.Patch.Synchronous)
            {
                foreach (Swarm other in Swarms)
                    if (other.Placed && other.Patch.Synchronous && (other.Patch.Center - s.Patch.Center).sqrMagnitude < SyncRange * SyncRange)
                        chorus += other.Patch.Onsets;
            }
            s.Patch.Step(dt, threat, threatSpeed, charging, _still, chorus);
            if (Measure) s.Patch.TrackLevels(dt);
        }
        foreach (Swarm s in Swarms)
        {
            if (!s.Placed) continue;
            // Visibility is the night presence times the patch's own fade, so either one at 0
            // hides the motes.
            s.Patch.Write(s.Buffer, s.Mote, s.Size, _presence * s.Fade, s.Glow != null, out Vector3 lightPos, out float brightness);
            s.Particles.SetParticles(s.Buffer, s.Patch.Count);
            if (s.Light != null)
            {
                // Read before the light is moved, so this is the distance from last frame's light
                // position to this one's.
                if (dt > 0f) MaxLightSpeed = Mathf.Max(MaxLightSpeed, (lightPos - s.Go.transform.position).magnitude / dt);
                s.Go.transform.position = lightPos;
                s.Light.intensity = s.Intensity * brightness;
            }
        }
    }

    // Where a patch may go: Candidates points around the player - anywhere around while standing, in a
    // cone ahead while moving - on dry land in one of their biomes and not inside anything solid, the
    // densest one kept. The patch then moves onto the nearest bush, tree or rock if there is one.
    static bool Place(Swarm s, Vector3 eye, Vector3 moving)
    {
        bool ahead = moving.magnitude > MovingSpeed;
        float heading = ahead ? Mathf.Atan2(moving.z, moving.x) : 0f;
        Vector3 best = Vector3.zero;
        float deep = 0f;
        Heightmap.Biome biome = Heightmap.Biome.None;
        for (int i = 0; i < Candidates; i++)
        {
            float bearing = ahead ? heading + Random.Range(-AheadCone, AheadCone) * Mathf.Deg2Rad : Random.value * Mathf.PI * 2f;
            // sqrt of the random value spreads points evenly by area over the ring from 10 to 30 m
            // instead of bunching them near the player; ahead they are spread evenly by distance,
            // 24 to 48 m.
            float dist = ahead ? Mathf.Lerp(AheadNear, AheadFar, Random.value) : Mathf.Lerp(Near, Far, Mathf.Sqrt(Random.value));
            Vector3 p = new Vector3(eye.x + Mathf.Cos(bearing) * dist, 0f, eye.z + Mathf.Sin(bearing) * dist);
            // GetHeight fails where no heightmap is loaded, and land less than 0.5 m above the
            // water is left out as well.
            if (!Heightmap.GetHeight(p, out float h) || h < ZoneSystem.instance.m_waterLevel + 0.5f) continue;   // water, or out past the loaded land
            Heightmap.Biome b = Heightmap.FindBiome(p);
            if ((b & Biomes) == 0) continue;
            p.y = h;
            float d = Density(p);
            if (d <= deep) continue;
            // Checked only after the density test, so the physics query runs just for candidates
            // that would become the best so far.
            if (Physics.CheckSphere(p + Vector3.up, 1.2f, SolidMask, QueryTriggerInteraction.Ignore)) continue;   // inside a log, a rock or a building
            best = p; deep = d; biome = b;
        }
        // Even the densest candidate is kept only with probability sqrt(deep): density 0.25 places
        // half the time, so thin ground fills slowly and a failed try just waits for the next
        // frame.
        if (deep <= 0f || Random.value >= Mathf.Sqrt(deep)) return false;

        Paint(s, biome);
        float richness = Mathf.Pow(deep, 0.7f);
        // Richness 1 gives about 12 onsets and richness 0 about 2, each shifted by up to one
        // either way and kept within 2 to 12.
        int onsets = Mathf.Clamp(Mathf.RoundToInt(Mathf.Lerp(2f, 12f, richness) + Random.Range(-1f, 1f)), 2, 12);
        FindAnchors(best);
        if (Anchors.Count > 0)                                  // put it down on the nearest of them, and gather there
        {
            Vector3 c = Anchors[0].Center;
            // The patch keeps the terrain height under the anchor's centre, falling back to the
            // candidate's height where none is found there.
            best = new Vector3(c.x, Heightmap.GetHeight(c, out float ch) ? ch : best.y, c.z);
        }
        s.Patch.Place(best, biome == Heightmap.Biome.BlackForest, onsets, Mathf.Lerp(2.5f, 7f, richness), Anchors);
        // Written once at fade 0 so the light starts at the patch's own position and the buffer is
        // filled before the system plays.
        s.Patch.Write(s.Buffer, s.Mote, s.Size, 0f, s.Glow != null, out Vector3 lightPos, out float brightness);
        s.Fade = 0f; s.Go.transform.position = lightPos; s.Go.SetActive(true);
        // Clearing first drops the particles left over from this swarm's last patch.
        s.Particles.Clear(true);
        s.Particles.Play(true);
        s.Placed = true;
        return true;
    }

    // Up to MaxAnchors bushes, trees and rocks within AnchorSearch of where a patch lands, one entry per
    // object, nearest first; anything else is ignored.
    static void FindAnchors(Vector3 at)
    {
        Anchors.Clear();
        // Found holds 48 results; beyond that, colliders in the sphere are not seen.
        int found = Physics.OverlapSphereNonAlloc(at + Vector3.up, AnchorSearch, Found, AnchorMask, QueryTriggerInteraction.Ignore);
        var seen = new HashSet<GameObject>();
        var kept = new List<KeyValuePair<float, FireflyAnchor>>();
        for (int i = 0; i < found; i++)
        {
            Collider col = Found[i];
            if (col == null) continue;
            // Colliders are grouped by their rigidbody, or otherwise by their topmost transform,
            // so one object with many colliders yields one anchor.
            var root = col.attachedRigidbody != null ? col.attachedRigidbody.gameObject : col.transform.root.gameObject;
            if (!seen.Add(root)) continue;                       // a bush, stump or trunk: one anchor, not one per collider
            string named = root.name.ToLowerInvariant();
            FireflyAnchor.Kind what;
            if (col.GetComponentInParent<TreeBase>() != null) what = FireflyAnchor.Kind.Tree;
            else if (col.GetComponentInParent<MineRock>() != null || col.GetComponentInParent<MineRock5>() != null || named.Contains("rock")) what = FireflyAnchor.Kind.Rock;
            else if (named.Contains("bush") || named.Contains("shrub")) what = FireflyAnchor.Kind.Bush;
            else continue;
            Bounds b = col.bounds;
            float radius = Mathf.Max(b.extents.x, b.extents.z);
            if (radius > 6f || b.size.y < 0.3f) continue;        // too wide or too flat to gather around
            var a = new FireflyAnchor { Collider = col, What = what, Center = b.center, Radius = Mathf.Max(0.2f, radius), Top = b.max.y };
            var off = b.center - at; off.y = 0f;
            kept.Add(new KeyValuePair<float, FireflyAnchor>(off.sqrMagnitude, a));
        }
        kept.Sort((x, y) => x.Key.CompareTo(y.Key));             // Found comes out in no order, and the pick has to be the nearest first
        for (int i = 0; i < kept.Count && Anchors.Count < MaxAnchors; i++) Anchors.Add(kept[i].Value);
    }

    // Density averaged over a spot and eight points 18 m around it; cached for a second while the spot
    // stays within 5 m.
    static float AroundDensity(Vector3 eye)
    {
        // The cached value holds for one second as long as the spot stays within 5 m (25 is 5
        // squared).
        if (Time.time < _aroundAt && (eye - _aroundEye).sqrMagnitude < 25f) return _around;
        float sum = Density(eye);
        for (int i = 0; i < 8; i++) sum += Density(eye + new Vector3(Mathf.Cos(i * Mathf.PI / 4f), 0f, Mathf.Sin(i * Mathf.PI / 4f)) * 18f);
        _around = sum / 9f; _aroundAt = Time.time + 1f; _aroundEye = eye;
        return _around;
    }

    // Where a swarm may gather at all: two layers of fixed noise over the world, cut so only part of it
    // counts, times how well the ground suits them.
    internal static float Density(Vector3 p)
    {
        // The fixed offsets keep the two noise layers apart, so they do not match each other or
        // the origin of the world.
        float noise = 0.7f * Mathf.PerlinNoise(p.x / 70f + 317.3f, p.z / 70f + 911.7f)
            + 0.3f * Mathf.PerlinNoise(p.x / 25f + 53.1f, p.z / 25f + 127.9f);
        // Noise below 0.35 counts as none and 0.75 or more counts as full, so only part of the
        // world can hold fireflies at all.
        return Mathf.Clamp01((noise - 0.35f) * 2.5f) * Mathf.Min(1f, Habitat(p));
    }

    // How well the ground suits them, from the world generator: forest edges, the Black Forest floor and
    // shores just above the water score highest.
    internal static float Habitat(Vector3 p)
    {
        // 0.3 is used before the world generator and the zone system exist.
        if (WorldGenerator.instance == null || ZoneSystem.instance == null) return 0.3f;
        float forest = WorldGenerator.GetForestFactor(p);
        // Peaks where the forest factor is 1.15 and is 0 once it is 0.35 or more away from that.
        float meadow = Mathf.Clamp01(1f - Mathf.Abs(forest - 1.15f) / 0.35f);
        float above = WorldGenerator.instance.GetHeight(p.x, p.z) - ZoneSystem.instance.m_waterLevel;
        // Nothing under 0.3 m above the water; it falls from 1 at 0.3 m to 0 at 4.3 m.
        float shore = above < 0.3f ? 0f : Mathf.Clamp01(1f - (above - 0.3f) / 4f);
        bool blackForest = WorldGenerator.instance.GetBiome(p.x, p.z, 0.02f) == Heightmap.Biome.BlackForest;
        float forestFloor = forest < 1.15f ? blackForest ? 0.8f : 0.6f : blackForest ? 0.6f : 0.5f;
        // Capped at MovingSpeed (1.5) only because the values match; Density clamps the result to
        // 1 anyway, so habitat above 1 never raises density. Example: Black Forest floor with
        // forest below 1.15 gives 0.8, plus a full shore term of 1 makes 1.8, capped to 1.5.
        return Mathf.Min(MovingSpeed, forestFloor + 0.4f * meadow + shore);
    }

    // A swarm: a copy of the game's firefly particle system under the hidden holder, with the glow
    // material when the shader is there. Its particles are written directly every frame, so the
    // system's own emission and motion are switched off.
    static Swarm Make()
    {
        var go = Object.Instantiate(_template, _root.transform);
        go.name = "Fireflies"; go.SetActive(false);
        var s = new Swarm { Go = go, Particles = go.GetComponent<ParticleSystem>(), Light = go.GetComponent<Light>() };
        var main = s.Particles.main;
        s.GameMote = main.startColor.color;                   // the prefab's own colour and size
        s.Size = main.startSize.constant;
        s.Intensity = s.Light != null ? s.Light.intensity : 0f;
        s.GameLight = s.Light != null ? s.Light.color : Color.white;
        var emit = s.Particles.GetComponent<ParticleSystemRenderer>();
        if (!_glowLooked)             // said once, when the first swarm is made
        {
            _glowLooked = true;
            _log?.Info(_glowShader != null && _glowShader.isSupported
                ? "[fireflies] glowing motes."
                : "[fireflies] the glow shader is unavailable on this platform; the motes keep the game's material.");
        }
        if (emit != null && _glowShader != null && _glowShader.isSupported)
        {
            // HideAndDontSave keeps the material out of the scene, so only Restore or the count
            // trim destroys it.
            s.Glow = new Material(_glowShader) { name = "WeatherOverhaul firefly", hideFlags = HideFlags.HideAndDontSave };
            emit.sharedMaterial = s.Glow;     // one per swarm, so painting it paints only this swarm's motes
        }
        main.simulationSpace = ParticleSystemSimulationSpace.World;
        // A very long lifetime with emission off keeps the particles Write sets from dying on
        // their own; the cap of 12 matches the Buffer length.
        main.maxParticles = 12; main.gravityModifier = 0f; main.startLifetime = 10000f;
        var noEmit = s.Particles.emission; noEmit.enabled = false;
        var noise = s.Particles.noise; noise.enabled = false;
        var fade = s.Particles.colorOverLifetime; fade.enabled = false;
        var push = s.Particles.velocityOverLifetime; push.enabled = false;
        return s;
    }

    // Colours a swarm for its biome: green in the Meadows, amber on the Plains, otherwise the prefab's
    // own. With the glow material the colour goes into the material and the particles stay white.
    static void Paint(Swarm s, Heightmap.Biome biome)
    {
        // Without a glow material the particles keep the prefab's own colour; with one the
        // material takes the light's colour.
        Color mote = s.Glow != null ? s.GameLight : s.GameMote, light = s.GameLight;
        if (biome == Heightmap.Biome.Meadows) { mote = MeadowsMote; light = MeadowsLight; }
        else if (biome == Heightmap.Biome.Plains) { mote = PlainsMote; light = PlainsLight; }
        s.Mote = mote;
        // The tint is scaled by Brightness into the material and the particles are set to white,
        // so the colour is not applied twice.
        if (s.Glow != null) { s.Glow.SetColor("_TintColor", new Color(mote.r * Brightness, mote.g * Brightness, mote.b * Brightness, 1f)); s.Mote = Color.white; }
        if (s.Light != null) s.Light.color = light;
    }

    // The location prefab is a shared asset, so the first use loads it and keeps it loaded until
    // Restore, plus one holder to parent the copies under. Guarded, so a changed game fails soft.
    static bool Ensure()
    {
        // Once found, the template stays until Restore; a failed search is not tried again until
        // Restore clears _failed.
        if (_template != null && _root != null) return true;
        if (_failed) return false;
        foreach (ZoneSystem.ZoneLocation loc in ZoneSystem.instance.m_locations)
        {
            if (loc.m_prefabName != Location) continue;
            // Loaded and kept until Restore releases it, so _template stays valid; if the path is
            // not there it is released again at once.
            loc.m_prefab.Load();
            GameObject go = loc.m_prefab.Asset;
            Transform t = go != null ? go.transform.Find(SwarmPath) : null;
            if (t == null || t.GetComponent<ParticleSystem>() == null) { loc.m_prefab.Release(); break; }
            _location = loc; _template = t.gameObject;
            _root = new GameObject("WeatherOverhaul fireflies") { hideFlags = HideFlags.DontSave };
            // The holder outlives scene loads, so the swarms under it are torn down only by
            // Restore or the count trim.
            UnityEngine.Object.DontDestroyOnLoad(_root);
            _log?.Info("[fireflies] using the game's fireflies from BigRockClearing.");
            return true;
        }
        _failed = true;
        _log?.Warn("[fireflies] the game's fireflies (BigRockClearing/Fireflies/FireFlies/Particle System) were not found; fireflies stay off.");
        return false;
    }

    static void Hide()
    {
        // Does nothing until Ensure has made the holder, and once it is already hidden, so calling
        // it every frame by day costs nothing.
        if (_root == null || !_root.activeSelf) return;
        _root.SetActive(false);
        foreach (Swarm s in Swarms) { s.Placed = false; s.Go.SetActive(false); }
    }

    public static void Restore()
    {
        _on = false; _presence = 0f;
        foreach (Swarm s in Swarms)
        {
            if (s.Go != null) UnityEngine.Object.Destroy(s.Go);
            if (s.Glow != null) UnityEngine.Object.Destroy(s.Glow);
        }
        Swarms.Clear();
        if (_root != null) UnityEngine.Object.Destroy(_root);
        _root = null; _template = null;
        // Restore is the only place the load from Ensure is given back.
        if (_location != null) _location.m_prefab.Release();
        _location = null; _failed = false;
    }
}

// The Fireflies config - Enabled and Count (15 by default).
internal sealed class FirefliesConfig
{
    const string S = "Fireflies";
    public readonly ConfigEntry<bool> Enabled;
    public readonly ConfigEntry<int> Count;

    public FirefliesConfig(ConfigFile cfg)
    {
        Enabled = ConfigLayout.BindListed(cfg, S, "Enabled", true,
            "Fireflies around you on dry nights in the Meadows, the Black Forest and the Plains: drifting, " +
            "circling bushes and trunks, resting on stones and in the grass, glowing softly. Only on your screen.");
        Count = ConfigLayout.BindListed(cfg, S, "Count", 15,
            new ConfigDescription("How many patches of fireflies (2-12 each, as rich as the place) at most around you. Each has a small point light, kept within the game's light limit.",
                new AcceptableValueRange<int>(1, 40)));
    }
}

// The Fireflies module - wraps the static Fireflies class behind
// IWeatherModule. The patch count is read from FirefliesConfig.
internal sealed class FirefliesModule : IWeatherModule
{
    readonly FirefliesConfig _cfg;
    readonly ShaderLibrary _shaders;
    readonly ILog _log;

    public string[] ShadersRequired { get; } = System.Array.Empty<string>();

    public FirefliesModule(FirefliesConfig cfg, ShaderLibrary shaders, ILog log)
    {
        _cfg = cfg;
        _shaders = shaders;
        _log = log;
    }

    public string Name => "Fireflies";
    public bool ConfigEnabled => _cfg.Enabled.Value;
    public OwnershipFlags Owns => OwnershipFlags.None;

    public void Enable() =>
        Fireflies.Start(_log, _shaders.Find("Hidden/WeatherOverhaul/FireflyGlow"));

    public void Disable() => Fireflies.Restore();

    // Count is how many patches may be up at once.
    public void Tick(in WeatherState state) => Fireflies.Tick(_cfg.Count.Value);

    public void ApplyProfile(HardwareTier tier) { }
}
