/*
 * Runs as a component on the persistent object, polling every two seconds of unscaled time, so it
 * keeps working while the game is paused or time is scaled. Each check writes the marker at most
 * once, and only when the current lobby has no operation in progress and is not the lobby last
 * written to.
 */
using System;
using Epic.OnlineServices.Lobby;
using UnityEngine;

namespace MorePlayersPlus;

//Stores this mod's version in the local player's own lobby member data,
//once per lobby, so a host with the mod can tell who has it
internal sealed class PresencePublisher : MonoBehaviour
{
    private const float CHECK_INTERVAL_SECONDS = 2f;

    private string lastPublishedLobbyId;
    private float nextCheckTime;

    private void Update()
    {
        if (Time.unscaledTime < nextCheckTime)
            return;

        nextCheckTime = Time.unscaledTime + CHECK_INTERVAL_SECONDS;
        // Errors are logged and swallowed, so the next interval tries again.
        try
        {
            Publish();
        }
        catch (Exception ex)
        {
            Diag.Error("Presence", "publishing the mod marker to the Epic lobby", ex);
        }
    }

    private void Publish()
    {
        if (!Plugin.PublishPresence.Value)
            return;

        var lobby = BEosLobbyManager.CurrentLobby;
        if (lobby == null || !lobby.IsValid())
        {
            // Forgetting the lobby when none is valid makes rejoining the same lobby publish
            // again.
            lastPublishedLobbyId = null;
            return;
        }

        //Wait until the lobby has no operation in progress
        if (lobby.ProcessStatus != default(BEosLobby.OngoingProcessStatus) || lobby.Id == lastPublishedLobbyId)
            return;

        lobby.SetOwnMemberAttribute(new BEosAttribute(PresenceRegistry.MEMBER_ATTRIBUTE_KEY, Plugin.VERSION, LobbyAttributeVisibility.Public));
        lastPublishedLobbyId = lobby.Id;
        Diag.Info("Presence", "Published mod marker (" + Plugin.VERSION + ") to Epic lobby " + lobby.Id + ".");
    }
}
