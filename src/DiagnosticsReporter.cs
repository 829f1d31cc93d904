/*
 * Logs diagnostics from a Unity component. Start writes a one-time session header covering the
 * machine, game, config and loaded BepInEx plugins. Each Update adds to the frame counters, logs
 * slow frames, logs a match line when the hole, player count or state changes, and every 30 s may
 * log a performance line. Update fills the frame counters and LogPerformanceIfDue reads and resets
 * them. Each entry point catches its own exceptions and reports them through Diag.Error, so a
 * failure skips the rest of that call only.
 */
using System;
using System.Collections.Generic;
using BepInEx;
using BepInEx.Bootstrap;
using Mirror;
using UnityEngine;

namespace MorePlayersPlus
{
    /// <summary>
    /// Writes the facts a bug report cannot be guessed from into the same log the user
    /// already shares: machine, config, installed plugins, the match numbers at every
    /// change and, from 17 players on, the frame time every 30 s.
    /// </summary>
    internal sealed class DiagnosticsReporter : MonoBehaviour
    {
        private const float PERF_INTERVAL_SECONDS = 30f;
        private const int PERF_MIN_PLAYERS = 17;
        /// <summary>
        /// A frame of 250 ms or more counts as slow; a 0.3 s frame is logged as "slow frame 300
        /// ms".
        /// </summary>
        private const float SLOW_FRAME_SECONDS = 0.25f;
        /// <summary>
        /// Limits slow-frame lines for this component's lifetime; slowFrameLines is never reset, so
        /// after 25 lines later stalls go unlogged.
        /// </summary>
        private const int MAX_SLOW_FRAME_LINES = 25;
        private const float MS_PER_SECOND = 1000f;
        private const float BYTES_PER_MEGABYTE = 1048576f;
        /// <summary>
        /// Compared with the text of CourseManager.MatchState, so it must match that text exactly.
        /// </summary>
        private const string TEE_OFF_STATE = "TeeOff";

        private int frames;
        private float frameSecondsTotal;
        private float frameSecondsMax;
        private float nextPerfTime;
        /// <summary>
        /// lastHole, lastPlayers and lastState start at sentinels, so the first frame with a course
        /// normally counts as a change and logs a match line.
        /// </summary>
        private int lastHole = int.MinValue;
        private int lastPlayers = -1;
        private string lastState = string.Empty;
        private int slowFrameLines;
        /// <summary>
        /// Set once the automatic probe has run and never cleared, so there is at most one
        /// automatic probe per component lifetime.
        /// </summary>
        private bool autoProbed;

        private void Start()
        {
            try
            {
                LogSession();
                // If LogSession throws, this line is skipped and nextPerfTime stays 0. The first
                // check then fires on the first frame and only resets the counters, unless 17 or
                // more players are already present.
                nextPerfTime = Time.unscaledTime + PERF_INTERVAL_SECONDS;
            }
            catch (Exception exception)
            {
                Diag.Error("Session", "writing the session header", exception);
            }
        }

        private void Update()
        {
            try
            {
                // Unscaled time, so pausing or a changed time scale does not distort the frame
                // times.
                float deltaSeconds = Time.unscaledDeltaTime;
                frames++;
                frameSecondsTotal += deltaSeconds;
                frameSecondsMax = Mathf.Max(frameSecondsMax, deltaSeconds);

                // LogPerformanceIfDue runs last because it may log and then reset the counters
                // updated above. An exception in any step skips the steps after it for this frame.
                LogSlowFrame(deltaSeconds);
                TrackMatch();
                LogPerformanceIfDue();
            }
            catch (Exception exception)
            {
                Diag.Error("Diagnostics", "per-frame diagnostics", exception);
            }
        }

        private static void LogSession()
        {
            Diag.Info("Session",
                $"MorePlayersPlus {Plugin.VERSION} | game {Application.version} | " +
                $"Unity {Application.unityVersion} | {SystemInfo.operatingSystem}");
            Diag.Info("Session",
                $"CPU {SystemInfo.processorType} x{SystemInfo.processorCount} | " +
                $"GPU {SystemInfo.graphicsDeviceName} {SystemInfo.graphicsMemorySize} MB | " +
                $"RAM {SystemInfo.systemMemorySize} MB | " +
                $"{Screen.width}x{Screen.height} | " +
                $"quality {QualitySettings.names[QualitySettings.GetQualityLevel()]}");
            Diag.Info("Session",
                $"config: MaxPlayers={Plugin.MaxPlayersConfig.Value} " +
                $"ExtraSpotSpacing={Plugin.ExtraSpotSpacing.Value} " +
                $"MaxSideSpotDistance={Plugin.MaxSideSpotDistance.Value} " +
                $"RequireClearLineOfFire={Plugin.RequireClearLineOfFire.Value} " +
                $"AllowElevatedRearSpots={Plugin.AllowElevatedRearSpots.Value} " +
                $"InBetweenSpots={Plugin.InBetweenSpots.Value} SqueezeLevels={Plugin.SqueezeLevels.Value} " +
                $"MinSpotGap={Plugin.MinSpotGap.Value} " +
                $"PaginateScoreboard={Plugin.PaginateScoreboard.Value} " +
                $"PaginatePauseMenu={Plugin.PaginatePauseMenu.Value} " +
                $"RowsPerPage={Plugin.RowsPerPage.Value} PublishPresence={Plugin.PublishPresence.Value} " +
                $"DebugOverflowAfterPlayers={Plugin.DebugOverflowAfterPlayers.Value} " +
                $"LogPerformance={Plugin.LogPerformance.Value}");

            // One "key version" entry per plugin the BepInEx chainloader has loaded; the count is
            // logged alongside.
            List<string> plugins = new List<string>();
            foreach (KeyValuePair<string, BepInEx.PluginInfo> entry in Chainloader.PluginInfos)
            {
                plugins.Add($"{entry.Key} {entry.Value.Metadata.Version}");
            }

            Diag.Info("Session",
                $"BepInEx plugins ({plugins.Count}): {string.Join(", ", plugins)}");
        }

        /// <summary>
        /// Logs frames slower than <see cref="SLOW_FRAME_SECONDS"/>, at most
        /// <see cref="MAX_SLOW_FRAME_LINES"/> lines per session.
        /// </summary>
        private void LogSlowFrame(float deltaSeconds)
        {
            if (deltaSeconds < SLOW_FRAME_SECONDS)
            {
                return;
            }

            if (slowFrameLines >= MAX_SLOW_FRAME_LINES)
            {
                return;
            }

            slowFrameLines++;
            Diag.Info("Perf", $"slow frame {deltaSeconds * MS_PER_SECOND:0} ms ({MatchSummary()})");
        }

        /// <summary>
        /// Logs the match summary whenever the hole, player count or state changes, and writes
        /// the probe once at the first tee-off with <see cref="PERF_MIN_PLAYERS"/> or more players.
        /// </summary>
        private void TrackMatch()
        {
            if (!SingletonNetworkBehaviour<CourseManager>.HasInstance)
            {
                return;
            }

            int hole = CourseManager.CurrentHoleCourseIndex;
            int players = CourseManager.CountTotalActivePlayers();
            string state = CourseManager.MatchState.ToString();
            bool changed =
                hole != lastHole ||
                players != lastPlayers ||
                state != lastState;

            // The last values are stored every frame, so each change produces exactly one match
            // line.
            lastHole = hole;
            lastPlayers = players;
            lastState = state;

            if (changed)
            {
                Diag.Info("Match", MatchSummary());
            }

            // The tee-off state and 17 or more players must coincide. Reaching 17 players in
            // another state waits for the next tee-off. This ignores the LogPerformance setting.
            if (!autoProbed && players >= PERF_MIN_PLAYERS && state == TEE_OFF_STATE)
            {
                autoProbed = true;
                ProbeCommand.WriteAll($"automatic: first tee-off with {players} players");
            }
        }

        private void LogPerformanceIfDue()
        {
            if (Time.unscaledTime < nextPerfTime)
            {
                return;
            }

            // Rescheduled from now rather than from the old due time, so a long stall gives one
            // line, not a burst of catch-up lines.
            nextPerfTime = Time.unscaledTime + PERF_INTERVAL_SECONDS;
            int players = SingletonNetworkBehaviour<CourseManager>.HasInstance
                ? CourseManager.CountTotalActivePlayers()
                : 0;

            // frames > 0 guards the division below. For example, 1800 frames totalling 30 s
            // average 0.0167 s, which is logged as fps 60.0 and avg frame 16.7 ms.
            if (Plugin.LogPerformance.Value && players >= PERF_MIN_PLAYERS && frames > 0)
            {
                float averageSeconds = frameSecondsTotal / frames;
                Diag.Info("Perf",
                    $"{MatchSummary()} | fps {1f / averageSeconds:0.0} avg frame " +
                    $"{averageSeconds * MS_PER_SECOND:0.0} ms worst {frameSecondsMax * MS_PER_SECOND:0} ms " +
                    $"({frames} frames) | {NetworkSummary()} | " +
                    $"managed {GC.GetTotalMemory(false) / BYTES_PER_MEGABYTE:0} MB");
            }

            // The counters reset every interval even when no line is written, so each perf line
            // covers only about the preceding 30 s.
            frames = 0;
            frameSecondsTotal = 0f;
            frameSecondsMax = 0f;
        }

        /// <summary>
        /// Shared by the slow-frame, match and perf lines; it reads the course values afresh rather
        /// than the last* fields.
        /// </summary>
        private static string MatchSummary()
        {
            if (!SingletonNetworkBehaviour<CourseManager>.HasInstance)
            {
                return $"role {Role()}, no course";
            }

            return $"role {Role()}, hole {CourseManager.CurrentHoleCourseIndex}, " +
                   $"state {CourseManager.MatchState}, " +
                   $"players {CourseManager.CountTotalActivePlayers()}, " +
                   $"max {BNetworkManager.MaxPlayers}";
        }

        private static string NetworkSummary()
        {
            // Checked before the client, so a host reports its connection count and its actual
            // versus target tick rate, not round-trip time.
            if (NetworkServer.active)
            {
                return $"net connections {NetworkServer.connections.Count} " +
                       $"tick {NetworkServer.actualTickRate}/{NetworkServer.tickRate} Hz";
            }

            if (NetworkClient.active)
            {
                // Mirror reports round-trip time in seconds; it is converted to milliseconds.
                return $"net rtt {NetworkTime.rtt * MS_PER_SECOND:0} ms";
            }

            return "net offline";
        }

        /// <summary>
        /// Both server and client active is reported as host.
        /// </summary>
        private static string Role()
        {
            if (NetworkServer.active)
            {
                if (NetworkClient.active)
                {
                    return "host";
                }

                return "server";
            }

            if (NetworkClient.active)
            {
                return "client";
            }

            return "offline";
        }
    }
}
