// Stand-in for the game's audio manager, title scene and helpers (AudioMan, FejdStartup, MenuScene, Menu, Utils,
// PlatformPrefs, StringExtensionMethods), for building and running WeatherOverhaul off the game.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;
using UnityEngine.Audio;

public class AudioMan : MonoBehaviour
{
    private static AudioMan s_instance;
    public static AudioMan instance => s_instance;

    public AudioMixer m_masterMixer;
    public AudioMixerGroup m_ambientMixer;

    private bool m_indoor;

    private void Awake()
    {
        s_instance = this;
        // Without a mixer given, the usual groups under one master.
        if (m_masterMixer == null)
        {
            m_masterMixer = new AudioMixer { name = "Master" };
            m_masterMixer.AddGroup("SFX");
            m_masterMixer.AddGroup("SFX_LARGE");
            m_masterMixer.AddGroup("Music");
            m_ambientMixer = m_masterMixer.AddGroup("Ambient");
        }
    }

    private void OnDestroy()
    {
        if (s_instance == this) s_instance = null;
    }

    // Indoors is inside an interior or under a roof.
    private void Update()
    {
        Player player = Player.m_localPlayer;
        m_indoor = player != null && (player.InInterior() || Cover.IsUnderRoof(player.transform.position + Vector3.up));
    }
}

// The title screen's manager: there while the main menu is up.
public class FejdStartup : MonoBehaviour
{
    private static FejdStartup s_instance;
    public static FejdStartup instance => s_instance;

    private void Awake()
    {
        s_instance = this;
    }

    private void OnDestroy()
    {
        if (s_instance == this) s_instance = null;
    }
}

// The title screen's scenery, with its own sun, whose direction and colour it gives the shaders each
// frame as EnvMan does in the world.
public class MenuScene : MonoBehaviour
{
    public Light m_dirLight;

    private static readonly int s_sunDir = Shader.PropertyToID("_SunDir");
    private static readonly int s_skyboxSunDir = Shader.PropertyToID("_SkyboxSunDir");
    private static readonly int s_sunColor = Shader.PropertyToID("_SunColor");

    private void Update()
    {
        if (m_dirLight == null) return;
        Vector3 toSun = -m_dirLight.transform.forward;
        Shader.SetGlobalVector(s_sunDir, new Vector4(toSun.x, toSun.y, toSun.z, 0f));
        Shader.SetGlobalVector(s_skyboxSunDir, new Vector4(toSun.x, toSun.y, toSun.z, 0f));
        Shader.SetGlobalColor(s_sunColor, m_dirLight.color);
    }
}

public static class Utils
{
    public static Camera GetMainCamera() => Camera.main;

    public static float DistanceXZ(Vector3 v0, Vector3 v1)
    {
        float dx = v1.x - v0.x, dz = v1.z - v0.z;
        return Mathf.Sqrt(dx * dx + dz * dz);
    }
}

// The game's settings store, by key.
public static class PlatformPrefs
{
    private static readonly Dictionary<string, float> s_floats = new Dictionary<string, float>();

    public static float GetFloat(string key, float defaultValue = 0f) => s_floats.TryGetValue(key, out float v) ? v : defaultValue;

    public static void SetFloat(string key, float value) => s_floats[key] = value;
}

public static class StringExtensionMethods
{
    // The same number for the same text on every machine and run (FNV-1a over the UTF-16 code units).
    public static int GetStableHashCode(this string str)
    {
        unchecked
        {
            uint hash = 2166136261u;
            foreach (char c in str)
            {
                hash = (hash ^ (c & 0xFFu)) * 16777619u;
                hash = (hash ^ (uint)(c >> 8)) * 16777619u;
            }
            return (int)hash;
        }
    }
}

// The game's in-game menu; while it is up the game leaves the mouse and keys alone.
public class Menu : MonoBehaviour
{
    private static Menu s_instance;
    public static Menu instance => s_instance;

    private bool m_visible;

    private void Awake()
    {
        s_instance = this;
    }

    private void OnDestroy()
    {
        if (s_instance == this) s_instance = null;
    }

    public void Show() => m_visible = true;

    public void Hide() => m_visible = false;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public static bool IsVisible() => s_instance != null && s_instance.m_visible;
}
