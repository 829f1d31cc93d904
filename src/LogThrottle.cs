namespace MorePlayersPlus
{
    /// <summary>
    /// Which occurrences of a recurring error are actually written to the log.
    /// Error lines carry a stack trace, so a handler that runs every frame would otherwise
    /// turn one bug into a huge log.
    /// </summary>
    internal static class LogThrottle
    {
        private const int ALWAYS_LOG_FIRST = 3;
        private const int THEN_EVERY = 200;

        /// <summary>
        /// First <see cref="ALWAYS_LOG_FIRST"/> occurrences are always kept, so a one‑off
        /// failure is never lost; after that only each <see cref="THEN_EVERY"/>‑th repeat is
        /// kept, which makes a frame loop self‑evident while keeping the file bounded.
        /// </summary>
        internal static bool ShouldLog(int occurrence)
        {
            // Counts start at 1, so zero or a negative count means nothing was recorded and is
            // never logged.
            if (occurrence <= 0)
            {
                return false;
            }

            // Example: occurrences 1, 2, 3, 203, 403 are logged; 4 through 202 are not.
            return occurrence <= ALWAYS_LOG_FIRST
                || (occurrence - ALWAYS_LOG_FIRST) % THEN_EVERY == 0;
        }
    }
}
