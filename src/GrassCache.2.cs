using System;
using System.Collections.Generic;
using System.Reflection;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace PerformantWorld
{
    /// <summary>
    /// Remembers, per grass patch, what the generator placed: each grass species' instance
    /// matrices, in order, plus the loose objects with their position and rotation. When the
    /// same patch is generated again with the same quality and amount scale, those are replayed
    /// instead of laying the patch out again.
    ///
    /// Everything else stays fresh: the patch object, the placed objects and their renderers
    /// are created the usual way; only the values that describe what gets placed are reused.
    /// The oldest patches are forgotten first once more than the configured number are held.
    /// </summary>
    internal static class GrassCache
    {
        private const string Section = "8 - Grass";

        private const int DefaultMaxPatches = 1500;
        private const int MinMaxPatches = 100;
        private const int MaxMaxPatches = 20000;

        /// <summary>0 means the game's own grass distance is left as it is.</summary>
        private const float UseGameDistance = 0f;
        private const float MaxGrassDistance = 150f;
        private const float ShortestGrassDistance = 10f;
        private const float UnknownDistance = -1f;
        private const float StatsWindowSeconds = 10f;

        // ClutterSystem's internals, reached by reflection.
        private static readonly Type PatchDataType = AccessTools.Inner(typeof(ClutterSystem), "PatchData");
        private static readonly FieldInfo PatchCenter = AccessTools.Field(PatchDataType, "center");
        private static readonly FieldInfo PatchObjects = AccessTools.Field(PatchDataType, "m_objects");
        private static readonly MethodInfo AllocatePatch = AccessTools.Method(typeof(ClutterSystem), "AllocatePatch");

        private static readonly AccessTools.FieldRef<ClutterSystem, ClutterSystem.Quality> QualityOf =
            AccessTools.FieldRefAccess<ClutterSystem, ClutterSystem.Quality>("m_quality");
        private static readonly AccessTools.FieldRef<ClutterSystem, GameObject> GrassRootOf =
            AccessTools.FieldRefAccess<ClutterSystem, GameObject>("m_grassRoot");
        private static readonly AccessTools.FieldRef<InstanceRenderer, Matrix4x4[]> InstancesOf =
            AccessTools.FieldRefAccess<InstanceRenderer, Matrix4x4[]>("m_instances");
        private static readonly AccessTools.FieldRef<InstanceRenderer, int> InstanceCountOf =
            AccessTools.FieldRefAccess<InstanceRenderer, int>("m_instanceCount");

        private static readonly Type[] PatchClasses =
        {
            typeof(ClutterAwakePatch),
            typeof(ClutterDestroyPatch),
            typeof(ClutterSettingsPatch),
            typeof(ClutterResetPatch),
            typeof(ClutterGeneratePatchPatch),
            typeof(ClutterGenerateVegPatchPatch),
        };

        internal static Feature Feature;
        private static ConfigEntry<int> maxPatches;
        private static ConfigEntry<float> grassDistance;

        internal static bool WasReplayed;

        private static readonly Dictionary<Vector2Int, CachedPatch> cache = new Dictionary<Vector2Int, CachedPatch>();
        private static readonly LinkedList<Vector2Int> oldestFirst = new LinkedList<Vector2Int>();

        // Rebuilt only when the clutter system it was read from changes.
        private static readonly Dictionary<string, GameObject> prefabsByName = new Dictionary<string, GameObject>();
        private static ClutterSystem prefabsBelongTo;

        private static float gameDistance = UnknownDistance;

        private sealed class InstancedPart
        {
            internal GameObject Prefab;
            internal Matrix4x4[] Matrices;
        }

        private sealed class LoosePart
        {
            internal GameObject Prefab;
            internal Vector3 Position;
            internal Quaternion Rotation;
        }

        private sealed class CachedPatch
        {
            internal Vector2Int Id;
            internal Vector3 Center;
            internal readonly List<InstancedPart> Instanced = new List<InstancedPart>();
            internal readonly List<LoosePart> Loose = new List<LoosePart>();
            internal ClutterSystem.Quality Quality;
            internal float AmountScale;
            internal LinkedListNode<Vector2Int> Node;
        }

        // Statistics for the overlay, counted per window.
        private static int builtFresh;
        private static int fromMemory;
        private static int builtFreshShown;
        private static int fromMemoryShown;
        private static float nextStatsWindow;

        internal static void BindSettings(ConfigFile config)
        {
            ConfigEntry<bool> enabled = config.Bind(Section, "Enabled", true,
                "Remember where grass was placed so walking back into an area doesn't have to work it all out again. " +
                "It looks exactly the same as without it. (Formerly PerformantGrass.)");

            maxPatches = config.Bind(Section, "MaxCachedPatches", DefaultMaxPatches,
                new ConfigDescription(
                    "How many 8x8 m grass patches to remember. Each one is a few kilobytes; the oldest are forgotten first.",
                    new AcceptableValueRange<int>(MinMaxPatches, MaxMaxPatches)));

            grassDistance = config.Bind(Section, "GrassDistance", UseGameDistance,
                new ConfigDescription(
                    "How far away grass is drawn, in meters. 0 = the game's own distance (40). " +
                    "Higher values show more grass but cost more: the number of grass patches grows with the " +
                    "square of the distance.",
                    new AcceptableValueRange<float>(UseGameDistance, MaxGrassDistance)));
            grassDistance.SettingChanged += (sender, args) =>
            {
                // Only while the feature is usable; rebuilding clears the grass so it comes back
                // at the new distance.
                if (Feature.IsAvailable) ApplyDistance(ClutterSystem.instance, rebuild: true);
            };

            Feature = Features.Register(
                "grass",
                "Grass cache",
                enabled,
                Describe);
        }

        // ---- wiring ----

        /// <summary>
        /// False when the game's internals this relies on are missing; then nothing is patched.
        /// </summary>
        private static bool InternalsFound =>
            PatchDataType != null && PatchCenter != null && PatchObjects != null && AllocatePatch != null;

        /// <summary>Whether to reuse patches; used by the patches below.</summary>
        private static bool Enabled => Feature.IsActive && InternalsFound;

        internal static bool Patch(Harmony harmony)
        {
            // Every reflected member must be found before any override is installed, so none of
            // them runs against members that are null.
            if (!InternalsFound) return false;
            foreach (Type type in PatchClasses) harmony.CreateClassProcessor(type).Patch();
            return true;
        }

        /// <summary>
        /// Applies GrassDistance, or the game's own distance when it is 0; rebuilding clears the
        /// grass so it is generated again at the new distance.
        /// </summary>
        internal static void ApplyDistance(ClutterSystem system, bool rebuild)
        {
            if (system == null || system.m_menuHack) return;

            // The game's distance is read only once, before anything here changes it, so setting
            // GrassDistance back to 0 can restore it.
            if (gameDistance == UnknownDistance) gameDistance = system.m_distance;
            // Any positive setting below 10 m is raised to 10 m. For example, a setting of 4 gives
            // 10 m.
            float wanted = grassDistance.Value > 0f
                ? Mathf.Max(ShortestGrassDistance, grassDistance.Value)
                : gameDistance;

            // No change means no ClearAll, so grass isn't rebuilt for nothing.
            if (Mathf.Approximately(system.m_distance, wanted)) return;

            system.m_distance = wanted;
            // Only the settings-change handler passes rebuild; in Awake there is no grass yet to
            // clear.
            if (rebuild) system.ClearAll();
        }

        /// <summary>
        /// Scales each instanced renderer's LOD distances by the grass distance relative to the
        /// game's own, keeping the far one inside the drawn range.
        /// </summary>
        internal static void AdjustLod(ClutterSystem system, object patchData)
        {
            if (patchData == null) return;

            var objects = PatchObjects.GetValue(patchData) as List<GameObject>;
            if (objects == null) return;

            // Ratio of the current distance to the game's own. For example, 80 m against a game
            // distance of 40 m gives 2, doubling the authored LOD distances.
            float gameSpan = gameDistance > 0f ? system.m_distance / gameDistance : 1f;
            // Half a patch short of the drawn range. For example, at 40 m with 8 m patches the far
            // LOD stops at 36 m, so it never reaches past where patches are drawn.
            float lodLimit = system.m_distance - system.m_grassPatchSize * 0.5f;

            foreach (GameObject placed in objects)
            {
                InstanceRenderer renderer = placed != null ? placed.GetComponent<InstanceRenderer>() : null;
                if (renderer == null || !renderer.m_useLod) continue;

                GameObject prefab = PrefabFor(system, placed);
                InstanceRenderer authored = prefab != null ? prefab.GetComponent<InstanceRenderer>() : null;
                if (authored == null) continue;

                // Starts from the prefab's authored values rather than the renderer's own, so
                // applying this again doesn't multiply the scaling.
                renderer.m_lodMinDistance = authored.m_lodMinDistance * gameSpan;
                renderer.m_lodMaxDistance = Mathf.Min(authored.m_lodMaxDistance * gameSpan, lodLimit);
            }
        }

        internal static void Clear()
        {
            cache.Clear();
            oldestFirst.Clear();
            prefabsByName.Clear();
            prefabsBelongTo = null;
        }

        /// <summary>Whether a usable patch is remembered for this id.</summary>
        internal static bool Has(ClutterSystem system, Vector2Int id)
        {
            CachedPatch patch;
            return Enabled && TryGet(system, id, out patch);
        }

        private static bool TryGet(ClutterSystem system, Vector2Int id, out CachedPatch patch)
        {
            if (!cache.TryGetValue(id, out patch)) return false;
            // A patch stored under another quality or amount scale would replay the wrong layout,
            // so it is dropped here and generated again.
            if (patch.Quality == QualityOf(system) && Mathf.Approximately(patch.AmountScale, system.m_amountScale))
                return true;

            // Dropping it here also keeps a mismatched entry from filling the cache until
            // eviction.
            Forget(id);
            patch = null;
            return false;
        }

        private static void Forget(Vector2Int id)
        {
            CachedPatch patch;
            if (!cache.TryGetValue(id, out patch)) return;

            oldestFirst.Remove(patch.Node);
            cache.Remove(id);
        }

        /// <summary>Forgets every remembered patch that overlaps the square around center.</summary>
        internal static void ForgetArea(ClutterSystem system, Vector3 center, float radius)
        {
            // A patch overlaps when its square, half a patch wide each side of its center, meets
            // the square of radius around center on both X and Z.
            float half = system.m_grassPatchSize * 0.5f;
            var doomed = new List<Vector2Int>();

            foreach (CachedPatch patch in cache.Values)
            {
                Vector3 p = patch.Center;
                bool inX = p.x + half >= center.x - radius && p.x - half <= center.x + radius;
                bool inZ = p.z + half >= center.z - radius && p.z - half <= center.z + radius;
                if (inX && inZ) doomed.Add(patch.Id);
            }

            // Forgotten after the loop because entries can't be removed from the dictionary while
            // it is being enumerated.
            foreach (Vector2Int id in doomed) Forget(id);
        }

        /// <summary>
        /// The same patch object the generator would have returned, rebuilt from what was
        /// placed before — or null when there's nothing usable stored (then it is generated
        /// fresh).
        /// </summary>
        internal static object Replay(ClutterSystem system, Vector2Int id)
        {
            CachedPatch patch;
            if (!Enabled || !TryGet(system, id, out patch)) return null;

            GameObject grassRoot = GrassRootOf(system);
            if (grassRoot == null) return null;

            object data = AllocatePatch.Invoke(system, null);
            // The center is set before objects are placed, since everything placed here is
            // positioned from it.
            PatchCenter.SetValue(data, patch.Center);

            var objects = (List<GameObject>)PatchObjects.GetValue(data);
            float lodLimit = system.m_distance - system.m_grassPatchSize * 0.5f;

            foreach (InstancedPart part in patch.Instanced)
            {
                if (part.Prefab == null) continue;

                // Instanced objects sit at the patch center with no rotation; each instance's own
                // placement is held in its matrix.
                GameObject placed = UnityEngine.Object.Instantiate(part.Prefab, patch.Center,
                    Quaternion.identity, grassRoot.transform);

                var renderer = placed.GetComponent<InstanceRenderer>();
                if (renderer != null)
                {
                    // Same cap as AdjustLod, so a replayed patch's far LOD stays inside the drawn
                    // range.
                    if (renderer.m_lodMaxDistance > lodLimit) renderer.m_lodMaxDistance = lodLimit;
                    // Matrices are added back in the order they were copied, giving the same
                    // instances the generator placed.
                    foreach (Matrix4x4 matrix in part.Matrices) renderer.AddInstance(matrix);
                }

                objects.Add(placed);
            }

            foreach (LoosePart part in patch.Loose)
            {
                if (part.Prefab == null) continue;

                objects.Add(UnityEngine.Object.Instantiate(part.Prefab, part.Position, part.Rotation,
                    grassRoot.transform));
            }

            // Least-recently-used: the patch just replayed moves to the back of the line.
            oldestFirst.Remove(patch.Node);
            oldestFirst.AddLast(patch.Node);
            if (MeasureOverlay.Collecting) fromMemory++;
            return data;
        }

        /// <summary>
        /// Records what a freshly generated patch placed, then forgets the oldest patches while
        /// more than the configured number are held.
        /// </summary>
        internal static void Remember(ClutterSystem system, Vector2Int id, object patchData)
        {
            // Counted before the enabled check, so fresh builds are counted even while the cache
            // is off.
            if (MeasureOverlay.Collecting) builtFresh++;
            if (!Enabled || patchData == null || system.m_menuHack) return;

            var objects = PatchObjects.GetValue(patchData) as List<GameObject>;
            if (objects == null) return;

            var patch = new CachedPatch
            {
                Id = id,
                Center = (Vector3)PatchCenter.GetValue(patchData),
                Quality = QualityOf(system),
                AmountScale = system.m_amountScale,
            };

            foreach (GameObject placed in objects)
            {
                if (placed == null) continue;

                GameObject prefab = PrefabFor(system, placed);
                // One prefab that can't be found by name abandons the whole patch rather than
                // storing an incomplete one; the patch is then simply built fresh next time.
                if (prefab == null) return;

                var renderer = placed.GetComponent<InstanceRenderer>();
                if (renderer != null) patch.Instanced.Add(CopyInstances(prefab, renderer));
                else patch.Loose.Add(new LoosePart
                {
                    Prefab = prefab,
                    Position = placed.transform.position,
                    Rotation = placed.transform.rotation,
                });
            }

            // Drops any older entry for this id and its list node before the new node is added, so
            // each id sits in the list exactly once.
            Forget(id);
            patch.Node = oldestFirst.AddLast(id);
            cache[id] = patch;

            // Evicts from the front, where the least recently generated or replayed patches are.
            // For example, with the limit at 1500 and 1501 held, one patch goes.
            while (cache.Count > maxPatches.Value && oldestFirst.First != null)
                Forget(oldestFirst.First.Value);
        }

        private static InstancedPart CopyInstances(GameObject prefab, InstanceRenderer renderer)
        {
            int count = InstanceCountOf(renderer);
            var matrices = new Matrix4x4[count];
            // Only the first count entries are in use; the backing array may be longer. Copying
            // keeps the stored matrices apart from the renderer's array.
            Array.Copy(InstancesOf(renderer), matrices, count);

            return new InstancedPart { Prefab = prefab, Matrices = matrices };
        }

        /// <summary>
        /// Instantiate names its copies "&lt;prefab&gt;(Clone)", so the suffix is cut before the
        /// prefab is looked up by name.
        /// </summary>
        private static GameObject PrefabFor(ClutterSystem system, GameObject placed)
        {
            // The name table belongs to one clutter system; a different instance rebuilds it from
            // that instance's clutter list.
            if (prefabsBelongTo != system)
            {
                prefabsByName.Clear();
                prefabsBelongTo = system;
                foreach (ClutterSystem.Clutter clutter in system.m_clutter)
                    if (clutter.m_prefab != null) prefabsByName[clutter.m_prefab.name] = clutter.m_prefab;
            }

            string name = placed.name;
            // Ordinal search, so the comparison doesn't depend on the culture. For example,
            // "Grass(Clone)" becomes "Grass".
            int suffix = name.IndexOf(CloneSuffix, StringComparison.Ordinal);
            if (suffix >= 0) name = name.Substring(0, suffix);

            GameObject prefab;
            return prefabsByName.TryGetValue(name.Trim(), out prefab) ? prefab : null;
        }

        private const string CloneSuffix = "(Clone)";

        internal static void RollStats()
        {
            // Counts are swapped into the shown fields once per 10-second window, so the overlay
            // shows whole windows and not running totals.
            if (Time.unscaledTime < nextStatsWindow) return;
            nextStatsWindow = Time.unscaledTime + StatsWindowSeconds;

            fromMemoryShown = fromMemory;
            builtFreshShown = builtFresh;
            fromMemory = 0;
            builtFresh = 0;
        }

        private static string Describe()
        {
            return string.Format("last {0:0}s: {1} patches from memory, {2} built; {3} remembered",
                StatsWindowSeconds, fromMemoryShown, builtFreshShown, cache.Count);
        }
    }

    // ---- the overrides, all on the same class ----

    /// <summary>ClutterSystem's own state starts over whenever its GameObject does.</summary>
    [HarmonyPatch(typeof(ClutterSystem), "Awake")]
    internal static class ClutterAwakePatch
    {
        private static void Postfix(ClutterSystem __instance)
        {
            GrassCache.Clear();
            // The menu's clutter system keeps the game's distance.
            if (!__instance.m_menuHack) GrassCache.ApplyDistance(__instance, rebuild: false);
        }
    }

    [HarmonyPatch(typeof(ClutterSystem), "OnDestroy")]
    internal static class ClutterDestroyPatch
    {
        private static void Postfix()
        {
            GrassCache.Clear();
        }
    }

    /// <summary>
    /// The game's own settings changed, so what was remembered may no longer match what would
    /// be generated.
    /// </summary>
    [HarmonyPatch(typeof(ClutterSystem), "ApplySettings")]
    internal static class ClutterSettingsPatch
    {
        private static void Postfix()
        {
            GrassCache.Clear();
        }
    }

    /// <summary>
    /// ResetGrass rebuilds the patches in an area; anything remembered there is forgotten first.
    /// </summary>
    [HarmonyPatch(typeof(ClutterSystem), "ResetGrass")]
    internal static class ClutterResetPatch
    {
        /// <summary>
        /// Runs before the game rebuilds the area, so the rebuild generates fresh patches instead
        /// of replaying the old ones.
        /// </summary>
        private static void Prefix(ClutterSystem __instance, Vector3 center, float radius)
        {
            GrassCache.ForgetArea(__instance, center, radius);
        }
    }

    /// <summary>
    /// When a remembered patch is available, the generated flag is cleared going in and, once
    /// the patch was actually replayed, restored to what the caller passed.
    /// </summary>
    [HarmonyPatch(typeof(ClutterSystem), "GeneratePatch")]
    internal static class ClutterGeneratePatchPatch
    {
        private static void Prefix(ClutterSystem __instance, Vector2Int p, ref bool generated, out bool __state)
        {
            __state = generated;
            // Clearing the flag makes the game treat the patch as not yet generated, so it calls
            // GenerateVegPatch, where the remembered patch is replayed.
            if (GrassCache.Has(__instance, p)) generated = false;
        }

        private static void Postfix(ref bool generated, bool __state)
        {
            // Only after a real replay is the caller's flag put back; when the replay produced
            // nothing, the flag stays as the game's own generation left it.
            if (GrassCache.WasReplayed) generated = __state;
            // Reset every call, so a replay flag from one patch never reaches the next
            // GeneratePatch call.
            GrassCache.WasReplayed = false;
        }
    }

    /// <summary>
    /// Where a patch gets its contents: a remembered patch is replayed instead of generated,
    /// and a freshly generated one is remembered.
    /// </summary>
    [HarmonyPatch(typeof(ClutterSystem), "GenerateVegPatch")]
    internal static class ClutterGenerateVegPatchPatch
    {
        /// <summary>
        /// Returning false skips the game's generator and hands back the replayed patch; returning
        /// true lets it lay the patch out as usual.
        /// </summary>
        private static bool Prefix(ClutterSystem __instance, Vector2Int patchID, ref object __result, out bool __state)
        {
            object patch = GrassCache.Replay(__instance, patchID);
            __state = patch != null;
            // Read by the GeneratePatch postfix, which runs after this one returns.
            GrassCache.WasReplayed = __state;
            if (!__state) return true;

            __result = patch;
            return false;
        }

        private static void Postfix(ClutterSystem __instance, Vector2Int patchID, object __result, bool __state)
        {
            // Only freshly generated patches are recorded; a replayed one is already stored and
            // was moved to the back of the line in Replay.
            if (!__state) GrassCache.Remember(__instance, patchID, __result);
            // Runs for replayed and fresh patches alike, so both get LOD distances scaled to the
            // current grass distance.
            if (!__instance.m_menuHack) GrassCache.AdjustLod(__instance, __result);
        }
    }
}
