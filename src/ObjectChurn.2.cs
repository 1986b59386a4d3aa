using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace PerformantWorld;

/// <summary>
/// How fast objects are being created and removed is the easiest way to see what an area you just
/// walked into is costing, without Unity's profiler. Creations are counted as they happen, with
/// nothing beyond an increment; removals follow from how the loaded count changed over the same
/// window.
/// </summary>
internal static class ObjectChurn
{
    private const float WindowSeconds = 2;

    /// <summary>
    /// Marks that no baseline loaded count exists yet, so the first Roll starts a window instead of
    /// computing rates.
    /// </summary>
    private const int NoCountYet = -1;

    private static int createdInWindow;

    private static float windowEnd;

    private static float createdPerSecond;

    private static float removedPerSecond;

    private static int loadedNow;

    private static int loadedAtWindowStart = NoCountYet;

    internal static bool Patch(Harmony harmony)
    {
        MethodInfo createObject = AccessTools.Method(typeof(ZNetScene), "CreateObject", new[] { typeof(ZDO) });

        if (createObject == null || createObject.ReturnType != typeof(GameObject))
        {
            return false;
        }

        harmony.Patch(
            createObject,
            postfix: new HarmonyMethod(typeof(ObjectChurn), nameof(AfterCreateObject)));
        return true;
    }

    private static void AfterCreateObject(GameObject __result)
    {
        // Counting happens only while the overlay collects, keeping the patch to a bool check when
        // nobody is looking.
        if (MeasureOverlay.Collecting && __result != null)
        {
            createdInWindow++;
        }
    }

    internal static void Roll()
    {
        ZNetScene scene = ZNetScene.instance;

        if (scene == null)
        {
            // Leaving the world drops the baseline, so a count from a different scene is never
            // compared.
            loadedAtWindowStart = NoCountYet;
            return;
        }

        loadedNow = scene.NrOfInstances();

        if (loadedAtWindowStart == NoCountYet)
        {
            StartWindow();
        }

        // Uses unscaled time so a paused or slowed game still closes windows on wall-clock
        // seconds.
        if (Time.unscaledTime < windowEnd)
        {
            return;
        }

        // Removals are inferred: created 30, loaded went 500 to 510, so 30 - 10 = 20 removed, 10
        // per second over the 2 s window.
        int removed = createdInWindow - (loadedNow - loadedAtWindowStart);
        createdPerSecond = createdInWindow / WindowSeconds;
        // Clamped at zero because creations missed while not collecting can make the difference
        // negative.
        removedPerSecond = Mathf.Max(0, removed) / WindowSeconds;
        StartWindow();
    }

    internal static void StartFresh()
    {
        loadedAtWindowStart = NoCountYet;
        createdPerSecond = 0;
        removedPerSecond = 0;
    }

    private static void StartWindow()
    {
        loadedAtWindowStart = loadedNow;
        createdInWindow = 0;
        windowEnd = Time.unscaledTime + WindowSeconds;
    }

    internal static string Describe()
    {
        if (ZNetScene.instance == null)
        {
            return "Objects: no world loaded";
        }

        return string.Format(
            "Objects: {0:0} created/s   {1:0} removed/s   {2} loaded",
            createdPerSecond,
            removedPerSecond,
            loadedNow);
    }
}
