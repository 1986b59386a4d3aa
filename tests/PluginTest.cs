using System;
using System.IO;
using System.Reflection;
using BepInEx;
using BepInEx.Bootstrap;
using HarmonyLib;
using UnityEngine;
using Xunit;

// The plugin keeps its state in statics, as a plugin does in the one game process it lives in, so
// tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace PerformantWorld.Tests;

// Each test starts from an empty engine with nothing installed and nothing patched, then loads the
// plugin as the loader does and builds the example's world.
public abstract class PluginTest : IDisposable
{
    protected World World;

    // What the plugin logged: the loader's log sources write to the console.
    protected readonly StringWriter Log = new StringWriter();
    private readonly TextWriter console = Console.Out;

    protected PluginTest()
    {
        Console.SetOut(Log);
        new Harmony(PerformantWorldPlugin.Guid).UnpatchAll(PerformantWorldPlugin.Guid);
        EngineLoop.Reset();
        Chainloader.PluginInfos.Clear();
        Paths.ConfigPath = Path.Combine(Path.GetTempPath(), "performantworld-tests", Guid.NewGuid().ToString());
        Features.All.Clear();
        Features.AllOff = false;
        // Counted while patching, which the game does once per process.
        SetStatic(typeof(SmoothLoading), "divisorsReplaced", 0);
        SetStatic(typeof(MinimapUploads), "applyCallsReplaced", 0);
        // Kept across loads in the one game process, whose clock only moves forward.
        SetStatic(typeof(FogCulling), "nextRefresh", 0f);
        SetStatic(typeof(GpuInstancing), "applied", false);
        ((System.Collections.Generic.HashSet<Material>)AccessTools.Field(typeof(GpuInstancing), "changedMaterials").GetValue(null)).Clear();
        SetStatic(typeof(MinimapUploads), "nextUploadTime", 0f);
        SetStatic(typeof(MinimapUploads), "uploadWaiting", false);
        SetStatic(typeof(SettledStructures), "nextStatsWindow", 0f);
        SetStatic(typeof(GrassCache), "nextStatsWindow", 0f);
        // Closing a world in the game destroys its pieces; here the engine only forgets them.
        ((System.Collections.IDictionary)AccessTools.Field(typeof(SettledStructures), "states").GetValue(null)).Clear();
        ((System.Collections.IDictionary)AccessTools.Field(typeof(SettledStructures), "grid").GetValue(null)).Clear();
        Heightmap.ClearTerrainEdits();
        ClutterSystem.m_settingsQuality = ClutterSystem.Quality.High;
    }

    protected static string ConfigFile => Path.Combine(Paths.ConfigPath, PerformantWorldPlugin.Guid + ".cfg");

    protected World Load(params string[] installedMods)
    {
        Program.LoadPlugin(installedMods);
        World = World.Build();
        return World;
    }

    protected static void Switch(string feature, bool on) => Features.Find(feature).Enabled.Value = on;

    protected static void SetStatic(Type type, string field, object value) =>
        AccessTools.Field(type, field).SetValue(null, value);

    protected static BepInEx.Configuration.ConfigEntry<T> Setting<T>(Type feature, string field) =>
        (BepInEx.Configuration.ConfigEntry<T>)AccessTools.Field(feature, field).GetValue(null);

    protected static T Private<T>(object instance, string field) => Traverse.Create(instance).Field<T>(field).Value;

    public void Dispose()
    {
        World?.Close();
        Console.SetOut(console);
    }
}
