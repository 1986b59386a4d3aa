// Stand-in for the game's own classes (global namespace): ClutterSystem, which lays grass and other
// small vegetation out in square patches around the camera. Plain bodies written from what the
// plugin and the example host need of it.
using System;
using System.Collections.Generic;
using UnityEngine;
using Random = UnityEngine.Random;
using Object = UnityEngine.Object;

public class ClutterSystem : MonoBehaviour
{
    public enum Quality
    {
        Disabled,
        Low,
        Med,
        High,
    }

    // One kind of vegetation and how much of it a patch gets.
    [Serializable]
    public class Clutter
    {
        public string m_name = "";
        public bool m_enabled = true;
        public GameObject m_prefab;

        // Pieces per patch at amount scale 1 and high quality.
        public int m_amount = 10;

        // Instanced clutter is one object per patch, drawing every piece through its InstanceRenderer;
        // the rest is one object per piece.
        public bool m_instanced;
        public float m_scaleMin = 1f;
        public float m_scaleMax = 1f;
    }

    // The clutter of one patch.
    private class PatchData
    {
        public Vector3 center;
        public List<GameObject> m_objects = new List<GameObject>();
    }

    public static ClutterSystem instance;

    // The quality picked in the game's settings; ApplySettings takes it up.
    public static Quality m_settingsQuality = Quality.High;

    public List<Clutter> m_clutter = new List<Clutter>();
    public float m_grassPatchSize = 8f;

    // How far from the camera patches are laid out.
    public float m_distance = 40f;
    public float m_amountScale = 1f;

    // The main menu's backdrop has its own clutter system.
    public bool m_menuHack;

    private Quality m_quality = Quality.High;
    private GameObject m_grassRoot;
    private Dictionary<Vector2Int, PatchData> m_patches = new Dictionary<Vector2Int, PatchData>();
    private List<PatchData> m_freePatches = new List<PatchData>();
    private readonly List<Vector2Int> m_tempIds = new List<Vector2Int>();

    private void Awake()
    {
        instance = this;
        m_quality = m_settingsQuality;
        m_patches = new Dictionary<Vector2Int, PatchData>();
        m_freePatches = new List<PatchData>();
        m_grassRoot = new GameObject("grassroot");
    }

    private void OnDestroy()
    {
        ClearAll();
        if (m_grassRoot != null)
        {
            Object.Destroy(m_grassRoot);
        }
        if (instance == this)
        {
            instance = null;
        }
    }

    // Takes up the quality chosen in the settings; everything laid out is made again for it.
    public void ApplySettings()
    {
        m_quality = m_settingsQuality;
        ClearAll();
    }

    public int GetPatchCount() => m_patches.Count;

    // Lays out the patches near the camera that are missing (one new one a frame), and drops the
    // ones that have fallen out of range.
    private void Update()
    {
        Camera camera = Utils.GetMainCamera();
        if (camera == null || m_quality == Quality.Disabled)
        {
            return;
        }
        Vector3 cameraPosition = camera.transform.position;
        float size = m_grassPatchSize;

        m_tempIds.Clear();
        foreach (KeyValuePair<Vector2Int, PatchData> patch in m_patches)
        {
            if (Distance2D(patch.Value.center, cameraPosition) > m_distance + size)
            {
                m_tempIds.Add(patch.Key);
            }
        }
        foreach (Vector2Int id in m_tempIds)
        {
            FreePatch(id);
        }

        // The ids in range, shown or not, nearest first.
        m_tempIds.Clear();
        int reach = Mathf.CeilToInt(m_distance / size);
        int cameraX = Mathf.FloorToInt(cameraPosition.x / size);
        int cameraZ = Mathf.FloorToInt(cameraPosition.z / size);
        for (int z = cameraZ - reach; z <= cameraZ + reach; z++)
        {
            for (int x = cameraX - reach; x <= cameraX + reach; x++)
            {
                Vector2Int id = new Vector2Int(x, z);
                if (Distance2D(PatchCenter(id), cameraPosition) <= m_distance)
                {
                    m_tempIds.Add(id);
                }
            }
        }
        m_tempIds.Sort((a, b) =>
            Distance2D(PatchCenter(a), cameraPosition).CompareTo(Distance2D(PatchCenter(b), cameraPosition)));

        bool generated = false;
        foreach (Vector2Int id in m_tempIds)
        {
            GeneratePatch(cameraPosition, id, ref generated);
        }
    }

    // Lays out patch p unless one was already laid out by this frame's calls (generated).
    private void GeneratePatch(Vector3 camPos, Vector2Int p, ref bool generated)
    {
        if (generated || m_patches.ContainsKey(p))
        {
            return;
        }
        PatchData patch = GenerateVegPatch(p, m_grassPatchSize);
        if (patch != null)
        {
            m_patches[p] = patch;
        }
        generated = true;
    }

    // Places every clutter kind's pieces over the patch, from a random seeded by the patch, so a
    // patch comes out the same each time it is laid out.
    private PatchData GenerateVegPatch(Vector2Int patchID, float size)
    {
        PatchData patch = AllocatePatch();
        patch.center = PatchCenter(patchID);
        float half = size / 2f;
        float qualityScale = QualityScale();

        Random.State previous = Random.state;
        Random.InitState(patchID.x * 73856093 ^ patchID.y * 19349663);
        foreach (Clutter clutter in m_clutter)
        {
            if (!clutter.m_enabled || clutter.m_prefab == null)
            {
                continue;
            }
            int amount = Mathf.RoundToInt(clutter.m_amount * m_amountScale * qualityScale);
            if (amount <= 0)
            {
                continue;
            }
            InstanceRenderer renderer = null;
            if (clutter.m_instanced)
            {
                GameObject holder = Object.Instantiate(clutter.m_prefab, patch.center, Quaternion.identity, m_grassRoot.transform);
                renderer = holder.GetComponent<InstanceRenderer>();
                patch.m_objects.Add(holder);
            }
            for (int i = 0; i < amount; i++)
            {
                Vector3 position = patch.center + new Vector3(Random.Range(-half, half), 0f, Random.Range(-half, half));
                position.y = Heightmap.GetGroundHeight(position);
                Quaternion rotation = Quaternion.Euler(0f, Random.Range(0f, 360f), 0f);
                float scale = Random.Range(clutter.m_scaleMin, clutter.m_scaleMax);
                if (clutter.m_instanced)
                {
                    if (renderer != null)
                    {
                        renderer.AddInstance(Matrix4x4.TRS(position, rotation, Vector3.one * scale));
                    }
                }
                else
                {
                    patch.m_objects.Add(Object.Instantiate(clutter.m_prefab, position, rotation, m_grassRoot.transform));
                }
            }
        }
        Random.state = previous;
        return patch;
    }

    // An empty patch, reused from the ones dropped when there are any.
    private PatchData AllocatePatch()
    {
        if (m_freePatches.Count > 0)
        {
            PatchData reused = m_freePatches[m_freePatches.Count - 1];
            m_freePatches.RemoveAt(m_freePatches.Count - 1);
            return reused;
        }
        return new PatchData();
    }

    private void FreePatch(Vector2Int id)
    {
        if (!m_patches.TryGetValue(id, out PatchData patch))
        {
            return;
        }
        m_patches.Remove(id);
        foreach (GameObject placed in patch.m_objects)
        {
            if (placed != null)
            {
                Object.Destroy(placed);
            }
        }
        patch.m_objects.Clear();
        m_freePatches.Add(patch);
    }

    // Drops the patches reaching into the square around center, so they are laid out again.
    public void ResetGrass(Vector3 center, float radius)
    {
        float half = m_grassPatchSize / 2f;
        m_tempIds.Clear();
        foreach (KeyValuePair<Vector2Int, PatchData> patch in m_patches)
        {
            Vector3 p = patch.Value.center;
            bool inX = p.x + half >= center.x - radius && p.x - half <= center.x + radius;
            bool inZ = p.z + half >= center.z - radius && p.z - half <= center.z + radius;
            if (inX && inZ)
            {
                m_tempIds.Add(patch.Key);
            }
        }
        foreach (Vector2Int id in m_tempIds)
        {
            FreePatch(id);
        }
    }

    // Drops every patch, so all are laid out again.
    public void ClearAll()
    {
        m_tempIds.Clear();
        m_tempIds.AddRange(m_patches.Keys);
        foreach (Vector2Int id in m_tempIds)
        {
            FreePatch(id);
        }
    }

    private Vector3 PatchCenter(Vector2Int id)
    {
        float size = m_grassPatchSize;
        return new Vector3(id.x * size + size / 2f, 0f, id.y * size + size / 2f);
    }

    private float QualityScale()
    {
        switch (m_quality)
        {
            case Quality.Low:
                return 0.5f;
            case Quality.Med:
                return 0.75f;
            case Quality.High:
                return 1f;
            default:
                return 0f;
        }
    }

    private static float Distance2D(Vector3 a, Vector3 b)
    {
        float x = a.x - b.x;
        float z = a.z - b.z;
        return Mathf.Sqrt(x * x + z * z);
    }
}
