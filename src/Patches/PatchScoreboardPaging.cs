/*
 * Holds the Harmony patches for the player lists and for the cap of 16 players. The two postfixes
 * run after the game rebuilds the Tab scoreboard or the pause menu's player list. Each asks
 * PageWindow.Compute for the current page window, stores the result in the shared PagingState, and
 * hides every row outside it. The pause menu then rewires controller navigation among the rows
 * left visible. PatchLoadValuesLambda is applied by hand through Apply: it rewrites literals of 16
 * in two menus' lambdas into calls that read the configured maximum each time the lambda runs.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;

namespace MorePlayersPlus.Patches
{
    /// <summary>
    /// Pages the Tab scoreboard: after every Refresh, rows outside the current page are hidden.
    /// </summary>
    [HarmonyPatch(typeof(Scoreboard), nameof(Scoreboard.Refresh))]
    static class PatchScoreboardPaging
    {
        const string AREA = "Lists";

        [HarmonyPostfix]
        static void Postfix(Scoreboard __instance)
        {
            try
            {
                if (!Plugin.PaginateScoreboard.Value)
                {
                    return;
                }

                // The largest of the three lists sets the page count, so the free-for-all list and
                // both team lists share one page window.
                int players = Mathf.Max(CountActive(__instance.entries),
                              Mathf.Max(CountActive(__instance.redTeamEntries),
                                        CountActive(__instance.blueTeamEntries)));

                // The stored page is passed in and the page Compute returns is stored back, so the
                // page carries over from one Refresh to the next. The label and page count are
                // kept alongside it.
                PageWindow page = PageWindow.Compute(players, Plugin.RowsPerPage.Value, PagingState.ScoreboardPage);
                PagingState.ScoreboardPage = page.Page;
                PagingState.ScoreboardPageCount = page.PageCount;
                PagingState.ScoreboardLabel = page.Label;
                PagingState.LogChange(AREA, "scoreboard", players, page.PageCount, ref PagingState.LastScoreboardLogged);

                PagingState.HideOutsidePage(__instance.entries, page);
                PagingState.HideOutsidePage(__instance.redTeamEntries, page);
                PagingState.HideOutsidePage(__instance.blueTeamEntries, page);
            }
            catch (Exception ex)
            {
                Diag.Error(AREA, "paging the Tab scoreboard", ex);
            }
        }

        static int CountActive(List<ScoreboardEntry> entries)
        {
            int count = 0;
            foreach (ScoreboardEntry entry in entries)
            {
                if (entry != null && entry.gameObject.activeSelf)
                {
                    count++;
                }
            }
            return count;
        }
    }

    /// <summary>
    /// Pages the Esc player list while the pause menu is open, and relinks the navigation of the
    /// rows that remain visible.
    /// </summary>
    [HarmonyPatch(typeof(PauseMenu), nameof(PauseMenu.UpdatePlayerEntries))]
    static class PatchPauseMenuPaging
    {
        const string AREA = "Lists";

        [HarmonyPostfix]
        static void Postfix(PauseMenu __instance)
        {
            try
            {
                // Paging applies only while the game is paused; if the list updates while the menu
                // is closed, the rows stay as the game set them.
                if (!Plugin.PaginatePauseMenu.Value || !__instance.isPaused)
                {
                    return;
                }

                Apply(__instance);
            }
            catch (Exception ex)
            {
                Diag.Error(AREA, "paging the Esc player list", ex);
            }
        }

        static void Apply(PauseMenu menu)
        {
            List<PauseMenuPlayerEntry> active = new List<PauseMenuPlayerEntry>();
            foreach (PauseMenuPlayerEntry entry in menu.playerEntries)
            {
                if (entry != null && entry.gameObject.activeSelf)
                {
                    active.Add(entry);
                }
            }

            // Unlike the scoreboard, paging here counts and indexes only the rows that were
            // active, so an inactive row never takes a place on a page.
            PageWindow page = PageWindow.Compute(active.Count, Plugin.RowsPerPage.Value, PagingState.PausePage);
            PagingState.PausePage = page.Page;
            PagingState.PausePageCount = page.PageCount;
            PagingState.PauseLabel = page.Label;
            PagingState.LogChange(AREA, "pause menu", active.Count, page.PageCount, ref PagingState.LastPauseLogged);

            // An unpaged list keeps both its rows and the game's own navigation untouched.
            if (!page.IsPaged)
            {
                return;
            }

            List<PauseMenuPlayerEntry> visible = new List<PauseMenuPlayerEntry>();
            for (int index = 0; index < active.Count; index++)
            {
                bool show = page.Contains(index);
                // Only rows on the current page stay active, and they are collected in order for
                // relinking.
                active[index].gameObject.SetActive(show);
                if (show)
                {
                    visible.Add(active[index]);
                }
            }

            RelinkNavigation(menu, visible);
        }

        /// <summary>Points the menu buttons right at the first visible row, joins the visible rows
        /// to each other and wraps the first and last; a lone row links to the exit and resume
        /// buttons.</summary>
        static void RelinkNavigation(PauseMenu menu, List<PauseMenuPlayerEntry> visible)
        {
            // With no visible rows the navigation stays as the game set it.
            if (visible.Count == 0)
            {
                return;
            }

            foreach (Button button in menu.allButtons)
            {
                Navigation navigation = button.navigation;
                // Navigation is a struct copy, so it must be assigned back to the button for
                // selectOnRight to take effect.
                navigation.selectOnRight = visible[0].volumeSlider.Slider;
                button.navigation = navigation;
            }

            // Middle rows join each other directly.
            for (int index = 1; index < visible.Count; index++)
            {
                visible[index].SetVerticalNavigationTarget(visible[index - 1], upwards: true);
                visible[index - 1].SetVerticalNavigationTarget(visible[index], upwards: false);
            }

            PauseMenuPlayerEntry first = visible[0];
            PauseMenuPlayerEntry last = visible[visible.Count - 1];

            if (visible.Count == 1)
            {
                // One row links to both neighbours; otherwise neither join would be written.
                first.SetVerticalNavigationTarget(menu.exitGameButton, upwards: true);
                first.SetVerticalNavigationTarget(menu.resumeButton, upwards: false);
                return;
            }

            // With rows A, B and C, the loop above links B up to A, A down to B, C up to B and B
            // down to C. These two lines then wrap C down to A and A up to C.
            last.SetVerticalNavigationTarget(first, upwards: false);
            first.SetVerticalNavigationTarget(last, upwards: true);
        }
    }

    /// <summary>The scoreboard's and the pause menu's paging state, and the logging both share.</summary>
    static class PagingState
    {
        internal static int ScoreboardPage;
        internal static int ScoreboardPageCount = 1;
        internal static string ScoreboardLabel = string.Empty;

        internal static int PausePage;
        internal static int PausePageCount = 1;
        internal static string PauseLabel = string.Empty;

        internal static long LastScoreboardLogged = -1;
        internal static long LastPauseLogged = -1;

        /// <summary>Hides every active row outside the chosen page, by the rows' own indices.</summary>
        internal static void HideOutsidePage(List<ScoreboardEntry> entries, PageWindow page)
        {
            // The index is the row's position in the whole list, inactive rows included, and it is
            // compared with the page window directly.
            for (int index = 0; index < entries.Count; index++)
            {
                ScoreboardEntry entry = entries[index];
                if (entry != null && entry.gameObject.activeSelf && !page.Contains(index))
                {
                    entry.gameObject.SetActive(false);
                }
            }
        }

        /// <summary>Logs once when the player count or page count changes, rather than on every
        /// refresh.</summary>
        internal static void LogChange(string area, string list, int players, int pages, ref long last)
        {
            // Players fill the high 32 bits and pages the low 32, so a change in either alters the
            // key: 20 players on 3 pages give 20 × 2^32 + 3. The starting value of -1 cannot match
            // a key built from a non-negative player count, so the first call always logs.
            long key = ((long)players << 32) | (uint)pages;
            if (key == last)
            {
                return;
            }

            last = key;
            // Each list passes its own last key by reference, so the scoreboard and the pause menu
            // log independently.
            Diag.Info(area, $"{list}: {players} players, {pages} page(s) of {Plugin.RowsPerPage.Value}");
        }
    }

    /// <summary>
    /// Replaces the player cap of 16 inside the compiler-generated lambdas of the match setup
    /// and lobby initialization menus with a live read of the configured maximum.
    /// </summary>
    static class PatchLoadValuesLambda
    {
        internal static void Apply(Harmony harmony)
        {
            // Names are matched by substring, so every lambda whose generated name contains the
            // fragment is patched.
            ApplyTo(harmony, typeof(MatchSetupMenu), "<LoadValues>b__");
            ApplyTo(harmony, typeof(LobbyInitializationMenu), "<LoadSaveDataAndInitialize>b__");
        }

        static void ApplyTo(Harmony harmony, Type owner, string lambdaNamePart)
        {
            // A game patch can rename a compiler-generated lambda without changing behaviour.
            // That must be visible in LogOutput.log instead of aborting the whole mod load.
            var lambdaMethods = owner.GetMethods(
                BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Static)
                .Where(m => m.Name.Contains(lambdaNamePart))
                .ToList();

            // With no match the error is logged and only this owner is skipped; the other owner is
            // still patched.
            if (lambdaMethods.Count == 0)
            {
                Plugin.Log.LogError($"[PatchLoadValuesLambda] No '{lambdaNamePart}*' method found on {owner.Name}. " +
                    "The server-side maxPlayers cap of 16 will not be removed there. " +
                    "The game may have restructured that class since this mod was built.");
                return;
            }

            // Transpiler is private, so it is looked up with non-public binding flags.
            var transpiler = new HarmonyMethod(typeof(PatchLoadValuesLambda)
                .GetMethod(nameof(Transpiler), BindingFlags.NonPublic | BindingFlags.Static));

            foreach (MethodInfo lambdaMethod in lambdaMethods)
            {
                Plugin.Log.LogInfo($"[PatchLoadValuesLambda] Patching: {owner.Name}.{lambdaMethod.Name}");
                harmony.Patch(lambdaMethod, transpiler: transpiler);
            }

            // Harmony runs the transpiler while Patch executes, so PatchedLambdas already records
            // which of this owner's lambdas had a literal replaced. An owner whose lambdas held
            // none gets this error.
            if (!lambdaMethods.Any(method => PatchedLambdas.Contains(method)))
            {
                Plugin.Log.LogError($"[PatchLoadValuesLambda] Ldc_I4_S 16 was not found in any {owner.Name} lambda. " +
                    "The server-side maxPlayers cap of 16 will NOT be removed there.");
            }
        }

        static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions, MethodBase __originalMethod)
        {
            List<CodeInstruction> codes = instructions.ToList();
            int patchCount = 0;

            // Only the first two Ldc_I4_S 16 are replaced; any later ones stay at 16.
            for (int i = 0; i < codes.Count; i++)
            {
                // OperandIs compares the operand by value, so only the literal 16 matches, not
                // other short constants.
                if (codes[i].opcode == OpCodes.Ldc_I4_S && codes[i].OperandIs(16))
                {
                    // The call takes no arguments and leaves its result on the stack where the
                    // constant was pushed. The surrounding instructions stay unchanged, and the
                    // value is read each time the lambda runs.
                    codes[i].opcode = OpCodes.Call;
                    codes[i].operand = typeof(Plugin).GetMethod(nameof(Plugin.GetCustomMaxPlayers));
                    patchCount++;
                    if (patchCount >= 2) break;
                }
            }

            if (patchCount > 0)
            {
                // __originalMethod is the lambda being patched; recording it lets ApplyTo tell
                // which methods changed.
                PatchedLambdas.Add(__originalMethod);
                Plugin.Log.LogInfo(
                    $"[PatchLoadValuesLambda] {__originalMethod.DeclaringType?.Name}.{__originalMethod.Name}: replaced {patchCount} literal(s) of 16 " +
                    $"with a live read of MaxPlayers (currently {Plugin.GetCustomMaxPlayers()}).");
            }

            return codes;
        }

        // Lambdas in which the transpiler replaced at least one literal.
        private static readonly HashSet<MethodBase> PatchedLambdas = new HashSet<MethodBase>();
    }
}
