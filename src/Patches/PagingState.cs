/*
 * Shared paging state for the Tab scoreboard and the Esc player list. The paging postfixes read
 * and write it on each refresh. It also has helpers that hide rows off the current page and that
 * log only when the player or page count changes.
 */
using System.Collections.Generic;

namespace MorePlayersPlus.Patches;

internal static class PagingState
{
    internal static int ScoreboardPage;
    internal static int ScoreboardPageCount = 1;
    internal static string ScoreboardLabel = string.Empty;
    /// <summary>
    /// -1 can never equal a key packed from non-negative counts, so the first LogChange call for
    /// each list always logs.
    /// </summary>
    internal static long LastScoreboardLogged = -1L;

    internal static int PausePage;
    internal static int PausePageCount = 1;
    internal static string PauseLabel = string.Empty;
    internal static long LastPauseLogged = -1L;

    internal static void HideOutsidePage(List<ScoreboardEntry> entries, PageWindow page)
    {
        for (int i = 0; i < entries.Count; i++)
        {
            var entry = entries[i];
            if (entry != null && entry.gameObject.activeSelf && !page.Contains(i))
                entry.gameObject.SetActive(false);
        }
    }

    internal static void LogChange(string area, string list, int players, int pages, ref long last)
    {
        // Players go in the high 32 bits and pages in the low 32 bits. For example, 20 players on
        // 2 pages and 20 players on 3 pages give different keys, so a change in either count
        // produces a new log line.
        long key = (long)players << 32 | (uint)pages;
        if (key == last) return;
        last = key;
        Diag.Info(area, $"{list}: {players} players, {pages} page(s) of {Plugin.RowsPerPage.Value}");
    }
}
