using System;
using System.Collections.Generic;
using System.Diagnostics;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace PerformantWorld
{
  // WearNTear.UpdateSupport rebuilds a piece's support over and over, so a large base
  // does it constantly. Each run is cheap; a base is hundreds of runs a second.
  //
  // This lets a piece stop doing it once support has come out the same a number of
  // times in a row, and wakes it when something might have changed: another piece
  // close to it being built or destroyed, its support changing, or the game clearing
  // its cached support. A settled piece also checks again after a while on its own,
  // as a safety net.
  //
  // Pieces without support never settle.
  internal static class SettledStructures
  {
    private const string Section = "10 - Structures";
    private const int DefaultSettleChecks = 5;
    private const int MinSettleChecks = 2;
    private const int MaxSettleChecks = 60;
    private const float DefaultRecheckSeconds = 60;
    private const float MinRecheckSeconds = 10;
    private const float MaxRecheckSeconds = 600;
    private const float DefaultWakeRadius = 8;
    private const float MinWakeRadius = 2;
    private const float MaxWakeRadius = 32;
    private const float GridCellSize = 8;
    private const float AwaySeconds = 5;
    private const float RecheckSpreadLow = 0.75f;
    private const float RecheckSpreadHigh = 1.25f;
    private const float NeverChecked = -1;
    private const float StatsWindowSeconds = 10;


    internal static Feature Feature;

    private static ConfigEntry<int> settleChecks;
    private static ConfigEntry<float> recheckSeconds;
    private static ConfigEntry<float> wakeRadius;

    private static readonly AccessTools.FieldRef<WearNTear, float> SupportOf =
      AccessTools.FieldRefAccess<WearNTear, float>("m_support");

    private static readonly Func<WearNTear, bool> HasSupport =
      AccessTools.MethodDelegate<Func<WearNTear, bool>>(
        AccessTools.Method(typeof(WearNTear), "HaveSupport"));

    private static readonly Type[] PatchClasses =
    {
      typeof(WearNTearAwakePatch),
      typeof(WearNTearDestroyPatch),
      typeof(WearNTearClearCachePatch),
      typeof(WearNTearUpdateSupportPatch),
    };

    private sealed class PieceState
    {
      internal Vector3Int Cell;
      internal int UnchangedChecks;
      internal bool Settled;
      internal float NextSafetyCheck;

      internal float SupportBefore;
      internal float LastCheck = NeverChecked;
    }

    private static readonly Dictionary<WearNTear, PieceState> states =
      new Dictionary<WearNTear, PieceState>();

    private static readonly Dictionary<Vector3Int, List<WearNTear>> grid =
      new Dictionary<Vector3Int, List<WearNTear>>();

    // Time spent in the support checks that did run, for the overlay.
    private static readonly Stopwatch checkTime = new Stopwatch();

    // The piece having its support rebuilt now. A wake for it during its own check is
    // ignored, so the check does not count as a reason to wake it.
    private static WearNTear pieceBeingChecked;


    // Counted while the overlay collects, and shown once per stats window.
    private static int checksRun;
    private static int checksSkipped;
    private static int checksRunShown;
    private static int checksSkippedShown;
    private static double checkMillisecondsShown;
    private static float nextStatsWindow;


    internal static void BindSettings(ConfigFile config)
    {
      ConfigEntry<bool> enabled = config.Bind(Section, "Enabled", true,
        "Let building pieces whose support hasn't changed stop re-checking it until " +
        "something nearby changes. Saves a good amount in large bases. Not needed " +
        "with Valheim Community Patch, which already does this. (Formerly " +
        "StableStructures.)");

      settleChecks = config.Bind(Section, "SettleChecks", DefaultSettleChecks,
        new ConfigDescription(
          "How many support checks in a row must come out unchanged before a piece " +
          "settles.",
          new AcceptableValueRange<int>(MinSettleChecks, MaxSettleChecks)));

      recheckSeconds = config.Bind(Section, "RecheckSeconds", DefaultRecheckSeconds,
        new ConfigDescription(
          "A settled piece still re-checks its support about this often, as a safety " +
          "net.",
          new AcceptableValueRange<float>(MinRecheckSeconds, MaxRecheckSeconds)));

      wakeRadius = config.Bind(Section, "WakeRadius", DefaultWakeRadius,
        new ConfigDescription(
          "Building, destroying or a support change wakes settled pieces within this " +
          "many meters.",
          new AcceptableValueRange<float>(MinWakeRadius, MaxWakeRadius)));

      Feature = Features.Register("structures", "Settled structures", enabled, Describe);
    }

    internal static bool Patch(Harmony harmony)
    {
      foreach (Type patchClass in PatchClasses)
      {
        harmony.CreateClassProcessor(patchClass).Patch();
      }

      return true;
    }


    // --- Bookkeeping ---

    private static Vector3Int CellOf(Vector3 position)
    {
      // FloorToInt keeps negative positions in their own cell; -1 lands in cell -1, not 0.
      return new Vector3Int(
        Mathf.FloorToInt(position.x / GridCellSize),
        Mathf.FloorToInt(position.y / GridCellSize),
        Mathf.FloorToInt(position.z / GridCellSize));
    }

    internal static void Register(WearNTear piece)
    {
      // Awake can be seen twice for one piece; the second register is ignored so it is never
      // listed twice in its cell.
      if (states.ContainsKey(piece))
      {
        return;
      }

      PieceState state = new PieceState { Cell = CellOf(piece.transform.position) };
      states[piece] = state;
      PiecesInCell(state.Cell).Add(piece);
      WakeAround(piece.transform.position, piece);
    }

    private static List<WearNTear> PiecesInCell(Vector3Int cell)
    {
      List<WearNTear> pieces;
      if (grid.TryGetValue(cell, out pieces))
      {
        return pieces;
      }

      pieces = new List<WearNTear>();
      grid[cell] = pieces;
      return pieces;
    }

    internal static void Unregister(WearNTear piece)
    {
      PieceState state;
      if (states.TryGetValue(piece, out state) == false)
      {
        return;
      }

      states.Remove(piece);
      List<WearNTear> cell;
      if (grid.TryGetValue(state.Cell, out cell))
      {
        cell.Remove(piece);
        if (cell.Count == 0)
        {
          // Empty cells are dropped so the grid does not grow with every place a piece once stood.
          grid.Remove(state.Cell);
        }
      }

      // A destroyed piece was something a neighbour may have been resting on, and its
      // neighbours need to notice that, so it counts as a change like any other.
      WakeAround(piece.transform.position, piece);
    }

    internal static void Wake(WearNTear piece)
    {
      if (piece == null || piece == pieceBeingChecked)
      {
        return;
      }

      PieceState state;
      if (states.TryGetValue(piece, out state))
      {
        Wake(state);
      }
    }

    private static void Wake(PieceState state)
    {
      state.Settled = false;
      state.UnchangedChecks = 0;
    }

    private static void WakeAround(Vector3 position, WearNTear except)
    {
      float radius = wakeRadius.Value;
      float rangeSquared = radius * radius;
      Vector3 corner = Vector3.one * radius;
      // Every cell touched by the box around the radius is searched; with radius 8 and cell size 8
      // that is at most 3 cells per axis.
      Vector3Int low = CellOf(position - corner);
      Vector3Int high = CellOf(position + corner);

      for (int x = low.x; x <= high.x; x++)
      {
        for (int y = low.y; y <= high.y; y++)
        {
          for (int z = low.z; z <= high.z; z++)
          {
            List<WearNTear> pieces;
            if (grid.TryGetValue(new Vector3Int(x, y, z), out pieces) == false)
            {
              continue;
            }

            foreach (WearNTear piece in pieces)
            {
              if (piece == null || piece == except)
              {
                continue;
              }

              PieceState state;
              // The cell box holds corners outside the sphere, so the real distance is checked as
              // well.
              if ((piece.transform.position - position).sqrMagnitude <= rangeSquared &&
                  states.TryGetValue(piece, out state))
              {
                Wake(state);
              }
            }
          }
        }
      }
    }


    // --- Hooks ---

    // Whether UpdateSupport should be skipped, and the bookkeeping both ways.
    internal static bool BeforeSupportCheck(WearNTear piece)
    {
      PieceState state;
      if (Feature.IsActive == false || states.TryGetValue(piece, out state) == false)
      {
        return true;
      }

      float now = Time.time;
      // A piece not checked for AwaySeconds (for example after being out of range) is checked once
      // more even if settled, since the world around it may have changed meanwhile.
      bool justWoken = state.LastCheck == NeverChecked || now - state.LastCheck > AwaySeconds;
      state.LastCheck = now;

      // Only a settled piece inside its safety window is skipped; an unsettled one always runs the
      // game's check.
      if (state.Settled && justWoken == false && now < state.NextSafetyCheck)
      {
        if (MeasureOverlay.Collecting)
        {
          checksSkipped++;
        }
        return false;
      }

      // Captured before the check so AfterSupportCheck can tell whether it changed the support.
      state.SupportBefore = SupportOf(piece);
      // Marks the piece so wakes raised during its own check are ignored.
      pieceBeingChecked = piece;
      if (MeasureOverlay.Collecting)
      {
        checksRun++;
        checkTime.Start();
      }

      return true;
    }

    internal static void AfterSupportCheck(WearNTear piece)
    {
      // Skipped checks never set pieceBeingChecked, so this also returns for them and leaves the
      // state alone.
      if (pieceBeingChecked != piece)
      {
        return;
      }

      if (checkTime.IsRunning)
      {
        checkTime.Stop();
      }
      pieceBeingChecked = null;

      PieceState state;
      if (states.TryGetValue(piece, out state) == false)
      {
        return;
      }

      // Approximately tolerates float noise; a strict compare would keep waking pieces whose
      // support only jitters.
      if (Mathf.Approximately(SupportOf(piece), state.SupportBefore) == false)
      {
        // This piece's support changed. A neighbour resting on it might be affected,
        // so it gets a say as well.
        Wake(state);
        WakeAround(piece.transform.position, piece);
      }
      else if (HasSupport(piece) == false)
      {
        // Unsupported pieces never settle.
        state.UnchangedChecks = 0;
      }
      else
      {
        state.UnchangedChecks++;

        // With the default 5, a piece settles on its fifth unchanged check in a row.
        if (state.UnchangedChecks >= settleChecks.Value)
        {
          state.Settled = true;
          // The spread of 0.75 to 1.25 keeps pieces that settled together from re-checking
          // together; at the default 60 s this is 45 to 75 s.
          state.NextSafetyCheck = Time.time + recheckSeconds.Value *
            UnityEngine.Random.Range(RecheckSpreadLow, RecheckSpreadHigh);
        }
      }
    }


    internal static void RollStats()
    {
      // Stats are swapped out at most once per window, using unscaled time so a paused game still
      // rolls them.
      if (Time.unscaledTime < nextStatsWindow)
      {
        return;
      }

      nextStatsWindow = Time.unscaledTime + StatsWindowSeconds;
      checksRunShown = checksRun;
      checksSkippedShown = checksSkipped;
      checkMillisecondsShown = checkTime.Elapsed.TotalMilliseconds;

      checksRun = 0;
      checksSkipped = 0;
      checkTime.Reset();
    }

    private static string Describe()
    {
      int settled = 0;
      // Counted on each call by walking every tracked piece, so this costs in proportion to the
      // base's size.
      foreach (PieceState state in states.Values)
      {
        if (state.Settled)
        {
          settled++;
        }
      }

      return "last " + StatsWindowSeconds.ToString("0") + "s: " + checksRunShown +
        " checks (" + checkMillisecondsShown.ToString("0.0") + " ms), " +
        checksSkippedShown + " skipped; " + settled + " of " + states.Count +
        " pieces settled";
    }
  }
}
