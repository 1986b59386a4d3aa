/*
 * Tracks each optional feature's on/off state and the text it adds to the overlay. Each feature
 * registers once through Features.Register and gets a Feature whose IsActive combines its Enabled
 * setting, the global AllOff switch and a sticky unavailable reason. RunSafely wraps a feature's
 * work, so an exception marks it unavailable for the rest of the session instead of recurring.
 */
using System;
using System.Collections.Generic;
using BepInEx.Configuration;

namespace PerformantWorld
{
    internal sealed class Feature
    {
        internal const string UnavailableAfterGameChange = "unavailable";
        internal const string UnavailableAfterError = "turned off after an error (see log)";

        internal readonly string Key;
        internal readonly string Label;
        internal readonly ConfigEntry<bool> Enabled;
        private readonly Func<string> describe;

        // Null until a problem is found.
        internal string UnavailableReason { get; private set; }

        internal Feature(string key, string label, ConfigEntry<bool> enabled, Func<string> describe)
        {
            Key = key;
            Label = label;
            Enabled = enabled;
            this.describe = describe;
        }

        internal bool IsAvailable => UnavailableReason == null;

        /// <summary>
        /// Active only when available, enabled in the settings and not overridden by the global
        /// AllOff switch.
        /// </summary>
        internal bool IsActive => IsAvailable && Enabled.Value && !Features.AllOff;

        internal string Status
        {
            get
            {
                if (IsAvailable)
                {
                    return IsActive ? "on" : "off";
                }
                return "off - " + UnavailableReason;
            }
        }

        // One line for the overlay.
        internal string OverlayLine
        {
            get
            {
                if (!IsAvailable)
                {
                    return "off - " + Label + " - " + UnavailableReason;
                }
                string detail = Describe();
                string line = (IsActive ? "on" : "off") + "  " + Label;
                // Example: an active feature whose describe gives "no fog" shows "on  Fog culling
                // - no fog"; an empty detail drops the dash.
                return detail.Length == 0 ? line : line + " - " + detail;
            }
        }

        internal string Describe()
        {
            // The feature's own describe is only called while active, so stale stats aren't shown
            // for a switched-off feature.
            return IsActive ? describe() : "";
        }

        internal void MakeUnavailable(string reason)
        {
            UnavailableReason = reason;
        }
    }

    internal static class Features
    {
        internal static bool AllOff;

        internal static readonly List<Feature> All = new List<Feature>();

        internal static Feature Register(string key, string label, ConfigEntry<bool> enabled,
            Func<string> describe)
        {
            Feature feature = new Feature(key, label, enabled, describe);
            All.Add(feature);
            return feature;
        }

        internal static Feature Find(string key)
        {
            foreach (Feature feature in All)
            {
                // Linear search; with duplicate keys the first registered wins, and an unknown key
                // gives null.
                if (feature.Key == key)
                {
                    return feature;
                }
            }
            return null;
        }

        // Turns a feature off for the rest of the session if the step throws.
        internal static void RunSafely(Feature feature, Action step)
        {
            // An unavailable feature's step is never run again.
            if (!feature.IsAvailable)
            {
                return;
            }
            try
            {
                step();
            }
            catch (Exception ex)
            {
                PerformantWorldPlugin.Log.LogWarning(feature.Label + " failed and is turned off: " + ex);
                feature.MakeUnavailable(Feature.UnavailableAfterError);
            }
        }
    }
}
