/*
 * Transpiles MatchSetupMenu.OnStartClient so the first float constant 16 becomes a call to
 * Plugin.GetCustomMaxPlayers followed by a conversion to float. It logs whether the swap happened.
 */
using System.Collections.Generic;
using System.Reflection.Emit;
using HarmonyLib;

namespace MorePlayersPlus.Patches;

// Hard upper limit (Ldc_R4 16f) of the player count slider displayed in the lobby.
[HarmonyPatch(typeof(MatchSetupMenu), nameof(MatchSetupMenu.OnStartClient))]
internal static class PatchOnStartClient
{
    private static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions)
    {
        bool found = false;

        foreach (var inst in instructions)
        {
            // Only the first matching 16f is replaced. Any later 16f passes through unchanged
            // because found stays true.
            if (!found && inst.opcode == OpCodes.Ldc_R4 && inst.OperandIs(16f))
            {
                found = true;
                yield return new CodeInstruction(OpCodes.Call,
                    typeof(Plugin).GetMethod(nameof(Plugin.GetCustomMaxPlayers)));
                // Conv_R4 converts the returned value to a float, so the stack holds the same type
                // the replaced ldc.r4 pushed.
                yield return new CodeInstruction(OpCodes.Conv_R4);
            }
            else
            {
                yield return inst;
            }
        }

        // This runs only after the last instruction has been yielded, so the log line appears once
        // Harmony has consumed the whole sequence.
        if (found)
            Plugin.Log.LogInfo($"[PatchOnStartClient] Slider upper limit patched: 16 -> {Plugin.GetCustomMaxPlayers()}.");
        else
            Plugin.Log.LogError("[PatchOnStartClient] Could not find Ldc_R4 16f in OnStartClient. The slider upper limit was not patched.");
    }
}
