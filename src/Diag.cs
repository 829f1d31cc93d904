using System;
using System.Collections.Generic;

namespace MorePlayersPlus
{
    /// <summary>
    /// Every internal failure in this plugin goes through here, into the same BepInEx log
    /// the user shares — with what failed, what happens about it, and where. Keeping that
    /// in one place keeps the wording uniform across the log lines.
    /// </summary>
    internal static class Diag
    {
        /// <summary>
        /// Counts are never reset, so throttling runs across the whole session, not per match.
        /// </summary>
        private static readonly Dictionary<string, int> ErrorCounts = new Dictionary<string, int>();

        internal static void Info(string area, string message)
        {
            Plugin.Log.LogInfo($"[{area}] {message}");
        }

        internal static void Warn(string area, string message)
        {
            Plugin.Log.LogWarning($"[{area}] {message}");
        }

        /// <summary>
        /// <paramref name="context"/> says what was being done when the failure happened.
        /// Repeats are counted per area and only sampled in <see cref="LogThrottle"/> — see there.
        /// </summary>
        internal static void Error(string area, string context, Exception exception)
        {
            // A missing area yields 0, so its first error becomes occurrence 1.
            ErrorCounts.TryGetValue(area, out int occurrence);
            occurrence++;
            // The count is stored before the throttle check, so skipped repeats still advance the
            // numbering shown in the log.
            ErrorCounts[area] = occurrence;

            if (!LogThrottle.ShouldLog(occurrence))
            {
                return;
            }

            // The occurrence number is printed so a reader can tell how many repeats were skipped
            // between logged lines.
            Plugin.Log.LogError(
                $"[{area}] ERROR (occurrence {occurrence}). Context: {context}. " +
                $"Cause: {exception.GetType().Name}: {exception.Message}. " +
                "Resolution: this feature was skipped for this call and the game was left unchanged; " +
                $"please send this log.{Environment.NewLine}{exception.StackTrace}");
        }
    }
}
