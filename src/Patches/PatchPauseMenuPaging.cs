/*
 * Postfix on PauseMenu.UpdatePlayerEntries. When pause-menu paging is enabled and the menu is
 * open, it splits the active player entries into pages and hides rows outside the current page. It
 * stores the page, page count and label in PagingState. It then rebuilds UI navigation among the
 * visible rows so selection cannot move onto a hidden entry.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine.UI;

namespace MorePlayersPlus.Patches;

[HarmonyPatch(typeof(PauseMenu), "UpdatePlayerEntries")]
internal static class PatchPauseMenuPaging
{
    private const string AREA = "Lists";

    [HarmonyPostfix]
    private static void Postfix(PauseMenu __instance)
    {
        try
        {
            if (!Plugin.PaginatePauseMenu.Value || !__instance.isPaused) return;
            Apply(__instance);
        }
        catch (Exception ex)
        {
            Diag.Error(AREA, "paging the Esc player list", ex);
        }
    }

    private static void Apply(PauseMenu menu)
    {
        // Only entries the game left active are paged, so rows it already hid stay hidden and
        // don't count toward the page total.
        var active = new List<PauseMenuPlayerEntry>();
        foreach (var entry in menu.playerEntries)
        {
            if (entry != null && entry.gameObject.activeSelf)
                active.Add(entry);
        }

        // The stored page is passed back in, and the corrected page is saved, so the page survives
        // each refresh.
        var page = PageWindow.Compute(active.Count, Plugin.RowsPerPage.Value, PagingState.PausePage);
        PagingState.PausePage = page.Page;
        PagingState.PausePageCount = page.PageCount;
        PagingState.PauseLabel = page.Label;
        PagingState.LogChange(AREA, "pause menu", active.Count, page.PageCount, ref PagingState.LastPauseLogged);

        // When the window reports no paging, rows and navigation are left as the game set them.
        if (!page.IsPaged) return;

        var visible = new List<PauseMenuPlayerEntry>();
        for (int i = 0; i < active.Count; i++)
        {
            bool shown = page.Contains(i);
            // Rows on the page are switched back on, since an earlier refresh may have hidden
            // them.
            active[i].gameObject.SetActive(shown);
            if (shown)
                visible.Add(active[i]);
        }

        RelinkNavigation(menu, visible);
    }

    private static void RelinkNavigation(PauseMenu menu, List<PauseMenuPlayerEntry> visible)
    {
        // With no visible rows there is nothing to link, and the buttons keep their existing
        // targets.
        if (visible.Count == 0) return;

        foreach (Button button in menu.allButtons)
        {
            var navigation = button.navigation;
            // Each menu button's right move goes to the first visible row's volume slider.
            navigation.selectOnRight = visible[0].volumeSlider.Slider;
            button.navigation = navigation;
        }

        // Chains each pair of neighbouring rows in both directions. For example, visible rows A,
        // B, C get A and B linked, then B and C.
        for (int i = 1; i < visible.Count; i++)
        {
            visible[i].SetVerticalNavigationTarget(visible[i - 1], true);
            visible[i - 1].SetVerticalNavigationTarget(visible[i], false);
        }

        var first = visible[0];
        var last = visible[visible.Count - 1];

        // A single row links up to the exit button and down to the resume button instead of
        // wrapping to itself.
        if (visible.Count == 1)
        {
            first.SetVerticalNavigationTarget((Selectable)menu.exitGameButton, true);
            first.SetVerticalNavigationTarget((Selectable)menu.resumeButton, false);
            return;
        }

        // With two or more rows, navigation wraps: the last row moves down to the first, and the
        // first moves up to the last.
        last.SetVerticalNavigationTarget(first, false);
        first.SetVerticalNavigationTarget(last, true);
    }
}
