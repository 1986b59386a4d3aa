// Stand-in for the Unity engine (UnityEngine): cameras, lights, renderers, meshes, LOD groups,
// textures, fog and quality settings, layers and frame timings. Nothing is drawn; each keeps the
// values given to it and hands them back.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public class Camera : Behaviour
    {
        private const int LayerCount = 32;

        private float[] cullDistances = new float[LayerCount];

        public float fieldOfView { get; set; } = 60f;
        public float farClipPlane { get; set; } = 1000f;

        // Per layer distance beyond which that layer isn't drawn; 0 means the far clip plane. Copied
        // in and out, as the engine does.
        public float[] layerCullDistances
        {
            get => (float[])cullDistances.Clone();
            set
            {
                if (value == null || value.Length != LayerCount)
                {
                    throw new ArgumentException("layerCullDistances needs exactly " + LayerCount + " entries.");
                }
                cullDistances = (float[])value.Clone();
            }
        }

        public bool layerCullSpherical { get; set; }

        // The first enabled camera on an active object tagged "MainCamera".
        public static Camera main
        {
            get
            {
                foreach (Camera camera in Object.FindObjectsByType<Camera>(FindObjectsSortMode.InstanceID))
                {
                    if (camera.enabled && camera.CompareTag("MainCamera"))
                    {
                        return camera;
                    }
                }
                return null;
            }
        }
    }

    public class Light : Behaviour
    {
        public float intensity { get; set; } = 1f;
    }

    public class Renderer : Component
    {
        private Material[] materials = new Material[0];

        // Copied in and out, as the engine does.
        public Material[] sharedMaterials
        {
            get => (Material[])materials.Clone();
            set => materials = value != null ? (Material[])value.Clone() : new Material[0];
        }

        public Material sharedMaterial
        {
            get => materials.Length > 0 ? materials[0] : null;
            set
            {
                if (materials.Length == 0)
                {
                    materials = new Material[1];
                }
                materials[0] = value;
            }
        }

        // The world box around the mesh drawn; a point at the object's position without one.
        public Bounds bounds
        {
            get
            {
                Mesh mesh = DrawnMesh();
                if (mesh == null)
                {
                    return new Bounds(transform.position, Vector3.zero);
                }
                Bounds local = mesh.bounds;
                Matrix4x4 toWorld = transform.localToWorldMatrix;
                var world = new Bounds(toWorld.MultiplyPoint3x4(local.center), Vector3.zero);
                for (int corner = 0; corner < 8; corner++)
                {
                    var offset = new Vector3(
                        (corner & 1) == 0 ? -local.extents.x : local.extents.x,
                        (corner & 2) == 0 ? -local.extents.y : local.extents.y,
                        (corner & 4) == 0 ? -local.extents.z : local.extents.z);
                    world.Encapsulate(toWorld.MultiplyPoint3x4(local.center + offset));
                }
                return world;
            }
        }

        internal virtual Mesh DrawnMesh() => null;
    }

    public class MeshRenderer : Renderer
    {
        internal override Mesh DrawnMesh() => GetComponent<MeshFilter>()?.sharedMesh;
    }

    public class SkinnedMeshRenderer : Renderer
    {
        public Mesh sharedMesh { get; set; }

        internal override Mesh DrawnMesh() => sharedMesh;
    }

    public class MeshFilter : Component
    {
        public Mesh sharedMesh { get; set; }
    }

    public class Mesh : Object
    {
        private Vector3[] meshVertices = new Vector3[0];
        private int[] meshTriangles = new int[0];
        private Vector2[] meshUv = new Vector2[0];

        public Mesh()
        {
            name = "";
        }

        // Setting the vertices fits the bounds to them.
        public Vector3[] vertices
        {
            get => (Vector3[])meshVertices.Clone();
            set
            {
                meshVertices = value != null ? (Vector3[])value.Clone() : new Vector3[0];
                RecalculateBounds();
            }
        }

        public int[] triangles
        {
            get => (int[])meshTriangles.Clone();
            // Setting the triangles leaves the bounds as they are here, whereas Unity recalculates
            // the mesh's bounding volume whenever a triangle array is assigned.
            set => meshTriangles = value != null ? (int[])value.Clone() : new int[0];
        }

        public Vector2[] uv
        {
            get => (Vector2[])meshUv.Clone();
            set => meshUv = value != null ? (Vector2[])value.Clone() : new Vector2[0];
        }

        public Bounds bounds { get; set; }

        public void RecalculateBounds()
        {
            if (meshVertices.Length == 0)
            {
                bounds = default;
                return;
            }
            var fitted = new Bounds(meshVertices[0], Vector3.zero);
            foreach (Vector3 vertex in meshVertices)
            {
                fitted.Encapsulate(vertex);
            }
            bounds = fitted;
        }

        // No normals are kept.
        public void RecalculateNormals()
        {
        }
    }

    public enum LODFadeMode
    {
        None,
        CrossFade,
        SpeedTree,
    }

    public struct LOD
    {
        public float screenRelativeTransitionHeight;
        public Renderer[] renderers;

        public LOD(float screenRelativeTransitionHeight, Renderer[] renderers)
        {
            this.screenRelativeTransitionHeight = screenRelativeTransitionHeight;
            this.renderers = renderers;
        }
    }

    public class LODGroup : Component
    {
        internal const float DefaultCrossFadeAnimationDuration = 0.5f;

        private LOD[] lods = new LOD[0];

        // How long an animated cross fade between levels lasts, for every group.
        public static float crossFadeAnimationDuration { get; set; } = DefaultCrossFadeAnimationDuration;

        public float size { get; set; } = 1f;
        public Vector3 localReferencePoint { get; set; }
        public LODFadeMode fadeMode { get; set; }
        public bool animateCrossFading { get; set; }

        public LOD[] GetLODs() => CopyOf(lods);

        public void SetLODs(LOD[] levels) => lods = CopyOf(levels ?? new LOD[0]);

        // Fits the reference point and size to the renderers of every level.
        public void RecalculateBounds()
        {
            bool any = false;
            var fitted = new Bounds();
            foreach (LOD level in lods)
            {
                foreach (Renderer renderer in level.renderers ?? new Renderer[0])
                {
                    if (renderer == null)
                    {
                        continue;
                    }
                    if (any)
                    {
                        fitted.Encapsulate(renderer.bounds);
                    }
                    else
                    {
                        fitted = renderer.bounds;
                        any = true;
                    }
                }
            }
            if (!any)
            {
                return;
            }
            localReferencePoint = transform.InverseTransformPoint(fitted.center);
            Vector3 scale = transform.lossyScale;
            float largestScale = Math.Max(Math.Abs(scale.x), Math.Max(Math.Abs(scale.y), Math.Abs(scale.z)));
            float largestSide = Math.Max(fitted.size.x, Math.Max(fitted.size.y, fitted.size.z));
            size = largestScale > 0f ? largestSide / largestScale : largestSide;
        }

        internal override void RemapReferences(Dictionary<Object, Object> copies)
        {
            base.RemapReferences(copies);
            lods = CopyOf(lods);
            foreach (LOD level in lods)
            {
                Renderer[] renderers = level.renderers ?? new Renderer[0];
                for (int i = 0; i < renderers.Length; i++)
                {
                    if (renderers[i] != null && copies.TryGetValue(renderers[i], out Object copy))
                    {
                        renderers[i] = (Renderer)copy;
                    }
                }
            }
        }

        private static LOD[] CopyOf(LOD[] levels)
        {
            var copy = new LOD[levels.Length];
            for (int i = 0; i < levels.Length; i++)
            {
                copy[i] = levels[i];
                copy[i].renderers = levels[i].renderers != null ? (Renderer[])levels[i].renderers.Clone() : null;
            }
            return copy;
        }
    }

    public class Texture : Object
    {
        public virtual int width { get; set; }
        public virtual int height { get; set; }
    }

    public class Texture2D : Texture
    {
        private readonly Color[] pixels;

        public Texture2D(int width, int height)
        {
            base.width = width;
            base.height = height;
            pixels = new Color[Math.Max(0, width * height)];
        }

        // How many times the pixels were uploaded to the graphics card.
        public int ApplyCount;

        public void SetPixel(int x, int y, Color color) => pixels[Index(x, y)] = color;

        public void SetPixels(Color[] colors) => Array.Copy(colors, pixels, Math.Min(colors.Length, pixels.Length));

        // Uploads the pixels; here it only counts the upload.
        public void Apply()
        {
            ApplyCount++;
        }

        /// <summary>
        /// Out-of-range coordinates are always clamped to the edge here, whereas Unity clamps or
        /// repeats them according to the texture's wrap mode.
        /// </summary>
        private int Index(int x, int y) => Mathf.Clamp(y, 0, height - 1) * width + Mathf.Clamp(x, 0, width - 1);
    }

    public enum FogMode
    {
        Linear = 1,
        Exponential = 2,
        ExponentialSquared = 3,
    }

    public static class RenderSettings
    {
        public static bool fog { get; set; }
        public static FogMode fogMode { get; set; }
        public static float fogDensity { get; set; }
        public static float fogEndDistance { get; set; }

        static RenderSettings() => Reset();

        internal static void Reset()
        {
            fog = false;
            fogMode = FogMode.ExponentialSquared;
            fogDensity = 0.01f;
            fogEndDistance = 300f;
        }
    }

    public static class QualitySettings
    {
        public static float shadowDistance { get; set; }
        public static float lodBias { get; set; }

        static QualitySettings() => Reset();

        internal static void Reset()
        {
            shadowDistance = 150f;
            lodBias = 1f;
        }
    }

    // The game's layers by name; every other name gives -1.
    public struct LayerMask
    {
        private static readonly string[] names = CreateNames();

        private static string[] CreateNames()
        {
            var table = new string[32];
            table[0] = "Default";
            table[1] = "TransparentFX";
            table[2] = "Ignore Raycast";
            table[4] = "Water";
            table[5] = "UI";
            table[8] = "effect";
            table[9] = "character";
            table[10] = "piece";
            table[11] = "terrain";
            table[12] = "item";
            table[13] = "character_net";
            table[14] = "character_noenv";
            table[15] = "static_solid";
            table[16] = "piece_nonsolid";
            table[17] = "Default_small";
            table[18] = "vehicle";
            table[19] = "skybox";
            return table;
        }

        public static int NameToLayer(string layerName) => Array.IndexOf(names, layerName);
    }

    // Milliseconds spent on one frame, as the timing query reports them.
    public struct FrameTiming
    {
        public double cpuMainThreadFrameTime;
        public double cpuMainThreadPresentWaitTime;
        public double cpuRenderThreadFrameTime;
        public double gpuFrameTime;
    }

    // Unsupported until the host hands it a timing with Report; then CaptureFrameTimings takes the
    // timings reported so far and GetLatestTimings gives them back, latest first.
    public static class FrameTimingManager
    {
        private const int Kept = 64;

        private static readonly List<FrameTiming> reported = new List<FrameTiming>();
        private static FrameTiming[] captured = new FrameTiming[0];

        public static void Report(FrameTiming timing)
        {
            reported.Insert(0, timing);
            if (reported.Count > Kept)
            {
                reported.RemoveAt(reported.Count - 1);
            }
        }

        public static bool IsFeatureEnabled() => reported.Count > 0;

        public static void CaptureFrameTimings() => captured = reported.ToArray();

        public static uint GetLatestTimings(uint numFrames, FrameTiming[] timings)
        {
            int count = (int)Math.Min(numFrames, (uint)Math.Min(timings?.Length ?? 0, captured.Length));
            Array.Copy(captured, timings ?? new FrameTiming[0], count);
            return (uint)count;
        }

        internal static void Reset()
        {
            reported.Clear();
            captured = new FrameTiming[0];
        }
    }
}
