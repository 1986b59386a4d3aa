using System;
using System.Collections.Generic;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace PerformantWorld;

/**
 * Remembers the grass placed in each patch, so a patch walked back into is rebuilt from memory instead of being
 * generated again. Also sets how far away grass is drawn and how it thins out over that distance.
 * What is remembered per patch is each grass species' instance matrices, in order, plus the loose objects
 * with their position and rotation. Everything else stays fresh: the patch object, the placed objects and
 * their renderers are created the usual way; only the values that describe what gets placed are reused.
 */
internal static class GrassCache
{
    /// <summary>
    /// The section name is also the heading these settings sit under in the config file.
    /// </summary>
    private const string Section = "8 - Grass";
    private const int DefaultMaxPatches = 1500;
    private const int MinMaxPatches = 100;
    private const int MaxMaxPatches = 20000;

    /** Zero means the game's own distance, whatever that happens to be. */
    private const float UseGameDistance = 0f;
    private const float MaxGrassDistance = 150f;
    private const float ShortestGrassDistance = 10f;
    private const float UnknownDistance = -1f;

    /// <summary>
    /// Each lookup is null when the game no longer has that member. InternalsFound checks them, so
    /// a rename switches the feature off rather than throwing later.
    /// </summary>
    private static readonly Type PatchDataType = AccessTools.Inner(typeof(ClutterSystem), "PatchData");
    private static readonly System.Reflection.FieldInfo PatchCenter = AccessTools.Field(PatchDataType, "center");
    private static readonly System.Reflection.FieldInfo PatchObjects = AccessTools.Field(PatchDataType, "m_objects");
    private static readonly System.Reflection.MethodInfo AllocatePatch = AccessTools.Method(typeof(ClutterSystem), "AllocatePatch");

    private static readonly AccessTools.FieldRef<ClutterSystem, ClutterSystem.Quality> QualityOf = AccessTools.FieldRefAccess<ClutterSystem, ClutterSystem.Quality>("m_quality");
    private static readonly AccessTools.FieldRef<ClutterSystem, GameObject> GrassRootOf = AccessTools.FieldRefAccess<ClutterSystem, GameObject>("m_grassRoot");
    private static readonly AccessTools.FieldRef<InstanceRenderer, Matrix4x4[]> InstancesOf = AccessTools.FieldRefAccess<InstanceRenderer, Matrix4x4[]>("m_instances");
    private static readonly AccessTools.FieldRef<InstanceRenderer, int> InstanceCountOf = AccessTools.FieldRefAccess<InstanceRenderer, int>("m_instanceCount");

    private static readonly Type[] PatchClasses =
    {
        typeof(ClutterAwakePatch), typeof(ClutterDestroyPatch), typeof(ClutterSettingsPatch),
        typeof(ClutterResetPatch), typeof(ClutterGeneratePatchPatch), typeof(ClutterGenerateVegPatchPatch),
        typeof(TerrainChangedPatch)
    };

    /// <summary>
    /// Every cached patch has exactly one node in oldestFirst, holding its id. Forget removes both
    /// together, so the two never drift apart.
    /// </summary>
    private static readonly Dictionary<Vector2Int, CachedPatch> cache = new Dictionary<Vector2Int, CachedPatch>();
    private static readonly LinkedList<Vector2Int> oldestFirst = new LinkedList<Vector2Int>();
    private static readonly Dictionary<string, GameObject> prefabsByName = new Dictionary<string, GameObject>();
    /** What the game's own distance was when this was bound, so 0 keeps meaning that whatever the game does. */
    private static float gameDistance = UnknownDistance;

    /** Grass drawn by an InstanceRenderer: its prefab and the matrices of every instance. */
    private sealed class InstancedPart
    {
        internal GameObject Prefab;
        internal Matrix4x4[] Matrices;
    }

    /** Vegetation placed as an object of its own. */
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
        internal ClutterSystem.Quality Quality;
        internal float AmountScale;
        internal float PatchSize;
        internal readonly List<InstancedPart> Instanced = new List<InstancedPart>();
        internal readonly List<LoosePart> Loose = new List<LoosePart>();
        internal LinkedListNode<Vector2Int> Node;
    }

    private static ConfigEntry<int> maxPatches;
    private static ConfigEntry<float> grassDistance;
    private static ConfigEntry<bool> matchAllGrass;

    internal static Feature Feature;
    /** Set by GenerateVegPatch's Prefix and read by GeneratePatch's Postfix. */
    internal static bool WasReplayed;
    private static int fromMemory;
    private static int builtFresh;
    private static int fromMemoryShown;
    private static int builtFreshShown;
    private static float nextStatsWindow;
    private const float StatsWindowSeconds = 10f;

    /** The LOD range of the clutter prefab whose LOD reaches farthest. */
    private static float referenceLodMin = NoReference;
    private static float referenceLodMax = NoReference;
    private const float NoReference = -1f;
    private const string CloneSuffix = "(Clone)";
    private static ClutterSystem prefabsBelongTo;
    private const float HalfAngle = 0.5f;

    internal static void BindSettings(ConfigFile config)
    {
        ConfigEntry<bool> enabled = config.Bind(Section, "Enabled", true,
            "Remember where grass was placed so walking back into an area doesn't have to work it all out again." +
            " It looks exactly the same as without it. (Formerly PerformantGrass.)");
        maxPatches = config.Bind(Section, "MaxCachedPatches", DefaultMaxPatches,
            new ConfigDescription(
                "How many 8x8 m grass patches to remember. Each one is a few kilobytes; the oldest are forgotten first.",
                new AcceptableValueRange<int>(MinMaxPatches, MaxMaxPatches)));
        grassDistance = config.Bind(Section, "GrassDistance", UseGameDistance,
            new ConfigDescription(
                "How far away grass is drawn, in meters. 0 = the game's own distance (40). Higher values show more" +
                " grass but cost more: the number of grass patches grows with the square of the distance.",
                new AcceptableValueRange<float>(UseGameDistance, MaxGrassDistance)));
        grassDistance.SettingChanged += (sender, args) =>
        {
            if (Feature.IsAvailable) ApplyDistance(ClutterSystem.instance, true);
        };
        matchAllGrass = config.Bind(Section, "MatchAllGrass", true,
            "Grass and ground cover the game draws without the usual gradual thinning, like most of the Deep North's," +
            " thins out and reaches as far as normal grass instead of popping in closer.");
        matchAllGrass.SettingChanged += (sender, args) => ClutterSystem.instance?.ClearAll();

        Feature = Features.Register("grass", "Grass cache", enabled, Describe);
    }

    /** False when a rename leaves nothing to patch, which must not break the rest. */
    internal static bool Patch(Harmony harmony)
    {
        if (!InternalsFound) return false;
        foreach (Type type in PatchClasses) harmony.CreateClassProcessor(type).Patch();
        return true;
    }

    private static bool InternalsFound =>
        PatchDataType != null && PatchCenter != null && PatchObjects != null && AllocatePatch != null;

    /** The feature's own switch, and only while the game's internals were found. */
    private static bool Enabled => Feature.IsActive && InternalsFound;

    // ----- How far away it is drawn -----

    /**
     * The game's own distance is measured once and remembered, so 0 keeps meaning it.
     */
    internal static void ApplyDistance(ClutterSystem system, bool rebuild)
    {
        if (system == null || system.m_menuHack) return;

        // Taken only once, from the first non-menu system seen. Later distances set here are never
        // mistaken for the game's own, and Clear leaves it alone.
        if (gameDistance == UnknownDistance) gameDistance = system.m_distance;

        // A setting of 5 becomes 10, the shortest allowed. A setting of 0 gives back the
        // remembered game distance.
        float wanted = grassDistance.Value > 0f ? Mathf.Max(ShortestGrassDistance, grassDistance.Value) : gameDistance;
        // An unchanged distance returns here, so a setting change to the same value clears no
        // grass.
        if (Mathf.Approximately(system.m_distance, wanted)) return;

        system.m_distance = wanted;
        // ClearAll makes already-placed grass use the new distance. Awake passes false because
        // nothing has been placed yet.
        if (rebuild) system.ClearAll();
    }

    // ----- Reaching further, and thinning out over that further -----

    internal static void AdjustLod(ClutterSystem system, object patchData)
    {
        if (patchData == null) return;
        if (!(PatchObjects.GetValue(patchData) is List<GameObject> parts)) return;

        // Example: a distance of 80 with a game distance of 40 gives scale 2, so a LOD range of
        // 10..30 becomes 20..60.
        float scale = gameDistance > 0f ? system.m_distance / gameDistance : 1f;
        // Grass is placed only up to the centre of the farthest patch. With distance 80 and patch
        // size 8 this is 76, and no LOD reaches past it.
        float placementReach = system.m_distance - system.m_grassPatchSize / 2f;
        LearnPrefabs(system);
        // Reaching further needs a reference range. Without one, only grass that already uses LOD
        // is rescaled.
        bool reachFurther = matchAllGrass.Value && referenceLodMax != NoReference;

        foreach (GameObject placed in parts)
        {
            if (placed == null) continue;
            GameObject prefab = PrefabFor(system, placed);
            if (prefab == null) continue;

            InstanceRenderer instanced = placed.GetComponent<InstanceRenderer>();
            if (instanced != null)
            {
                InstanceRenderer original = prefab.GetComponent<InstanceRenderer>();
                if (original == null) continue;

                float near = original.m_lodMinDistance;
                float far = original.m_lodMaxDistance;
                // Grass whose prefab uses no LOD is left untouched unless MatchAllGrass is on.
                if (!original.m_useLod)
                {
                    if (!reachFurther) continue;
                    /** Grass without LOD takes the reference range. */
                    instanced.m_useLod = true;
                    near = referenceLodMin;
                    far = referenceLodMax;
                }
                instanced.m_lodMinDistance = near * scale;
                // Only the far end is capped; the near end is just scaled.
                instanced.m_lodMaxDistance = Mathf.Min(far * scale, placementReach);
            }
            else if (reachFurther)
            {
                /**
                 * Vegetation without an InstanceRenderer has its LODGroup stretched so it reaches as far as the
                 * reference range, scaled to the distance.
                 */
                StretchLodGroup(placed, prefab, Mathf.Min(referenceLodMax * scale, placementReach));
            }
        }
    }

    /** Only ever makes the group larger than the prefab's own. */
    private static void StretchLodGroup(GameObject placed, GameObject prefab, float reachDistance)
    {
        LODGroup group = placed.GetComponent<LODGroup>();
        LODGroup authored = prefab.GetComponent<LODGroup>();
        Camera camera = Utils.GetMainCamera();
        if (group == null || authored == null || camera == null) return;

        LOD[] levels = authored.GetLODs();
        if (levels.Length == 0) return;
        // The last level's transition height is where the whole group is culled.
        float relativeHeight = levels[levels.Length - 1].screenRelativeTransitionHeight;

        /** height / (2 * distance * tan(fov/2)) >= relativeHeight, solved for the height. */
        float perMeter = 2f * Mathf.Tan(camera.fieldOfView * HalfAngle * Mathf.Deg2Rad);
        // Example: a 60° field of view gives perMeter 1.155. With reach 60, relative height 0.02
        // and lodBias 1, the size is about 1.39. A higher lodBias needs a smaller size for the
        // same reach.
        float size = reachDistance * perMeter * relativeHeight / QualitySettings.lodBias;
        group.size = Mathf.Max(authored.size, size);
    }

    /**
     * Read off the clutter prefabs rather than redeclared: the LOD range of the one using LOD that reaches farthest.
     */
    private static void FindReferenceLod(ClutterSystem system)
    {
        referenceLodMin = NoReference;
        referenceLodMax = NoReference;
        foreach (ClutterSystem.Clutter clutter in system.m_clutter)
        {
            InstanceRenderer renderer = clutter.m_prefab != null ? clutter.m_prefab.GetComponent<InstanceRenderer>() : null;
            if (renderer == null || !renderer.m_useLod) continue;
            // Starting from -1, the first prefab with any range wins. Strictly greater keeps the
            // first one found when two share the farthest reach.
            if (renderer.m_lodMaxDistance <= referenceLodMax) continue;
            referenceLodMin = renderer.m_lodMinDistance;
            referenceLodMax = renderer.m_lodMaxDistance;
        }
    }

    // ----- Remembering -----

    internal static void Clear()
    {
        cache.Clear();
        oldestFirst.Clear();
        // The prefabs and the reference range belong to one ClutterSystem, so they go with the
        // cache.
        prefabsByName.Clear();
        prefabsBelongTo = null;
        referenceLodMin = NoReference;
        referenceLodMax = NoReference;
    }

    internal static bool Has(ClutterSystem system, Vector2Int id)
    {
        // TryGet also drops a stale entry, so asking here can shrink the cache.
        return Enabled && TryGet(system, id, out _);
    }

    /** A patch made before a quality change, a new amount or a new patch size no longer matches, so it is made again. */
    private static bool TryGet(ClutterSystem system, Vector2Int id, out CachedPatch patch)
    {
        if (!cache.TryGetValue(id, out patch)) return false;
        if (patch.Quality == QualityOf(system) &&
            Mathf.Approximately(patch.AmountScale, system.m_amountScale) &&
            Mathf.Approximately(patch.PatchSize, system.m_grassPatchSize)) return true;

        Forget(id);
        patch = null;
        return false;
    }

    private static void Forget(Vector2Int id)
    {
        // An id that is not cached is ignored, so Forget can be called without checking first.
        if (!cache.TryGetValue(id, out CachedPatch patch)) return;
        oldestFirst.Remove(patch.Node);
        cache.Remove(id);
    }

    /** Patches stretch half a patch size past their own centre, so anything within that of the area could have grass in it. */
    internal static void ForgetArea(ClutterSystem system, Vector3 center, float radius)
    {
        float extent = system.m_grassPatchSize / 2f;
        // Ids are gathered first because Forget removes entries from the dictionary, which must
        // not change while it is being enumerated.
        List<Vector2Int> inArea = new List<Vector2Int>();
        foreach (CachedPatch patch in cache.Values)
        {
            Vector3 p = patch.Center;
            // A square overlap test on x and z, with height ignored. Example: a patch centred at x
            // 100 with extent 4 covers 96..104. An area at 110 with radius 5 covers 105..115, so
            // they do not touch.
            bool reachesX = p.x + extent >= center.x - radius && p.x - extent <= center.x + radius;
            bool reachesZ = p.z + extent >= center.z - radius && p.z - extent <= center.z + radius;
            if (reachesX && reachesZ) inArea.Add(patch.Id);
        }
        foreach (Vector2Int id in inArea) Forget(id);
    }

    /**
     * Terrain changes move the grass, so the grass over the regenerated heightmap is reset, but only when
     * cached patches reach it.
     */
    internal static void TerrainChanged(Heightmap heightmap)
    {
        ClutterSystem system = ClutterSystem.instance;
        if (!Enabled || system == null || system.m_menuHack || heightmap == null || cache.Count == 0) return;

        // Example: a heightmap of width 64 at scale 1 gives radius 32 around its centre.
        float radius = heightmap.m_width * heightmap.m_scale / 2f;
        Vector3 center = heightmap.transform.position;
        // Skips the reset, and the regeneration of the grass around it, when nothing remembered
        // lies there.
        if (!AnyCachedWithin(system, center, radius)) return;

        // ResetGrass is patched too, so this call also forgets the cached patches in the area
        // before the game clears them.
        system.ResetGrass(center, radius);
    }

    private static bool AnyCachedWithin(ClutterSystem system, Vector3 center, float radius)
    {
        float extent = system.m_grassPatchSize / 2f;
        foreach (CachedPatch patch in cache.Values)
        {
            bool reachesX = patch.Center.x + extent >= center.x - radius && patch.Center.x - extent <= center.x + radius;
            bool reachesZ = patch.Center.z + extent >= center.z - radius && patch.Center.z - extent <= center.z + radius;
            if (reachesX && reachesZ) return true;
        }

        return false;
    }

    /** Builds the patch from memory, or returns null so the game generates it. */
    internal static object Replay(ClutterSystem system, Vector2Int id)
    {
        if (!Enabled || !TryGet(system, id, out CachedPatch patch)) return null;

        GameObject root = GrassRootOf(system);
        // Without a grass root there is nothing to attach to, so the game builds this patch
        // itself.
        if (root == null) return null;
        // AllocatePatch is invoked with no arguments, so the game sets the patch up as it would
        // for its own.
        object data = AllocatePatch.Invoke(system, null);
        PatchCenter.SetValue(data, patch.Center);

        List<GameObject> parts = (List<GameObject>)PatchObjects.GetValue(data);

        /** Instanced grass is kept inside the reach of the patches placed at the current distance. */
        float lodMax = system.m_distance - system.m_grassPatchSize / 2f;
        foreach (InstancedPart instanced in patch.Instanced)
        {
            if (instanced.Prefab == null) continue;
            GameObject clone = UnityEngine.Object.Instantiate(instanced.Prefab, patch.Center, Quaternion.identity, root.transform);
            InstanceRenderer renderer = clone.GetComponent<InstanceRenderer>();
            if (renderer != null)
            {
                // The clone starts from the prefab's own range. Only a range reaching past the
                // current placement distance is shortened.
                if (renderer.m_lodMaxDistance > lodMax) renderer.m_lodMaxDistance = lodMax;
                foreach (Matrix4x4 matrix in instanced.Matrices) renderer.AddInstance(matrix);
            }
            parts.Add(clone);
        }

        foreach (LoosePart loose in patch.Loose)
        {
            if (loose.Prefab == null) continue;
            parts.Add(UnityEngine.Object.Instantiate(loose.Prefab, loose.Position, loose.Rotation, root.transform));
        }

        /** The patches most walked back into are the ones worth keeping. */
        oldestFirst.Remove(patch.Node);
        // Moving the node to the end makes eviction least-recently-used rather than first-stored.
        oldestFirst.AddLast(patch.Node);

        // Counted only while the overlay measures.
        if (MeasureOverlay.Collecting) fromMemory++;
        return data;
    }

    /** The Postfix of GenerateVegPatch: whatever was built fresh is stored for next time. */
    internal static void Remember(ClutterSystem system, Vector2Int id, object patchData)
    {
        // Fresh builds are counted even while the feature is off, so the overlay compares both
        // states.
        if (MeasureOverlay.Collecting) builtFresh++;
        if (!Enabled || patchData == null || system.m_menuHack) return;
        if (!(PatchObjects.GetValue(patchData) is List<GameObject> parts)) return;

        CachedPatch patch = new CachedPatch
        {
            Id = id,
            Center = (Vector3)PatchCenter.GetValue(patchData),
            Quality = QualityOf(system),
            AmountScale = system.m_amountScale,
            PatchSize = system.m_grassPatchSize
        };

        foreach (GameObject part in parts)
        {
            if (part == null) continue;
            GameObject prefab = PrefabFor(system, part);
            // Returning here leaves a patch that was already cached for this id untouched.
            if (prefab == null) return; // A part of unknown origin could not be replayed, so the patch is not kept.

            InstanceRenderer renderer = part.GetComponent<InstanceRenderer>();
            if (renderer != null)
            {
                patch.Instanced.Add(CopyInstances(prefab, renderer));
            }
            else
            {
                patch.Loose.Add(new LoosePart { Prefab = prefab, Position = part.transform.position, Rotation = part.transform.rotation });
            }
        }

        // Removes any earlier entry for this id together with its list node before the new one is
        // added.
        Forget(id);
        patch.Node = oldestFirst.AddLast(id);
        // Evicts from the front of oldestFirst, the least recently used, until the count is within
        // MaxCachedPatches. Lowering the setting takes effect on the next stored patch.
        cache[id] = patch;

        while (cache.Count > maxPatches.Value && oldestFirst.First != null) Forget(oldestFirst.First.Value);
    }

    private static InstancedPart CopyInstances(GameObject prefab, InstanceRenderer renderer)
    {
        // The array can be longer than the count, so only the used instances are copied. The copy
        // stays fixed if the renderer changes later.
        int count = InstanceCountOf(renderer);
        Matrix4x4[] matrices = new Matrix4x4[count];
        Array.Copy(InstancesOf(renderer), matrices, count);
        return new InstancedPart { Prefab = prefab, Matrices = matrices };
    }

    /** The clutter prefabs by name, learned once per ClutterSystem. */
    private static void LearnPrefabs(ClutterSystem system)
    {
        // Compared by reference, so a new ClutterSystem relearns even if it has the same prefabs.
        if (prefabsBelongTo == system) return;
        prefabsByName.Clear();
        prefabsBelongTo = system;
        FindReferenceLod(system);
        foreach (ClutterSystem.Clutter clutter in system.m_clutter)
        {
            // When two clutter entries share a prefab name, the last one wins.
            if (clutter.m_prefab != null) prefabsByName[clutter.m_prefab.name] = clutter.m_prefab;
        }
    }

    /** Vegetation carries the name of the prefab it was copied from, before the clone suffix. */
    private static GameObject PrefabFor(ClutterSystem system, GameObject placed)
    {
        LearnPrefabs(system);
        string name = placed.name;
        // Example: "Grass(Clone)" becomes "Grass". Trimming removes any space left before the
        // suffix.
        int cloneSuffix = name.IndexOf(CloneSuffix, StringComparison.Ordinal);
        if (cloneSuffix >= 0) name = name.Substring(0, cloneSuffix);
        return prefabsByName.TryGetValue(name.Trim(), out GameObject found) ? found : null;
    }

    internal static void RollStats()
    {
        if (Time.unscaledTime < nextStatsWindow) return;

        // The shown counts change only once per 10 s window. Because this is called from the
        // overlay's refresh, the window advances only while it is shown.
        nextStatsWindow = Time.unscaledTime + StatsWindowSeconds;
        fromMemoryShown = fromMemory;
        builtFreshShown = builtFresh;
        fromMemory = 0;
        builtFresh = 0;
    }

    private static string Describe()
    {
        return $"last {StatsWindowSeconds:0}s: {fromMemoryShown} patches from memory, {builtFreshShown} built; {cache.Count} remembered";
    }
}

/** A new ClutterSystem starts with an empty cache and the chosen distance. */
[HarmonyPatch(typeof(ClutterSystem), "Awake")]
internal static class ClutterAwakePatch
{
    private static void Postfix(ClutterSystem __instance)
    {
        GrassCache.Clear();
        // A menu ClutterSystem never sets the distance, so the game distance is learned from one
        // in the world.
        if (!__instance.m_menuHack) GrassCache.ApplyDistance(__instance, false);
    }
}

[HarmonyPatch(typeof(ClutterSystem), "OnDestroy")]
internal static class ClutterDestroyPatch
{
    private static void Postfix() => GrassCache.Clear();
}

[HarmonyPatch(typeof(ClutterSystem), "ApplySettings")]
internal static class ClutterSettingsPatch
{
    private static void Postfix() => GrassCache.Clear();
}

/** Only the patches that can reach the reset area are forgotten rather than all of them. */
[HarmonyPatch(typeof(ClutterSystem), "ResetGrass")]
internal static class ClutterResetPatch
{
    /// <summary>
    /// As a Prefix, this runs before the game clears the area, and only the patches reaching it are
    /// forgotten.
    /// </summary>
    private static void Prefix(ClutterSystem __instance, Vector3 center, float radius) =>
        GrassCache.ForgetArea(__instance, center, radius);
}

/** The grass over a regenerated heightmap is rebuilt rather than all of it. */
[HarmonyPatch(typeof(Heightmap), "Regenerate")]
internal static class TerrainChangedPatch
{
    private static void Postfix(Heightmap __instance) => GrassCache.TerrainChanged(__instance);
}

[HarmonyPatch(typeof(ClutterSystem), "GeneratePatch")]
internal static class ClutterGeneratePatchPatch
{
    /** The __state keeps the caller's flag, which the Postfix restores when the patch was replayed or nothing was built. */
    private static void Prefix(ClutterSystem __instance, Vector2Int p, ref bool generated, out bool __state)
    {
        // A cached patch enters GeneratePatch with generated set to false. A replay, or a cached
        // patch already shown, gives the caller's value back in the Postfix.
        __state = generated;
        if (GrassCache.Has(__instance, p)) generated = false;
    }

    private static void Postfix(ref bool generated, bool __state)
    {
        if (GrassCache.WasReplayed || !generated) generated = __state;
        // Reset every time, so a later GeneratePatch never sees a replay that belonged to another
        // patch.
        GrassCache.WasReplayed = false;
    }
}

[HarmonyPatch(typeof(ClutterSystem), "GenerateVegPatch")]
internal static class ClutterGenerateVegPatchPatch
{
    private static bool Prefix(ClutterSystem __instance, Vector2Int patchID, ref object __result, out bool __state)
    {
        object data = GrassCache.Replay(__instance, patchID);
        __state = data != null;
        GrassCache.WasReplayed = __state;
        // Returning false skips the game's own GenerateVegPatch, and __result stands in for its
        // return value.
        if (!__state) return true;
        __result = data;
        return false;
    }

    private static void Postfix(ClutterSystem __instance, Vector2Int patchID, object __result, bool __state)
    {
        // Harmony runs this Postfix even when the Prefix skipped the original. __state keeps a
        // replayed patch from being stored again.
        if (!__state) GrassCache.Remember(__instance, patchID, __result);

        // LOD is adjusted for replayed and fresh patches alike, because clones start from the
        // prefab's settings.
        if (!__instance.m_menuHack) GrassCache.AdjustLod(__instance, __result);
    }
}
