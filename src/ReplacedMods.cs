namespace PerformantWorld
{
    /// <summary>
    /// The three small mods this one is the composition of, under the ids BepInEx references them by.
    /// </summary>
    internal static class ReplacedMods
    {
        /// <summary>
        /// These are the BepInEx GUIDs and names of the earlier separate mods, kept as they were so
        /// they can be matched.
        /// </summary>
        internal const string GrassGuid = "com.drabevex.performantgrass";
        internal const string GrassName = "PerformantGrass";
        internal const string TerrainGuid = "com.drabevex.performantterrain";
        internal const string TerrainName = "PerformantTerrain";
        internal const string StructuresGuid = "com.drabevex.stablestructures";
        internal const string StructuresName = "StableStructures";
    }
}
