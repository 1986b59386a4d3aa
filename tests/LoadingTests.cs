using System.IO;
using HarmonyLib;
using Xunit;

namespace PerformantWorld.Tests;

// Loading the plugin, replaced mods, and hand-overs to other mods.
public class LoadingTests : PluginTest
{
    [Fact]
    public void LoadingBindsSettingsPatchesFeaturesAndAddsTheOverlay()
    {
        Load();

        // With no other mod installed, nothing is handed over.
        Assert.Equal(11, Features.All.Count);
        Assert.All(Features.All, feature => Assert.True(feature.IsAvailable, feature.Key + ": " + feature.UnavailableReason));
        string config = File.ReadAllText(ConfigFile);
        Assert.Contains("[12 - Fade In]", config);
        Assert.Contains("OverlayKey = F7", config);
        Assert.Single(UnityEngine.Object.FindObjectsByType<MeasureOverlay>(UnityEngine.FindObjectsSortMode.None));
        // The console's setup is patched, so typing perf runs the plugin's command.
        Assert.Contains("fadein: on", World.Type("perf"));
    }

    [Fact]
    public void AReplacedModStillInstalledKeepsItsFeatureOffAndUnpatched()
    {
        Load("com.drabevex.performantgrass", "com.drabevex.performantterrain", "com.drabevex.stablestructures");

        Assert.Equal("off - Grass cache - handled by PerformantGrass (remove it)", Features.Find("grass").OverlayLine);
        Assert.Equal("off - handled by PerformantTerrain (remove it)", Features.Find("terrain").Status);
        Assert.Equal("off - handled by StableStructures (remove it)", Features.Find("structures").Status);
        Assert.Contains("StableStructures is still installed, so it keeps handling Settled structures. Remove it", Log.ToString());
        Assert.False(PatchedByPlugin(typeof(ClutterSystem), "GenerateVegPatch"));
        Assert.False(PatchedByPlugin(typeof(Heightmap), "RebuildCollisionMesh"));
        Assert.False(PatchedByPlugin(typeof(WearNTear), "UpdateSupport"));
        Assert.True(PatchedByPlugin(typeof(Minimap), "Explore"));
    }

    [Fact]
    public void FiresModsTakeTheirFeaturesAndTheFirstReasonIsKept()
    {
        Load(FiresMods.FixesGuid, FiresMods.EasyBakeMeshesGuid);

        // Light flicker is listed under both; Fires Fixes comes first.
        Assert.Equal("off - handled by Fires Fixes", Features.Find("lights").Status);
        Assert.Equal("off - handled by Fires Fixes", Features.Find("ai").Status);
        Assert.Equal("off - handled by Fires Easy Bake Meshes", Features.Find("loading").Status);
        Assert.Equal("off - handled by Fires Easy Bake Meshes", Features.Find("fadein").Status);
        Assert.True(Features.Find("grass").IsAvailable);
        Assert.False(PatchedByPlugin(typeof(MonsterAI), "UpdateAI"));
    }

    [Theory]
    [InlineData("off - FarLands installed", ClearAirMods.FarLandsGuid, ClearAirMods.WeatherOverhaulGuid)]
    [InlineData("off - WeatherOverhaul installed", ClearAirMods.WeatherOverhaulGuid)]
    public void ModsThatChangeTheAirTakeFogCulling(string status, params string[] installed)
    {
        Load(installed);

        Assert.Equal(status, Features.Find("fog").Status);
    }

    [Fact]
    public void FgnTakesFarAiStructuresAndLoadingUnpatched()
    {
        Load(FiresGhettoNetworking.Guid);

        foreach (string key in new[] { "ai", "structures", "loading" })
        {
            Assert.Equal("off - FGN installed", Features.Find(key).Status);
        }
        Assert.False(PatchedByPlugin(typeof(MonsterAI), "UpdateAI"));
        Assert.False(PatchedByPlugin(typeof(WearNTear), "UpdateSupport"));
        Assert.False(PatchedByPlugin(typeof(ZNetScene), "CreateObjectsSorted"));
        Assert.True(Features.Find("terrain").IsAvailable);
    }

    [Fact]
    public void APatchThatDoesNotConnectTurnsOnlyItsFeatureOff()
    {
        // As if the game's loading code held the divisor twice: the one replacement expected no
        // longer matches.
        SetStatic(typeof(SmoothLoading), "divisorsReplaced", 1);
        Load();

        Assert.Equal("off - Smooth loading - unavailable", Features.Find("loading").OverlayLine);
        Assert.Contains("The game has changed; Smooth loading is turned off.", Log.ToString());
        Assert.True(Features.Find("fadein").IsAvailable);
        Assert.True(PatchedByPlugin(typeof(Minimap), "Explore"));
    }

    [Fact]
    public void APatchThatThrowsTurnsOnlyItsFeatureOff()
    {
        Load();
        Feature lights = Features.Find("lights");
        System.Func<Harmony, bool> failing = harmony => throw new System.MissingMethodException("LightFlicker.CustomUpdate");

        AccessTools.Method(typeof(PerformantWorldPlugin), "Patch")
            .Invoke(null, new object[] { new Harmony(PerformantWorldPlugin.Guid), lights, failing });

        Assert.Equal("off - unavailable", lights.Status);
        Assert.Contains("Setting up Light flicker failed: System.MissingMethodException", Log.ToString());
        Assert.Contains("The game has changed; Light flicker is turned off.", Log.ToString());
        Assert.True(Features.Find("smoke").IsAvailable);
    }

    private static bool PatchedByPlugin(System.Type type, string method)
    {
        Patches patches = Harmony.GetPatchInfo(AccessTools.Method(type, method));
        return patches != null && patches.Owners.Contains(PerformantWorldPlugin.Guid);
    }
}
