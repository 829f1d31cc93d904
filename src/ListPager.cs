/*
 * Turns the pages of the HUD scoreboard or of the pause menu's player list, and draws a centred
 * hint near the bottom of the screen. Update reads at most one step per frame from the wheel and
 * keys. TurnPage moves the page index kept in PagingState within its page count, then asks that
 * list to redraw. OnGUI draws the hint text returned by GetLabel. TurnPage and GetLabel test the
 * same conditions in the same order, so the hint names the list that a page turn would move.
 */
using System;
using MorePlayersPlus.Patches;
using UnityEngine;
using UnityEngine.InputSystem;

namespace MorePlayersPlus
{
    /// <summary>
    /// Page turns for lists that outgrow the screen — the HUD scoreboard and the
    /// pause menu's player list.
    ///
    /// <para>
    /// The mouse wheel and the Page Up/Page Down keys turn pages.
    /// </para>
    /// </summary>
    internal sealed class ListPager : MonoBehaviour
    {
        /// <summary>
        /// Wheel readings within ±0.1 count as no scroll, so tiny wheel values never turn a page.
        /// </summary>
        private const float SCROLL_THRESHOLD = 0.1f;
        private const int FONT_SIZE = 15;
        private const float LABEL_WIDTH = 520f;
        private const float LABEL_HEIGHT = 28f;
        /// <summary>
        /// The label's top edge sits 54 px above the screen bottom, leaving 26 px below its 28 px
        /// height.
        /// </summary>
        private const float LABEL_BOTTOM_MARGIN = 54f;
        private const float SHADOW_OFFSET = 1f;
        private const string HINT = "   (mouse wheel / PageUp / PageDown)";

        private GUIStyle textStyle;
        private GUIStyle shadowStyle;

        private void Update()
        {
            try
            {
                int delta = ReadPageDelta();
                if (delta == 0)
                {
                    return;
                }

                TurnPage(delta);
            }
            catch (Exception exception)
            {
                Diag.Error("Lists", "reading page-turn input", exception);
            }
        }

        /// <summary>Flips through whichever paginated list is open; the scoreboard wins over the pause menu.</summary>
        private static void TurnPage(int delta)
        {
            if (Scoreboard.IsVisible &&
                Plugin.PaginateScoreboard.Value &&
                PagingState.ScoreboardPageCount > 1)
            {
                // Clamped to the valid pages: from page 0 a -1 stays at 0, and with 3 pages a +1
                // on page 2 stays at 2.
                PagingState.ScoreboardPage =
                    Mathf.Clamp(
                        value: PagingState.ScoreboardPage + delta,
                        min: 0,
                        max: PagingState.ScoreboardPageCount - 1);
                Scoreboard.Instance.MarkDirty();
                // Returning here means one input moves only the scoreboard, even while the pause
                // menu is also open.
                return;
            }

            if (PauseMenu.HasInstance &&
                PauseMenu.IsPaused &&
                Plugin.PaginatePauseMenu.Value &&
                PagingState.PausePageCount > 1)
            {
                PagingState.PausePage =
                    Mathf.Clamp(
                        value: PagingState.PausePage + delta,
                        min: 0,
                        max: PagingState.PausePageCount - 1);
                PauseMenu.Instance.UpdatePlayerEntries();
            }
        }

        private void OnGUI()
        {
            try
            {
                string label = GetLabel();
                if (label == null)
                {
                    return;
                }

                EnsureStyles();
                // Centred horizontally; on a 1920 px wide screen the label starts at x = 700.
                float x = (Screen.width - LABEL_WIDTH) / 2f;
                float y = Screen.height - LABEL_BOTTOM_MARGIN;
                // The black copy is drawn first, offset 1 px down and right, so the white text
                // lands on top of its shadow.
                GUI.Label(new Rect(x + SHADOW_OFFSET, y + SHADOW_OFFSET, LABEL_WIDTH, LABEL_HEIGHT),
                    label, shadowStyle);
                GUI.Label(new Rect(x, y, LABEL_WIDTH, LABEL_HEIGHT), label, textStyle);
            }
            catch (Exception exception)
            {
                Diag.Error("Lists", "drawing the page hint", exception);
            }
        }

        /// <summary>Which list is on screen — the HUD scoreboard wins over the pause menu.</summary>
        private static string GetLabel()
        {
            if (Scoreboard.IsVisible &&
                Plugin.PaginateScoreboard.Value &&
                PagingState.ScoreboardPageCount > 1)
            {
                // Page indices are zero-based but shown one-based; index 1 of 3 pages reads "page
                // 2/3".
                return $"Players {PagingState.ScoreboardLabel}" +
                       $"  -  page {PagingState.ScoreboardPage + 1}/" +
                       $"{PagingState.ScoreboardPageCount}{HINT}";
            }

            if (PauseMenu.HasInstance &&
                PauseMenu.IsPaused &&
                Plugin.PaginatePauseMenu.Value &&
                PagingState.PausePageCount > 1)
            {
                return $"Players {PagingState.PauseLabel}" +
                       $"  -  page {PagingState.PausePage + 1}/" +
                       $"{PagingState.PausePageCount}{HINT}";
            }

            // Null makes OnGUI draw nothing, including when a list fits on one page.
            return null;
        }

        /// <summary>-1 pages back, +1 pages forward, summed over mouse and keys.</summary>
        private static int ReadPageDelta()
        {
            int delta = 0;

            Mouse mouse = Mouse.current;
            if (mouse != null)
            {
                // Positive y means scrolling up, which pages back; scrolling down pages forward.
                float scroll = mouse.scroll.ReadValue().y;
                if (scroll > SCROLL_THRESHOLD)
                {
                    delta -= 1;
                }
                else if (scroll < -SCROLL_THRESHOLD)
                {
                    delta += 1;
                }
            }

            Keyboard keyboard = Keyboard.current;
            if (keyboard != null)
            {
                if (keyboard.pageDownKey.wasPressedThisFrame)
                {
                    delta += 1;
                }

                if (keyboard.pageUpKey.wasPressedThisFrame)
                {
                    delta -= 1;
                }
            }

            // Wheel and keys are summed, then clamped. Wheel down plus PageDown in one frame still
            // moves one page, and wheel up plus PageDown cancel out.
            return Mathf.Clamp(delta, -1, 1);
        }

        private void EnsureStyles()
        {
            // Built lazily inside OnGUI because GUI.skin is only usable during GUI calls; later
            // calls reuse the styles.
            if (textStyle != null)
            {
                return;
            }

            textStyle = new GUIStyle(GUI.skin.label)
            {
                fontSize = FONT_SIZE,
                fontStyle = FontStyle.Bold,
                alignment = TextAnchor.MiddleCenter
            };
            textStyle.normal.textColor = Color.white;
            // Copying the text style keeps the size and alignment identical, so the two labels
            // differ only in colour.
            shadowStyle = new GUIStyle(textStyle);
            shadowStyle.normal.textColor = Color.black;
        }
    }
}
