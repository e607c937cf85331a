// Stand-in for the game's environment manager (EnvMan, EnvSetup, EnvEntry, BiomeEnvSetup), for building and
// running WeatherOverhaul off the game: weathers picked per period from the biome's weighted entries, blended
// over the transition, and applied to the sun light, the ambient and the fog each frame.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

/// <summary>
/// Each frame, Update takes the time from ZNet, or from Time.time when there is no ZNet.
/// UpdateEnvironment picks a new weather when the period changes or the biome under the player or
/// camera changes; the period is the seconds divided by m_environmentDuration, floored. The pick is
/// a roll over the biome's weights, with Unity's random seeded by the period and its earlier state
/// restored afterwards, and a matching override entry replaces it. QueueEnvironment starts a blend
/// from a clone of the current weather, which InterpolateEnvironment steps through over
/// m_transitionDuration. SetEnv mixes the day-phase weights from DayIntensities, which sum to 1,
/// into the fog, ambient and light.
/// </summary>
[Serializable]
public class EnvSetup
{
    public string m_name = "";
    public bool m_default;
    public bool m_isWet;
    public bool m_isFreezing;
    public bool m_isFreezingAtNight;
    public bool m_isCold;
    public bool m_isColdAtNight;
    public bool m_alwaysDark;
    public Color m_ambColorNight = new Color(0.1f, 0.12f, 0.18f);
    public Color m_ambColorDay = new Color(0.45f, 0.45f, 0.45f);
    public Color m_fogColorNight = new Color(0.05f, 0.06f, 0.1f);
    public Color m_fogColorSunNight = new Color(0.05f, 0.06f, 0.1f);
    public Color m_fogColorMorning = new Color(0.8f, 0.6f, 0.5f);
    public Color m_fogColorSunMorning = new Color(1f, 0.7f, 0.5f);
    public Color m_fogColorDay = new Color(0.7f, 0.75f, 0.8f);
    public Color m_fogColorSunDay = new Color(0.9f, 0.9f, 0.85f);
    public Color m_fogColorEvening = new Color(0.8f, 0.55f, 0.45f);
    public Color m_fogColorSunEvening = new Color(1f, 0.6f, 0.4f);
    public float m_fogDensityNight = 0.01f;
    public float m_fogDensityMorning = 0.01f;
    public float m_fogDensityDay = 0.01f;
    public float m_fogDensityEvening = 0.01f;
    public Color m_sunColorNight = new Color(0.4f, 0.45f, 0.6f);
    public Color m_sunColorMorning = new Color(1f, 0.75f, 0.55f);
    public Color m_sunColorDay = new Color(1f, 0.97f, 0.9f);
    public Color m_sunColorEvening = new Color(1f, 0.65f, 0.45f);
    public float m_lightIntensityDay = 1.2f;
    public float m_lightIntensityNight = 0.4f;
    public float m_sunAngle = 60f;
    public float m_windMin;
    public float m_windMax = 1f;
    public GameObject m_envObject;
    public GameObject[] m_psystems;
    public bool m_psystemsOutsideOnly;
    public float m_rainCloudAlpha;
    public AudioClip m_ambientLoop;
    public float m_ambientVol = 0.3f;
    public float m_snowBuildup;

    public EnvSetup Clone() => (EnvSetup)MemberwiseClone();
}

[Serializable]
public class EnvEntry
{
    public string m_environment = "";
    public float m_weight = 1f;
    public bool m_ashlandsOverride;
    public bool m_deepnorthOverride;
    [NonSerialized] public EnvSetup m_env;
}

[Serializable]
public class BiomeEnvSetup
{
    public string m_name = "";
    public Heightmap.Biome m_biome = Heightmap.Biome.Meadows;
    public List<EnvEntry> m_environments = new List<EnvEntry>();
}

public class EnvMan : MonoBehaviour
{
    private static EnvMan s_instance;
    public static EnvMan instance => s_instance;

    public Light m_dirLight;
    public long m_dayLengthSec = 1200L;
    public long m_environmentDuration = 600L;
    public float m_transitionDuration = 2f;
    public float m_windTransitionDuration = 5f;
    public string m_debugEnv = "";
    public bool m_debugTimeOfDay;
    public float m_debugTime = 0.5f;
    public List<EnvSetup> m_environments = new List<EnvSetup>();
    public List<BiomeEnvSetup> m_biomes = new List<BiomeEnvSetup>();

    private EnvSetup m_currentEnv;
    private EnvSetup m_prevEnv;
    private EnvSetup m_nextEnv;
    private float m_transitionTimer;
    private long m_environmentPeriod = long.MinValue;
    private Heightmap.Biome m_currentBiome;
    private string m_forceEnv = "";
    private float m_smoothDayFraction;
    private Vector4 m_wind = new Vector4(0f, 0f, 1f, 0f);
    private Vector4 m_windFrom, m_windTo;
    private float m_windTimer;
    private Color m_sunFogColor = Color.white;
    private EnvSetup m_shownEnv;

    private static readonly int s_sunDir = Shader.PropertyToID("_SunDir");
    private static readonly int s_skyboxSunDir = Shader.PropertyToID("_SkyboxSunDir");
    private static readonly int s_sunColor = Shader.PropertyToID("_SunColor");
    private static readonly int s_ambientColor = Shader.PropertyToID("_AmbientColor");
    private static readonly int s_sunFogColor = Shader.PropertyToID("_SunFogColor");

    private void Awake()
    {
        s_instance = this;
    }

    private void OnDestroy()
    {
        if (s_instance == this) s_instance = null;
    }

    private void Update()
    {
        double seconds = ZNet.instance != null ? ZNet.instance.GetTimeSeconds() : Time.time;
        float dt = Time.deltaTime;
        UpdateEnvironment(seconds, dt);
        m_smoothDayFraction = m_debugTimeOfDay ? m_debugTime : DayFraction(seconds);
        DayIntensities(m_smoothDayFraction, out float dayInt, out float nightInt, out float morningInt, out float eveningInt);
        EnvSetup env = GetCurrentEnvironment();
        if (env == null) return;
        UpdateWind(seconds, dt, env);
        ShowParticles(env);
        SetEnv(env, dayInt, nightInt, morningInt, eveningInt, dt);
    }

    // The weather for this period and biome: picked when either changes, blended in over the transition.
    private void UpdateEnvironment(double seconds, float dt)
    {
        long period = m_environmentDuration > 0 ? (long)Math.Floor(seconds / m_environmentDuration) : 0L;
        BiomeSector sector = GetBiome();
        Heightmap.Biome biome = sector != null ? sector.Biome : m_currentBiome;
        // The debug switch's weather is blended in as a picked one would be, and no period is kept meanwhile.
        if (!string.IsNullOrEmpty(m_debugEnv) && GetEnv(m_debugEnv) != null)
        {
            m_environmentPeriod = -1;
            m_currentBiome = biome;
            QueueEnvironment(GetEnv(m_debugEnv));
        }
        else if (period != m_environmentPeriod || biome != m_currentBiome || m_currentEnv == null)
        {
            m_environmentPeriod = period;
            m_currentBiome = biome;
            List<EnvEntry> list = sector != null ? GetAvailableEnvironments(sector) : null;
            if (list != null && list.Count > 0)
            {
                UnityEngine.Random.State state = UnityEngine.Random.state;
                UnityEngine.Random.InitState((int)period);
                EnvSetup picked = SelectWeightedEnvironment(list);
                UnityEngine.Random.state = state;
                Vector3 at = ViewPoint();
                foreach (EnvEntry entry in list)
                {
                    if (entry.m_ashlandsOverride && WorldGenerator.IsAshlands(at.x, at.z)) picked = entry.m_env;
                    if (entry.m_deepnorthOverride && WorldGenerator.IsDeepnorth(at.x, at.z)) picked = entry.m_env;
                }
                QueueEnvironment(picked);
            }
            else if (m_currentEnv == null)
            {
                QueueEnvironment(m_environments.Find(e => e.m_default) ?? (m_environments.Count > 0 ? m_environments[0] : null));
            }
        }
        if (m_nextEnv != null && m_prevEnv != null)
        {
            m_transitionTimer += dt;
            float t = Mathf.Clamp01(m_transitionTimer / Mathf.Max(m_transitionDuration, 0.001f));
            if (t >= 1f)
            {
                m_currentEnv = m_nextEnv;
                m_prevEnv = m_nextEnv = null;
            }
            else m_currentEnv = InterpolateEnvironment(m_prevEnv, m_nextEnv, t);
        }
    }

    private void QueueEnvironment(EnvSetup env)
    {
        if (env == null) return;
        if (m_currentEnv == null)
        {
            m_currentEnv = env;
            return;
        }
        if ((m_nextEnv ?? m_currentEnv).m_name == env.m_name) return;
        m_prevEnv = m_currentEnv.Clone();
        m_nextEnv = env;
        m_transitionTimer = 0f;
    }

    // Night 1 until dawn, morning around a quarter of the day, day through noon, evening around three quarters.
    private static void DayIntensities(float f, out float dayInt, out float nightInt, out float morningInt, out float eveningInt)
    {
        dayInt = nightInt = morningInt = eveningInt = 0f;
        if (f < 0.18f || f >= 0.82f) nightInt = 1f;
        else if (f < 0.25f) { morningInt = (f - 0.18f) / 0.07f; nightInt = 1f - morningInt; }
        else if (f < 0.32f) { dayInt = (f - 0.25f) / 0.07f; morningInt = 1f - dayInt; }
        else if (f < 0.68f) dayInt = 1f;
        else if (f < 0.75f) { eveningInt = (f - 0.68f) / 0.07f; dayInt = 1f - eveningInt; }
        else { nightInt = (f - 0.75f) / 0.07f; eveningInt = 1f - nightInt; }
    }

    private void UpdateWind(double seconds, float dt, EnvSetup env)
    {
        long period = m_environmentDuration > 0 ? (long)Math.Floor(seconds / Math.Max(1L, m_environmentDuration / 4)) : 0L;
        var rng = new System.Random(unchecked((int)period * 7919 + (ZNet.World != null ? ZNet.World.m_seed : 0)));
        float angle = (float)rng.NextDouble() * Mathf.PI * 2f;
        float strength = Mathf.Lerp(env.m_windMin, env.m_windMax, (float)rng.NextDouble());
        var target = new Vector4(Mathf.Cos(angle), 0f, Mathf.Sin(angle), strength);
        if (target != m_windTo)
        {
            m_windFrom = m_wind;
            m_windTo = target;
            m_windTimer = 0f;
        }
        m_windTimer += dt;
        m_wind = Vector4.Lerp(m_windFrom, m_windTo, Mathf.Clamp01(m_windTimer / Mathf.Max(m_windTransitionDuration, 0.001f)));
        Vector3 dir = new Vector3(m_wind.x, 0f, m_wind.z);
        if (dir.sqrMagnitude < 1e-6f) dir = Vector3.forward;
        dir.Normalize();
        m_wind.x = dir.x; m_wind.z = dir.z;
    }

    // The shown weather's particle roots and object are on; every other weather's are off.
    private void ShowParticles(EnvSetup env)
    {
        string name = env.m_name;
        if (m_shownEnv != null && m_shownEnv.m_name == name) return;
        m_shownEnv = env;
        foreach (EnvSetup e in m_environments) Show(e, false);
        Show(env, true);
    }

    private static void Show(EnvSetup e, bool on)
    {
        if (e.m_envObject != null) e.m_envObject.SetActive(on);
        if (e.m_psystems == null) return;
        foreach (GameObject p in e.m_psystems)
            if (p != null) p.SetActive(on);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void SetEnv(EnvSetup env, float dayInt, float nightInt, float morningInt, float eveningInt, float dt)
    {
        Color fog = env.m_fogColorNight * nightInt + env.m_fogColorMorning * morningInt + env.m_fogColorDay * dayInt + env.m_fogColorEvening * eveningInt;
        Color sunFog = env.m_fogColorSunNight * nightInt + env.m_fogColorSunMorning * morningInt + env.m_fogColorSunDay * dayInt + env.m_fogColorSunEvening * eveningInt;
        float density = env.m_fogDensityNight * nightInt + env.m_fogDensityMorning * morningInt + env.m_fogDensityDay * dayInt + env.m_fogDensityEvening * eveningInt;
        Color sun = env.m_sunColorNight * nightInt + env.m_sunColorMorning * morningInt + env.m_sunColorDay * dayInt + env.m_sunColorEvening * eveningInt;
        Color ambient = Color.Lerp(env.m_ambColorNight, env.m_ambColorDay, 1f - nightInt);
        if (env.m_alwaysDark)
        {
            ambient = env.m_ambColorNight;
            sun = env.m_sunColorNight;
        }
        RenderSettings.fog = true;
        RenderSettings.fogColor = fog;
        RenderSettings.fogDensity = density;
        RenderSettings.ambientLight = ambient;
        m_sunFogColor = sunFog;
        Shader.SetGlobalColor(s_sunFogColor, sunFog);
        Shader.SetGlobalColor(s_ambientColor, ambient);
        Shader.SetGlobalColor(s_sunColor, sun);

        // The sun climbs from the east at a quarter of the day; by night the light is the moon, opposite it.
        Quaternion sunRotation = Quaternion.Euler(-90f + m_smoothDayFraction * 360f, env.m_sunAngle, 0f);
        Vector3 toSun = -(sunRotation * Vector3.forward);
        Shader.SetGlobalVector(s_skyboxSunDir, new Vector4(toSun.x, toSun.y, toSun.z, 0f));
        bool night = nightInt > 0.5f;
        Quaternion lightRotation = night ? Quaternion.Euler(90f - m_smoothDayFraction * 360f, env.m_sunAngle + 180f, 0f) : sunRotation;
        Vector3 toLight = -(lightRotation * Vector3.forward);
        Shader.SetGlobalVector(s_sunDir, new Vector4(toLight.x, toLight.y, toLight.z, 0f));
        if (m_dirLight != null)
        {
            m_dirLight.transform.rotation = lightRotation;
            m_dirLight.color = sun;
            m_dirLight.intensity = night ? env.m_lightIntensityNight : env.m_lightIntensityDay * (1f - nightInt) + env.m_lightIntensityNight * nightInt;
            m_dirLight.enabled = true;
        }
    }

    private EnvSetup InterpolateEnvironment(EnvSetup a, EnvSetup b, float i)
    {
        EnvSetup e = a.Clone();
        e.m_name = i < 0.5f ? a.m_name : b.m_name;
        if (i >= 0.5f)
        {
            e.m_isWet = b.m_isWet; e.m_isFreezing = b.m_isFreezing; e.m_isFreezingAtNight = b.m_isFreezingAtNight;
            e.m_isCold = b.m_isCold; e.m_isColdAtNight = b.m_isColdAtNight; e.m_alwaysDark = b.m_alwaysDark;
            e.m_envObject = b.m_envObject; e.m_psystems = b.m_psystems; e.m_ambientLoop = b.m_ambientLoop;
        }
        e.m_ambColorNight = Color.Lerp(a.m_ambColorNight, b.m_ambColorNight, i);
        e.m_ambColorDay = Color.Lerp(a.m_ambColorDay, b.m_ambColorDay, i);
        e.m_fogColorNight = Color.Lerp(a.m_fogColorNight, b.m_fogColorNight, i);
        e.m_fogColorSunNight = Color.Lerp(a.m_fogColorSunNight, b.m_fogColorSunNight, i);
        e.m_fogColorMorning = Color.Lerp(a.m_fogColorMorning, b.m_fogColorMorning, i);
        e.m_fogColorSunMorning = Color.Lerp(a.m_fogColorSunMorning, b.m_fogColorSunMorning, i);
        e.m_fogColorDay = Color.Lerp(a.m_fogColorDay, b.m_fogColorDay, i);
        e.m_fogColorSunDay = Color.Lerp(a.m_fogColorSunDay, b.m_fogColorSunDay, i);
        e.m_fogColorEvening = Color.Lerp(a.m_fogColorEvening, b.m_fogColorEvening, i);
        e.m_fogColorSunEvening = Color.Lerp(a.m_fogColorSunEvening, b.m_fogColorSunEvening, i);
        e.m_fogDensityNight = Mathf.Lerp(a.m_fogDensityNight, b.m_fogDensityNight, i);
        e.m_fogDensityMorning = Mathf.Lerp(a.m_fogDensityMorning, b.m_fogDensityMorning, i);
        e.m_fogDensityDay = Mathf.Lerp(a.m_fogDensityDay, b.m_fogDensityDay, i);
        e.m_fogDensityEvening = Mathf.Lerp(a.m_fogDensityEvening, b.m_fogDensityEvening, i);
        e.m_sunColorNight = Color.Lerp(a.m_sunColorNight, b.m_sunColorNight, i);
        e.m_sunColorMorning = Color.Lerp(a.m_sunColorMorning, b.m_sunColorMorning, i);
        e.m_sunColorDay = Color.Lerp(a.m_sunColorDay, b.m_sunColorDay, i);
        e.m_sunColorEvening = Color.Lerp(a.m_sunColorEvening, b.m_sunColorEvening, i);
        e.m_lightIntensityDay = Mathf.Lerp(a.m_lightIntensityDay, b.m_lightIntensityDay, i);
        e.m_lightIntensityNight = Mathf.Lerp(a.m_lightIntensityNight, b.m_lightIntensityNight, i);
        e.m_sunAngle = Mathf.Lerp(a.m_sunAngle, b.m_sunAngle, i);
        e.m_windMin = Mathf.Lerp(a.m_windMin, b.m_windMin, i);
        e.m_windMax = Mathf.Lerp(a.m_windMax, b.m_windMax, i);
        e.m_rainCloudAlpha = Mathf.Lerp(a.m_rainCloudAlpha, b.m_rainCloudAlpha, i);
        e.m_ambientVol = Mathf.Lerp(a.m_ambientVol, b.m_ambientVol, i);
        e.m_snowBuildup = Mathf.Lerp(a.m_snowBuildup, b.m_snowBuildup, i);
        return e;
    }

    private EnvSetup GetEnv(string name) => m_environments.Find(e => e.m_name == name);

    private EnvSetup SelectWeightedEnvironment(List<EnvEntry> environments)
    {
        float total = 0f;
        foreach (EnvEntry e in environments)
            if (!e.m_ashlandsOverride && !e.m_deepnorthOverride) total += e.m_weight;
        float roll = UnityEngine.Random.Range(0f, total);
        float sum = 0f;
        foreach (EnvEntry e in environments)
        {
            if (e.m_ashlandsOverride || e.m_deepnorthOverride) continue;
            sum += e.m_weight;
            if (sum >= roll) return e.m_env;
        }
        return environments[environments.Count - 1].m_env;
    }

    private string GetEnvironmentOverride()
    {
        if (!string.IsNullOrEmpty(m_debugEnv)) return m_debugEnv;
        if (!string.IsNullOrEmpty(m_forceEnv)) return m_forceEnv;
        return null;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private BiomeSector GetBiome()
    {
        if (WorldGenerator.instance == null) return null;
        return WorldGenerator.instance.GetBiomeSector(ViewPoint(), false);
    }

    private static Vector3 ViewPoint()
    {
        if (Player.m_localPlayer != null) return Player.m_localPlayer.transform.position;
        Camera cam = Utils.GetMainCamera();
        return cam != null ? cam.transform.position : Vector3.zero;
    }

    public List<EnvEntry> GetAvailableEnvironments(BiomeSector biome)
    {
        if (biome == null) return null;
        BiomeEnvSetup setup = m_biomes.Find(b => b != null && b.m_biome == biome.Biome);
        if (setup == null) return null;
        foreach (EnvEntry e in setup.m_environments)
            if (e.m_env == null) e.m_env = GetEnv(e.m_environment);
        return setup.m_environments;
    }

    public void SetForceEnvironment(string env) => m_forceEnv = env ?? "";

    // A forced weather (a dungeon's) stands in for the current one; the debug switch's is blended into it.
    public EnvSetup GetCurrentEnvironment()
    {
        string name = m_forceEnv;
        if (!string.IsNullOrEmpty(name))
        {
            EnvSetup forced = GetEnv(name);
            if (forced != null) return forced;
        }
        return m_currentEnv;
    }

    public Heightmap.Biome GetCurrentBiome() => m_currentBiome;

    public float GetDayFraction() => m_smoothDayFraction;

    private float DayFraction(double seconds) => m_dayLengthSec > 0 ? (float)(seconds % m_dayLengthSec / m_dayLengthSec) : 0.5f;

    public int GetDay() => GetDay(ZNet.instance != null ? ZNet.instance.GetTimeSeconds() : 0d);

    public int GetDay(double time) => m_dayLengthSec > 0 ? (int)(time / m_dayLengthSec) : 0;

    public Vector3 GetWindDir() => new Vector3(m_wind.x, 0f, m_wind.z);

    public float GetWindIntensity() => m_wind.w;

    public Color GetSunFogColor() => m_sunFogColor;

    public static bool IsNight()
    {
        if (s_instance == null) return false;
        EnvSetup env = s_instance.GetCurrentEnvironment();
        if (env != null && env.m_alwaysDark) return true;
        float f = s_instance.m_smoothDayFraction;
        return f < 0.25f || f > 0.75f;
    }

    public static bool IsWet()
    {
        EnvSetup env = s_instance != null ? s_instance.GetCurrentEnvironment() : null;
        return env != null && env.m_isWet;
    }
}
