using System;

namespace MorePlayersPlus
{
    /// <summary>
    /// One place for the match-size ceiling the game actually enforces.
    /// </summary>
    internal static class TeamCap
    {
        /// <summary>Vanilla's team cap, host included.</summary>
        internal const int VANILLA_TEAM_CAP = 15;

        internal static int Resolve(int maxPlayers)
        {
            // Never below the vanilla cap, so a smaller configured maximum cannot shrink matches
            // below what the game already allows.
            return Math.Max(VANILLA_TEAM_CAP, maxPlayers);
        }
    }
}
