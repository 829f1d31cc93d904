using HarmonyLib;
using UnityEngine;
using TMPro;

namespace MorePlayersPlus.Patches;

/// <summary>
/// While MaxPlayers > 32, rewrite the slider's recommendation label in the lobby setup menu
/// with a stability warning, and restore the original label otherwise. Runs after
/// MatchSetupMenu.OnMaxPlayersSliderValueChange.
/// </summary>
[HarmonyPatch(typeof(MatchSetupMenu), nameof(MatchSetupMenu.OnMaxPlayersSliderValueChange))]
internal static class PatchWarningUI
{
    private const int WARNING_THRESHOLD = 32;
    private const string WARNING_TEXT = "Warning: More than 32 players may cause serious instability.";

    private static string? _originalText;

    /// <summary>
    /// Postfix so the stock slider handler runs first.
    /// </summary>
    private static void Postfix(MatchSetupMenu __instance)
    {
        GameObject? recommendation = __instance.playerCountRecommendation;
        if (recommendation == null)
        {
            return;
        }

        // includeInactive finds the label even while its object is hidden.
        TMP_Text? label = recommendation.GetComponentInChildren<TMP_Text>(includeInactive: true);
        if (label == null)
        {
            return;
        }

        // Captured once, on the first call that finds the label, before any warning is written;
        // later calls never overwrite it, so restoring shows the stock text.
        _originalText ??= label.text;

        // Strictly greater: a slider at exactly 32 shows the original label.
        if (__instance.maxPlayersSlider.value > WARNING_THRESHOLD)
        {
            label.text = WARNING_TEXT;
        }
        else if (_originalText != null)
        {
            label.text = _originalText;
        }
    }
}
