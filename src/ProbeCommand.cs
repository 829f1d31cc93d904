/*
 * Writes a one-shot diagnostic snapshot of the running game to the BepInEx log. WriteAll prints a
 * header, then runs nine section writers in a fixed order through Section, then prints a closing
 * line. Because each writer runs inside Section, an exception in one is logged and the rest still
 * run. Every line goes through Write, which adds the [Probe] prefix. Each writer guards the
 * singletons it reads, so the probe works in menus, on a client or as host, and the reason text
 * passed to WriteAll shows in the header.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using Mirror;
using UnityEngine;

namespace MorePlayersPlus
{
    /// <summary>
    /// Writes the physics, network and player facts the mod depends on to the BepInEx log,
    /// every line prefixed with [Probe].
    /// </summary>
    internal static class ProbeCommand
    {
        const string PREFIX = "[Probe] ";

        /// <summary>
        /// Only the first few balls found are described; the total count is always written.
        /// </summary>
        const int MAX_BALLS_LISTED = 3;
        /// <summary>Upper bound on the players listed one by one.</summary>
        const int MAX_PLAYERS_LISTED = 40;

        /// <summary>The game's original player cap.</summary>
        const int VANILLA_MAX_PLAYERS = 16;

        /// <summary>
        /// WritePlayer reports the value of this material float property as each player's shader
        /// index.
        /// </summary>
        const string SHADER_INDEX_PROPERTY = "_CameraFadePlayerIndex";

        [CCommand("morePlayersProbe", "Write physics, network and tee facts to LogOutput.log", false, false)]
        static void Probe()
        {
            WriteAll("console command");
            UnityEngine.Debug.Log($"[{MyPluginInfo.PLUGIN_NAME}] Probe written to BepInEx/LogOutput.log (search for '[Probe]').");
        }

        /// <summary>
        /// The header and footer mark one run, so the probe's own lines can be told apart from log
        /// lines written by other code.
        /// </summary>
        internal static void WriteAll(string reason)
        {
            Write($"==== {MyPluginInfo.PLUGIN_NAME} probe ({reason}) ====");

            Section("session", WriteSession);
            Section("layers", WriteLayers);
            Section("balls", WriteBalls);
            Section("players", WritePlayers);
            Section("network", WriteNetwork);
            Section("transport", WriteTransport);
            Section("swing hit box", WriteSwingHitBox);
            Section("tee platforms", WriteTeePlatforms);
            Section("presence", WritePresence);

            Write("==== end of probe ====");
        }

        /// <summary>Runs one writer, and records an exception as a single diagnostic.</summary>
        static void Section(string name, Action write)
        {
            try
            {
                write();
            }
            catch (Exception e)
            {
                Diag.Error("Probe", $"writing the '{name}' section", e);
            }
        }

        // ------------------------------------------------------------------
        // Sections
        // ------------------------------------------------------------------

        static void WriteSession()
        {
            Write($"plugin={MyPluginInfo.PLUGIN_VERSION} server={NetworkServer.active} client={NetworkClient.active} "
                + $"lobby={LobbyKind()} matchState={SafeMatchState()} players={SafePlayerCount()} "
                + $"lobbyMax={BNetworkManager.MaxPlayers}");

            // The rule is read only when a MatchSetupRules instance exists; otherwise n/a is
            // written.
            bool rulesReady = SingletonNetworkBehaviour<MatchSetupRules>.HasInstance;
            Write("HitOtherPlayersBalls rule = "
                + (rulesReady ? MatchSetupRules.GetValueAsBool(MatchSetupRules.Rule.HitOtherPlayersBalls).ToString() : "n/a"));
        }

        static void WriteLayers()
        {
            LayerSettings layers = GameManager.LayerSettings;
            // Without LayerSettings every pair below would throw on the null reference, so the
            // section ends after one line.
            if (layers == null)
            {
                Write("LayerSettings unavailable");
                return;
            }

            // Same-layer pairs are included because ball against ball and player against player
            // are separate entries in Unity's layer collision matrix. ignoreCollision=True means
            // the physics engine skips contacts between the two layers.
            WritePair("StationaryBall", layers.StationaryBallLayer, "StationaryBall", layers.StationaryBallLayer);
            WritePair("DynamicBall", layers.DynamicBallLayer, "DynamicBall", layers.DynamicBallLayer);
            WritePair("StationaryBall", layers.StationaryBallLayer, "DynamicBall", layers.DynamicBallLayer);
            WritePair("StationaryBall", layers.StationaryBallLayer, "Player", layers.PlayerLayer);
            WritePair("DynamicBall", layers.DynamicBallLayer, "Player", layers.PlayerLayer);
            WritePair("Player", layers.PlayerLayer, "Player", layers.PlayerLayer);
            WritePair("StationaryBall", layers.StationaryBallLayer, "Hittables", layers.HittablesLayer);
            WritePair("DynamicBall", layers.DynamicBallLayer, "Hittables", layers.HittablesLayer);
        }

        static void WritePair(string nameA, int layerA, string nameB, int layerB)
        {
            // Unity's layer collision matrix is symmetric, so swapping the two layers gives the
            // same result.
            Write($"layers {nameA}({layerA}) x {nameB}({layerB}): ignoreCollision={Physics.GetIgnoreLayerCollision(layerA, layerB)}");
        }

        static void WriteBalls()
        {
            // FindObjectsSortMode.None returns the balls unsorted, so which ones are described can
            // differ between runs.
            GolfBall[] balls = UnityEngine.Object.FindObjectsByType<GolfBall>(FindObjectsSortMode.None);
            Write($"golf balls in scene: {balls.Length}");

            for (int index = 0; index < balls.Length && index < MAX_BALLS_LISTED; index++)
            {
                GolfBall ball = balls[index];
                Rigidbody body = ball.Rigidbody;
                // The collider can sit on a child object, so the children are searched; its type
                // name shows the shape used.
                Collider collider = ball.GetComponentInChildren<Collider>();
                Hittable hittable = ball.GetComponent<Hittable>();
                BPredictedRigidbody predicted = ball.AsEntity.PredictedRigidbody;

                Write($"ball[{index}] layer={LayerName(ball.gameObject.layer)} kinematic={body != null && body.isKinematic} "
                    + $"collider={(collider != null ? collider.GetType().Name : "none")} "
                    + $"canBeHitBySwingProjectiles={(hittable != null ? hittable.ProjectileSettings.CanBeHitBySwingProjectiles.ToString() : "n/a")}");

                // Prediction details get a second line only for balls that have a
                // BPredictedRigidbody.
                if (predicted != null)
                {
                    Write($"ball[{index}] predicted: {DescribePrediction(predicted)}");
                }
            }
        }

        static string DescribePrediction(BPredictedRigidbody predicted)
        {
            string head = $"suppressCorrections={predicted.suppressCorrections} visualSmoothing={predicted.IsApplyingVisualSmoothing}";
            BPredictedRigidbodySettings settings = predicted.settings;
            // Without settings only the two state flags are reported, so the line is still
            // written.
            if (settings == null)
            {
                return head + " settings=none";
            }

            return head
                + $" positionCorrectionThreshold={settings.PositionCorrectionThreshold}"
                + $" rotationCorrectionThreshold={settings.RotationCorrectionThreshold}"
                + $" smoothingDecayRate={settings.SmoothingDecayRate}"
                + $" reconciliationCollisionDetection={settings.ReconciliationCollisionDetectionMode}";
        }

        static void WritePlayers()
        {
            List<PlayerInfo> players = new List<PlayerInfo>();
            // The local player is added first, so player #0 is this machine's own player whenever
            // one exists. The ordinal is a position in this list, not a network id.
            if (GameManager.LocalPlayerInfo != null)
            {
                players.Add(GameManager.LocalPlayerInfo);
            }
            players.AddRange(GameManager.RemotePlayers);

            Write($"players known to this machine: {players.Count}");

            // Both the list length and MAX_PLAYERS_LISTED bound the loop, so at most 40 player
            // lines follow the count.
            for (int slot = 0; slot < players.Count && slot < MAX_PLAYERS_LISTED; slot++)
            {
                WritePlayer(slot, players[slot]);
            }
        }

        static void WritePlayer(int ordinal, PlayerInfo info)
        {
            PlayerMovement movement = info.Movement;
            Rigidbody body = movement.GetComponent<Rigidbody>();

            int renderers = 0;
            int visibleRenderers = 0;
            // NaN means no renderer with the property has been seen yet. The first material that
            // has the property sets the value, and later ones are ignored.
            float shaderIndex = float.NaN;

            // Passing true also includes renderers on inactive children, so renderers can exceed
            // visible even for a player in view. isVisible is true while any camera renders the
            // renderer.
            foreach (Renderer renderer in info.GetComponentsInChildren<Renderer>(true))
            {
                renderers++;
                if (renderer.isVisible)
                {
                    visibleRenderers++;
                }

                Material material = renderer.sharedMaterial;
                if (float.IsNaN(shaderIndex) && material != null && material.HasProperty(SHADER_INDEX_PROPERTY))
                {
                    shaderIndex = material.GetFloat(SHADER_INDEX_PROPERTY);
                }
            }

            string indexText = float.IsNaN(shaderIndex) ? "n/a" : shaderIndex.ToString("0");
            // The note marks an index at or past the original cap. A value of 17 prints
            // "shaderIndex=17 (>=16)", 15 prints no note, and a missing property prints n/a.
            string overflowNote = (!float.IsNaN(shaderIndex) && shaderIndex >= VANILLA_MAX_PLAYERS)
                ? $" (>={VANILLA_MAX_PLAYERS})"
                : string.Empty;
            Write($"player #{ordinal} {(info.isLocalPlayer ? "LOCAL" : "remote")} "
                + $"layer={LayerName(movement.gameObject.layer)} "
                + $"kinematic={body != null && body.isKinematic} "
                + $"uprightEnabled={movement.UprightCollider.enabled} "
                + $"hittableEnabled={movement.HittableCollider.enabled} "
                + $"shaderIndex={indexText}{overflowNote} "
                + $"renderers={renderers} visible={visibleRenderers} "
                + $"canBeHitBySwingProjectiles={info.AsHittable.ProjectileSettings.CanBeHitBySwingProjectiles}");
        }

        static void WriteNetwork()
        {
            NetworkManager manager = NetworkManager.singleton;
            // The manager can be absent, so its two fields fall back to n/a, while the static
            // network, physics and frame settings are always written.
            Write("network: "
                + $"sendRate={(manager != null ? manager.sendRate.ToString() : "n/a")} "
                + $"serverTickRate={NetworkServer.tickRate} maxConnections={(manager != null ? manager.maxConnections.ToString() : "n/a")} "
                + $"fixedDeltaTime={Time.fixedDeltaTime} solverIterations={Physics.defaultSolverIterations} "
                + $"targetFrameRate={Application.targetFrameRate} vSync={QualitySettings.vSyncCount}");
        }

        static void WriteTransport()
        {
            Transport transport = Transport.active;
            if (transport == null)
            {
                Write("transport: none active");
                return;
            }

            List<string> values = new List<string>();
            foreach (string name in TRANSPORT_SETTING_NAMES)
            {
                // A name that this transport lacks, or whose value is null, is left out, so one
                // list of names serves any transport type.
                object value = ReadMember(transport, name);
                if (value != null)
                {
                    values.Add($"{name}={value}");
                }
            }

            Write("transport: " + transport.GetType().Name + " " + string.Join(" ", values.ToArray()));
        }

        /// <summary>Reads a field or property by name, returning null when it is not there.</summary>
        static object ReadMember(object target, string name)
        {
            // Only the runtime type is searched, covering public and non-public instance members.
            // A field wins over a property with the same name.
            Type type = target.GetType();

            FieldInfo field = type.GetField(name,
                BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
            if (field != null)
            {
                return field.GetValue(target);
            }

            PropertyInfo property = type.GetProperty(name,
                BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
            // Indexers and write-only properties are skipped because they cannot be read without
            // arguments.
            if (property != null && property.CanRead && property.GetIndexParameters().Length == 0)
            {
                return property.GetValue(target, null);
            }

            return null;
        }

        static readonly string[] TRANSPORT_SETTING_NAMES =
        {
            "SendBufferSize", "RecvBufferSize", "SendWindowSize", "ReceiveWindowSize",
            "Interval", "Timeout", "MaxRetransmit",
            "ReliableMaxMessageSize", "UnreliableMaxMessageSize",
            "NoDelay", "FastResend"
        };

        static void WriteSwingHitBox()
        {
            // These are the local player's effective values, so the line describes this machine's
            // player only.
            Write($"swing hit box size={GameManager.GolfSettings.GetLocalPlayerEffectiveSwingHitBoxSize()} "
                + $"center={GameManager.GolfSettings.GetLocalPlayerEffectiveSwingHitBoxLocalCenter()}");
        }

        static void WriteTeePlatforms()
        {
            if (!GolfTeeManager.HasInstance)
            {
                Write("no GolfTeeManager in this scene");
                return;
            }

            foreach (GolfTeeingPlatform platform in GolfTeeManager.Instance.allTeeingPlaforms)
            {
                TeeingPlatformSettings settings = platform.Settings;
                // A value of -1 for spots or free means the platform has no teeingSpots array,
                // which tells that case apart from a platform with zero spots.
                int spots = platform.teeingSpots != null ? platform.teeingSpots.Length : -1;
                // The free spot count is only meaningful on the server.
                int freeSpots = platform.teeingSpots != null ? platform.GetAvailableTeeingSpotCount() : -1;

                Write($"platform {platform.name}: active={platform.IsActive} minPlayers={platform.MinPlayerCount} "
                    + $"pos={platform.transform.position} spots={spots} free={freeSpots} (server-only) "
                    + $"maxTee={settings.MaxTeeCount} "
                    + $"spacing={settings.DistanceBetweenTees} firstOffset={settings.FirstTeeOffset}");
            }
        }

        static void WritePresence()
        {
            if (!NetworkServer.active)
            {
                Write("presence: host-only information (not the server)");
                return;
            }

            // Each connection id that the network manager maps to a player guid is looked up in
            // PresenceRegistry. Connections with no recorded version print "no mod marker".
            IDictionary<int, ulong> connections = BNetworkManager.singleton.playerGuidPerConnectionId;
            foreach (KeyValuePair<int, ulong> entry in connections)
            {
                bool sent = PresenceRegistry.TryGetVersion(entry.Key, out string version);
                Write($"presence: connection {entry.Key} -> {(sent ? "mod " + version : "no mod marker")}");
            }
        }

        // ------------------------------------------------------------------
        // Small helpers
        // ------------------------------------------------------------------

        static string SafeMatchState()
        {
            // Without a CourseManager the text n/a replaces the value, so reading it cannot throw.
            return CourseManager.HasInstance ? CourseManager.MatchState.ToString() : "n/a";
        }

        static string SafePlayerCount()
        {
            return CourseManager.HasInstance ? CourseManager.CountTotalActivePlayers().ToString() : "n/a";
        }

        /// <summary>Which lobby this machine is actually in.</summary>
        static string LobbyKind()
        {
            // Only an Epic Online Services lobby is recognised and shown as member count over
            // maximum; a null or invalid lobby reports none.
            BEosLobby eos = BEosLobbyManager.CurrentLobby;
            if (eos != null && eos.IsValid())
            {
                return $"eos({eos.MemberCount}/{eos.MaxMembers})";
            }
            return "none";
        }

        static string LayerName(int layer)
        {
            // Both the layer's name and its number are written, so an unnamed layer can still be
            // identified.
            return $"{LayerMask.LayerToName(layer)}({layer})";
        }

        static void Write(string message)
        {
            Plugin.Log.LogInfo(PREFIX + message);
        }
    }
}
