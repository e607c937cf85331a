// The host's part of a run, off the engine and off the game: what BepInEx and the game would do
// around the plug-in. It loads WeatherOverhaulPlugin as BepInEx does, builds the title screen or a
// stand-in world, and runs frames through the engine stand-in's loop. The tests drive the plug-in
// through it too.
using System.Collections.Generic;
using System.IO;
using BepInEx;
using BepInEx.Bootstrap;
using UnityEngine;
using UnityEngine.PostProcessing;
using UnityStandardAssets.ImageEffects;
using WeatherOverhaul;

namespace Example;

public sealed class StandInHost
{
    public WeatherOverhaulPlugin Plugin { get; private set; }
    public GameObject Title { get; private set; }
    public GameObject World { get; private set; }

    // A fresh engine, an empty log and the plug-in loaded from a config folder under `root`.
    public static StandInHost Load(string root, bool graphicsDevice = true)
    {
        PlayerLoop.Reset();
        Chainloader.PluginInfos.Clear();
        BepInEx.Logging.Logger.Lines.Clear();
        Paths.BepInExRootPath = root;
        if (!graphicsDevice) SystemInfo.graphicsDeviceType = UnityEngine.Rendering.GraphicsDeviceType.Null;
        var host = new StandInHost();
        var manager = new GameObject("BepInEx_Manager");
        Object.DontDestroyOnLoad(manager);
        host.Plugin = manager.AddComponent<WeatherOverhaulPlugin>();
        return host;
    }

    public static IReadOnlyList<string> Log => BepInEx.Logging.Logger.Lines;

    public void Frames(int count, float dt = 1f / 30f) => PlayerLoop.Run(count, dt);

    // The title scene: its manager, its scenery with its own sun, and the menu camera (with its sun
    // shafts, as every camera of the game's).
    public void ShowTitle()
    {
        Title = new GameObject("Title");
        var sun = new GameObject("Menu sun", typeof(Light)).GetComponent<Light>();
        sun.type = LightType.Directional;
        sun.transform.SetParent(Title.transform);
        Camera(Title);
        var scene = new GameObject("MenuScene");
        scene.transform.SetParent(Title.transform);
        scene.AddComponent<MenuScene>().m_dirLight = sun;
        new GameObject("FejdStartup").transform.SetParent(Title.transform);
        Title.transform.Find("FejdStartup").gameObject.AddComponent<FejdStartup>();
        RenderSettings.skybox = SkyMaterial();
        RenderSettings.fog = true;
        RenderSettings.fogColor = new Color(0.6f, 0.65f, 0.7f);
        RenderSettings.fogDensity = 0.004f;
    }

    // Leaves the title screen and builds a world: its systems, the weathers of each biome, a
    // player with a camera (its sun shafts and post-processing fog as the game's), and the terrain
    // chunks around the spawn.
    public void EnterWorld(string seed = "standin")
    {
        if (Title != null) Object.DestroyImmediate(Title);
        Title = null;
        var world = new World("Stand-in world", seed);
        ZNet.SetWorld(world);
        WorldGenerator.Initialize(world);
        World = new GameObject("World");
        World.SetActive(false);
        World.AddComponent<ZNet>();
        World.AddComponent<ZNetScene>();
        World.AddComponent<ZoneSystem>().m_locations.Add(new ZoneSystem.ZoneLocation
        {
            m_prefabName = "BigRockClearing",
            m_prefab = new SoftReferenceableAssets.SoftReference<GameObject>(Clearing(World.transform)),
        });
        World.AddComponent<AudioMan>();
        var sun = new GameObject("Sun", typeof(Light)).GetComponent<Light>();
        sun.type = LightType.Directional;
        sun.transform.SetParent(World.transform);
        RenderSettings.skybox = SkyMaterial();
        var clouds = new GameObject("Clouds", typeof(MeshRenderer));
        clouds.transform.SetParent(World.transform);
        clouds.GetComponent<MeshRenderer>().sharedMaterial = new Material(new Shader("Custom/Clouds")) { name = "clouds" };
        var env = World.AddComponent<EnvMan>();
        env.m_dirLight = sun;
        env.m_environments.AddRange(Environments(World.transform));
        foreach (Heightmap.Biome biome in new[] { Heightmap.Biome.Meadows, Heightmap.Biome.BlackForest, Heightmap.Biome.Swamp,
                     Heightmap.Biome.Mountain, Heightmap.Biome.Plains, Heightmap.Biome.Mistlands, Heightmap.Biome.Ocean })
            env.m_biomes.Add(new BiomeEnvSetup
            {
                m_biome = biome,
                m_environments =
                {
                    new EnvEntry { m_environment = biome == Heightmap.Biome.Mountain ? "Snow" : biome == Heightmap.Biome.Mistlands ? "Mistlands" : "Clear", m_weight = 2f },
                    new EnvEntry { m_environment = "Rain", m_weight = 1f },
                },
            });
        var player = new GameObject("Player");
        player.transform.SetParent(World.transform);
        player.AddComponent<ZNetView>();
        player.AddComponent<Player>().SetLocalPlayer();
        var eye = Camera(World);
        eye.transform.SetParent(player.transform, false);
        var postProcessing = new PostProcessingProfile { name = "Post-processing" };
        postProcessing.fog.enabled = true;
        eye.gameObject.AddComponent<PostProcessingBehaviour>().profile = postProcessing;
        var material = new Material(new Shader("Custom/Heightmap"));
        for (int x = -1; x <= 1; x++)
            for (int z = -1; z <= 1; z++)
            {
                var chunk = new GameObject($"Heightmap {x},{z}");
                chunk.transform.SetParent(World.transform);
                chunk.transform.position = new Vector3(x * 32f, 0f, z * 32f);
                var heightmap = chunk.AddComponent<Heightmap>();
                heightmap.m_width = 32;
                heightmap.m_scale = 1f;
                heightmap.m_material = material;
            }
        World.SetActive(true);
    }

    // Shows this weather now, as the game's debug switch does; null lets the game pick again.
    public void Weather(string name) => EnvMan.instance.m_debugEnv = name ?? "";

    // Forces this weather over the game's own, as a dungeon does; null ends it.
    public void Force(string name) => EnvMan.instance.SetForceEnvironment(name);

    // Puts the player at (x, z) on the ground, or on the water where the ground lies under it,
    // the camera at eye height.
    public void Stand(float x, float z)
    {
        float ground = ZoneSystem.instance.GetGroundHeight(new Vector3(x, 0f, z));
        Player.m_localPlayer.transform.position = new Vector3(x, Mathf.Max(ground, ZoneSystem.instance.m_waterLevel) + 1.8f, z);
    }

    // The game's own pick of a weather, which the plug-in does not take as forced: every biome
    // offers only this weather, and the next weather period begins.
    public void Turn(string weather, int frames = 90)
    {
        Offer(weather);
        WorldTime(ZNet.instance.GetTimeSeconds() + EnvMan.instance.m_environmentDuration);
        Frames(frames);
    }

    // Every biome offers only these weathers, equally likely, from its next pick on.
    public static void Offer(params string[] weathers)
    {
        foreach (var biome in EnvMan.instance.m_biomes)
        {
            biome.m_environments = new List<EnvEntry>();
            foreach (var weather in weathers) biome.m_environments.Add(new EnvEntry { m_environment = weather, m_weight = 1f });
        }
    }

    // Jumps the world clock, e.g. to another time of day.
    public void WorldTime(double seconds) => ZNet.instance.SetNetTime(seconds);

    public void LeaveWorld()
    {
        Object.DestroyImmediate(World);
        World = null;
        ZNet.SetWorld(null);
        WorldGenerator.Deinitialize();
    }

    public void Quit() => Object.DestroyImmediate(Plugin.gameObject);

    private static Camera Camera(GameObject parent)
    {
        var go = new GameObject("Main Camera", typeof(Camera));
        go.tag = "MainCamera";
        go.transform.SetParent(parent.transform);
        var camera = go.GetComponent<Camera>();
        camera.renderingPath = RenderingPath.DeferredShading;
        var shafts = go.AddComponent<SunShafts>();
        shafts.sunShaftsShader = new Shader("Hidden/SunShaftsComposite");
        shafts.simpleClearShader = new Shader("Hidden/SimpleClear");
        return camera;
    }

    // The weathers the example's world offers. A snow or rain weather carries the game's own
    // particles; the storm carries the game's thunder.
    private static IEnumerable<EnvSetup> Environments(Transform parent)
    {
        yield return new EnvSetup { m_name = "Clear", m_default = true, m_windMax = 0.4f };
        yield return new EnvSetup { m_name = "Rain", m_isWet = true, m_rainCloudAlpha = 0.8f, m_fogDensityDay = 0.03f, m_windMin = 0.3f, m_windMax = 0.7f, m_psystems = new[] { Particles(parent, "Rain") } };
        var thunder = new GameObject("Thunder");
        thunder.transform.SetParent(parent);
        thunder.AddComponent<Thunder>();
        thunder.SetActive(false);
        yield return new EnvSetup { m_name = "ThunderStorm", m_isWet = true, m_rainCloudAlpha = 1f, m_fogDensityDay = 0.04f, m_windMin = 0.6f, m_windMax = 1f, m_psystems = new[] { Particles(parent, "Rain") }, m_envObject = thunder };
        yield return new EnvSetup { m_name = "Snow", m_isFreezing = true, m_isCold = true, m_rainCloudAlpha = 0.6f, m_snowBuildup = 1f, m_windMax = 0.6f, m_psystems = new[] { Particles(parent, "Snow") } };
        yield return new EnvSetup { m_name = "Mistlands", m_fogDensityDay = 0.06f, m_fogDensityMorning = 0.08f };
    }

    // The game's sky material: its scattering, ground, thickness and moon.
    private static Material SkyMaterial()
    {
        var sky = new Material(new Shader("Custom/Skybox")) { name = "Sky" };
        sky.SetColor("_SkyTint", new Color(0.5f, 0.6f, 0.8f));
        sky.SetColor("_GroundColor", new Color(0.35f, 0.33f, 0.3f));
        sky.SetFloat("_AtmosphereThickness", 1f);
        sky.SetColor("_MoonColor", new Color(0.9f, 0.9f, 1f));
        sky.SetFloat("_MoonSize", 0.04f);
        return sky;
    }

    // The location whose fireflies the plug-in copies: a prefab holding its swarm's particles and light.
    private static GameObject Clearing(Transform parent)
    {
        var prefab = new GameObject("BigRockClearing");
        prefab.transform.SetParent(parent);
        Transform at = prefab.transform;
        foreach (var name in new[] { "Fireflies", "FireFlies" })
        {
            var child = new GameObject(name).transform;
            child.SetParent(at);
            at = child;
        }
        new GameObject("Particle System", typeof(ParticleSystem), typeof(Light)).transform.SetParent(at);
        prefab.SetActive(false);
        return prefab;
    }

    private static GameObject Particles(Transform parent, string name)
    {
        var root = new GameObject(name);
        root.transform.SetParent(parent);
        new GameObject(name.ToLowerInvariant(), typeof(ParticleSystem)).transform.SetParent(root.transform);
        root.SetActive(false);
        return root;
    }

    public static string TempRoot()
    {
        var root = Path.Combine(Path.GetTempPath(), "weatheroverhaul-" + Path.GetRandomFileName());
        Directory.CreateDirectory(root);
        return root;
    }
}
