namespace MorePlayersPlus
{
    using UnityEngine;

    /// <summary>
    /// Steam lobbies can store a small amount of data per member. Each player who has this
    /// mod writes their version into their own member data, and the host reads it for the
    /// other members. Vanilla players never read it, so it changes nothing for them, and
    /// a player with no entry is treated as being on vanilla.
    /// </summary>
    internal static class PresenceRegistry
    {
        // Deliberately short: this is sent to Steam for every member of every lobby.
        internal const string MEMBER_DATA_KEY = "mpp";

        internal static bool HasMod(int connectionId)
        {
            return TryGetVersion(connectionId, out _);
        }

        /// <summary>The version that player announced, or null if they are on vanilla.</summary>
        internal static bool TryGetVersion(int connectionId, out string version)
        {
            version = null;
            // A connection counts as "has the mod" when its player GUID has the mod's
            // member-data entry in the Steam lobby. Without a Steam lobby the answer is false.
            Steamworks.Data.Lobby lobby = default;
            // A connection with no known player GUID, or a game with no Steam lobby, counts as
            // vanilla.
            if (BNetworkManager.singleton == null
                || !BNetworkManager.singleton.playerGuidPerConnectionId.TryGetValue(connectionId, out ulong guid)
                || !BNetworkManager.TryGetSteamLobby(ref lobby))
            {
                return false;
            }

            foreach (Steamworks.Friend member in lobby.Members)
            {
                if (member.Id.Value != guid)
                {
                    continue;
                }
                string stored = lobby.GetMemberData(member, MEMBER_DATA_KEY);
                // An empty stored value is treated the same as a missing one, so an empty string
                // never counts as a version.
                version = string.IsNullOrEmpty(stored) ? null : stored;
                return version != null;
            }
            return false;
        }
    }

    /// <summary>
    /// Publishes this player's mod version into their own Steam lobby member data. Runs
    /// on every machine that has the mod, host and joiners alike. Nothing changes for a
    /// player without the mod.
    /// </summary>
    internal sealed class PresencePublisher : MonoBehaviour
    {
        private const float CHECK_INTERVAL_SECONDS = 2f;

        private ulong lastPublishedLobbyId;
        private float nextCheckTime;

        private void Update()
        {
            // Publishing is idempotent and the data goes away with the lobby, so a slow
            // poll is enough; there is no need to hook lobby events.
            if (Time.unscaledTime < nextCheckTime)
            {
                return;
            }
            // The next check is scheduled before Publish runs, so a throwing Publish is retried
            // only every 2 seconds, not every frame.
            nextCheckTime = Time.unscaledTime + CHECK_INTERVAL_SECONDS;

            try
            {
                Publish();
            }
            catch (System.Exception ex)
            {
                Diag.Error("Presence", "publishing the mod marker to the Steam lobby", ex);
            }
        }

        private void Publish()
        {
            if (!Plugin.PublishPresence.Value)
            {
                return;
            }
            // Steam lobby data only: no lobby (LAN / direct connect) publishes nothing.
            Steamworks.Data.Lobby lobby = default;
            if (!BNetworkManager.TryGetSteamLobby(ref lobby))
            {
                // Forgetting the lobby when there is none makes rejoining the same lobby publish again.
                lastPublishedLobbyId = 0;
                return;
            }
            if (lobby.Id.Value == lastPublishedLobbyId)
            {
                return;
            }

            // Write our version for ourself. Anyone without the mod ignores it.
            lobby.SetMemberData(PresenceRegistry.MEMBER_DATA_KEY, Plugin.VERSION);
            // The id is recorded only after SetMemberData returns; if it throws, the error is
            // caught and logged, and the next poll tries again.
            lastPublishedLobbyId = lobby.Id.Value;
            Diag.Info("Presence", $"Published mod marker ({Plugin.VERSION}) to Steam lobby {lobby.Id.Value}.");
        }
    }
}
