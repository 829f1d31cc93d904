/*
 * Adds a prefix and a postfix to GolfTeeManager's spot lookup, and both act only on the server.
 * The prefix logs once when the active player count exceeds 16. When OverflowSpotProvider reports
 * its debug exhaustion state and has a debug spot, the prefix returns that spot and skips the
 * original. Otherwise it asks the provider to ensure a free spot exists before the original search
 * runs. The postfix logs the spot handed out, or warns when there was none. Exceptions in either
 * are logged, and the original behaviour continues.
 */
using System;
using HarmonyLib;
using Mirror;
using UnityEngine;

namespace MorePlayersPlus.Patches;

// On the server, makes sure a free spawn spot exists before the game looks for one,
// and logs which spot each joining player was given.
[HarmonyPatch(typeof(GolfTeeManager), "GetAvailableTeeingSpotInternal")]
internal static class PatchOverflowSpots
{
    // Vanilla's head count. Larger lobbies are logged once.
    private const int VANILLA_MAX_PLAYERS = 16;

    private const string AREA = "Spawn";

    /// <summary>
    /// Static and private, and only ever set to true here, so the large-lobby message is written at
    /// most once per process rather than once per match.
    /// </summary>
    private static bool _loggedLargeLobby;

    [HarmonyPrefix]
    private static bool Prefix(GolfTeeManager __instance, ref TeeingSpot? __result)
    {
        try
        {
            // On clients this returns true at once, leaving the original lookup untouched.
            if (!NetworkServer.active) return true;

            LogLargeLobbyOnce();

            if (OverflowSpotProvider.IsDebugExhausted(__instance)
                && OverflowSpotProvider.TryGetDebugSpot(__instance, out var debugSpot))
            {
                __result = debugSpot;
                // Returning false skips the original method, so the debug spot becomes the result.
                return false;
            }

            OverflowSpotProvider.EnsureFreeSpot(__instance);
        }
        catch (Exception ex)
        {
            Diag.Error(AREA, "choosing an overflow spawn spot", ex);
        }

        // Reached after EnsureFreeSpot or after a caught exception, so in both cases the original
        // lookup still runs.
        return true;
    }

    [HarmonyPostfix]
    private static void Postfix(TeeingSpot? __result)
    {
        try
        {
            if (!NetworkServer.active) return;
            LogResult(__result);
        }
        catch (Exception ex)
        {
            Diag.Error(AREA, "logging the spawn result", ex);
        }
    }

    private static void LogResult(TeeingSpot? spot)
    {
        int players = CourseManager.CountTotalActivePlayers();

        if (spot == null)
        {
            Diag.Warn(AREA, $"NO SPOT available for a joining player (players={players}); that player will spectate.");
            return;
        }

        var platform = spot.teeingPlatform;
        // Index and total are both -1 when the spot has no platform or spot array. IndexOf also
        // gives -1 when the spot is missing from its own platform's array.
        int index = platform != null && platform.teeingSpots != null
            ? Array.IndexOf(platform.teeingSpots, spot) : -1;
        int total = platform != null && platform.teeingSpots != null ? platform.teeingSpots.Length : -1;
        string kind = OverflowSpotProvider.DescribeSpot(spot);

        Diag.Info(AREA, $"spot given: players={players} platform={(platform != null ? platform.name : "?")} " +
                        $"index={index}/{total} kind={kind} pos={spot.teeWorldPosition}");
    }

    private static void LogLargeLobbyOnce()
    {
        // With 16 or fewer players, or once the message has been logged, this returns without
        // logging.
        if (_loggedLargeLobby || CourseManager.CountTotalActivePlayers() <= VANILLA_MAX_PLAYERS) return;
        _loggedLargeLobby = true;
        Diag.Info("Diagnostics", $"{CourseManager.CountTotalActivePlayers()} players in the match (vanilla maximum " +
                                 $"{VANILLA_MAX_PLAYERS}). If characters beyond the 16th are invisible, please report it: " +
                                 "the per-player shader arrays in the game are sized 128, but the shader's own limit is unverified. " +
                                 "See the [Probe] lines for each player's shader index.");
    }
}
