/*
 * Checks BepInEx's list of loaded plugins by GUID and makes features unavailable, with a reason
 * the overlay can show, when another mod already does their work. FiresMods maps each of three
 * mods to the features it covers, and some features appear under more than one mod. ClearAirMods
 * checks two mods for a single feature. The plugin calls both before patching, so a handed-over
 * feature is never patched.
 */
using BepInEx.Bootstrap;
using BepInEx.Logging;

namespace PerformantWorld
{
    // Marks features as handled when one of the Fires mods that does the same work is installed,
    // so the work isn't done twice.
    internal static class FiresMods
    {
        internal const string FixesGuid = "com.Fire.FiresFixes";
        internal const string EasyBakeMeshesGuid = "com.Fire.FiresEasyBakeMeshes";
        internal const string AdminTerrainGuid = "com.Fire.FiresAdminTerrain";

        private const string FixesName = "Fires Fixes";
        private const string EasyBakeMeshesName = "Fires Easy Bake Meshes";
        private const string AdminTerrainName = "Fires Admin Terrain";

        private const string HandledByPrefix = "handled by ";

        internal static void HandOver()
        {
            HandOverTo(
                FixesGuid, FixesName,
                TerrainCache.Feature, SettledStructures.Feature, DistantLightFlicker.Feature,
                FarAi.Feature);
            HandOverTo(
                EasyBakeMeshesGuid, EasyBakeMeshesName,
                DistantLightFlicker.Feature, SmoothLoading.Feature, GpuInstancing.Feature,
                FogCulling.Feature, ObjectFadeIn.Feature);
            HandOverTo(AdminTerrainGuid, AdminTerrainName, TerrainCache.Feature);
        }

        private static void HandOverTo(string guid, string name, params Feature[] features)
        {
            // A mod that isn't loaded leaves its features as they are.
            if (!Chainloader.PluginInfos.ContainsKey(guid))
            {
                return;
            }
            foreach (Feature feature in features)
            {
                // A feature already made unavailable keeps its first reason. For example, with
                // Fires Fixes and Fires Admin Terrain both loaded, TerrainCache reads "handled by
                // Fires Fixes", because Fixes is checked first.
                if (feature.IsAvailable)
                {
                    feature.MakeUnavailable(HandledByPrefix + name);
                }
            }
        }
    }

    // Leaves the given feature out when a mod that changes the same air and fog is installed.
    internal static class ClearAirMods
    {
        internal const string FarLandsGuid = "ru.ivest.farlands";
        internal const string WeatherOverhaulGuid = "ru.ivest.weatheroverhaul";

        private const string FarLandsName = "FarLands";
        private const string WeatherOverhaulName = "WeatherOverhaul";
        private const string InstalledSuffix = " installed";

        internal static void HandOver(Feature feature)
        {
            if (Chainloader.PluginInfos.ContainsKey(FarLandsGuid))
            {
                feature.MakeUnavailable(FarLandsName + InstalledSuffix);
                // Returning here means FarLands gives the reason when both mods are loaded, for
                // example "FarLands installed".
                return;
            }
            if (Chainloader.PluginInfos.ContainsKey(WeatherOverhaulGuid))
            {
                feature.MakeUnavailable(WeatherOverhaulName + InstalledSuffix);
            }
        }
    }
}
