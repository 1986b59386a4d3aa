using BepInEx.Bootstrap;

namespace PerformantWorld;

/// <summary>
/// When the Fires Ghetto Networking mod (FGN) is running it does the same jobs as some of this
/// plugin's features, so those features are left off and the overlay says who handles them
/// instead. Without FGN nothing changes: the plugin's versions are the ones running.
/// </summary>
internal static class FiresGhettoNetworking
{
    internal const string Guid = "com.Fire.FiresGhettoNetworkMod";

    private const string HandedOverReason = "FGN installed";

    /// <summary>
    /// Reads the loaded plugin list each time, so it reflects whatever BepInEx has loaded so far.
    /// </summary>
    internal static bool IsInstalled =>
        Chainloader.PluginInfos.ContainsKey(Guid);

    internal static void HandOver(params Feature[] features)
    {
        foreach (Feature feature in features)
        {
            // Hand-over only marks features unavailable; nothing else is changed.
            feature.MakeUnavailable(HandedOverReason);
        }
    }
}
