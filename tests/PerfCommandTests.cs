/*
 * Drives the perf console command through World.Type, which returns the printed reply lines, and
 * checks them against the Features registry and MeasureOverlay's config. Each test calls Load
 * first, and the shader and terrain tests advance frames with World.Frames before asking for a
 * report.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using Xunit;

namespace PerformantWorld.Tests;

// The perf console command, perf shaders and perf terrain.
public class PerfCommandTests : PluginTest
{
    [Fact]
    public void PerfListsAndSwitchesFeaturesAndTheOverlay()
    {
        Load();

        List<string> listed = World.Type("perf");
        // One line per feature in Features.All order, then the comparison switch, which reads no
        // until perf all off.
        Assert.Equal(Features.All.Select(feature => feature.Key + ": " + feature.Status).Append("all off for comparison: no"), listed);

        World.Type("perf overlay on");
        Assert.True(MeasureOverlay.ShowOverlay.Value);
        World.Type("perf overlay off");
        Assert.False(MeasureOverlay.ShowOverlay.Value);

        Assert.Equal(new[] { "All features off." }, World.Type("perf all off"));
        Assert.Contains("all off for comparison: yes", World.Type("perf"));
        // The uppercase ALL shows the target is matched without regard to case.
        Assert.Equal(new[] { "Features back on." }, World.Type("perf ALL on"));

        Assert.Equal(new[] { "Fog culling: off" }, World.Type("perf fog off"));
        Assert.False(Features.Find("fog").Enabled.Value);
        // With no on or off word, fog goes back on from off, as the reply shows.
        Assert.Equal(new[] { "Fog culling: on" }, World.Type("perf fog"));
    }

    [Fact]
    public void UnknownTargetListsTheKeysAndCompletionOffersEveryTarget()
    {
        Load();
        string[] keys = Features.All.Select(feature => feature.Key).ToArray();

        Assert.Equal(new[] { "Features: " + string.Join(", ", keys) }, World.Type("perf nonsense"));
        // The fixed targets come first, then the feature keys in Features.All order.
        Assert.Equal(new[] { "overlay", "shaders", "terrain", "all" }.Concat(keys), Terminal.commands["perf"].GetTabOptions());
    }

    [Fact]
    public void PerfShadersListsTheMostUsedFirstWithWhetherEachFadesCutAt40()
    {
        Load();
        World.Frames(10);
        // 45 extra renderers, each with its own shader, bring the total to 49 and push the list
        // past its 40-line cut.
        for (int i = 0; i < 45; i++)
        {
            new GameObject("extra").AddComponent<MeshRenderer>().sharedMaterials = new[] { new Material(new Shader("Extra/" + i)) };
        }

        List<string> report = World.Type("perf shaders");

        // The world's piece, rock and creature shader, grass, the coins' item shader, the ground.
        Assert.Equal("49 shaders in use, 1 support fading in:", report[0]);
        // A header plus 40 shader lines, although 49 shaders are in use.
        Assert.Equal(41, report.Count);
        // From a line such as "  Custom/Grass - N renderers - no fade", takes the first word after
        // the first " - " as the count.
        int[] renderers = report.Skip(1).Select(line => int.Parse(line.Split(" - ")[1].Split(' ')[0])).ToArray();
        Assert.Equal(renderers.OrderByDescending(count => count), renderers);
        Assert.StartsWith("  Custom/Grass - ", report[1]);
        Assert.EndsWith(" renderers - no fade", report[1]);
        // Every loaded object but the coins draws with the piece shader.
        Assert.Equal("  Custom/Piece - " + (World.Scene.NrOfInstances() - 1) + " renderers - fades", report[2]);
    }

    [Fact]
    public void PerfTerrainListsTheTerrainShadersSettings()
    {
        Load();
        World.Frames(2);

        Assert.Equal(new[]
        {
            "terrain shader Custom/Heightmap, 2 properties:",
            "  _Color = RGBA(0.400, 0.600, 0.300, 1.000)",
            "  _Smoothness = 0.2",
        }, World.Type("perf terrain"));

        // With the ground destroyed, the report is a single fallback line.
        Object.Destroy(World.Ground.gameObject);
        Assert.Equal(new[] { "no terrain loaded" }, World.Type("perf terrain"));
    }
}
