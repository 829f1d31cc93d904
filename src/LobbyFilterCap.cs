namespace MorePlayersPlus;

/// <summary>
/// The player count the lobby browser's advanced filter matches against.
/// </summary>
internal static class LobbyFilterCap
{
    /// <summary>The "9-16" option's maximum.</summary>
    private const int LARGEST_VANILLA_OPTION = 16;
    /// <summary>Epic's lobby cap.</summary>
    private const int EPIC_MAX_PLAYERS = 64;

    /// <summary>
    /// With the setting on, the "9-16" option also matches lobbies of up to 64 players; the
    /// smaller options, or the setting off, keep the count unchanged.
    /// </summary>
    internal static int Resolve(int maxPlayerCount, bool showLargeLobbies) =>
        showLargeLobbies && maxPlayerCount == LARGEST_VANILLA_OPTION ? EPIC_MAX_PLAYERS : maxPlayerCount;
}
