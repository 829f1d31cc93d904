/*
 * Harmony transpiler that swaps the first short integer load of 15 in two MatchSetupMenu methods
 * for a call to Plugin.GetMaxTeamPlayers. TargetMethods supplies both methods, Harmony runs
 * Transpiler once for each, and a log line reports whether the swap happened.
 */
using System.Collections.Generic;
using System.Reflection;
using System.Reflection.Emit;
using HarmonyLib;

namespace MorePlayersPlus.Patches;

/// <summary>
/// Lifts the per-team player limit in MatchSetupMenu. The stock limit is the literal 15, which
/// appears in CanSetTeam and in DisplayTeamChangeFailureMessage. Both are rewritten to
/// `call MorePlayersPlus.Plugin.GetMaxTeamPlayers()`, so the limit follows the chosen MaxPlayers.
/// </summary>
[HarmonyPatch]
internal static class PatchTeamCap
{
    /// <summary>
    /// Harmony patches each returned method; the second one is looked up by its string name.
    /// </summary>
    private static IEnumerable<MethodBase> TargetMethods()
    {
        yield return AccessTools.Method(typeof(MatchSetupMenu), nameof(MatchSetupMenu.CanSetTeam));
        yield return AccessTools.Method(typeof(MatchSetupMenu), "DisplayTeamChangeFailureMessage");
    }

    private static IEnumerable<CodeInstruction> Transpiler(
        IEnumerable<CodeInstruction> instructions, MethodBase __originalMethod)
    {
        var replacement = AccessTools.Method(typeof(Plugin), nameof(Plugin.GetMaxTeamPlayers));
        const int original = 15;
        bool replaced = false;

        foreach (CodeInstruction inst in instructions)
        {
            // Only the ldc.i4.s form is matched, and the flag limits the swap to the first 15
            // found.
            if (!replaced &&
                inst.opcode == OpCodes.Ldc_I4_S &&
                System.Convert.ToInt32(inst.operand) == original)
            {
                // Editing the instruction in place keeps any labels or blocks attached to it.
                inst.opcode = OpCodes.Call;
                inst.operand = replacement;
                replaced = true;
            }
            yield return inst;
        }

        // This runs only after Harmony has enumerated every instruction, because the method is an
        // iterator.
        if (replaced)
        {
            Plugin.Log.LogInfo($"[PatchTeamCap] {nameof(MatchSetupMenu)}.{__originalMethod.Name}: " +
                               $"team limit {original} -> follows MaxPlayers.");
        }
        else
        {
            Plugin.Log.LogError($"[PatchTeamCap] Could not find the literal {original} in " +
                                $"{nameof(MatchSetupMenu)}.{__originalMethod.Name}. " +
                                $"Teams mode stays limited to {original} per team.");
        }
    }
}
