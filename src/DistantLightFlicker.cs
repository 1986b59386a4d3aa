/*
 * Skips the game's per-frame flicker update for lights beyond a configured distance from the
 * camera. BindSettings creates the settings and registers the feature, and Patch installs
 * BeforeFlicker as a Harmony prefix on LightFlicker.CustomUpdate. The prefix returns false to skip
 * the game's update for a far light. While the measure overlay collects, the prefix also counts
 * checked and skipped lights and the frames they fell in. RollStats turns those counts into
 * per-frame averages that Describe shows.
 */
using System.Reflection;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace PerformantWorld
{
    // Torches, fires and lamps far from the camera stop flickering. Short-lived lights and lights that are
    // still fading in are left alone.
    //
    // The distance is measured from the camera, not from the player.
    internal static class DistantLightFlicker
    {
        internal static Feature Feature;

        private static ConfigEntry<float> flickerDistance;

        private const string Section = "3 - Lights";

        private const float DefaultDistance = 25f;
        private const float MinDistance = 5f;
        private const float MaxDistance = 100f;

        // A light fades in over m_fadeInDuration seconds and keeps flickering until it has settled a
        // little after that.
        private static readonly AccessTools.FieldRef<LightFlicker, float> SecondsAlive = AccessTools.FieldRefAccess<LightFlicker, float>("m_time");
        private const float SettleSecondsAfterFadeIn = 1f;

        /// <summary>
        /// Raw counts for the current measuring period; only touched while
        /// MeasureOverlay.Collecting is set, and reset by RollStats.
        /// </summary>
        private static int lightsSkipped, lightsChecked, framesCounted;
        /// <summary>
        /// Per-frame averages from the last RollStats, read by Describe until the next roll.
        /// </summary>
        private static float skippedPerFrameShown, checkedPerFrameShown;
        private static int lastCountedFrame = -1;

        internal static void BindSettings(ConfigFile config)
        {
            ConfigEntry<bool> enabled = config.Bind(Section, "Enabled", true,
                "Torches, fires and lamps further away than FlickerDistance stop flickering. Up close " + "nothing changes. Short-lived lights, like lightning flashes, are never touched.");
            flickerDistance = config.Bind(Section, "FlickerDistance", DefaultDistance,
                new ConfigDescription("Distance in metres from the camera within which lights keep flickering.",
                    new AcceptableValueRange<float>(MinDistance, MaxDistance)));
            Feature = Features.Register("lights", "Light flicker", enabled, Describe);
        }

        internal static bool Patch(Harmony harmony)
        {
            MethodInfo flicker = AccessTools.Method(typeof(LightFlicker), "CustomUpdate");
            if (flicker == null)
            {
                // Reports false without patching when the game has no CustomUpdate method.
                return false;
            }
            harmony.Patch(flicker, prefix: new HarmonyMethod(typeof(DistantLightFlicker), nameof(BeforeFlicker)));
            return true;
        }

        private static bool BeforeFlicker(LightFlicker __instance)
        {
            // With the feature inactive or no camera yet, the game's update runs unchanged.
            if (!Feature.IsActive || !CameraPosition.TryGet(out Vector3 camera))
            {
                return true;
            }
            bool measuring = MeasureOverlay.Collecting;
            if (measuring)
            {
                // Counted before the exemptions, so lightsChecked covers every light looked at,
                // exempt or not.
                CountFrame();
                lightsChecked++;
            }
            if (IsTemporary(__instance) || IsStillFadingIn(__instance))
            {
                return true;
            }
            float range = flickerDistance.Value;
            // Compares squared distances to avoid a square root; with the default 25 m range a
            // light is far once its squared distance passes 625.
            if ((__instance.transform.position - camera).sqrMagnitude <= range * range)
            {
                return true;
            }
            if (measuring)
            {
                lightsSkipped++;
            }
            // Returning false makes Harmony skip the game's flicker update for this light this
            // frame.
            return false;
        }

        private static bool IsTemporary(LightFlicker light)
        {
            return light.m_ttl > 0f;
        }

        private static bool IsStillFadingIn(LightFlicker light)
        {
            // Example: with m_fadeInDuration of 2 seconds, the light keeps its full update until
            // it has been alive 3 seconds.
            return SecondsAlive(light) < light.m_fadeInDuration + SettleSecondsAfterFadeIn;
        }

        private static void CountFrame()
        {
            // Many lights call this in the same frame; only the first one in a frame adds to
            // framesCounted.
            if (lastCountedFrame == Time.frameCount)
            {
                return;
            }
            lastCountedFrame = Time.frameCount;
            framesCounted++;
        }

        internal static void RollStats()
        {
            // At least one frame, so a period with no counted frames divides by 1 and shows zeros;
            // e.g. 300 skipped of 600 checked over 60 frames shows 5 of 10.
            int frames = Mathf.Max(1, framesCounted);
            skippedPerFrameShown = lightsSkipped / (float)frames;
            checkedPerFrameShown = lightsChecked / (float)frames;
            lightsSkipped = 0;
            lightsChecked = 0;
            framesCounted = 0;
        }

        private static string Describe()
        {
            // Empty when no lights were checked last period, so the overlay line gets no detail.
            if (checkedPerFrameShown <= 0f)
            {
                return "";
            }
            return $"{skippedPerFrameShown:0} of {checkedPerFrameShown:0} lights skipped per frame";
        }
    }
}
