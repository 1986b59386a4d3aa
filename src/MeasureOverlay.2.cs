using System.Text;
using BepInEx.Configuration;
using UnityEngine;

namespace PerformantWorld
{
    /// <summary>
    /// Frame time and what each feature is doing, in the top left of the screen.
    ///
    /// Off by default; nothing is measured while it's hidden.
    ///
    /// Keys: F8 shows/hides, F9 turns everything off for comparison. MeasureSeconds sets the
    /// size of the window the numbers are averaged over.
    /// </summary>
    internal sealed class MeasureOverlay : MonoBehaviour
    {
        private const string Section = "1 - Measure";

        private const float DefaultMeasureSeconds = 3f;
        private const float MinMeasureSeconds = 1f;
        private const float MaxMeasureSeconds = 10f;

        private const float DefaultOverlayScale = 1f;
        private const float MinOverlayScale = 0.5f;
        private const float MaxOverlayScale = 2f;

        private const float RefreshSeconds = 0.5f; // how often the text is rebuilt

        private const int FontSize = 14;
        private const int HorizontalPadding = 8;
        private const int VerticalPadding = 6;
        private const float ScreenMargin = 10f;

        private const KeyCode DefaultOverlayKey = KeyCode.F8;
        private const KeyCode DefaultCompareKey = KeyCode.F9;
        private const KeyCode PreviousOverlayKey = KeyCode.F9;
        private const KeyCode PreviousCompareKey = KeyCode.F10;

        private readonly FrameHistory history = new FrameHistory();
        private readonly StringBuilder text = new StringBuilder();

        internal static ConfigEntry<bool> ShowOverlay;
        private static bool startFreshRequested;
        private static ConfigEntry<KeyboardShortcut> overlayKey;
        private static ConfigEntry<KeyboardShortcut> compareKey;
        private static ConfigEntry<float> measureSeconds;
        private static ConfigEntry<float> overlayScale;

        private float nextRefresh;
        private string shownText = "";
        private GUIStyle style;

        /// <summary>Whether anything worth measuring is on (the overlay being open).</summary>
        internal static bool Collecting => ShowOverlay.Value;

        internal static void BindSettings(ConfigFile config)
        {
            ShowOverlay = config.Bind(Section, "ShowOverlay", false,
                "Show frame time and what each feature is doing in the top left of the screen. Nothing is measured while it's hidden.");
            ShowOverlay.SettingChanged += (sender, args) => { startFreshRequested = ShowOverlay.Value; };

            overlayKey = config.Bind(Section, "OverlayKey", new KeyboardShortcut(DefaultOverlayKey),
                "Shows or hides the overlay.");
            compareKey = config.Bind(Section, "CompareKey", new KeyboardShortcut(DefaultCompareKey),
                "Turns every feature off, and back on again, without changing your settings. Use it with " +
                "the overlay to see what the mod gains you.");

            measureSeconds = config.Bind(Section, "MeasureSeconds", DefaultMeasureSeconds,
                new ConfigDescription("How many seconds of frames the overlay averages.",
                    new AcceptableValueRange<float>(MinMeasureSeconds, MaxMeasureSeconds)));

            overlayScale = config.Bind(Section, "OverlayScale", DefaultOverlayScale,
                new ConfigDescription(
                    "Extra size for the overlay on top of the game's own UI scale (screen resolution and the GUI Scale slider in Settings).",
                    new AcceptableValueRange<float>(MinOverlayScale, MaxOverlayScale)));

            MoveOffPreviousKeys();
        }

        // Moves a config still holding the earlier defaults to the current ones; only when
        // both keys are unchanged, so a player's own choice is left alone.
        private static void MoveOffPreviousKeys()
        {
            // Both keys must still hold the earlier defaults; if either was changed, both are left
            // as they are.
            if (!overlayKey.Value.Equals(new KeyboardShortcut(PreviousOverlayKey))) return; // already changed
            if (!compareKey.Value.Equals(new KeyboardShortcut(PreviousCompareKey))) return;

            // The overlay key moves first, so F9 stops showing the overlay and the compare key can
            // take it.
            overlayKey.Value = new KeyboardShortcut(DefaultOverlayKey);
            compareKey.Value = new KeyboardShortcut(DefaultCompareKey);
        }

        private void Update()
        {
            // Keys and feature ticks run every frame, even while the overlay is hidden; only
            // measuring stops.
            HandleKeys();
            TickFeatures();

            if (!Collecting) return;

            // Set when the overlay is switched on, so a new session starts with empty history
            // rather than frames from the last time it was shown.
            if (startFreshRequested)
            {
                startFreshRequested = false;
                StartFresh();
            }

            // Frames are recorded every frame, while the text is rebuilt only every
            // RefreshSeconds.
            history.Record(Time.unscaledDeltaTime, collecting: true);

            if (Time.unscaledTime < nextRefresh) return;
            // Rebuilding and rolling stats twice a second keeps string building off most frames.
            nextRefresh = Time.unscaledTime + RefreshSeconds;

            // Feature counters are rolled before the text is built, so each line shows its latest
            // window.
            RollFeatureStats();
            RebuildText();
        }

        /// <summary>Per-frame work of the features that are ticked from here.</summary>
        private static void TickFeatures()
        {
            // Each feature runs through RunSafely, which takes its feature entry, so each call can
            // be gated or guarded per feature.
            Features.RunSafely(GpuInstancing.Feature, GpuInstancing.Sync);
            Features.RunSafely(FogCulling.Feature, FogCulling.Sync);
            Features.RunSafely(ObjectFadeIn.Feature, ObjectFadeIn.Sync);
            Features.RunSafely(SmoothLoading.Feature, SmoothLoading.Sync);
            Features.RunSafely(TerrainCache.Feature, TerrainCache.ReleaseDroppedMeshes);
        }

        private static void HandleKeys()
        {
            if (overlayKey.Value.IsDown()) ShowOverlay.Value = !ShowOverlay.Value;

            if (compareKey.Value.IsDown())
            {
                // Flips a shared switch without writing to any feature's settings, so switching
                // back restores what was on.
                Features.AllOff = !Features.AllOff;
                ShowMessage(Features.AllOff
                    ? "Performant World: all features OFF"
                    : "Performant World: features back ON");
            }
        }

        private void StartFresh()
        {
            history.Clear();
            ObjectChurn.StartFresh();
            shownText = "";
            // Zero makes the next Update rebuild the text at once instead of waiting half a
            // second.
            nextRefresh = 0f;
        }

        private static void RollFeatureStats()
        {
            ObjectChurn.Roll();
            GrassCache.RollStats();
            TerrainCache.RollStats();
            SettledStructures.RollStats();
            MinimapUploads.RollStats();
            DistantLightFlicker.RollStats();
            RestingSmoke.RollStats();
            FarAi.RollStats();
        }

        private static void ShowMessage(string message)
        {
            if (MessageHud.instance != null)
                MessageHud.instance.ShowMessage(MessageHud.MessageType.TopLeft, message);
        }

        private void RebuildText()
        {
            float seconds = measureSeconds.Value;
            // Summarized before the fps, average and worst values are read, so they all cover the
            // same number of seconds.
            history.Summarize(seconds);

            // The builder is reused; clearing its length avoids a new allocation on each refresh.
            text.Length = 0;
            text.Append("Performant World");
            if (Features.AllOff) text.Append("   [ALL OFF]");
            text.Append('\n');

            text.AppendFormat("{0:0} fps   {1:0.0} ms avg   {2:0.0} ms worst 1%   ({3:0}s)\n",
                history.FramesPerSecond, history.AverageMilliseconds, history.WorstMilliseconds, seconds);

            text.Append(history.Bottleneck()).Append('\n');

            text.Append(ObjectChurn.Describe()).Append('\n');

            foreach (Feature feature in Features.All)
                text.Append(feature.OverlayLine).Append('\n');

            // Key and console hints.
            text.Append(overlayKey.Value).Append(" hide   ").Append(compareKey.Value)
                .Append(" all on/off   console: ").Append("perf");

            shownText = text.ToString();
        }

        private void OnGUI()
        {
            // Reads the setting directly, so the panel disappears in the same frame the key turns
            // it off.
            if (!ShowOverlay.Value) return;

            // Made here on first use because GUI.skin is only available during OnGUI.
            if (style == null) style = CreateStyle();

            // Panel and text share one coordinate space, so the fixed offsets and padding scale with it.
            Matrix4x4 previous = GUI.matrix;
            // The game's UI scale multiplied by the player's extra scale. For example, 1.5 × 1.2
            // gives 1.8.
            float factor = GameUiScale.Current() * overlayScale.Value;
            // Z stays 1 so only screen X and Y are scaled.
            GUI.matrix = Matrix4x4.Scale(new Vector3(factor, factor, 1f));

            // Measured in unscaled units; the matrix then enlarges the box and the text together.
            Vector2 size = style.CalcSize(new GUIContent(shownText));
            GUI.Box(new Rect(ScreenMargin, ScreenMargin, size.x, size.y), shownText, style);

            // The previous matrix is restored, so other OnGUI drawing isn't scaled.
            GUI.matrix = previous;
        }

        private static GUIStyle CreateStyle()
        {
            return new GUIStyle(GUI.skin.box)
            {
                alignment = TextAnchor.UpperLeft,
                fontSize = FontSize,
                richText = false,
                padding = new RectOffset(HorizontalPadding, HorizontalPadding, VerticalPadding, VerticalPadding),
                normal = { textColor = Color.white },
            };
        }
    }
}
