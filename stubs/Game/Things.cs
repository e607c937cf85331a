// Stand-in for the game's world objects (Piece, MineRock, MineRock5, TreeBase, Fireplace, Ship, Vagon, Thunder)
// and its shelter and liquid queries (Cover, Floating, LiquidType), for building and running WeatherOverhaul
// off the game.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public class Piece : MonoBehaviour
{
    private static readonly List<Piece> s_allPieces = new List<Piece>();

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Awake()
    {
        s_allPieces.Add(this);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void OnDestroy()
    {
        s_allPieces.Remove(this);
    }

    public static List<Piece> GetAllPieces() => s_allPieces;
}

public class MineRock : MonoBehaviour
{
}

// A rock of several areas, each a child; an area beaten down to nothing leaves the rock's mesh.
public class MineRock5 : MonoBehaviour
{
    public float m_health = 100f;

    private float[] m_areaHealth;

    private void Start()
    {
        m_areaHealth = new float[transform.childCount];
        for (int i = 0; i < m_areaHealth.Length; i++) m_areaHealth[i] = m_health;
    }

    public void Damage(int area, float damage)
    {
        if (m_areaHealth == null || area < 0 || area >= m_areaHealth.Length || m_areaHealth[area] <= 0f) return;
        m_areaHealth[area] -= damage;
        if (m_areaHealth[area] <= 0f) UpdateMesh();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void UpdateMesh()
    {
        for (int i = 0; i < m_areaHealth.Length; i++)
            transform.GetChild(i).gameObject.SetActive(m_areaHealth[i] > 0f);
    }
}

public class TreeBase : MonoBehaviour
{
}

public class Ship : MonoBehaviour
{
}

public class Vagon : MonoBehaviour
{
}

// Burns while it has fuel, a fuel every m_secPerFuel seconds.
public class Fireplace : MonoBehaviour
{
    public float m_startFuel = 3f;
    public float m_maxFuel = 10f;
    public float m_secPerFuel = 3000f;
    public bool m_infiniteFuel;

    private float m_fuel;

    private void Awake()
    {
        m_fuel = m_startFuel;
    }

    private void Update()
    {
        if (!m_infiniteFuel && m_fuel > 0f) m_fuel = Mathf.Max(0f, m_fuel - Time.deltaTime / m_secPerFuel);
    }

    public void AddFuel(float fuel) => m_fuel = Mathf.Min(m_maxFuel, m_fuel + fuel);

    public bool IsBurning() => m_infiniteFuel || m_fuel > 0f;
}

// A stormy weather's lightning: a flash somewhere around the camera at random intervals.
public class Thunder : MonoBehaviour
{
    public float m_strikeIntervalMin = 3f;
    public float m_strikeIntervalMax = 20f;
    public float m_flashDistanceMin = 50f;
    public float m_flashDistanceMax = 200f;
    public float m_flashAltitude = 100f;
    public GameObject m_flashEffect;

    private float m_strikeTimer = -1f;
    private Vector3 m_flashPos = Vector3.zero;

    private void Start()
    {
        m_strikeTimer = Random.Range(m_strikeIntervalMin, m_strikeIntervalMax);
    }

    private void Update()
    {
        if (m_strikeTimer <= 0f) return;
        m_strikeTimer -= Time.deltaTime;
        if (m_strikeTimer <= 0f) DoFlash();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void DoFlash()
    {
        m_strikeTimer = Random.Range(m_strikeIntervalMin, m_strikeIntervalMax);
        Camera cam = Utils.GetMainCamera();
        Vector3 center = cam != null ? cam.transform.position : transform.position;
        float angle = Random.Range(0f, Mathf.PI * 2f);
        float distance = Random.Range(m_flashDistanceMin, m_flashDistanceMax);
        m_flashPos = new Vector3(center.x + Mathf.Cos(angle) * distance, center.y + m_flashAltitude, center.z + Mathf.Sin(angle) * distance);
        if (m_flashEffect != null) Destroy(Instantiate(m_flashEffect, m_flashPos, Quaternion.identity), 2f);
    }
}

// Whether something solid is overhead.
public static class Cover
{
    private static int s_rayMask;

    public static bool IsUnderRoof(Vector3 startPos)
    {
        if (s_rayMask == 0) s_rayMask = LayerMask.GetMask("Default", "static_solid", "Default_small", "piece");
        return Physics.Raycast(startPos, Vector3.up, 100f, s_rayMask, QueryTriggerInteraction.Ignore);
    }
}

public enum LiquidType
{
    Water,
    Tar,
    All = 10,
}

// The liquid surface at a point: the sea, everywhere at the water level.
public class Floating : MonoBehaviour
{
    public static float GetLiquidLevel(Vector3 p, float waveFactor = 1f, LiquidType type = LiquidType.All)
    {
        if (ZoneSystem.instance == null || type == LiquidType.Tar) return -10000f;
        return ZoneSystem.instance.m_waterLevel;
    }
}
