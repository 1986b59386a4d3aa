/*
 * Measures frame times and shows them, with each feature's status, in a box at the top left of the
 * screen. Every frame, Update reads the two shortcuts and runs the features' per-frame work,
 * whether or not the overlay is shown. Only while it is shown does Update record the frame's time,
 * and every half second it rolls each feature's counters and rebuilds the text. OnGUI only draws
 * the text last built, so drawing does no formatting. Turning the overlay on sets a flag that the
 * next Update uses to clear the recorded frames and the object churn before recording again.
 */
using System.Text;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace PerformantWorld;

/**
 * Numbers for checking that the mod is earning its keep, on the machine it is earning them on.
 */
internal sealed class MeasureOverlay : MonoBehaviour
{
    internal static ConfigEntry<bool> ShowOverlay;

    private const string Section = "1 - Measure";
    private const float DefaultMeasureSeconds = 3f;
    private const float MinMeasureSeconds = 1f;
    private const float MaxMeasureSeconds = 10f;
    private const float DefaultOverlayScale = 1f;
    private const float MinOverlayScale = 0.5f;
    private const float MaxOverlayScale = 2f;
    private const float RefreshSeconds = 0.5f;
    private const int FontSize = 14;
    private const int HorizontalPadding = 8;
    private const int VerticalPadding = 6;
    private const float ScreenMargin = 10f;
    private const KeyCode DefaultOverlayKey = KeyCode.F7;
    private const KeyCode DefaultCompareKey = KeyCode.F8;
    /** The default keys before they moved down by one. */
    private const KeyCode PreviousOverlayKey = KeyCode.F8;
    private const KeyCode PreviousCompareKey = KeyCode.F9;

    /// <summary>
    /// Features such as the grass cache count their work only while this is true, so hiding the
    /// overlay stops the counting as well as the drawing.
    /// </summary>
    internal static bool Collecting => ShowOverlay.Value;

    private static bool startFreshRequested;
    private static ConfigEntry<KeyboardShortcut> overlayKey;
    private static ConfigEntry<KeyboardShortcut> compareKey;
    private static ConfigEntry<float> measureSeconds;
    private static ConfigEntry<float> overlayScale;
    private float nextRefresh;

    internal static void BindSettings(ConfigFile config)
    {
        ShowOverlay = config.Bind(Section, "ShowOverlay", false,
            "Show frame time and what each feature is doing in the top left of the screen." +
            " Nothing is measured while it's hidden.");
        // Only turning the overlay on asks for a fresh start. Turning it off before the next
        // Update sets the request back to false, so nothing is cleared while hidden.
        ShowOverlay.SettingChanged += (sender, args) => startFreshRequested = ShowOverlay.Value;

        overlayKey = config.Bind(Section, "OverlayKey", new KeyboardShortcut(DefaultOverlayKey),
            "Shows or hides the overlay.");
        compareKey = config.Bind(Section, "CompareKey", new KeyboardShortcut(DefaultCompareKey),
            "Turns every feature off, and back on again, without changing your settings." +
            " Use it with the overlay to see what the mod gains you.");
        measureSeconds = config.Bind(Section, "MeasureSeconds", DefaultMeasureSeconds,
            new ConfigDescription("How many seconds of frames the overlay averages.",
                new AcceptableValueRange<float>(MinMeasureSeconds, MaxMeasureSeconds)));
        overlayScale = config.Bind(Section, "OverlayScale", DefaultOverlayScale,
            new ConfigDescription(
                "Extra size for the overlay on top of the game's own UI scale (screen resolution and the GUI Scale" +
                " slider in Settings).",
                new AcceptableValueRange<float>(MinOverlayScale, MaxOverlayScale)));

        // Anyone still on the old default pair gets the new one.
        MoveOffPreviousKeys();
    }

    /** Only when both keys are still the old defaults, so a pair chosen by hand is left alone. */
    private static void MoveOffPreviousKeys()
    {
        if (overlayKey.Value.Equals(new KeyboardShortcut(PreviousOverlayKey)) &&
            compareKey.Value.Equals(new KeyboardShortcut(PreviousCompareKey)))
        {
            overlayKey.Value = new KeyboardShortcut(DefaultOverlayKey);
            compareKey.Value = new KeyboardShortcut(DefaultCompareKey);
        }
    }

    private void Update()
    {
        HandleKeys();
        // Runs before the Collecting check, so the features' per-frame work goes on while the
        // overlay is hidden.
        TickFeatures();

        if (!Collecting) return;

        // The reset happens here rather than in the setting's handler because that handler is
        // static and cannot reach this object's history.
        if (startFreshRequested)
        {
            startFreshRequested = false;
            StartFresh();
        }

        // Unscaled time, so a paused or slowed game clock does not skew the recorded frame times.
        history.Record(Time.unscaledDeltaTime, captureTiming: true);

        // With RefreshSeconds at 0.5, the counters and text are rebuilt at most twice a second,
        // however high the frame rate is.
        if (Time.unscaledTime < nextRefresh) return;
        nextRefresh = Time.unscaledTime + RefreshSeconds;
        RollFeatureStats();
        RebuildText();
    }

    private static void HandleKeys()
    {
        if (overlayKey.Value.IsDown()) ShowOverlay.Value = !ShowOverlay.Value;
        if (compareKey.Value.IsDown())
        {
            // Each feature's own setting is left as it is. While this holds, the overlay's title
            // line shows [ALL OFF].
            Features.AllOff = !Features.AllOff;
            ShowMessage(Features.AllOff ? "Performant World: all features OFF" : "Performant World: features back ON");
        }
    }

    private void StartFresh()
    {
        history.Clear();
        ObjectChurn.StartFresh();
        shownText = "";
        // Zero makes the next collecting Update rebuild the text at once instead of waiting out
        // the half second.
        nextRefresh = 0f;
    }

    /**
     * The per-frame work of the features, each run through its own feature.
     */
    private static void TickFeatures()
    {
        Features.RunSafely(GpuInstancing.Feature, GpuInstancing.Sync);
        Features.RunSafely(FogCulling.Feature, FogCulling.Sync);
        Features.RunSafely(ObjectFadeIn.Feature, ObjectFadeIn.Sync);
        Features.RunSafely(SmoothLoading.Feature, SmoothLoading.Sync);
        Features.RunSafely(TerrainCache.Feature, TerrainCache.ReleaseDroppedMeshes);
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
        if (MessageHud.instance != null) MessageHud.instance.ShowMessage(MessageHud.MessageType.TopLeft, message);
    }

    private readonly StringBuilder text = new StringBuilder();
    private readonly FrameHistory history = new FrameHistory();
    private string shownText = "";

    private void RebuildText()
    {
        float seconds = measureSeconds.Value;
        // Summarize runs before the fps, average and worst-1% values are read below, so they cover
        // the last MeasureSeconds of recorded frames.
        history.Summarize(seconds);

        // One builder is reused and emptied by setting its length to zero, so each rebuild
        // allocates only the final string.
        text.Length = 0;
        text.Append("Performant World");
        if (Features.AllOff) text.Append("   [ALL OFF]");
        text.Append('\n');
        text.AppendFormat("{0:0} fps   {1:0.0} ms avg   {2:0.0} ms worst 1%   ({3:0}s)\n",
            history.FramesPerSecond, history.AverageMilliseconds, history.WorstMilliseconds, seconds);
        text.Append(history.Bottleneck()).Append('\n');

        text.Append(ObjectChurn.Describe()).Append('\n');
        foreach (Feature feature in Features.All) text.Append(feature.OverlayLine).Append('\n');

        text.Append(overlayKey.Value).Append(" hide   ").Append(compareKey.Value)
            .Append(" all on/off   console: perf");
        shownText = text.ToString();
    }

    private static GUIStyle CreateStyle() => new GUIStyle(GUI.skin.box)
    {
        alignment = TextAnchor.UpperLeft,
        fontSize = FontSize,
        richText = false,
        padding = new RectOffset(HorizontalPadding, HorizontalPadding, VerticalPadding, VerticalPadding),
        normal = { textColor = Color.white }
    };

    private GUIStyle style;

    private void OnGUI()
    {
        if (!ShowOverlay.Value) return;
        // The style is created on the first draw, because GUI.skin can only be read from inside
        // OnGUI.
        style ??= CreateStyle();

        Matrix4x4 previous = GUI.matrix;
        // The game's UI scale multiplied by the player's extra scale. For example, 1.5 x 1.2
        // gives 1.8.
        float scale = GameUiScale.Current() * overlayScale.Value;
        GUI.matrix = Matrix4x4.Scale(new Vector3(scale, scale, 1f));

        // The size is measured from the text itself, so the box grows or shrinks with the number
        // of feature lines.
        Vector2 size = style.CalcSize(new GUIContent(shownText));
        GUI.Box(new Rect(ScreenMargin, ScreenMargin, size.x, size.y), shownText, style);

        // Restores the previous matrix so that other OnGUI drawing is not scaled by the overlay's
        // factor.
        GUI.matrix = previous;
    }
}
