/*
 * Finds every method on MatchSetupMenu whose name contains '<LoadValues>b__' and runs the same
 * transpiler on each. The transpiler turns the literal 16 into a call to
 * Plugin.GetCustomMaxPlayers, so the value is read each time the method runs. The transpiler sets
 * a static flag whenever it replaces something. Apply checks that flag after all patches are
 * applied and logs an error if no method contained the literal.
 */
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using HarmonyLib;

namespace MorePlayersPlus.Patches;

internal static class PatchLoadValuesLambda
{
    /// <summary>
    /// Written by Transpiler and read by Apply. harmony.Patch runs the transpiler during the call,
    /// so the flag is settled once the patch loop ends.
    /// </summary>
    private static bool _anyLambdaPatched;

    internal static void Apply(Harmony harmony)
    {
        var lambdas = typeof(MatchSetupMenu)
            .GetMethods(BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Static)
            .Where(m => m.Name.Contains("<LoadValues>b__"))
            .ToList();

        if (lambdas.Count == 0)
        {
            Plugin.Log.LogError("[PatchLoadValuesLambda] No '<LoadValues>b__*' method found on " +
                                "MatchSetupMenu. The server-side maxPlayers cap of 16 will not be " +
                                "removed. The game may have restructured MatchSetupMenu since this " +
                                "mod was built.");
            return;
        }

        var transpilerMethod = new HarmonyMethod(
            typeof(PatchLoadValuesLambda).GetMethod(nameof(Transpiler),
                BindingFlags.NonPublic | BindingFlags.Static));

        // Cleared before patching so that only this run's replacements count toward the check
        // after the loop.
        _anyLambdaPatched = false;
        foreach (var lambda in lambdas)
        {
            Plugin.Log.LogInfo($"[PatchLoadValuesLambda] Patching: {lambda.Name}");
            harmony.Patch(lambda, transpiler: transpilerMethod);
        }

        if (!_anyLambdaPatched)
        {
            Plugin.Log.LogError("[PatchLoadValuesLambda] Ldc_I4_S 16 was not found in any " +
                                "LoadValues lambda. The server-side maxPlayers cap of 16 will " +
                                "NOT be removed.");
        }
    }

    // Replaces at most the first two ldc.i4.s 16 literals with a live read of the configured maximum.
    private static IEnumerable<CodeInstruction> Transpiler(
        IEnumerable<CodeInstruction> instructions, MethodBase? __originalMethod)
    {
        // Materialised into a list so instructions can be edited in place and the same list
        // returned.
        var list = instructions.ToList();
        int replaced = 0;

        for (int i = 0; i < list.Count; i++)
        {
            if (list[i].opcode == OpCodes.Ldc_I4_S && list[i].OperandIs(16))
            {
                // The existing instruction object is edited rather than replaced, which keeps any
                // labels or exception blocks Harmony attached to it.
                list[i].opcode = OpCodes.Call;
                list[i].operand = typeof(Plugin).GetMethod(nameof(Plugin.GetCustomMaxPlayers));
                replaced++;
                // The counter is per method, since each transpiler call starts at zero. A third or
                // later 16 in the same method is left as it is.
                if (replaced >= 2) break;
            }
        }

        // Only a method that actually changed sets the shared flag, so Apply reports an error only
        // when every matched method had no 16.
        if (replaced > 0)
        {
            _anyLambdaPatched = true;
            Plugin.Log.LogInfo($"[PatchLoadValuesLambda] {__originalMethod?.Name}: replaced " +
                               $"{replaced} literal(s) of 16 " +
                               $"with a live read of MaxPlayers (currently {Plugin.GetCustomMaxPlayers()}).");
        }

        return list;
    }
}
