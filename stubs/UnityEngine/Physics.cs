// Stand-in for the Unity engine (UnityEngine): colliders, rigid bodies and the physics calls the
// game makes. Nothing is simulated; bodies keep the velocity given to them.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public static class Physics
    {
        private static readonly List<int> baked = new List<int>();

        // Prepares a mesh for collision, as the physics engine would; here the id is recorded.
        public static void BakeMesh(int meshID, bool convex, MeshColliderCookingOptions cookingOptions)
        {
            lock (baked)
            {
                baked.Add(meshID);
            }
        }

        internal static void Reset()
        {
            lock (baked)
            {
                baked.Clear();
            }
        }
    }

    [Flags]
    public enum MeshColliderCookingOptions
    {
        None = 0,
        CookForFasterSimulation = 2,
        EnableMeshCleaning = 4,
        WeldColocatedVertices = 8,
        UseFastMidphase = 16,
    }

    public class Collider : Component
    {
    }

    public class MeshCollider : Collider
    {
        internal const MeshColliderCookingOptions DefaultCookingOptions =
            MeshColliderCookingOptions.CookForFasterSimulation | MeshColliderCookingOptions.EnableMeshCleaning |
            MeshColliderCookingOptions.WeldColocatedVertices | MeshColliderCookingOptions.UseFastMidphase;

        public Mesh sharedMesh { get; set; }
        public MeshColliderCookingOptions cookingOptions { get; set; } = DefaultCookingOptions;
    }

    public class Rigidbody : Component
    {
        public Vector3 linearVelocity { get; set; }
        public bool useGravity { get; set; } = true;
    }
}
