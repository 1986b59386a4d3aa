/*
 * Lets creature AI skip updates when no player is within a configured distance, handing the
 * skipped time to the next update that runs. Patch puts BeforeAiUpdate first among prefixes on the
 * MonsterAI and AnimalAI UpdateAI overrides. The prefix keeps a CreatureState per creature and
 * refreshes whether it is far about once a second through RefreshDistance and PlayerNearby. It
 * then lets the update run, skips it while banking dt, or runs it with the banked time as dt.
 * While the measure overlay collects, creatures are gathered into two sets that RollStats turns
 * into the counts Describe shows.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Reflection;
using System.Runtime.CompilerServices;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace PerformantWorld
{
    // Creatures with no player anywhere near think less often. Skipped updates aren't lost: their time is
    // handed to the next update that runs, so the creature's timers see the same total time. Bosses always
    // run at full rate.
    internal static class FarAi
    {
        internal static Feature Feature;

        // The game's own AI update interval.
        private const float GameUpdateInterval = 0.05f;

        private const string Section = "5 - AI";

        private const float DefaultFullRateDistance = 50f;
        private const float MinFullRateDistance = 10f;
        private const float MaxFullRateDistance = 200f;

        private const float DefaultFarInterval = 0.25f;
        private const float MaxFarInterval = 1f;

        // No need to iterate over every player on every frame to see if any are near.
        private const float DistanceCheckSeconds = 1f;

        // Keeps every creature from checking on the same frame.
        private const float DistanceCheckSpreadSeconds = 0.25f;

        private static ConfigEntry<float> fullRateDistance;
        private static ConfigEntry<float> farInterval;

        /// <summary>
        /// Keyed weakly on the AI object, so a creature's state goes away with it and needs no
        /// cleanup.
        /// </summary>
        private static readonly ConditionalWeakTable<BaseAI, CreatureState> States =
            new ConditionalWeakTable<BaseAI, CreatureState>();

        /// <summary>
        /// Sets rather than counters, so a creature updating many times in a period counts once;
        /// emptied by RollStats.
        /// </summary>
        private static readonly HashSet<BaseAI> creaturesSeen = new HashSet<BaseAI>();
        private static readonly HashSet<BaseAI> farCreaturesSeen = new HashSet<BaseAI>();

        // The counts captured by RollStats and only read between rolls.
        private static int creaturesShown, farCreaturesShown;

        internal static void BindSettings(ConfigFile config)
        {
            ConfigEntry<bool> enabled = config.Bind(Section, "Enabled", true,
                "Creatures with no player nearby think less often. The game runs creature AI 20 times a " +
                "second; far away creatures run it at FarInterval instead, with the same total time, so their " +
                "timers stay right. Bosses always run at full rate.");
            fullRateDistance = config.Bind(Section, "FullRateDistance", DefaultFullRateDistance,
                new ConfigDescription("Creatures within this many metres of a player always think at full rate.",
                    new AcceptableValueRange<float>(MinFullRateDistance, MaxFullRateDistance)));
            // The lower bound is the game's own interval, so far creatures never update more often
            // than the game would.
            farInterval = config.Bind(Section, "FarInterval", DefaultFarInterval,
                new ConfigDescription(
                    "Seconds between AI updates for far away creatures. The game's own rate is " +
                        GameUpdateInterval.ToString(CultureInfo.InvariantCulture) + ".",
                    new AcceptableValueRange<float>(GameUpdateInterval, MaxFarInterval)));
            Feature = Features.Register("ai", "Far AI", enabled, Describe);
        }

        internal static bool Patch(Harmony harmony)
        {
            MethodInfo monster = AccessTools.Method(typeof(MonsterAI), "UpdateAI", new[] { typeof(float) });
            MethodInfo animal = AccessTools.Method(typeof(AnimalAI), "UpdateAI", new[] { typeof(float) });
            if (monster == null || animal == null)
            {
                return false;
            }
            // only the types' own overrides are patched, never an inherited method
            if (monster.DeclaringType != typeof(MonsterAI) || animal.DeclaringType != typeof(AnimalAI))
            {
                return false;
            }
            // Priority.First runs this before other prefixes, so later prefixes and the original
            // see the dt it adjusts.
            var before = new HarmonyMethod(typeof(FarAi), nameof(BeforeAiUpdate)) { priority = Priority.First };
            harmony.Patch(monster, prefix: before);
            harmony.Patch(animal, prefix: before);
            return true;
        }

        // false when this update is one to skip
        private static bool BeforeAiUpdate(BaseAI __instance, ref float dt, ref bool __result)
        {
            // Created on first sight with zeroed fields, so a NextDistanceCheck of 0 makes the
            // first RefreshDistance measure at once and IsFar starts false.
            CreatureState state = States.GetOrCreateValue(__instance);
            if (!Feature.IsActive)
            {
                // With the feature off, time banked while it was on is still handed back rather
                // than lost.
                HandBackOwedTime(state, ref dt);
                return true;
            }
            RefreshDistance(__instance, state);
            if (MeasureOverlay.Collecting)
            {
                creaturesSeen.Add(__instance);
            }
            if (!state.IsFar)
            {
                HandBackOwedTime(state, ref dt);
                return true;
            }
            if (MeasureOverlay.Collecting)
            {
                farCreaturesSeen.Add(__instance);
            }
            // Banks this update's time. Example: with dt of 0.05 and FarInterval of 0.25, about
            // four calls are skipped and about the fifth runs with dt near 0.25.
            state.OwedSeconds += dt;
            if (state.OwedSeconds < farInterval.Value)
            {
                // The skipped call reports true as its result.
                __result = true;
                return false;
            }
            // Running: the whole banked time replaces dt and the bank is emptied.
            dt = state.OwedSeconds;
            state.OwedSeconds = 0f;
            return true;
        }

        // Time still owed from skipped updates goes into the next update that runs, so a timer never
        // sees less total time than it was counting on.
        private static void HandBackOwedTime(CreatureState state, ref float dt)
        {
            if (state.OwedSeconds <= 0f)
            {
                return;
            }
            // Example: 0.15 s banked and a dt of 0.05 give an update with dt 0.2.
            dt += state.OwedSeconds;
            state.OwedSeconds = 0f;
        }

        private static void RefreshDistance(BaseAI ai, CreatureState state)
        {
            float now = Time.time;
            if (now < state.NextDistanceCheck)
            {
                return;
            }
            // The next check falls 1 to 1.25 seconds from now; until then IsFar keeps its last
            // value.
            state.NextDistanceCheck = now + DistanceCheckSeconds + (UnityEngine.Random.value * DistanceCheckSpreadSeconds);
            if (state.Character == null)
            {
                // Looked up once and cached; a creature without a Character is never treated as a
                // boss.
                state.Character = ai.GetComponent<Character>();
            }
            bool boss = state.Character != null && state.Character.IsBoss();
            // Bosses are never far, whatever the distance.
            state.IsFar = !boss && !PlayerNearby(ai.transform.position, fullRateDistance.Value);
        }

        private static bool PlayerNearby(Vector3 position, float range)
        {
            if (Player.IsPlayerInRange(position, range))
            {
                return true;
            }

            // Dedicated server: there are no local players, so the peers' positions are checked.
            ZNet net = ZNet.instance;
            if (net == null || !net.IsDedicated())
            {
                return false;
            }
            // Squared distances avoid a square root per peer.
            float rangeSq = range * range;
            foreach (ZNetPeer peer in net.GetPeers())
            {
                // A peer counts as near only when strictly inside the range.
                if ((peer.GetRefPos() - position).sqrMagnitude < rangeSq)
                {
                    return true;
                }
            }
            return false;
        }

        internal static void RollStats()
        {
            // Snapshots the counts for Describe and empties the sets for the next period.
            creaturesShown = creaturesSeen.Count;
            farCreaturesShown = farCreaturesSeen.Count;
            creaturesSeen.Clear();
            farCreaturesSeen.Clear();
        }

        private static string Describe()
        {
            if (creaturesShown == 0)
            {
                return "";
            }
            return farCreaturesShown + " of " + creaturesShown + " creatures at the reduced rate";
        }

        private sealed class CreatureState
        {
            internal float NextDistanceCheck;
            internal bool IsFar;
            internal float OwedSeconds;
            internal Character Character;
        }
    }
}
