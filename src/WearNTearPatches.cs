using System;
using HarmonyLib;

namespace PerformantWorld
{
  // Keeps the settled-structures tracking in step with WearNTear's own lifecycle.
  //
  // The finalizer on UpdateSupport runs even when the prefix skips the original, so
  // the bookkeeping for a check is always closed.

  [HarmonyPatch(typeof(WearNTear), "Awake")]
  internal static class WearNTearAwakePatch
  {
    // Only pieces with a live ZDO are tracked.
    private static void Postfix(WearNTear __instance, ZNetView ___m_nview)
    {
      // A piece without a ZDO is never registered, so its support checks always run.
      if (___m_nview != null && ___m_nview.GetZDO() != null)
      {
        SettledStructures.Register(__instance);
      }
    }
  }

  [HarmonyPatch(typeof(WearNTear), "OnDestroy")]
  internal static class WearNTearDestroyPatch
  {
    private static void Prefix(WearNTear __instance)
    {
      // Runs before the game's own destroy, while the piece's transform can still be read for
      // waking neighbours.
      SettledStructures.Unregister(__instance);
    }
  }

  // The game clearing a piece's cached support wakes it.
  [HarmonyPatch(typeof(WearNTear), "ClearCachedSupport")]
  internal static class WearNTearClearCachePatch
  {
    private static void Postfix(WearNTear __instance)
    {
      SettledStructures.Wake(__instance);
    }
  }

  // Runs first among the prefixes.
  [HarmonyPatch(typeof(WearNTear), "UpdateSupport")]
  internal static class WearNTearUpdateSupportPatch
  {
    /// <summary>
    /// Going first lets the skip decision be made before other prefixes run their work.
    /// </summary>
    [HarmonyPriority(Priority.First)]
    private static bool Prefix(WearNTear __instance)
    {
      return SettledStructures.BeforeSupportCheck(__instance);
    }

    private static Exception Finalizer(WearNTear __instance, Exception __exception)
    {
      // Runs even when the check throws, so pieceBeingChecked and the timer are always released.
      SettledStructures.AfterSupportCheck(__instance);
      // Rethrows whatever the check threw; the bookkeeping does not swallow errors.
      return __exception;
    }
  }
}
