/*
 * Postfix on Scoreboard.Refresh that pages the Tab scoreboard when enabled. It sizes the pages
 * from the largest active count among the three entry lists and stores the result in PagingState.
 * It then hides rows outside the page in each list.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace MorePlayersPlus.Patches;

[HarmonyPatch(typeof(Scoreboard), "Refresh")]
internal static class PatchScoreboardPaging
{
    private const string AREA = "Lists";

    [HarmonyPostfix]
    private static void Postfix(Scoreboard __instance)
    {
        try
        {
            if (!Plugin.PaginateScoreboard.Value) return;

            // The largest count drives a single page index shared by all lists. For example, 12
            // overall, 7 red and 5 blue are paged as 12 players.
            int players = Mathf.Max(CountActive(__instance.entries),
                Mathf.Max(CountActive(__instance.redTeamEntries), CountActive(__instance.blueTeamEntries)));
            // The previous page is passed in, and the page Compute returns is stored, so the page
            // persists across refreshes.
            var page = PageWindow.Compute(players, Plugin.RowsPerPage.Value, PagingState.ScoreboardPage);

            PagingState.ScoreboardPage = page.Page;
            PagingState.ScoreboardPageCount = page.PageCount;
            PagingState.ScoreboardLabel = page.Label;
            PagingState.LogChange(AREA, "scoreboard", players, page.PageCount, ref PagingState.LastScoreboardLogged);

            // HideOutsidePage only turns rows off. Rows inside the page keep whatever state
            // Refresh gave them.
            PagingState.HideOutsidePage(__instance.entries, page);
            PagingState.HideOutsidePage(__instance.redTeamEntries, page);
            PagingState.HideOutsidePage(__instance.blueTeamEntries, page);
        }
        catch (Exception ex)
        {
            Diag.Error(AREA, "paging the Tab scoreboard", ex);
        }
    }

    private static int CountActive(List<ScoreboardEntry> entries)
    {
        int count = 0;
        foreach (var entry in entries)
        {
            if (entry != null && entry.gameObject.activeSelf)
                count++;
        }
        return count;
    }
}
