using System.Collections.Generic;
using System.Reflection;
using System.Reflection.Emit;
using HarmonyLib;

namespace MorePlayersPlus.Patches;

// The lobby search reads FilterData.MaxPlayerCount; that read becomes
// Plugin.GetLobbyFilterMaxPlayers(ref FilterData), so the "9-16" option can match larger lobbies.
internal static class PatchLobbyBrowserFilter
{
    internal static void Apply(Harmony harmony)
    {
        var target = AccessTools.Method(typeof(LobbyBrowser), nameof(LobbyBrowser.FilterLobbies));
        if (target == null)
        {
            Plugin.Log.LogError("[PatchLobbyBrowserFilter] LobbyBrowser.FilterLobbies not found. " +
                                "The advanced filter keeps hiding lobbies above 16 players.");
            return;
        }

        harmony.Patch(target, transpiler: new HarmonyMethod(
            typeof(PatchLobbyBrowserFilter).GetMethod(nameof(Transpiler), BindingFlags.NonPublic | BindingFlags.Static)));
    }

    /// <summary>
    /// The field is read through the struct's address, which is the ref argument the call takes,
    /// so the stack keeps its shape.
    /// </summary>
    private static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions)
    {
        var field = AccessTools.Field(typeof(LobbyBrowserAdvancedFilters.FilterData),
                                      nameof(LobbyBrowserAdvancedFilters.FilterData.MaxPlayerCount));
        var replacement = typeof(Plugin).GetMethod(nameof(Plugin.GetLobbyFilterMaxPlayers));
        int replaced = 0;

        foreach (var inst in instructions)
        {
            if (inst.opcode == OpCodes.Ldfld && inst.OperandIs(field))
            {
                inst.opcode = OpCodes.Call;
                inst.operand = replacement;
                replaced++;
            }
            yield return inst;
        }

        if (replaced > 0)
            Plugin.Log.LogInfo($"[PatchLobbyBrowserFilter] Lobby filter player count patched ({replaced} read(s)).");
        else
            Plugin.Log.LogError("[PatchLobbyBrowserFilter] Could not find the FilterData.MaxPlayerCount read. " +
                                "The advanced filter keeps hiding lobbies above 16 players.");
    }
}
