/*
 * Writes a diagnostic snapshot to the plugin log, with each line prefixed by [Probe]. It covers
 * session and rule state, layer collision pairs, up to three golf balls, up to forty players, and
 * network and Steam socket settings. It also covers the local swing hit box, tee platforms and, on
 * the server, which connections carry the mod's presence marker. WriteAll runs these sections in a
 * fixed order between header and footer lines. Each section runs inside Section, so a failure in
 * one is logged and the rest still write. The console command calls WriteAll with its own reason
 * and tells the user where to look.
 */
using System;
using System.Collections.Generic;
using Mirror;
using UnityEngine;

namespace MorePlayersPlus;

internal static class ProbeCommand
{
    private const string PREFIX = "[Probe] ";
    private const int MAX_BALLS_LISTED = 3;
    /// <summary>
    /// Caps the per-player lines only. The count line before them still reports every known player.
    /// </summary>
    private const int MAX_PLAYERS_LISTED = 40;
    /// <summary>
    /// A shader index at or above this value is tagged (&gt;=16) in the player line.
    /// </summary>
    private const int VANILLA_MAX_PLAYERS = 16;
    /// <summary>
    /// Material property read from a player's renderers to report that player's shader index.
    /// </summary>
    private const string SHADER_INDEX_PROPERTY = "_CameraFadePlayerIndex";

    [CCommand("morePlayersProbe", "Write physics, network and tee facts to LogOutput.log", false, false)]
    private static void Probe()
    {
        WriteAll("console command");
        Debug.Log("[MorePlayersPlus] Probe written to BepInEx/LogOutput.log (search for '[Probe]').");
    }

    internal static void WriteAll(string reason)
    {
        Write("==== MorePlayersPlus probe (" + reason + ") ====");
        Section("session", WriteSession);
        Section("layers", WriteLayers);
        Section("balls", WriteBalls);
        Section("players", WritePlayers);
        Section("network", WriteNetwork);
        Section("steam networking", WriteSteamNetworking);
        Section("swing hit box", WriteSwingHitBox);
        Section("tee platforms", WriteTeePlatforms);
        Section("presence", WritePresence);
        Write("==== end of probe ====");
    }

    /// <summary>
    /// Each section is wrapped on its own, so an exception in one is logged under its name and the
    /// later sections still run.
    /// </summary>
    private static void Section(string name, Action write)
    {
        try
        {
            write();
        }
        catch (Exception ex)
        {
            Diag.Error("Probe", "writing the '" + name + "' section", ex);
        }
    }

    private static void WriteSession()
    {
        Write($"plugin=1.0.2 server={NetworkServer.active} client={NetworkClient.active} " +
              "lobby=" + LobbyKind() + " matchState=" + SafeMatchState() + " players=" + SafePlayerCount() + " " +
              $"lobbyMax={BNetworkManager.MaxPlayers}");

        // The rule is read only when a MatchSetupRules instance exists; otherwise the line prints
        // n/a.
        bool hasRules = MatchSetupRules.HasInstance;
        Write("HitOtherPlayersBalls rule = " +
              (hasRules ? MatchSetupRules.GetValueAsBool(MatchSetupRules.Rule.HitOtherPlayersBalls).ToString() : "n/a"));
    }

    private static void WriteLayers()
    {
        var layers = GameManager.LayerSettings;
        if (layers == null)
        {
            Write("LayerSettings unavailable");
            return;
        }

        // Each pair reports whether Unity physics ignores collisions between the two layers. The
        // same-layer pairs show whether objects on one layer collide with each other.
        WritePair("StationaryBall", layers.StationaryBallLayer, "StationaryBall", layers.StationaryBallLayer);
        WritePair("DynamicBall", layers.DynamicBallLayer, "DynamicBall", layers.DynamicBallLayer);
        WritePair("StationaryBall", layers.StationaryBallLayer, "DynamicBall", layers.DynamicBallLayer);
        WritePair("StationaryBall", layers.StationaryBallLayer, "Player", layers.PlayerLayer);
        WritePair("DynamicBall", layers.DynamicBallLayer, "Player", layers.PlayerLayer);
        WritePair("Player", layers.PlayerLayer, "Player", layers.PlayerLayer);
        WritePair("StationaryBall", layers.StationaryBallLayer, "Hittables", layers.HittablesLayer);
        WritePair("DynamicBall", layers.DynamicBallLayer, "Hittables", layers.HittablesLayer);
    }

    private static void WritePair(string nameA, int layerA, string nameB, int layerB)
    {
        Write($"layers {nameA}({layerA}) x {nameB}({layerB}): ignoreCollision={Physics.GetIgnoreLayerCollision(layerA, layerB)}");
    }

    private static void WriteBalls()
    {
        // FindObjectsSortMode.None skips sorting, so which three balls get listed follows no set
        // order.
        var balls = UnityEngine.Object.FindObjectsByType<GolfBall>(FindObjectsSortMode.None);
        Write($"golf balls in scene: {balls.Length}");

        for (int i = 0; i < balls.Length && i < MAX_BALLS_LISTED; i++)
        {
            var ball = balls[i];
            var body = ball.Rigidbody;
            // GetComponentInChildren searches the ball's own object first, then its children.
            var collider = ball.GetComponentInChildren<Collider>();
            var hittable = ball.GetComponent<Hittable>();
            var predicted = ball.AsEntity.PredictedRigidbody;

            Write($"ball[{i}] layer={LayerName(ball.gameObject.layer)} kinematic={body != null && body.isKinematic} " +
                  "collider=" + (collider != null ? collider.GetType().Name : "none") +
                  " canBeHitBySwingProjectiles=" +
                  (hittable != null ? hittable.ProjectileSettings.CanBeHitBySwingProjectiles.ToString() : "n/a"));

            if (predicted != null)
            {
                Write($"ball[{i}] predicted: mode={predicted.mode} positionCorrectionThreshold={predicted.positionCorrectionThreshold} " +
                      $"snapThreshold={predicted.snapThreshold} ghostVelocityThreshold={predicted.ghostVelocityThreshold}");
            }
        }
    }

    private static void WritePlayers()
    {
        var players = new List<PlayerInfo>();
        // The local player, when present, is listed first as #0, followed by remote players in the
        // order GameManager returns them.
        if (GameManager.LocalPlayerInfo != null)
            players.Add(GameManager.LocalPlayerInfo);
        players.AddRange(GameManager.RemotePlayers);

        Write($"players known to this machine: {players.Count}");
        for (int i = 0; i < players.Count && i < MAX_PLAYERS_LISTED; i++)
            WritePlayer(i, players[i]);
    }

    private static void WritePlayer(int ordinal, PlayerInfo info)
    {
        var movement = info.Movement;
        var body = movement.GetComponent<Rigidbody>();
        int renderers = 0;
        int visible = 0;
        // NaN means not found yet. The first renderer whose shared material has the property sets
        // it, and later renderers are ignored.
        float shaderIndex = float.NaN;

        // Passing true includes inactive children. So renderers is the full count, while visible
        // counts only those some camera currently renders.
        foreach (var renderer in info.GetComponentsInChildren<Renderer>(true))
        {
            renderers++;
            if (renderer.isVisible)
                visible++;

            var material = renderer.sharedMaterial;
            if (float.IsNaN(shaderIndex) && material != null && material.HasProperty(SHADER_INDEX_PROPERTY))
                shaderIndex = material.GetFloat(SHADER_INDEX_PROPERTY);
        }

        string indexText = float.IsNaN(shaderIndex) ? "n/a" : shaderIndex.ToString("0");
        // An index of 16 or 20 gets ' (>=16)', 15 gets nothing, and a missing index prints n/a
        // with no tag.
        string overLimit = !float.IsNaN(shaderIndex) && shaderIndex >= VANILLA_MAX_PLAYERS ? " (>=16)" : string.Empty;

        Write($"player #{ordinal} {(info.isLocalPlayer ? "LOCAL" : "remote")} layer={LayerName(movement.gameObject.layer)} " +
              $"kinematic={body != null && body.isKinematic} uprightEnabled={movement.UprightCollider.enabled} " +
              $"hittableEnabled={movement.HittableCollider.enabled} shaderIndex={indexText}{overLimit} " +
              $"renderers={renderers} visible={visible} " +
              $"canBeHitBySwingProjectiles={info.AsHittable.ProjectileSettings.CanBeHitBySwingProjectiles}");
    }

    private static void WriteNetwork()
    {
        // When NetworkManager.singleton is null, sendRate and maxConnections print n/a. The other
        // values on the line don't depend on it.
        var manager = NetworkManager.singleton;
        Write("network: sendRate=" + (manager != null ? manager.sendRate.ToString() : "n/a") + " " +
              $"serverTickRate={NetworkServer.tickRate} maxConnections={(manager != null ? manager.maxConnections.ToString() : "n/a")} " +
              $"fixedDeltaTime={Time.fixedDeltaTime} solverIterations={Physics.defaultSolverIterations} " +
              $"targetFrameRate={Application.targetFrameRate} vSync={QualitySettings.vSyncCount}");
    }

    private static void WriteSteamNetworking()
    {
        Write($"steam sockets: SendBufferSize={Steamworks.SteamNetworkingUtils.SendBufferSize} " +
              $"SendRateMin={Steamworks.SteamNetworkingUtils.SendRateMin} SendRateMax={Steamworks.SteamNetworkingUtils.SendRateMax} " +
              $"NagleTime={Steamworks.SteamNetworkingUtils.NagleTime} Timeout={Steamworks.SteamNetworkingUtils.Timeout}");
    }

    private static void WriteSwingHitBox()
    {
        Write($"swing hit box size={GameManager.GolfSettings.GetLocalPlayerEffectiveSwingHitBoxSize()} " +
              $"center={GameManager.GolfSettings.GetLocalPlayerEffectiveSwingHitBoxLocalCenter()}");
    }

    private static void WriteTeePlatforms()
    {
        if (!GolfTeeManager.HasInstance)
        {
            Write("no GolfTeeManager in this scene");
            return;
        }

        foreach (var platform in GolfTeeManager.Instance.allTeeingPlaforms)
        {
            var settings = platform.Settings;
            int spots = platform.teeingSpots != null ? platform.teeingSpots.Length : -1;
            // free is read only when a spot array exists; otherwise both spots and free print -1.
            int free = platform.teeingSpots != null ? platform.GetAvailableTeeingSpotCount() : -1;

            Write($"platform {platform.name}: active={platform.IsActive} minPlayers={platform.MinPlayerCount} " +
                  $"pos={platform.transform.position} spots={spots} free={free} (server-only) maxTee={settings.MaxTeeCount} " +
                  $"spacing={settings.DistanceBetweenTees} firstOffset={settings.FirstTeeOffset}");
        }
    }

    private static void WritePresence()
    {
        // Off the server, a single placeholder line replaces the per-connection list.
        if (!NetworkServer.active)
        {
            Write("presence: host-only information (not the server)");
            return;
        }

        foreach (var pair in BNetworkManager.singleton.playerGuidPerConnectionId)
        {
            // Each connection id in the manager's guid table is looked up in PresenceRegistry; a
            // miss prints 'no mod marker'.
            bool hasMod = PresenceRegistry.TryGetVersion(pair.Key, out var version);
            Write($"presence: connection {pair.Key} -> {(hasMod ? "mod " + version : "no mod marker")}");
        }
    }

    /// <summary>
    /// This helper and the next check HasInstance first, so the session line prints n/a rather than
    /// reading CourseManager when no instance exists.
    /// </summary>
    private static string SafeMatchState()
    {
        if (!CourseManager.HasInstance) return "n/a";
        return CourseManager.MatchState.ToString();
    }

    private static string SafePlayerCount()
    {
        if (!CourseManager.HasInstance) return "n/a";
        return CourseManager.CountTotalActivePlayers().ToString();
    }

    private static string LobbyKind()
    {
        // Only whether a lobby exists is used. The lobby's contents are discarded, so any lobby
        // the manager reports prints as 'steam'.
        Steamworks.Data.Lobby lobby = default;
        if (!BNetworkManager.TryGetSteamLobby(ref lobby)) return "none";
        return "steam";
    }

    private static string LayerName(int layer)
    {
        // Formats a layer as name(number); for example, a layer 8 named Player prints as
        // Player(8).
        return $"{LayerMask.LayerToName(layer)}({layer})";
    }

    private static void Write(string message)
    {
        // Every probe line goes to the plugin log at Info level with the prefix the console
        // message tells users to search for.
        Plugin.Log.LogInfo(PREFIX + message);
    }
}
