using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;

namespace PerformantWorld
{
    // The perf console command: shows the features and their live status, and switches each one on
    // or off so a test can switch one and compare. The game reads the commands it lists when its
    // terminal is set up, so this registers then. Turning features off here shows what each one
    // is worth, with no config editing and no restart.
    internal static class PerfCommand
    {
        internal const string Name = "perf";

        private const string Description =
            "perf [overlay | shaders | terrain | all on|off | <feature> on|off] - Performant"
            + " World: show the overlay, list shaders, list the terrain shader's settings, or"
            + " switch features to measure them";
        private const string OverlayTarget = "overlay";
        private const string AllTarget = "all";
        private const string ShadersTarget = "shaders";
        private const string TerrainTarget = "terrain";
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

        // Adds the command to the game's list each time a terminal is set up. TargetNames is passed
        // as the option list so tab completion offers every target, including features registered
        // later.
        private static void Register()
        {
            new Terminal.ConsoleCommand(
                Name, Description, Handler,
                false, false, false, false, false, false,
                TargetNames);
        }

        private static void Handler(Terminal.ConsoleEventArgs args)
        {
            // args[0] is the command word itself, so a length of 1 means no target was given.
            if (args.Length <= TargetArgument)
            {
                ListFeatures(args.Context);
                return;
            }

            // Targets and values are read without regard to case.
            string target = args[TargetArgument].ToLowerInvariant();
            // A missing value means toggle.
            string value = args.Length > ValueArgument
                ? args[ValueArgument].ToLowerInvariant()
                : Toggle;

            if (target == OverlayTarget)
            {
                // The overlay switch gives no message; the overlay showing or hiding is the
                // answer.
                MeasureOverlay.ShowOverlay.Value = Resolve(value, MeasureOverlay.ShowOverlay.Value);
                return;
            }
            if (target == ShadersTarget)
            {
                ShaderReport.Print(args.Context);
                return;
            }
            if (target == TerrainTarget)
            {
                TerrainReport.Print(args.Context);
                return;
            }
            if (target == AllTarget)
            {
                // The word reads whether to switch features on, however the mod keeps that.
                Features.AllOff = !Resolve(value, !Features.AllOff);
                args.Context.AddString(Features.AllOff ? "All features off." : "Features back on.");
                return;
            }

            // An unknown target prints the valid feature keys.
            Feature feature = Features.Find(target);
            if (feature == null)
            {
                args.Context.AddString("Features: " + string.Join(", ", FeatureKeys()));
                return;
            }
            feature.Enabled.Value = Resolve(value, feature.Enabled.Value);
            args.Context.AddString(feature.Label + ": " + feature.Status);
        }

        private static bool Resolve(string value, bool current)
        {
            // Any word other than "on" or "toggle" means off, including a misspelling. For
            // example, "perf all off" sets AllOff to true.
            return value == Toggle ? !current : value == On;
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
            var keys = new List<string>();
            foreach (Feature feature in Features.All)
            {
                keys.Add(feature.Key);
            }
            return keys;
        }

        private static List<string> TargetNames()
        {
            var names = new List<string> { OverlayTarget, ShadersTarget, TerrainTarget, AllTarget };
            names.AddRange(FeatureKeys());
            return names;
        }
    }
}
