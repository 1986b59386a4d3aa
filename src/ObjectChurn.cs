using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace PerformantWorld
{
    // Counts the objects the game creates as it loads them, and works out how many were removed
    // from how the number of loaded objects changed over the same window. It is the easiest way to
    // see what an area you just walked into is costing, without Unity's profiler.
    internal static class ObjectChurn
    {
        /// <summary>
        /// Rates are averaged over this window. Time runs unscaled, so pausing or a changed time
        /// scale doesn't stretch it.
        /// </summary>
        private const float WindowSeconds = 2f;
        private const int NoCountYet = -1;

        private static int createdInWindow;
        private static float windowEnd;
        private static float createdPerSecond;
        private static float removedPerSecond;
        private static int loadedNow;
        private static int loadedAtWindowStart = NoCountYet;

        internal static bool Patch(Harmony harmony)
        {
            MethodInfo createObject = AccessTools.Method(
                typeof(ZNetScene), nameof(ZNetScene.CreateObject), new[] { typeof(ZDO) });
            // The postfix takes the result as a GameObject, so another return type would not bind.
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
                // No world is loaded, so there's no count to keep.
                loadedAtWindowStart = NoCountYet;
                return;
            }
            loadedNow = scene.NrOfInstances();
            // The first roll in a world only starts a window and reports nothing.
            if (loadedAtWindowStart == NoCountYet)
            {
                StartWindow();
            }
            if (Time.unscaledTime < windowEnd)
            {
                return;
            }
            // Removed is created minus the net change in loaded objects. With 30 created and
            // loaded going from 1000 to 1010, 20 were removed. Over 2 s that is 15 created/s and
            // 10 removed/s.
            int removed = createdInWindow - (loadedNow - loadedAtWindowStart);
            createdPerSecond = createdInWindow / WindowSeconds;
            // Creations are only counted while the overlay collects, so removed can come out
            // negative. It's clamped to zero.
            removedPerSecond = Mathf.Max(0, removed) / WindowSeconds;
            StartWindow();
        }

        internal static void StartFresh()
        {
            // The next Roll starts a new window. Rates read zero until that window ends.
            loadedAtWindowStart = NoCountYet;
            createdPerSecond = 0f;
            removedPerSecond = 0f;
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
                createdPerSecond, removedPerSecond, loadedNow);
        }
    }
}
