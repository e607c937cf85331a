// Stand-in for the game's network and zone layer (ZNet, ZNetScene, ZNetView, ZDO, ZDOID, ZoneSystem and its
// locations), for building and running WeatherOverhaul off the game: one local peer whose clock runs with the
// frames, an instance registry, the world's global keys and its location prefabs.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using SoftReferenceableAssets;
using UnityEngine;

/// <summary>
/// ZNetView.Awake creates a ZDO only when a ZNetScene exists. The ZDO is owned by ZNet's session
/// id, or by 1 when there is no ZNet, and its id comes from a static counter that starts at 1. It
/// records the view's position and stays registered in ZNetScene until OnDestroy removes it. ZNet's
/// clock starts at 2040 seconds and gains Time.deltaTime each Update. Global keys are stored
/// lower-cased, so their lookups ignore case. SoftReference only counts loads, and Asset stays null
/// until Load and again after the matching Release.
/// </summary>
public struct ZDOID : IEquatable<ZDOID>
{
    public static readonly ZDOID None = new ZDOID(0L, 0u);

    public long UserID { get; }
    public uint ID { get; }

    public ZDOID(long userID, uint id)
    {
        UserID = userID;
        ID = id;
    }

    public bool IsNone() => UserID == 0L && ID == 0u;
    public bool Equals(ZDOID other) => UserID == other.UserID && ID == other.ID;
    public override bool Equals(object obj) => obj is ZDOID other && Equals(other);
    public override int GetHashCode() => UserID.GetHashCode() ^ (int)ID;
    public static bool operator ==(ZDOID a, ZDOID b) => a.Equals(b);
    public static bool operator !=(ZDOID a, ZDOID b) => !a.Equals(b);
    public override string ToString() => UserID + ":" + ID;
}

public class ZDO
{
    private static uint s_nextId = 1u;

    public ZDOID m_uid;
    private Vector3 m_position;

    public ZDO(long owner)
    {
        m_uid = new ZDOID(owner, s_nextId++);
    }

    public bool IsValid() => !m_uid.IsNone();
    public Vector3 GetPosition() => m_position;
    public void SetPosition(Vector3 pos) => m_position = pos;
}

public class ZNet : MonoBehaviour
{
    public struct PlayerInfo
    {
        public string m_name;
        public ZDOID m_characterID;
        public bool m_publicPosition;
        public Vector3 m_position;
    }

    public struct SimulationDistance
    {
        public int NearSimulationDistance;
        public int FarSimulationDistance;
    }

    private static ZNet s_instance;
    public static ZNet instance => s_instance;

    private static World m_world;
    public static World World => m_world;

    public bool m_isServer = true;
    public bool m_isDedicated;
    public int m_nearSimulationDistance = 2;
    public int m_farSimulationDistance = 4;
    public long m_sessionID = 1L;

    private double m_netTime = 2040d;
    private readonly List<PlayerInfo> m_players = new List<PlayerInfo>();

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
        m_netTime += Time.deltaTime;
    }

    public static void SetWorld(World world) => m_world = world;

    public bool IsServer() => m_isServer;
    public bool IsDedicated() => m_isDedicated;
    public string GetWorldName() => m_world != null ? m_world.m_name : null;
    public double GetTimeSeconds() => m_netTime;
    public void SetNetTime(double time) => m_netTime = time;
    public long GetUID() => m_sessionID;

    public SimulationDistance GetSyncedSimulationDistance() =>
        new SimulationDistance { NearSimulationDistance = m_nearSimulationDistance, FarSimulationDistance = m_farSimulationDistance };

    public List<PlayerInfo> GetPlayerList() => m_players;
}

public class ZNetScene : MonoBehaviour
{
    private static ZNetScene s_instance;
    public static ZNetScene instance => s_instance;

    private readonly Dictionary<ZDO, ZNetView> m_instances = new Dictionary<ZDO, ZNetView>();

    private void Awake()
    {
        s_instance = this;
    }

    private void OnDestroy()
    {
        if (s_instance == this) s_instance = null;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void AddInstance(ZDO zdo, ZNetView nview)
    {
        m_instances[zdo] = nview;
    }

    public void RemoveInstance(ZDO zdo) => m_instances.Remove(zdo);

    public int NrOfInstances() => m_instances.Count;
}

public class ZNetView : MonoBehaviour
{
    private ZDO m_zdo;

    private void Awake()
    {
        if (ZNetScene.instance == null) return;
        m_zdo = new ZDO(ZNet.instance != null ? ZNet.instance.GetUID() : 1L);
        m_zdo.SetPosition(transform.position);
        ZNetScene.instance.AddInstance(m_zdo, this);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void OnDestroy()
    {
        if (m_zdo != null && ZNetScene.instance != null) ZNetScene.instance.RemoveInstance(m_zdo);
        m_zdo = null;
    }

    public bool IsValid() => m_zdo != null && m_zdo.IsValid();
    public ZDO GetZDO() => m_zdo;
}

public class ZoneSystem : MonoBehaviour
{
    public class ZoneLocation
    {
        public bool m_enable = true;
        public string m_prefabName = "";
        public SoftReference<GameObject> m_prefab;
    }

    private static ZoneSystem s_instance;
    public static ZoneSystem instance => s_instance;

    public float m_waterLevel = 30f;
    public float m_zoneSize = 64f;
    public List<ZoneLocation> m_locations = new List<ZoneLocation>();

    private readonly HashSet<string> m_globalKeys = new HashSet<string>();
    private int m_solidRayMask;

    private void Awake()
    {
        s_instance = this;
        m_solidRayMask = LayerMask.GetMask("Default", "static_solid", "Default_small", "piece", "terrain");
    }

    private void OnDestroy()
    {
        if (s_instance == this) s_instance = null;
    }

    public bool GetGlobalKey(string name) => m_globalKeys.Contains(name.ToLowerInvariant());
    public void SetGlobalKey(string name) => m_globalKeys.Add(name.ToLowerInvariant());
    public void RemoveGlobalKey(string name) => m_globalKeys.Remove(name.ToLowerInvariant());
    public List<string> GetGlobalKeys() => new List<string>(m_globalKeys);

    // The loaded ground under a point, else the generator's.
    public float GetGroundHeight(Vector3 p)
    {
        if (Heightmap.GetHeight(p, out float height)) return height;
        return WorldGenerator.instance != null ? WorldGenerator.instance.GetHeight(p.x, p.z) : p.y;
    }

    // The highest solid surface under a point: a collider hit from above, or the ground.
    public bool GetSolidHeight(Vector3 p, out float height, int heightMargin = 1000)
    {
        Vector3 top = p + Vector3.up * heightMargin;
        bool ground = Heightmap.GetHeight(p, out height);
        if (Physics.Raycast(top, Vector3.down, out RaycastHit hit, 2000f, m_solidRayMask, QueryTriggerInteraction.Ignore)
            && (!ground || hit.point.y > height))
        {
            height = hit.point.y;
            return true;
        }
        return ground;
    }
}

namespace SoftReferenceableAssets
{
    // An asset loaded on demand: Asset is there between Load and the last Release.
    public class SoftReference<T> where T : UnityEngine.Object
    {
        private readonly T m_asset;
        private int m_loads;

        public SoftReference(T asset)
        {
            m_asset = asset;
        }

        public bool IsValid => m_asset != null;
        public bool IsLoaded => m_loads > 0;
        public T Asset => m_loads > 0 ? m_asset : null;

        public void Load() => m_loads++;

        public void Release()
        {
            if (m_loads > 0) m_loads--;
        }
    }
}
