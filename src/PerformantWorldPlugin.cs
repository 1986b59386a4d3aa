using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Logging;
using HarmonyLib;

namespace PerformantWorld
{
    // The plugin: binds every feature's settings, hands features over to other mods that already
    // do the same work, installs the patches and adds the measuring overlay.
    // Each feature can be switched at runtime, from the overlay or with the perf console command,
    // to compare it against the game without it.
    [BepInPlugin(Guid, Name, Version)]
    [BepInDependency(ReplacedMods.GrassGuid, BepInDependency.DependencyFlags.SoftDependency)]
    [BepInDependency(ReplacedMods.TerrainGuid, BepInDependency.DependencyFlags.SoftDependency)]
    [BepInDependency(ReplacedMods.StructuresGuid, BepInDependency.DependencyFlags.SoftDependency)]
    [BepInDependency(FiresGhettoNetworking.Guid, BepInDependency.DependencyFlags.SoftDependency)]
    [BepInDependency(FiresMods.FixesGuid, BepInDependency.DependencyFlags.SoftDependency)]
    [BepInDependency(FiresMods.EasyBakeMeshesGuid, BepInDependency.DependencyFlags.SoftDependency)]
    [BepInDependency(FiresMods.AdminTerrainGuid, BepInDependency.DependencyFlags.SoftDependency)]
    [BepInDependency(ClearAirMods.FarLandsGuid, BepInDependency.DependencyFlags.SoftDependency)]
    [BepInDependency(ClearAirMods.WeatherOverhaulGuid, BepInDependency.DependencyFlags.SoftDependency)]
    public class PerformantWorldPlugin : BaseUnityPlugin
    {
        public const string Guid = "com.drabevex.performantworld";
        public const string Name = "Performant World";
        public const string Version = "1.0.5";

        internal static ManualLogSource Log;

        private void Awake()
        {
            Log = Logger;
            // Each BindSettings sets its Feature. The handovers and patches below read those
            // fields, so binding has to come first.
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
            // Handovers run before patching, so a feature another mod already handles is
            // unavailable and never patched.
            // When FGN is running it does the work of these three features, so they are left off
            // here and the overlay says why. With FGN absent the plugin's versions run.
            if (FiresGhettoNetworking.IsInstalled)
            {
                FiresGhettoNetworking.HandOver(FarAi.Feature, SettledStructures.Feature, SmoothLoading.Feature);
            }
            FiresMods.HandOver();
            ClearAirMods.HandOver(FogCulling.Feature);
            // All patches share one Harmony instance keyed by the plugin's GUID.
            var harmony = new Harmony(Guid);
            // These features replace earlier separate mods, and stay out while those are installed.
            PatchUnlessReplacedModInstalled(
                harmony, GrassCache.Feature, ReplacedMods.GrassGuid, ReplacedMods.GrassName,
                GrassCache.Patch);
            PatchUnlessReplacedModInstalled(
                harmony, TerrainCache.Feature, ReplacedMods.TerrainGuid, ReplacedMods.TerrainName,
                TerrainCache.Patch);
            PatchUnlessReplacedModInstalled(
                harmony, SettledStructures.Feature, ReplacedMods.StructuresGuid,
                ReplacedMods.StructuresName, SettledStructures.Patch);
            // Features handed over above are skipped inside Patch.
            Patch(harmony, MinimapUploads.Feature, MinimapUploads.Patch);
            Patch(harmony, DistantLightFlicker.Feature, DistantLightFlicker.Patch);
            Patch(harmony, RestingSmoke.Feature, RestingSmoke.Patch);
            Patch(harmony, FarAi.Feature, FarAi.Patch);
            Patch(harmony, SmoothLoading.Feature, SmoothLoading.Patch);
            Patch(harmony, ObjectFadeIn.Feature, ObjectFadeIn.Patch);
            // The object count isn't a feature, so it's installed on its own.
            if (!ObjectChurn.Patch(harmony))
            {
                Log.LogWarning("The game has changed; the overlay can't count objects being created.");
            }
            // The console command isn't a feature either, so it's always offered.
            if (!PerfCommand.Patch(harmony))
            {
                Log.LogWarning("The game has changed; the perf console command isn't available.");
            }
            // Added last, after every feature has been registered and patched.
            gameObject.AddComponent<MeasureOverlay>();
        }

        // Installs one feature's patches unless it's already unavailable. A patch that fails or
        // doesn't connect turns the feature off with a warning, rather than the whole mod, so
        // everything else keeps its work. Patching by hand instead of the attribute keeps one
        // file from being able to break the others.
        private static void Patch(
            Harmony harmony, Feature feature, System.Func<Harmony, bool> patch)
        {
            // An unavailable feature gets no patches at all.
            if (!feature.IsAvailable)
            {
                return;
            }
            bool installed;
            // An exception here only turns this one feature off. The remaining features still get
            // patched.
            try
            {
                installed = patch(harmony);
            }
            catch (System.Exception exception)
            {
                Log.LogWarning("Setting up " + feature.Label + " failed: " + exception);
                installed = false;
            }
            if (installed)
            {
                return;
            }
            Log.LogWarning("The game has changed; " + feature.Label + " is turned off.");
            feature.MakeUnavailable(Feature.UnavailableAfterGameChange);
        }

        // A feature is left out rather than installed side by side with the mod it replaces, since
        // the two would patch the same methods and do the same job twice over.
        private static void PatchUnlessReplacedModInstalled(
            Harmony harmony, Feature feature, string oldGuid, string oldName,
            System.Func<Harmony, bool> patch)
        {
            // The soft dependencies above make an installed replaced mod load first, so it is
            // already listed here.
            if (Chainloader.PluginInfos.ContainsKey(oldGuid))
            {
                Log.LogWarning(
                    oldName + " is still installed, so it keeps handling " + feature.Label
                    + ". Remove it to let Performant World take over.");
                feature.MakeUnavailable("handled by " + oldName + " (remove it)");
                return;
            }
            Patch(harmony, feature, patch);
        }
    }
}
