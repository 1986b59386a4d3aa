using System;
using System.Collections.Generic;
using System.Reflection;
using BepInEx.Bootstrap;
using HarmonyLib;

namespace PerformantWorld;

/// <summary>
/// A console command for measuring the mod against Vanilla: turning features off shows what each
/// one is worth, and doing it here means no config editing and no restart. The command's options
/// list every target, so tab completion offers the names.
/// </summary>
internal static class PerfCommand
{
    internal const string Name = "perf";

    private const string Description =
        "perf [overlay | shaders | all on|off | <feature> on|off] - Performant World: " +
        "show the overlay, list shaders, or switch features to measure them";

    // The built-in targets. Every feature is a target too, so a new feature needs no change
    // here.
    private const string OverlayTarget = "overlay";

    private const string AllTarget = "all";

    private const string ShadersTarget = "shaders";

    private const string On = "on";

    private const string Toggle = "toggle";

    private const int TargetArgument = 1;

    private const int ValueArgument = 2;

    internal static bool Patch(Harmony harmony)
    {
        MethodInfo initTerminal = AccessTools.Method(typeof(Terminal), "InitTerminal");

        if (initTerminal == null)
        {
            return false;
        }

        harmony.Patch(
            initTerminal,
            postfix: new HarmonyMethod(typeof(PerfCommand), nameof(Register)));
        return true;
    }

    private static void Register()
    {
        // TargetNames is passed as the option list so tab completion offers every target,
        // including features registered later.
        new Terminal.ConsoleCommand(
            Name, Description, Run, false, false, false, false, false, false, TargetNames, false, false, false);
    }

    private static void Run(Terminal.ConsoleEventArgs args)
    {
        // A bare "perf" lists every feature with its status.
        if (args.Length <= TargetArgument)
        {
            ListFeatures(args.Context);
            return;
        }

        string target = args[TargetArgument].ToLowerInvariant();
        // With no value given the target is toggled.
        string value = args.Length > ValueArgument ? args[ValueArgument].ToLowerInvariant() : Toggle;

        if (target == OverlayTarget)
        {
            // Any value other than toggle or on means off.
            MeasureOverlay.ShowOverlay.Value = Resolve(value, MeasureOverlay.ShowOverlay.Value);
            return;
        }

        if (target == ShadersTarget)
        {
            ShaderReport.Print(args.Context);
            return;
        }

        if (target == AllTarget)
        {
            // AllOff is stored inverted, so Resolve is given and returns the "features on" state.
            Features.AllOff = !Resolve(value, !Features.AllOff);
            args.Context.AddString(Features.AllOff ? "All features off." : "Features back on.");
            return;
        }

        Feature feature = Features.Find(target);

        if (feature == null)
        {
            // An unknown target lists the valid feature keys instead of failing silently.
            args.Context.AddString("Features: " + string.Join(", ", FeatureKeys()));
            return;
        }

        feature.Enabled.Value = Resolve(value, feature.Enabled.Value);
        args.Context.AddString(feature.Label + ": " + feature.Status);
    }

    private static bool Resolve(string value, bool current)
    {
        if (value == Toggle)
        {
            return !current;
        }

        return value == On;
    }

    private static void ListFeatures(Terminal context)
    {
        foreach (Feature feature in Features.All)
        {
            context.AddString(feature.Key + ": " + feature.Status);
        }

        context.AddString("all off for comparison: " + (Features.AllOff ? "yes" : "no"));
    }

    private static List<string> FeatureKeys()
    {
        List<string> keys = new();

        foreach (Feature feature in Features.All)
        {
            keys.Add(feature.Key);
        }

        return keys;
    }

    private static List<string> TargetNames()
    {
        List<string> names = new() { OverlayTarget, ShadersTarget, AllTarget };
        names.AddRange(FeatureKeys());
        return names;
    }
}
