using System.Collections.Generic;
using System.Reflection;
using System.Reflection.Emit;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace PerformantWorld
{
    // Stops the minimap uploading its fog of war texture every time exploring reveals more map.
    //
    // While you explore, the game applies the whole fog texture to the graphics card each time it
    // changes. This lets that upload through at most once per interval and holds the rest back.
    // While the big map is open it uploads straight away, so it catches up the moment you look at
    // it. Off means the game's own behaviour.
    internal static class MinimapUploads
    {
        /// <summary>
        /// The number at the front is the section's position in the config file.
        /// </summary>
        private const string Section = "2 - Minimap";

        private const float DefaultInterval = 5f;
        private const float MinInterval = 1f;
        private const float MaxInterval = 30f;

        internal static Feature Feature;

        private static ConfigEntry<float> uploadInterval;

        // Whether the fog has changed since it was last uploaded, and when the next upload may go
        // ahead while exploring.
        private static bool uploadWaiting;
        private static float nextUploadTime;

        private static int uploadsHeldBack;
        private static int uploadsHeldBackShown;

        private static int applyCallsReplaced;

        internal static void BindSettings(ConfigFile config)
        {
            ConfigEntry<bool> enabled = config.Bind(
                Section, "Enabled", true,
                "While you explore, the game re-uploads the whole fog of war texture every time it "
                + "reveals more map, which causes small stutters. This uploads it at most once per"
                + " interval, and right away while the big map is open.");
            uploadInterval = config.Bind(
                Section, "UploadInterval", DefaultInterval,
                new ConfigDescription(
                    "Seconds between fog of war uploads while exploring. The small minimap catches"
                    + " up at most this late.",
                    new AcceptableValueRange<float>(MinInterval, MaxInterval)));
            Feature = Features.Register("minimap", "Minimap uploads", enabled, Describe);
        }

        // Swaps the upload in the minimap's exploring for one that can skip it, and catches up
        // after the minimap's update. Returns false if the replacement didn't connect, which keeps
        // the game's own behaviour.
        internal static bool Patch(Harmony harmony)
        {
            MethodInfo explore = AccessTools.Method(
                typeof(Minimap), "Explore", new[] { typeof(Vector3), typeof(float) });
            MethodInfo update = AccessTools.Method(typeof(Minimap), "Update");
            if (explore == null || update == null)
            {
                return false;
            }
            harmony.Patch(explore, transpiler: new HarmonyMethod(
                typeof(MinimapUploads), nameof(ReplaceTextureUpload)));
            harmony.Patch(update, postfix: new HarmonyMethod(
                typeof(MinimapUploads), nameof(AfterMinimapUpdate)));
            // Harmony runs the transpiler inside harmony.Patch, so the count is already set here.
            // Zero means Explore had no Apply call to replace, so the fog would never be held
            // back.
            return applyCallsReplaced > 0;
        }

        // The call to the texture's upload in the exploring function, taken over so that call
        // decides whether the texture goes to the graphics card.
        private static IEnumerable<CodeInstruction> ReplaceTextureUpload(
            IEnumerable<CodeInstruction> instructions)
        {
            MethodInfo textureApply = AccessTools.Method(typeof(Texture2D), nameof(Texture2D.Apply), System.Type.EmptyTypes);
            MethodInfo requestUpload = AccessTools.Method(typeof(MinimapUploads), nameof(RequestUpload));
            foreach (CodeInstruction instruction in instructions)
            {
                // If Texture2D.Apply() can't be found, nothing is replaced and Patch reports
                // failure.
                if (textureApply != null && instruction.Calls(textureApply))
                {
                    // The texture the call was made on stays on the stack as the argument, and
                    // changing the instruction in place keeps any labels on it.
                    instruction.opcode = OpCodes.Call;
                    instruction.operand = requestUpload;
                    // Counted so Patch can tell whether any call was replaced.
                    applyCallsReplaced++;
                }
                yield return instruction;
            }
        }

        private static void RequestUpload(Texture2D fogTexture)
        {
            // With the feature off every request uploads at once, as the game does. nextUploadTime
            // starts at zero, so the first request after loading always uploads.
            if (!Feature.IsActive || Time.time >= nextUploadTime)
            {
                Upload(fogTexture);
                return;
            }
            // The texture isn't kept here; the catch-up reads it again from the minimap's own
            // field.
            uploadWaiting = true;
            // Only counted while the overlay collects, so the shown number covers one measuring
            // period.
            if (MeasureOverlay.Collecting)
            {
                uploadsHeldBack++;
            }
        }

        // An upload held back while exploring goes up once the interval is over, or straight away
        // while the big map is open.
        private static void AfterMinimapUpdate(Minimap __instance)
        {
            // Nothing is waiting on most frames, so this returns before any other work.
            if (!uploadWaiting)
            {
                return;
            }
            bool bigMap = __instance.m_mode == Minimap.MapMode.Large;
            // Switching the feature off with an upload waiting sends that upload on the next
            // update.
            if (!Feature.IsActive || bigMap || Time.time >= nextUploadTime)
            {
                Upload(FogTexture(__instance));
            }
        }

        private static void Upload(Texture2D fogTexture)
        {
            uploadWaiting = false;
            // Every upload restarts the interval, including ones forced by the big map. With an
            // interval of 5 and an upload at 12 s, the next exploring upload can go at 17 s.
            nextUploadTime = Time.time + uploadInterval.Value;
            // A missing texture still clears the waiting flag, so it isn't retried every frame.
            if (fogTexture != null)
            {
                fogTexture.Apply();
            }
        }

        internal static void RollStats()
        {
            // The shown count is the last finished period's. The live counter starts again from
            // zero.
            uploadsHeldBackShown = uploadsHeldBack;
            uploadsHeldBack = 0;
        }

        private static string Describe()
        {
            if (uploadsHeldBackShown > 0)
            {
                return "held back " + uploadsHeldBackShown + " uploads";
            }
            return uploadWaiting ? "upload waiting" : "";
        }

        /// <summary>
        /// Reads the minimap's private fog texture field without reflection on every call.
        /// </summary>
        private static readonly AccessTools.FieldRef<Minimap, Texture2D> FogTexture =
            AccessTools.FieldRefAccess<Minimap, Texture2D>("m_fogTexture");
    }
}
