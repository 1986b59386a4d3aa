/*
 * Computes the game's GUI scale from the screen size, a reference resolution and a slider scale,
 * reading the last two by reflection from GuiScaler's static fields. Any field that is missing or
 * unusable falls back to a fixed value.
 */
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace PerformantWorld
{
    // The scale Valheim lays out and draws its own GUI at.
    internal static class GameUiScale
    {
        // GuiScaler's field names; looked up here so a game update losing one falls back rather than fails
        private static readonly FieldInfo SliderScale = AccessTools.Field(typeof(GuiScaler), "m_largeGuiScale");
        private static readonly FieldInfo ReferenceWidth = AccessTools.Field(typeof(GuiScaler), "m_minWidth");
        private static readonly FieldInfo ReferenceHeight = AccessTools.Field(typeof(GuiScaler), "m_minHeight");

        // Used when a field can't be read
        private const float FallbackReferenceWidth = 1920f;
        private const float FallbackReferenceHeight = 1080f;
        private const float FallbackSliderScale = 1f;
        private const float SmallestUsableScale = 0.01f;
        private const float UnscaledSize = 1f;

        // Read live so this never draws at a stale size
        internal static float Current()
        {
            float referenceWidth = ReadPositive(ReferenceWidth, FallbackReferenceWidth);
            float referenceHeight = ReadPositive(ReferenceHeight, FallbackReferenceHeight);
            float sliderScale = ReadPositive(SliderScale, FallbackSliderScale);
            // Example: a 2560x1440 screen against 1920x1080 gives min(1.33, 1.33) = 1.33, and
            // 1280x1024 gives min(0.67, 0.95) = 0.67, each then multiplied by the slider scale.
            float scale = Mathf.Min(Screen.width / referenceWidth, Screen.height / referenceHeight) * sliderScale;
            // A scale of 0.01 or below falls back to 1.
            return scale > SmallestUsableScale ? scale : UnscaledSize;
        }

        private static float ReadPositive(FieldInfo field, float fallback)
        {
            // Instance fields are not read; only static fields give a value.
            if (field == null || !field.IsStatic)
            {
                return fallback;
            }
            if (field.GetValue(null) is float value && value > 0f)
            {
                return value;
            }
            // Accepts an int field as well as a float; zero or negative values of either type use
            // the fallback.
            if (field.GetValue(null) is int count && count > 0)
            {
                return count;
            }
            return fallback;
        }
    }
}
