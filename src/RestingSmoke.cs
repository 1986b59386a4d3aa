using System;
using System.Reflection;
using System.Runtime.CompilerServices;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace PerformantWorld
{
  // Every smoke puff is pushed by its own update every frame, even once it has come
  // to rest, for example pooled under a roof.
  //
  // This leaves a puff that has been going slowly long enough in peace instead, so the
  // physics engine can let it sleep. It still ages, and still fades on time.
  internal static class RestingSmoke
  {
    private const string Section = "4 - Smoke";
    private const float DefaultRestSpeed = 0.1f;
    private const float MinRestSpeed = 0.01f;
    private const float MaxRestSpeed = 1f;
    private const float DefaultRestSeconds = 1f;
    private const float MinRestSeconds = 0.2f;
    private const float MaxRestSeconds = 10f;

    // A fade timer at or above this means the puff is fading.
    private const float FadeStarted = 0;


    internal static Feature Feature;

    private static ConfigEntry<float> restSpeed;
    private static ConfigEntry<float> restSeconds;

    private static readonly AccessTools.FieldRef<Smoke, Rigidbody> Body =
      AccessTools.FieldRefAccess<Smoke, Rigidbody>("m_body");

    private static readonly AccessTools.FieldRef<Smoke, float> SecondsAlive =
      AccessTools.FieldRefAccess<Smoke, float>("m_time");

    private static readonly AccessTools.FieldRef<Smoke, float> FadeSeconds =
      AccessTools.FieldRefAccess<Smoke, float>("m_fadeTimer");

    // One entry per puff, held weakly so a destroyed puff does not stay rooted here.
    private sealed class PuffState
    {
      internal float SecondsSlow;
    }

    private static readonly ConditionalWeakTable<Smoke, PuffState> States =
      new ConditionalWeakTable<Smoke, PuffState>();


    // Stats counted into the overlay. A puff is counted each host frame it is left to
    // rest, so the rate shown is resting puffs per frame.
    private static int restingUpdates;
    private static int framesCounted;
    private static int lastCountedFrame = -1;

    private static float restingPerFrameShown;


    internal static void BindSettings(ConfigFile config)
    {
      ConfigEntry<bool> enabled = config.Bind(Section, "Enabled", true,
        "Smoke puffs that have come to rest, like smoke pooled under a roof, stop " +
        "being pushed every frame so the physics engine can let them sleep. They " +
        "keep their colliders, so smoke damage, fires choking in closed rooms and " +
        "roofs holding smoke all work as before, and they still fade on time. " +
        "Anything that bumps a resting puff wakes it up.");

      restSpeed = config.Bind(Section, "RestSpeed", DefaultRestSpeed,
        new ConfigDescription(
          "A puff moving slower than this (metres per second) counts as resting.",
          new AcceptableValueRange<float>(MinRestSpeed, MaxRestSpeed)));

      restSeconds = config.Bind(Section, "RestTime", DefaultRestSeconds,
        new ConfigDescription(
          "Seconds a puff has to stay that slow before it's left to sleep.",
          new AcceptableValueRange<float>(MinRestSeconds, MaxRestSeconds)));

      Feature = Features.Register("smoke", "Resting smoke", enabled, Describe);
    }

    internal static bool Patch(Harmony harmony)
    {
      MethodInfo custom = AccessTools.Method(typeof(Smoke), "CustomUpdate");
      if (custom == null)
      {
        // Only changes how often smoke is stepped, so the game still behaves without it.
        return false;
      }

      harmony.Patch(custom,
        prefix: new HarmonyMethod(typeof(RestingSmoke), nameof(BeforeSmokeUpdate)));
      return true;
    }


    // Returning false skips the game's update for this tick; the puff is aged here instead.

    private static bool BeforeSmokeUpdate(Smoke __instance, float deltaTime)
    {
      if (Feature.IsActive == false)
      {
        return true;
      }

      Rigidbody body = Body(__instance);
      if (body == null || body.useGravity)
      {
        // Puffs under gravity are left to the game.
        return true;
      }

      if (HasBeenSlowLongEnough(__instance, body, deltaTime) == false)
      {
        // Moving or only just slowed: let the game step it.
        return true;
      }

      if (MeasureOverlay.Collecting)
      {
        CountRestingPuff();
      }

      AgeWithoutPushing(__instance, deltaTime);
      return false;
    }

    private static bool HasBeenSlowLongEnough(Smoke puff, Rigidbody body, float deltaTime)
    {
      // Created on first sight, so a puff starts counting from zero the first time it is updated.
      PuffState state = States.GetOrCreateValue(puff);

      float limit = restSpeed.Value;
      // Squared speeds are compared to avoid a square root; with the default 0.1 m/s, a puff
      // counts as slow below 0.01 in squared speed.
      if (body.linearVelocity.sqrMagnitude > limit * limit)
      {
        // Any fast frame restarts the count, so a puff must stay slow without a break for RestTime
        // seconds.
        state.SecondsSlow = 0;
        return false;
      }

      state.SecondsSlow += deltaTime;
      // With the defaults, a puff at 60 frames a second rests from about its 60th slow frame.
      return state.SecondsSlow >= restSeconds.Value;
    }

    // Ages the puff, starts its fade once it has outlived its time, and removes it once
    // the fade is done, without pushing it.
    private static void AgeWithoutPushing(Smoke puff, float deltaTime)
    {
      // The game's own age field is advanced, so the puff's age stays the one the game reads if it
      // is woken again.
      ref float aliveFor = ref SecondsAlive(puff);
      aliveFor += deltaTime;

      ref float fadingFor = ref FadeSeconds(puff);
      // A negative fade timer means not fading; StartFadeOut is expected to set it to zero or
      // above.
      bool fading = fadingFor >= FadeStarted;

      // Starts the fade only once, so a puff left resting through its whole life still begins
      // fading when it outlives m_ttl.
      if (aliveFor > puff.m_ttl && fading == false)
      {
        puff.StartFadeOut();
      }

      if (fadingFor < FadeStarted)
      {
        return;
      }

      // The first resting tick after the fade starts already adds time, so the fade ends on
      // schedule without the game's update.
      fadingFor += deltaTime;
      if (fadingFor >= puff.m_fadetime)
      {
        // Destroying here replaces the game's own removal, since its update is skipped for this
        // puff.
        UnityEngine.Object.Destroy(puff.gameObject);
      }
    }

    private static void CountRestingPuff()
    {
      int frame = UnityEngine.Time.frameCount;
      if (lastCountedFrame != frame)
      {
        lastCountedFrame = frame;
        framesCounted++;
      }

      restingUpdates++;
    }

    internal static void RollStats()
    {
      // Averaged over frames that had a resting puff, not all frames; with no such frame the rate
      // shown is zero.
      restingPerFrameShown = framesCounted > 0
        ? (float)restingUpdates / framesCounted
        : 0;
      restingUpdates = 0;
      framesCounted = 0;
    }

    private static string Describe()
    {
      int total = Smoke.GetTotalSmoke();
      if (total == 0)
      {
        return "";
      }

      // Capped at the total so a stale average never shows more resting puffs than exist.
      return total + " puffs, " + UnityEngine.Mathf.Min(total, restingPerFrameShown).ToString("0") +
        " resting";
    }
  }
}
