/*
 * Raises the upper limit of the lobby creation menu's player slider. A Harmony transpiler on
 * LobbyInitializationMenu.LoadSaveDataAndInitialize swaps its float constant 16 for a call to
 * Plugin.GetCustomMaxPlayers. Apply must be given the plug-in's Harmony instance. When the method
 * or the constant is not found, it logs an error and the game's limit stays.
 */
using System.Collections.Generic;
using System.Reflection;
using System.Reflection.Emit;
using HarmonyLib;

namespace MorePlayersPlus.Patches;

// Hard upper limit (Ldc_R4 16f) of the player count slider shown when a lobby is created.
internal static class PatchSliderLimits
{
    internal static void Apply(Harmony harmony)
    {
        var target = AccessTools.Method(typeof(LobbyInitializationMenu), "LoadSaveDataAndInitialize");
        if (target == null)
        {
            Plugin.Log.LogError("[PatchSliderLimits] LobbyInitializationMenu.LoadSaveDataAndInitialize not found. " +
                                "The lobby creation slider stays limited to 16.");
            return;
        }

        harmony.Patch(target, transpiler: new HarmonyMethod(
            typeof(PatchSliderLimits).GetMethod(nameof(Transpiler), BindingFlags.NonPublic | BindingFlags.Static)));
    }

    /// <summary>
    /// Same swap as PatchOnStartClient: the call pushes an int, so Conv_R4 restores the float.
    /// </summary>
    private static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions)
    {
        bool found = false;

        foreach (var inst in instructions)
        {
            // The found flag limits the swap to the first Ldc_R4 16f. Any later 16f, and every
            // integer 16, passes through unchanged.
            if (!found && inst.opcode == OpCodes.Ldc_R4 && inst.OperandIs(16f))
            {
                found = true;
                // MoveLabelsFrom hands the dropped constant's labels to the new call, so a branch
                // that jumped to the constant lands on the start of the replacement.
                yield return new CodeInstruction(OpCodes.Call,
                    typeof(Plugin).GetMethod(nameof(Plugin.GetCustomMaxPlayers))).MoveLabelsFrom(inst);
                yield return new CodeInstruction(OpCodes.Conv_R4);
            }
            else
            {
                yield return inst;
            }
        }

        if (found)
            Plugin.Log.LogInfo($"[PatchSliderLimits] Lobby creation slider upper limit patched: 16 -> {Plugin.GetCustomMaxPlayers()}.");
        else
            Plugin.Log.LogError("[PatchSliderLimits] Could not find Ldc_R4 16f in LoadSaveDataAndInitialize. The slider upper limit was not patched.");
    }
}
