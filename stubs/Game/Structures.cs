// Stand-in for the game's own classes (global namespace): WearNTear, a building piece. Every so
// often it works its support out from the pieces under and beside it (full on the ground, less for
// each step away from it), and a piece left without support wears down and falls. Plain bodies
// written from what the plugin and the example host need of it.
using System.Collections.Generic;
using UnityEngine;

public class WearNTear : MonoBehaviour
{
    // A wooden piece's support: full on the ground, the least that holds it up, and what a step up
    // or a step aside costs.
    private const float MaxSupport = 100f;
    private const float MinSupport = 10f;
    private const float VerticalLoss = 12.5f;
    private const float HorizontalLoss = 20f;

    // Seconds between two support checks of a piece.
    private const float SupportInterval = 0.5f;

    // Pieces whose centres are this close touch.
    private const float TouchDistance = 2.5f;

    // A piece standing this close to the ground rests on it.
    private const float GroundDistance = 0.5f;

    private static readonly List<WearNTear> s_allInstances = new List<WearNTear>();

    public float m_health = 100f;

    // Whether a piece without support wears down.
    public bool m_noSupportWear = true;

    private ZNetView m_nview;
    private float m_support;
    private float m_supportTimer;
    private bool m_live;

    // The touching pieces, found once and kept until the support cache is cleared.
    private List<WearNTear> m_supportNeighbours;

    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        m_supportNeighbours = null;
        m_support = MaxSupport;
        m_supportTimer = Random.Range(0f, SupportInterval);
        // A networked piece is live once it has its data (a prefab never is).
        m_live = m_nview == null || m_nview.GetZDO() != null;
        if (!m_live)
        {
            return;
        }
        s_allInstances.Add(this);
        ClearNeighboursSupport();
    }

    private void OnDestroy()
    {
        if (!m_live)
        {
            return;
        }
        s_allInstances.Remove(this);
        ClearNeighboursSupport();
    }

    private void Update()
    {
        if (!m_live)
        {
            return;
        }
        m_supportTimer += Time.deltaTime;
        if (m_supportTimer < SupportInterval)
        {
            return;
        }
        m_supportTimer -= SupportInterval;
        UpdateSupport();
        if (m_noSupportWear && !HaveSupport())
        {
            // Loses half its health a second, and falls once it has none.
            m_health -= 100f * SupportInterval;
            if (m_health <= 0f)
            {
                Object.Destroy(gameObject);
            }
        }
    }

    // The touching pieces are found again at the next support check.
    public void ClearCachedSupport()
    {
        m_supportNeighbours = null;
    }

    // Support: the most on the ground, else the best any piece under or beside it passes on, less
    // the loss for that step.
    private void UpdateSupport()
    {
        Vector3 position = transform.position;
        if (position.y - Heightmap.GetGroundHeight(position) <= GroundDistance)
        {
            m_support = MaxSupport;
            return;
        }
        if (m_supportNeighbours == null)
        {
            m_supportNeighbours = FindNeighbours();
        }
        float best = 0f;
        foreach (WearNTear other in m_supportNeighbours)
        {
            if (other == null)
            {
                continue;
            }
            Vector3 offset = other.transform.position - position;
            // A piece above doesn't hold this one up.
            if (offset.y > 0.1f)
            {
                continue;
            }
            float across = Mathf.Sqrt(offset.x * offset.x + offset.z * offset.z);
            bool under = -offset.y > across;
            float passed = other.m_support - (under ? VerticalLoss : HorizontalLoss);
            best = Mathf.Max(best, passed);
        }
        m_support = Mathf.Clamp(best, 0f, MaxSupport);
    }

    public bool HaveSupport() => m_support >= MinSupport;

    public float GetSupport() => m_support;

    private List<WearNTear> FindNeighbours()
    {
        var found = new List<WearNTear>();
        float reach = TouchDistance * TouchDistance;
        foreach (WearNTear other in s_allInstances)
        {
            if (other != null && other != this && (other.transform.position - transform.position).sqrMagnitude <= reach)
            {
                found.Add(other);
            }
        }
        return found;
    }

    // A piece built or removed changes what its neighbours rest on.
    private void ClearNeighboursSupport()
    {
        foreach (WearNTear other in FindNeighbours())
        {
            other.ClearCachedSupport();
        }
    }
}
