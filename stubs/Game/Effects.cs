// Stand-in for the game's own classes (global namespace): the small visual effects - LightFlicker
// (torch and fire lights), Smoke (one puff of smoke), LodFadeInOut (an object that fades its own
// LODs in) and InstanceRenderer (many copies of one mesh drawn together, for grass). Plain bodies
// written from what the plugin and the example host need of them.
using System.Collections.Generic;
using UnityEngine;

// Makes a light's intensity flicker, after fading it in; a light with a time to live fades out
// and goes when that is over.
public class LightFlicker : MonoBehaviour
{
    public float m_flickerIntensity = 0.1f;
    public float m_flickerSpeed = 10f;

    // Seconds the light lives, 0 for ever.
    public float m_ttl;
    public float m_fadeInDuration = 0.2f;
    public float m_fadeOutDuration = 0.2f;

    private Light m_light;
    private float m_baseIntensity;
    private float m_time;
    private float m_offset;

    private void Awake()
    {
        m_light = GetComponent<Light>();
        m_baseIntensity = m_light != null ? m_light.intensity : 1f;
        m_time = 0f;
        m_offset = Random.Range(0f, 10f);
        if (m_light != null && m_fadeInDuration > 0f)
        {
            m_light.intensity = 0f;
        }
    }

    private void Update()
    {
        CustomUpdate();
    }

    public void CustomUpdate()
    {
        if (m_light == null)
        {
            return;
        }
        m_time += Time.deltaTime;
        float fade = m_fadeInDuration > 0f ? Mathf.Clamp01(m_time / m_fadeInDuration) : 1f;
        if (m_ttl > 0f && m_time > m_ttl)
        {
            float fadeOut = m_fadeOutDuration > 0f ? (m_time - m_ttl) / m_fadeOutDuration : 1f;
            if (fadeOut >= 1f)
            {
                Object.Destroy(gameObject);
                return;
            }
            fade *= 1f - fadeOut;
        }
        float wave = Mathf.Sin(m_time * m_flickerSpeed + m_offset) * 0.6f
            + Mathf.Sin(m_time * m_flickerSpeed * 2.3f + m_offset * 1.7f) * 0.4f;
        m_light.intensity = m_baseIntensity * fade * (1f + wave * m_flickerIntensity);
    }
}

// One puff of smoke: pushed towards its drift velocity every frame, and after its time to live
// it fades and goes.
public class Smoke : MonoBehaviour
{
    private static readonly List<Smoke> s_smoke = new List<Smoke>();

    // The velocity the puff is pushed towards, and how hard (per second).
    public Vector3 m_vel = new Vector3(0f, 1f, 0f);
    public float m_force = 2f;
    public float m_ttl = 10f;
    public float m_fadetime = 3f;

    private Rigidbody m_body;
    private float m_time;

    // Below zero until the puff starts fading.
    private float m_fadeTimer = -1f;

    private void Awake()
    {
        m_body = GetComponent<Rigidbody>();
        m_time = 0f;
        m_fadeTimer = -1f;
        s_smoke.Add(this);
    }

    private void OnDestroy()
    {
        s_smoke.Remove(this);
    }

    private void Update()
    {
        CustomUpdate(Time.deltaTime);
    }

    public void CustomUpdate(float deltaTime)
    {
        m_time += deltaTime;
        if (m_time > m_ttl)
        {
            StartFadeOut();
        }
        if (m_body != null)
        {
            m_body.linearVelocity = Vector3.MoveTowards(m_body.linearVelocity, m_vel, m_force * deltaTime);
        }
        if (m_fadeTimer >= 0f)
        {
            m_fadeTimer += deltaTime;
            if (m_fadeTimer >= m_fadetime)
            {
                Object.Destroy(gameObject);
            }
        }
    }

    public void StartFadeOut()
    {
        if (m_fadeTimer >= 0f)
        {
            return;
        }
        m_fadeTimer = 0f;
    }

    public bool IsFading() => m_fadeTimer >= 0f;

    public static int GetTotalSmoke() => s_smoke.Count;
}

// An object that fades its LODs in once, when it is made away from the camera.
public class LodFadeInOut : MonoBehaviour
{
    // Closer than this it appears at once.
    private const float FadeDistance = 20f;
    private static readonly Vector3 OutOfSight = new Vector3(100000f, 100000f, 100000f);

    private LODGroup m_lodGroup;
    private Vector3 m_originalReferencePoint;
    private bool m_hidden;

    private void Awake()
    {
        m_hidden = false;
        m_lodGroup = GetComponent<LODGroup>();
        Camera camera = Utils.GetMainCamera();
        if (m_lodGroup == null || camera == null
            || (camera.transform.position - transform.position).sqrMagnitude < FadeDistance * FadeDistance)
        {
            return;
        }
        m_originalReferencePoint = m_lodGroup.localReferencePoint;
        m_lodGroup.localReferencePoint = OutOfSight;
        m_hidden = true;
    }

    // On the next frame the LODs come back, cross fading in.
    private void Update()
    {
        if (!m_hidden || m_lodGroup == null)
        {
            return;
        }
        m_lodGroup.fadeMode = LODFadeMode.CrossFade;
        m_lodGroup.animateCrossFading = true;
        m_lodGroup.localReferencePoint = m_originalReferencePoint;
        m_hidden = false;
    }
}

// Draws many copies of one mesh in one go. With LOD on, copies thin out from m_lodMinDistance and
// are all gone at m_lodMaxDistance from the camera.
public class InstanceRenderer : MonoBehaviour
{
    public bool m_useLod;
    public float m_lodMinDistance = 5f;
    public float m_lodMaxDistance = 20f;

    private Matrix4x4[] m_instances = new Matrix4x4[16];
    private int m_instanceCount;

    private void Awake()
    {
        // A copy made from a prefab starts empty, with an array of its own.
        m_instances = new Matrix4x4[16];
        m_instanceCount = 0;
    }

    public void AddInstance(Matrix4x4 instance)
    {
        if (m_instanceCount == m_instances.Length)
        {
            var larger = new Matrix4x4[m_instances.Length * 2];
            System.Array.Copy(m_instances, larger, m_instanceCount);
            m_instances = larger;
        }
        m_instances[m_instanceCount++] = instance;
    }

    public int GetInstanceCount() => m_instanceCount;
}
