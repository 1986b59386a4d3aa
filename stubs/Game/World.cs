// Stand-in for the game's own classes (global namespace): the world's network side and the creatures
// in it - ZDO, ZNetPeer, ZNet, ZNetView, ZNetScene, Character, Player, BaseAI, MonsterAI, AnimalAI.
// Plain bodies written from what the plugin and the example host need of them.
using System.Collections.Generic;
using UnityEngine;

// One networked object's data: which prefab it is made from and where it stands.
public class ZDO
{
    private readonly string m_prefabName;
    private readonly Vector3 m_position;
    private readonly Quaternion m_rotation;

    public ZDO(string prefabName, Vector3 position)
        : this(prefabName, position, Quaternion.identity)
    {
    }

    public ZDO(string prefabName, Vector3 position, Quaternion rotation)
    {
        m_prefabName = prefabName;
        m_position = position;
        m_rotation = rotation;
    }

    public string GetPrefabName() => m_prefabName;

    public Vector3 GetPosition() => m_position;

    public Quaternion GetRotation() => m_rotation;
}

// Another machine connected to this one, with the position it reports being at.
public class ZNetPeer
{
    public string m_playerName;
    public Vector3 m_refPos;

    public ZNetPeer(string playerName, Vector3 refPos)
    {
        m_playerName = playerName;
        m_refPos = refPos;
    }

    public Vector3 GetRefPos() => m_refPos;
}

// The network session: exists while a world is open, and is destroyed when it closes.
public class ZNet : MonoBehaviour
{
    public static ZNet instance;

    // A dedicated server has no local player and no camera; it only has its peers.
    public bool m_dedicated;

    private readonly List<ZNetPeer> m_peers = new List<ZNetPeer>();

    private void Awake()
    {
        instance = this;
    }

    private void OnDestroy()
    {
        if (instance == this)
        {
            instance = null;
        }
    }

    public bool IsDedicated() => m_dedicated;

    public List<ZNetPeer> GetPeers() => m_peers;

    public void AddPeer(ZNetPeer peer) => m_peers.Add(peer);

    // Where this machine is in the world: its player, else its camera.
    public Vector3 GetReferencePosition()
    {
        if (Player.m_localPlayer != null)
        {
            return Player.m_localPlayer.transform.position;
        }
        Camera camera = Utils.GetMainCamera();
        return camera != null ? camera.transform.position : Vector3.zero;
    }
}

// Ties a GameObject to its ZDO. ZNetScene.CreateObject hands the ZDO over while the object is made,
// so the object's other components already see it in their Awake.
public class ZNetView : MonoBehaviour
{
    // The ZDO of the object being created right now; null otherwise.
    internal static ZDO m_initZDO;

    private ZDO m_zdo;

    private void Awake()
    {
        TakeInitZDO();
    }

    private void OnDestroy()
    {
        if (m_zdo != null && ZNetScene.instance != null)
        {
            ZNetScene.instance.RemoveInstance(m_zdo, this);
        }
    }

    // A sibling's Awake may ask before this view's own Awake has run.
    private void TakeInitZDO()
    {
        if (m_zdo != null || m_initZDO == null)
        {
            return;
        }
        m_zdo = m_initZDO;
        m_initZDO = null;
        if (ZNetScene.instance != null)
        {
            ZNetScene.instance.AddInstance(m_zdo, this);
        }
    }

    public ZDO GetZDO()
    {
        if (m_zdo == null)
        {
            TakeInitZDO();
        }
        return m_zdo;
    }

    public bool IsValid() => GetZDO() != null;
}

// Makes the objects of the ZDOs that come near, from the prefabs it knows, a few each frame,
// nearest first, and keeps the list of objects made.
public class ZNetScene : MonoBehaviour
{
    public static ZNetScene instance;

    // Objects made per frame before the extra ones for a long queue.
    private static int m_maxCreatedPerFrame = 10;

    public List<GameObject> m_prefabs = new List<GameObject>();

    private readonly Dictionary<ZDO, ZNetView> m_instances = new Dictionary<ZDO, ZNetView>();

    // ZDOs that have come near and wait for their object.
    private readonly List<ZDO> m_waiting = new List<ZDO>();

    private readonly List<ZDO> m_tempToCreate = new List<ZDO>();
    private readonly HashSet<ZDO> m_tempHandled = new HashSet<ZDO>();

    private void Awake()
    {
        instance = this;
    }

    private void OnDestroy()
    {
        if (instance == this)
        {
            instance = null;
        }
    }

    private void Update()
    {
        if (m_waiting.Count == 0)
        {
            return;
        }
        int created = 0;
        CreateObjectsSorted(m_waiting, m_maxCreatedPerFrame, ref created);
    }

    // A ZDO has come near: its object is made on a coming frame.
    public void Enqueue(ZDO zdo)
    {
        m_waiting.Add(zdo);
    }

    public GameObject GetPrefab(string name)
    {
        foreach (GameObject prefab in m_prefabs)
        {
            if (prefab != null && prefab.name == name)
            {
                return prefab;
            }
        }
        return null;
    }

    public int NrOfInstances() => m_instances.Count;

    // Makes the ZDO's object from its prefab, where the ZDO stands. Null when the prefab is unknown.
    public GameObject CreateObject(ZDO zdo)
    {
        GameObject prefab = GetPrefab(zdo.GetPrefabName());
        if (prefab == null)
        {
            return null;
        }
        GameObject created;
        ZNetView.m_initZDO = zdo;
        try
        {
            created = Object.Instantiate(prefab, zdo.GetPosition(), zdo.GetRotation());
            if (created.GetComponent<ZNetView>() == null)
            {
                created.AddComponent<ZNetView>();
            }
        }
        finally
        {
            ZNetView.m_initZDO = null;
        }
        return created;
    }

    // Makes the objects of the near ZDOs that have none yet, nearest first: maxCreatedPerFrame of
    // them, and one more for each hundred waiting. Those handled leave the list.
    private void CreateObjectsSorted(List<ZDO> currentNearObjects, int maxCreatedPerFrame, ref int created)
    {
        m_tempToCreate.Clear();
        foreach (ZDO zdo in currentNearObjects)
        {
            if (!m_instances.ContainsKey(zdo))
            {
                m_tempToCreate.Add(zdo);
            }
        }
        int waiting = m_tempToCreate.Count;
        int count = maxCreatedPerFrame + waiting / 100;

        Vector3 reference = ZNet.instance != null ? ZNet.instance.GetReferencePosition() : Vector3.zero;
        m_tempToCreate.Sort((a, b) =>
            (a.GetPosition() - reference).sqrMagnitude.CompareTo((b.GetPosition() - reference).sqrMagnitude));

        m_tempHandled.Clear();
        foreach (ZDO zdo in m_tempToCreate)
        {
            if (created >= count)
            {
                break;
            }
            // A ZDO whose prefab is unknown can never be made, so it leaves the list too.
            m_tempHandled.Add(zdo);
            if (CreateObject(zdo) != null)
            {
                created++;
            }
        }
        // Those that already had an object are done as well.
        currentNearObjects.RemoveAll(zdo => m_tempHandled.Contains(zdo) || m_instances.ContainsKey(zdo));
    }

    internal void AddInstance(ZDO zdo, ZNetView view)
    {
        m_instances[zdo] = view;
    }

    internal void RemoveInstance(ZDO zdo, ZNetView view)
    {
        if (m_instances.TryGetValue(zdo, out ZNetView current) && ReferenceEquals(current, view))
        {
            m_instances.Remove(zdo);
        }
    }
}

// Anything that lives and moves: creatures and players.
public class Character : MonoBehaviour
{
    // Bosses are the big fights of each area.
    public bool m_boss;

    public bool IsBoss() => m_boss;
}

// A player. The first one made is the one playing on this machine.
public class Player : Character
{
    public static Player m_localPlayer;

    private static readonly List<Player> s_players = new List<Player>();

    // Seconds a teleport spends loading the area at the far end.
    public float m_teleportSeconds = 2f;

    private bool m_teleporting;
    private float m_teleportTimer;
    private Vector3 m_teleportTarget;

    private void Awake()
    {
        m_teleporting = false;
        s_players.Add(this);
        if (m_localPlayer == null)
        {
            m_localPlayer = this;
        }
    }

    private void OnDestroy()
    {
        s_players.Remove(this);
        if (m_localPlayer == this)
        {
            m_localPlayer = null;
        }
    }

    private void Update()
    {
        if (!m_teleporting)
        {
            return;
        }
        m_teleportTimer += Time.deltaTime;
        if (m_teleportTimer >= m_teleportSeconds)
        {
            transform.position = m_teleportTarget;
            m_teleporting = false;
        }
    }

    // Goes to the position after the teleport's loading time.
    public void TeleportTo(Vector3 position)
    {
        m_teleportTarget = position;
        m_teleportTimer = 0f;
        m_teleporting = true;
    }

    public bool IsTeleporting() => m_teleporting;

    public static List<Player> GetAllPlayers() => s_players;

    public static bool IsPlayerInRange(Vector3 point, float range)
    {
        float rangeSquared = range * range;
        foreach (Player player in s_players)
        {
            if (player != null && (player.transform.position - point).sqrMagnitude <= rangeSquared)
            {
                return true;
            }
        }
        return false;
    }
}

// A creature's mind. Its update runs on a fixed step, and each step runs its timers and moves it.
public class BaseAI : MonoBehaviour
{
    // Seconds between two AI steps.
    private const float StepSeconds = 0.05f;

    public float m_moveSpeed = 2f;

    // How often, and how far from where it was made, a creature wanders to a new spot.
    public float m_randomMoveInterval = 5f;
    public float m_randomMoveRange = 8f;

    protected ZNetView m_nview;
    protected Character m_character;

    private float m_stepTimer;
    private float m_timeSinceHurt;
    private float m_randomMoveTimer;
    private Vector3 m_spawnPoint;
    private Vector3 m_randomMoveTarget;
    private int m_updates;

    protected virtual void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        m_character = GetComponent<Character>();
        m_spawnPoint = transform.position;
        m_randomMoveTarget = m_spawnPoint;
        m_stepTimer = 0f;
        m_timeSinceHurt = 0f;
        m_randomMoveTimer = 0f;
        m_updates = 0;
    }

    protected void Update()
    {
        // A networked creature acts only once it has its data (a prefab never does).
        if (m_nview != null && !m_nview.IsValid())
        {
            return;
        }
        m_stepTimer += Time.deltaTime;
        while (m_stepTimer >= StepSeconds)
        {
            m_stepTimer -= StepSeconds;
            UpdateAI(StepSeconds);
        }
    }

    // One step of thinking over dt seconds. False when the creature couldn't think.
    public virtual bool UpdateAI(float dt)
    {
        m_updates++;
        m_timeSinceHurt += dt;
        m_randomMoveTimer -= dt;
        return true;
    }

    // Seconds since it was last hurt (nothing hurts it here, so since it was made): the sum of
    // every dt its steps were given.
    public float GetTimeSinceHurt() => m_timeSinceHurt;

    // How many steps it has thought.
    public int GetUpdateCount() => m_updates;

    protected void RandomMovement(float dt)
    {
        if (m_randomMoveTimer <= 0f)
        {
            m_randomMoveTimer = m_randomMoveInterval;
            float angle = Random.Range(0f, 2f * Mathf.PI);
            float distance = Random.Range(0f, m_randomMoveRange);
            m_randomMoveTarget = m_spawnPoint + new Vector3(Mathf.Cos(angle), 0f, Mathf.Sin(angle)) * distance;
        }
        MoveTowards(m_randomMoveTarget, dt);
    }

    protected void MoveTowards(Vector3 target, float dt)
    {
        target.y = transform.position.y;
        transform.position = Vector3.MoveTowards(transform.position, target, m_moveSpeed * dt);
    }

    protected void MoveAwayFrom(Vector3 from, float dt)
    {
        Vector3 away = transform.position - from;
        away.y = 0f;
        if (away.sqrMagnitude < 0.0001f)
        {
            away = Vector3.forward;
        }
        transform.position += away.normalized * (m_moveSpeed * dt);
    }

    protected static Player ClosestPlayer(Vector3 position, float range)
    {
        Player closest = null;
        float best = range * range;
        foreach (Player player in Player.GetAllPlayers())
        {
            if (player == null)
            {
                continue;
            }
            float distance = (player.transform.position - position).sqrMagnitude;
            if (distance <= best)
            {
                best = distance;
                closest = player;
            }
        }
        return closest;
    }
}

// A hostile creature: looks for a player now and then, and goes for the one it found.
public class MonsterAI : BaseAI
{
    public float m_viewRange = 30f;

    // Seconds between two looks for a player.
    public float m_targetSearchInterval = 2f;

    private float m_targetSearchTimer;
    private Player m_targetPlayer;

    protected override void Awake()
    {
        base.Awake();
        m_targetSearchTimer = 0f;
        m_targetPlayer = null;
    }

    public override bool UpdateAI(float dt)
    {
        if (!base.UpdateAI(dt))
        {
            return false;
        }
        m_targetSearchTimer -= dt;
        if (m_targetSearchTimer <= 0f)
        {
            m_targetSearchTimer = m_targetSearchInterval;
            m_targetPlayer = ClosestPlayer(transform.position, m_viewRange);
        }
        if (m_targetPlayer != null)
        {
            MoveTowards(m_targetPlayer.transform.position, dt);
        }
        else
        {
            RandomMovement(dt);
        }
        return true;
    }
}

// A shy animal: wanders, and runs from a player that comes close, for a while.
public class AnimalAI : BaseAI
{
    public float m_fleeRange = 10f;
    public float m_fleeTime = 3f;

    private float m_fleeTimer;
    private Vector3 m_fleeFrom;

    protected override void Awake()
    {
        base.Awake();
        m_fleeTimer = 0f;
    }

    public override bool UpdateAI(float dt)
    {
        if (!base.UpdateAI(dt))
        {
            return false;
        }
        Player near = ClosestPlayer(transform.position, m_fleeRange);
        if (near != null)
        {
            m_fleeFrom = near.transform.position;
            m_fleeTimer = m_fleeTime;
        }
        if (m_fleeTimer > 0f)
        {
            m_fleeTimer -= dt;
            MoveAwayFrom(m_fleeFrom, dt);
        }
        else
        {
            RandomMovement(dt);
        }
        return true;
    }
}
