using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace PerformantWorld
{
    /// <summary>The old PerformantTerrain mod, folded in: keep the ground of zones you leave.
    /// Turning back rebuilds a zone's shape and its walking collision from its heights. This keeps the meshes of a recent zone
    /// and puts them back in place of the rebuild. It changes when the work happens, not what the world is: the meshes are the ones
    /// the game would have built, it just built them last time. The collision mesh is baked on another thread when it is kept.</summary>
    internal static partial class TerrainCache
    {
        private const string Section = "9 - Terrain";

        // About a third of a megabyte a zone.
        private const int DefaultMaxZones = 64;
        private const int MinMaxZones = 8;
        private const int MaxMaxZones = 1024;

        // Heights are compared by a hash over their bits, so anything that changed them changes the hash too.
        private const float SamePositionToleranceSquared = 0.01f;
        private const ulong HashOffsetBasis = 14695981039346656037UL;
        private const ulong HashPrime = 1099511628211UL;
        private const float StatsWindowSeconds = 10f;

        internal static Feature Feature;

        /// <summary>
        /// These fields are reached by name, so a renamed game field makes the accessor fail rather
        /// than compile.
        /// </summary>
        private static readonly AccessTools.FieldRef<Heightmap, bool> IsDistantLod =
            AccessTools.FieldRefAccess<Heightmap, bool>("m_isDistantLod");
        private static readonly AccessTools.FieldRef<Heightmap, List<float>> Heights =
            AccessTools.FieldRefAccess<Heightmap, List<float>>("m_heights");
        private static readonly AccessTools.FieldRef<Heightmap, MeshCollider> ColliderOf =
            AccessTools.FieldRefAccess<Heightmap, MeshCollider>("m_collider");
        private static readonly AccessTools.FieldRef<Heightmap, MeshFilter> FilterOf =
            AccessTools.FieldRefAccess<Heightmap, MeshFilter>("m_meshFilter");

        private static readonly AccessTools.FieldRef<Heightmap, Mesh> CollisionMeshOf =
            AccessTools.FieldRefAccess<Heightmap, Mesh>("m_collisionMesh");
        private static readonly AccessTools.FieldRef<Heightmap, Mesh> RenderMeshOf =
            AccessTools.FieldRefAccess<Heightmap, Mesh>("m_renderMesh");
        private static readonly AccessTools.FieldRef<Heightmap, Bounds> BoundsOf =
            AccessTools.FieldRefAccess<Heightmap, Bounds>("m_bounds");
        private static readonly AccessTools.FieldRef<Heightmap, BoundingSphere> SphereOf =
            AccessTools.FieldRefAccess<Heightmap, BoundingSphere>("m_boundingSphere");

        internal static void BindSettings(ConfigFile config)
        {
            ConfigEntry<bool> feature = config.Bind(Section, "Enabled", true,
                "Keep the ground of zones you leave, so coming back doesn't have to rebuild its shape and collision. " +
                "It looks exactly the same as without it. (Formerly PerformantTerrain.)");

            // The accepted range is 8 to 1024 zones. At about a third of a megabyte each, that is
            // roughly 2.7 MB to 340 MB.
            maxZones = config.Bind(Section, "MaxCachedZones", DefaultMaxZones,
                new ConfigDescription(
                    "How many 64x64 m zones of ground to keep. Each one is about a third of a megabyte; the oldest are dropped first.",
                    new AcceptableValueRange<int>(MinMaxZones, MaxMaxZones)));

            Feature = Features.Register("terrain", "Terrain cache", feature, Describe);
        }

        internal static bool Patch(Harmony harmony)
        {
            foreach (Type patchClass in PatchClasses)
            {
                harmony.CreateClassProcessor(patchClass).Patch();
            }

            return true;
        }

        private static readonly Type[] PatchClasses = { typeof(RebuildCollisionMeshPatch),
                                                        typeof(RebuildRenderMeshPatch), typeof(HeightmapDestroyPatch),
                                                        typeof(WorldClosedPatch) };

        /// <summary>Over the bits rather than an Equals loop: a changed height is the same whichever it is.</summary>
        private static ulong HashHeights(List<float> heights)
        {
            // This is FNV-1a over 64 bits, applied to each height's 32 raw bits rather than per
            // byte.
            ulong hash = HashOffsetBasis;
            foreach (float height in heights)
            {
                var converter = new FloatBits { Value = height };
                hash = (hash ^ converter.Bits) * HashPrime;
            }

            // The count is mixed in so that height lists of different lengths with the same
            // running hash still differ.
            return hash ^ (ulong)heights.Count;
        }

        /// <summary>
        /// Both fields share offset 0, so Bits reads the float's exact bit pattern. -0 and 0
        /// therefore hash differently, as do distinct NaNs.
        /// </summary>
        [StructLayout(LayoutKind.Explicit)]
        private struct FloatBits
        {
            [FieldOffset(0)]
            public float Value;
            [FieldOffset(0)]
            public uint Bits;
        }

        private static readonly List<Entry> entries = new List<Entry>();
        private static readonly LinkedList<Entry> oldestFirst = new LinkedList<Entry>();

        /// <summary>Recorded before each rebuild, against the heights the rebuild will then read.</summary>
        private static readonly Dictionary<Heightmap, ulong> builtHeightsHash = new Dictionary<Heightmap, ulong>();
        /// <summary>Heightmaps whose render mesh was put back from the cache together with the collision mesh, so the next
        /// render rebuild only has to hand it to the filter.</summary>
        private static readonly HashSet<Heightmap> reusedRenderMesh = new HashSet<Heightmap>();

        private sealed class Entry
        {
            internal Vector3 Position;
            internal int Width;
            internal float Scale;
            internal ulong HeightsHash;
            internal Mesh Collision;
            internal Mesh Render;
            internal Bounds Bounds;
            internal BoundingSphere Sphere;
            internal Task Bake;
            internal LinkedListNode<Entry> Node;
        }

        private static Entry Find(Heightmap heightmap, ulong heightsHash)
        {
            Vector3 position = heightmap.transform.position;
            foreach (Entry entry in entries)
            {
                // The hash is checked first because it is the cheapest test and almost always
                // rejects. Width, scale and a position within 0.1 m, the square root of 0.01, must
                // match too.
                if (entry.HeightsHash == heightsHash && entry.Width == heightmap.m_width &&
                    Mathf.Approximately(entry.Scale, heightmap.m_scale) &&
                    (entry.Position - position).sqrMagnitude <= SamePositionToleranceSquared)
                {
                    return entry;
                }
            }

            return null;
        }

        // Only the world's own zones are kept; a distant LOD heightmap is never matched or kept.
        private static bool Usable(Heightmap heightmap)
        {
            return Feature.IsActive && !IsDistantLod(heightmap);
        }

        internal static bool BeforeCollisionRebuild(Heightmap heightmap)
        {
            // Any mark left from an earlier reuse is cleared first, so a rebuild that falls
            // through to the game's own code isn't followed by a render rebuild showing a stale
            // mesh.
            reusedRenderMesh.Remove(heightmap);
            if (!Usable(heightmap))
            {
                return true;
            }

            ulong heightsHash = HashHeights(Heights(heightmap));
            builtHeightsHash[heightmap] = heightsHash;

            Entry entry = Find(heightmap, heightsHash);
            if (!ReadyToReuse(entry))
            {
                if (MeasureOverlay.Collecting)
                {
                    rebuilt++;
                }

                return true;
            }

            // The entry leaves the cache before its meshes go onto the heightmap, so the heightmap
            // owns them from now on. Destroying the heightmap later keeps them again under a new
            // entry.
            Take(entry);

            // The meshes the game already built for this heightmap are replaced, not kept. Without
            // destroying them they would leak.
            DestroyCurrentMeshes(heightmap);
            UseCachedMeshes(heightmap, entry);

            // This is set only after a reuse. The render rebuild that follows then skips building
            // and only hands the reused render mesh to the filter.
            reusedRenderMesh.Add(heightmap);
            if (MeasureOverlay.Collecting)
            {
                reused++;
            }

            // Returning false skips the game's collision rebuild. Returning true anywhere above
            // lets it run unchanged.
            return false;
        }

        private static bool ReadyToReuse(Entry entry)
        {
            // An entry whose bake is still running is treated as a miss and the zone is rebuilt,
            // so the main thread never waits on the bake.
            return entry != null && (entry.Bake == null || entry.Bake.IsCompleted) &&
                   entry.Collision != null && entry.Render != null;
        }

        private static void DestroyCurrentMeshes(Heightmap heightmap)
        {
            Mesh currentCollision = CollisionMeshOf(heightmap);
            Mesh currentRender = RenderMeshOf(heightmap);
            if (currentCollision != null)
            {
                UnityEngine.Object.Destroy(currentCollision);
            }

            if (currentRender != null)
            {
                UnityEngine.Object.Destroy(currentRender);
            }
        }

        private static void UseCachedMeshes(Heightmap heightmap, Entry entry)
        {
            CollisionMeshOf(heightmap) = entry.Collision;
            RenderMeshOf(heightmap) = entry.Render;
            ColliderOf(heightmap).sharedMesh = entry.Collision;
            BoundsOf(heightmap) = entry.Bounds;
            SphereOf(heightmap) = entry.Sphere;
        }

        internal static bool BeforeRenderRebuild(Heightmap heightmap)
        {
            // Remove both tests the mark and clears it, so only one render rebuild per reuse is
            // skipped.
            if (!reusedRenderMesh.Remove(heightmap))
            {
                return true;
            }

            FilterOf(heightmap).sharedMesh = RenderMeshOf(heightmap);
            return false;
        }

        /// <summary>Keeps the meshes of a heightmap being destroyed, under the heights hash of its last collision rebuild.</summary>
        internal static void BeforeHeightmapDestroyed(Heightmap heightmap)
        {
            reusedRenderMesh.Remove(heightmap);
            // No hash means the last collision rebuild was never recorded, for example because the
            // heightmap was a distant LOD. So the meshes can't be matched to heights later and are
            // left to the game.
            if (!builtHeightsHash.TryGetValue(heightmap, out ulong heightsHash))
            {
                return;
            }

            builtHeightsHash.Remove(heightmap);
            // The hash is removed before the other checks, so an entry never outlives its
            // heightmap, whether the meshes are kept or not.
            if (!Usable(heightmap) || ZNet.instance == null)
            {
                // Nothing is kept while the world is closing.
                return;
            }

            Mesh collision = CollisionMeshOf(heightmap);
            Mesh render = RenderMeshOf(heightmap);
            if (collision == null || render == null)
            {
                return;
            }

            // An entry already kept for the same zone is replaced.
            Entry stale = Find(heightmap, heightsHash);
            if (stale != null)
            {
                Drop(stale);
            }

            Keep(heightmap, heightsHash, collision, render);

            // Without clearing the references, OnDestroy would destroy the kept meshes.
            CollisionMeshOf(heightmap) = null;
            RenderMeshOf(heightmap) = null;

            // Dropping only marks entries for release, so trimming to MaxCachedZones frees no
            // memory until ReleaseDroppedMeshes sees each bake finish. With a limit of 64, the
            // 65th kept zone drops the oldest one.
            while (entries.Count > maxZones.Value && oldestFirst.First != null)
            {
                Drop(oldestFirst.First.Value);
            }
        }

        private static void Keep(Heightmap heightmap, ulong heightsHash, Mesh collision, Mesh render)
        {
            var entry = new Entry
            {
                Position = heightmap.transform.position,
                Width = heightmap.m_width,
                Scale = heightmap.m_scale,
                HeightsHash = heightsHash,
                Collision = collision,
                Render = render,
                Bounds = BoundsOf(heightmap),
                Sphere = SphereOf(heightmap),
            };

            // Only the instance id and cooking options go to the task, and both are read here on
            // the main thread before it starts.
            int meshId = collision.GetInstanceID();
            MeshColliderCookingOptions cookingOptions = ColliderOf(heightmap).cookingOptions;

            // Baked off the main thread; the entry is only reused once the bake is finished.
            entry.Bake = Task.Run(() => Physics.BakeMesh(meshId, false, cookingOptions));

            entries.Add(entry);
            entry.Node = oldestFirst.AddLast(entry);
        }

        private static void Take(Entry entry)
        {
            entries.Remove(entry);
            oldestFirst.Remove(entry.Node);
        }

        /// <summary>Nothing is destroyed here: a baking task may be reading the mesh's data still.</summary>
        private static void Drop(Entry entry)
        {
            Take(entry);
            waitingToDestroy.Add(entry);
        }

        /// <summary>Destroys the meshes of dropped entries once their bake is done.</summary>
        internal static void ReleaseDroppedMeshes()
        {
            // The loop runs backwards so RemoveAt(i) doesn't shift entries that haven't been
            // visited yet.
            for (int i = waitingToDestroy.Count - 1; i >= 0; i--)
            {
                Entry entry = waitingToDestroy[i];
                // A mesh is destroyed only once its bake has finished, since the task may still be
                // reading it. An entry with no bake is released at once.
                if (entry.Bake != null && !entry.Bake.IsCompleted)
                {
                    continue;
                }

                if (entry.Collision != null)
                {
                    UnityEngine.Object.Destroy(entry.Collision);
                }

                if (entry.Render != null)
                {
                    UnityEngine.Object.Destroy(entry.Render);
                }

                waitingToDestroy.RemoveAt(i);
            }
        }

        /// <summary>The world closing drops everything kept.</summary>
        internal static void Clear()
        {
            // The list is copied because Drop removes from entries while the loop runs. The meshes
            // go to waitingToDestroy, so closing the world doesn't destroy meshes that are still
            // being baked.
            foreach (Entry entry in new List<Entry>(entries))
            {
                Drop(entry);
            }

            builtHeightsHash.Clear();
            reusedRenderMesh.Clear();
        }

        private static readonly List<Entry> waitingToDestroy = new List<Entry>();

        private static ConfigEntry<int> maxZones;
        private static int reused;
        private static int rebuilt;
        private static int reusedShown;
        private static int rebuiltShown;
        private static float nextStatsWindow;

        internal static void RollStats()
        {
            // Counts roll into the shown values once per 10 seconds of real time, not scaled game
            // time. Describe then reports the last complete window.
            if (Time.unscaledTime < nextStatsWindow)
            {
                return;
            }

            nextStatsWindow = Time.unscaledTime + StatsWindowSeconds;
            reusedShown = reused;
            rebuiltShown = rebuilt;
            reused = 0;
            rebuilt = 0;
        }

        private static string Describe()
        {
            return string.Format("last {0:0}s: {1} zones reused, {2} rebuilt; {3} kept",
                StatsWindowSeconds, reusedShown, rebuiltShown, entries.Count);
        }
    }

    [HarmonyPatch(typeof(Heightmap), "RebuildCollisionMesh")]
    internal static class RebuildCollisionMeshPatch
    {
        private static bool Prefix(Heightmap __instance) => TerrainCache.BeforeCollisionRebuild(__instance);
    }

    [HarmonyPatch(typeof(Heightmap), "RebuildRenderMesh")]
    internal static class RebuildRenderMeshPatch
    {
        private static bool Prefix(Heightmap __instance) => TerrainCache.BeforeRenderRebuild(__instance);
    }

    [HarmonyPatch(typeof(Heightmap), "OnDestroy")]
    internal static class HeightmapDestroyPatch
    {
        private static void Prefix(Heightmap __instance) => TerrainCache.BeforeHeightmapDestroyed(__instance);
    }

    [HarmonyPatch(typeof(ZNet), "OnDestroy")]
    internal static class WorldClosedPatch
    {
        private static void Postfix() => TerrainCache.Clear();
    }
}
