using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Logging;
using HarmonyLib;

namespace PerformantWorld;

/// <summary>
/// Ways to make Valheim worlds load faster and run with fewer stalls. Each one is a feature that
/// can be switched at runtime, from the overlay or with the perf console command, to compare it
/// against the game without it.
/// </summary>
[BepInPlugin(Guid, Name, Version)]
[BepInDependency("com.drabevex.performantgrass", BepInDependency.DependencyFlags.SoftDependency)]
[BepInDependency("com.drabevex.performantterrain", BepInDependency.DependencyFlags.SoftDependency)]
[BepInDependency("com.drabevex.stablestructures", BepInDependency.DependencyFlags.SoftDependency)]
[BepInDependency(FiresGhettoNetworking.Guid, BepInDependency.DependencyFlags.SoftDependency)]
public class PerformantWorldPlugin : BaseUnityPlugin
{
    public const string Guid = "com.drabevex.performantworld";

    public const string Name = "Performant World";

    public const string Version = "1.0.0";

    internal static ManualLogSource Log;

    /// <summary>
    /// All settings are bound before any patching, so every Feature exists when hand-over and patch
    /// checks reference it.
    /// </summary>
    private void Awake()
    {
        Log = Logger;
        MeasureOverlay.BindSettings(Config);
        GrassCache.BindSettings(Config);
        TerrainCache.BindSettings(Config);
        SettledStructures.BindSettings(Config);
        MinimapUploads.BindSettings(Config);
        DistantLightFlicker.BindSettings(Config);
        RestingSmoke.BindSettings(Config);
        FarAi.BindSettings(Config);
        SmoothLoading.BindSettings(Config);
        GpuInstancing.BindSettings(Config);
        FogCulling.BindSettings(Config);
        ObjectFadeIn.BindSettings(Config);

        // When FGN is running it does the work of these three features, so they are left off
        // here and the overlay says why. With FGN absent the plugin's versions run.
        if (FiresGhettoNetworking.IsInstalled)
        {
            FiresGhettoNetworking.HandOver(
                FarAi.Feature, SettledStructures.Feature, SmoothLoading.Feature);
        }

        // All patches share one Harmony instance keyed by the plugin's GUID.
        Harmony harmony = new(Guid);
        PatchUnlessReplacedModInstalled(
            harmony, GrassCache.Feature, "com.drabevex.performantgrass", "PerformantGrass", GrassCache.Patch);
        PatchUnlessReplacedModInstalled(
            harmony, TerrainCache.Feature, "com.drabevex.performantterrain", "PerformantTerrain",
            TerrainCache.Patch);
        PatchUnlessReplacedModInstalled(
            harmony,
            SettledStructures.Feature,
            "com.drabevex.stablestructures",
            "StableStructures",
            SettledStructures.Patch);
        Patch(harmony, MinimapUploads.Feature, MinimapUploads.Patch);
        Patch(harmony, DistantLightFlicker.Feature, DistantLightFlicker.Patch);
        Patch(harmony, RestingSmoke.Feature, RestingSmoke.Patch);
        Patch(harmony, FarAi.Feature, FarAi.Patch);
        Patch(harmony, SmoothLoading.Feature, SmoothLoading.Patch);
        Patch(harmony, ObjectFadeIn.Feature, ObjectFadeIn.Patch);

        // Always on: the overlay's object count and the console command belong to no feature.
        if (!ObjectChurn.Patch(harmony))
        {
            Log.LogWarning("The game has changed; the overlay can't count objects being created.");
        }

        if (!PerfCommand.Patch(harmony))
        {
            Log.LogWarning("The game has changed; the perf console command isn't available.");
        }

        // The overlay component lives on the plugin's own object and is added last, after features
        // and patches are settled.
        gameObject.AddComponent<MeasureOverlay>();
    }

    /// <summary>
    /// A patch that fails because the game updated switches off the one feature it belongs to,
    /// rather than the whole mod, so everything else keeps its work. Patching by hand instead of
    /// the attribute keeps one file from being able to break the others.
    /// </summary>
    private static void Patch(
        Harmony harmony, Feature feature, System.Func<Harmony, bool> patch)
    {
        // Features already made unavailable, by a replaced mod or FGN, are never patched.
        if (!feature.IsAvailable)
        {
            return;
        }

        bool patched;

        // An exception while patching is treated like a false return: logged, and only this
        // feature is switched off.
        try
        {
            patched = patch(harmony);
        }
        catch (System.Exception ex)
        {
            Log.LogWarning("Setting up " + feature.Label + " failed: " + ex);
            patched = false;
        }

        if (patched)
        {
            return;
        }

        Log.LogWarning("The game has changed; " + feature.Label + " is turned off.");
        feature.MakeUnavailable("unavailable");
    }

    /// <summary>
    /// The standalone mods this one replaces patch the same methods, so running both would patch
    /// them twice. While one of them is installed it keeps the job and the feature is left off
    /// here, with the overlay saying why.
    /// </summary>
    private static void PatchUnlessReplacedModInstalled(
        Harmony harmony,
        Feature feature,
        string otherGuid,
        string otherName,
        System.Func<Harmony, bool> patch)
    {
        // Checked against the loaded plugin list, which soft dependencies ensure is populated
        // before this plugin's Awake when those mods are present.
        if (Chainloader.PluginInfos.ContainsKey(otherGuid))
        {
            Log.LogWarning(
                otherName + " is still installed, so it keeps handling " + feature.Label
                          + ". Remove it to let Performant World take over.");
            feature.MakeUnavailable("handled by " + otherName + " (remove it)");
            return;
        }

        Patch(harmony, feature, patch);
    }
}
