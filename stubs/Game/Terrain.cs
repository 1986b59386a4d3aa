// Stand-in for the game's own classes (global namespace): Heightmap, the ground of one zone. It
// works its heights out from the world's ground shape and the terrain edits made so far, and
// builds a collision mesh and a render mesh from them. Plain bodies written from what the plugin
// and the example host need of it.
using System.Collections.Generic;
using UnityEngine;

public class Heightmap : MonoBehaviour
{
    // A raise (or, below zero, a dig) of the ground, fading out towards its radius.
    private struct TerrainEdit
    {
        public Vector3 Center;
        public float Radius;
        public float Delta;
    }

    private static readonly List<Heightmap> s_heightmaps = new List<Heightmap>();
    private static readonly List<TerrainEdit> s_edits = new List<TerrainEdit>();

    // Cells along each side, and metres per cell.
    public int m_width = 32;
    public float m_scale = 1f;

    // Far zones are drawn from a coarse heightmap that has no collision.
    public bool m_isDistantLod;
    public Material m_material;

    // (m_width + 1) squared heights, row by row, relative to the heightmap's own height.
    private List<float> m_heights = new List<float>();

    private Mesh m_collisionMesh;
    private Mesh m_renderMesh;
    private MeshCollider m_collider;
    private MeshFilter m_meshFilter;
    private MeshRenderer m_meshRenderer;
    private Bounds m_bounds;
    private BoundingSphere m_boundingSphere;
    private bool m_buildPending;

    private void Awake()
    {
        m_heights = new List<float>();
        m_collisionMesh = null;
        m_renderMesh = null;
        m_buildPending = true;
        s_heightmaps.Add(this);
    }

    private void OnDestroy()
    {
        s_heightmaps.Remove(this);
        if (m_collisionMesh != null)
        {
            Object.Destroy(m_collisionMesh);
        }
        if (m_renderMesh != null)
        {
            Object.Destroy(m_renderMesh);
        }
    }

    // The ground is built on the first frame, once the zone's settings are in place.
    private void Update()
    {
        if (m_buildPending)
        {
            Build();
        }
    }

    private void Build()
    {
        m_buildPending = false;
        SetupComponents();
        Generate();
        RebuildCollisionMesh();
        RebuildRenderMesh();
    }

    // The ground changed: heights and meshes are made again.
    public void Regenerate()
    {
        m_buildPending = false;
        SetupComponents();
        Generate();
        RebuildCollisionMesh();
        RebuildRenderMesh();
    }

    private void SetupComponents()
    {
        if (m_meshFilter == null)
        {
            m_meshFilter = GetComponent<MeshFilter>();
            if (m_meshFilter == null)
            {
                m_meshFilter = gameObject.AddComponent<MeshFilter>();
            }
        }
        if (m_meshRenderer == null)
        {
            m_meshRenderer = GetComponent<MeshRenderer>();
            if (m_meshRenderer == null)
            {
                m_meshRenderer = gameObject.AddComponent<MeshRenderer>();
            }
        }
        m_meshRenderer.sharedMaterial = m_material;
        if (m_collider == null && !m_isDistantLod)
        {
            m_collider = GetComponent<MeshCollider>();
            if (m_collider == null)
            {
                m_collider = gameObject.AddComponent<MeshCollider>();
            }
        }
    }

    private void Generate()
    {
        int samples = m_width + 1;
        Vector3 origin = Origin();
        m_heights.Clear();
        for (int z = 0; z < samples; z++)
        {
            for (int x = 0; x < samples; x++)
            {
                Vector3 point = origin + new Vector3(x * m_scale, 0f, z * m_scale);
                m_heights.Add(GetGroundHeight(point) - transform.position.y);
            }
        }
    }

    // The mesh the ground is walked on; it also gives the zone's bounds.
    private void RebuildCollisionMesh()
    {
        if (m_collisionMesh == null)
        {
            m_collisionMesh = new Mesh();
            m_collisionMesh.name = "Heightmap collision";
        }
        FillGrid(m_collisionMesh, false);
        if (m_collider != null)
        {
            m_collider.sharedMesh = m_collisionMesh;
        }

        float lowest = float.MaxValue;
        float highest = float.MinValue;
        foreach (float height in m_heights)
        {
            lowest = Mathf.Min(lowest, height);
            highest = Mathf.Max(highest, height);
        }
        if (m_heights.Count == 0)
        {
            lowest = 0f;
            highest = 0f;
        }
        float side = m_width * m_scale;
        Vector3 center = transform.position + new Vector3(0f, (lowest + highest) / 2f, 0f);
        m_bounds = new Bounds(center, new Vector3(side, highest - lowest, side));
        m_boundingSphere = new BoundingSphere(center, m_bounds.extents.magnitude);
    }

    // The mesh the ground is drawn with.
    private void RebuildRenderMesh()
    {
        if (m_renderMesh == null)
        {
            m_renderMesh = new Mesh();
            m_renderMesh.name = "Heightmap render";
        }
        FillGrid(m_renderMesh, true);
        m_meshFilter.sharedMesh = m_renderMesh;
    }

    private void FillGrid(Mesh mesh, bool forDrawing)
    {
        int samples = m_width + 1;
        float half = m_width * m_scale / 2f;
        var vertices = new Vector3[samples * samples];
        var uv = forDrawing ? new Vector2[samples * samples] : null;
        for (int z = 0; z < samples; z++)
        {
            for (int x = 0; x < samples; x++)
            {
                int i = z * samples + x;
                float height = i < m_heights.Count ? m_heights[i] : 0f;
                vertices[i] = new Vector3(x * m_scale - half, height, z * m_scale - half);
                if (forDrawing)
                {
                    uv[i] = new Vector2(x / (float)m_width, z / (float)m_width);
                }
            }
        }
        var triangles = new int[m_width * m_width * 6];
        int t = 0;
        for (int z = 0; z < m_width; z++)
        {
            for (int x = 0; x < m_width; x++)
            {
                int corner = z * samples + x;
                triangles[t++] = corner;
                triangles[t++] = corner + samples;
                triangles[t++] = corner + 1;
                triangles[t++] = corner + 1;
                triangles[t++] = corner + samples;
                triangles[t++] = corner + samples + 1;
            }
        }
        mesh.vertices = vertices;
        mesh.triangles = triangles;
        if (forDrawing)
        {
            mesh.uv = uv;
            mesh.RecalculateNormals();
        }
        mesh.RecalculateBounds();
    }

    private Vector3 Origin()
    {
        float half = m_width * m_scale / 2f;
        return transform.position - new Vector3(half, 0f, half);
    }

    // The world's ground: gentle hills, with the edits made so far.
    public static float GetGroundHeight(Vector3 point)
    {
        float height = 2f * Mathf.Sin(point.x * 0.05f) * Mathf.Cos(point.z * 0.05f);
        foreach (TerrainEdit edit in s_edits)
        {
            float x = point.x - edit.Center.x;
            float z = point.z - edit.Center.z;
            float distance = Mathf.Sqrt(x * x + z * z);
            if (distance < edit.Radius)
            {
                height += edit.Delta * (1f - distance / edit.Radius);
            }
        }
        return height;
    }

    // Raises (delta above zero) or digs the ground around center; the zones it reaches are
    // regenerated.
    public static void ModifyTerrain(Vector3 center, float radius, float delta)
    {
        s_edits.Add(new TerrainEdit { Center = center, Radius = radius, Delta = delta });
        foreach (Heightmap heightmap in s_heightmaps.ToArray())
        {
            if (heightmap == null)
            {
                continue;
            }
            float reach = heightmap.m_width * heightmap.m_scale / 2f + radius;
            Vector3 offset = heightmap.transform.position - center;
            if (Mathf.Abs(offset.x) <= reach && Mathf.Abs(offset.z) <= reach)
            {
                heightmap.Regenerate();
            }
        }
    }

    // Forgets every edit, as a new world would.
    public static void ClearTerrainEdits() => s_edits.Clear();
}
