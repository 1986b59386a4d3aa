using System.Collections.Generic;
using System.Reflection;
using System.Reflection.Emit;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace PerformantWorld;

/// <summary>
/// Valheim re-uploads the whole fog of war texture to the GPU every time exploring reveals more
/// map. Upload at most once per interval instead; while the big map is open the upload is
/// immediate, so what you look at is never out of date.
/// </summary>
internal static class MinimapUploads
{
    private const string Section = "2 - Minimap";

    private const float DefaultInterval = 5;

    private const float MinInterval = 1;

    private const float MaxInterval = 30;

    internal static Feature Feature;

    private static ConfigEntry<float> uploadInterval;

    private static bool uploadWaiting;

    private static float nextUploadTime;

    private static int uploadsHeldBack;

    private static int uploadsHeldBackShown;

    private static int applyCallsReplaced;

    private static readonly AccessTools.FieldRef<Minimap, Texture2D> FogTexture =
        AccessTools.FieldRefAccess<Minimap, Texture2D>("m_fogTexture");

    internal static void BindSettings(ConfigFile config)
    {
        ConfigEntry<bool> enabled = config.Bind(
            Section,
            "Enabled",
            true,
            "While you explore, the game re-uploads the whole fog of war texture every time it reveals more map, which causes small stutters. This uploads it at most once per interval, and right away while the big map is open.");
        uploadInterval = config.Bind(
            Section,
            "UploadInterval",
            DefaultInterval,
            new ConfigDescription(
                "Seconds between fog of war uploads while exploring. The small minimap catches up at most this late.",
                new AcceptableValueRange<float>(MinInterval, MaxInterval)));
        Feature = Features.Register("minimap", "Minimap uploads", enabled, Describe);
    }

    internal static bool Patch(Harmony harmony)
    {
        MethodInfo explore = AccessTools.Method(
            typeof(Minimap), "Explore", new[] { typeof(Vector3), typeof(float) });
        MethodInfo update = AccessTools.Method(typeof(Minimap), "Update");

        if (explore == null || update == null)
        {
            return false;
        }

        harmony.Patch(
            explore,
            transpiler: new HarmonyMethod(typeof(MinimapUploads), nameof(ReplaceTextureUpload)));
        harmony.Patch(
            update,
            postfix: new HarmonyMethod(typeof(MinimapUploads), nameof(AfterMinimapUpdate)));

        // Patch succeeds only if the transpiler actually swapped at least one Apply call; if
        // Explore no longer calls Texture2D.Apply, the postfix is installed but the feature
        // reports failure.
        return applyCallsReplaced > 0;
    }

    private static IEnumerable<CodeInstruction> ReplaceTextureUpload(
        IEnumerable<CodeInstruction> instructions)
    {
        MethodInfo textureApply = AccessTools.Method(typeof(Texture2D), "Apply", System.Type.EmptyTypes);
        MethodInfo requestUpload = AccessTools.Method(typeof(MinimapUploads), nameof(RequestUpload));

        foreach (CodeInstruction instruction in instructions)
        {
            if (textureApply != null && instruction.Calls(textureApply))
            {
                // Apply is an instance call taking the texture as its receiver, so a static call
                // to RequestUpload(Texture2D) consumes the same stack value and leaves the IL
                // balanced.
                instruction.opcode = OpCodes.Call;
                instruction.operand = requestUpload;
                applyCallsReplaced++;
            }

            yield return instruction;
        }
    }

    private static void RequestUpload(Texture2D fogTexture)
    {
        // With the feature off, every request uploads at once, matching the unmodified game.
        if (!Feature.IsActive || Time.time >= nextUploadTime)
        {
            Upload(fogTexture);
            return;
        }

        // The held-back upload is flushed later from AfterMinimapUpdate, so no reveal is ever
        // lost, only delayed.
        uploadWaiting = true;

        if (MeasureOverlay.Collecting)
        {
            uploadsHeldBack++;
        }
    }

    private static void AfterMinimapUpdate(Minimap __instance)
    {
        if (!uploadWaiting)
        {
            return;
        }

        // While the big map is open the waiting upload goes out the same frame.
        bool bigMapOpen = __instance.m_mode == Minimap.MapMode.Large;

        if (!Feature.IsActive || bigMapOpen || Time.time >= nextUploadTime)
        {
            Upload(FogTexture(__instance));
        }
    }

    private static void Upload(Texture2D fogTexture)
    {
        uploadWaiting = false;
        // The interval restarts from every upload, forced ones included; with the default 5 s, an
        // upload at 12.0 s holds back requests until 17.0 s.
        nextUploadTime = Time.time + uploadInterval.Value;

        if (fogTexture != null)
        {
            fogTexture.Apply();
        }
    }

    internal static void RollStats()
    {
        // Keeps the finished window's count for display while the next window counts from zero.
        uploadsHeldBackShown = uploadsHeldBack;
        uploadsHeldBack = 0;
    }

    private static string Describe()
    {
        if (uploadsHeldBackShown > 0)
        {
            return "held back " + uploadsHeldBackShown + " uploads";
        }

        if (!uploadWaiting)
        {
            // An empty string means nothing to report for this feature.
            return "";
        }

        return "upload waiting";
    }
}
