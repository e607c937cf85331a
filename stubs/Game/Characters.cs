// Stand-in for the game's characters (Character, Player), for building and running WeatherOverhaul off the
// game: each keeps its health, its velocity from its own movement, and whether it stands in an interior.
using System.Collections.Generic;
using UnityEngine;

public class Character : MonoBehaviour
{
    // The game keeps its dungeons and house interiors far above the world.
    public const float InteriorHeight = 3000f;

    private static readonly List<Character> s_characters = new List<Character>();

    public float m_health = 100f;
    public bool m_inAttack;

    protected ZNetView m_nview;
    private Vector3 m_lastPosition;
    private Vector3 m_currentVel;

    protected virtual void Awake()
    {
        s_characters.Add(this);
        m_nview = GetComponent<ZNetView>();
        m_lastPosition = transform.position;
    }

    protected virtual void OnDestroy()
    {
        s_characters.Remove(this);
    }

    protected virtual void Update()
    {
        float dt = Time.deltaTime;
        Vector3 p = transform.position;
        m_currentVel = dt > 0f ? (p - m_lastPosition) / dt : Vector3.zero;
        m_lastPosition = p;
    }

    public static List<Character> GetAllCharacters() => s_characters;

    public static bool InInterior(Vector3 position) => position.y > InteriorHeight;

    public bool InInterior() => InInterior(transform.position);

    public bool IsDead() => m_health <= 0f;

    public Vector3 GetVelocity() => m_currentVel;

    public bool InAttack() => m_inAttack;

    public ZDOID GetZDOID() => m_nview != null && m_nview.IsValid() ? m_nview.GetZDO().m_uid : ZDOID.None;
}

public class Player : Character
{
    public static Player m_localPlayer;

    private static readonly List<Player> s_players = new List<Player>();

    private bool m_teleporting;
    private Vector3 m_teleportTargetPos;

    protected override void Awake()
    {
        base.Awake();
        s_players.Add(this);
    }

    protected override void OnDestroy()
    {
        base.OnDestroy();
        s_players.Remove(this);
        if (m_localPlayer == this) m_localPlayer = null;
    }

    protected override void Update()
    {
        // A teleport lands one frame after it was asked for.
        if (m_teleporting)
        {
            transform.position = m_teleportTargetPos;
            m_teleporting = false;
        }
        base.Update();
    }

    public void SetLocalPlayer() => m_localPlayer = this;

    public static List<Player> GetAllPlayers() => s_players;

    public bool TeleportTo(Vector3 pos, Quaternion rot, bool distantTeleport)
    {
        if (m_teleporting) return false;
        m_teleporting = true;
        m_teleportTargetPos = pos;
        transform.rotation = rot;
        return true;
    }

    public bool IsTeleporting() => m_teleporting;
}
