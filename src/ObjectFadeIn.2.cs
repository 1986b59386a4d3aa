using System.Collections.Generic;
using System.Reflection;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;
using Object = UnityEngine.Object;

namespace PerformantWorld;

/// <summary>
/// Objects that loaded in while you moved appeared with a pop. Unity can cross fade a LODGroup, so
/// objects the game creates far enough from the camera get a FadingInObject, which hides their
/// LODGroups, or a temporary one over the renderers that can fade, and reveals them with a cross
/// fade. Objects created while the world is still loading, or while teleporting, appear at once.
///
/// What can fade is decided by the materials' shaders rather than a list: a renderer fades only if
/// every material it uses has a shader with the cross fade keyword.
/// </summary>
internal static class ObjectFadeIn
{
    internal static Feature Feature;

    private const string Section = "12 - Fade In";

    private const float DefaultFadeSeconds = 0.5f;

    private const float MinFadeSeconds = 0.1f;

    private const float MaxFadeSeconds = 2;

    private const float DefaultMinimumDistance = 20;

    private const float MinMinimumDistance = 0;

    private const float MaxMinimumDistance = 100;

    // A shader that knows this keyword can cross fade, so its presence is enough to know a
    // material can be faded.
    private const string CrossFadeKeyword = "LOD_FADE_CROSSFADE";

    private static ConfigEntry<float> fadeSeconds;

    private static ConfigEntry<float> minimumDistance;

    /// <summary>
    /// The game's own cross fade duration, captured at bind time and restored whenever the feature
    /// is off.
    /// </summary>
    private static float gameFadeSeconds;

    private static readonly Dictionary<Shader, bool> shaderCanFade = new();

    /// <summary>
    /// Reads the live global duration, so fades started now use whatever Sync last applied.
    /// </summary>
    internal static float FadeSeconds => LODGroup.crossFadeAnimationDuration;

    private static bool IsLoading
    {
        get
        {
            Player player = Player.m_localPlayer;
            // No local player counts as loading, so objects created before the player exists
            // appear at once.
            return player == null || player.IsTeleporting();
        }
    }

    internal static void BindSettings(ConfigFile config)
    {
        ConfigEntry<bool> enabled = config.Bind(
            Section,
            "Enabled",
            true,
            "Objects the game loads in as you move around, like body piles, trees, rocks, buildings and creatures, fade in instead of popping in. Objects made of materials that can't fade, mostly small items, still appear at once.");
        fadeSeconds = config.Bind(
            Section,
            "FadeSeconds",
            DefaultFadeSeconds,
            new ConfigDescription(
                "How long the fade takes.",
                new AcceptableValueRange<float>(MinFadeSeconds, MaxFadeSeconds)));
        minimumDistance = config.Bind(
            Section,
            "MinimumDistance",
            DefaultMinimumDistance,
            new ConfigDescription(
                "Objects that load closer than this many metres appear at once, like the game does.",
                new AcceptableValueRange<float>(MinMinimumDistance, MaxMinimumDistance)));
        Feature = Features.Register("fadein", "Fade in", enabled, Describe);
        gameFadeSeconds = LODGroup.crossFadeAnimationDuration;
    }

    internal static bool Patch(Harmony harmony)
    {
        MethodInfo createObject = AccessTools.Method(typeof(ZNetScene), "CreateObject", new[] { typeof(ZDO) });

        if (createObject == null || createObject.ReturnType != typeof(GameObject))
        {
            return false;
        }

        harmony.Patch(
            createObject,
            postfix: new HarmonyMethod(typeof(ObjectFadeIn), nameof(AfterCreateObject)));
        return true;
    }

    internal static void Sync()
    {
        float wanted = Feature.IsActive ? fadeSeconds.Value : gameFadeSeconds;

        // Writes the global setting only on change, since Sync may run every frame.
        if (!Mathf.Approximately(LODGroup.crossFadeAnimationDuration, wanted))
        {
            LODGroup.crossFadeAnimationDuration = wanted;
        }
    }

    private static void AfterCreateObject(GameObject __result)
    {
        if (!Feature.IsActive || __result == null || IsLoading)
        {
            return;
        }

        if (!CameraPosition.TryGet(out Vector3 cameraPosition))
        {
            return;
        }

        float distance = minimumDistance.Value;

        // Compares squared distances to skip a square root; at the default 20 m anything nearer
        // than 400 squared metres appears at once.
        if ((__result.transform.position - cameraPosition).sqrMagnitude < distance * distance)
        {
            return;
        }

        // Objects that already carry LodFadeInOut are left alone rather than faded twice.
        if (__result.GetComponentInChildren<LodFadeInOut>() != null)
        {
            return;
        }

        __result.AddComponent<FadingInObject>();
    }

    internal static bool CanFade(Renderer renderer)
    {
        foreach (Material material in renderer.sharedMaterials)
        {
            // One null or non-fading material rules out the whole renderer, since a renderer fades
            // as a unit.
            if (material == null || !CanFade(material.shader))
            {
                return false;
            }
        }

        return true;
    }

    private static bool CanFade(Shader shader)
    {
        if (shader == null)
        {
            return false;
        }

        // Results are cached per shader so the keyword lookup runs once per shader, not per
        // renderer.
        if (!shaderCanFade.TryGetValue(shader, out bool canFade))
        {
            canFade = shader.keywordSpace.FindKeyword(CrossFadeKeyword).isValid;
            shaderCanFade[shader] = canFade;
        }

        return canFade;
    }

    private static string Describe()
    {
        // Scans the whole scene, so this is only suited to infrequent overlay refreshes.
        int fading = Object.FindObjectsByType<FadingInObject>(FindObjectsSortMode.None).Length;

        if (fading <= 0)
        {
            return "";
        }

        return fading + " objects fading in";
    }
}
