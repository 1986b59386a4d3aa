using System.IO;
using System.Linq;
using HarmonyLib;
using UnityEngine;
using Xunit;

namespace PerformantWorld.Tests;

// The overlay, the compare key, the keys' move, the object count and a
// feature whose per-frame step throws.
public class OverlayTests : PluginTest
{
    private string Shown => Assert.Single(GUI.Drawn);

    [Fact]
    public void OverlayKeyShowsAndHidesItWithAFreshMeasurementEachTime()
    {
        Load();
        World.Frames(60);
        Assert.Empty(GUI.Drawn);

        World.Press(KeyCode.F7);
        World.Frames(30, 0.1f);
        World.Press(KeyCode.F7);
        Assert.Empty(GUI.Drawn);
        World.Press(KeyCode.F7);
        World.Frames(60);

        // The slow frames of the earlier showing are not averaged in.
        string[] lines = Shown.Split('\n');
        Assert.Equal("Performant World", lines[0]);
        Assert.Equal("60 fps   16.7 ms avg   16.7 ms worst 1%   (3s)", lines[1]);
        Assert.Equal("CPU/GPU split: not available in this game build", lines[2]);
        Assert.StartsWith("Objects: ", lines[3]);
        Assert.Equal(Features.All.Select(feature => feature.OverlayLine), lines.Skip(4).Take(Features.All.Count));
        Assert.Contains("on  Fog culling - no fog", lines);
        Assert.Equal("F7 hide   F8 all on/off   console: perf", lines.Last());
    }

    [Fact]
    public void FpsAverageAndWorstComeFromTheLastMeasureSeconds()
    {
        Load();
        World.Press(KeyCode.F7);
        World.Frames(300);
        // The last 3 s: 50 ms frames and one of 250 ms, 15 frames before the end.
        World.Frames(45, 0.05f);
        World.Frames(1, 0.25f);
        World.Frames(15, 0.05f);

        Assert.Contains("19 fps   53.5 ms avg   250.0 ms worst 1%   (3s)", Shown);
    }

    [Theory]
    [InlineData(8.0, 4.0, 14.0, "limit: graphics card")]
    [InlineData(14.0, 4.0, 8.0, "limit: CPU (game logic)")]
    [InlineData(5.0, 12.0, 6.0, "limit: CPU (preparing draws)")]
    public void CpuGpuSplitNamesTheLimitingPart(double mainThread, double renderThread, double gpu, string limit)
    {
        FrameTimingManager.Report(new FrameTiming
        {
            cpuMainThreadFrameTime = mainThread, cpuRenderThreadFrameTime = renderThread, gpuFrameTime = gpu,
        });
        Load();
        World.Press(KeyCode.F7);
        World.Frames(60);

        Assert.Contains(limit, Shown.Split('\n')[2]);
    }

    [Fact]
    public void OverlayIsDrawnAtTheGameUiScaleTimesOverlayScale()
    {
        WriteConfig("[1 - Measure]", "OverlayScale = 1.2");
        Screen.width = 3840;
        Screen.height = 2160;
        int minWidth = GuiScaler.m_minWidth;
        float sliderScale = GuiScaler.m_largeGuiScale;
        try
        {
            // A reference width that can't be read falls back to 1920.
            GuiScaler.m_minWidth = 0;
            GuiScaler.m_largeGuiScale = 1.5f;
            Load();
            World.Press(KeyCode.F7);
            World.Frames(2);
        }
        finally
        {
            GuiScaler.m_minWidth = minWidth;
            GuiScaler.m_largeGuiScale = sliderScale;
        }

        Matrix4x4 drawnWith = Assert.Single(GUI.DrawnBoxes).matrix;
        Assert.Equal(3.6f, drawnWith.m00, 3);
        Assert.Equal(3.6f, drawnWith.m11, 3);
        Assert.Equal(Matrix4x4.identity, GUI.matrix);
    }

    [Fact]
    public void CompareKeyTurnsEveryFeatureOffAndBackWithoutTouchingSettings()
    {
        Load();
        bool[] settings = Features.All.Select(feature => feature.Enabled.Value).ToArray();

        World.Press(KeyCode.F8);
        Assert.All(Features.All, feature => Assert.Equal("off", feature.Status));
        Assert.Equal("Performant World: all features OFF", World.Hud.m_messages.Last());

        World.Press(KeyCode.F8);
        Assert.Equal("Performant World: features back ON", World.Hud.m_messages.Last());
        Assert.Equal(settings, Features.All.Select(feature => feature.IsActive));
        Assert.Equal(settings, Features.All.Select(feature => feature.Enabled.Value));
    }

    [Theory]
    [InlineData("F9", "F7", "F8")]
    [InlineData("F10", "F8", "F10")]
    public void OldDefaultKeysMoveAndAPairChosenByHandStays(string oldCompareKey, string overlayKey, string compareKey)
    {
        WriteConfig("[1 - Measure]", "OverlayKey = F8", "CompareKey = " + oldCompareKey);
        Load();

        string config = File.ReadAllText(ConfigFile);
        Assert.Contains("OverlayKey = " + overlayKey, config);
        Assert.Contains("CompareKey = " + compareKey, config);
    }

    [Fact]
    public void ObjectsCreatedAndRemovedPerSecondAndLoaded()
    {
        Load();
        World.Frames(60);
        int loaded = World.Scene.NrOfInstances();
        World.Press(KeyCode.F7);
        for (int i = 0; i < 20; i++)
        {
            World.Scene.Enqueue(new ZDO("Rock", new Vector3(10f + i, 0f, 50f)));
        }
        World.Frames(5);
        foreach (ZNetView rock in Object.FindObjectsByType<ZNetView>(FindObjectsSortMode.InstanceID).Take(6))
        {
            Object.Destroy(rock.gameObject);
        }
        World.Frames(150);

        // 20 created and 6 removed over the 2 s window.
        Assert.Contains("Objects: 10 created/s   3 removed/s   " + (loaded + 14) + " loaded", Shown);

        World.Close();
        World.Frames(60);
        Assert.Contains("Objects: no world loaded", Shown);
        World = null;
    }

    [Fact]
    public void AFeatureWhosePerFrameStepThrowsIsTurnedOffAndTheOthersGoOn()
    {
        WriteConfig("[12 - Fade In]", "FadeSeconds = 1.5");
        Load();
        var harmony = new Harmony(PerformantWorldPlugin.Guid);
        harmony.Patch(AccessTools.Method(typeof(GpuInstancing), nameof(GpuInstancing.Sync)),
            prefix: new HarmonyMethod(typeof(OverlayTests), nameof(Throw)));
        Switch("instancing", true);

        World.Frames(2);

        Assert.Equal("off - GPU instancing - turned off after an error (see log)", Features.Find("instancing").OverlayLine);
        Assert.Contains("GPU instancing failed and is turned off", Log.ToString());
        // Fade in's step runs after it, and still sets the fade length.
        Assert.Equal(1.5f, LODGroup.crossFadeAnimationDuration);
        Assert.True(Features.Find("fog").IsAvailable);
    }

    private static bool Throw() => throw new System.InvalidOperationException("broken step");

    private static void WriteConfig(params string[] lines)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(ConfigFile));
        File.WriteAllLines(ConfigFile, lines);
    }
}
