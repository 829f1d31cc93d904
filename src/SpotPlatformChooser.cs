using System.Collections.Generic;

namespace MorePlayersPlus
{
    /// <summary>
    /// Decides how the spot list is divided over the platforms.
    /// Pure, so the host and every client can be proven to land on the same platform
    /// from the numbers alone.
    /// </summary>
    internal static class SpotPlatformChooser
    {
        /// <summary>
        /// The usable platform with the lowest tier; between equal tiers the one with fewer extras
        /// added wins, and a full tie keeps the earlier platform. Returns -1 when no platform is
        /// usable.
        /// </summary>
        internal static int Choose(IReadOnlyList<(bool Usable, SpotTier Tier, int AddedSoFar)> platforms)
        {
            int chosen = -1;
            for (int i = 0; i < platforms.Count; i++)
            {
                if (!platforms[i].Usable)
                {
                    continue;
                }

                // The first usable platform is taken unconditionally so there is always a current
                // one to compare against.
                bool unset = chosen < 0;
                // IsBetter is strict, so equal tier and extras added never replace the earlier
                // platform; that keeps the result the same on every machine.
                if (unset || IsBetter(
                        candidate: platforms[i], current: platforms[chosen]))
                {
                    chosen = i;
                }
            }

            return chosen;
        }

        private static bool IsBetter(
            (bool Usable, SpotTier Tier, int AddedSoFar) candidate,
            (bool Usable, SpotTier Tier, int AddedSoFar) current)
        {
            if (candidate.Tier != current.Tier)
            {
                // A lower tier wins regardless of how many extras either platform has had added.
                return candidate.Tier < current.Tier;
            }

            return candidate.AddedSoFar < current.AddedSoFar;
        }
    }
}
