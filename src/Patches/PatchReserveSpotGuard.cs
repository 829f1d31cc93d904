/*
 * Finds the CourseManager method whose name contains the ReserveTeeingSpotFor marker and, if it
 * exists, adds a prefix to it. Before each reservation, the prefix asks OverflowSpotProvider to
 * make a free spot available. The prefix's result decides whether the original runs: when no spot
 * can be freed, the original is skipped and the player spectates.
 */
using System;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using Mirror;

namespace MorePlayersPlus.Patches;

// If a spot still cannot be reserved, the reservation is skipped and the player
// spectates instead of the vanilla code throwing.
internal static class PatchReserveSpotGuard
{
    private const string LOCAL_FUNCTION_MARKER = "g__ReserveTeeingSpotFor|";

    internal static void Apply(Harmony harmony)
    {
        // FirstOrDefault patches only the first matching method, even if several names contain the
        // marker.
        var local = typeof(CourseManager)
            .GetMethods(BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Static)
            .FirstOrDefault(method => method.Name.Contains(LOCAL_FUNCTION_MARKER));

        if (local == null)
        {
            Diag.Warn("Spawn", "Could not find the 'ReserveTeeingSpotFor' local function on " +
                               "CourseManager. Running out of spawn spots will throw as it does in vanilla.");
            return;
        }

        var prefix = typeof(PatchReserveSpotGuard).GetMethod(nameof(Prefix), BindingFlags.NonPublic | BindingFlags.Static);
        harmony.Patch(local, prefix: new HarmonyMethod(prefix));
        Diag.Info("Spawn", $"Guarding {local.Name}");
    }

    private static bool Prefix()
    {
        try
        {
            // Without a tee manager there is nothing to check, so the original runs unchanged.
            if (!GolfTeeManager.HasInstance) return true;

            bool free = OverflowSpotProvider.EnsureFreeSpot(GolfTeeManager.Instance);
            if (!free)
                Diag.Warn("Spawn", "Skipped a spawn reservation: no free spot. That player will spectate.");
            // The result of EnsureFreeSpot doubles as the Harmony return value: true lets the
            // reservation run, and false skips it.
            return free;
        }
        catch (Exception ex)
        {
            Diag.Error("Spawn", "guarding a spawn reservation", ex);
            // On an exception the original still runs, falling back to vanilla behaviour.
            return true;
        }
    }
}
