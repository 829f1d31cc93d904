/*
 * Answers, on the server, whether the player behind a Mirror connection has published the mod
 * marker, by mapping the connection to an Epic product user ID and reading that member's attribute
 * in the current lobby.
 */
using Epic.OnlineServices;
using Mirror;

namespace MorePlayersPlus;

//Reads the mod marker that other players publish in their Epic lobby member data
internal static class PresenceRegistry
{
    /// <summary>
    /// Must match the key PresencePublisher writes.
    /// </summary>
    internal const string MEMBER_ATTRIBUTE_KEY = "MPP";

    internal static bool HasMod(int connectionId)
    {
        return TryGetVersion(connectionId, out _);
    }

    internal static bool TryGetVersion(int connectionId, out string version)
    {
        version = null;
        var lobby = BEosLobbyManager.CurrentLobby;

        // Any broken link in the chain (no network manager, no valid lobby, unknown connection, no
        // product user ID, member or attribute) means false.
        if (BNetworkManager.singleton == null
            || lobby == null
            || !lobby.IsValid()
            || !NetworkServer.connections.TryGetValue(connectionId, out var connection)
            || !BNetworkManager.singleton.ServerTryGetEosPlayerProductUserId(connection, out ProductUserId productUserId)
            || !lobby.Members.TryGetValue(productUserId, out var member)
            || !member.Attributes.TryGetValue(MEMBER_ATTRIBUTE_KEY, out var attribute))
        {
            return false;
        }

        // An empty value counts as not having the mod.
        version = string.IsNullOrEmpty(attribute.StringValue) ? null : attribute.StringValue;
        return version != null;
    }
}
