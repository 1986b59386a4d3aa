using System.Collections.Generic;
using System.Reflection;
using System.Reflection.Emit;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace PerformantWorld
{
  // ZNetScene creates more objects per frame the more are waiting to be created, which
  // is the stutter when walking into a busy area. Outside loading screens this sets the
  // per-frame budget handed to CreateObjectsSorted to ObjectsPerFrame, and replaces the
  // divisor on the waiting queue so that no extra objects are handed out.
  //
  // int.MaxValue as the divisor makes the game's division zero for any real queue.
  internal static class SmoothLoading
  {
  private const string Section = "6 - Loading";
  private const int DefaultObjectsPerFrame = 10;
  private const int MinObjectsPerFrame = 1;
  private const int MaxObjectsPerFrame = 100;

  // The divisor the game applies to the waiting queue.
  private const int GameWaitingObjectsPerExtraObject = 100;

  // The divisor that makes the game's division always zero.
  private const int NoExtraObjects = int.MaxValue;

  // The parameter of CreateObjectsSorted that carries the per-frame budget.
  private const string BudgetParameterName = "maxCreatedPerFrame";
  private const int BudgetParameterIndex = 1;

  // How many times the divisor is expected in that method.
  private const int ExpectedReplacements = 1;

  internal static Feature Feature;
  private static ConfigEntry<int> objectsPerFrame;
  private static int gameObjectsPerFrame;
  private static bool smoothing;
  private static int divisorsReplaced;

  internal static void BindSettings(ConfigFile config)
  {
    ConfigEntry<bool> enabled = config.Bind(Section, "Enabled", false,
      "When you walk into a busy area, the game creates more objects per frame the more there are " +
      "waiting, which is the stutter when you enter a big base. This keeps it to ObjectsPerFrame " +
      "instead: smoother, but things pop in more slowly. Loading screens are never slowed down.");

    objectsPerFrame = config.Bind(Section, "ObjectsPerFrame", DefaultObjectsPerFrame,
      new ConfigDescription("Most objects created in one frame while this is on.",
        new AcceptableValueRange<int>(MinObjectsPerFrame, MaxObjectsPerFrame)));

    Feature = Features.Register("loading", "Smooth loading", enabled, Describe);
  }

  internal static bool Patch(Harmony harmony)
  {
    FieldInfo gameBudgetField = AccessTools.Field(typeof(ZNetScene), "m_maxCreatedPerFrame");
    MethodInfo createObjectsSorted = AccessTools.Method(typeof(ZNetScene), "CreateObjectsSorted");
    if (gameBudgetField == null || gameBudgetField.FieldType != typeof(int) || createObjectsSorted == null)
    {
      return false;
    }

    // Only patch the method if it still takes the budget where expected.
    if (HasBudgetParameter(createObjectsSorted) == false)
    {
      return false;
    }

    // The field may be a constant or a static field.
    gameObjectsPerFrame = gameBudgetField.IsLiteral
      ? (int)gameBudgetField.GetRawConstantValue()
      : (int)gameBudgetField.GetValue(null);

    harmony.Patch(createObjectsSorted,
      prefix: new HarmonyMethod(typeof(SmoothLoading), nameof(BeforeCreateObjects)),
      transpiler: new HarmonyMethod(typeof(SmoothLoading), nameof(ReplaceWaitingDivisor)));

    // Fails the feature unless exactly one divisor was found, so a changed method is not half
    // patched.
    return divisorsReplaced == ExpectedReplacements;
  }

  private static bool HasBudgetParameter(MethodInfo method)
  {
    ParameterInfo[] parameters = method.GetParameters();
    // Checked by name, index and type, so the prefix's ref parameter binds to the right argument.
    return parameters.Length > BudgetParameterIndex && parameters[BudgetParameterIndex].Name == BudgetParameterName && parameters[BudgetParameterIndex].ParameterType == typeof(int);
  }

  // Leaves the game's number untouched on loading screens.
  private static void BeforeCreateObjects(ref int maxCreatedPerFrame)
  {
    // Reads the cached flag, since this runs every frame in the object creation loop.
    if (smoothing && IsLoading == false)
    {
      maxCreatedPerFrame = objectsPerFrame.Value;
    }
  }

  // Swaps the constant divisor on the waiting queue for a call, so it can be lifted
  // while smoothing.
  private static IEnumerable<CodeInstruction> ReplaceWaitingDivisor(IEnumerable<CodeInstruction> instructions)
  {
    List<CodeInstruction> code = new List<CodeInstruction>(instructions);
    MethodInfo replacement = AccessTools.Method(typeof(SmoothLoading), nameof(WaitingObjectsPerExtraObject));

    for (int i = 0; i < code.Count - 1; i++)
    {
      // Only a load of the constant that feeds straight into a division is replaced, so other uses
      // of the same number are left alone.
      if (code[i].LoadsConstant(GameWaitingObjectsPerExtraObject) && code[i + 1].opcode == OpCodes.Div)
      {
        // The call takes no arguments and pushes an int, so it stands in for the constant without
        // changing the stack.
        code[i].opcode = OpCodes.Call;
        code[i].operand = replacement;
        divisorsReplaced++;
      }
    }

    return code;
  }

  private static int WaitingObjectsPerExtraObject()
  {
    if (smoothing && IsLoading == false)
    {
      // Any real queue divided by int.MaxValue is zero, so no extra objects are added to the
      // budget.
      return NoExtraObjects;
    }

    return GameWaitingObjectsPerExtraObject;
  }

  private static bool IsLoading
  {
    get
    {
      // No local player yet, or a teleport under way, counts as loading.
      Player player = Player.m_localPlayer;
      return player == null || player.IsTeleporting();
    }
  }

  // Caches whether the feature is active.
  internal static void Sync()
  {
    // Must be called whenever the feature turns on or off, or the patches keep acting on the old
    // state.
    smoothing = Feature.IsActive;
  }

  private static string Describe()
  {
    if (IsLoading)
    {
      return "waiting for loading to finish";
    }

    return objectsPerFrame.Value + " objects per frame (game: " + gameObjectsPerFrame +
      " or more)";
  }
  }
}
